using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Diagnostics;

namespace MusicBeePlugin.Clouseau.Metrics
{
    /// <summary>
    /// Coordinates metrics collection across all subsystems.
    /// Runs collection on a background thread and stores snapshots.
    /// </summary>
    public class MetricsCollector : IDisposable
    {
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Named logger, so routing rules can send the periodic summaries and alerts to their own
        /// target apart from the class logger.
        /// </summary>
        private static readonly NLog.Logger MetricsLogger = NLog.LogManager.GetLogger("Clouseau.Metrics");

        #region Constants

        private const int CollectionIntervalMs = 5000; // 5 seconds
        private const int LogSummaryIntervalMs = 30000; // 30 seconds
        /// <summary>
        /// Not read in the shown code; summaries are timed by elapsed wall-clock time in
        /// OnTimerTick instead.
        /// </summary>
        private const int LogSummaryCollections = LogSummaryIntervalMs / CollectionIntervalMs; // 6 collections

        #endregion

        #region Private Fields

        private readonly SystemMetrics _systemMetrics;
        private readonly ProcessMetrics _processMetrics;
        private readonly ClrMetrics _clrMetrics;
        private readonly AudioMetrics _audioMetrics;

        private Timer _collectionTimer;
        private readonly object _snapshotLock = new object();
        private MetricsSnapshot _currentSnapshot;
        /// <summary>
        /// Holds the same snapshot objects that SnapshotCollected and LeakDetected handlers
        /// receive, so changes made by a handler show up in history.
        /// </summary>
        private readonly ConcurrentQueue<MetricsSnapshot> _history = new ConcurrentQueue<MetricsSnapshot>();
        /// <summary>
        /// Example: 3600 seconds / 5 seconds per sample = 720 snapshots.
        /// </summary>
        private const int MaxHistorySize = 720; // 1 hour at 5-second intervals

        private int _collectionCount;
        private DateTime _startTime;
        private DateTime _lastLogTime;
        private bool _isRunning;
        private bool _disposed;

        #endregion

        #region Events

        /// <summary>
        /// Raised when a new metrics snapshot is collected.
        /// </summary>
        public event EventHandler<MetricsSnapshot> SnapshotCollected;

        /// <summary>
        /// Raised when a leak is detected.
        /// </summary>
        public event EventHandler<LeakDetectedEventArgs> LeakDetected;

        #endregion

        #region Properties

        /// <summary>
        /// Gets whether the collector is currently running.
        /// </summary>
        public bool IsRunning => _isRunning;

        /// <summary>
        /// Gets the number of collections performed.
        /// </summary>
        public int CollectionCount => _collectionCount;

        /// <summary>
        /// Gets the uptime since collection started.
        /// </summary>
        public TimeSpan Uptime => _isRunning ? DateTime.Now - _startTime : TimeSpan.Zero;

        /// <summary>
        /// Gets the system metrics collector.
        /// </summary>
        public SystemMetrics SystemMetrics => _systemMetrics;

        /// <summary>
        /// Gets the process metrics collector.
        /// </summary>
        public ProcessMetrics ProcessMetrics => _processMetrics;

        /// <summary>
        /// Gets the CLR metrics collector.
        /// </summary>
        public ClrMetrics ClrMetrics => _clrMetrics;

        /// <summary>
        /// Gets the audio metrics collector.
        /// </summary>
        public AudioMetrics AudioMetrics => _audioMetrics;

        #endregion

        #region Constructor

        public MetricsCollector()
        {
            _systemMetrics = new SystemMetrics();
            _processMetrics = new ProcessMetrics();
            _clrMetrics = new ClrMetrics();
            _audioMetrics = new AudioMetrics();
        }

        #endregion

        #region Start/Stop

