/*
 * Gathers garbage-collector and managed-heap figures for the process and writes them into a
 * MetricsSnapshot on each Collect call. GC counts and heap size always come from System.GC, while
 * GC time and per-generation heap sizes come from Windows ".NET CLR Memory" performance counters
 * when an instance for this process can be found and read. Collect runs five steps in a fixed
 * order that share the previous-sample fields and a six-slot rolling window: raw reads, counter
 * reads, pressure tracking, deltas, then pressure detection. Initialize is optional because
 * Collect calls it lazily, and Dispose releases the counters.
 */
using System;
using System.Diagnostics;

namespace MusicBeePlugin.Clouseau.Metrics
{
    /// <summary>
    /// Collects .NET/CLR metrics including GC statistics.
    /// </summary>
    public class ClrMetrics : IDisposable
    {
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        #region Private Fields

        // GC Performance Counters
        private PerformanceCounter _gen0CollectionsCounter;
        /// <summary>
        /// Every counter field is created read-only against _instanceName. Each is null when setup
        /// failed or after DisposeCounters, and readers use ?. to cope with that.
        /// </summary>
        private PerformanceCounter _gen1CollectionsCounter;
        private PerformanceCounter _gen2CollectionsCounter;
        private PerformanceCounter _timeInGCCounter;
        private PerformanceCounter _gen0HeapSizeCounter;
        private PerformanceCounter _gen1HeapSizeCounter;
        private PerformanceCounter _gen2HeapSizeCounter;
        private PerformanceCounter _lohSizeCounter;

        // Instance name for performance counters
        private string _instanceName;
        /// <summary>
        /// Counter reads happen only while _countersInitialized is true and _countersFailed is
        /// false. _countersFailed is never cleared, so one failure turns off counter reads for the
        /// rest of this instance's life.
        /// </summary>
        private bool _countersInitialized;
        private bool _countersFailed;

        // Previous values for delta calculation
        private int _prevGen0Count;
        private int _prevGen1Count;
        private int _prevGen2Count;
        /// <summary>
        /// Initialize seeds this field, so the first ManagedHeapDelta measures growth since
        /// initialization rather than growth from zero.
        /// </summary>
        private long _prevManagedHeap;

        // GC pressure tracking - rolling window
        private const int GCPressureWindowSize = 6;
        /// <summary>
        /// Both buffers share one write slot, _gcTrackingIndex, so the same index in each holds the
        /// Gen2 delta and the GC-time value from the same sample.
        /// </summary>
        private readonly int[] _gen2CollectionDeltas = new int[GCPressureWindowSize];
        private readonly float[] _timeInGCValues = new float[GCPressureWindowSize];
        private int _gcTrackingIndex;
        /// <summary>
        /// Keeps counting past the window size. DetectGCPressure uses it to tell how many slots
        /// have been filled so far.
        /// </summary>
        private int _gcSampleCount;

        // GC pressure thresholds
        private const int Gen2CollectionsPerMinuteThreshold = 5;
        private const float TimeInGCPercentThreshold = 20.0f;

        /// <summary>
        /// Set even when initialization throws, so Collect never retries Initialize and relies on
        /// the System.GC fallback instead.
        /// </summary>
        private bool _initialized;
        private bool _disposed;

        #endregion

        #region Initialization

        /// <summary>
        /// Initializes CLR metrics collection.
        /// </summary>
        public void Initialize()
        {
            // Repeated calls do nothing, which lets Collect call this on every invocation without
            // rebuilding the counters.
            if (_initialized) return;

            try
            {
                Logger.Debug("Initializing ClrMetrics collector...");

                // Initialize fallback GC counts from System.GC
                _prevGen0Count = GC.CollectionCount(0);
                _prevGen1Count = GC.CollectionCount(1);
                _prevGen2Count = GC.CollectionCount(2);
                // GetTotalMemory(false) returns the current estimate without forcing a collection,
                // so seeding the baseline does not disturb the GC counts it records.
                _prevManagedHeap = GC.GetTotalMemory(false);

                // Try to initialize performance counters
                InitializePerformanceCounters();

                // Counter setup handles its own failures and only sets flags, so reaching this
                // line means the System.GC path is ready whatever happened to the counters.
                _initialized = true;
                Logger.Info("ClrMetrics initialized. GC counters: {0}",
                    _countersInitialized ? "available" : "unavailable");
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to initialize ClrMetrics");
                _initialized = true; // Mark as initialized anyway, we have fallback
            }
        }

