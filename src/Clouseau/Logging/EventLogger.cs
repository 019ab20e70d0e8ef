/*
 * Turns each MusicBee notification into a LogEntry and publishes it, giving a running record of
 * player, queue, library, tag, playlist, sync and window events with the player state at that
 * moment. HandleNotification drives the flow: CreateLogEntry picks a category and message,
 * attaches the now-playing file and calls AddContext, whose per-type helper reads the current
 * state through the API delegates held in _mbApi. The finished entry is then added to the buffer,
 * written to NLog as a structured event and raised through LogEntryAdded, in that order. Almost
 * every API call uses a null-conditional invoke, so a missing delegate yields null, 0, -1 or false
 * rather than an exception. State carried between notifications is the last volume reading, the
 * last created playlist URL and the optional SyncTracker, which is reset after each sync summary.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MusicBeePlugin.Clouseau.Introspection;
using NLog;
using static MusicBeePlugin.Plugin;

namespace MusicBeePlugin.Clouseau.Logging
{
    /// <summary>
    /// Logs MusicBee notifications with rich context for debugging.
    /// </summary>
    public class EventLogger : IDisposable
    {
        /// <summary>
        /// Source of all player, tag, playlist and window data; it is assigned only in the
        /// constructor and every helper reads through it.
        /// </summary>
        private readonly MusicBeeApiInterface _mbApi;
        /// <summary>
        /// Owned by this logger: it is exposed read-only through Buffer and disposed in
        /// Dispose(bool).
        /// </summary>
        private readonly LogBuffer _buffer;
        /// <summary>
        /// Static, so all EventLogger instances share one NLog logger; the same name is passed
        /// again as the logger name of each LogEventInfo in WriteToNLog.
        /// </summary>
        private static readonly Logger NLogger = LogManager.GetLogger("Clouseau.Events");
        /// <summary>
        /// Set once by Dispose(bool) so that a second Dispose call does nothing.
        /// </summary>
        private bool _disposed;
        /// <summary>
        /// Written only when a PlaylistCreated event finds at least one playlist, and read on
        /// PlaylistUpdated to find that same playlist again; while it is null, update events log
        /// only the total playlist count.
        /// </summary>
        private string _lastKnownPlaylistUrl;

        /// <summary>
        /// Optional sync tracker for adding sync session context to log entries.
        /// </summary>
        public SyncTracker SyncTracker { get; set; }

        /// <summary>
        /// Optional command registry for looking up command IDs on user actions.
        /// </summary>
        public CommandRegistry CommandRegistry { get; set; }

        /// <summary>
        /// Fires when a new log entry is added.
        /// </summary>
        public event EventHandler<LogEntry> LogEntryAdded;

        /// <summary>
        /// Gets the log buffer.
        /// </summary>
        public LogBuffer Buffer => _buffer;

        // Track previous values for delta logging
        private float _previousVolume = -1f;

        /// <summary>
        /// bufferSize is handed straight to the LogBuffer constructor, with 10000 as the default;
        /// the API interface is stored as given without any check.
        /// </summary>
        public EventLogger(MusicBeeApiInterface mbApi, int bufferSize = 10000)
        {
            _mbApi = mbApi;
            _buffer = new LogBuffer(bufferSize);
        }

        /// <summary>
        /// Handles a notification from MusicBee.
        /// </summary>
        public void HandleNotification(NotificationType type)
        {
            // Any exception from building, buffering, writing or publishing the entry lands in the
            // catch, which publishes an Error-level entry through the same three steps; an
            // exception thrown inside the catch itself goes on to the caller.
            try
            {
                var entry = CreateLogEntry(type);
                // CreateLogEntry as shown always returns an entry, so this check only matters if
                // that method is changed to skip some notification types.
                if (entry != null)
                {
                    // Buffering comes before the NLog write and the event, so LogEntryAdded
                    // subscribers already find the entry in Buffer when they are called.
                    _buffer.Add(entry);
                    WriteToNLog(entry);
                    OnLogEntryAdded(entry);
                }
            }
            catch (Exception ex)
            {
                // Log the error itself
                var errorEntry = new LogEntry("System", "LoggingError", -1,
                    $"Error handling notification {type}: {ex.Message}", "Error");
                // The message above carries only ex.Message; the full ToString, with its stack
                // trace and inner exceptions, goes into context so the cause stays in the buffer
                // and in NLog.
                errorEntry.WithContext("Exception", ex.ToString());
                _buffer.Add(errorEntry);
                WriteToNLog(errorEntry);
                OnLogEntryAdded(errorEntry);
            }
        }

        /// <summary>
        /// Creates a rich log entry for the given notification.
        /// </summary>
        private LogEntry CreateLogEntry(NotificationType type)
        {
            // GetMessage and AddContext each query the API on their own, so the message text and
            // the context fields are separate readings of player state taken a moment apart.
            var category = GetCategory(type);
            var message = GetMessage(type);
            // The numeric enum value is kept next to its name, and every notification entry starts
            // at level "Info"; only the error path in HandleNotification uses another level.
            var entry = new LogEntry(category, type.ToString(), (int)type, message, "Info");

            // Add source file if available
            string url = null;
            // The URL lookup is guarded on its own, so a failure here costs only the source file
            // and the rest of the entry is still built.
            try
            {
                url = _mbApi.NowPlaying_GetFileUrl?.Invoke();
            }
            catch
            {
                // Ignore
            }

            // An empty or null URL leaves SourceFile unset, which WriteToNLog then writes out as
            // an empty string.
            if (!string.IsNullOrEmpty(url))
            {
                entry.WithSourceFile(url);
            }

            // Add contextual information based on event type
            AddContext(entry, type);

            // Context failures never escape this method, because AddContext catches them and
            // records them on the entry.
            return entry;
        }

        /// <summary>
        /// Determines the category for a notification type.
        /// </summary>
        private string GetCategory(NotificationType type)
        {
            // Maps each notification to one of a fixed set of category names; any value not
            // listed, for example a number cast to NotificationType, falls to "System", the same
            // result ScreenSaverActivating gets.
            switch (type)
            {
                case NotificationType.PluginStartup:
                case NotificationType.ShutdownStarted:
                case NotificationType.MusicBeeStarted:
                    return "Core";

                case NotificationType.TrackChanged:
                case NotificationType.PlayStateChanged:
                case NotificationType.AutoDjStarted:
                case NotificationType.AutoDjStopped:
                case NotificationType.VolumeMuteChanged:
                case NotificationType.VolumeLevelChanged:
                case NotificationType.NowPlayingArtworkReady:
                case NotificationType.NowPlayingLyricsReady:
                case NotificationType.TrackChanging:
                case NotificationType.PlayerRepeatChanged:
                case NotificationType.PlayerShuffleChanged:
                case NotificationType.PlayerEqualiserOnOffChanged:
                case NotificationType.PlayerScrobbleChanged:
                case NotificationType.ReplayGainChanged:
                case NotificationType.StopAfterCurrentChanged:
                    return "Player";

                case NotificationType.NowPlayingListChanged:
                case NotificationType.NowPlayingListEnded:
                case NotificationType.PlayingTracksChanged:
                case NotificationType.PlayingTracksQueueChanged:
                    return "Queue";

                case NotificationType.FileDeleting:
                case NotificationType.FileDeleted:
                case NotificationType.LibrarySwitched:
                case NotificationType.FileAddedToLibrary:
                case NotificationType.FileAddedToInbox:
                    return "Library";

                case NotificationType.TagsChanging:
                case NotificationType.TagsChanged:
                case NotificationType.RatingChanged:
                case NotificationType.PlayCountersChanged:
                case NotificationType.RatingChanging:
                    return "Tags";

                case NotificationType.PlaylistCreated:
                case NotificationType.PlaylistUpdated:
                case NotificationType.PlaylistDeleted:
                    return "Playlist";

                case NotificationType.DownloadCompleted:
                    return "Download";

                case NotificationType.SynchCompleted:
                    return "Sync";

                case NotificationType.EmbedInPanel:
                case NotificationType.ApplicationWindowChanged:
                    return "UI";

                case NotificationType.ScreenSaverActivating:
                    return "System";

                default:
                    return "System";
            }
        }

        /// <summary>
        /// Gets a human-readable message for the notification type.
        /// </summary>
        private string GetMessage(NotificationType type)
        {
            // Fixed notifications get static text, while state-change notifications call a helper
            // that reads the new value, for example "Shuffle enabled". An unlisted value gives
            // "Unknown notification: " plus the enum's ToString, which is the bare number for an
            // undefined value.
            switch (type)
            {
                case NotificationType.PluginStartup:
                    return "Plugin initialized successfully";
                case NotificationType.TrackChanging:
                    return "Track is about to change";
                case NotificationType.TrackChanged:
                    return GetTrackChangedMessage();
                case NotificationType.PlayStateChanged:
                    return GetPlayStateMessage();
                case NotificationType.AutoDjStarted:
                    return "AutoDJ mode started";
                case NotificationType.AutoDjStopped:
                    return "AutoDJ mode stopped";
                case NotificationType.VolumeMuteChanged:
                    return GetMuteMessage();
                case NotificationType.VolumeLevelChanged:
                    return GetVolumeMessage();
                case NotificationType.NowPlayingListChanged:
                    return "Now playing list changed (obsolete event)";
                case NotificationType.NowPlayingArtworkReady:
                    return "Artwork loaded for current track";
                case NotificationType.NowPlayingLyricsReady:
                    return "Lyrics loaded for current track";
                case NotificationType.TagsChanging:
                    return "Tags are about to be modified";
                case NotificationType.TagsChanged:
                    return "Tags were modified";
                case NotificationType.RatingChanging:
                    return "Rating is about to change";
                case NotificationType.RatingChanged:
                    return GetRatingMessage();
                case NotificationType.PlayCountersChanged:
                    return "Play/skip counters updated";
                case NotificationType.ScreenSaverActivating:
                    return "Screen saver is about to activate";
                case NotificationType.ShutdownStarted:
                    return "MusicBee is shutting down";
                case NotificationType.NowPlayingListEnded:
                    return "Reached end of now playing list";
                case NotificationType.EmbedInPanel:
                    return "Plugin panel embedded";
                case NotificationType.PlayerRepeatChanged:
                    return GetRepeatMessage();
                case NotificationType.PlayerShuffleChanged:
                    return GetShuffleMessage();
                case NotificationType.PlayerEqualiserOnOffChanged:
                    return GetEqMessage();
                case NotificationType.PlayerScrobbleChanged:
                    return GetScrobbleMessage();
                case NotificationType.ReplayGainChanged:
                    return GetReplayGainMessage();
                case NotificationType.FileDeleting:
                    return "File is about to be deleted";
                case NotificationType.FileDeleted:
                    return "File was deleted";
                case NotificationType.ApplicationWindowChanged:
                    return "Application window state changed";
                case NotificationType.StopAfterCurrentChanged:
                    return GetStopAfterCurrentMessage();
                case NotificationType.LibrarySwitched:
                    return "Active library was switched";
                case NotificationType.FileAddedToLibrary:
                    return "New file added to library";
                case NotificationType.FileAddedToInbox:
                    return "New file added to inbox";
                case NotificationType.SynchCompleted:
                    return "Device sync completed";
                case NotificationType.DownloadCompleted:
                    return "Download completed";
                case NotificationType.MusicBeeStarted:
                    return "MusicBee fully initialized";
                case NotificationType.PlayingTracksChanged:
                    return "Now playing list was modified";
                case NotificationType.PlayingTracksQueueChanged:
                    return "Queue portion of now playing list changed";
                case NotificationType.PlaylistCreated:
                    return "New playlist created";
                case NotificationType.PlaylistUpdated:
                    return "Playlist was modified";
                case NotificationType.PlaylistDeleted:
                    return "Playlist was deleted";
                default:
                    return $"Unknown notification: {type}";
            }
        }

        /// <summary>
        /// Adds contextual information to a log entry based on notification type.
        /// </summary>
        private void AddContext(LogEntry entry, NotificationType type)
        {
            // One try covers every helper: if one throws partway through, the fields it already
            // added stay on the entry and ContextError records the message, so HandleNotification
            // still logs a normal Info entry.
            try
            {
                // Notification types without a case here get no context beyond what CreateLogEntry
                // already set.
                switch (type)
                {
                    case NotificationType.PluginStartup:
                        AddPluginStartupContext(entry);
                        break;

                    case NotificationType.MusicBeeStarted:
                        AddMusicBeeStartedContext(entry);
                        break;

                    case NotificationType.ShutdownStarted:
                        AddShutdownContext(entry);
                        break;

                    case NotificationType.TrackChanging:
                        AddTrackChangingContext(entry);
                        break;

                    case NotificationType.TrackChanged:
                        AddTrackContext(entry);
                        break;

                    case NotificationType.PlayStateChanged:
                        AddPlayStateContext(entry);
                        break;

                    case NotificationType.VolumeLevelChanged:
                        AddVolumeContext(entry);
                        break;

                    case NotificationType.VolumeMuteChanged:
                        AddMuteContext(entry);
                        break;

                    case NotificationType.PlayerRepeatChanged:
                        AddRepeatContext(entry);
                        break;

                    case NotificationType.PlayerShuffleChanged:
                        AddShuffleContext(entry);
                        break;

                    case NotificationType.PlayerEqualiserOnOffChanged:
                        AddEqContext(entry);
                        break;

                    case NotificationType.PlayerScrobbleChanged:
                        AddScrobbleContext(entry);
                        break;

                    case NotificationType.ReplayGainChanged:
                        AddReplayGainContext(entry);
                        break;

                    case NotificationType.StopAfterCurrentChanged:
                        AddStopAfterCurrentContext(entry);
                        break;

                    case NotificationType.AutoDjStarted:
                    case NotificationType.AutoDjStopped:
                        AddAutoDjContext(entry);
                        break;

                    case NotificationType.NowPlayingArtworkReady:
                        AddArtworkReadyContext(entry);
                        break;

                    case NotificationType.NowPlayingLyricsReady:
                        AddLyricsReadyContext(entry);
                        break;

                    case NotificationType.NowPlayingListChanged:
                    case NotificationType.PlayingTracksChanged:
                    case NotificationType.PlayingTracksQueueChanged:
                        AddQueueContext(entry);
                        break;

                    case NotificationType.NowPlayingListEnded:
                        AddQueueEndedContext(entry);
                        break;

                    case NotificationType.TagsChanging:
                        AddTagsChangingContext(entry);
                        break;

                    case NotificationType.TagsChanged:
                        AddTagsChangedContext(entry);
                        break;

                    case NotificationType.RatingChanging:
                        AddRatingChangingContext(entry);
                        break;

                    case NotificationType.RatingChanged:
                        AddRatingContext(entry);
                        break;

                    case NotificationType.PlayCountersChanged:
                        AddPlayCountersContext(entry);
                        break;

                    case NotificationType.FileDeleting:
                        AddFileDeletingContext(entry);
                        break;

                    case NotificationType.FileDeleted:
                        AddFileDeletedContext(entry);
                        break;

                    case NotificationType.LibrarySwitched:
                        AddLibrarySwitchedContext(entry);
                        break;

                    case NotificationType.FileAddedToLibrary:
                        // Library and inbox additions share one helper, and the string passed is
                        // written verbatim as the Destination field.
                        AddFileAddedContext(entry, "Library");
                        break;

                    case NotificationType.FileAddedToInbox:
                        AddFileAddedContext(entry, "Inbox");
                        break;

                    case NotificationType.PlaylistCreated:
                        // These action strings are compared by exact text inside
                        // AddPlaylistContext, so changing the spelling here would skip its Created
                        // and Updated branches.
                        AddPlaylistContext(entry, "Created");
                        break;

                    case NotificationType.PlaylistUpdated:
                        AddPlaylistContext(entry, "Updated");
                        break;

                    case NotificationType.PlaylistDeleted:
                        AddPlaylistContext(entry, "Deleted");
                        break;

                    case NotificationType.SynchCompleted:
                        AddSyncCompletedContext(entry);
                        break;

                    case NotificationType.DownloadCompleted:
                        AddDownloadCompletedContext(entry);
                        break;

                    case NotificationType.EmbedInPanel:
                        AddEmbedInPanelContext(entry);
                        break;

                    case NotificationType.ApplicationWindowChanged:
                        AddApplicationWindowContext(entry);
                        break;

                    case NotificationType.ScreenSaverActivating:
                        AddScreenSaverContext(entry);
                        break;
                }
            }
            catch (Exception ex)
            {
                // Only the exception message is stored here, not the stack trace that the
                // HandleNotification error path records.
                entry.WithContext("ContextError", ex.Message);
            }
        }

        #region Context Helpers

        /// <summary>
        /// Takes a full snapshot of the new track: tags, file properties, library counters, queue
        /// position, playback position and player modes. A null result from any delegate is stored
        /// as an empty string rather than dropped, so every TrackChanged entry carries the same set
        /// of keys.
        /// </summary>
        private void AddTrackContext(LogEntry entry)
        {
            // Core track info
            string artist = _mbApi.NowPlaying_GetFileTag?.Invoke(MetaDataType.Artist);
            string title = _mbApi.NowPlaying_GetFileTag?.Invoke(MetaDataType.TrackTitle);
            string album = _mbApi.NowPlaying_GetFileTag?.Invoke(MetaDataType.Album);
            string albumArtist = _mbApi.NowPlaying_GetFileTag?.Invoke(MetaDataType.AlbumArtist);
            string genre = _mbApi.NowPlaying_GetFileTag?.Invoke(MetaDataType.Genre);
            string year = _mbApi.NowPlaying_GetFileTag?.Invoke(MetaDataType.Year);
            string trackNo = _mbApi.NowPlaying_GetFileTag?.Invoke(MetaDataType.TrackNo);
            string trackCount = _mbApi.NowPlaying_GetFileTag?.Invoke(MetaDataType.TrackCount);
            string discNo = _mbApi.NowPlaying_GetFileTag?.Invoke(MetaDataType.DiscNo);
            string discCount = _mbApi.NowPlaying_GetFileTag?.Invoke(MetaDataType.DiscCount);
            string composer = _mbApi.NowPlaying_GetFileTag?.Invoke(MetaDataType.Composer);
            string rating = _mbApi.NowPlaying_GetFileTag?.Invoke(MetaDataType.Rating);
            string ratingLove = _mbApi.NowPlaying_GetFileTag?.Invoke(MetaDataType.RatingLove);
            string bpm = _mbApi.NowPlaying_GetFileTag?.Invoke(MetaDataType.BeatsPerMin);
            string comment = _mbApi.NowPlaying_GetFileTag?.Invoke(MetaDataType.Comment);
            string mood = _mbApi.NowPlaying_GetFileTag?.Invoke(MetaDataType.Mood);
            string grouping = _mbApi.NowPlaying_GetFileTag?.Invoke(MetaDataType.Grouping);
            string publisher = _mbApi.NowPlaying_GetFileTag?.Invoke(MetaDataType.Publisher);
            string encoder = _mbApi.NowPlaying_GetFileTag?.Invoke(MetaDataType.Encoder);

            // Duration and timing
            int duration = _mbApi.NowPlaying_GetDuration?.Invoke() ?? 0;

            // File properties
            string bitrate = _mbApi.NowPlaying_GetFileProperty?.Invoke(FilePropertyType.Bitrate);
            string format = _mbApi.NowPlaying_GetFileProperty?.Invoke(FilePropertyType.Format);
            string kind = _mbApi.NowPlaying_GetFileProperty?.Invoke(FilePropertyType.Kind);
            string sampleRate = _mbApi.NowPlaying_GetFileProperty?.Invoke(FilePropertyType.SampleRate);
            string channels = _mbApi.NowPlaying_GetFileProperty?.Invoke(FilePropertyType.Channels);
            string fileSize = _mbApi.NowPlaying_GetFileProperty?.Invoke(FilePropertyType.Size);

            // ReplayGain
            string replayGainTrack = _mbApi.NowPlaying_GetFileProperty?.Invoke(FilePropertyType.ReplayGainTrack);
            string replayGainAlbum = _mbApi.NowPlaying_GetFileProperty?.Invoke(FilePropertyType.ReplayGainAlbum);

            // Library properties
            string dateAdded = _mbApi.NowPlaying_GetFileProperty?.Invoke(FilePropertyType.DateAdded);
            string dateModified = _mbApi.NowPlaying_GetFileProperty?.Invoke(FilePropertyType.DateModified);
            string lastPlayed = _mbApi.NowPlaying_GetFileProperty?.Invoke(FilePropertyType.LastPlayed);
            string playCount = _mbApi.NowPlaying_GetFileProperty?.Invoke(FilePropertyType.PlayCount);
            string skipCount = _mbApi.NowPlaying_GetFileProperty?.Invoke(FilePropertyType.SkipCount);
            string status = _mbApi.NowPlaying_GetFileProperty?.Invoke(FilePropertyType.Status);

            // Queue position
            int queueIndex = _mbApi.NowPlayingList_GetCurrentIndex?.Invoke() ?? -1;
            bool hasNext = _mbApi.NowPlayingList_IsAnyFollowingTracks?.Invoke() ?? false;
            bool hasPrior = _mbApi.NowPlayingList_IsAnyPriorTracks?.Invoke() ?? false;

            // Playback position
            int position = _mbApi.Player_GetPosition?.Invoke() ?? 0;
            // The guard keeps a zero duration from producing an infinite or NaN percentage; for
            // example, position 90000 ms of 180000 ms gives 50.0, written as "50.0%".
            double positionPct = duration > 0 ? (position * 100.0 / duration) : 0;

            // Player state
            var repeatMode = _mbApi.Player_GetRepeat?.Invoke() ?? 0;
            var shuffleEnabled = _mbApi.Player_GetShuffle?.Invoke() ?? false;

            // File path
            string path = _mbApi.NowPlaying_GetFileUrl?.Invoke();

            // Each WithContext call returns the entry, which is what lets the whole snapshot be
            // attached as one chained expression; Comment is cut to 100 characters plus "..." to
            // keep entries small.
            entry
                .WithContext("Artist", artist ?? "")
                .WithContext("AlbumArtist", albumArtist ?? "")
                .WithContext("Title", title ?? "")
                .WithContext("Album", album ?? "")
                .WithContext("Genre", genre ?? "")
                .WithContext("Year", year ?? "")
                .WithContext("TrackNo", trackNo ?? "")
                .WithContext("TrackCount", trackCount ?? "")
                .WithContext("DiscNo", discNo ?? "")
                .WithContext("DiscCount", discCount ?? "")
                .WithContext("Composer", composer ?? "")
                .WithContext("Rating", rating ?? "")
                .WithContext("RatingLove", ratingLove ?? "")
                .WithContext("BPM", bpm ?? "")
                .WithContext("Comment", TruncateString(comment, 100))
                .WithContext("Mood", mood ?? "")
                .WithContext("Grouping", grouping ?? "")
                .WithContext("Publisher", publisher ?? "")
                .WithContext("Encoder", encoder ?? "")
                .WithContext("Duration", duration)
                .WithContext("DurationFormatted", FormatDuration(duration))
                .WithContext("Bitrate", bitrate ?? "")
                .WithContext("Format", format ?? "")
                .WithContext("Kind", kind ?? "")
                .WithContext("SampleRate", sampleRate ?? "")
                .WithContext("Channels", channels ?? "")
                .WithContext("FileSize", fileSize ?? "")
                .WithContext("FileSizeFormatted", FormatFileSize(fileSize))
                .WithContext("ReplayGainTrack", replayGainTrack ?? "")
                .WithContext("ReplayGainAlbum", replayGainAlbum ?? "")
                .WithContext("DateAdded", dateAdded ?? "")
                .WithContext("DateModified", dateModified ?? "")
                .WithContext("LastPlayed", lastPlayed ?? "")
                .WithContext("PlayCount", playCount ?? "")
                .WithContext("SkipCount", skipCount ?? "")
                .WithContext("Status", status ?? "")
                .WithContext("QueueIndex", queueIndex)
                .WithContext("HasNextTrack", hasNext)
                .WithContext("HasPriorTrack", hasPrior)
                .WithContext("Position", position)
                .WithContext("PositionFormatted", FormatDuration(position))
                .WithContext("PositionPct", $"{positionPct:F1}%")
                .WithContext("RepeatMode", repeatMode.ToString())
                .WithContext("ShuffleEnabled", shuffleEnabled)
                .WithContext("Path", path ?? "");
        }

        /// <summary>
        /// Records the full player configuration at each play-state change, so one entry shows what
        /// the player was doing when playback started, paused or stopped.
        /// </summary>
        private void AddPlayStateContext(LogEntry entry)
        {
            // Falls back to the zero value when the delegate is missing; it is cast to PlayState
            // for the name and to int for the raw value further down.
            var playState = _mbApi.Player_GetPlayState?.Invoke() ?? 0;
            int position = _mbApi.Player_GetPosition?.Invoke() ?? 0;
            int duration = _mbApi.NowPlaying_GetDuration?.Invoke() ?? 0;
            float volume = _mbApi.Player_GetVolume?.Invoke() ?? 0;
            bool muted = _mbApi.Player_GetMute?.Invoke() ?? false;
            bool shuffle = _mbApi.Player_GetShuffle?.Invoke() ?? false;
            var repeat = _mbApi.Player_GetRepeat?.Invoke() ?? 0;
            var replayGain = _mbApi.Player_GetReplayGainMode?.Invoke() ?? 0;
            bool crossfade = _mbApi.Player_GetCrossfade?.Invoke() ?? false;
            bool autoDj = _mbApi.Player_GetAutoDjEnabled?.Invoke() ?? false;
            bool stopAfterCurrent = _mbApi.Player_GetStopAfterCurrentEnabled?.Invoke() ?? false;
            bool eq = _mbApi.Player_GetEqualiserEnabled?.Invoke() ?? false;
            bool dsp = _mbApi.Player_GetDspEnabled?.Invoke() ?? false;
            bool scrobble = _mbApi.Player_GetScrobbleEnabled?.Invoke() ?? false;

            // Output device info
            string activeDevice = null;
            // Both device fields stay at their defaults (null, then "" when written, and 0) when
            // the delegate is missing or the call throws.
            int deviceCount = 0;
            try
            {
                if (_mbApi.Player_GetOutputDevices != null)
                {
                    string[] devices;
                    string active;
                    // The device list comes back through out parameters, and a null array is
                    // counted as zero devices.
                    _mbApi.Player_GetOutputDevices(out devices, out active);
                    deviceCount = devices?.Length ?? 0;
                    activeDevice = active;
                }
            }
            catch { /* Non-critical */ }

            // Current track audio properties (useful for PlayState context)
            string sampleRate = null;
            string channels = null;
            string audioFormat = null;
            string bitrate = null;
            // Audio properties are read only while playing or paused; in any other state these
            // four keys are left off the entry rather than written as empty strings.
            if (playState == PlayState.Playing || playState == PlayState.Paused)
            {
                sampleRate = _mbApi.NowPlaying_GetFileProperty?.Invoke(FilePropertyType.SampleRate);
                channels = _mbApi.NowPlaying_GetFileProperty?.Invoke(FilePropertyType.Channels);
                audioFormat = _mbApi.NowPlaying_GetFileProperty?.Invoke(FilePropertyType.Format);
                bitrate = _mbApi.NowPlaying_GetFileProperty?.Invoke(FilePropertyType.Bitrate);
            }

            // ProgressPercent is rounded to one decimal, e.g. 45000 of 180000 ms gives 25, and
            // VolumePercent truncates, so a volume of 0.755 becomes 75.
            entry
                .WithContext("PlayState", ((PlayState)playState).ToString())
                .WithContext("PlayStateValue", (int)playState)
                .WithContext("Position", position)
                .WithContext("PositionFormatted", FormatDuration(position))
                .WithContext("Duration", duration)
                .WithContext("DurationFormatted", FormatDuration(duration))
                .WithContext("ProgressPercent", duration > 0 ? Math.Round(position * 100.0 / duration, 1) : 0)
                .WithContext("Volume", volume)
                .WithContext("VolumePercent", (int)(volume * 100))
                .WithContext("Muted", muted)
                .WithContext("Shuffle", shuffle)
                .WithContext("RepeatMode", ((RepeatMode)repeat).ToString())
                .WithContext("RepeatModeValue", (int)repeat)
                .WithContext("ReplayGainMode", ((ReplayGainMode)replayGain).ToString())
                .WithContext("Crossfade", crossfade)
                .WithContext("AutoDj", autoDj)
                .WithContext("StopAfterCurrent", stopAfterCurrent)
                .WithContext("EqualizerEnabled", eq)
                .WithContext("DspEnabled", dsp)
                .WithContext("ScrobbleEnabled", scrobble)
                .WithContext("ActiveOutputDevice", activeDevice ?? "")
                .WithContext("OutputDeviceCount", deviceCount);

            // Each audio property is added only when it has text, so an empty reply from the API
            // adds no key.
            if (!string.IsNullOrEmpty(sampleRate)) entry.WithContext("AudioSampleRate", sampleRate);
            if (!string.IsNullOrEmpty(channels)) entry.WithContext("AudioChannels", channels);
            if (!string.IsNullOrEmpty(audioFormat)) entry.WithContext("AudioFormat", audioFormat);
            if (!string.IsNullOrEmpty(bitrate)) entry.WithContext("AudioBitrate", bitrate);
        }

        /// <summary>
        /// Logs the new volume and, after the first event, its change from the last
        /// VolumeLevelChanged reading, so a series of entries shows the direction of each step.
        /// </summary>
        private void AddVolumeContext(LogEntry entry)
        {
            float volume = _mbApi.Player_GetVolume?.Invoke() ?? 0;
            entry
                .WithContext("Volume", volume)
                .WithContext("VolumePercent", (int)(volume * 100));

            // Track delta from previous volume for sync correlation
            if (_previousVolume >= 0)
            {
                float delta = volume - _previousVolume;
                entry
                    .WithContext("PreviousVolume", _previousVolume)
                    .WithContext("PreviousVolumePercent", (int)(_previousVolume * 100))
                    .WithContext("VolumeDelta", delta)
                    .WithContext("VolumeDeltaPercent", (int)(delta * 100))
                    .WithContext("VolumeDirection", delta > 0 ? "Up" : delta < 0 ? "Down" : "None");
            }
            // Stored only after the delta is computed, so the next event compares against this
            // reading; volume is remembered only through this notification, not through any other
            // read.
            _previousVolume = volume;
        }

        /// <summary>
        /// Each of the small helpers below reads one player setting right after its change
        /// notification and stores it under a single key, defaulting to false or 0 when the
        /// delegate is missing.
        /// </summary>
        private void AddMuteContext(LogEntry entry)
        {
            bool muted = _mbApi.Player_GetMute?.Invoke() ?? false;
            entry.WithContext("Muted", muted);
        }

        /// <summary>
        /// Reads the now-playing track's rating, not the Pending_* file, so it reflects whichever
        /// track is current.
        /// </summary>
        private void AddRatingContext(LogEntry entry)
        {
            string rating = _mbApi.NowPlaying_GetFileTag?.Invoke(MetaDataType.Rating);
            entry.WithContext("Rating", rating ?? "");
        }

        private void AddRepeatContext(LogEntry entry)
        {
            // Kept both as the enum name and as the raw number, so an unnamed value can still be
            // read from the number.
            var repeat = _mbApi.Player_GetRepeat?.Invoke() ?? 0;
            entry
                .WithContext("RepeatMode", ((RepeatMode)repeat).ToString())
                .WithContext("RepeatModeValue", (int)repeat);
        }

        private void AddShuffleContext(LogEntry entry)
        {
            bool shuffle = _mbApi.Player_GetShuffle?.Invoke() ?? false;
            entry.WithContext("Shuffle", shuffle);
        }

        private void AddEqContext(LogEntry entry)
        {
            bool enabled = _mbApi.Player_GetEqualiserEnabled?.Invoke() ?? false;
            entry.WithContext("EqualizerEnabled", enabled);
        }

        private void AddScrobbleContext(LogEntry entry)
        {
            bool enabled = _mbApi.Player_GetScrobbleEnabled?.Invoke() ?? false;
            entry.WithContext("ScrobbleEnabled", enabled);
        }

        private void AddReplayGainContext(LogEntry entry)
        {
            // Same pattern as repeat: the mode's name plus its raw integer.
            var mode = _mbApi.Player_GetReplayGainMode?.Invoke() ?? 0;
            entry
                .WithContext("ReplayGainMode", ((ReplayGainMode)mode).ToString())
                .WithContext("ReplayGainModeValue", (int)mode);
        }

        private void AddStopAfterCurrentContext(LogEntry entry)
        {
            bool enabled = _mbApi.Player_GetStopAfterCurrentEnabled?.Invoke() ?? false;
            entry.WithContext("StopAfterCurrent", enabled);
        }

        private void AddAutoDjContext(LogEntry entry)
        {
            bool enabled = _mbApi.Player_GetAutoDjEnabled?.Invoke() ?? false;
            entry.WithContext("AutoDjEnabled", enabled);
        }

        /// <summary>
        /// Shared by the three now-playing list notifications; -1 marks a missing index delegate,
        /// which is distinct from a valid position 0.
        /// </summary>
        private void AddQueueContext(LogEntry entry)
        {
            int currentIndex = _mbApi.NowPlayingList_GetCurrentIndex?.Invoke() ?? -1;
            bool hasPrior = _mbApi.NowPlayingList_IsAnyPriorTracks?.Invoke() ?? false;
            bool hasFollowing = _mbApi.NowPlayingList_IsAnyFollowingTracks?.Invoke() ?? false;
            entry
                .WithContext("CurrentIndex", currentIndex)
                .WithContext("HasPriorTracks", hasPrior)
                .WithContext("HasFollowingTracks", hasFollowing);
        }

        private void AddPlayCountersContext(LogEntry entry)
        {
            // Play count tracking - called when track is played/skipped
            string playCount = _mbApi.NowPlaying_GetFileProperty?.Invoke(FilePropertyType.PlayCount);
            string skipCount = _mbApi.NowPlaying_GetFileProperty?.Invoke(FilePropertyType.SkipCount);
            string lastPlayed = _mbApi.NowPlaying_GetFileProperty?.Invoke(FilePropertyType.LastPlayed);

            entry
                .WithContext("PlayCount", playCount ?? "")
                .WithContext("SkipCount", skipCount ?? "")
                .WithContext("LastPlayed", lastPlayed ?? "");
        }

        /// <summary>
        /// Records API and host version details once at plugin startup, together with the storage
        /// path and skin; MusicBeeVersion is written by its enum name.
        /// </summary>
        private void AddPluginStartupContext(LogEntry entry)
        {
            entry
                .WithContext("InterfaceVersion", _mbApi.InterfaceVersion)
                .WithContext("ApiRevision", _mbApi.ApiRevision)
                .WithContext("MusicBeeVersion", _mbApi.MusicBeeVersion.ToString())
                .WithContext("PluginStoragePath", _mbApi.Setting_GetPersistentStoragePath?.Invoke() ?? "")
                .WithContext("CurrentSkin", _mbApi.Setting_GetSkin?.Invoke() ?? "");
        }

        /// <summary>
        /// Repeats the version fields and adds the play state at the moment MusicBee reports it is
        /// fully started.
        /// </summary>
        private void AddMusicBeeStartedContext(LogEntry entry)
        {
            entry
                .WithContext("InterfaceVersion", _mbApi.InterfaceVersion)
                .WithContext("ApiRevision", _mbApi.ApiRevision)
                .WithContext("MusicBeeVersion", _mbApi.MusicBeeVersion.ToString());

            // Capture current state at startup
            var playState = _mbApi.Player_GetPlayState?.Invoke() ?? 0;
            entry.WithContext("CurrentPlayState", ((PlayState)playState).ToString());
        }

        private void AddShutdownContext(LogEntry entry)
        {
            // TotalEntriesLogged is read while this entry is still being built, so it counts the
            // entries buffered before the shutdown entry itself.
            entry
                .WithContext("ShutdownTime", DateTime.Now.ToString("o"))
                .WithContext("TotalEntriesLogged", _buffer.Count);
        }

        /// <summary>
        /// Runs before the switch, so the now-playing API still describes the outgoing track, which
        /// is why these fields are labelled Previous. Unlike PlayStateChanged, ProgressPercent here
        /// is not rounded.
        /// </summary>
        private void AddTrackChangingContext(LogEntry entry)
        {
            // Capture state before track changes - useful for tracking continuity
            string artist = _mbApi.NowPlaying_GetFileTag?.Invoke(MetaDataType.Artist);
            string title = _mbApi.NowPlaying_GetFileTag?.Invoke(MetaDataType.TrackTitle);
            string path = _mbApi.NowPlaying_GetFileUrl?.Invoke();
            int position = _mbApi.Player_GetPosition?.Invoke() ?? 0;
            int duration = _mbApi.NowPlaying_GetDuration?.Invoke() ?? 0;

            entry
                .WithContext("PreviousArtist", artist ?? "")
                .WithContext("PreviousTitle", title ?? "")
                .WithContext("PreviousPath", path ?? "")
                .WithContext("PositionAtChange", position)
                .WithContext("PositionFormatted", FormatDuration(position))
                .WithContext("Duration", duration)
                .WithContext("ProgressPercent", duration > 0 ? (position * 100.0 / duration) : 0);
        }

        /// <summary>
        /// Gathers everything known about the track's artwork once it is ready: remote and
        /// downloaded URLs, whether embedded data exists, and artist pictures, each step guarded so
        /// one failing call does not stop the rest.
        /// </summary>
        private void AddArtworkReadyContext(LogEntry entry)
        {
            // Log artwork availability - useful for sync correlation and UI debugging
            string artist = _mbApi.NowPlaying_GetFileTag?.Invoke(MetaDataType.Artist);
            string title = _mbApi.NowPlaying_GetFileTag?.Invoke(MetaDataType.TrackTitle);
            string album = _mbApi.NowPlaying_GetFileTag?.Invoke(MetaDataType.Album);

            // Check if artwork URLs are available
            string artworkUrl = _mbApi.NowPlaying_GetArtworkUrl?.Invoke();
            string downloadedArtworkUrl = _mbApi.NowPlaying_GetDownloadedArtworkUrl?.Invoke();

            entry
                .WithContext("Artist", artist ?? "")
                .WithContext("Title", title ?? "")
                .WithContext("Album", album ?? "")
                .WithContext("ArtworkUrl", artworkUrl ?? "")
                .WithContext("DownloadedArtworkUrl", downloadedArtworkUrl ?? "");

            // Try to get embedded artwork (returns base64 string if available)
            try
            {
                // Only the length of the returned string is logged, never its content; if the call
                // throws, HasEmbeddedArtwork is left off the entry entirely.
                string artworkData = _mbApi.NowPlaying_GetArtwork?.Invoke();
                if (!string.IsNullOrEmpty(artworkData))
                {
                    entry.WithContext("HasEmbeddedArtwork", true)
                         .WithContext("ArtworkDataLength", artworkData.Length);
                }
                else
                {
                    entry.WithContext("HasEmbeddedArtwork", false);
                }
            }
            catch
            {
                // Non-critical - continue without artwork data
            }

            // Check for artist pictures
            try
            {
                if (_mbApi.NowPlaying_GetArtistPictureUrls != null)
                {
                    string[] artistPictures;
                    // ArtistPictureCount is added only when the call returns true with a non-empty
                    // array; no count key means the query failed or found nothing. Only the first
                    // URL is kept, cut to 200 characters.
                    if (_mbApi.NowPlaying_GetArtistPictureUrls(true, out artistPictures) &&
                        artistPictures != null && artistPictures.Length > 0)
                    {
                        entry.WithContext("ArtistPictureCount", artistPictures.Length);
                        // Log first picture path for debugging
                        if (artistPictures.Length > 0)
                            entry.WithContext("ArtistPictureUrl1", TruncateString(artistPictures[0], 200));
                    }
                }
            }
            catch
            {
                // Non-critical - continue without artist pictures
            }

            // Timing info - correlate with sync events
            entry.WithContext("ArtworkReadyTime", DateTime.Now.ToString("o"));
        }

        /// <summary>
        /// The HasLyrics tag is stored as returned, without turning it into a boolean.
        /// </summary>
        private void AddLyricsReadyContext(LogEntry entry)
        {
            // Log lyrics availability
            string artist = _mbApi.NowPlaying_GetFileTag?.Invoke(MetaDataType.Artist);
            string title = _mbApi.NowPlaying_GetFileTag?.Invoke(MetaDataType.TrackTitle);

            // MusicBee provides lyrics as a file tag
            string lyrics = _mbApi.NowPlaying_GetFileTag?.Invoke(MetaDataType.HasLyrics);

            entry
                .WithContext("Artist", artist ?? "")
                .WithContext("Title", title ?? "")
                .WithContext("HasLyrics", lyrics ?? "");
        }

        /// <summary>
        /// QueueCompleted is always true for this event; FinalIndex is -1 when the index delegate
        /// is missing.
        /// </summary>
        private void AddQueueEndedContext(LogEntry entry)
        {
            // Context when queue playback completes
            int currentIndex = _mbApi.NowPlayingList_GetCurrentIndex?.Invoke() ?? -1;

            entry
                .WithContext("FinalIndex", currentIndex)
                .WithContext("QueueCompleted", true);
        }

        /// <summary>
        /// While a tag change is pending, the Pending_* calls describe the file about to change, so
        /// these are the values before the edit. With no pending URL, only the now-playing file's
        /// URL is recorded as TargetFile.
        /// </summary>
        private void AddTagsChangingContext(LogEntry entry)
        {
            // FileTagChanging provides pending changes
            // Use Pending_GetFileUrl for the file being modified
            string pendingFile = _mbApi.Pending_GetFileUrl?.Invoke();
            if (!string.IsNullOrEmpty(pendingFile))
            {
                // Get original values from pending file
                string artist = _mbApi.Pending_GetFileTag?.Invoke(MetaDataType.Artist);
                string title = _mbApi.Pending_GetFileTag?.Invoke(MetaDataType.TrackTitle);
                string album = _mbApi.Pending_GetFileTag?.Invoke(MetaDataType.Album);
                string rating = _mbApi.Pending_GetFileTag?.Invoke(MetaDataType.Rating);

                entry
                    .WithContext("PendingFile", pendingFile)
                    .WithContext("BeforeArtist", artist ?? "")
                    .WithContext("BeforeTitle", title ?? "")
                    .WithContext("BeforeAlbum", album ?? "")
                    .WithContext("BeforeRating", rating ?? "");
            }
            else
            {
                // Fall back to current track
                string url = _mbApi.NowPlaying_GetFileUrl?.Invoke();
                entry.WithContext("TargetFile", url ?? "");
            }
        }

        /// <summary>
        /// Reads from the now-playing track rather than from Pending_*, so File and the tags
        /// describe whichever track is current when the event arrives.
        /// </summary>
        private void AddTagsChangedContext(LogEntry entry)
        {
            // FileTagChanged provides the file path
            string url = _mbApi.NowPlaying_GetFileUrl?.Invoke();
            string artist = _mbApi.NowPlaying_GetFileTag?.Invoke(MetaDataType.Artist);
            string title = _mbApi.NowPlaying_GetFileTag?.Invoke(MetaDataType.TrackTitle);
            string album = _mbApi.NowPlaying_GetFileTag?.Invoke(MetaDataType.Album);

            entry
                .WithContext("File", url ?? "")
                .WithContext("Artist", artist ?? "")
                .WithContext("Title", title ?? "")
                .WithContext("Album", album ?? "");
        }

        /// <summary>
        /// Same pending-or-fallback pattern as TagsChanging; the else branch logs the now-playing
        /// track's rating instead.
        /// </summary>
        private void AddRatingChangingContext(LogEntry entry)
        {
            // RatingChanging uses Pending_* functions to access the pending change
            string pendingFile = _mbApi.Pending_GetFileUrl?.Invoke();
            if (!string.IsNullOrEmpty(pendingFile))
            {
                string beforeRating = _mbApi.Pending_GetFileTag?.Invoke(MetaDataType.Rating);
                entry
                    .WithContext("PendingFile", pendingFile)
                    .WithContext("BeforeRating", beforeRating ?? "");
            }
            else
            {
                // Fall back to current track
                string beforeRating = _mbApi.NowPlaying_GetFileTag?.Invoke(MetaDataType.Rating);
                entry.WithContext("BeforeRating", beforeRating ?? "");
            }
        }

        /// <summary>
        /// With no pending URL this adds nothing, so the entry holds only its category, message and
        /// source file.
        /// </summary>
        private void AddFileDeletingContext(LogEntry entry)
        {
            // Use Pending_* to log file being deleted
            string pendingFile = _mbApi.Pending_GetFileUrl?.Invoke();
            if (!string.IsNullOrEmpty(pendingFile))
            {
                string artist = _mbApi.Pending_GetFileTag?.Invoke(MetaDataType.Artist);
                string title = _mbApi.Pending_GetFileTag?.Invoke(MetaDataType.TrackTitle);
                string fileSize = _mbApi.Pending_GetFileProperty?.Invoke(FilePropertyType.Size);

                entry
                    .WithContext("DeletingFile", pendingFile)
                    .WithContext("Artist", artist ?? "")
                    .WithContext("Title", title ?? "")
                    .WithContext("FileSize", fileSize ?? "");
            }
        }

        /// <summary>
        /// Only a marker and a local timestamp in round-trip "o" format; no details of the deleted
        /// file are read here.
        /// </summary>
        private void AddFileDeletedContext(LogEntry entry)
        {
            // After deletion, the pending properties may not be accessible
            // Just log that deletion completed
            entry
                .WithContext("DeletionCompleted", true)
                .WithContext("DeletionTime", DateTime.Now.ToString("o"));
        }

        /// <summary>
        /// NewLibraryPath holds the plugin's persistent storage path as the API reports it after
        /// the switch.
        /// </summary>
        private void AddLibrarySwitchedContext(LogEntry entry)
        {
            // Log library switch - important for sync correlation
            string storagePath = _mbApi.Setting_GetPersistentStoragePath?.Invoke();
            entry
                .WithContext("NewLibraryPath", storagePath ?? "")
                .WithContext("SwitchTime", DateTime.Now.ToString("o"));
        }

        /// <summary>
        /// Destination is written in both branches; file details are added only when a pending file
        /// URL is available.
        /// </summary>
        private void AddFileAddedContext(LogEntry entry, string destination)
        {
            // Use Pending_* API to get details of file being added
            string pendingFile = _mbApi.Pending_GetFileUrl?.Invoke();
            if (!string.IsNullOrEmpty(pendingFile))
            {
                string artist = _mbApi.Pending_GetFileTag?.Invoke(MetaDataType.Artist);
                string title = _mbApi.Pending_GetFileTag?.Invoke(MetaDataType.TrackTitle);
                string format = _mbApi.Pending_GetFileProperty?.Invoke(FilePropertyType.Format);

                entry
                    .WithContext("AddedFile", pendingFile)
                    .WithContext("Artist", artist ?? "")
                    .WithContext("Title", title ?? "")
                    .WithContext("Format", format ?? "")
                    .WithContext("Destination", destination);
            }
            else
            {
                entry.WithContext("Destination", destination);
            }
        }

        /// <summary>
        /// Each playlist notification enumerates every playlist and its file list, so the cost
        /// grows with the number and size of playlists. Created picks the last playlist enumerated
        /// and remembers its URL; Updated looks that URL up again; Deleted logs only the total
        /// count.
        /// </summary>
        private void AddPlaylistContext(LogEntry entry, string action)
        {
            string[] files = null;

            // Query playlists to get playlist info
            entry
                .WithContext("PlaylistAction", action)
                .WithContext("ActionTime", DateTime.Now.ToString("o"));

            try
            {
                // Starts the enumeration that Playlist_QueryGetNextPlaylist then walks; if the
                // delegate is missing or returns false, only the action and time are logged.
                if (_mbApi.Playlist_QueryPlaylists?.Invoke() == true)
                {
                    var playlists = new List<PlaylistInfo>();
                    string url;
                    // The loop ends on the first null URL, and also right away if the
                    // next-playlist delegate is missing, since the null-conditional invoke then
                    // gives null.
                    while ((url = _mbApi.Playlist_QueryGetNextPlaylist?.Invoke()) != null)
                    {
                        var info = new PlaylistInfo { Url = url };
                        info.Name = _mbApi.Playlist_GetName?.Invoke(url);
                        // A missing type delegate leaves 0, which AddPlaylistDetails later writes
                        // as that PlaylistFormat value's name.
                        info.Type = _mbApi.Playlist_GetType?.Invoke(url) ?? 0;

                        // Get file count
                        if (_mbApi.Playlist_QueryFilesEx?.Invoke(url, out files) == true)
                        {
                            info.FileCount = files?.Length ?? 0;
                        }

                        playlists.Add(info);
                    }

                    // Counts only playlists returned by the enumeration; an empty library gives 0
                    // and no details.
                    entry.WithContext("TotalPlaylistCount", playlists.Count);

                    // For created/updated, add recent playlist info
                    if (action == "Created" && playlists.Count > 0)
                    {
                        // Log info about the last playlist (likely the new one)
                        var lastPlaylist = playlists[playlists.Count - 1];
                        // The last enumerated playlist is taken as the created one, and its URL is
                        // stored so that later Updated events can find it by exact URL match.
                        AddPlaylistDetails(entry, lastPlaylist, "Created");
                        _lastKnownPlaylistUrl = lastPlaylist.Url;
                    }
                    else if (action == "Updated" && !string.IsNullOrEmpty(_lastKnownPlaylistUrl))
                    {
                        // Find the last known playlist
                        var playlist = playlists.Find(p => p.Url == _lastKnownPlaylistUrl);
                        // If the remembered playlist is no longer in the list, for example after
                        // it was renamed or deleted, the entry gets no Updated details.
                        if (playlist != null)
                        {
                            AddPlaylistDetails(entry, playlist, "Updated");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                entry.WithContext("PlaylistQueryError", ex.Message);
            }
        }

        /// <summary>
        /// The prefix is prepended to every key, so "Created" gives CreatedPlaylistName,
        /// CreatedPlaylistPath, CreatedPlaylistType and CreatedPlaylistFileCount; a null name is
        /// written as "Unknown".
        /// </summary>
        private void AddPlaylistDetails(LogEntry entry, PlaylistInfo info, string prefix)
        {
            entry
                .WithContext(prefix + "PlaylistName", info.Name ?? "Unknown")
                .WithContext(prefix + "PlaylistPath", info.Url ?? "")
                .WithContext(prefix + "PlaylistType", ((PlaylistFormat)info.Type).ToString())
                .WithContext(prefix + "PlaylistFileCount", info.FileCount);
        }

        /// <summary>
        /// Always records completion time and status; when a SyncTracker is attached, it also adds
        /// the session summary and up to five failed file names, then resets the tracker.
        /// </summary>
        private void AddSyncCompletedContext(LogEntry entry)
        {
            // Sync completed - useful for debugging sync operations
            var now = DateTime.Now;
            entry
                .WithContext("SyncCompletedTime", now.ToString("o"))
                .WithContext("SyncStatus", "Completed");

            // Add detailed sync session summary if tracker is available
            if (SyncTracker != null)
            {
                // Summary and failed operations are read before Reset is called further down;
                // moving Reset earlier would log whatever the tracker holds after resetting.
                var summary = SyncTracker.GetSessionSummary();
                entry
                    .WithContext("SyncDurationMs", summary.DurationMs)
                    .WithContext("SyncDurationFormatted", FormatDuration((int)summary.DurationMs))
                    .WithContext("FilesSynced", summary.FilesSynced)
                    .WithContext("FilesDeleted", summary.FilesDeleted)
                    .WithContext("SyncErrors", summary.Errors)
                    .WithContext("DeviceName", summary.DeviceName ?? "Unknown")
                    .WithContext("ActiveOperationsAtEnd", summary.ActiveOperations);

                // If there were errors, log which files failed
                if (summary.Errors > 0)
                {
                    // Failures are listed only when the summary reports errors, and only if the
                    // tracker actually returns failed operations.
                    var failedOps = SyncTracker.GetFailedOperations();
                    if (failedOps.Count > 0)
                    {
                        // Log up to 5 failed files to avoid huge log entries
                        var failedFiles = string.Join("; ",
                            failedOps.Take(5).Select(f => f.FileName ?? Path.GetFileName(f.SourceFile)));
                        entry.WithContext("FailedFiles", failedFiles);
                        if (failedOps.Count > 5)
                            entry.WithContext("AdditionalFailures", failedOps.Count - 5);
                    }
                }

                // Reset tracker after logging (for next sync session)
                SyncTracker.Reset();
            }
        }

        private void AddDownloadCompletedContext(LogEntry entry)
        {
            // Download completed - track for sync correlation
            entry
                .WithContext("DownloadCompletedTime", DateTime.Now.ToString("o"))
                .WithContext("DownloadStatus", "Completed");
        }

        /// <summary>
        /// Records the screen bounds of three fixed dock areas at embed time, plus the main window
        /// handle, so the layout can be compared with later window events.
        /// </summary>
        private void AddEmbedInPanelContext(LogEntry entry)
        {
            // Plugin panel embedded - capture panel layout info
            var panels = new[] {
                PluginPanelDock.ApplicationWindow,
                PluginPanelDock.TrackAndArtistPanel,
                PluginPanelDock.MainPanel
            };

            // Each dock has its own try, so a failure on one area does not stop the others; keys
            // take the dock's enum name, e.g. Panel_MainPanel_Width.
            foreach (var dock in panels)
            {
                try
                {
                    // The result is nullable because of the null-conditional invoke; bounds with
                    // zero or negative width are skipped as well as a missing delegate.
                    var bounds = _mbApi.MB_GetPanelBounds?.Invoke(dock);
                    if (bounds.HasValue && bounds.Value.Width > 0)
                    {
                        string prefix = dock.ToString();
                        entry
                            .WithContext($"Panel_{prefix}_X", bounds.Value.X)
                            .WithContext($"Panel_{prefix}_Y", bounds.Value.Y)
                            .WithContext($"Panel_{prefix}_Width", bounds.Value.Width)
                            .WithContext($"Panel_{prefix}_Height", bounds.Value.Height);
                    }
                }
                catch
                {
                    // Non-critical
                }
            }

            // Try to get main window info for context
            try
            {
                // The handle is logged as a 64-bit number only when it is present and non-zero.
                var mainWindow = _mbApi.MB_GetWindowHandle?.Invoke();
                if (mainWindow.HasValue && mainWindow.Value != IntPtr.Zero)
                {
                    entry.WithContext("MainWindowHandle", mainWindow.Value.ToInt64());
                }
            }
            catch
            {
                // Non-critical
            }

            entry.WithContext("EmbedTime", DateTime.Now.ToString("o"));
        }

        /// <summary>
        /// With no handle, only WindowHandle 0 and ChangeTime are written and the method returns
        /// before any window query.
        /// </summary>
        private void AddApplicationWindowContext(LogEntry entry)
        {
            // Application window state changed (minimize, maximize, restore, move)
            var mainWindow = _mbApi.MB_GetWindowHandle?.Invoke();
            if (!mainWindow.HasValue || mainWindow.Value == IntPtr.Zero)
            {
                entry.WithContext("WindowHandle", 0)
                     .WithContext("ChangeTime", DateTime.Now.ToString("o"));
                return;
            }

            // The handle number lets this entry be matched with MainWindowHandle from the embed
            // entry.
            entry.WithContext("WindowHandle", mainWindow.Value.ToInt64());

            // Capture current window position and state for correlation with layout changes
            try
            {
                // A null result from SpyHelper means no window fields are added; the window text
                // is cut to 100 characters.
                var info = SpyHelper.GetControlInfo(mainWindow.Value);
                if (info != null)
                {
                    // Style and ExStyle are written as "0x" plus eight uppercase hex digits, which
                    // keeps every flag bit readable in the log.
                    entry.WithContext("WindowBounds_X", info.ScreenBounds.X)
                         .WithContext("WindowBounds_Y", info.ScreenBounds.Y)
                         .WithContext("WindowBounds_Width", info.ScreenBounds.Width)
                         .WithContext("WindowBounds_Height", info.ScreenBounds.Height)
                         .WithContext("WindowVisible", info.IsVisible)
                         .WithContext("WindowEnabled", info.IsEnabled)
                         .WithContext("WindowStyle", $"0x{info.Style:X8}")
                         .WithContext("WindowExStyle", $"0x{info.ExStyle:X8}")
                         .WithContext("WindowClassName", info.ClassName ?? "")
                         .WithContext("WindowText", TruncateString(info.WindowText, 100) ?? "");

                    // Check for minimized/maximized states
                    bool isMinimized = (info.Style & 0x20000000) != 0; // WS_MINIMIZE
                    bool isMaximized = (info.Style & 0x01000000) != 0; // WS_MAXIMIZE
                    // Both flags are derived from bit tests on the same Style value logged above,
                    // so they always agree with WindowStyle.
                    entry.WithContext("IsMinimized", isMinimized)
                         .WithContext("IsMaximized", isMaximized);
                }
            }
            catch
            {
                // Non-critical - continue without window details
            }

            // Written on every path that reaches here, including when the window query threw.
            entry.WithContext("ChangeTime", DateTime.Now.ToString("o"));
        }

        private void AddScreenSaverContext(LogEntry entry)
        {
            // Context when screen saver is about to activate
            var playState = _mbApi.Player_GetPlayState?.Invoke() ?? PlayState.Undefined;
            entry
                .WithContext("CurrentPlayState", playState.ToString())
                .WithContext("ActivationTime", DateTime.Now.ToString("o"));
        }

        #endregion

        #region Message Helpers

        /// <summary>
        /// Every message helper wraps its API reads in its own try and returns generic text on
        /// failure, so a broken call cannot drop the whole entry through HandleNotification's
        /// catch.
        /// </summary>
        private string GetTrackChangedMessage()
        {
            try
            {
                string artist = _mbApi.NowPlaying_GetFileTag?.Invoke(MetaDataType.Artist);
                string title = _mbApi.NowPlaying_GetFileTag?.Invoke(MetaDataType.TrackTitle);
                // Both artist and title must be non-empty for the detailed text; if either is
                // missing, the plain "Track changed" is used.
                if (!string.IsNullOrEmpty(artist) && !string.IsNullOrEmpty(title))
                {
                    return $"Now playing: {artist} - {title}";
                }
                return "Track changed";
            }
            catch
            {
                return "Track changed";
            }
        }

        private string GetPlayStateMessage()
        {
            try
            {
                // The state name goes into the text as the enum's ToString, and a missing delegate
                // gives "Undefined".
                var state = _mbApi.Player_GetPlayState?.Invoke() ?? PlayState.Undefined;
                return $"Play state changed to: {state}";
            }
            catch
            {
                return "Play state changed";
            }
        }

        private string GetMuteMessage()
        {
            try
            {
                bool muted = _mbApi.Player_GetMute?.Invoke() ?? false;
                return muted ? "Audio muted" : "Audio unmuted";
            }
            catch
            {
                return "Mute state changed";
            }
        }

        private string GetVolumeMessage()
        {
            try
            {
                float volume = _mbApi.Player_GetVolume?.Invoke() ?? 0;
                // Volume is a 0-1 fraction that is truncated to a whole percent, e.g. 0.5 gives
                // "Volume changed to: 50%".
                return $"Volume changed to: {(int)(volume * 100)}%";
            }
            catch
            {
                return "Volume level changed";
            }
        }

        private string GetRatingMessage()
        {
            try
            {
                string rating = _mbApi.NowPlaying_GetFileTag?.Invoke(MetaDataType.Rating);
                // Only a null rating becomes "none"; an empty string gives "Rating changed to: "
                // with nothing after it.
                return $"Rating changed to: {rating ?? "none"}";
            }
            catch
            {
                return "Rating changed";
            }
        }

        private string GetRepeatMessage()
        {
            try
            {
                var mode = _mbApi.Player_GetRepeat?.Invoke() ?? 0;
                // Interpolating the cast enum writes the mode's name, or its number if the value
                // has no name.
                return $"Repeat mode changed to: {(RepeatMode)mode}";
            }
            catch
            {
                return "Repeat mode changed";
            }
        }

        private string GetShuffleMessage()
        {
            try
            {
                bool shuffle = _mbApi.Player_GetShuffle?.Invoke() ?? false;
                return shuffle ? "Shuffle enabled" : "Shuffle disabled";
            }
            catch
            {
                return "Shuffle state changed";
            }
        }

        private string GetEqMessage()
        {
            try
            {
                bool enabled = _mbApi.Player_GetEqualiserEnabled?.Invoke() ?? false;
                return enabled ? "Equalizer enabled" : "Equalizer disabled";
            }
            catch
            {
                return "Equalizer state changed";
            }
        }

        private string GetScrobbleMessage()
        {
            try
            {
                bool enabled = _mbApi.Player_GetScrobbleEnabled?.Invoke() ?? false;
                return enabled ? "Scrobbling enabled" : "Scrobbling disabled";
            }
            catch
            {
                return "Scrobble state changed";
            }
        }

        private string GetReplayGainMessage()
        {
            try
            {
                var mode = _mbApi.Player_GetReplayGainMode?.Invoke() ?? 0;
                return $"ReplayGain mode changed to: {(ReplayGainMode)mode}";
            }
            catch
            {
                return "ReplayGain mode changed";
            }
        }

        private string GetStopAfterCurrentMessage()
        {
            try
            {
                bool enabled = _mbApi.Player_GetStopAfterCurrentEnabled?.Invoke() ?? false;
                return enabled ? "Stop after current enabled" : "Stop after current disabled";
            }
            catch
            {
                return "Stop after current changed";
            }
        }

        #endregion

        #region Utilities

        /// <summary>
        /// Uses minutes:seconds, and adds an hours field only from one hour up: 185000 ms gives
        /// "3:05" and 3725000 ms gives "1:02:05". Minutes are padded to two digits only when hours
        /// are shown.
        /// </summary>
        private string FormatDuration(int milliseconds)
        {
            var ts = TimeSpan.FromMilliseconds(milliseconds);
            if (ts.Hours > 0)
            {
                return $"{ts.Hours}:{ts.Minutes:D2}:{ts.Seconds:D2}";
            }
            return $"{ts.Minutes}:{ts.Seconds:D2}";
        }

        private string FormatFileSize(string sizeString)
        {
            // Empty or non-numeric input gives an empty string, so FileSizeFormatted is blank
            // whenever the raw size is.
            if (string.IsNullOrEmpty(sizeString) || !long.TryParse(sizeString, out long sizeBytes))
                return "";

            // Thresholds are binary multiples, so 1536 bytes gives "1.5 KB" and 5242880 gives "5.0
            // MB"; the decimal separator follows the current culture.
            if (sizeBytes >= 1073741824) // 1 GB
                return $"{sizeBytes / 1073741824.0:F1} GB";
            if (sizeBytes >= 1048576) // 1 MB
                return $"{sizeBytes / 1048576.0:F1} MB";
            if (sizeBytes >= 1024) // 1 KB
                return $"{sizeBytes / 1024.0:F1} KB";
            return $"{sizeBytes} B";
        }

        /// <summary>
        /// Null becomes an empty string, and values of maxLength characters or fewer pass through
        /// unchanged. Longer ones keep the first maxLength characters plus "...", so the result can
        /// be up to maxLength + 3 characters long.
        /// </summary>
        private string TruncateString(string value, int maxLength)
        {
            if (string.IsNullOrEmpty(value) || value.Length <= maxLength)
                return value ?? "";
            return value.Substring(0, maxLength) + "...";
        }

        /// <summary>
        /// Holds one playlist's details only while AddPlaylistContext builds its list; nothing
        /// keeps it after that call.
        /// </summary>
        private class PlaylistInfo
        {
            public string Url { get; set; }
            public string Name { get; set; }
            public PlaylistFormat Type { get; set; }
            public int FileCount { get; set; }
        }

        #endregion

        /// <summary>
        /// Writes the log entry to NLog.
        /// </summary>
        private void WriteToNLog(LogEntry entry)
        {
            // The fixed fields are written first and the context pairs after them, so a context
            // key with the same name, such as "Category", overwrites the fixed value in the NLog
            // event.
            var logEvent = new LogEventInfo(GetNLogLevel(entry.Level), "Clouseau.Events", entry.Message);
            logEvent.Properties["Timestamp"] = entry.Timestamp.ToString("o");
            // Two timestamp forms are sent: the round-trip "o" string for exact parsing and a
            // plain millisecond form for easy reading.
            logEvent.Properties["TimestampMs"] = entry.Timestamp.ToString("yyyy-MM-dd HH:mm:ss.fff");
            logEvent.Properties["Category"] = entry.Category;
            logEvent.Properties["EventType"] = entry.EventType;
            logEvent.Properties["EventTypeValue"] = entry.EventTypeValue;
            logEvent.Properties["Level"] = entry.Level;
            logEvent.Properties["SourceFile"] = entry.SourceFile ?? "";
            logEvent.Properties["SequenceNumber"] = entry.SequenceNumber;

            // Add context as properties
            if (entry.Context != null)
            {
                foreach (var kvp in entry.Context)
                {
                    // Context values are passed as their objects, so numbers and booleans keep
                    // their types for NLog layouts to format.
                    logEvent.Properties[kvp.Key] = kvp.Value;
                }
            }

            NLogger.Log(logEvent);
        }

        /// <summary>
        /// Maps log level string to NLog LogLevel.
        /// </summary>
        private LogLevel GetNLogLevel(string level)
        {
            // The match ignores case; null or any unrecognised text maps to Info, and the "Error"
            // level set in HandleNotification maps to Error.
            switch (level?.ToLowerInvariant())
            {
                case "debug":
                    return LogLevel.Debug;
                case "warn":
                case "warning":
                    return LogLevel.Warn;
                case "error":
                    return LogLevel.Error;
                case "info":
                default:
                    return LogLevel.Info;
            }
        }

        /// <summary>
        /// Subscribers run synchronously on the thread that called HandleNotification, so an
        /// exception thrown by a handler is caught there and turned into a LoggingError entry.
        /// </summary>
        protected virtual void OnLogEntryAdded(LogEntry entry)
        {
            LogEntryAdded?.Invoke(this, entry);
        }

        /// <summary>
        /// Releases the buffer and then suppresses finalization; after this the logger is not meant
        /// to be used again.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // The guard makes repeated calls harmless, and the buffer is disposed only on the
            // disposing path, not from a finalizer.
            if (!_disposed)
            {
                if (disposing)
                {
                    _buffer?.Dispose();
                }
                _disposed = true;
            }
        }
    }
}