        /// <summary>
        /// Starts metrics collection.
        /// </summary>
        public void Start()
        {
            if (_isRunning)
            {
                Logger.Warn("MetricsCollector.Start() called but already running");
                return;
            }

            try
            {
                Logger.Info("Starting MetricsCollector...");

                // Initialize all collectors
                _systemMetrics.Initialize();
                _processMetrics.Initialize();
                _clrMetrics.Initialize();
                _audioMetrics.Initialize();

                _startTime = DateTime.Now;
                _lastLogTime = _startTime;
                _collectionCount = 0;

                // Collect initial snapshot
                CollectNow();

                // Start timer for periodic collection
                _collectionTimer = new Timer(OnTimerTick, null, CollectionIntervalMs, CollectionIntervalMs);

                // Set only after the timer is created; any tick that fires before this returns
                // early in OnTimerTick.
                _isRunning = true;
                Logger.Info("MetricsCollector started. Collection interval: {0}ms, Log interval: {1}ms",
                    CollectionIntervalMs, LogSummaryIntervalMs);

                // Log initial metrics
                LogMetricsSummary();
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to start MetricsCollector");
                // Does nothing when _isRunning was never set, so a timer created before the
                // failure is not stopped here.
                Stop();
            }
        }

        /// <summary>
        /// Stops metrics collection.
        /// </summary>
        public void Stop()
        {
            if (!_isRunning) return;

            try
            {
                Logger.Info("Stopping MetricsCollector...");

                _isRunning = false;
                // Stops future callbacks before Dispose; a tick already running can still finish,
                // which is why OnTimerTick also checks _isRunning.
                _collectionTimer?.Change(Timeout.Infinite, Timeout.Infinite);
                _collectionTimer?.Dispose();
                _collectionTimer = null;

                Logger.Info("MetricsCollector stopped. Total collections: {0}, Uptime: {1}",
                    _collectionCount, DateTime.Now - _startTime);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error stopping MetricsCollector");
            }
        }

        #endregion

        #region Collection