        /// <summary>
        /// Sets up the eight counters all or nothing. Either every counter is created and primed,
        /// or _countersFailed is set and any partly created counters are released.
        /// </summary>
        private void InitializePerformanceCounters()
        {
            try
            {
                // Get instance name for our process
                _instanceName = GetClrInstanceName();
                // Without an instance name the counters cannot be bound, so the code marks them
                // failed and returns before creating any.
                if (string.IsNullOrEmpty(_instanceName))
                {
                    Logger.Warn("Could not determine CLR instance name for performance counters");
                    _countersFailed = true;
                    return;
                }

                Logger.Debug("Using CLR instance name: {0}", _instanceName);

                // Create performance counters
                _gen0CollectionsCounter = new PerformanceCounter(".NET CLR Memory", "# Gen 0 Collections", _instanceName, true);
                _gen1CollectionsCounter = new PerformanceCounter(".NET CLR Memory", "# Gen 1 Collections", _instanceName, true);
                _gen2CollectionsCounter = new PerformanceCounter(".NET CLR Memory", "# Gen 2 Collections", _instanceName, true);
                _timeInGCCounter = new PerformanceCounter(".NET CLR Memory", "% Time in GC", _instanceName, true);
                _gen0HeapSizeCounter = new PerformanceCounter(".NET CLR Memory", "Gen 0 heap size", _instanceName, true);
                _gen1HeapSizeCounter = new PerformanceCounter(".NET CLR Memory", "Gen 1 heap size", _instanceName, true);
                _gen2HeapSizeCounter = new PerformanceCounter(".NET CLR Memory", "Gen 2 heap size", _instanceName, true);
                _lohSizeCounter = new PerformanceCounter(".NET CLR Memory", "Large Object Heap size", _instanceName, true);

                // Prime the counters (first read is always 0)
                _gen0CollectionsCounter.NextValue();
                _gen1CollectionsCounter.NextValue();
                _gen2CollectionsCounter.NextValue();
                _timeInGCCounter.NextValue();
                _gen0HeapSizeCounter.NextValue();
                _gen1HeapSizeCounter.NextValue();
                _gen2HeapSizeCounter.NextValue();
                _lohSizeCounter.NextValue();

                // This is reached only after all eight counters have been created and primed. Any
                // exception before it skips the flag and goes to the cleanup in the catch block.
                _countersInitialized = true;
                Logger.Debug("CLR performance counters initialized successfully");
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Failed to initialize CLR performance counters - will use System.GC fallback");
                _countersFailed = true;
                // Nulling the fields here means later ?. reads yield 0 instead of touching
                // disposed objects.
                DisposeCounters();
            }
        }

        /// <summary>
        /// Searches in three stages: the bare process name, then numbered suffixes, then a prefix
        /// scan. For a process named "MusicBee" it checks "MusicBee", then "MusicBee#1" through
        /// "MusicBee#10", then the first instance whose name starts with "MusicBee" ignoring case.
        /// It returns null if nothing matches or anything throws.
        /// </summary>
        private string GetClrInstanceName()
        {
            try
            {
                // Get current process name
                string processName = Process.GetCurrentProcess().ProcessName;
                
                // Try exact match first
                if (InstanceExists(processName))
                    return processName;

                // Try with instance suffix (e.g., "MusicBee#1")
                // Limit iterations to prevent unbounded loops
                for (int i = 1; i <= 10; i++)
                {
                    string candidateName = $"{processName}#{i}";
                    if (InstanceExists(candidateName))
                        return candidateName;
                }

                // Enumerate available instances and find one matching our process
                var category = new PerformanceCounterCategory(".NET CLR Memory");
                string[] instances = category.GetInstanceNames();
                
                // The first instance in enumeration order whose name starts with the process name
                // is returned, even when several match.
                foreach (string instance in instances)
                {
                    // Check if instance starts with our process name
                    if (instance.StartsWith(processName, StringComparison.OrdinalIgnoreCase))
                    {
                        Logger.Trace("Found CLR instance by enumeration: {0}", instance);
                        return instance;
                    }
                }

                // A null result makes InitializePerformanceCounters mark the counters as failed.
                return null;
            }
            catch (Exception ex)
            {
                Logger.Trace(ex, "Error determining CLR instance name");
                return null;
            }
        }

