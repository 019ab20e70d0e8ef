// Stand-in for the host's plug-in API file. The host's own declarations can't be had, so this file
// holds only what the plug-in's code names: the API struct with one delegate field for every member
// it calls, the delegate types (ApiInterceptor's included), the enums and PluginInfo. Each signature
// is the one its callers imply.
using System;
using System.Drawing;
using System.Runtime.InteropServices;

namespace MusicBeePlugin
{
    public partial class Plugin
    {
        /// <summary>
        /// Unmanaged memory fills this struct field by field in declaration order, so adding,
        /// dropping or moving a delegate shifts every field after it. This stub declares only the
        /// members the plug-in calls, while the host's own API struct has more.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct MusicBeeApiInterface
        {
            public short InterfaceVersion;
            public short ApiRevision;
            public MusicBeeVersion MusicBeeVersion;

            // Now playing and pending file
            public NowPlaying_GetFileUrlDelegate NowPlaying_GetFileUrl;
            public NowPlaying_GetDurationDelegate NowPlaying_GetDuration;
            public NowPlaying_GetFilePropertyDelegate NowPlaying_GetFileProperty;
            public NowPlaying_GetFileTagDelegate NowPlaying_GetFileTag;
            public NowPlaying_GetLyricsDelegate NowPlaying_GetLyrics;
            public NowPlaying_GetArtworkDelegate NowPlaying_GetArtwork;
            public NowPlaying_GetArtworkDelegate NowPlaying_GetArtworkUrl;
            public NowPlaying_GetArtworkDelegate NowPlaying_GetDownloadedArtworkUrl;
            public NowPlaying_GetArtistPictureDelegate NowPlaying_GetArtistPicture;
            public NowPlaying_GetArtistPictureUrlsDelegate NowPlaying_GetArtistPictureUrls;
            public NowPlaying_GetSpectrumDataDelegate NowPlaying_GetSpectrumData;
            public NowPlaying_GetSoundGraphDelegate NowPlaying_GetSoundGraph;
            public NowPlaying_GetSoundGraphExDelegate NowPlaying_GetSoundGraphEx;
            public NowPlaying_GetFileUrlDelegate Pending_GetFileUrl;
            public NowPlaying_GetFilePropertyDelegate Pending_GetFileProperty;
            public NowPlaying_GetFileTagDelegate Pending_GetFileTag;

            // Player
            public Player_GetPositionDelegate Player_GetPosition;
            public Player_GetPlayStateDelegate Player_GetPlayState;
            public Player_GetVolumeDelegate Player_GetVolume;
            public Player_GetShuffleDelegate Player_GetShuffle;
            public Player_GetMuteDelegate Player_GetMute;
            public Player_GetEqualiserEnabledDelegate Player_GetEqualiserEnabled;
            public Player_GetScrobbleEnabledDelegate Player_GetScrobbleEnabled;
            public Player_GetAutoDjEnabledDelegate Player_GetAutoDjEnabled;
            public Player_GetStopAfterCurrentEnabledDelegate Player_GetStopAfterCurrentEnabled;
            public Player_GetCrossfadeDelegate Player_GetCrossfade;
            public Player_GetDspEnabledDelegate Player_GetDspEnabled;
            public Player_GetShowTimeRemainingDelegate Player_GetShowTimeRemaining;
            public Player_GetShowRatingTrackDelegate Player_GetShowRatingTrack;
            public Player_GetShowRatingLoveDelegate Player_GetShowRatingLove;
            public Player_GetRepeatDelegate Player_GetRepeat;
            public Player_GetReplayGainModeDelegate Player_GetReplayGainMode;
            public Player_GetOutputDevicesDelegate Player_GetOutputDevices;
            public Player_GetButtonEnabledDelegate Player_GetButtonEnabled;
            public Player_ActionDelegate Player_Action;
            public Player_SetVolumeDelegate Player_SetVolume;
            public Player_SetPositionDelegate Player_SetPosition;
            public Player_SetMuteDelegate Player_SetMute;
            public Player_SetShuffleDelegate Player_SetShuffle;
            public Player_SetRepeatDelegate Player_SetRepeat;
            public Player_SetEqualiserEnabledDelegate Player_SetEqualiserEnabled;
            public Player_SetScrobbleEnabledDelegate Player_SetScrobbleEnabled;
            public Player_SetDspEnabledDelegate Player_SetDspEnabled;
            public Player_SetCrossfadeDelegate Player_SetCrossfade;
            public Player_SetReplayGainModeDelegate Player_SetReplayGainMode;
            public Player_ShowEqualiserDelegate Player_ShowEqualiser;
            public Player_QueueRandomTracksDelegate Player_QueueRandomTracks;

            // Now playing list
            public NowPlayingList_GetCurrentIndexDelegate NowPlayingList_GetCurrentIndex;
            public NowPlayingList_GetNextIndexDelegate NowPlayingList_GetNextIndex;
            public NowPlayingList_IsAnyPriorTracksDelegate NowPlayingList_IsAnyPriorTracks;
            public NowPlayingList_IsAnyFollowingTracksDelegate NowPlayingList_IsAnyFollowingTracks;
            public NowPlayingList_ActionDelegate NowPlayingList_Action;
            public NowPlayingList_GetFileUrlDelegate NowPlayingList_GetFileUrl;
            public NowPlayingList_GetFilePropertyDelegate NowPlayingList_GetFileProperty;
            public NowPlayingList_GetFileTagDelegate NowPlayingList_GetFileTag;
            public NowPlayingList_FileActionDelegate NowPlayingList_FileAction;
            public NowPlayingList_FilesActionDelegate NowPlayingList_FilesAction;
            public NowPlayingList_RemoveAtDelegate NowPlayingList_RemoveAt;

            // Library
            public Library_GetFilePropertyDelegate Library_GetFileProperty;
            public Library_GetFileTagDelegate Library_GetFileTag;
            public Library_SetFileTagDelegate Library_SetFileTag;
            public Library_CommitTagsToFileDelegate Library_CommitTagsToFile;
            public Library_GetLyricsDelegate Library_GetLyrics;
            public Library_QueryFilesDelegate Library_QueryFiles;
            public Library_QueryGetNextFileDelegate Library_QueryGetNextFile;

            // Playlists
            public Playlist_QueryPlaylistsDelegate Playlist_QueryPlaylists;
            public Playlist_QueryGetNextPlaylistDelegate Playlist_QueryGetNextPlaylist;
            public Playlist_GetTypeDelegate Playlist_GetType;
            public Playlist_QueryFilesDelegate Playlist_QueryFiles;
            public Playlist_QueryFilesExDelegate Playlist_QueryFilesEx;
            public Playlist_GetNameDelegate Playlist_GetName;
            public Playlist_IsInListDelegate Playlist_IsInList;
            public Playlist_DeletePlaylistDelegate Playlist_DeletePlaylist;
            public Playlist_PlayNowDelegate Playlist_PlayNow;

            // Settings
            public Setting_GetPersistentStoragePathDelegate Setting_GetPersistentStoragePath;
            public Setting_GetSkinDelegate Setting_GetSkin;
            public Setting_GetSkinElementColourDelegate Setting_GetSkinElementColour;
            public Setting_GetFieldNameDelegate Setting_GetFieldName;
            public Setting_GetDataTypeDelegate Setting_GetDataType;
            public Setting_IsWindowBordersSkinnedDelegate Setting_IsWindowBordersSkinned;
            public Setting_GetDefaultFontDelegate Setting_GetDefaultFont;
            public Setting_GetLastFmUserIdDelegate Setting_GetLastFmUserId;
            public Setting_GetWebProxyDelegate Setting_GetWebProxy;

            // Host
            public MB_WindowHandleDelegate MB_GetWindowHandle;
            public MB_GetPanelBoundsDelegate MB_GetPanelBounds;
            public MB_RefreshPanelsDelegate MB_RefreshPanels;
            public MB_TraceDelegate MB_Trace;
            public MB_ReleaseStringDelegate MB_ReleaseString;
            public MB_SendNotificationDelegate MB_SendNotification;
            public MB_GetLocalisationDelegate MB_GetLocalisation;
            public MB_ShowNowPlayingAssistantDelegate MB_ShowNowPlayingAssistant;
            public MB_InvokeCommandDelegate MB_InvokeCommand;
            public MB_SetWindowSizeDelegate MB_SetWindowSize;

            /// <summary>Copies the struct the host passes in.</summary>
            public void Initialise(IntPtr apiInterfacePtr)
            {
                // Reads a whole struct of this layout from the pointer in one call, so the memory
                // behind it must be at least that large, with a function pointer wherever a
                // delegate field falls.
                this = (MusicBeeApiInterface)Marshal.PtrToStructure(apiInterfacePtr, typeof(MusicBeeApiInterface));
            }
        }