        private void OnTimerTick(object state)
        {
            if (!_isRunning) return;

            try
            {
                CollectNow();

                // Log summary periodically
                if ((DateTime.Now - _lastLogTime).TotalMilliseconds >= LogSummaryIntervalMs)
                {
                    LogMetricsSummary();
                    _lastLogTime = DateTime.Now;
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error in metrics collection timer tick");
            }
        }

        /// <summary>
        /// Collects metrics immediately and returns the snapshot.
        /// </summary>
        /// <returns>The collected metrics snapshot.</returns>
        public MetricsSnapshot CollectNow()
        {
            // Returned even if a collector throws, so callers can get a partly filled snapshot
            // that was never stored or added to history.
            var snapshot = new MetricsSnapshot { Timestamp = DateTime.Now };

            try
            {
                // Collect from each subsystem
                _systemMetrics.Collect(snapshot);
                _processMetrics.Collect(snapshot);
                // Must run after the process metrics, because the GC-pressure flag it sets is read
                // later by LogMetricsSummary from the same snapshot.
                _clrMetrics.Collect(snapshot);
                _audioMetrics.Collect(snapshot);

                // Update current snapshot
                lock (_snapshotLock)
                {
                    _currentSnapshot = snapshot;
                }

                // Add to history
                AddToHistory(snapshot);

                // Atomic, as a forced collection can run while a timer tick collects.
                Interlocked.Increment(ref _collectionCount);

                // Raise event for listeners
                SnapshotCollected?.Invoke(this, snapshot);

                // Check for leaks
                CheckForLeaks(snapshot);

                Logger.Trace("Metrics collected (#{0})", _collectionCount);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error during metrics collection");
            }

            return snapshot;
        }

        /// <summary>
        /// Gets the most recent metrics snapshot.
        /// </summary>
        /// <returns>The most recent snapshot, or null if none collected.</returns>
        public MetricsSnapshot GetCurrentSnapshot()
        {
            lock (_snapshotLock)
            {
                // Returns a clone so callers cannot change the snapshot that later summaries read.
                return _currentSnapshot?.Clone();
            }
        }

        #endregion

        #region History

        private void AddToHistory(MetricsSnapshot snapshot)
        {
            _history.Enqueue(snapshot);

            // Limit history size
            while (_history.Count > MaxHistorySize)
            {
                _history.TryDequeue(out _);
            }
        }

        /// <summary>
        /// Gets recent metrics snapshots.
        /// </summary>
        /// <param name="maxCount">Maximum number of snapshots to return.</param>
        /// <returns>Array of snapshots, most recent first.</returns>
        public MetricsSnapshot[] GetHistory(int maxCount = 100)
        {
            var historyArray = _history.ToArray();
            // A maxCount of zero gives an empty array; a negative value makes the array allocation
            // throw.
            int count = Math.Min(maxCount, historyArray.Length);
            var result = new MetricsSnapshot[count];

            for (int i = 0; i < count; i++)
            {
                // Reads the copy back to front so index 0 is the newest snapshot.
                result[i] = historyArray[historyArray.Length - 1 - i];
            }

            return result;
        }

        #endregion

        #region Logging and Diagnostics

        private void LogMetricsSummary()
        {
            // Reads whichever snapshot was stored last, so alerts follow the latest sample rather
            // than the worst one in the 30 second period.
            var snapshot = GetCurrentSnapshot();
            if (snapshot == null) return;

            // Log as single line for easy parsing
            string logLine = snapshot.ToLogLine();
            MetricsLogger.Info(logLine);

            // Log warnings for issues
            if (snapshot.HandleLeakSuspected)
            {
                MetricsLogger.Warn("ALERT: Handle leak suspected! Handles: {0}, Trend: +{1} over {2} samples",
                    snapshot.MBHandleCount, snapshot.HandleCountTrendTotal, snapshot.TrendSampleCount);
            }

            if (snapshot.MemoryLeakSuspected)
            {
                MetricsLogger.Warn("ALERT: Memory leak suspected! Private bytes: {0}MB, Trend: +{1:N0} bytes over {2} samples",
                    snapshot.MBPrivateBytesMB, snapshot.PrivateBytesTrendTotal, snapshot.TrendSampleCount);
            }

            if (snapshot.GCPressureHigh)
            {
                MetricsLogger.Warn("ALERT: High GC pressure! Gen2: {0}, Time in GC: {1:F1}%",
                    snapshot.GCGen2Collections, snapshot.GCTimePercent);
            }

            if (snapshot.LowMemoryWarning)
            {
                MetricsLogger.Warn("ALERT: Low system memory! Available: {0}MB / {1}MB ({2:F1}% used)",
                    snapshot.AvailableMemoryMB, snapshot.TotalMemoryMB, snapshot.MemoryPercent);
            }
        }

        private void CheckForLeaks(MetricsSnapshot snapshot)
        {
            // Raised on every sample while a suspicion stays set, not once per episode, so
            // listeners must handle repeats.
            if (snapshot.HandleLeakSuspected || snapshot.MemoryLeakSuspected)
            {
                var args = new LeakDetectedEventArgs
                {
                    Snapshot = snapshot,
                    HandleLeakSuspected = snapshot.HandleLeakSuspected,
                    MemoryLeakSuspected = snapshot.MemoryLeakSuspected,
                    HandleCountDelta = snapshot.HandleCountTrendTotal,
                    PrivateBytesDelta = snapshot.PrivateBytesTrendTotal,
                    SampleCount = snapshot.TrendSampleCount
                };

                LeakDetected?.Invoke(this, args);
            }
        }

        /// <summary>
        /// Forces a GC and reports the memory freed.
        /// </summary>
        public string ForceGCAndReport()
        {
            // Null when nothing has been collected yet; the report then shows blank "Before"
            // figures.
            var before = GetCurrentSnapshot();
            // Blocks the calling thread through two full compacting collections and the finalizer
            // run.
            long freedBytes = _clrMetrics.ForceGCAndMeasure();
            // The sample taken after the collection also goes into history, updates the heap delta
            // and can raise events like a timer sample.
            var after = CollectNow();

            return string.Format(@"Forced GC Report
================
Before:
  Managed Heap: {0}MB
  Private Bytes: {1}MB
  Working Set: {2}MB

After:
  Managed Heap: {3}MB
  Private Bytes: {4}MB
  Working Set: {5}MB

Freed: {6}MB",
                before?.ManagedHeapMB, before?.MBPrivateBytesMB, before?.MBWorkingSetMB,
                after?.ManagedHeapMB, after?.MBPrivateBytesMB, after?.MBWorkingSetMB,
                freedBytes / (1024 * 1024));
        }

        /// <summary>
        /// Gets a comprehensive diagnostic summary from all collectors.
        /// </summary>
        public string GetDiagnosticSummary()
        {
            var current = GetCurrentSnapshot();
            if (current == null)
            {
                return "No metrics snapshot available.";
            }

            return string.Format(@"=== mb_clouseau Metrics Diagnostic Summary ===
Generated: {0:yyyy-MM-dd HH:mm:ss}
Collector Uptime: {1}
Collection Count: {2}

{3}

--- Process Diagnostics ---
{4}

--- CLR Diagnostics ---
{5}

--- Audio Diagnostics ---
{6}
",
                DateTime.Now,
                Uptime,
                _collectionCount,
                current.ToDetailedString(),
                _processMetrics.GetDiagnosticSummary(),
                _clrMetrics.GetDiagnosticSummary(),
                _audioMetrics.GetDiagnosticSummary());
        }

        #endregion

        #region IDisposable

        /// <summary>
        /// Disposes the metrics collector and all subsystems.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;

            try
            {
                // Runs before the sub-collectors are disposed, so no new tick starts collecting on
                // disposed objects.
                Stop();

                _systemMetrics?.Dispose();
                _processMetrics?.Dispose();
                _clrMetrics?.Dispose();
                _audioMetrics?.Dispose();

                Logger.Debug("MetricsCollector disposed");
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Error disposing MetricsCollector");
            }
        }

