using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Runtime;
using System.Threading;

namespace MusicBeePlugin.Clouseau.Introspection
{
    /// <summary>
    /// Statistics about a discovered MusicBee plugin/addon.
    /// 
    /// DESIGN INTENT: Captures metadata about each plugin for troubleshooting and performance analysis.
    ///                This data answers questions like:
    ///                - "Which plugins are using the most memory?"
    ///                - "Did a specific plugin add memory before my crash?"
    ///                - "How many plugins are loaded at once?"
    /// 
    /// EDGE CASES: Some invalid DLLs may include error messages in CollectionError.
    /// </summary>
    public class PluginStats
    {
        // Discovery information
        public string FileName { get; set; }                    // Plugin filename (e.g., "mb_SomePlugin.dll")
        public string FilePath { get; set; }                    // Full path to plugin file
        public string PluginName { get; set; }                  // Declared name from .NET assembly (if accessible)
        public string PluginType { get; set; }                  // Plugin's public type name found in assembly
        public string Version { get; set; }                     // Assembly version (if available)
        public long FileSizeBytes { get; set; }                 // Size of plugin DLL on disk
        public DateTime LastModified { get; set; }              // Last modification time of DLL

        // Assembly information
        public bool IsLoaded { get; set; }                      // Is this assembly currently loaded in process?
        public string AssemblyFullName { get; set; }            // Fully qualified assembly name
        public long EstimatedMemoryBytes { get; set; }          // Rough estimate of plugin's memory footprint
        /// <summary>
        /// MemoryDelta is computed from this field. If it is left at 0, for example on the first
        /// sample, the delta equals the whole EstimatedMemoryBytes value.
        /// </summary>
        public long PreviousMemoryBytes { get; set; }           // Memory from previous snapshot (for diff)
        
        // Type and method statistics
        public int LoadedTypeCount { get; set; }                // Number of types defined in this plugin
        /// <summary>
        /// TypeCountDelta is computed from this field. If it is left at 0, the delta equals
        /// LoadedTypeCount.
        /// </summary>
        public int PreviousTypeCount { get; set; }              // Types from previous snapshot
        public int MethodCount { get; set; }                    // Approximate method count (public + private)
        public int FieldCount { get; set; }                     // Number of fields in assembly
        public int ReferencedAssemblyCount { get; set; }        // How many other assemblies does this reference?

        // Performance/behavioral indicators
        public DateTime FirstSeenTime { get; set; }             // When was this plugin first captured?
        public DateTime LastSampleTime { get; set; }            // When was this plugin last sampled?
        public int SampleCount { get; set; }                    // How many snapshots included this plugin?
        public long TotalMemoryGrowth { get; set; }             // Cumulative memory delta over all samples
        
        // Error tracking
        public string CollectionError { get; set; }             // Any error during plugin metadata collection

        /// <summary>
        /// Indicators of potential issues (thread growth, memory leaks, etc.)
        /// </summary>
        public List<string> WarningFlags { get; set; } = new List<string>();

        /// <summary>
        /// Determines if this plugin has warning flags
        /// </summary>
        public bool HasWarnings => WarningFlags != null && WarningFlags.Count > 0;

        /// <summary>
        /// Memory delta since last snapshot (bytes)
        /// </summary>
        public long MemoryDelta => EstimatedMemoryBytes - PreviousMemoryBytes;

        /// <summary>
        /// Difference in type count since last snapshot
        /// </summary>
        public int TypeCountDelta => LoadedTypeCount - PreviousTypeCount;

        public override string ToString()
        {
            // Integer division by 1048576 (1024 * 1024) truncates toward zero, so a plugin under 1
            // MB shows "0MB". For example, 3,500,000 bytes prints as 3MB.
            return $"{PluginName ?? FileName}: {EstimatedMemoryBytes / 1048576}MB, {LoadedTypeCount} types" +
                   (HasWarnings ? $" [!{WarningFlags.Count} warnings]" : "");
        }
    }

    /// <summary>
    /// Snapshot of all plugins at a specific point in time.
    /// 
    /// DESIGN INTENT: Captures the complete state of all discovered plugins at one moment.
    ///                This allows:
    ///                - Comparing plugin memory usage over time
    ///                - Detecting new or unloaded plugins
    ///                - Identifying runaway plugins or memory leaks
    ///                - Correlating crashes with specific plugin state
    /// </summary>
    public class PluginMonitorSnapshot
    {
        public DateTime Timestamp { get; set; }                 // When was this snapshot captured?
        public int SnapshotId { get; set; }                     // Sequential ID for this snapshot
        public long CaptureTimeMs { get; set; }                 // How long did it take to collect this snapshot?
        