        /// <summary>
        /// Any exception, such as the category being absent or inaccessible, is reported as
        /// "instance not found" so the name search can go on.
        /// </summary>
        private bool InstanceExists(string instanceName)
        {
            try
            {
                var category = new PerformanceCounterCategory(".NET CLR Memory");
                return category.InstanceExists(instanceName);
            }
            catch
            {
                return false;
            }
        }

        #endregion

        #region Collection

        /// <summary>
        /// Collects current CLR/GC metrics and adds them to the provided snapshot.
        /// </summary>
        /// <param name="snapshot">Snapshot to update with CLR metrics.</param>
        public void Collect(MetricsSnapshot snapshot)
        {
            // Lazy initialization allows Collect to be called without an explicit Initialize.
            if (!_initialized)
            {
                Initialize();
            }

            // The step order matters. Counter reads fill GCTimePercent before TrackGCPressure
            // stores it, and TrackGCPressure reads _prevGen2Count before CalculateDeltas
            // overwrites it. DetectGCPressure runs last so it sees the sample that was just
            // tracked.
            try
            {
                // Get GC collection counts from System.GC (always available)
                CollectFromSystemGC(snapshot);

                // Get additional metrics from performance counters if available
                if (_countersInitialized && !_countersFailed)
                {
                    // When this is skipped, the GC-time and heap-size fields keep whatever values
                    // the snapshot already had.
                    CollectFromPerformanceCounters(snapshot);
                }

                // Track GC pressure
                TrackGCPressure(snapshot);

                // Calculate deltas
                CalculateDeltas(snapshot);

                // Detect high GC pressure
                DetectGCPressure(snapshot);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error collecting CLR metrics");
            }
        }

        private void CollectFromSystemGC(MetricsSnapshot snapshot)
        {
            // System.GC.CollectionCount is always available and accurate
            snapshot.GCGen0Collections = GC.CollectionCount(0);
            snapshot.GCGen1Collections = GC.CollectionCount(1);
            snapshot.GCGen2Collections = GC.CollectionCount(2);
            snapshot.ManagedHeapBytes = GC.GetTotalMemory(false);
            // For example, 52,428,800 heap bytes divided by 1,048,576 gives 50 MB.
            snapshot.ManagedHeapMB = snapshot.ManagedHeapBytes / (1024 * 1024);

            Logger.Trace("GC: Gen0={0}, Gen1={1}, Gen2={2}, Heap={3}MB",
                snapshot.GCGen0Collections, snapshot.GCGen1Collections,
                snapshot.GCGen2Collections, snapshot.ManagedHeapMB);
        }

        private void CollectFromPerformanceCounters(MetricsSnapshot snapshot)
        {
            try
            {
                // GC time percentage
                snapshot.GCTimePercent = _timeInGCCounter?.NextValue() ?? 0;

                // Heap sizes by generation
                snapshot.Gen0HeapSize = (long)(_gen0HeapSizeCounter?.NextValue() ?? 0);
                snapshot.Gen1HeapSize = (long)(_gen1HeapSizeCounter?.NextValue() ?? 0);
                snapshot.Gen2HeapSize = (long)(_gen2HeapSizeCounter?.NextValue() ?? 0);
                snapshot.LargeObjectHeapSize = (long)(_lohSizeCounter?.NextValue() ?? 0);

                Logger.Trace("GC perf counters: Time={0:F1}%, Gen0={1}MB, Gen1={2}MB, Gen2={3}MB, LOH={4}MB",
                    snapshot.GCTimePercent,
                    snapshot.Gen0HeapSize / (1024 * 1024),
                    snapshot.Gen1HeapSize / (1024 * 1024),
                    snapshot.Gen2HeapSize / (1024 * 1024),
                    snapshot.LargeObjectHeapSize / (1024 * 1024));
            }
            catch (Exception ex)
            {
                Logger.Trace(ex, "Error reading CLR performance counters");
                // One failed read is enough to stop counter reads on every later Collect, because
                // nothing resets this flag.
                _countersFailed = true;
            }
        }

