// Stand-in for the MusicBee program, which is not rebuilt and can't run here. It plays the host's
// part for the plug-in: a track list read from a TSV file, transport controls that change its own
// player state (no audio is played), the API struct filled with delegates over that state, the
// notifications a player sends for each action, and a panel where the plug-in's dock panel goes.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using MusicBeePlugin;
using static MusicBeePlugin.Plugin;

namespace MusicBeeHost
{
    internal class Track
    {
        public string Path, Title, Artist, Album, Genre, Year;
        public int DurationSeconds;
    }

    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: MusicBeeHost.exe LIBRARY.tsv [STORAGE_FOLDER]");
                return 2;
            }

            // One track a line: path, title, artist, album, genre, year, duration in seconds.
            var tracks = File.ReadAllLines(args[0])
                .Where(line => line.Trim().Length > 0)
                .Select(line => line.Split('\t'))
                .Select(f => new Track
                {
                    Path = f[0],
                    Title = f.ElementAtOrDefault(1),
                    Artist = f.ElementAtOrDefault(2),
                    Album = f.ElementAtOrDefault(3),
                    Genre = f.ElementAtOrDefault(4),
                    Year = f.ElementAtOrDefault(5),
                    DurationSeconds = int.TryParse(f.ElementAtOrDefault(6), out var d) ? d : 0
                })
                .ToList();
            var storage = args.Length > 1 ? args[1] : System.IO.Path.Combine(System.IO.Path.GetTempPath(), "MusicBeeHost");
            Directory.CreateDirectory(storage);

            Application.EnableVisualStyles();
            Application.Run(new HostForm(tracks, storage));
            return 0;
        }
    }

    internal class HostForm : Form
    {
        private readonly List<Track> _tracks;
        private readonly string _storage;
        private readonly Random _random = new Random();
        private readonly Plugin _plugin = new Plugin();
        private readonly ListView _trackList;
        private readonly TrackBar _volumeBar;
        private readonly CheckBox _muteCheck;
        private readonly CheckBox _shuffleCheck;
        private readonly ComboBox _repeatCombo;
        private readonly Panel _pluginPanel;
        private readonly Label _nowPlayingLabel;
        private readonly Timer _positionTimer;

        // Player state the API delegates read; they may run on the plug-in's own threads.
        private volatile int _index = -1;
        private volatile PlayState _playState = PlayState.Stopped;
        private volatile int _positionMs;
        private volatile float _volume = 0.8f;
        private volatile bool _muted;
        private volatile bool _shuffle;
        private volatile RepeatMode _repeat = RepeatMode.None;
        private IntPtr _windowHandle;
        private Rectangle _windowBounds;
        private Rectangle _panelBounds;
        // Held for the host's lifetime: the pointer handed to the plug-in refers to these delegates.
        private MusicBeeApiInterface _api;
        private IntPtr _apiPtr;

        public HostForm(List<Track> tracks, string storage)
        {
            _tracks = tracks;
            _storage = storage;

            Text = "MusicBee";
            Size = new Size(1100, 760);
            StartPosition = FormStartPosition.CenterScreen;

            var menu = new MenuStrip();
            var file = new ToolStripMenuItem("File");
            file.DropDownItems.Add("Exit", null, (s, e) => Close());
            var tools = new ToolStripMenuItem("Tools");
            tools.DropDownItems.Add("Configure Clouseau...", null, (s, e) => _plugin.Configure(_pluginPanel.Handle));
            menu.Items.AddRange(new ToolStripItem[] { file, tools });

            _trackList = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false };
            _trackList.Columns.Add("Title", 240);
            _trackList.Columns.Add("Artist", 180);
            _trackList.Columns.Add("Album", 180);
            _trackList.Columns.Add("Genre", 100);
            _trackList.Columns.Add("Year", 60);
            _trackList.Columns.Add("Time", 60);
            foreach (var t in _tracks)
                _trackList.Items.Add(new ListViewItem(new[] { t.Title, t.Artist, t.Album, t.Genre, t.Year, FormatTime(t.DurationSeconds * 1000) }));
            _trackList.DoubleClick += (s, e) =>
            {
                if (_trackList.SelectedIndices.Count > 0)
                    PlayTrack(_trackList.SelectedIndices[0]);
            };

            var transport = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 40, Padding = new Padding(4) };
            transport.Controls.Add(MakeButton("Play/Pause", PlayPause));
            transport.Controls.Add(MakeButton("Stop", Stop));
            transport.Controls.Add(MakeButton("Previous", () => Skip(-1)));
            transport.Controls.Add(MakeButton("Next", () => Skip(1)));
            transport.Controls.Add(new Label { Text = "Volume", AutoSize = true, Margin = new Padding(12, 8, 0, 0) });
            _volumeBar = new TrackBar { Minimum = 0, Maximum = 100, Value = 80, TickFrequency = 10, Width = 140, Height = 30 };
            _volumeBar.ValueChanged += (s, e) =>
            {
                _volume = _volumeBar.Value / 100f;
                Notify(NotificationType.VolumeLevelChanged);
            };
            transport.Controls.Add(_volumeBar);
            _muteCheck = new CheckBox { Text = "Mute", AutoSize = true, Margin = new Padding(8, 8, 0, 0) };
            _muteCheck.CheckedChanged += (s, e) =>
            {
                _muted = _muteCheck.Checked;
                Notify(NotificationType.VolumeMuteChanged);
            };
            transport.Controls.Add(_muteCheck);
            _shuffleCheck = new CheckBox { Text = "Shuffle", AutoSize = true, Margin = new Padding(8, 8, 0, 0) };
            _shuffleCheck.CheckedChanged += (s, e) =>
            {
                _shuffle = _shuffleCheck.Checked;
                Notify(NotificationType.PlayerShuffleChanged);
            };
            transport.Controls.Add(_shuffleCheck);
            transport.Controls.Add(new Label { Text = "Repeat", AutoSize = true, Margin = new Padding(8, 8, 0, 0) });
            _repeatCombo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 80 };
            _repeatCombo.Items.AddRange(Enum.GetNames(typeof(RepeatMode)));
            _repeatCombo.SelectedIndex = 0;
            _repeatCombo.SelectedIndexChanged += (s, e) =>
            {
                _repeat = (RepeatMode)_repeatCombo.SelectedIndex;
                Notify(NotificationType.PlayerRepeatChanged);
            };
            transport.Controls.Add(_repeatCombo);
            _nowPlayingLabel = new Label { Text = "Stopped", AutoSize = true, Margin = new Padding(12, 8, 0, 0) };
            transport.Controls.Add(_nowPlayingLabel);

            _pluginPanel = new Panel { Dock = DockStyle.Bottom, Height = 380, BorderStyle = BorderStyle.FixedSingle };

            // The last added control is docked first: menu, then transport, the plug-in's panel, and the list fills the rest.
            Controls.Add(_trackList);
            Controls.Add(_pluginPanel);
            Controls.Add(transport);
            Controls.Add(menu);
            MainMenuStrip = menu;

            _positionTimer = new Timer { Interval = 250 };
            _positionTimer.Tick += (s, e) => AdvancePosition(_positionTimer.Interval);
            _positionTimer.Start();
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            _windowHandle = Handle;
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            RememberBounds(null, EventArgs.Empty);
            Move += RememberBounds;
            Resize += RememberBounds;

            _apiPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(MusicBeeApiInterface)));
            _api = BuildApi();
            Marshal.StructureToPtr(_api, _apiPtr, false);
            _plugin.Initialise(_apiPtr);
            _plugin.ReceiveNotification(null, NotificationType.PluginStartup);
            _plugin.OnDockablePanelCreated(_pluginPanel);
            Notify(NotificationType.MusicBeeStarted);
            Notify(NotificationType.NowPlayingListChanged);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            _positionTimer.Stop();
            Notify(NotificationType.ShutdownStarted);
            _plugin.Close(PluginCloseReason.MusicBeeClosing);
            base.OnFormClosing(e);
        }

        private void RememberBounds(object sender, EventArgs e)
        {
            _windowBounds = Bounds;
            _panelBounds = _pluginPanel.RectangleToScreen(_pluginPanel.ClientRectangle);
        }

        private static Button MakeButton(string text, Action onClick)
        {
            var button = new Button { Text = text, AutoSize = true };
            button.Click += (s, e) => onClick();
            return button;
        }

        private void Notify(NotificationType type)
        {
            _plugin.ReceiveNotification(CurrentTrack?.Path, type);
        }

        private Track CurrentTrack
        {
            get
            {
                var i = _index;
                return i >= 0 && i < _tracks.Count ? _tracks[i] : null;
            }
        }

        #region Player actions

        private void PlayTrack(int index)
        {
            if (index < 0 || index >= _tracks.Count) return;
            Notify(NotificationType.TrackChanging);
            _index = index;
            _positionMs = 0;
            Notify(NotificationType.TrackChanged);
            SetPlayState(PlayState.Playing);
            _trackList.Items[index].Selected = true;
            UpdateNowPlaying();
        }

        private void PlayPause()
        {
            if (CurrentTrack == null)
                PlayTrack(Math.Max(0, _trackList.SelectedIndices.Count > 0 ? _trackList.SelectedIndices[0] : 0));
            else
                SetPlayState(_playState == PlayState.Playing ? PlayState.Paused : PlayState.Playing);
        }

        private void Stop()
        {
            _positionMs = 0;
            SetPlayState(PlayState.Stopped);
        }

        private void Skip(int direction)
        {
            if (_tracks.Count == 0) return;
            int next;
            if (_shuffle)
                next = _random.Next(_tracks.Count);
            else
            {
                next = _index + direction;
                if (next >= _tracks.Count || next < 0)
                {
                    if (_repeat != RepeatMode.All)
                    {
                        Stop();
                        return;
                    }
                    next = (next + _tracks.Count) % _tracks.Count;
                }
            }
            PlayTrack(next);
        }

        private void SetPlayState(PlayState state)
        {
            if (_playState == state) return;
            _playState = state;
            Notify(NotificationType.PlayStateChanged);
            UpdateNowPlaying();
        }

        private void AdvancePosition(int elapsedMs)
        {
            var track = CurrentTrack;
            if (_playState != PlayState.Playing || track == null) return;
            _positionMs += elapsedMs;
            if (track.DurationSeconds > 0 && _positionMs >= track.DurationSeconds * 1000)
            {
                if (_repeat == RepeatMode.One)
                    PlayTrack(_index);
                else
                    Skip(1);
            }
        }

        private void UpdateNowPlaying()
        {
            var track = CurrentTrack;
            _nowPlayingLabel.Text = track == null ? "Stopped" : $"{_playState}: {track.Artist} - {track.Title}";
        }

        #endregion

        #region API

        /// <summary>
        /// The interface version, revision and MusicBee version are fixed here. Artwork, spectrum,
        /// sound-graph, pending-file, playlist, skin and output-device calls give null, false, -1
        /// or a fixed colour. ReplayGain, equaliser, crossfade, DSP, scrobbling and AutoDJ always
        /// read as off. MusicBee answers all of these from its real player, library, settings and
        /// skin.
        /// </summary>
        private MusicBeeApiInterface BuildApi() => new MusicBeeApiInterface
        {
            InterfaceVersion = 1,
            ApiRevision = 1,
            MusicBeeVersion = MusicBeeVersion.Unknown,

            NowPlaying_GetFileUrl = () => CurrentTrack?.Path,
            NowPlaying_GetDuration = () => (CurrentTrack?.DurationSeconds ?? 0) * 1000,
            NowPlaying_GetFileTag = GetTag,
            NowPlaying_GetFileProperty = GetProperty,
            NowPlaying_GetArtwork = () => null,
            NowPlaying_GetArtworkUrl = () => null,
            NowPlaying_GetDownloadedArtworkUrl = () => null,
            NowPlaying_GetArtistPictureUrls = (bool localOnly, out string[] urls) => { urls = null; return false; },
            NowPlaying_GetSpectrumData = data => -1,
            NowPlaying_GetSoundGraph = data => false,
            NowPlaying_GetSoundGraphEx = (data, peaks) => false,
            Pending_GetFileUrl = () => null,
            Pending_GetFileTag = field => null,
            Pending_GetFileProperty = type => null,

            Player_GetPosition = () => _positionMs,
            Player_GetPlayState = () => _playState,
            Player_GetVolume = () => _volume,
            Player_GetMute = () => _muted,
            Player_GetShuffle = () => _shuffle,
            Player_GetRepeat = () => _repeat,
            Player_GetReplayGainMode = () => ReplayGainMode.Off,
            Player_GetEqualiserEnabled = () => false,
            Player_GetScrobbleEnabled = () => false,
            Player_GetAutoDjEnabled = () => false,
            Player_GetStopAfterCurrentEnabled = () => false,
            Player_GetCrossfade = () => false,
            Player_GetDspEnabled = () => false,
            Player_GetOutputDevices = (out string[] devices, out string active) => { devices = null; active = null; return false; },

            NowPlayingList_GetCurrentIndex = () => _index,
            NowPlayingList_IsAnyPriorTracks = () => _index > 0,
            NowPlayingList_IsAnyFollowingTracks = () => _index >= 0 && _index < _tracks.Count - 1,

            Playlist_QueryPlaylists = () => false,
            Playlist_QueryGetNextPlaylist = () => null,
            Playlist_GetName = url => null,
            Playlist_GetType = url => PlaylistFormat.Unknown,
            Playlist_QueryFilesEx = (string url, out string[] files) => { files = null; return false; },

            Setting_GetPersistentStoragePath = () => _storage,
            Setting_GetSkin = () => null,
            Setting_GetSkinElementColour = (element, state, component) => Color.Gainsboro.ToArgb(),

            MB_GetWindowHandle = () => _windowHandle,
            MB_GetPanelBounds = dock => dock == PluginPanelDock.ApplicationWindow ? _windowBounds
                : dock == PluginPanelDock.MainPanel ? _panelBounds : Rectangle.Empty,
        };

        private string GetTag(MetaDataType field)
        {
            var track = CurrentTrack;
            if (track == null) return null;
            // Only title, artist, album, genre and year come from the track list, and every other
            // field gives null here. MusicBee returns the stored value for any tag field.
            switch (field)
            {
                case MetaDataType.TrackTitle: return track.Title;
                case MetaDataType.Artist: return track.Artist;
                case MetaDataType.Album: return track.Album;
                case MetaDataType.Genre: return track.Genre;
                case MetaDataType.Year: return track.Year;
                default: return null;
            }
        }

        // Read from the file on disk where it exists; the host decodes no audio.
        private string GetProperty(FilePropertyType type)
        {
            var track = CurrentTrack;
            if (track == null || !File.Exists(track.Path)) return null;
            var info = new FileInfo(track.Path);
            // Only size, modification date and format give a value. Bitrate, sample rate, channels
            // and the other properties give null here, while MusicBee reports them for the playing
            // file.
            switch (type)
            {
                case FilePropertyType.Size: return info.Length.ToString();
                case FilePropertyType.DateModified: return info.LastWriteTime.ToString("o");
                case FilePropertyType.Format: return info.Extension.TrimStart('.').ToUpperInvariant();
                default: return null;
            }
        }

        private static string FormatTime(int ms) => TimeSpan.FromMilliseconds(ms).ToString(@"m\:ss");

        #endregion
    }
}
