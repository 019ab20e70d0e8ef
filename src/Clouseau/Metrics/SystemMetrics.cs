using System;
using System.Diagnostics;
using System.Management;
using NLog;

namespace MusicBeePlugin.Clouseau.Metrics
{
    /// <summary>
    /// Collects system-level performance metrics (CPU, RAM, Disk).
    /// Uses Windows Performance Counters with graceful fallback.
    /// </summary>
    public class SystemMetrics : IDisposable
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        // Performance counters
        private PerformanceCounter _cpuCounter;
        private PerformanceCounter _availableMemoryCounter;
        private PerformanceCounter _committedBytesCounter;
        private PerformanceCounter[] _perCoreCpuCounters;

        // System info (from WMI)
        private long _totalPhysicalMemoryMB;
        private int _cpuCoreCount;

        private bool _initialized;
        private bool _disposed;
        private bool _cpuCounterFailed;
        private bool _memoryCounterFailed;
        private bool _perCoreCountersFailed;

        /// <summary>
        /// Total physical memory in MB (from WMI).
        /// </summary>
        public long TotalPhysicalMemoryMB => _totalPhysicalMemoryMB;

        /// <summary>
        /// Number of logical CPU cores (from WMI).
        /// </summary>
        public int CpuCoreCount => _cpuCoreCount;

        /// <summary>
        /// Initializes performance counters and system info.
        /// Safe to call multiple times.
        /// </summary>
        public void Initialize()
        {
            if (_initialized)
                return;

            try
            {
                Logger.Debug("Initializing SystemMetrics collector...");

                // Get system info from WMI
                GetSystemInfoFromWMI();

                // Initialize performance counters
                InitializePerformanceCounters();

                // Set only after both steps complete. Each step catches its own exceptions,
                // though, so this is normally reached even when some counters failed.
                _initialized = true;
                Logger.Info("SystemMetrics initialized. CPU cores: {0}, Total RAM: {1}MB", 
                    _cpuCoreCount, _totalPhysicalMemoryMB);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to initialize SystemMetrics");
                // Set defaults so we can still collect what we can
                _cpuCoreCount = Environment.ProcessorCount;
                // A total of 0 marks the total as unknown, and Collect then switches to the
                // committed-bytes percentage. _initialized is still set so that a failure does not
                // retry the WMI work on every Collect.
                _totalPhysicalMemoryMB = 0;
                _initialized = true;
            }
        }