        /// <summary>
        /// Heap delta example: a previous reading of 40 MB and a current one of 45 MB give +5 MB. A
        /// collection between samples can make the delta negative.
        /// </summary>
        private void CalculateDeltas(MetricsSnapshot snapshot)
        {
            snapshot.ManagedHeapDelta = snapshot.ManagedHeapBytes - _prevManagedHeap;

            // Update previous values
            _prevGen0Count = snapshot.GCGen0Collections;
            _prevGen1Count = snapshot.GCGen1Collections;
            _prevGen2Count = snapshot.GCGen2Collections;
            _prevManagedHeap = snapshot.ManagedHeapBytes;
        }

        #endregion

        #region GC Pressure Detection

        /// <summary>
        /// Records one sample per Collect into the rolling window. On the very first sample there
        /// is no earlier count, so the Gen2 delta is stored as 0.
        /// </summary>
        private void TrackGCPressure(MetricsSnapshot snapshot)
        {
            // Calculate Gen2 collections since last sample
            // Note: TrackGCPressure runs before CalculateDeltas(), so _prevGen2Count
            // still holds the value from the previous sample
            int gen2Delta = _gcSampleCount > 0 ? snapshot.GCGen2Collections - _prevGen2Count : 0;

            // Store in circular buffer - index wraps via modulo
            _gen2CollectionDeltas[_gcTrackingIndex] = gen2Delta;
            _timeInGCValues[_gcTrackingIndex] = snapshot.GCTimePercent;
            
            // The index wraps by modulo. With a window of 6, slot 5 is followed by slot 0, so the
            // newest sample overwrites the oldest.
            _gcTrackingIndex = (_gcTrackingIndex + 1) % GCPressureWindowSize;
            _gcSampleCount++;
        }

        /// <summary>
        /// Flags pressure when the window holds more than two Gen2 collections or the average GC
        /// time is above the threshold. Example with samples whose Gen2 deltas are 0, 1 and 2: the
        /// total is 3, which is above 2, so the snapshot is flagged.
        /// </summary>
        private void DetectGCPressure(MetricsSnapshot snapshot)
        {
            // Need at least a few samples to detect pressure
            if (_gcSampleCount < 3) return;

            // Calculate average over tracking window
            int totalGen2 = 0;
            float avgTimeInGC = 0;
            // Until the buffer wraps, writes fill slots 0 upward, so slots 0 to n-1 hold exactly
            // the samples taken so far. After wrapping, all six slots hold the latest six samples.
            int samplesToAverage = Math.Min(_gcSampleCount, GCPressureWindowSize);

            for (int i = 0; i < samplesToAverage; i++)
            {
                totalGen2 += _gen2CollectionDeltas[i];
                avgTimeInGC += _timeInGCValues[i];
            }
            avgTimeInGC /= samplesToAverage;

            // Detect high GC pressure
            // Threshold: more than 2 Gen2 in last 6 samples (30 seconds) = ~4/min
            // Or average time in GC > 20%
            bool gen2Pressure = totalGen2 > 2;
            // GC time example: readings of 10, 25 and 30 average 65/3, about 21.7, which is above
            // 20.0 and so flags pressure.
            bool timePressure = avgTimeInGC > TimeInGCPercentThreshold;

            if (gen2Pressure || timePressure)
            {
                // This method only ever sets the flag to true. A snapshot without pressure keeps
                // whatever value it started with.
                snapshot.GCPressureHigh = true;
                Logger.Warn("GC PRESSURE HIGH! Gen2 collections: {0} in last {1} samples, Avg time in GC: {2:F1}%",
                    totalGen2, samplesToAverage, avgTimeInGC);
            }
        }

        #endregion

        #region Forced GC and Diagnostics

        /// <summary>
        /// Forces a full GC and measures memory before/after.
        /// </summary>
        /// <returns>Bytes freed by GC.</returns>
        public long ForceGCAndMeasure()
        {
            Logger.Info("Forcing full GC collection for measurement...");

            // Reads the heap without forcing a collection, so the "before" figure reflects the
            // heap as it stood.
            long beforeBytes = GC.GetTotalMemory(false);

            // Force full GC with blocking
            GC.Collect(2, GCCollectionMode.Forced, blocking: true, compacting: true);
            // Finalizers that run here can release more objects. The second forced collection
            // below reclaims them, so the "after" figure includes them.
            GC.WaitForPendingFinalizers();

            // Compact again after finalizers
            GC.Collect(2, GCCollectionMode.Forced, blocking: true, compacting: true);

            // Passing true lets the runtime collect again before returning the figure.
            long afterBytes = GC.GetTotalMemory(true);
            // The result is negative if the heap grew during the measurement, for example because
            // other threads kept allocating.
            long freedBytes = beforeBytes - afterBytes;

            Logger.Info("Forced GC complete. Before: {0:N0} bytes, After: {1:N0} bytes, Freed: {2:N0} bytes",
                beforeBytes, afterBytes, freedBytes);

            return freedBytes;
        }

