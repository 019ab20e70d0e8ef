using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using NLog;

namespace MusicBeePlugin.Clouseau.Metrics
{
    /// <summary>
    /// Collects audio subsystem metrics from MusicBee API.
    /// Monitors output device, sample rate, DSP state, volume, and visualization data.
    /// </summary>
    public class AudioMetrics : IDisposable
    {
        // Thread safety
        private readonly object _stateLock = new object();

        // Shared logger
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        // MusicBee API reference (to be injected)
        private Plugin.MusicBeeApiInterface _mbApi;
        private bool _hasApiAccess;

        // Audio state tracking
        private AudioState _currentState;
        private AudioState _previousState;

        // Visualization data buffers
        private float[] _spectrumBuffer;
        private float[] _waveformBuffer;
        private float[] _peakBuffer;
        /// <summary>
        /// The buffers are allocated lazily at these sizes and then reused on every capture.
        /// Snapshots therefore clone them instead of keeping a reference.
        /// </summary>
        private int _spectrumBinCount = 512;
        private int _waveformSampleCount = 512;

        // History for analysis
        private readonly ConcurrentQueue<SpectrumSnapshot> _spectrumHistory;
        private readonly ConcurrentQueue<WaveformSnapshot> _waveformHistory;
        /// <summary>
        /// Each history keeps at most 120 snapshots, with the oldest dropped first.
        /// </summary>
        private const int MaxHistorySize = 120;

        // State flags
        private bool _captureSpectrum;
        private bool _captureWaveform;
        private bool _initialized;
        private bool _disposed;

        /// <summary>
        /// Threadsafe current state property.
        /// </summary>
        public AudioState CurrentState
        {
            get
            {
                // The lock pairs this read with the two-field swap in RefreshAllState, so callers
                // never get a half-updated pair. The returned object itself is not copied, and
                // later reads of it are unlocked.
                lock (_stateLock)
                {
                    return _currentState;
                }
            }
        }

        /// <summary>
        /// Gets whether MusicBee API access is available.
        /// </summary>
        public bool HasApiAccess => _hasApiAccess;
        /// <summary>
        /// Gets or sets whether spectrum capture is enabled.
        /// </summary>
        public bool CaptureSpectrum
        {
            // The capture flags are plain fields read without the lock. A change made on another
            // thread takes effect on a later capture call.
            get => _captureSpectrum;
            set => _captureSpectrum = value;
        }

        /// <summary>
        /// Gets or sets whether waveform capture is enabled.
        /// </summary>
        public bool CaptureWaveform
        {
            get => _captureWaveform;
            set => _captureWaveform = value;
        }

        /// <summary>
        /// Event raised when audio state changes.
        /// </summary>
        public event EventHandler<AudioStateChangedEventArgs> StateChanged;

        /// <summary>
        /// Event raised when output device changes.
        /// </summary>
        public event EventHandler<OutputDeviceChangedEventArgs> OutputDeviceChanged;

        /// <summary>
        /// Initializes a new instance of the AudioMetrics class.
        /// </summary>
        public AudioMetrics()
        {
            _spectrumHistory = new ConcurrentQueue<SpectrumSnapshot>();
            _waveformHistory = new ConcurrentQueue<WaveformSnapshot>();
            // Until Initialize or a refresh runs, the state carries only a timestamp, so
            // ActiveDevice and AvailableDevices are null.
            _currentState = new AudioState { Timestamp = DateTime.Now };
        }