        /// <summary>
        /// This stub has fewer fields than the host's PluginInfo, which also carries the target
        /// application, the minimum interface version and API revision, the notifications to
        /// receive and the configuration panel height.
        /// </summary>
        public class PluginInfo
        {
            public string Name;
            public string Description;
            public string Author;
            public PluginType Type;
            public short VersionMajor;
            public short VersionMinor;
            public short Revision;
        }

        /// <summary>
        /// This enum and those after it list only the members the plug-in names, while the host's
        /// enums have more. Values here follow declaration order from zero and need not match the
        /// host's numbering.
        /// </summary>
        public enum MusicBeeVersion { Unknown }

        public enum PluginType { General }

        public enum PluginCloseReason { MusicBeeClosing }

        public enum NotificationType
        {
            PluginStartup, MusicBeeStarted, ShutdownStarted, TrackChanging, TrackChanged, PlayStateChanged,
            AutoDjStarted, AutoDjStopped, VolumeMuteChanged, VolumeLevelChanged, NowPlayingListChanged,
            NowPlayingListEnded, NowPlayingArtworkReady, NowPlayingLyricsReady, PlayingTracksChanged,
            PlayingTracksQueueChanged, PlayerRepeatChanged, PlayerShuffleChanged, PlayerEqualiserOnOffChanged,
            PlayerScrobbleChanged, ReplayGainChanged, StopAfterCurrentChanged, FileDeleting, FileDeleted,
            LibrarySwitched, FileAddedToLibrary, FileAddedToInbox, TagsChanging, TagsChanged, RatingChanging,
            RatingChanged, PlayCountersChanged, PlaylistCreated, PlaylistUpdated, PlaylistDeleted,
            DownloadCompleted, SynchCompleted, EmbedInPanel, ApplicationWindowChanged, ScreenSaverActivating
        }

