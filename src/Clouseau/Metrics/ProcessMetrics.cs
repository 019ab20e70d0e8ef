using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace MusicBeePlugin.Clouseau.Metrics
{
    /// <summary>
    /// Collects the MusicBee process's own figures (working set, private bytes, handles, threads)
    /// and watches their trend for leaks.
    /// </summary>
    public class ProcessMetrics : IDisposable
    {
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        // Trend window: one minute of samples at the collector's 5-second interval.
        private const int TrendWindowSize = 12;
        // Suspicion needs a full window whose total growth passes these thresholds.
        private const int HandleLeakThreshold = 100;
        private const long MemoryLeakThresholdBytes = 50L * 1024 * 1024;

        private readonly Queue<int> _handleDeltas = new Queue<int>();
        private readonly Queue<long> _privateBytesDeltas = new Queue<long>();
        private int _prevHandleCount;
        private long _prevPrivateBytes;
        private bool _hasPrevious;
        private bool _initialized;
        private bool _disposed;

        /// <summary>
        /// Initializes process metrics collection. Safe to call multiple times.
        /// </summary>
        public void Initialize()
        {
            if (_initialized) return;
            _initialized = true;
            Logger.Debug("ProcessMetrics initialized");
        }

        /// <summary>
        /// Collects the current process's figures into the snapshot.
        /// </summary>
        public void Collect(MetricsSnapshot snapshot)
        {
            if (!_initialized)
            {
                Initialize();
            }

            try
            {
                using (var process = Process.GetCurrentProcess())
                {
                    Record(snapshot, process.WorkingSet64, process.PrivateMemorySize64,
                        process.HandleCount, process.Threads.Count);
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error collecting process metrics");
            }
        }

        /// <summary>
        /// Fills the snapshot from one reading and updates the trend window.
        /// </summary>
        internal void Record(MetricsSnapshot snapshot, long workingSetBytes, long privateBytes, int handleCount, int threadCount)
        {
            snapshot.MBWorkingSetMB = workingSetBytes / (1024 * 1024);
            snapshot.MBPrivateBytesMB = privateBytes / (1024 * 1024);
            snapshot.MBHandleCount = handleCount;
            snapshot.MBThreadCount = threadCount;

            // The first reading has nothing to compare with, so it adds no delta to the trend.
            if (_hasPrevious)
            {
                snapshot.HandleCountDelta = handleCount - _prevHandleCount;
                snapshot.PrivateBytesDelta = privateBytes - _prevPrivateBytes;
                AddToWindow(_handleDeltas, snapshot.HandleCountDelta);
                AddToWindow(_privateBytesDeltas, snapshot.PrivateBytesDelta);
            }
            _prevHandleCount = handleCount;
            _prevPrivateBytes = privateBytes;
            _hasPrevious = true;

            snapshot.HandleCountTrendTotal = _handleDeltas.Sum();
            snapshot.PrivateBytesTrendTotal = _privateBytesDeltas.Sum();
            snapshot.TrendSampleCount = _handleDeltas.Count;

            bool windowFull = snapshot.TrendSampleCount >= TrendWindowSize;
            snapshot.HandleLeakSuspected = windowFull && snapshot.HandleCountTrendTotal > HandleLeakThreshold;
            snapshot.MemoryLeakSuspected = windowFull && snapshot.PrivateBytesTrendTotal > MemoryLeakThresholdBytes;
        }

        private static void AddToWindow<T>(Queue<T> window, T delta)
        {
            window.Enqueue(delta);
            while (window.Count > TrendWindowSize)
            {
                window.Dequeue();
            }
        }

        /// <summary>
        /// Gets diagnostic information about the process.
        /// </summary>
        public string GetDiagnosticSummary()
        {
            try
            {
                using (var process = Process.GetCurrentProcess())
                {
                    return string.Format(@"Process Diagnostics
===================
Process: {0} (PID {1})
Working Set: {2}MB
Private Bytes: {3}MB
Handles: {4}
Threads: {5}

Trend Window: {6} of {7} samples
Handle Trend: {8:+0;-0;0}
Private Bytes Trend: {9:N0} bytes",
                        process.ProcessName,
                        process.Id,
                        process.WorkingSet64 / (1024 * 1024),
                        process.PrivateMemorySize64 / (1024 * 1024),
                        process.HandleCount,
                        process.Threads.Count,
                        _handleDeltas.Count,
                        TrendWindowSize,
                        _handleDeltas.Sum(),
                        _privateBytesDeltas.Sum());
                }
            }
            catch (Exception ex)
            {
                return $"Error getting process diagnostics: {ex.Message}";
            }
        }

        /// <summary>
        /// Disposes the collector.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            _handleDeltas.Clear();
            _privateBytesDeltas.Clear();
            Logger.Debug("ProcessMetrics disposed");
        }
    }
}
