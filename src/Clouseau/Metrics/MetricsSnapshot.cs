/*
 * Holds one timestamped sample of system, process, CLR and audio figures and renders it two ways.
 * ToLogLine gives a single pipe-delimited line with a subset of the figures, the handle delta
 * signed (for example Handles=1215(+15)). ToDetailedString gives a multi-line block grouped the
 * same way as the fields. Clone gives a copy that can be kept while this object is refilled.
 */
using System;
using System.Linq;

namespace MusicBeePlugin.Clouseau.Metrics
{
    /// <summary>
    /// One sample of every collector's figures, filled by SystemMetrics, ProcessMetrics,
    /// ClrMetrics and AudioMetrics in turn.
    /// </summary>
    public class MetricsSnapshot
    {
        public DateTime Timestamp { get; set; }

        // System (SystemMetrics)
        public float CpuPercent { get; set; }
        public int CpuCoreCount { get; set; }
        /// <summary>
        /// May be null or empty. ToDetailedString then prints "(unavailable)", and Clone keeps a
        /// null as null.
        /// </summary>
        public float[] PerCoreCpuPercent { get; set; }
        public long AvailableMemoryMB { get; set; }
        public long TotalMemoryMB { get; set; }
        public float MemoryPercent { get; set; }
        public bool LowMemoryWarning { get; set; }

        // Process (ProcessMetrics)
        public long MBWorkingSetMB { get; set; }
        /// <summary>
        /// ProcessMetrics.Record fills this and the working set by whole-megabyte integer division,
        /// which truncates: 1,572,864 bytes (1.5 MB) is stored as 1.
        /// </summary>
        public long MBPrivateBytesMB { get; set; }
        public int MBHandleCount { get; set; }
        public int MBThreadCount { get; set; }
        /// <summary>
        /// Change since the previous reading, for example 1200 then 1215 gives 15. It stays 0 on
        /// the first reading, because Record sets it only once a previous reading exists.
        /// </summary>
        public int HandleCountDelta { get; set; }
        public long PrivateBytesDelta { get; set; }
        /// <summary>
        /// Sums of the last deltas, at most 12 of them. TrendSampleCount counts those deltas, so it
        /// is 0 after the first reading and never goes above 12.
        /// </summary>
        public int HandleCountTrendTotal { get; set; }
        public long PrivateBytesTrendTotal { get; set; }
        public int TrendSampleCount { get; set; }
        /// <summary>
        /// True only when the window holds 12 deltas whose sum exceeds 100, for example 12 deltas
        /// of +9, which total 108.
        /// </summary>
        public bool HandleLeakSuspected { get; set; }
        /// <summary>
        /// Same rule with a threshold of 50 MB, that is 52,428,800 bytes of total private-bytes
        /// growth over a full window.
        /// </summary>
        public bool MemoryLeakSuspected { get; set; }

        // CLR (ClrMetrics)
        public int GCGen0Collections { get; set; }
        public int GCGen1Collections { get; set; }
        public int GCGen2Collections { get; set; }
        public long ManagedHeapBytes { get; set; }
        public long ManagedHeapMB { get; set; }
        public float GCTimePercent { get; set; }
        public long Gen0HeapSize { get; set; }
        public long Gen1HeapSize { get; set; }
        public long Gen2HeapSize { get; set; }
        public long LargeObjectHeapSize { get; set; }
        public long ManagedHeapDelta { get; set; }
        public bool GCPressureHigh { get; set; }

        // Audio (AudioMetrics)
        public string AudioOutputDevice { get; set; }
        public int SampleRate { get; set; }
        public int BitDepth { get; set; }
        public int AudioChannels { get; set; }
        public string AudioFormat { get; set; }
        public string AudioBitrate { get; set; }
        public float Volume { get; set; }
        public bool IsMuted { get; set; }
        public bool DspEnabled { get; set; }
        public bool EqualizerEnabled { get; set; }
        public bool CrossfadeEnabled { get; set; }
        public Plugin.ReplayGainMode ReplayGainMode { get; set; }
        public int AvailableDeviceCount { get; set; }

