/*
 * Wraps each delegate field of MusicBee's API struct in a timing closure, so every call made
 * through the struct is measured, counted and checked for slowness and odd usage patterns.
 * WrapApiDelegates walks the struct's public delegate fields by reflection. For each one it asks
 * CreateTypedWrapper for a wrapper of the same type and writes it back into the caller's copy of
 * the struct through the ref parameter. Each wrapper goes through WrapCall or WrapCallVoid, which
 * time the original call and pass the outcome to RecordCall. RecordCall updates a per-method
 * statistics entry in a shared concurrent dictionary, appends to a bounded queue of recent calls,
 * logs, raises slow-call events and then runs the anomaly checks over that queue, which the query
 * methods read while interception continues.
 */
using System;
using System.Threading;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using MusicBeePlugin.Clouseau.Core;
using static MusicBeePlugin.Plugin;

namespace MusicBeePlugin.Clouseau.Introspection
{
    /// <summary>
    /// Intercepts MusicBee API calls to monitor performance and detect slow operations.
    /// Uses reflection-based wrapping of API methods for transparent monitoring.
    ///
    /// This class wraps MusicBee's Plugin.MusicBeeApiInterface delegates to:
    /// - Track execution time for each API call
    /// - Log slow API calls (configurable threshold)
    /// - Track call frequency and patterns
    /// - Detect potential issues (e.g., rapid repeated calls)
    /// </summary>
    public class ApiInterceptor
    {
        /// <summary>
        /// Class-wide NLog logger; per-field wrapping failures and errors swallowed while recording
        /// calls are written to it at trace level.
        /// </summary>
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Compared with &gt;= in RecordCall, so a call of exactly this many milliseconds already
        /// counts as slow; the constructor does not check that it is below the error threshold.
        /// </summary>
        private readonly int _warnThresholdMs;
        /// <summary>
        /// Tested before the warning threshold, so a call at or above this value raises only the
        /// error-severity event, never both.
        /// </summary>
        private readonly int _errorThresholdMs;
        /// <summary>
        /// Fixed at construction; when false, WrapApiDelegates returns at once and no call is ever
        /// recorded.
        /// </summary>
        private readonly bool _enabled;

        // Thread-safe statistics tracking
        private readonly ConcurrentDictionary<string, ApiCallStatistics> _callStatistics;
        /// <summary>
        /// Recent calls in arrival order, oldest at the head; RecordCall trims it toward
        /// MaxRecentCalls and CheckForAnomalies scans all of it on every recorded call.
        /// </summary>
        private readonly ConcurrentQueue<ApiCallRecord> _recentCalls;

        // Maximum recent calls to keep in memory
        private const int MaxRecentCalls = 1000;

        // Original API reference and wrapped state
        private object _originalApi;
        /// <summary>
        /// Set only at the end of the wrapping loop and never cleared in this class; it becomes
        /// true even when no field was wrapped.
        /// </summary>
        private bool _isIntercepting;

        // Sequence number assigned to each recorded call
        private long _callSequence = 0L;

        /// <summary>
        /// Event raised when a slow API call is detected
        /// </summary>
        public event EventHandler<SlowApiCallEventArgs> SlowCallDetected;

        /// <summary>
        /// Event raised when an anomaly in API usage is detected
        /// </summary>
        public event EventHandler<ApiAnomalyEventArgs> AnomalyDetected;

        /// <summary>
        /// Creates a new API interceptor
        /// </summary>
        /// <param name="enabled">Whether interception is enabled</param>
        /// <param name="warnThresholdMs">Threshold for warning about slow calls (ms)</param>
        /// <param name="errorThresholdMs">Threshold for error logging slow calls (ms)</param>
        public ApiInterceptor(bool enabled = true, int warnThresholdMs = 100, int errorThresholdMs = 500)
        {
            _enabled = enabled;
            // No range checks are made; with a warning threshold of 0, every recorded call, even
            // one measured at 0 ms, is reported as at least a warning.
            _warnThresholdMs = warnThresholdMs;
            _errorThresholdMs = errorThresholdMs;
            // Both collections are created here and never replaced, so every wrapper closure and
            // every query reads the same instances for the object's lifetime.
            _callStatistics = new ConcurrentDictionary<string, ApiCallStatistics>();
            _recentCalls = new ConcurrentQueue<ApiCallRecord>();
        }

        /// <summary>
        /// Gets whether interception is currently active
        /// </summary>
        public bool IsIntercepting => _isIntercepting;

        /// <summary>
        /// Gets the current warning threshold in milliseconds
        /// </summary>
        public int WarnThresholdMs => _warnThresholdMs;

        /// <summary>
        /// Gets the current error threshold in milliseconds
        /// </summary>
        public int ErrorThresholdMs => _errorThresholdMs;

        /// <summary>
        /// Gets total number of API calls recorded
        /// </summary>
        public long TotalCallCount => _callStatistics.Values.Sum(s => s.CallCount);