        public enum PlayState { Undefined, Loading, Playing, Paused, Stopped }

        public enum RepeatMode { None, All, One }

        public enum ReplayGainMode { Off }

        public enum MetaDataType
        {
            TrackTitle, Artist, Album, AlbumArtist, Genre, Year, TrackNo, TrackCount, DiscNo, DiscCount,
            Composer, Rating, RatingLove, BeatsPerMin, Comment, Mood, Grouping, Publisher, Encoder, HasLyrics
        }

        public enum FilePropertyType
        {
            Kind, Format, Size, Channels, SampleRate, Bitrate, DateModified, DateAdded, LastPlayed,
            PlayCount, SkipCount, Status, ReplayGainTrack, ReplayGainAlbum
        }

        public enum PictureLocations { None }

        public enum PlaylistFormat { Unknown }

        public enum PluginPanelDock { ApplicationWindow, TrackAndArtistPanel, MainPanel }

        public enum Command { None }

        public enum SkinElement { SkinInputPanelLabel }

        public enum ElementState { ElementStateDefault }

        public enum ElementComponent { ComponentForeground }

        public delegate string NowPlaying_GetFileUrlDelegate();
        public delegate int NowPlaying_GetDurationDelegate();
        public delegate string NowPlaying_GetFilePropertyDelegate(FilePropertyType type);
        public delegate string NowPlaying_GetFileTagDelegate(MetaDataType field);
        public delegate string NowPlaying_GetLyricsDelegate();
        public delegate string NowPlaying_GetArtworkDelegate();
        public delegate string NowPlaying_GetArtistPictureDelegate(int fadingPercent);
        public delegate bool NowPlaying_GetArtistPictureUrlsDelegate(bool localOnly, out string[] urls);
        public delegate int NowPlaying_GetSpectrumDataDelegate(float[] fftData);
        public delegate bool NowPlaying_GetSoundGraphDelegate(float[] graphData);
        public delegate bool NowPlaying_GetSoundGraphExDelegate(float[] graphData, float[] peakData);
        public delegate int Player_GetPositionDelegate();
        public delegate PlayState Player_GetPlayStateDelegate();
        public delegate float Player_GetVolumeDelegate();
        public delegate bool Player_GetShuffleDelegate();
        public delegate bool Player_GetMuteDelegate();
        public delegate bool Player_GetEqualiserEnabledDelegate();
        public delegate bool Player_GetScrobbleEnabledDelegate();
        public delegate bool Player_GetAutoDjEnabledDelegate();
        public delegate bool Player_GetStopAfterCurrentEnabledDelegate();
        public delegate bool Player_GetCrossfadeDelegate();
        public delegate bool Player_GetDspEnabledDelegate();
        public delegate bool Player_GetShowTimeRemainingDelegate();
        public delegate bool Player_GetShowRatingTrackDelegate();
        public delegate bool Player_GetShowRatingLoveDelegate();
        public delegate RepeatMode Player_GetRepeatDelegate();
        public delegate ReplayGainMode Player_GetReplayGainModeDelegate();
        public delegate bool Player_GetOutputDevicesDelegate(out string[] deviceNames, out string activeDeviceName);
        public delegate bool Player_GetButtonEnabledDelegate(int button);
        public delegate bool Player_ActionDelegate();
        public delegate bool Player_SetVolumeDelegate(float volume);
        public delegate bool Player_SetPositionDelegate(int position);
        public delegate bool Player_SetMuteDelegate(bool mute);
        public delegate bool Player_SetShuffleDelegate(bool shuffle);
        public delegate bool Player_SetRepeatDelegate(RepeatMode repeat);
        public delegate bool Player_SetEqualiserEnabledDelegate(bool enabled);
        public delegate bool Player_SetScrobbleEnabledDelegate(bool enabled);
        public delegate bool Player_SetDspEnabledDelegate(bool enabled);
        public delegate bool Player_SetCrossfadeDelegate(bool crossfade);
        public delegate bool Player_SetReplayGainModeDelegate(ReplayGainMode mode);
        public delegate bool Player_ShowEqualiserDelegate();
        public delegate bool Player_QueueRandomTracksDelegate(int count);
        public delegate int NowPlayingList_GetCurrentIndexDelegate();
        public delegate int NowPlayingList_GetNextIndexDelegate(int offset);
        public delegate bool NowPlayingList_IsAnyPriorTracksDelegate();
        public delegate bool NowPlayingList_IsAnyFollowingTracksDelegate();
        public delegate bool NowPlayingList_ActionDelegate();
        public delegate string NowPlayingList_GetFileUrlDelegate(int index);
        public delegate string NowPlayingList_GetFilePropertyDelegate(int index, FilePropertyType type);
        public delegate string NowPlayingList_GetFileTagDelegate(int index, MetaDataType field);
        public delegate bool NowPlayingList_FileActionDelegate(string sourceFileUrl);
        public delegate bool NowPlayingList_FilesActionDelegate(string[] sourceFileUrls);
        public delegate bool NowPlayingList_RemoveAtDelegate(int index);
        public delegate string Library_GetFilePropertyDelegate(string sourceFileUrl, FilePropertyType type);
        public delegate string Library_GetFileTagDelegate(string sourceFileUrl, MetaDataType field);
        public delegate bool Library_SetFileTagDelegate(string sourceFileUrl, MetaDataType field, string value);
        public delegate bool Library_CommitTagsToFileDelegate(string sourceFileUrl);
        public delegate string Library_GetLyricsDelegate(string sourceFileUrl, int type);
        public delegate bool Library_QueryFilesDelegate(string query);
        public delegate string Library_QueryGetNextFileDelegate();
        public delegate bool Playlist_QueryPlaylistsDelegate();
        public delegate string Playlist_QueryGetNextPlaylistDelegate();
        public delegate PlaylistFormat Playlist_GetTypeDelegate(string playlistUrl);
        public delegate bool Playlist_QueryFilesDelegate(string playlistUrl);
        public delegate bool Playlist_QueryFilesExDelegate(string playlistUrl, out string[] filenames);
        public delegate string Playlist_GetNameDelegate(string playlistUrl);
        public delegate bool Playlist_IsInListDelegate(string playlistUrl, string filename);
        public delegate bool Playlist_DeletePlaylistDelegate(string playlistUrl);
        public delegate bool Playlist_PlayNowDelegate(string playlistUrl);
        public delegate string Setting_GetPersistentStoragePathDelegate();
        public delegate string Setting_GetSkinDelegate();
        public delegate int Setting_GetSkinElementColourDelegate(SkinElement element, ElementState state, ElementComponent component);
        public delegate string Setting_GetFieldNameDelegate(MetaDataType field);
        public delegate int Setting_GetDataTypeDelegate(MetaDataType field);
        public delegate bool Setting_IsWindowBordersSkinnedDelegate();
        public delegate Font Setting_GetDefaultFontDelegate();
        public delegate string Setting_GetLastFmUserIdDelegate();
        public delegate string Setting_GetWebProxyDelegate();
        public delegate IntPtr MB_WindowHandleDelegate();
        public delegate Rectangle MB_GetPanelBoundsDelegate(PluginPanelDock dock);
        public delegate void MB_RefreshPanelsDelegate();
        public delegate void MB_TraceDelegate(string message);
        public delegate void MB_ReleaseStringDelegate(string message);
        public delegate void MB_SendNotificationDelegate(NotificationType type);
        public delegate string MB_GetLocalisationDelegate(string id, string defaultText);
        public delegate bool MB_ShowNowPlayingAssistantDelegate();
        public delegate bool MB_InvokeCommandDelegate(Command command, object parameter);
        public delegate bool MB_SetWindowSizeDelegate(int width, int height);
    }
}