        /// <summary>
        /// This is counted separately from the PluginStats list, which holds only successful scans.
        /// TotalPluginsFound minus ValidPluginsFound gives the number of DLLs that could not be
        /// introspected.
        /// </summary>
        public int TotalPluginsFound { get; set; }              // How many plugin DLLs were discovered on disk?
        public int ValidPluginsFound { get; set; }              // How many were successfully loaded/introspected?
        
        public int TotalProcessThreads { get; set; }            // Current total thread count in process
        /// <summary>
        /// ToLogLine always prints this with a literal "+" in front, so a negative value would
        /// appear as "+-3".
        /// </summary>
        public int ThreadCountSinceBaseline { get; set; }       // How many threads created since plugin monitoring started?
        
        /// <summary>
        /// Detailed statistics for each discovered plugin (successful scans)
        /// </summary>
        public List<PluginStats> PluginStats { get; set; } = new List<PluginStats>();

        /// <summary>
        /// Number of plugins with warning flags in this snapshot
        /// </summary>
        public int PluginsWithWarnings { get; set; }

        /// <summary>
        /// Thread growth warning flag
        /// </summary>
        public bool HasThreadGrowthWarning { get; set; }

        /// <summary>
        /// Snapshot-level metadata
        /// </summary>
        public string CaptureError { get; set; }                // Any error during snapshot collection?

        public override string ToString()
        {
            // The "HH:mm:ss" format drops the date, so snapshots from different days can print the
            // same time.
            return $"Snapshot #{SnapshotId} at {Timestamp:HH:mm:ss}: " +
                   $"{ValidPluginsFound} plugins, {TotalProcessThreads} threads, " +
                   $"{PluginsWithWarnings} warnings";
        }

        /// <summary>
        /// Formatted single-line summary for logging
        /// </summary>
        public string ToLogLine()
        {
            // This is a pipe-delimited key=value line. Keep the field order and the "PLUGINS"
            // prefix stable if log lines are parsed.
            return $"PLUGINS|Count={ValidPluginsFound}|" +
                   $"Threads={TotalProcessThreads}(+{ThreadCountSinceBaseline})|" +
                   $"Warnings={PluginsWithWarnings}|CaptureMs={CaptureTimeMs}";
        }
    }

    /// <summary>
    /// Plugin comparison between two snapshots for memory/thread analysis.
    /// 
    /// DESIGN INTENT: Quantifies changes in plugin state to detect:
    ///                - Memory leaks (sustained increase there)
    ///                - Thread leaks (threads not being cleaned up)
    ///                - New plugins loaded during operation
    ///                - Plugins that disappeared (possible crash/unload)
    /// </summary>
    public class PluginSnapshotComparison
    {
        public DateTime BaselineTime { get; set; }
        public DateTime CurrentTime { get; set; }
        public long TimeDeltaMs { get; set; }

        /// <summary>
        /// This is the change in ValidPluginsFound. It can be zero even when NewPlugins and
        /// RemovedPlugins are both non-empty, because equal numbers of additions and removals
        /// cancel out.
        /// </summary>
        public int PluginCountDelta { get; set; }               // Change in number of valid plugins
        public int TotalThreadsDelta { get; set; }              // Change in total process threads
        public long TotalMemoryDeltaBytes { get; set; }         // Estimated change in plugin memory footprint
        
        /// <summary>
        /// Plugins found in current but not in baseline (newly loaded)
        /// </summary>
        public List<string> NewPlugins { get; set; } = new List<string>();

        /// <summary>
        /// Plugins found in baseline but not in current (unloaded)
        /// </summary>
        public List<string> RemovedPlugins { get; set; } = new List<string>();

        /// <summary>
        /// Plugins with significant changes in metrics
        /// </summary>
        public List<PluginStatsDelta> PluginDeltas { get; set; } = new List<PluginStatsDelta>();

        /// <summary>
        /// Warning count delta
        /// </summary>
        public int WarningCountDelta { get; set; }