        /// <summary>
        /// Wraps the MusicBee API interface with instrumented delegates.
        /// This enables automatic timing of all API calls without modifying calling code.
        /// </summary>
        /// <param name="mbApiInterface">Reference to the MusicBee API interface to wrap</param>
        /// <returns>True if wrapping was successful</returns>
        public bool WrapApiDelegates(ref MusicBeeApiInterface mbApiInterface)
        {
            if (!_enabled)
            {
                // Returning here leaves the caller's struct untouched, so its delegates stay
                // unwrapped and IsIntercepting stays false.
                Logger.Info("API interception is disabled in settings");
                return false;
            }

            try
            {
                Logger.Info("Wrapping MusicBee API delegates for interception...");
                // Assigning the struct to an object field boxes a copy taken before any field is
                // replaced, so that copy keeps the original delegates.
                _originalApi = mbApiInterface;

                // Get all fields of the API interface struct that are delegates
                var apiType = typeof(MusicBeeApiInterface);
                // Only public instance fields are visited; properties and non-public fields of the
                // struct are never wrapped.
                var fields = apiType.GetFields(BindingFlags.Public | BindingFlags.Instance);

                int wrappedCount = 0;
                int skippedCount = 0;

                // Each delegate field is handled on its own: a null value, a delegate type with no
                // case in CreateTypedWrapper, or an exception while wrapping increments
                // skippedCount and moves on, so one failure never stops the remaining fields.
                foreach (var field in fields)
                {
                    // Skip non-delegate fields (only wrap delegate types)
                    if (!typeof(Delegate).IsAssignableFrom(field.FieldType))
                    {
                        // Non-delegate fields are passed over without being counted as either
                        // wrapped or skipped.
                        continue;
                    }

                    try
                    {
                        // The method expects an unwrapped struct; run again on one it already
                        // wrapped, it would wrap the wrappers (they share the delegate type) and
                        // every call would then be recorded twice.
                        var originalDelegate = field.GetValue(mbApiInterface) as Delegate;
                        if (originalDelegate == null)
                        {
                            skippedCount++;
                            continue;
                        }

                        // The result is either a delegate of the field's exact type, ready to be
                        // stored back, or null when no case matches or construction fails.
                        var wrappedDelegate = CreateWrapperDelegate(field.Name, originalDelegate);
                        if (wrappedDelegate != null)
                        {
                            // Box the struct so the field assignment is kept, then copy it back
                            object boxedApi = mbApiInterface;
                            // FieldInfo.SetValue on a struct changes only the boxed instance it
                            // receives; passing mbApiInterface directly would box a temporary copy
                            // and the assignment would be lost, so the named box is written and
                            // then unboxed.
                            field.SetValue(boxedApi, wrappedDelegate);
                            // Unboxing copies the whole struct back into the caller's variable
                            // through ref, so each wrapped field costs one box and one unbox of
                            // the struct.
                            mbApiInterface = (MusicBeeApiInterface)boxedApi;
                            wrappedCount++;
                        }
                        else
                        {
                            // A null wrapper leaves the field holding its original delegate, which
                            // then runs without timing.
                            skippedCount++;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Logged at trace level so per-field failures stay out of normal logs; the
                        // field keeps its original delegate.
                        Logger.Trace($"Could not wrap delegate {field.Name}: {ex.Message}");
                        skippedCount++;
                    }
                }

                // Reached whatever the counts are, so a true result means the loop ran, not that
                // any delegate was wrapped.
                _isIntercepting = true;
                Logger.Info($"API interception enabled: {wrappedCount} delegates wrapped, {skippedCount} skipped");
                return true;
            }
            catch (Exception ex)
            {
                // Only failures outside the per-field handler land here, such as the reflection
                // lookup on the struct type, and they are reported as a false result.
                Logger.Error(ex, "Failed to wrap API delegates");
                return false;
            }
        }

        /// <summary>
        /// Creates a wrapper delegate that times the original delegate execution
        /// </summary>
        private Delegate CreateWrapperDelegate(string methodName, Delegate originalDelegate)
        {
            // The runtime type of the instance is used, and CreateTypedWrapper matches it by exact
            // equality, so a delegate of any type without its own case falls through to the
            // unsupported path.
            var delegateType = originalDelegate.GetType();
            var invokeMethod = delegateType.GetMethod("Invoke");

            // A type with no Invoke method yields null, which WrapApiDelegates counts as skipped.
            if (invokeMethod == null) return null;

            var parameters = invokeMethod.GetParameters();
            var returnType = invokeMethod.ReturnType;

            // For simplicity, we'll use a generic wrapper approach
            // This creates a closure that times the original call
            return CreateTypedWrapper(methodName, originalDelegate, delegateType);
        }

        /// <summary>
        /// Creates a typed wrapper delegate based on the original delegate signature
        /// </summary>
        private Delegate CreateTypedWrapper(string methodName, Delegate original, Type delegateType)
        {
            // Each case below compares delegateType for exact equality, casts the original once
            // and builds a new delegate of that same type whose closure captures the cast original
            // and methodName. The same type is needed because SetValue stores the result back into
            // the struct field. Arguments pass through unchanged and the original's return value
            // is returned by the wrapper.
            try
            {
                // Handle common delegate types by signature

                // Player and now playing delegates
                if (delegateType == typeof(NowPlaying_GetFileUrlDelegate))
                {
                    // Casting outside the lambda lets the closure call the typed original directly
                    // rather than through DynamicInvoke on each call.
                    var orig = (NowPlaying_GetFileUrlDelegate)original;
                    // Every invocation of the wrapper starts a fresh WrapCall, so concurrent calls
                    // each get their own stopwatch and their own record.
                    return new NowPlaying_GetFileUrlDelegate(() =>
                        WrapCall(methodName, () => orig()));
                }
                if (delegateType == typeof(NowPlaying_GetFileTagDelegate))
                {
                    var orig = (NowPlaying_GetFileTagDelegate)original;
                    // The parameter is forwarded as received; the wrapper only adds timing around
                    // the original call.
                    return new NowPlaying_GetFileTagDelegate((field) =>
                        WrapCall(methodName, () => orig(field)));
                }
                if (delegateType == typeof(NowPlaying_GetDurationDelegate))
                {
                    var orig = (NowPlaying_GetDurationDelegate)original;
                    return new NowPlaying_GetDurationDelegate(() =>
                        WrapCall(methodName, () => orig()));
                }
                if (delegateType == typeof(Player_GetPositionDelegate))
                {
                    var orig = (Player_GetPositionDelegate)original;
                    return new Player_GetPositionDelegate(() =>
                        WrapCall(methodName, () => orig()));
                }
                if (delegateType == typeof(Player_GetPlayStateDelegate))
                {
                    var orig = (Player_GetPlayStateDelegate)original;
                    return new Player_GetPlayStateDelegate(() =>
                        WrapCall(methodName, () => orig()));
                }
                if (delegateType == typeof(Player_GetVolumeDelegate))
                {
                    var orig = (Player_GetVolumeDelegate)original;
                    return new Player_GetVolumeDelegate(() =>
                        WrapCall(methodName, () => orig()));
                }
                if (delegateType == typeof(Player_GetShuffleDelegate))
                {
                    var orig = (Player_GetShuffleDelegate)original;
                    return new Player_GetShuffleDelegate(() =>
                        WrapCall(methodName, () => orig()));
                }
                if (delegateType == typeof(Player_GetMuteDelegate))
                {
                    var orig = (Player_GetMuteDelegate)original;
                    return new Player_GetMuteDelegate(() =>
                        WrapCall(methodName, () => orig()));
                }
                if (delegateType == typeof(Player_GetEqualiserEnabledDelegate))
                {
                    var orig = (Player_GetEqualiserEnabledDelegate)original;
                    return new Player_GetEqualiserEnabledDelegate(() =>
                        WrapCall(methodName, () => orig()));
                }
                if (delegateType == typeof(Player_GetScrobbleEnabledDelegate))
                {
                    var orig = (Player_GetScrobbleEnabledDelegate)original;
                    return new Player_GetScrobbleEnabledDelegate(() =>
                        WrapCall(methodName, () => orig()));
                }
                if (delegateType == typeof(Player_GetAutoDjEnabledDelegate))
                {
                    var orig = (Player_GetAutoDjEnabledDelegate)original;
                    return new Player_GetAutoDjEnabledDelegate(() =>
                        WrapCall(methodName, () => orig()));
                }
                if (delegateType == typeof(Player_GetStopAfterCurrentEnabledDelegate))
                {
                    var orig = (Player_GetStopAfterCurrentEnabledDelegate)original;
                    return new Player_GetStopAfterCurrentEnabledDelegate(() =>
                        WrapCall(methodName, () => orig()));
                }
                if (delegateType == typeof(Player_GetCrossfadeDelegate))
                {
                    var orig = (Player_GetCrossfadeDelegate)original;
                    return new Player_GetCrossfadeDelegate(() =>
                        WrapCall(methodName, () => orig()));
                }
                if (delegateType == typeof(Player_GetDspEnabledDelegate))
                {
                    var orig = (Player_GetDspEnabledDelegate)original;
                    return new Player_GetDspEnabledDelegate(() =>
                        WrapCall(methodName, () => orig()));
                }
                if (delegateType == typeof(Player_GetShowTimeRemainingDelegate))
                {
                    var orig = (Player_GetShowTimeRemainingDelegate)original;
                    return new Player_GetShowTimeRemainingDelegate(() =>
                        WrapCall(methodName, () => orig()));
                }
                if (delegateType == typeof(Player_GetShowRatingTrackDelegate))
                {
                    var orig = (Player_GetShowRatingTrackDelegate)original;
                    return new Player_GetShowRatingTrackDelegate(() =>
                        WrapCall(methodName, () => orig()));
                }
                if (delegateType == typeof(Player_GetShowRatingLoveDelegate))
                {
                    var orig = (Player_GetShowRatingLoveDelegate)original;
                    return new Player_GetShowRatingLoveDelegate(() =>
                        WrapCall(methodName, () => orig()));
                }
                if (delegateType == typeof(Player_GetRepeatDelegate))
                {
                    var orig = (Player_GetRepeatDelegate)original;
                    return new Player_GetRepeatDelegate(() =>
                        WrapCall(methodName, () => orig()));
                }
                if (delegateType == typeof(Player_GetReplayGainModeDelegate))
                {
                    var orig = (Player_GetReplayGainModeDelegate)original;
                    return new Player_GetReplayGainModeDelegate(() =>
                        WrapCall(methodName, () => orig()));
                }
                // One delegate type can back several struct fields; each field still gets its own
                // wrapper because methodName comes from the field, so their statistics stay
                // separate.
                if (delegateType == typeof(Player_ActionDelegate))
                {
                    var orig = (Player_ActionDelegate)original;
                    return new Player_ActionDelegate(() =>
                        WrapCall(methodName, () => orig()));
                }
                if (delegateType == typeof(Player_SetVolumeDelegate))
                {
                    var orig = (Player_SetVolumeDelegate)original;
                    // The argument is captured by the inner lambda per invocation, so the value
                    // passed at call time is the one that reaches the original.
                    return new Player_SetVolumeDelegate((v) =>
                        WrapCall(methodName, () => orig(v)));
                }
                if (delegateType == typeof(Player_SetPositionDelegate))
                {
                    var orig = (Player_SetPositionDelegate)original;
                    return new Player_SetPositionDelegate((p) =>
                        WrapCall(methodName, () => orig(p)));
                }
                if (delegateType == typeof(Player_SetMuteDelegate))
                {
                    var orig = (Player_SetMuteDelegate)original;
                    return new Player_SetMuteDelegate((m) =>
                        WrapCall(methodName, () => orig(m)));
                }
                if (delegateType == typeof(Player_SetShuffleDelegate))
                {
                    var orig = (Player_SetShuffleDelegate)original;
                    return new Player_SetShuffleDelegate((s) =>
                        WrapCall(methodName, () => orig(s)));
                }
                if (delegateType == typeof(Player_SetRepeatDelegate))
                {
                    var orig = (Player_SetRepeatDelegate)original;
                    return new Player_SetRepeatDelegate((r) =>
                        WrapCall(methodName, () => orig(r)));
                }
                if (delegateType == typeof(Player_SetEqualiserEnabledDelegate))
                {
                    var orig = (Player_SetEqualiserEnabledDelegate)original;
                    return new Player_SetEqualiserEnabledDelegate((e) =>
                        WrapCall(methodName, () => orig(e)));
                }
                if (delegateType == typeof(Player_SetScrobbleEnabledDelegate))
                {
                    var orig = (Player_SetScrobbleEnabledDelegate)original;
                    return new Player_SetScrobbleEnabledDelegate((e) =>
                        WrapCall(methodName, () => orig(e)));
                }
                if (delegateType == typeof(Player_SetDspEnabledDelegate))
                {
                    var orig = (Player_SetDspEnabledDelegate)original;
                    return new Player_SetDspEnabledDelegate((e) =>
                        WrapCall(methodName, () => orig(e)));
                }
                if (delegateType == typeof(Player_SetCrossfadeDelegate))
                {
                    var orig = (Player_SetCrossfadeDelegate)original;
                    return new Player_SetCrossfadeDelegate((c) =>
                        WrapCall(methodName, () => orig(c)));
                }
                if (delegateType == typeof(Player_SetReplayGainModeDelegate))
                {
                    var orig = (Player_SetReplayGainModeDelegate)original;
                    return new Player_SetReplayGainModeDelegate((m) =>
                        WrapCall(methodName, () => orig(m)));
                }

                // NowPlayingList delegates
                if (delegateType == typeof(NowPlayingList_GetCurrentIndexDelegate))
                {
                    var orig = (NowPlayingList_GetCurrentIndexDelegate)original;
                    return new NowPlayingList_GetCurrentIndexDelegate(() =>
                        WrapCall(methodName, () => orig()));
                }
                if (delegateType == typeof(NowPlayingList_GetNextIndexDelegate))
                {
                    var orig = (NowPlayingList_GetNextIndexDelegate)original;
                    return new NowPlayingList_GetNextIndexDelegate((offset) =>
                        WrapCall(methodName, () => orig(offset)));
                }
                if (delegateType == typeof(NowPlayingList_IsAnyPriorTracksDelegate))
                {
                    var orig = (NowPlayingList_IsAnyPriorTracksDelegate)original;
                    return new NowPlayingList_IsAnyPriorTracksDelegate(() =>
                        WrapCall(methodName, () => orig()));
                }
                if (delegateType == typeof(NowPlayingList_IsAnyFollowingTracksDelegate))
                {
                    var orig = (NowPlayingList_IsAnyFollowingTracksDelegate)original;
                    return new NowPlayingList_IsAnyFollowingTracksDelegate(() =>
                        WrapCall(methodName, () => orig()));
                }
                // Same pattern as the player action case: fields sharing this type are told apart
                // only by the field name captured as methodName.
                if (delegateType == typeof(NowPlayingList_ActionDelegate))
                {
                    var orig = (NowPlayingList_ActionDelegate)original;
                    return new NowPlayingList_ActionDelegate(() =>
                        WrapCall(methodName, () => orig()));
                }
                if (delegateType == typeof(NowPlayingList_GetFileUrlDelegate))
                {
                    var orig = (NowPlayingList_GetFileUrlDelegate)original;
                    return new NowPlayingList_GetFileUrlDelegate((i) =>
                        WrapCall(methodName, () => orig(i)));
                }
                if (delegateType == typeof(NowPlayingList_GetFilePropertyDelegate))
                {
                    var orig = (NowPlayingList_GetFilePropertyDelegate)original;
                    // Delegates with two parameters forward both arguments in their original
                    // order.
                    return new NowPlayingList_GetFilePropertyDelegate((i, t) =>
                        WrapCall(methodName, () => orig(i, t)));
                }
                if (delegateType == typeof(NowPlayingList_GetFileTagDelegate))
                {
                    var orig = (NowPlayingList_GetFileTagDelegate)original;
                    return new NowPlayingList_GetFileTagDelegate((i, f) =>
                        WrapCall(methodName, () => orig(i, f)));
                }
                if (delegateType == typeof(NowPlayingList_FileActionDelegate))
                {
                    var orig = (NowPlayingList_FileActionDelegate)original;
                    return new NowPlayingList_FileActionDelegate((s) =>
                        WrapCall(methodName, () => orig(s)));
                }
                if (delegateType == typeof(NowPlayingList_FilesActionDelegate))
                {
                    var orig = (NowPlayingList_FilesActionDelegate)original;
                    return new NowPlayingList_FilesActionDelegate((s) =>
                        WrapCall(methodName, () => orig(s)));
                }
                if (delegateType == typeof(NowPlayingList_RemoveAtDelegate))
                {
                    var orig = (NowPlayingList_RemoveAtDelegate)original;
                    return new NowPlayingList_RemoveAtDelegate((i) =>
                        WrapCall(methodName, () => orig(i)));
                }

                // Library delegates
                if (delegateType == typeof(Library_GetFilePropertyDelegate))
                {
                    var orig = (Library_GetFilePropertyDelegate)original;
                    return new Library_GetFilePropertyDelegate((u, t) =>
                        WrapCall(methodName, () => orig(u, t)));
                }
                if (delegateType == typeof(Library_GetFileTagDelegate))
                {
                    var orig = (Library_GetFileTagDelegate)original;
                    return new Library_GetFileTagDelegate((u, f) =>
                        WrapCall(methodName, () => orig(u, f)));
                }
                if (delegateType == typeof(Library_SetFileTagDelegate))
                {
                    var orig = (Library_SetFileTagDelegate)original;
                    // Calls that write data are timed and recorded exactly like reads; the wrapper
                    // does not tell them apart.
                    return new Library_SetFileTagDelegate((u, f, v) =>
                        WrapCall(methodName, () => orig(u, f, v)));
                }
                if (delegateType == typeof(Library_CommitTagsToFileDelegate))
                {
                    var orig = (Library_CommitTagsToFileDelegate)original;
                    return new Library_CommitTagsToFileDelegate((u) =>
                        WrapCall(methodName, () => orig(u)));
                }
                if (delegateType == typeof(Library_GetLyricsDelegate))
                {
                    var orig = (Library_GetLyricsDelegate)original;
                    return new Library_GetLyricsDelegate((u, t) =>
                        WrapCall(methodName, () => orig(u, t)));
                }
                if (delegateType == typeof(Library_QueryFilesDelegate))
                {
                    var orig = (Library_QueryFilesDelegate)original;
                    return new Library_QueryFilesDelegate((q) =>
                        WrapCall(methodName, () => orig(q)));
                }
                if (delegateType == typeof(Library_QueryGetNextFileDelegate))
                {
                    // A query followed by repeated next-item calls is recorded as separate short
                    // calls, so a loop over many results adds one entry per step and, above 100
                    // steps within a second, trips the rapid-fire check.
                    var orig = (Library_QueryGetNextFileDelegate)original;
                    return new Library_QueryGetNextFileDelegate(() =>
                        WrapCall(methodName, () => orig()));
                }

                // NowPlaying metadata delegates
                if (delegateType == typeof(NowPlaying_GetFilePropertyDelegate))
                {
                    var orig = (NowPlaying_GetFilePropertyDelegate)original;
                    return new NowPlaying_GetFilePropertyDelegate((t) =>
                        WrapCall(methodName, () => orig(t)));
                }
                if (delegateType == typeof(NowPlaying_GetLyricsDelegate))
                {
                    var orig = (NowPlaying_GetLyricsDelegate)original;
                    return new NowPlaying_GetLyricsDelegate(() =>
                        WrapCall(methodName, () => orig()));
                }
                if (delegateType == typeof(NowPlaying_GetArtworkDelegate))
                {
                    var orig = (NowPlaying_GetArtworkDelegate)original;
                    return new NowPlaying_GetArtworkDelegate(() =>
                        WrapCall(methodName, () => orig()));
                }
                if (delegateType == typeof(NowPlaying_GetArtistPictureDelegate))
                {
                    var orig = (NowPlaying_GetArtistPictureDelegate)original;
                    return new NowPlaying_GetArtistPictureDelegate((f) =>
                        WrapCall(methodName, () => orig(f)));
                }

                // Playlist delegates
                if (delegateType == typeof(Playlist_QueryPlaylistsDelegate))
                {
                    var orig = (Playlist_QueryPlaylistsDelegate)original;
                    return new Playlist_QueryPlaylistsDelegate(() =>
                        WrapCall(methodName, () => orig()));
                }
                if (delegateType == typeof(Playlist_QueryGetNextPlaylistDelegate))
                {
                    // As with the library query, each step of a playlist iteration becomes its own
                    // recorded call.
                    var orig = (Playlist_QueryGetNextPlaylistDelegate)original;
                    return new Playlist_QueryGetNextPlaylistDelegate(() =>
                        WrapCall(methodName, () => orig()));
                }
                if (delegateType == typeof(Playlist_GetTypeDelegate))
                {
                    var orig = (Playlist_GetTypeDelegate)original;
                    return new Playlist_GetTypeDelegate((u) =>
                        WrapCall(methodName, () => orig(u)));
                }
                if (delegateType == typeof(Playlist_QueryFilesDelegate))
                {
                    var orig = (Playlist_QueryFilesDelegate)original;
                    return new Playlist_QueryFilesDelegate((u) =>
                        WrapCall(methodName, () => orig(u)));
                }
                if (delegateType == typeof(Playlist_GetNameDelegate))
                {
                    var orig = (Playlist_GetNameDelegate)original;
                    return new Playlist_GetNameDelegate((u) =>
                        WrapCall(methodName, () => orig(u)));
                }
                if (delegateType == typeof(Playlist_IsInListDelegate))
                {
                    var orig = (Playlist_IsInListDelegate)original;
                    return new Playlist_IsInListDelegate((p, f) =>
                        WrapCall(methodName, () => orig(p, f)));
                }
                if (delegateType == typeof(Playlist_DeletePlaylistDelegate))
                {
                    var orig = (Playlist_DeletePlaylistDelegate)original;
                    return new Playlist_DeletePlaylistDelegate((u) =>
                        WrapCall(methodName, () => orig(u)));
                }
                if (delegateType == typeof(Playlist_PlayNowDelegate))
                {
                    var orig = (Playlist_PlayNowDelegate)original;
                    return new Playlist_PlayNowDelegate((u) =>
                        WrapCall(methodName, () => orig(u)));
                }

                // Setting delegates
                if (delegateType == typeof(Setting_GetPersistentStoragePathDelegate))
                {
                    // Settings lookups are timed like any other call, so frequent reads of them
                    // show up in the most-called list.
                    var orig = (Setting_GetPersistentStoragePathDelegate)original;
                    return new Setting_GetPersistentStoragePathDelegate(() =>
                        WrapCall(methodName, () => orig()));
                }
                if (delegateType == typeof(Setting_GetSkinDelegate))
                {
                    var orig = (Setting_GetSkinDelegate)original;
                    return new Setting_GetSkinDelegate(() =>
                        WrapCall(methodName, () => orig()));
                }
                if (delegateType == typeof(Setting_GetFieldNameDelegate))
                {
                    var orig = (Setting_GetFieldNameDelegate)original;
                    return new Setting_GetFieldNameDelegate((f) =>
                        WrapCall(methodName, () => orig(f)));
                }
                if (delegateType == typeof(Setting_GetDataTypeDelegate))
                {
                    var orig = (Setting_GetDataTypeDelegate)original;
                    return new Setting_GetDataTypeDelegate((f) =>
                        WrapCall(methodName, () => orig(f)));
                }
                if (delegateType == typeof(Setting_IsWindowBordersSkinnedDelegate))
                {
                    var orig = (Setting_IsWindowBordersSkinnedDelegate)original;
                    return new Setting_IsWindowBordersSkinnedDelegate(() =>
                        WrapCall(methodName, () => orig()));
                }
                if (delegateType == typeof(Setting_GetDefaultFontDelegate))
                {
                    var orig = (Setting_GetDefaultFontDelegate)original;
                    return new Setting_GetDefaultFontDelegate(() =>
                        WrapCall(methodName, () => orig()));
                }
                if (delegateType == typeof(Setting_GetLastFmUserIdDelegate))
                {
                    var orig = (Setting_GetLastFmUserIdDelegate)original;
                    return new Setting_GetLastFmUserIdDelegate(() =>
                        WrapCall(methodName, () => orig()));
                }
                if (delegateType == typeof(Setting_GetWebProxyDelegate))
                {
                    var orig = (Setting_GetWebProxyDelegate)original;
                    return new Setting_GetWebProxyDelegate(() =>
                        WrapCall(methodName, () => orig()));
                }

                // MB delegates
                if (delegateType == typeof(MB_WindowHandleDelegate))
                {
                    var orig = (MB_WindowHandleDelegate)original;
                    return new MB_WindowHandleDelegate(() =>
                        WrapCall(methodName, () => orig()));
                }
                if (delegateType == typeof(MB_RefreshPanelsDelegate))
                {
                    var orig = (MB_RefreshPanelsDelegate)original;
                    // This case and the next three use WrapCallVoid because their wrapper lambdas
                    // return nothing, so there is no value to pass back to the caller.
                    return new MB_RefreshPanelsDelegate(() =>
                        WrapCallVoid(methodName, () => orig()));
                }
                if (delegateType == typeof(MB_TraceDelegate))
                {
                    var orig = (MB_TraceDelegate)original;
                    return new MB_TraceDelegate((s) =>
                        WrapCallVoid(methodName, () => orig(s)));
                }
                if (delegateType == typeof(MB_ReleaseStringDelegate))
                {
                    var orig = (MB_ReleaseStringDelegate)original;
                    return new MB_ReleaseStringDelegate((s) =>
                        WrapCallVoid(methodName, () => orig(s)));
                }
                if (delegateType == typeof(MB_SendNotificationDelegate))
                {
                    var orig = (MB_SendNotificationDelegate)original;
                    return new MB_SendNotificationDelegate((t) =>
                        WrapCallVoid(methodName, () => orig(t)));
                }
                if (delegateType == typeof(MB_GetLocalisationDelegate))
                {
                    var orig = (MB_GetLocalisationDelegate)original;
                    return new MB_GetLocalisationDelegate((i, d) =>
                        WrapCall(methodName, () => orig(i, d)));
                }
                if (delegateType == typeof(MB_ShowNowPlayingAssistantDelegate))
                {
                    var orig = (MB_ShowNowPlayingAssistantDelegate)original;
                    return new MB_ShowNowPlayingAssistantDelegate(() =>
                        WrapCall(methodName, () => orig()));
                }
                if (delegateType == typeof(MB_InvokeCommandDelegate))
                {
                    var orig = (MB_InvokeCommandDelegate)original;
                    // Only methodName reaches the statistics, so the recorded time does not show
                    // which command or parameter was involved.
                    return new MB_InvokeCommandDelegate((c, p) =>
                        WrapCall(methodName, () => orig(c, p)));
                }
                if (delegateType == typeof(MB_SetWindowSizeDelegate))
                {
                    var orig = (MB_SetWindowSizeDelegate)original;
                    return new MB_SetWindowSizeDelegate((w, h) =>
                        WrapCall(methodName, () => orig(w, h)));
                }
                if (delegateType == typeof(Player_ShowEqualiserDelegate))
                {
                    var orig = (Player_ShowEqualiserDelegate)original;
                    return new Player_ShowEqualiserDelegate(() =>
                        WrapCall(methodName, () => orig()));
                }
                if (delegateType == typeof(Player_QueueRandomTracksDelegate))
                {
                    var orig = (Player_QueueRandomTracksDelegate)original;
                    return new Player_QueueRandomTracksDelegate((c) =>
                        WrapCall(methodName, () => orig(c)));
                }
                if (delegateType == typeof(Player_GetButtonEnabledDelegate))
                {
                    var orig = (Player_GetButtonEnabledDelegate)original;
                    return new Player_GetButtonEnabledDelegate((b) =>
                        WrapCall(methodName, () => orig(b)));
                }

                // Unrecognized delegate types are recorded as not wrapped
                RecordUnsupportedDelegate(methodName);
                // Null tells WrapApiDelegates to leave the original delegate in the field and
                // count it as skipped.
                return null;
            }
            catch (Exception ex)
            {
                // Unlike the unsupported path above, this path creates no statistics entry.
                Logger.Trace($"Could not create wrapper for {methodName}: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Generic wrapper that times an API call and records statistics
        /// </summary>
        private T WrapCall<T>(string methodName, Func<T> action)
        {
            // Started before the original runs and stopped in finally, so the measured time covers
            // the call whether it returns or throws.
            var stopwatch = Stopwatch.StartNew();
            Exception exception = null;
            // default(T) is only a starting value; on success the value from action() is what the
            // caller receives.
            T result = default(T);

            try
            {
                result = action();
                return result;
            }
            catch (Exception ex)
            {
                // Kept only so finally can tell RecordCall the call failed; the exception object
                // itself is not stored anywhere.
                exception = ex;
                // A bare throw rethrows the same exception with its stack trace, so callers see
                // exactly what the original delegate threw.
                throw;
            }
            finally
            {
                stopwatch.Stop();
                // ElapsedMilliseconds truncates to whole milliseconds: a 99.9 ms call is recorded
                // as 99 and, with the default warning threshold of 100, is not reported as slow.
                // RecordCall runs after the stop, so its own work and any event handlers are left
                // out of the measured time but still delay the caller.
                RecordCall(methodName, stopwatch.ElapsedMilliseconds, exception);
            }
        }

        /// <summary>
        /// Wrapper for void-returning API calls
        /// </summary>
        private void WrapCallVoid(string methodName, Action action)
        {
            var stopwatch = Stopwatch.StartNew();
            Exception exception = null;

            try
            {
                // Same order as WrapCall: time the original, note any exception, rethrow it
                // unchanged and record in finally.
                action();
            }
            catch (Exception ex)
            {
                exception = ex;
                throw;
            }
            finally
            {
                stopwatch.Stop();
                // Durations here are truncated to whole milliseconds in the same way as in
                // WrapCall.
                RecordCall(methodName, stopwatch.ElapsedMilliseconds, exception);
            }
        }

        /// <summary>
        /// Records an API call for statistics and monitoring
        /// </summary>
        private void RecordCall(string methodName, long elapsedMs, Exception exception = null)
        {
            // Everything below is guarded: a failure in logging, statistics or an event handler is
            // traced and swallowed, so it never replaces the API call's own result or exception.
            try
            {
                // Get sequence number and create record
                var sequenceNumber = Interlocked.Increment(ref _callSequence);

                // Update statistics
                var stats = _callStatistics.GetOrAdd(methodName, _ => new ApiCallStatistics(methodName));
                // GetOrAdd creates the entry on a method's first call; later calls update that
                // same object, which the query methods also hand out.
                stats.RecordCall(elapsedMs, exception != null);

                // Add to recent calls (circular buffer behavior)
                var record = new ApiCallRecord
                {
                    SequenceNumber = sequenceNumber,
                    Timestamp = DateTime.Now,
                    MethodName = methodName,
                    DurationMs = elapsedMs,
                    HadError = exception != null,
                    CallingThread = System.Threading.Thread.CurrentThread.ManagedThreadId
                };
                // Timestamp is local DateTime.Now, which CheckForAnomalies compares against, and
                // CallingThread is the managed id of the thread that made the API call.
                _recentCalls.Enqueue(record);

                // Trim old records
                while (_recentCalls.Count > MaxRecentCalls)
                {
                    // Dequeues from the head, so the oldest records go first; when several threads
                    // trim at once the count can briefly exceed the limit or end slightly below
                    // it.
                    _recentCalls.TryDequeue(out _);
                }

                // Log to our API log
                LogManager.LogApiCall(methodName, elapsedMs, exception?.Message);

                // Check for slow calls
                if (elapsedMs >= _errorThresholdMs)
                {
                    // The error branch is tested first: with defaults of 100 and 500, a 620 ms
                    // call lands here and a 150 ms call in the warning branch, each raising
                    // exactly one SlowCallDetected event.
                    Logger.Error($"SLOW API CALL: {methodName} took {elapsedMs}ms (threshold: {_errorThresholdMs}ms)");
                    LogManager.Performance.Error($"Slow API call: {methodName} ({elapsedMs}ms)");
                    // The event is raised on the thread that made the API call, before the anomaly
                    // checks; if a handler throws, the catch below swallows it and
                    // CheckForAnomalies is skipped for this call.
                    OnSlowCallDetected(new SlowApiCallEventArgs
                    {
                        MethodName = methodName,
                        DurationMs = elapsedMs,
                        Severity = SlowCallSeverity.Error,
                        Timestamp = DateTime.Now
                    });
                }
                else if (elapsedMs >= _warnThresholdMs)
                {
                    // Reached only when the error threshold was not met, so warning and error logs
                    // never both appear for one call.
                    Logger.Warn($"Slow API call: {methodName} took {elapsedMs}ms (threshold: {_warnThresholdMs}ms)");
                    LogManager.Performance.Warn($"Slow API call: {methodName} ({elapsedMs}ms)");
                    OnSlowCallDetected(new SlowApiCallEventArgs
                    {
                        MethodName = methodName,
                        DurationMs = elapsedMs,
                        Severity = SlowCallSeverity.Warning,
                        Timestamp = DateTime.Now
                    });
                }

                // Check for anomalies
                CheckForAnomalies(methodName, stats);
            }
            catch (Exception ex)
            {
                // Failures here are logged at trace level and swallowed, so the statistics for
                // this call may be partly updated.
                Logger.Trace($"Error recording API call: {ex.Message}");
            }
        }

        /// <summary>
        /// Marks a method whose delegate couldn't be wrapped
        /// </summary>
        private void RecordUnsupportedDelegate(string methodName)
        {
            // GetOrAdd keeps an existing entry, so a method already seen keeps its counts and is
            // only flagged as not wrapped.
            var stats = _callStatistics.GetOrAdd(methodName, _ => new ApiCallStatistics(methodName));
            stats.IsWrapped = false;
        }

        /// <summary>
        /// Checks for anomalies in API usage patterns
        /// </summary>
        private void CheckForAnomalies(string methodName, ApiCallStatistics stats)
        {
            // Check for rapid repeated calls (>100 calls in last second)
            var recentCount = _recentCalls
                .Where(r => r.MethodName == methodName && r.Timestamp > DateTime.Now.AddSeconds(-1))
                .Count();

            // The count covers this method's records from the last second and includes the current
            // call, from a scan of the whole recent-calls queue; enumerating a ConcurrentQueue
            // walks a snapshot, so other threads can keep adding meanwhile. Since the queue holds
            // about 1000 records shared by all methods, heavy traffic elsewhere pushes entries out
            // and lowers this count.
            if (recentCount > 100)
            {
                // Raised again on every call while the count stays above 100: a burst of 150 calls
                // within one second raises it for calls 101 to 150, fifty events in all.
                OnAnomalyDetected(new ApiAnomalyEventArgs
                {
                    MethodName = methodName,
                    AnomalyType = ApiAnomalyType.RapidFireCalls,
                    Description = $"Method {methodName} called {recentCount} times in last second",
                    Timestamp = DateTime.Now
                });
            }

            // Check for excessive error rate
            if (stats.CallCount >= 100)
            {
                // The CallCount of at least 100 guard keeps the division away from zero. Counts
                // are cumulative since creation or the last reset, not windowed: 15 errors in 120
                // calls gives 0.125, above 0.1, shown as a percentage with one decimal.
                var errorRate = (double)stats.ErrorCount / stats.CallCount;
                if (errorRate > 0.1) // More than 10% errors
                {
                    // Like the rapid-fire check, this fires on every later call while the rate
                    // stays above ten percent.
                    OnAnomalyDetected(new ApiAnomalyEventArgs
                    {
                        MethodName = methodName,
                        AnomalyType = ApiAnomalyType.HighErrorRate,
                        Description = $"Method {methodName} has {errorRate:P1} error rate",
                        Timestamp = DateTime.Now
                    });
                }
            }
        }

        /// <summary>
        /// Gets call statistics for all tracked API methods
        /// </summary>
        public IReadOnlyDictionary<string, ApiCallStatistics> GetCallStatistics()
        {
            // Copies the pairs into a new Dictionary, so the key set is fixed for the caller, but
            // each value is the live statistics object that later calls keep changing.
            return new Dictionary<string, ApiCallStatistics>(_callStatistics);
        }

        /// <summary>
        /// Gets statistics for a specific method
        /// </summary>
        public ApiCallStatistics GetMethodStatistics(string methodName)
        {
            // Null comes back for a method never called and never marked unsupported; wrapping a
            // delegate alone creates no entry.
            return _callStatistics.TryGetValue(methodName, out var stats) ? stats : null;
        }

        /// <summary>
        /// Gets recent API calls
        /// </summary>
        public IEnumerable<ApiCallRecord> GetRecentCalls(int count = 100)
        {
            // ToArray takes a snapshot in queue order, oldest first.
            var allCalls = _recentCalls.ToArray();
            // With 1000 stored and count 100, skipCount is 900 and the newest 100 are returned
            // oldest first; a count above the stored total returns everything, and a negative
            // count skips past the end and returns nothing.
            var skipCount = Math.Max(0, allCalls.Length - count);
            // ToList materialises the result so it no longer depends on the queue.
            return allCalls.Skip(skipCount).ToList();
        }

        /// <summary>
        /// Gets the slowest methods by average execution time
        /// </summary>
        public IEnumerable<ApiCallStatistics> GetSlowestMethods(int count = 10)
        {
            // Methods with no calls and entries marked not wrapped are left out; the query is
            // lazy, so it reads the live statistics when enumerated, not when this method returns.
            return _callStatistics.Values
                .Where(s => s.CallCount > 0 && s.IsWrapped)
                .OrderByDescending(s => s.AverageDurationMs)
                .Take(count);
        }

        /// <summary>
        /// Gets the most frequently called methods
        /// </summary>
        public IEnumerable<ApiCallStatistics> GetMostCalledMethods(int count = 10)
        {
            // Unlike GetSlowestMethods, this does not filter on IsWrapped, and it is likewise
            // evaluated only when enumerated.
            return _callStatistics.Values
                .Where(s => s.CallCount > 0)
                .OrderByDescending(s => s.CallCount)
                .Take(count);
        }

        /// <summary>
        /// Resets all call statistics
        /// </summary>
        public void ResetStatistics()
        {
            // Entries are reset in place rather than removed, so method names stay in the
            // dictionary and objects already handed out see the reset.
            foreach (var stats in _callStatistics.Values)
            {
                stats.Reset();
            }
            // Draining with TryDequeue empties the queue even while other threads add to it;
            // _callSequence is not reset, so new records continue the old numbering.
            while (_recentCalls.TryDequeue(out _)) { }
            Logger.Info("API call statistics reset");
        }

        /// <summary>
        /// Gets a summary of API interception status and statistics
        /// </summary>
        public string GetStatisticsSummary()
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("=== API Interception Statistics ===");
            sb.AppendLine($"Interception Active: {_isIntercepting}");
            sb.AppendLine($"Total Calls: {TotalCallCount:N0}");
            // Entries exist only for methods that were called or marked unsupported, so wrapped
            // delegates that were never called appear in neither this count nor the next.
            sb.AppendLine($"Tracked Methods: {_callStatistics.Count}");
            sb.AppendLine($"Wrapped Methods: {_callStatistics.Values.Count(s => s.IsWrapped)}");
            sb.AppendLine();

            // Both top-five lists are materialised with ToList before Any, so each lazy query runs
            // once per summary.
            var slowest = GetSlowestMethods(5).ToList();
            if (slowest.Any())
            {
                sb.AppendLine("--- Slowest Methods (by avg) ---");
                foreach (var stat in slowest)
                {
                    sb.AppendLine($"  {stat.MethodName}: {stat.AverageDurationMs:F1}ms avg ({stat.CallCount} calls)");
                }
                sb.AppendLine();
            }

            var mostCalled = GetMostCalledMethods(5).ToList();
            if (mostCalled.Any())
            {
                sb.AppendLine("--- Most Called Methods ---");
                foreach (var stat in mostCalled)
                {
                    sb.AppendLine($"  {stat.MethodName}: {stat.CallCount:N0} calls");
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Handlers run synchronously on the thread of the API call being recorded; the
        /// null-conditional invoke skips the call when nothing is subscribed.
        /// </summary>
        protected virtual void OnSlowCallDetected(SlowApiCallEventArgs e)
        {
            SlowCallDetected?.Invoke(this, e);
        }

        protected virtual void OnAnomalyDetected(ApiAnomalyEventArgs e)
        {
            // The warning is logged after the handlers run, so a handler that throws prevents it
            // and RecordCall then swallows the exception.
            AnomalyDetected?.Invoke(this, e);
            Logger.Warn($"API Anomaly Detected: {e.AnomalyType} - {e.Description}");
        }
    }
}