        /// <summary>
        /// Gets system information from WMI.
        /// </summary>
        private void GetSystemInfoFromWMI()
        {
            try
            {
                // Get total physical memory
                using (var searcher = new ManagementObjectSearcher("SELECT TotalPhysicalMemory FROM Win32_ComputerSystem"))
                {
                    foreach (ManagementObject obj in searcher.Get())
                    {
                        long totalBytes = Convert.ToInt64(obj["TotalPhysicalMemory"]);
                        // TotalPhysicalMemory is in bytes, and integer division truncates to whole
                        // MB. For example, 17179869184 bytes becomes 16384 MB. Only the first
                        // returned row is used.
                        _totalPhysicalMemoryMB = totalBytes / (1024 * 1024);
                        Logger.Trace("WMI: TotalPhysicalMemory = {0} bytes ({1} MB)", totalBytes, _totalPhysicalMemoryMB);
                        break;
                    }
                }

                // Get CPU core count
                _cpuCoreCount = Environment.ProcessorCount;
                Logger.Trace("CPU cores (Environment.ProcessorCount): {0}", _cpuCoreCount);

                // Use the WMI value when available (includes hyperthreading)
                using (var searcher = new ManagementObjectSearcher("SELECT NumberOfLogicalProcessors FROM Win32_Processor"))
                {
                    // Each Win32_Processor row is one processor package, so the rows are summed. The
                    // Environment value above is kept whenever WMI gives 0.
                    int wmiCores = 0;
                    foreach (ManagementObject obj in searcher.Get())
                    {
                        wmiCores += Convert.ToInt32(obj["NumberOfLogicalProcessors"]);
                    }
                    if (wmiCores > 0)
                    {
                        _cpuCoreCount = wmiCores;
                        Logger.Trace("WMI: NumberOfLogicalProcessors = {0}", wmiCores);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "WMI query failed, using fallback values");
                _cpuCoreCount = Environment.ProcessorCount;
                _totalPhysicalMemoryMB = 0;
            }
        }

        /// <summary>
        /// Initializes Windows Performance Counters.
        /// </summary>
        private void InitializePerformanceCounters()
        {
            // CPU total counter
            try
            {
                _cpuCounter = new PerformanceCounter("Processor", "% Processor Time", "_Total", true);
                // First call is always 0, so we discard it
                _cpuCounter.NextValue();
                Logger.Trace("CPU performance counter initialized");
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Failed to create CPU performance counter");
                _cpuCounterFailed = true;
            }

            // Available memory counter
            try
            {
                _availableMemoryCounter = new PerformanceCounter("Memory", "Available MBytes", true);
                _availableMemoryCounter.NextValue(); // Discard first reading
                Logger.Trace("Available memory counter initialized");
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Failed to create available memory counter");
                _memoryCounterFailed = true;
            }

            // Committed bytes counter (as percentage of total memory)
            try
            {
                _committedBytesCounter = new PerformanceCounter("Memory", "% Committed Bytes In Use", true);
                _committedBytesCounter.NextValue(); // Discard first reading
                Logger.Trace("Committed bytes counter initialized");
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Failed to create committed bytes counter");
                // This is optional, don't set failed flag
            }

            // Per-core CPU counters
            try
            {
                // Relies on the processor instance names being "0" through the core count minus
                // one. If any one counter fails, the whole array is disposed and dropped rather than
                // kept partially filled, so the per-core readings are either complete or absent.
                _perCoreCpuCounters = new PerformanceCounter[_cpuCoreCount];
                for (int i = 0; i < _cpuCoreCount; i++)
                {
                    _perCoreCpuCounters[i] = new PerformanceCounter("Processor", "% Processor Time", i.ToString(), true);
                    _perCoreCpuCounters[i].NextValue(); // Discard first reading
                }
                Logger.Trace("Per-core CPU counters initialized ({0} cores)", _cpuCoreCount);
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Failed to create per-core CPU counters");
                _perCoreCountersFailed = true;
                foreach (var counter in _perCoreCpuCounters ?? Array.Empty<PerformanceCounter>())
                    counter?.Dispose();
                _perCoreCpuCounters = null;
            }
        }

        /// <summary>
        /// Collects current system metrics and populates a MetricsSnapshot.
        /// </summary>
        public void Collect(MetricsSnapshot snapshot)
        {
            // Collect initializes lazily, so callers do not have to call Initialize first.
            if (!_initialized)
            {
                Initialize();
            }

            // An exception here leaves the snapshot partly filled: fields already set keep their
            // new values, and the rest keep whatever the caller supplied.
            try
            {
                // Overall CPU
                snapshot.CpuPercent = GetCpuPercent();
                snapshot.CpuCoreCount = _cpuCoreCount;
                snapshot.PerCoreCpuPercent = GetPerCoreCpuPercent();

                // Memory
                snapshot.AvailableMemoryMB = GetAvailableMemoryMB();
                snapshot.TotalMemoryMB = _totalPhysicalMemoryMB;
                
                // Calculate memory percentage
                if (_totalPhysicalMemoryMB > 0)
                {
                    // Available memory comes from the counter or from WMI, while the total comes
                    // from WMI. If the two disagree, or the read returned 0, used memory can come
                    // out as the whole total. For example, with a total of 16384 MB and 4096 MB
                    // available, usedMemory is 12288 and MemoryPercent is 75.
                    long usedMemory = _totalPhysicalMemoryMB - snapshot.AvailableMemoryMB;
                    snapshot.MemoryPercent = (float)(usedMemory * 100.0 / _totalPhysicalMemoryMB);
                }
                else
                {
                    // Fallback to committed bytes counter
                    snapshot.MemoryPercent = GetCommittedBytesPercent();
                }

                // Low memory warning (< 500 MB or < 10% of total)
                snapshot.LowMemoryWarning = snapshot.AvailableMemoryMB < 500 || 
                    (_totalPhysicalMemoryMB > 0 && snapshot.AvailableMemoryMB < _totalPhysicalMemoryMB * 0.1);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error collecting system metrics");
            }
        }

        /// <summary>
        /// Gets overall CPU usage percentage.
        /// </summary>
        private float GetCpuPercent()
        {
            if (_cpuCounterFailed || _cpuCounter == null)
                return 0;

            try
            {
                // Returns the load averaged since the previous NextValue call, so the sampling
                // interval is whatever gap the caller leaves between Collect calls.
                return _cpuCounter.NextValue();
            }
            catch (Exception ex)
            {
                Logger.Trace(ex, "Error reading CPU counter");
                return 0;
            }
        }

        /// <summary>
        /// Gets per-core CPU usage percentages.
        /// </summary>
        private float[] GetPerCoreCpuPercent()
        {
            // An empty array, never null, signals that per-core data is unavailable. Consumers
            // should check the length rather than test for null.
            if (_perCoreCountersFailed || _perCoreCpuCounters == null)
                return Array.Empty<float>();

            try
            {
                float[] values = new float[_perCoreCpuCounters.Length];
                for (int i = 0; i < _perCoreCpuCounters.Length; i++)
                {
                    values[i] = _perCoreCpuCounters[i].NextValue();
                }
                return values;
            }
            catch (Exception ex)
            {
                Logger.Trace(ex, "Error reading per-core CPU counters");
                return Array.Empty<float>();
            }
        }

        /// <summary>
        /// Gets available physical memory in MB.
        /// </summary>
        private long GetAvailableMemoryMB()
        {
            if (_memoryCounterFailed || _availableMemoryCounter == null)
            {
                // Fallback to WMI
                return GetAvailableMemoryFromWMI();
            }

            try
            {
                float value = _availableMemoryCounter.NextValue();
                // Truncates toward zero, so fractions of a megabyte are dropped.
                return (long)value;
            }
            catch (Exception ex)
            {
                Logger.Trace(ex, "Error reading available memory counter");
                // A failed read retries through WMI on every call, because _memoryCounterFailed is
                // set only during initialization.
                return GetAvailableMemoryFromWMI();
            }
        }

        /// <summary>
        /// Gets available physical memory from WMI as fallback.
        /// </summary>
        private long GetAvailableMemoryFromWMI()
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT FreePhysicalMemory FROM Win32_OperatingSystem"))
                {
                    foreach (ManagementObject obj in searcher.Get())
                    {
                        long freeKB = Convert.ToInt64(obj["FreePhysicalMemory"]);
                        // FreePhysicalMemory is reported in kilobytes, so dividing by 1024 gives
                        // MB. For example, 2097152 KB becomes 2048 MB.
                        return freeKB / 1024;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Trace(ex, "WMI fallback for available memory failed");
            }
            return 0;
        }

        /// <summary>
        /// Gets committed bytes in use as percentage.
        /// </summary>
        private float GetCommittedBytesPercent()
        {
            if (_committedBytesCounter == null)
                return 0;

            try
            {
                return _committedBytesCounter.NextValue();
            }
            catch (Exception ex)
            {
                Logger.Trace(ex, "Error reading committed bytes counter");
                return 0;
            }
        }

        /// <summary>
        /// Gets disk space information for a specific drive.
        /// </summary>
        /// <param name="driveLetter">Drive letter without colon (e.g., "C")</param>
        /// <returns>Tuple of (FreeSpaceMB, TotalSpaceMB)</returns>
        public (long FreeSpaceMB, long TotalSpaceMB) GetDiskSpace(string driveLetter)
        {
            try
            {
                // The drive letter goes into a WQL string literal, so backslashes are doubled
                // first and then quotes are escaped. Reversing the order would double the
                // backslash that was just added in front of each quote. A null letter becomes an
                // empty string, which gives DeviceID ':' and, when nothing matches, the (0, 0)
                // result.
                string safeDrive = (driveLetter ?? string.Empty).Replace("\\", "\\\\").Replace("'", "\\'");
                string query = $"SELECT FreeSpace, Size FROM Win32_LogicalDisk WHERE DeviceID = '{safeDrive}:'";
                
                using (var searcher = new ManagementObjectSearcher(query))
                {
                    foreach (ManagementObject obj in searcher.Get())
                    {
                        long freeSpace = Convert.ToInt64(obj["FreeSpace"]) / (1024 * 1024);
                        long totalSpace = Convert.ToInt64(obj["Size"]) / (1024 * 1024);
                        return (freeSpace, totalSpace);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Trace(ex, "Error getting disk space for drive {0}", driveLetter);
            }
            
            // A drive that is not found and a query that throws both end up here, so (0, 0) cannot
            // tell them apart.
            return (0, 0);
        }

        /// <summary>
        /// Disposes performance counters.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
                return;

            // Set before disposing so that repeated calls return at once, even when the disposal
            // below throws partway through.
            _disposed = true;

            try
            {
                _cpuCounter?.Dispose();
                _availableMemoryCounter?.Dispose();
                _committedBytesCounter?.Dispose();

                if (_perCoreCpuCounters != null)
                {
                    foreach (var counter in _perCoreCpuCounters)
                    {
                        // Entries can be null only if initialization was interrupted. The null
                        // check keeps disposal from throwing in that case.
                        counter?.Dispose();
                    }
                }

                Logger.Debug("SystemMetrics disposed");
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Error disposing SystemMetrics");
            }
        }
    }
}