        /// <summary>
        /// Has any significant change (plugin count, thread count, new/removed plugins, or per-plugin changes)?
        /// </summary>
        public bool HasChanges => PluginCountDelta != 0 || TotalThreadsDelta != 0 ||
                                   NewPlugins.Count > 0 || RemovedPlugins.Count > 0 ||
                                   PluginDeltas.Any(d => d.HasChanges);

        public override string ToString()
        {
            // TimeDeltaMs is stored separately from BaselineTime and CurrentTime and is not
            // recomputed from them here.
            var timeSpan = TimeSpan.FromMilliseconds(TimeDeltaMs);
            // The custom format "+#;-#;0" puts an explicit sign on non-zero values and prints a
            // bare 0 for zero. The memory figure is integer-divided first, so any net change below
            // 1 MB in either direction prints as 0.
            return $"Comparison over {timeSpan.TotalMinutes:F1} minutes: " +
                   $"Plugins {PluginCountDelta:+#;-#;0}, Threads {TotalThreadsDelta:+#;-#;0}, " +
                   $"Memory {TotalMemoryDeltaBytes / 1048576:+#;-#;0}MB";
        }
    }

    /// <summary>
    /// Delta in plugin metrics between two snapshots.
    /// </summary>
    public class PluginStatsDelta
    {
        public string FileName { get; set; }
        public string PluginName { get; set; }

        /// <summary>
        /// Memory delta for this plugin (bytes)
        /// </summary>
        public long MemoryDeltaBytes { get; set; }

        /// <summary>
        /// Type count delta
        /// </summary>
        public int TypeCountDelta { get; set; }

        /// <summary>
        /// Warnings that appeared between snapshots
        /// </summary>
        public List<string> NewWarnings { get; set; } = new List<string>();

        /// <summary>
        /// Warnings that disappeared between snapshots
        /// </summary>
        public List<string> ResolvedWarnings { get; set; } = new List<string>();

        /// <summary>
        /// Has any significant change in this plugin's behavior?
        /// </summary>
        public bool HasChanges => MemoryDeltaBytes != 0 || TypeCountDelta != 0 ||
                                   NewWarnings.Count > 0 || ResolvedWarnings.Count > 0;

        public override string ToString()
        {
            // Memory is integer-divided by 1024 before formatting, so a change of -1500 bytes
            // prints as "-1KB", and anything from -1023 to +1023 bytes prints as "0KB". HasChanges
            // can still be true while the text shows no memory change.
            return $"{PluginName ?? FileName}: Memory {MemoryDeltaBytes / 1024:+#;-#;0}KB, " +
                   $"Types {TypeCountDelta:+#;-#;0}";
        }
    }

    /// <summary>
    /// Self-registration info: what panels, menus, events and threads this plugin registered.
    /// </summary>
    public class PluginRegistrations
    {
        /// <summary>
        /// These getter-only lists can be filled but not replaced. PanelCount, MenuCount and
        /// EventCount are kept separately and are not derived from them.
        /// </summary>
        public List<string> PanelIds { get; } = new List<string>();
        public List<string> MenuPaths { get; } = new List<string>();
        public List<string> EventNames { get; } = new List<string>();

        /// <summary>
        /// Thread IDs that belong to this plugin.
        /// </summary>
        public ConcurrentDictionary<int, bool> ThreadIds { get; } = new ConcurrentDictionary<int, bool>();

        /// <summary>
        /// Human-readable thread names alongside thread IDs for easier debugging.
        /// </summary>
        public ConcurrentDictionary<int, string> ThreadNames { get; } = new ConcurrentDictionary<int, string>();

        public int PanelCount { get; set; }
        public int MenuCount { get; set; }
        public int EventCount { get; set; }
        /// <summary>
        /// This is derived from the dictionary each time it is read, not stored. The dictionary's
        /// bool values are ignored here, so an entry counts as a thread regardless of its value.
        /// </summary>
        public int ActiveThreadCount => ThreadIds.Count;

        /// <summary>
        /// This uses the stored Panel/Menu/Event counters rather than the lists above, so the two
        /// can disagree if only one side is updated. Threads are the exception: they are counted
        /// directly from the ThreadIds dictionary.
        /// </summary>
        public bool HasAnyRegistrations =>
            PanelCount > 0 || MenuCount > 0 || EventCount > 0 || ThreadIds.Count > 0;

        public override string ToString()
        {
            return $"Panels={PanelCount}, Menus={MenuCount}, Events={EventCount}, Threads={ThreadIds.Count}";
        }
    }
}