        /// <summary>
        /// Gets diagnostic information about GC/CLR state.
        /// </summary>
        /// <returns>Diagnostic string.</returns>
        public string GetDiagnosticSummary()
        {
            // Builds a text report from live System.GC values, the instance name and fresh counter
            // reads. Counter rows show "N/A" when the counters were never initialized.
            try
            {
                // These NextValue calls read the same counter objects that Collect uses, so
                // calculated counters such as "% Time in GC" take their next reading relative to
                // this call.
                return string.Format(@"CLR / GC Diagnostics
====================
GC Collection Counts:
  Generation 0: {0}
  Generation 1: {1}
  Generation 2: {2}

Managed Heap: {3}MB

Performance Counters Available: {4}
Instance Name: {5}

% Time in GC: {6}

Heap Sizes (if available):
  Gen 0: {7}
  Gen 1: {8}
  Gen 2: {9}
  LOH: {10}

GC Latency Mode: {11}
Is Server GC: {12}",
                    GC.CollectionCount(0),
                    GC.CollectionCount(1),
                    GC.CollectionCount(2),
                    GC.GetTotalMemory(false) / (1024 * 1024),
                    _countersInitialized && !_countersFailed,
                    _instanceName ?? "(not set)",
                    _countersInitialized ? $"{_timeInGCCounter?.NextValue() ?? 0:F1}%" : "N/A",
                    _countersInitialized ? $"{(_gen0HeapSizeCounter?.NextValue() ?? 0) / (1024 * 1024):F1}MB" : "N/A",
                    _countersInitialized ? $"{(_gen1HeapSizeCounter?.NextValue() ?? 0) / (1024 * 1024):F1}MB" : "N/A",
                    _countersInitialized ? $"{(_gen2HeapSizeCounter?.NextValue() ?? 0) / (1024 * 1024):F1}MB" : "N/A",
                    _countersInitialized ? $"{(_lohSizeCounter?.NextValue() ?? 0) / (1024 * 1024):F1}MB" : "N/A",
                    System.Runtime.GCSettings.LatencyMode,
                    System.Runtime.GCSettings.IsServerGC);
            }
            catch (Exception ex)
            {
                // Errors are returned as report text rather than thrown, so callers that build
                // diagnostic output always get a string.
                return $"Error getting CLR diagnostics: {ex.Message}";
            }
        }

        #endregion

        #region IDisposable

        /// <summary>
        /// Used both for cleanup after a failed initialization and from Dispose. It is safe to
        /// repeat because every field is null-checked and then set to null.
        /// </summary>
        private void DisposeCounters()
        {
            _gen0CollectionsCounter?.Dispose();
            _gen1CollectionsCounter?.Dispose();
            _gen2CollectionsCounter?.Dispose();
            _timeInGCCounter?.Dispose();
            _gen0HeapSizeCounter?.Dispose();
            _gen1HeapSizeCounter?.Dispose();
            _gen2HeapSizeCounter?.Dispose();
            _lohSizeCounter?.Dispose();

            _gen0CollectionsCounter = null;
            _gen1CollectionsCounter = null;
            _gen2CollectionsCounter = null;
            _timeInGCCounter = null;
            _gen0HeapSizeCounter = null;
            _gen1HeapSizeCounter = null;
            _gen2HeapSizeCounter = null;
            _lohSizeCounter = null;
        }

        /// <summary>
        /// Disposes the metrics collector.
        /// </summary>
        public void Dispose()
        {
            // Repeated Dispose calls return here, so the counters are released only once.
            if (_disposed) return;
            _disposed = true;

            try
            {
                // Exceptions during disposal are logged and swallowed, so Dispose does not throw
                // to the caller.
                DisposeCounters();
                Logger.Debug("ClrMetrics disposed");
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Error disposing ClrMetrics");
            }
        }

        #endregion
    }
}
