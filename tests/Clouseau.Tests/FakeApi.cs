/*
 * Builds a fake MusicBee API whose delegates read this object's public fields each time they are
 * called. A test can therefore change Title, Volume, State or another field after Build and the
 * plug-in sees the new value. Calls it does not model get fixed answers. Build returns the struct
 * itself, while BuildPointer copies it into unmanaged memory and keeps the managed copy in a
 * field.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using static MusicBeePlugin.Plugin;

namespace Clouseau.Tests
{
    /// <summary>
    /// A test's own MusicBee API: one track now playing, a volume, a mute flag and a storage path.
    /// </summary>
    internal sealed class FakeApi
    {
        public string Title = "So What";
        public string Artist = "Miles Davis";
        public string FileUrl = "/music/so_what.mp3";
        public float Volume = 0.5f;
        public PlayState State = PlayState.Playing;
        public int Delay;
        /// <summary>
        /// Stays IntPtr.Zero unless a test assigns a handle.
        /// </summary>
        public IntPtr WindowHandle;
        /// <summary>
        /// The "N" format gives 32 hex digits with no hyphens, so each FakeApi gets its own folder
        /// under the temp path; nothing here creates or deletes it.
        /// </summary>
        public string StoragePath = Path.Combine(Path.GetTempPath(), "clouseau-tests", Guid.NewGuid().ToString("N"));

        public MusicBeeApiInterface Build() => new MusicBeeApiInterface
        {
            InterfaceVersion = 1,
            ApiRevision = 2,
            NowPlaying_GetFileUrl = () => FileUrl,
            NowPlaying_GetDuration = () => 180000,
            NowPlaying_GetFileTag = field =>
            {
                // Delay, in milliseconds, is applied to every tag read, so a test can make tag
                // lookups slow; it starts at 0.
                System.Threading.Thread.Sleep(Delay);
                // Only title and artist are modelled; any other field returns an empty string.
                return field == MetaDataType.TrackTitle ? Title : field == MetaDataType.Artist ? Artist : "";
            },
            NowPlaying_GetFileProperty = type => type == FilePropertyType.SampleRate ? "44100" : "",
            Player_GetPlayState = () => State,
            Player_GetVolume = () => Volume,
            Player_GetMute = () => false,
            Player_GetPosition = () => 90000,
            Player_GetShuffle = () => false,
            Player_GetRepeat = () => RepeatMode.All,
            Player_GetAutoDjEnabled = () => false,
            Player_GetStopAfterCurrentEnabled = () => false,
            Player_GetEqualiserEnabled = () => false,
            Player_GetDspEnabled = () => false,
            Player_GetScrobbleEnabled = () => false,
            Player_GetCrossfade = () => false,
            Player_GetReplayGainMode = () => ReplayGainMode.Off,
            Player_GetOutputDevices = (out string[] devices, out string active) =>
            {
                devices = new[] { "Speakers" };
                active = "Speakers";
                return true;
            },
            NowPlayingList_GetCurrentIndex = () => 0,
            NowPlayingList_IsAnyPriorTracks = () => false,
            NowPlayingList_IsAnyFollowingTracks = () => true,
            Setting_GetPersistentStoragePath = () => StoragePath,
            Setting_GetSkin = () => "Dark",
            MB_GetWindowHandle = () => WindowHandle,
        };

        /// <summary>The struct copied to unmanaged memory, as the host hands it to Initialise.</summary>
        public IntPtr BuildPointer()
        {
            // Kept, as a host keeps its delegates: one collected before Initialise reads the
            // pointer would leave the plug-in calling a dead function pointer.
            _marshalled = Build();
            var ptr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(MusicBeeApiInterface)));
            // Passing false skips releasing an old structure, which is correct because the block
            // was just allocated and holds none.
            Marshal.StructureToPtr(_marshalled, ptr, false);
            return ptr;
        }

        private MusicBeeApiInterface _marshalled;
    }
}
