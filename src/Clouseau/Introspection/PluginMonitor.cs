/*
 * Tracks resource use of MusicBee plugins by pairing file-level discovery with reflection over
 * assemblies loaded in the current AppDomain, and records panel, menu, event and thread
 * registrations reported by callers. Each CaptureSnapshot call, manual or from the timer,
 * rediscovers plugins, builds a PluginStats per valid plugin through CollectPluginStats and merges
 * it into _pluginStats so memory growth and sample counts carry across samples.
 * DetectExcessiveUsage then rebuilds warning flags, and the snapshot joins a bounded history
 * queue. The query, comparison and summary methods read that shared state. Dispose stops the
 * timer, after which capture and StartMonitoring throw ObjectDisposedException.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using MusicBeePlugin.Clouseau.Core;

namespace MusicBeePlugin.Clouseau.Introspection
{
    /// <summary>
    /// Monitors loaded plugins for resource usage and anomalies.
    /// Uses plugin discovery to provide runtime monitoring capabilities.
    /// </summary>
    public class PluginMonitor : IDisposable
    {
        #region Constants

        /// <summary>
        /// Memory threshold in MB for high memory warning.
        /// </summary>
        private const long HIGH_MEMORY_THRESHOLD_MB = 100;

        /// <summary>
        /// Thread count threshold for warning.
        /// </summary>
        private const int HIGH_THREAD_COUNT_THRESHOLD = 10;

        /// <summary>
        /// Type count threshold for warning.
        /// </summary>
        private const int HIGH_TYPE_COUNT_THRESHOLD = 500;

        /// <summary>
        /// Maximum snapshots to keep in history.
        /// </summary>
        private const int MAX_HISTORY_SIZE = 100;

        /// <summary>
        /// Average memory growth per sample, in bytes, above which growth is flagged.
        /// </summary>
        private const long MEMORY_LEAK_THRESHOLD_BYTES_PER_SAMPLE = 1024 * 1024; // 1 MB

        #endregion

        #region Private Fields

        /// <summary>
        /// Rescanned by every CaptureSnapshot, so plugins added to or removed from the directory
        /// show up in the next snapshot.
        /// </summary>
        private readonly PluginDiscovery _pluginDiscovery;
        /// <summary>
        /// Latest stats per plugin file name, compared ignoring case; each capture replaces an
        /// entry with a new object that carries over the previous memory, type count, first-seen
        /// time and running totals.
        /// </summary>
        private readonly ConcurrentDictionary<string, PluginStats> _pluginStats;
        /// <summary>
        /// Snapshots in capture order, oldest at the head, trimmed to MAX_HISTORY_SIZE after each
        /// enqueue.
        /// </summary>
        private readonly ConcurrentQueue<PluginMonitorSnapshot> _history;
        /// <summary>
        /// Registrations reported through the Record methods, keyed by plugin file name ignoring
        /// case; snapshots never clear it, so counts build up for the monitor's lifetime.
        /// </summary>
        private readonly ConcurrentDictionary<string, PluginRegistrations> _registrations;
        /// <summary>
        /// Guards creating and disposing the timer so concurrent Start and Stop calls cannot leave
        /// two timers running.
        /// </summary>
        private readonly object _monitorLock = new object();
        /// <summary>
        /// Non-null exactly while periodic monitoring runs; IsMonitoring reads this.
        /// </summary>
        private Timer? _monitorTimer;
        private bool _disposed;
        /// <summary>
        /// Raised with Interlocked.Increment, so concurrent captures still get distinct snapshot
        /// ids starting at 1.
        /// </summary>
        private int _snapshotCount;
        /// <summary>
        /// Stays DateTime.MinValue until the first capture succeeds; a capture that throws does not
        /// move it.
        /// </summary>
        private DateTime _lastSnapshotTime;
        /// <summary>
        /// Process thread count at construction; each snapshot reports its thread count relative to
        /// this.
        /// </summary>
        private int _baselineThreadCount;

        #endregion

        #region Constructor

        /// <summary>
        /// Creates a new PluginMonitor instance.
        /// </summary>
        /// <param name="pluginsPath">Path to the MusicBee Plugins directory.</param>
        public PluginMonitor(string pluginsPath)
        {
            // An empty path is rejected too, with the same ArgumentNullException as null.
            if (string.IsNullOrEmpty(pluginsPath))
                throw new ArgumentNullException(nameof(pluginsPath));

            _pluginDiscovery = new PluginDiscovery(pluginsPath);
            // File names from the file system are compared ignoring case, so "Foo.dll" and
            // "foo.DLL" share one entry.
            _pluginStats = new ConcurrentDictionary<string, PluginStats>(StringComparer.OrdinalIgnoreCase);
            _history = new ConcurrentQueue<PluginMonitorSnapshot>();
            _registrations = new ConcurrentDictionary<string, PluginRegistrations>(StringComparer.OrdinalIgnoreCase);
            _lastSnapshotTime = DateTime.MinValue;

            // Capture baseline thread count
            try
            {
                // Process holds an OS handle, so it is disposed right after reading the count.
                using (var process = Process.GetCurrentProcess())
                {
                    _baselineThreadCount = process.Threads.Count;
                }
            }
            catch
            {
                // With no baseline, ThreadCountSinceBaseline equals the full process thread count,
                // which can trigger the thread growth warning at once.
                _baselineThreadCount = 0;
            }

            LogManager.Core.Info($"PluginMonitor initialized for path: {pluginsPath}");
        }

        /// <summary>
        /// Creates a PluginMonitor for the specified MusicBee installation path.
        /// </summary>
        /// <param name="musicBeeAppPath">Path to MusicBee application directory.</param>
        /// <returns>A new PluginMonitor instance.</returns>
        public static PluginMonitor FromMusicBeePath(string musicBeeAppPath)
        {
            if (string.IsNullOrEmpty(musicBeeAppPath))
                throw new ArgumentNullException(nameof(musicBeeAppPath));

            // For example, "C:\MusicBee" becomes "C:\MusicBee\Plugins".
            var pluginsPath = Path.Combine(musicBeeAppPath, "Plugins");
            return new PluginMonitor(pluginsPath);
        }

        /// <summary>
        /// Creates a PluginMonitor with pre-collected plugin information.
        /// </summary>
        /// <param name="discoveredPlugins">Previously discovered plugins.</param>
        /// <param name="pluginsPath">Path to the plugins directory.</param>
        /// <returns>A populated PluginMonitor instance.</returns>
        public static PluginMonitor FromDiscoveredPlugins(IEnumerable<DiscoveredPlugin> discoveredPlugins, string pluginsPath)
        {
            if (discoveredPlugins == null)
                throw new ArgumentNullException(nameof(discoveredPlugins));
            if (string.IsNullOrEmpty(pluginsPath))
                throw new ArgumentNullException(nameof(pluginsPath));

            var monitor = new PluginMonitor(pluginsPath);
            
            // Only valid plugins are seeded; these entries start at SampleCount 1 and become the
            // "existing" value merged into the first CaptureSnapshot.
            foreach (var plugin in discoveredPlugins.Where(p => p.IsValidPlugin))
            {
                var stats = monitor.CollectPluginStats(plugin);
                // TryAdd keeps the first entry when two plugins share a file name ignoring case.
                monitor._pluginStats.TryAdd(plugin.FileName, stats);
            }

            return monitor;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets the total number of snapshots captured.
        /// </summary>
        public int SnapshotCount => _snapshotCount;

        /// <summary>
        /// Gets the timestamp of the most recent snapshot.
        /// </summary>
        public DateTime LastSnapshotTime => _lastSnapshotTime;

        /// <summary>
        /// Gets whether monitoring is currently active.
        /// </summary>
        public bool IsMonitoring => _monitorTimer != null;

        #endregion

        #region Public Methods - Monitoring Control

        /// <summary>
        /// Starts automatic periodic monitoring.
        /// </summary>
        /// <param name="intervalMs">Monitoring interval in milliseconds.</param>
        public void StartMonitoring(int intervalMs = 30000)
        {
            if (_disposed) throw new ObjectDisposedException(nameof(PluginMonitor));
            // Intervals under one second are raised to 1000 ms; for example, 250 becomes 1000.
            if (intervalMs < 1000) intervalMs = 1000;

            lock (_monitorLock)
            {
                // Monitor locks are reentrant, so calling StopMonitoring while holding
                // _monitorLock is allowed; it disposes any earlier timer before the new one is
                // made.
                StopMonitoring();
                // A due time of 0 fires the first capture at once on a thread-pool thread; ticks
                // also run on the pool, so a capture that outlasts the interval can overlap the
                // next one.
                _monitorTimer = new Timer(MonitorCallback, null, 0, intervalMs);
                LogManager.Core.Info($"Plugin monitoring started with {intervalMs}ms interval");
            }
        }

        /// <summary>
        /// Stops automatic periodic monitoring.
        /// </summary>
        public void StopMonitoring()
        {
            lock (_monitorLock)
            {
                // Calling Stop when not monitoring does nothing and logs nothing.
                if (_monitorTimer != null)
                {
                    _monitorTimer.Dispose();
                    _monitorTimer = null;
                    LogManager.Core.Info("Plugin monitoring stopped");
                }
            }
        }

        /// <summary>
        /// Performs a single snapshot capture.
        /// </summary>
        /// <returns>The captured snapshot.</returns>
        public PluginMonitorSnapshot CaptureSnapshot()
        {
            // The id is taken before the try, so a failed capture still uses up a snapshot number.
            if (_disposed) throw new ObjectDisposedException(nameof(PluginMonitor));

            var stopwatch = Stopwatch.StartNew();
            var snapshot = new PluginMonitorSnapshot
            {
                Timestamp = DateTime.Now,
                SnapshotId = Interlocked.Increment(ref _snapshotCount)
            };

            // On failure the snapshot is still returned, with CaptureError set, but it is not
            // added to history and LastSnapshotTime is left unchanged.
            try
            {
                // Discover current plugins
                var plugins = _pluginDiscovery.DiscoverPlugins();
                snapshot.TotalPluginsFound = plugins.Count;
                // TotalPluginsFound counts every discovered file; only the valid ones get stats
                // below.
                snapshot.ValidPluginsFound = plugins.Count(p => p.IsValidPlugin);

                // Collect stats for each plugin
                foreach (var plugin in plugins.Where(p => p.IsValidPlugin))
                {
                    var stats = CollectPluginStats(plugin);
                    snapshot.PluginStats.Add(stats);

                    // Update stored stats
                    _pluginStats.AddOrUpdate(plugin.FileName, stats, (key, existing) =>
                    {
                        // The update lambda fills the new stats object with history from the
                        // stored one and returns it, so the snapshot and _pluginStats share the
                        // same object and the later warning pass affects both.
                        stats.PreviousMemoryBytes = existing.EstimatedMemoryBytes;
                        stats.PreviousTypeCount = existing.LoadedTypeCount;
                        stats.FirstSeenTime = existing.FirstSeenTime;
                        stats.SampleCount = existing.SampleCount + 1;
                        // Growth is the sum of sample-to-sample differences; for example 2,000,000
                        // then 2,500,000 bytes adds 500,000, and a drop subtracts.
                        stats.TotalMemoryGrowth = existing.TotalMemoryGrowth + (stats.EstimatedMemoryBytes - existing.EstimatedMemoryBytes);
                        return stats;
                    });
                }

                // Count process threads
                snapshot.TotalProcessThreads = GetCurrentThreadCount();
                // Can be negative when the process has fewer threads than at construction.
                snapshot.ThreadCountSinceBaseline = snapshot.TotalProcessThreads - _baselineThreadCount;

                // Detect potential issues
                DetectExcessiveUsage(snapshot);

                stopwatch.Stop();
                snapshot.CaptureTimeMs = stopwatch.ElapsedMilliseconds;

                // Store in history
                _lastSnapshotTime = snapshot.Timestamp;
                // Enqueue comes before the trim, so the queue can briefly hold MAX_HISTORY_SIZE +
                // 1 entries.
                _history.Enqueue(snapshot);

                // Prune old history
                while (_history.Count > MAX_HISTORY_SIZE)
                {
                    // Oldest snapshots are dropped first; with 101 queued, one TryDequeue brings
                    // it back to 100.
                    _history.TryDequeue(out _);
                }

                LogManager.Core.Debug($"Plugin snapshot captured: {snapshot.ValidPluginsFound} plugins, " +
                                    $"{snapshot.PluginsWithWarnings} warnings, {snapshot.CaptureTimeMs}ms");
            }
            catch (Exception ex)
            {
                // Errors are logged and stored rather than rethrown, so timer ticks keep running
                // after a bad capture.
                LogManager.Core.Error(ex, "Error capturing plugin snapshot");
                snapshot.CaptureError = ex.Message;
            }

            return snapshot;
        }

        #endregion

        #region Public Methods - Query

        /// <summary>
        /// Gets statistics for all monitored plugins.
        /// </summary>
        public Dictionary<string, PluginStats> GetPluginStats()
        {
            // Builds a new dictionary, so later captures do not add keys to the one returned.
            return _pluginStats.ToDictionary(kvp => kvp.Key, kvp => kvp.Value);
        }

        /// <summary>
        /// Gets statistics for a specific plugin.
        /// </summary>
        public PluginStats? GetPluginStats(string fileName)
        {
            // Lookup ignores case, like the stored keys; an unknown name gives null.
            return _pluginStats.TryGetValue(fileName, out var stats) ? stats : null;
        }

        /// <summary>
        /// Gets the most recent snapshot.
        /// </summary>
        public PluginMonitorSnapshot? GetLatestSnapshot()
        {
            // Enumerating a ConcurrentQueue sees a moment-in-time view, and the last item is the
            // newest enqueued; null before any successful capture.
            return _history.LastOrDefault();
        }

        /// <summary>
        /// Gets all snapshots in history.
        /// </summary>
        public List<PluginMonitorSnapshot> GetHistory()
        {
            // Ordered oldest to newest, up to MAX_HISTORY_SIZE entries.
            return _history.ToList();
        }

        /// <summary>
        /// Gets monitored plugins that have warnings, most warnings first.
        /// </summary>
        public List<PluginStats> GetPluginsWithWarnings()
        {
            // Reads _pluginStats, not the latest snapshot, so it can include plugins seeded by
            // FromDiscoveredPlugins that no snapshot has listed; plugins with the most flags come
            // first.
            return _pluginStats.Values
                .Where(s => s.HasWarnings)
                .OrderByDescending(s => s.WarningFlags.Count)
                .ToList();
        }

        /// <summary>
        /// Compares two snapshots and returns their differences.
        /// </summary>
        public PluginSnapshotComparison CompareSnapshots(PluginMonitorSnapshot baseline, PluginMonitorSnapshot current)
        {
            if (baseline == null) throw new ArgumentNullException(nameof(baseline));
            if (current == null) throw new ArgumentNullException(nameof(current));

            var comparison = new PluginSnapshotComparison
            {
                BaselineTime = baseline.Timestamp,
                CurrentTime = current.Timestamp,
                TimeDeltaMs = (long)(current.Timestamp - baseline.Timestamp).TotalMilliseconds
            };

            // Compare plugin counts
            comparison.PluginCountDelta = current.ValidPluginsFound - baseline.ValidPluginsFound;
            comparison.TotalThreadsDelta = current.TotalProcessThreads - baseline.TotalProcessThreads;
            comparison.WarningCountDelta = current.PluginsWithWarnings - baseline.PluginsWithWarnings;

            // Compare per-plugin stats
            var baselineStats = baseline.PluginStats.ToDictionary(p => p.FileName, StringComparer.OrdinalIgnoreCase);
            // Each snapshot must list a file name only once ignoring case, or ToDictionary throws
            // ArgumentException.
            var currentStats = current.PluginStats.ToDictionary(p => p.FileName, StringComparer.OrdinalIgnoreCase);

            // Find new plugins
            comparison.NewPlugins = currentStats.Keys.Except(baselineStats.Keys, StringComparer.OrdinalIgnoreCase).ToList();
            // Plugins present in only one snapshot are reported by name only; their memory is left
            // out of TotalMemoryDeltaBytes.
            comparison.RemovedPlugins = baselineStats.Keys.Except(currentStats.Keys, StringComparer.OrdinalIgnoreCase).ToList();

            // Find changed plugins
            foreach (var fileName in currentStats.Keys.Intersect(baselineStats.Keys, StringComparer.OrdinalIgnoreCase))
            {
                // The intersection yields keys from currentStats, but both dictionaries ignore
                // case, so indexing the baseline with them works.
                var baselinePlugin = baselineStats[fileName];
                var currentPlugin = currentStats[fileName];

                // Warning flags carry their values, so "HighMemory:120MB" changing to
                // "HighMemory:130MB" shows up as one new warning and one resolved warning.
                var delta = new PluginStatsDelta
                {
                    FileName = fileName,
                    PluginName = currentPlugin.PluginName,
                    MemoryDeltaBytes = currentPlugin.EstimatedMemoryBytes - baselinePlugin.EstimatedMemoryBytes,
                    TypeCountDelta = currentPlugin.LoadedTypeCount - baselinePlugin.LoadedTypeCount,
                    NewWarnings = currentPlugin.WarningFlags.Except(baselinePlugin.WarningFlags).ToList(),
                    ResolvedWarnings = baselinePlugin.WarningFlags.Except(currentPlugin.WarningFlags).ToList()
                };

                if (delta.HasChanges)
                {
                    comparison.PluginDeltas.Add(delta);
                }
            }

            // Calculate total memory delta
            comparison.TotalMemoryDeltaBytes = comparison.PluginDeltas.Sum(d => d.MemoryDeltaBytes);

            return comparison;
        }

        /// <summary>
        /// Gets a summary string of current monitoring status.
        /// </summary>
        public string GetSummary()
        {
            var snapshot = GetLatestSnapshot();
            if (snapshot == null)
                return "No plugin snapshots captured yet.";

            var sb = new System.Text.StringBuilder();
            sb.AppendLine($"=== Plugin Monitor Summary ({snapshot.Timestamp:yyyy-MM-dd HH:mm:ss}) ===");
            sb.AppendLine($"Total Plugins: {snapshot.ValidPluginsFound} valid / {snapshot.TotalPluginsFound} DLLs");
            // The "+#;-#;0" format prints 5 as "+5", -3 as "-3" and zero as "0".
            sb.AppendLine($"Process Threads: {snapshot.TotalProcessThreads} ({snapshot.ThreadCountSinceBaseline:+#;-#;0} since baseline)");
            sb.AppendLine($"Plugins with Warnings: {snapshot.PluginsWithWarnings}");
            sb.AppendLine($"Snapshots Captured: {_snapshotCount}");
            sb.AppendLine();

            // Plugin registration stats
            var totalPanels = _registrations.Values.Sum(r => r.PanelCount);
            // Registration totals cover all plugins ever recorded, not only those in the latest
            // snapshot; thread totals count threads not yet reported as exited.
            var totalMenus = _registrations.Values.Sum(r => r.MenuCount);
            var totalEvents = _registrations.Values.Sum(r => r.EventCount);
            var totalPluginThreads = _registrations.Values.Sum(r => r.ThreadIds.Count);
            sb.AppendLine($"Total Registrations: Panels={totalPanels}, Menus={totalMenus}, Events={totalEvents}, Plugin Threads={totalPluginThreads}");
            sb.AppendLine();

            if (snapshot.PluginStats.Any())
            {
                sb.AppendLine("--- Plugin Resource Usage ---");
                // Plugins are listed largest estimated memory first; the name falls back to the
                // file name when null.
                foreach (var plugin in snapshot.PluginStats.OrderByDescending(s => s.EstimatedMemoryBytes))
                {
                    var warnings = plugin.HasWarnings ? " [!]" : "";
                    sb.AppendLine($"  {plugin.PluginName ?? plugin.FileName}{warnings}");
                    sb.AppendLine($"    Memory: {FormatBytes(plugin.EstimatedMemoryBytes)} | " +
                                  $"Types: {plugin.LoadedTypeCount} | " +
                                  $"File: {FormatBytes(plugin.FileSizeBytes)}");

                    // Show registration info if available
                    if (_registrations.TryGetValue(plugin.FileName, out var reg) && reg.HasAnyRegistrations)
                    {
                        // Appears only when a registration exists under the plugin's file name
                        // ignoring case and it reports something.
                        sb.AppendLine($"    Registrations: {reg}");
                        if (reg.MenuPaths.Count > 0)
                        {
                            sb.AppendLine($"      Menus: {string.Join(", ", reg.MenuPaths)}");
                        }
                    }

                    if (plugin.HasWarnings)
                    {
                        sb.AppendLine($"    Warnings: {string.Join(", ", plugin.WarningFlags)}");
                    }
                }
            }

            // This section draws on _pluginStats, so it may list plugins absent from the resource
            // usage section above.
            var pluginsWithWarnings = GetPluginsWithWarnings();
            if (pluginsWithWarnings.Any())
            {
                sb.AppendLine();
                sb.AppendLine("--- Warning Details ---");
                foreach (var plugin in pluginsWithWarnings)
                {
                    sb.AppendLine($"  {plugin.PluginName ?? plugin.FileName}:");
                    foreach (var warning in plugin.WarningFlags)
                    {
                        sb.AppendLine($"    - {warning}");
                    }
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Gets a formatted report of plugin monitoring data.
        /// </summary>
        public string GetReport()
        {
            // The report has the same text as GetSummary.
            return GetSummary();
        }

        #endregion

        #region Registration Recording Methods

        /// <summary>
        /// Records a panel registration for a plugin.
        /// </summary>
        public void RecordPanelRegistration(string pluginFileName, string? panelId = null)
        {
            // Calls without a plugin file name are ignored, with no log entry; the same holds in
            // the other Record methods.
            if (string.IsNullOrEmpty(pluginFileName)) return;

            // GetOrAdd creates the entry the first time a plugin records anything, whatever kind
            // of registration it is.
            var registration = _registrations.GetOrAdd(pluginFileName, _ => new PluginRegistrations());
            // The count rises even for unnamed panels, so PanelCount can be higher than the number
            // of PanelIds.
            registration.PanelCount++;
            if (!string.IsNullOrEmpty(panelId))
            {
                registration.PanelIds.Add(panelId);
            }

            LogManager.Core.Debug($"Panel registration recorded for {pluginFileName}: {panelId ?? "(unnamed)"}");
        }

        /// <summary>
        /// Records a menu registration for a plugin.
        /// </summary>
        public void RecordMenuRegistration(string pluginFileName, string menuPath)
        {
            if (string.IsNullOrEmpty(pluginFileName)) return;

            var registration = _registrations.GetOrAdd(pluginFileName, _ => new PluginRegistrations());
            registration.MenuCount++;
            if (!string.IsNullOrEmpty(menuPath))
            {
                registration.MenuPaths.Add(menuPath);
            }

            LogManager.Core.Debug($"Menu registration recorded for {pluginFileName}: {menuPath}");
        }

        /// <summary>
        /// Records an event registration for a plugin.
        /// </summary>
        public void RecordEventRegistration(string pluginFileName, string eventName)
        {
            if (string.IsNullOrEmpty(pluginFileName)) return;

            var registration = _registrations.GetOrAdd(pluginFileName, _ => new PluginRegistrations());
            registration.EventCount++;
            if (!string.IsNullOrEmpty(eventName))
            {
                registration.EventNames.Add(eventName);
            }

            LogManager.Core.Debug($"Event registration recorded for {pluginFileName}: {eventName}");
        }

        /// <summary>
        /// Records a thread creation for a plugin.
        /// </summary>
        public void RecordThreadCreation(string pluginFileName, int threadId, string? threadName = null)
        {
            if (string.IsNullOrEmpty(pluginFileName)) return;

            var registration = _registrations.GetOrAdd(pluginFileName, _ => new PluginRegistrations());
            // ThreadIds is used as a set: recording the same thread id twice keeps one entry.
            registration.ThreadIds.TryAdd(threadId, true);
            if (!string.IsNullOrEmpty(threadName))
            {
                // A later name for the same thread id replaces the earlier one; with no name
                // given, any earlier name stays.
                registration.ThreadNames[threadId] = threadName;
            }

            LogManager.Core.Debug($"Thread creation recorded for {pluginFileName}: Thread {threadId} ({threadName ?? "unnamed"})");
        }

        /// <summary>
        /// Records a thread exit for a plugin.
        /// </summary>
        public void RecordThreadExit(int threadId)
        {
            // Search all plugins for this thread
            foreach (var kvp in _registrations)
            {
                // The first plugin found holding the id loses it and the search stops; an id
                // recorded under no plugin is ignored without logging.
                if (kvp.Value.ThreadIds.TryRemove(threadId, out _))
                {
                    kvp.Value.ThreadNames.TryRemove(threadId, out _);
                    LogManager.Core.Debug($"Thread {threadId} exited from plugin {kvp.Key}");
                    break;
                }
            }
        }

        /// <summary>
        /// Gets registration info for a specific plugin.
        /// </summary>
        public PluginRegistrations? GetPluginRegistrations(string pluginFileName)
        {
            // Lookup ignores case; returns null if the plugin never recorded anything.
            return _registrations.TryGetValue(pluginFileName, out var reg) ? reg : null;
        }

        /// <summary>
        /// Gets all plugin registrations.
        /// </summary>
        public Dictionary<string, PluginRegistrations> GetAllRegistrations()
        {
            return _registrations.ToDictionary(kvp => kvp.Key, kvp => kvp.Value);
        }

        /// <summary>
        /// Gets a summary line for status display.
        /// Format: PLUGINS|Count={n}|Threads={n}({+/-delta})|Panels={n}|Menus={n}|Events={n}|PluginThreads={n}|Warnings={n}
        /// </summary>
        public string GetSummaryLine()
        {
            var snapshot = GetLatestSnapshot();
            if (snapshot == null)
            {
                return "PLUGINS|NoData";
            }

            var totalPanels = _registrations.Values.Sum(r => r.PanelCount);
            var totalMenus = _registrations.Values.Sum(r => r.MenuCount);
            var totalEvents = _registrations.Values.Sum(r => r.EventCount);
            var totalPluginThreads = _registrations.Values.Sum(r => r.ThreadIds.Count);

            // The "+0;-0;+0" format always shows a sign, so zero prints as "+0"; for example 45
            // threads with a delta of -2 gives "Threads=45(-2)".
            return $"PLUGINS|Count={snapshot.ValidPluginsFound}|Threads={snapshot.TotalProcessThreads}({snapshot.ThreadCountSinceBaseline:+0;-0;+0})|" +
                   $"Panels={totalPanels}|Menus={totalMenus}|Events={totalEvents}|PluginThreads={totalPluginThreads}|" +
                   $"Warnings={snapshot.PluginsWithWarnings}";
        }

        #endregion

        #region Private Methods

        private void MonitorCallback(object? state)
        {
            try
            {
                // After Dispose, a tick already queued makes CaptureSnapshot throw
                // ObjectDisposedException, which lands here; other capture errors are handled
                // inside CaptureSnapshot.
                CaptureSnapshot();
            }
            catch (Exception ex)
            {
                LogManager.Core.Error(ex, "Error in plugin monitor callback");
            }
        }

        private PluginStats CollectPluginStats(DiscoveredPlugin plugin)
        {
            // Every call returns new stats with SampleCount 1 and the current time;
            // CaptureSnapshot's merge replaces these with the history carried over from the stored
            // entry.
            var stats = new PluginStats
            {
                FileName = plugin.FileName,
                FilePath = plugin.FilePath,
                PluginName = plugin.PluginName ?? plugin.AssemblyName ?? plugin.FileName,
                PluginType = plugin.PluginType,
                Version = $"{plugin.VersionMajor}.{plugin.VersionMinor}.{plugin.Revision}",
                FileSizeBytes = plugin.FileSizeBytes,
                LastModified = plugin.LastModified,
                FirstSeenTime = DateTime.Now,
                LastSampleTime = DateTime.Now,
                SampleCount = 1
            };

            // Try to get loaded assembly information
            try
            {
                // Check if assembly is loaded in current AppDomain
                var loadedAssembly = AppDomain.CurrentDomain.GetAssemblies()
                    .FirstOrDefault(a => 
                        !a.IsDynamic &&
                        Path.GetFileName(a.Location).Equals(plugin.FileName, StringComparison.OrdinalIgnoreCase));

                // The match is the first non-dynamic assembly whose Location file name equals the
                // plugin file name ignoring case; dynamic assemblies are skipped because their
                // Location throws, and an assembly with an empty Location cannot match.
                if (loadedAssembly != null)
                {
                    stats.IsLoaded = true;
                    stats.AssemblyFullName = loadedAssembly.FullName;

                    // Count types
                    try
                    {
                        // GetTypes throws ReflectionTypeLoadException when any type fails to load.
                        var types = loadedAssembly.GetTypes();
                        stats.LoadedTypeCount = types.Length;
                    }
                    catch (ReflectionTypeLoadException ex)
                    {
                        // The exception's Types array holds null where loading failed, so only the
                        // types that did load are counted.
                        stats.LoadedTypeCount = ex.Types.Count(t => t != null);
                    }

                    // Estimate memory footprint based on file size and type count
                    // This is an approximation - actual memory usage depends on object allocation
                    stats.EstimatedMemoryBytes = EstimateMemoryFootprint(loadedAssembly, plugin.FileSizeBytes, stats.LoadedTypeCount);

                    // Count methods and fields for complexity indication
                    try
                    {
                        // A GetTypes failure here leaves MethodCount at 0 even if the partial
                        // count above worked.
                        var types = loadedAssembly.GetTypes();
                        stats.MethodCount = types
                            .SelectMany(t => 
                            {
                                // Without DeclaredOnly, inherited public and protected instance
                                // methods are counted too, so the count is larger than what the
                                // plugin itself declares.
                                try { return t.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static); }
                                catch { return Enumerable.Empty<MethodInfo>(); }
                            })
                            .Count();
                    }
                    catch { stats.MethodCount = 0; }

                    try
                    {
                        var types = loadedAssembly.GetTypes();
                        stats.FieldCount = types
                            .SelectMany(t => 
                            {
                                try { return t.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static); }
                                catch { return Enumerable.Empty<FieldInfo>(); }
                            })
                            .Count();
                    }
                    catch { stats.FieldCount = 0; }

                    // Count referenced assemblies
                    var referencedAssemblies = loadedAssembly.GetReferencedAssemblies();
                    // Counts direct references from the assembly manifest; more than 20 raises the
                    // HighDependencies warning.
                    stats.ReferencedAssemblyCount = referencedAssemblies.Length;
                }
                else
                {
                    // Assembly not loaded yet (might be loaded on demand)
                    stats.IsLoaded = false;
                    // Unloaded plugins get no reflection data, so type, method and field counts
                    // stay at their defaults.
                    stats.EstimatedMemoryBytes = plugin.FileSizeBytes; // Minimum baseline
                }
            }
            catch (Exception ex)
            {
                // Safe exception handling - log but continue
                LogManager.Core.Trace($"Error collecting stats for {plugin.FileName}: {ex.Message}");
                // An error here leaves whatever fields were already set; the stats are still
                // returned and still take part in the snapshot.
                stats.CollectionError = ex.Message;
            }

            return stats;
        }

        private long EstimateMemoryFootprint(Assembly assembly, long fileSizeBytes, int typeCount)
        {
            // This is a rough estimation based on:
            // 1. File size (roughly 1:1 for code)
            // 2. Type count (each type requires metadata structures)
            // 3. Half the file size again as initialization overhead

            long estimated = fileSizeBytes;
            
            // Add overhead for type metadata (approx 1KB per type)
            estimated += typeCount * 1024;

            // Add estimated heap overhead for assembly initialization
            // Most plugins have some static initialization overhead
            estimated += (long)(fileSizeBytes * 0.5);

            // For example, a 204,800-byte file with 50 types gives 204,800 + 51,200 + 102,400 =
            // 358,400 bytes.
            return estimated;
        }

        private int GetCurrentThreadCount()
        {
            try
            {
                // A new Process object is fetched each time so the count is current, then
                // disposed.
                using (var process = Process.GetCurrentProcess())
                {
                    return process.Threads.Count;
                }
            }
            catch
            {
                // A failure reports 0, which makes the snapshot's ThreadCountSinceBaseline
                // negative or zero.
                return 0;
            }
        }

        private void DetectExcessiveUsage(PluginMonitorSnapshot snapshot)
        {
            foreach (var plugin in snapshot.PluginStats)
            {
                // Clear previous warnings for this plugin
                plugin.WarningFlags.Clear();

                // Check for high memory
                var memoryUsageMB = plugin.EstimatedMemoryBytes / MEMORY_LEAK_THRESHOLD_BYTES_PER_SAMPLE;
                // The constant is 1 MB, so integer division gives whole megabytes rounded down;
                // 104,857,600 bytes gives 100 and is flagged as "HighMemory:100MB".
                if (memoryUsageMB >= HIGH_MEMORY_THRESHOLD_MB)
                {
                    plugin.WarningFlags.Add($"HighMemory:{memoryUsageMB}MB");
                }

                // Check for high type count (could indicate excessive features or dependency bloat)
                if (plugin.LoadedTypeCount >= HIGH_TYPE_COUNT_THRESHOLD)
                {
                    plugin.WarningFlags.Add($"HighTypeCount:{plugin.LoadedTypeCount}");
                }

                // Check for memory growth (potential leak)
                if (plugin.SampleCount > 5 && plugin.TotalMemoryGrowth > 0)
                {
                    // If memory is consistently growing, flag it
                    var avgGrowthPerSample = plugin.TotalMemoryGrowth / plugin.SampleCount;
                    // Needs at least six samples; for example 12 MB of total growth over 8 samples
                    // averages 1.5 MB, which is above 1 MB and is flagged.
                    if (avgGrowthPerSample > MEMORY_LEAK_THRESHOLD_BYTES_PER_SAMPLE)
                    {
                        plugin.WarningFlags.Add($"MemoryGrowth:{FormatBytes(plugin.TotalMemoryGrowth)}/session");
                    }
                }

                // Check for suspiciously many dependencies
                if (plugin.ReferencedAssemblyCount > 20)
                {
                    plugin.WarningFlags.Add($"HighDependencies:{plugin.ReferencedAssemblyCount}");
                }
            }

            // Count plugins with warnings
            snapshot.PluginsWithWarnings = snapshot.PluginStats.Count(s => s.HasWarnings);

            // Check process-level thread growth
            if (snapshot.ThreadCountSinceBaseline > HIGH_THREAD_COUNT_THRESHOLD)
            {
                // The flag is only ever set here and each snapshot starts fresh, so a later
                // snapshot under the threshold shows no warning.
                snapshot.HasThreadGrowthWarning = true;
            }
        }

        private static string FormatBytes(long bytes)
        {
            // Sizes are printed without a sign, so a shrink of 2048 bytes shows as "2.0KB".
            if (bytes < 0) bytes = Math.Abs(bytes);
            
            // Each unit starts at its full size; for example 1,572,864 bytes is "1.5MB" and 1023
            // bytes stays "1023B".
            if (bytes >= 1024 * 1024 * 1024)
                return $"{bytes / (1024.0 * 1024 * 1024):F1}GB";
            if (bytes >= 1024 * 1024)
                return $"{bytes / (1024.0 * 1024):F1}MB";
            if (bytes >= 1024)
                return $"{bytes / 1024.0:F1}KB";
            return $"{bytes}B";
        }

        #endregion

        #region IDisposable

        /// <summary>
        /// Releases all resources used by this PluginMonitor.
        /// </summary>
        public void Dispose()
        {
            // Repeated Dispose calls do nothing.
            if (_disposed)
                return;

            // The timer is stopped before the flag is set, so no new ticks start, though a tick
            // already running may finish.
            StopMonitoring();

            _disposed = true;
            LogManager.Core.Info("PluginMonitor disposed");
        }

        #endregion
    }
}