        /// <summary>
        /// A copy that shares no array with this snapshot.
        /// </summary>
        public MetricsSnapshot Clone()
        {
            // MemberwiseClone copies every field shallowly. Strings are immutable and the rest are
            // value types, so the array is the only field that needs its own copy.
            var copy = (MetricsSnapshot)MemberwiseClone();
            copy.PerCoreCpuPercent = (float[])PerCoreCpuPercent?.Clone();
            return copy;
        }

        /// <summary>
        /// Formatted single-line summary for logging
        /// </summary>
        public string ToLogLine()
        {
            // Pipe-delimited key=value line, like the plugin monitor's.
            return $"METRICS|CPU={CpuPercent:F1}%|Mem={MemoryPercent:F1}%|Avail={AvailableMemoryMB}MB|" +
                   $"WS={MBWorkingSetMB}MB|Private={MBPrivateBytesMB}MB|Handles={MBHandleCount}({HandleCountDelta:+0;-0;0})|" +
                   $"Threads={MBThreadCount}|Heap={ManagedHeapMB}MB|GC={GCGen0Collections}/{GCGen1Collections}/{GCGen2Collections}|" +
                   $"GCTime={GCTimePercent:F1}%";
        }

        /// <summary>
        /// Multi-line block of every group of figures.
        /// </summary>
        public string ToDetailedString()
        {
            // Gives one entry per core, for example "12.5%, 3.0%".
            var perCore = PerCoreCpuPercent != null && PerCoreCpuPercent.Length > 0
                ? string.Join(", ", PerCoreCpuPercent.Select(v => $"{v:F1}%"))
                : "(unavailable)";

            // A verbatim interpolated string, so its line breaks and leading spaces are part of
            // the output. P0 multiplies Volume by 100 in the current culture's format, so 0.8
            // shows as 80 per cent. N0 adds group separators to the byte figures.
            return $@"Metrics Snapshot at {Timestamp:yyyy-MM-dd HH:mm:ss}

System:
  CPU: {CpuPercent:F1}% ({CpuCoreCount} cores)
  Per Core: {perCore}
  Memory: {MemoryPercent:F1}% used, {AvailableMemoryMB}MB available of {TotalMemoryMB}MB
  Low Memory Warning: {LowMemoryWarning}

Process:
  Working Set: {MBWorkingSetMB}MB
  Private Bytes: {MBPrivateBytesMB}MB (delta {PrivateBytesDelta:N0} bytes)
  Handles: {MBHandleCount} (delta {HandleCountDelta})
  Threads: {MBThreadCount}
  Trend over {TrendSampleCount} samples: handles +{HandleCountTrendTotal}, private bytes +{PrivateBytesTrendTotal:N0}
  Handle Leak Suspected: {HandleLeakSuspected}
  Memory Leak Suspected: {MemoryLeakSuspected}

CLR:
  GC Collections: Gen0={GCGen0Collections}, Gen1={GCGen1Collections}, Gen2={GCGen2Collections}
  Managed Heap: {ManagedHeapMB}MB (delta {ManagedHeapDelta:N0} bytes)
  Time in GC: {GCTimePercent:F1}%
  Heap Sizes: Gen0={Gen0HeapSize:N0}, Gen1={Gen1HeapSize:N0}, Gen2={Gen2HeapSize:N0}, LOH={LargeObjectHeapSize:N0}
  GC Pressure High: {GCPressureHigh}

Audio:
  Output Device: {AudioOutputDevice} ({AvailableDeviceCount} available)
  Format: {AudioFormat}, {SampleRate}Hz, {BitDepth}-bit, {AudioChannels} channels, {AudioBitrate}
  Volume: {Volume:P0}{(IsMuted ? " (MUTED)" : "")}
  DSP: {DspEnabled}, Equalizer: {EqualizerEnabled}, Crossfade: {CrossfadeEnabled}, ReplayGain: {ReplayGainMode}";
        }
    }
}