        /// <summary>
        /// Initializes the AudioMetrics collector.
        /// </summary>
        public void Initialize()
        {
            if (_initialized)
                return;

            try
            {
                Logger.Debug("Initializing AudioMetrics collector...");

                // Initialize audio state
                _currentState = new AudioState
                {
                    ActiveDevice = "Unknown",
                    AvailableDevices = Array.Empty<string>(),
                    Timestamp = DateTime.Now
                };

                _initialized = true;

                if (_hasApiAccess)
                {
                    Logger.Info("AudioMetrics initialized with MusicBee API integration");
                    // Initialize replaces _currentState with an "Unknown" state first. This
                    // refresh then overwrites it with live values when the API is present.
                    RefreshAllState();
                }
                else
                {
                    Logger.Info("AudioMetrics initialized (awaiting MusicBee API connection)");
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to initialize AudioMetrics");
                // After a failure the flag is still set, so Collect does not call Initialize again
                // on every pass.
                _initialized = true; // Mark as initialized to prevent retry loops
            }
        }

        /// <summary>
        /// Sets the MusicBee API interface reference.
        /// Call this after services are initialized.
        /// </summary>
        public void SetMusicBeeApi(Plugin.MusicBeeApiInterface mbApi)
        {
            // If this runs before Initialize, the first refresh is left to Initialize, which
            // checks _hasApiAccess.
            _mbApi = mbApi;
            _hasApiAccess = true;
            Logger.Info("AudioMetrics: MusicBee API connected");

            // Refresh state now that we have API access
            if (_initialized)
            {
                RefreshAllState();
            }
        }

        /// <summary>
        /// Refreshes all audio state from MusicBee API.
        /// </summary>
        public void RefreshAllState()
        {
            // The API interface is compared with its default value so that an interface that was
            // never filled in is skipped rather than called.
            if (!_hasApiAccess || _mbApi.Equals(default(Plugin.MusicBeeApiInterface)))
                return;

            var newState = new AudioState { Timestamp = DateTime.Now };

            try
            {
                // Get available output devices
                try
                {
                    if (_mbApi.Player_GetOutputDevices != null)
                    {
                        string[] devices;
                        string activeDevice;
                        if (_mbApi.Player_GetOutputDevices(out devices, out activeDevice))
                        {
                            // A successful call that returns null still leaves a non-null device
                            // list and name, so later Length and string reads need no null check.
                            newState.AvailableDevices = devices ?? Array.Empty<string>();
                            newState.ActiveDevice = activeDevice ?? "Unknown";
                            newState.DeviceEnumerationTime = DateTime.Now;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.Trace(ex, "Error getting output devices (API may not be available)");
                }

                // Get volume and mute state
                newState.Volume = _mbApi.Player_GetVolume?.Invoke() ?? 0;
                newState.IsMuted = _mbApi.Player_GetMute?.Invoke() ?? false;

                // Get DSP state
                newState.DspEnabled = _mbApi.Player_GetDspEnabled?.Invoke() ?? false;
                newState.EqualizerEnabled = _mbApi.Player_GetEqualiserEnabled?.Invoke() ?? false;
                newState.CrossfadeEnabled = _mbApi.Player_GetCrossfade?.Invoke() ?? false;
                // When a delegate is absent, 0 is cast to the enum, so the mode and play state
                // fall back to their zero members.
                newState.ReplayGainMode = (Plugin.ReplayGainMode)(_mbApi.Player_GetReplayGainMode?.Invoke() ?? 0);

                // Get file properties (if playing)
                var playState = (Plugin.PlayState)(_mbApi.Player_GetPlayState?.Invoke() ?? 0);
                // Track properties are read only while playing or paused. Otherwise SampleRate and
                // Channels stay 0 and the strings stay null, which the summary shows as
                // "(unknown)" or "(none)".
                if (playState == Plugin.PlayState.Playing || playState == Plugin.PlayState.Paused)
                {
                    var sampleRateStr = _mbApi.NowPlaying_GetFileProperty?.Invoke(Plugin.FilePropertyType.SampleRate);
                    var channelsStr = _mbApi.NowPlaying_GetFileProperty?.Invoke(Plugin.FilePropertyType.Channels);
                    var bitrateStr = _mbApi.NowPlaying_GetFileProperty?.Invoke(Plugin.FilePropertyType.Bitrate);

                    // If parsing fails or the value is null, TryParse returns false and the field
                    // keeps its default of 0.
                    if (int.TryParse(sampleRateStr, out int sampleRate))
                        newState.SampleRate = sampleRate;
                    if (int.TryParse(channelsStr, out int channels))
                        newState.Channels = channels;

                    newState.Format = _mbApi.NowPlaying_GetFileProperty?.Invoke(Plugin.FilePropertyType.Format);
                    newState.Bitrate = bitrateStr;

                    // ReplayGain values
                    newState.ReplayGainTrack = _mbApi.NowPlaying_GetFileProperty?.Invoke(Plugin.FilePropertyType.ReplayGainTrack);
                    newState.ReplayGainAlbum = _mbApi.NowPlaying_GetFileProperty?.Invoke(Plugin.FilePropertyType.ReplayGainAlbum);
                }

                // Detect changes
                DetectAndNotifyChanges(_currentState, newState);

                lock (_stateLock)
                {
                    _previousState = _currentState;
                    _currentState = newState;
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error refreshing audio state");
            }
        }

        /// <summary>
        /// Detects changes between states and notifies subscribers.
        /// </summary>
        private void DetectAndNotifyChanges(AudioState oldState, AudioState newState)
        {
            if (oldState == null)
                return;

            // Check for output device change
            if (oldState.ActiveDevice != newState.ActiveDevice)
            {
                Logger.Info($"Output device changed: '{oldState.ActiveDevice}' -> '{newState.ActiveDevice}'");
                OnOutputDeviceChanged(new OutputDeviceChangedEventArgs
                {
                    PreviousDevice = oldState.ActiveDevice,
                    NewDevice = newState.ActiveDevice,
                    Timestamp = DateTime.Now
                });
            }

            // Check for volume change
            if (Math.Abs(oldState.Volume - newState.Volume) > 0.001f)
            {
                Logger.Debug($"Volume changed: {oldState.Volume:P0} -> {newState.Volume:P0}");
            }

            // Check for DSP state changes
            if (oldState.DspEnabled != newState.DspEnabled ||
                oldState.EqualizerEnabled != newState.EqualizerEnabled ||
                oldState.CrossfadeEnabled != newState.CrossfadeEnabled ||
                oldState.ReplayGainMode != newState.ReplayGainMode)
            {
                Logger.Debug("DSP state changed");
            }

            // Raise general state change event, only when a value other than the timestamps changed
            object Values(AudioState s) => (s.ActiveDevice, string.Join("\n", s.AvailableDevices ?? Array.Empty<string>()),
                s.SampleRate, s.BitDepth, s.Channels, s.Format, s.Bitrate, s.Volume, s.IsMuted, s.DspEnabled,
                s.EqualizerEnabled, s.CrossfadeEnabled, s.ReplayGainMode, s.ReplayGainTrack, s.ReplayGainAlbum);
            if (Values(oldState).Equals(Values(newState)))
                return;

            OnStateChanged(new AudioStateChangedEventArgs
            {
                PreviousState = oldState,
                NewState = newState,
                Timestamp = DateTime.Now
            });
        }

        /// <summary>
        /// Captures spectrum/FFT data from MusicBee.
        /// </summary>
        public SpectrumSnapshot CaptureSpectrumData()
        {
            if (!_hasApiAccess || !_captureSpectrum)
                return null;

            try
            {
                // Ensure buffer is allocated
                if (_spectrumBuffer == null)
                    _spectrumBuffer = new float[_spectrumBinCount];

                // Get spectrum data
                if (_mbApi.NowPlaying_GetSpectrumData == null)
                    return null;

                // The callee fills the shared buffer and returns how many leading bins hold data.
                // A result of zero or less means there is nothing to report, so no snapshot is
                // taken.
                int validCount = _mbApi.NowPlaying_GetSpectrumData(_spectrumBuffer);
                if (validCount <= 0)
                    return null;

                // FFTData clones the whole 512-entry buffer, so entries at or past ValidBinCount
                // may be stale values from an earlier call. Readers should only trust the first
                // ValidBinCount entries.
                var snapshot = new SpectrumSnapshot
                {
                    Timestamp = DateTime.Now,
                    FFTData = (float[])_spectrumBuffer.Clone(),
                    ValidBinCount = validCount,
                    AverageLevel = CalculateAverageLevel(_spectrumBuffer, validCount),
                    PeakFrequency = CalculatePeakFrequency(_spectrumBuffer, validCount),
                    BandLevels = CalculateBandLevels(_spectrumBuffer, validCount)
                };

                AddToHistory(_spectrumHistory, snapshot);
                return snapshot;
            }
            catch (Exception ex)
            {
                Logger.Trace(ex, "Error capturing spectrum data");
                return null;
            }
        }

        /// <summary>
        /// Captures waveform data from MusicBee.
        /// Uses 512 samples for clipping detection.
        /// </summary>
        public WaveformSnapshot CaptureWaveformData()
        {
            if (!_hasApiAccess || !_captureWaveform)
                return null;

            try
            {
                // Ensure buffers are allocated
                if (_waveformBuffer == null)
                    _waveformBuffer = new float[_waveformSampleCount];

                if (_peakBuffer == null)
                    _peakBuffer = new float[_waveformSampleCount];

                // Try extended waveform first (SoundGraphEx)
                bool success = false;
                if (_mbApi.NowPlaying_GetSoundGraphEx != null)
                {
                    success = _mbApi.NowPlaying_GetSoundGraphEx(_waveformBuffer, _peakBuffer);
                }

                // Fall back to standard waveform (SoundGraph)
                if (!success && _mbApi.NowPlaying_GetSoundGraph != null)
                {
                    success = _mbApi.NowPlaying_GetSoundGraph(_waveformBuffer);
                    // On the fallback path the peak buffer is zeroed so that peaks left from an
                    // earlier SoundGraphEx call are not reported as current.
                    Array.Clear(_peakBuffer, 0, _peakBuffer.Length);
                }

                if (!success)
                    return null;

                // Calculate waveform statistics
                float maxAmplitude = _waveformBuffer.Max(v => Math.Abs(v));
                float rmsLevel = CalculateRMS(_waveformBuffer);

                var snapshot = new WaveformSnapshot
                {
                    Timestamp = DateTime.Now,
                    GraphData = (float[])_waveformBuffer.Clone(),
                    PeakData = (float[])_peakBuffer.Clone(),
                    MaxAmplitude = maxAmplitude,
                    RmsLevel = rmsLevel,
                    IsClipping = maxAmplitude >= 0.99f // Allow 1% headroom
                };

                AddToHistory(_waveformHistory, snapshot);
                return snapshot;
            }
            catch (Exception ex)
            {
                Logger.Trace(ex, "Error capturing waveform data");
                return null;
            }
        }

        /// <summary>
        /// Collects current audio metrics into the provided snapshot.
        /// </summary>
        public void Collect(MetricsSnapshot snapshot)
        {
            // Collect initializes lazily, so callers do not need to call Initialize first.
            if (!_initialized)
            {
                Initialize();
            }

            try
            {
                // Refresh state from MusicBee API
                if (_hasApiAccess)
                {
                    // Every Collect pass polls the API and may raise StateChanged and
                    // OutputDeviceChanged on the calling thread.
                    RefreshAllState();
                }

                var state = CurrentState;

                if (state == null)
                    return;

                // Update snapshot with current state
                snapshot.AudioOutputDevice = state.ActiveDevice ?? "Unknown";
                snapshot.SampleRate = state.SampleRate;
                snapshot.BitDepth = state.BitDepth;
                snapshot.AudioChannels = state.Channels;
                snapshot.AudioFormat = state.Format;
                snapshot.AudioBitrate = state.Bitrate;
                snapshot.Volume = state.Volume;
                snapshot.IsMuted = state.IsMuted;
                snapshot.DspEnabled = state.DspEnabled;
                snapshot.EqualizerEnabled = state.EqualizerEnabled;
                snapshot.CrossfadeEnabled = state.CrossfadeEnabled;
                snapshot.ReplayGainMode = state.ReplayGainMode;
                // A null device list is reported as a count of 0.
                snapshot.AvailableDeviceCount = state.AvailableDevices?.Length ?? 0;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error collecting audio metrics");
            }
        }

        /// <summary>
        /// Gets diagnostic information about the audio subsystem.
        /// </summary>
        public string GetDiagnosticSummary()
        {
            var state = CurrentState;
            var deviceList = state?.AvailableDevices != null
                ? string.Join("\n  - ", state.AvailableDevices)
                : "(none)";

            return $@"Audio Subsystem Diagnostics
===========================
Output Device: {state?.ActiveDevice ?? "(unknown)"}
Sample Rate: {(state?.SampleRate > 0 ? $"{state.SampleRate}Hz" : "(unknown)")}
Channels: {(state?.Channels > 0 ? state.Channels.ToString() : "(unknown)")}
Format: {state?.Format ?? "(unknown)"}
Bitrate: {state?.Bitrate ?? "(unknown)"}

Volume: {state?.Volume:P0} {(state?.IsMuted == true ? "(MUTED)" : "")}

DSP State:
  Equalizer: {state?.EqualizerEnabled}
  DSP: {state?.DspEnabled}
  Crossfade: {state?.CrossfadeEnabled}
  ReplayGain: {state?.ReplayGainMode}

ReplayGain Values:
  Track: {state?.ReplayGainTrack ?? "(none)"}
  Album: {state?.ReplayGainAlbum ?? "(none)"}

Available Devices ({state?.AvailableDevices?.Length ?? 0}):
  - {deviceList}

API Access: {_hasApiAccess}
Initialized: {_initialized}
Spectrum Capture: {_captureSpectrum}
Waveform Capture: {_captureWaveform}";
        }

        /// <summary>
        /// Gets recent spectrum history.
        /// </summary>
        public IReadOnlyList<SpectrumSnapshot> GetSpectrumHistory(int count = 60)
        {
            var all = _spectrumHistory.ToArray();
            // This keeps the newest `count` entries in queue order. A count larger than the
            // history returns everything, and a count of zero or less returns an empty list.
            return all.Skip(Math.Max(0, all.Length - count)).ToList();
        }

        /// <summary>
        /// Gets recent waveform history.
        /// </summary>
        public IReadOnlyList<WaveformSnapshot> GetWaveformHistory(int count = 60)
        {
            var all = _waveformHistory.ToArray();
            return all.Skip(Math.Max(0, all.Length - count)).ToList();
        }

        /// <summary>
        /// Calculates average audio level from spectrum data.
        /// </summary>
        private float CalculateAverageLevel(float[] data, int validCount)
        {
            if (data == null || validCount <= 0)
                return 0f;

            float sum = 0f;
            for (int i = 0; i < validCount && i < data.Length; i++)
            {
                // Absolute values are summed, so negative bins raise the average instead of
                // cancelling positive ones.
                sum += Math.Abs(data[i]);
            }
            // The sum is divided by validCount, not by the number of bins actually read.
            return sum / validCount;
        }

        /// <summary>
        /// Calculates dominant frequency from spectrum data.
        /// </summary>
        private float CalculatePeakFrequency(float[] data, int validCount)
        {
            if (data == null || validCount <= 0)
                return 0f;

            int peakBin = 0;
            float peakValue = 0f;

            for (int i = 0; i < validCount && i < data.Length; i++)
            {
                // Only strictly larger values replace the peak, so on a tie the lowest bin wins.
                if (data[i] > peakValue)
                {
                    peakValue = data[i];
                    peakBin = i;
                }
            }

            // Approximate frequency: bin index * (nyquist / bins)
            return peakBin * (22050f / validCount); // Nyquist frequency / bins
        }

        /// <summary>
        /// Calculates band levels (bass, mid-low, mid-high, treble).
        /// </summary>
        private float[] CalculateBandLevels(float[] data, int validCount)
        {
            var bands = new float[4] { 0f, 0f, 0f, 0f };
            if (data == null || validCount <= 0)
                return bands;

            // Bins 0–7 are bass, 8–31 mid-low, 32–127 mid-high and 128 upward treble. Clamping
            // each bound to validCount keeps the bands in order when few bins are valid. Example:
            // with 20 valid bins, bass covers 0–7, mid-low covers 8–19, and mid-high and treble
            // stay 0.
            int bassEnd = Math.Min(8, validCount);
            int midLowEnd = Math.Min(32, validCount);
            int midHighEnd = Math.Min(128, validCount);
            // Remaining: treble

            for (int i = 0; i < validCount && i < data.Length; i++)
            {
                if (i < bassEnd) bands[0] += data[i];
                else if (i < midLowEnd) bands[1] += data[i];
                else if (i < midHighEnd) bands[2] += data[i];
                else bands[3] += data[i];
            }

            // Average each band
            if (bassEnd > 0) bands[0] /= bassEnd;
            // Each divisor is the width of its band. A band is only divided when it has at least
            // one bin, so narrow spectra never divide by zero. With 512 valid bins, treble
            // averages over 384 bins.
            if (midLowEnd > bassEnd) bands[1] /= (midLowEnd - bassEnd);
            if (midHighEnd > midLowEnd) bands[2] /= (midHighEnd - midLowEnd);
            if (validCount > midHighEnd) bands[3] /= (validCount - midHighEnd);

            return bands;
        }

        /// <summary>
        /// Calculates RMS (Root Mean Square) level from waveform data.
        /// </summary>
        private float CalculateRMS(float[] data)
        {
            if (data == null || data.Length == 0)
                return 0f;

            float sumSquares = 0f;
            foreach (var value in data)
            {
                sumSquares += value * value;
            }

            // RMS is taken over all 512 samples. Example: samples [1, -1, 0, 0] give sqrt(2/4) ≈
            // 0.707.
            return (float)Math.Sqrt(sumSquares / data.Length);
        }

        /// <summary>
        /// Adds a snapshot to history, maintaining max size.
        /// </summary>
        private void AddToHistory<T>(ConcurrentQueue<T> queue, T item)
        {
            queue.Enqueue(item);
            // Items are trimmed after the enqueue, so the queue can briefly hold 121 entries.
            // Concurrent callers may each dequeue, but the loop stops once the count is back to
            // 120 or fewer.
            while (queue.Count > MaxHistorySize)
            {
                queue.TryDequeue(out _);
            }
        }

        /// <summary>
        /// Raises the StateChanged event.
        /// </summary>
        protected virtual void OnStateChanged(AudioStateChangedEventArgs e)
        {
            StateChanged?.Invoke(this, e);
        }

        /// <summary>
        /// Raises the OutputDeviceChanged event.
        /// </summary>
        protected virtual void OnOutputDeviceChanged(OutputDeviceChangedEventArgs e)
        {
            OutputDeviceChanged?.Invoke(this, e);
        }

        /// <summary>
        /// Disposes resources.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
                return;

            // The flag is set before logging, so a repeated or re-entrant Dispose returns at once.
            _disposed = true;

            try
            {
                Logger.Debug("AudioMetrics disposed");
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Error disposing AudioMetrics");
            }
        }
    }

    /// <summary>
    /// Represents the current audio subsystem state.
    /// </summary>
    public class AudioState
    {
        /// <summary>
        /// Active output device name.
        /// </summary>
        public string ActiveDevice { get; set; }

        /// <summary>
        /// Available output devices.
        /// </summary>
        public string[] AvailableDevices { get; set; }

        /// <summary>
        /// When device list was last enumerated.
        /// </summary>
        public DateTime DeviceEnumerationTime { get; set; }

        /// <summary>
        /// Sample rate in Hz.
        /// </summary>
        public int SampleRate { get; set; }

        /// <summary>
        /// Bit depth in bits.
        /// </summary>
        public int BitDepth { get; set; }

        /// <summary>
        /// Number of audio channels.
        /// </summary>
        public int Channels { get; set; }

        /// <summary>
        /// Audio format string.
        /// </summary>
        public string Format { get; set; }

        /// <summary>
        /// Bitrate string.
        /// </summary>
        public string Bitrate { get; set; }

        /// <summary>
        /// Current volume (0-1).
        /// </summary>
        public float Volume { get; set; }

        /// <summary>
        /// Whether muted.
        /// </summary>
        public bool IsMuted { get; set; }

        /// <summary>
        /// Whether DSP is enabled.
        /// </summary>
        public bool DspEnabled { get; set; }

        /// <summary>
        /// Whether equalizer is enabled.
        /// </summary>
        public bool EqualizerEnabled { get; set; }

        /// <summary>
        /// Whether crossfade is enabled.
        /// </summary>
        public bool CrossfadeEnabled { get; set; }

        /// <summary>
        /// ReplayGain mode.
        /// </summary>
        public Plugin.ReplayGainMode ReplayGainMode { get; set; }

        /// <summary>
        /// ReplayGain track value.
        /// </summary>
        public string ReplayGainTrack { get; set; }

        /// <summary>
        /// ReplayGain album value.
        /// </summary>
        public string ReplayGainAlbum { get; set; }

        /// <summary>
        /// Timestamp of this state.
        /// </summary>
        public DateTime Timestamp { get; set; }
    }

    /// <summary>
    /// Snapshot of spectrum/FFT data.
    /// </summary>
    public class SpectrumSnapshot
    {
        /// <summary>
        /// Timestamp when captured.
        /// </summary>
        public DateTime Timestamp { get; set; }

        /// <summary>
        /// FFT data array.
        /// </summary>
        public float[] FFTData { get; set; }

        /// <summary>
        /// Number of valid bins.
        /// </summary>
        public int ValidBinCount { get; set; }

        /// <summary>
        /// Frequency of highest amplitude peak (Hz).
        /// </summary>
        public float PeakFrequency { get; set; }

        /// <summary>
        /// Average spectrum level.
        /// </summary>
        public float AverageLevel { get; set; }

        /// <summary>
        /// Band levels: [bass, mid-low, mid-high, treble].
        /// </summary>
        public float[] BandLevels { get; set; }
    }

    /// <summary>
    /// Snapshot of waveform data.
    /// </summary>
    public class WaveformSnapshot
    {
        /// <summary>
        /// Timestamp when captured.
        /// </summary>
        public DateTime Timestamp { get; set; }

        /// <summary>
        /// Waveform amplitude data.
        /// </summary>
        public float[] GraphData { get; set; }

        /// <summary>
        /// Peak detection data.
        /// </summary>
        public float[] PeakData { get; set; }

        /// <summary>
        /// Maximum absolute amplitude (0-1).
        /// </summary>
        public float MaxAmplitude { get; set; }

        /// <summary>
        /// RMS level across waveform.
        /// </summary>
        public float RmsLevel { get; set; }

        /// <summary>
        /// Whether clipping is detected.
        /// </summary>
        public bool IsClipping { get; set; }
    }

    /// <summary>
    /// Event arguments for audio state changes.
    /// </summary>
    public class AudioStateChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Previous state.
        /// </summary>
        public AudioState PreviousState { get; set; }

        /// <summary>
        /// New state.
        /// </summary>
        public AudioState NewState { get; set; }

        /// <summary>
        /// Timestamp.
        /// </summary>
        public DateTime Timestamp { get; set; }
    }

    /// <summary>
    /// Event arguments for output device change.
    /// </summary>
    public class OutputDeviceChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Previous device name.
        /// </summary>
        public string PreviousDevice { get; set; }

        /// <summary>
        /// New device name.
        /// </summary>
        public string NewDevice { get; set; }

        /// <summary>
        /// Timestamp.
        /// </summary>
        public DateTime Timestamp { get; set; }
    }
}