        #endregion
    }

    /// <summary>
    /// Event arguments for leak detection events.
    /// </summary>
    public class LeakDetectedEventArgs : EventArgs
    {
        /// <summary>
        /// The snapshot that triggered detection.
        /// </summary>
        public MetricsSnapshot Snapshot { get; set; }

        /// <summary>
        /// Whether a handle leak was detected.
        /// </summary>
        public bool HandleLeakSuspected { get; set; }

        /// <summary>
        /// Whether a memory leak was detected.
        /// </summary>
        public bool MemoryLeakSuspected { get; set; }

        /// <summary>
        /// Total handle count change across trend window.
        /// </summary>
        public int HandleCountDelta { get; set; }

        /// <summary>
        /// Total private bytes change across trend window.
        /// </summary>
        public long PrivateBytesDelta { get; set; }

        /// <summary>
        /// Number of samples in the trend window.
        /// </summary>
        public int SampleCount { get; set; }

        /// <summary>
        /// Returns a human-readable summary of the detection.
        /// </summary>
        public override string ToString()
        {
            var parts = new System.Collections.Generic.List<string>();

            if (HandleLeakSuspected)
            {
                parts.Add($"Handle leak: +{HandleCountDelta} handles over {SampleCount} samples");
            }

            if (MemoryLeakSuspected)
            {
                // Example: 3,145,728 bytes / 1,048,576 = 3.0MB.
                double mb = PrivateBytesDelta / (1024.0 * 1024.0);
                parts.Add($"Memory leak: +{mb:F1}MB over {SampleCount} samples");
            }

            // Returns an empty string when neither flag is set.
            return string.Join("; ", parts);
        }
    }
}
