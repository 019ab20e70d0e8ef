/*
 * Captures a diagnostic snapshot of the running MusicBee process and writes it to disk as indented
 * JSON. StateDumper.DumpState fills one StateDump by calling its capture helpers in a fixed order:
 * environment, player state through the MusicBee API, loaded assemblies, threads, plugin
 * discovery, memory, then process figures. It then serializes the result to a timestamped file in
 * the data folder, which the constructor creates if needed. The remaining classes are property
 * bags that give the JSON its shape. Most helpers log their own failures and return partly filled
 * objects, so a file is still written when some sections could not be read. GetExistingDumps lists
 * the files DumpState wrote.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using NLog;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using static MusicBeePlugin.Plugin;

namespace MusicBeePlugin.Clouseau.Introspection
{
    #region State Dump Bundle

    /// <summary>
    /// State captured in a dump.
    /// </summary>
    public class StateDump
    {
        /// <summary>Timestamp of the dump.</summary>
        public DateTime Timestamp { get; set; }

        /// <summary>Unique dump ID.</summary>
        public string DumpId { get; set; }

        /// <summary>Duration to create dump in milliseconds.</summary>
        public long DumpDurationMs { get; set; }

        /// <summary>System environment information.</summary>
        public EnvironmentInfo Environment { get; set; }

        /// <summary>MusicBee application state.</summary>
        public MusicBeeStateInfo MusicBeeState { get; set; }

        /// <summary>Loaded .NET assemblies.</summary>
        public List<AssemblyInfo> LoadedAssemblies { get; set; }

        /// <summary>Thread information.</summary>
        public ThreadStateInfo ThreadInfo { get; set; }

        /// <summary>Plugin discovery results.</summary>
        public List<DiscoveredPlugin> DiscoveredPlugins { get; set; }

        /// <summary>Memory usage information.</summary>
        public MemoryStateInfo MemoryInfo { get; set; }

        /// <summary>Process information.</summary>
        public ProcessStateInfo ProcessInfo { get; set; }

        /// <summary>Any errors encountered during dump.</summary>
        public List<string> Errors { get; set; } = new List<string>();
    }

    /// <summary>
    /// Environment information.
    /// </summary>
    public class EnvironmentInfo
    {
        public string MachineName { get; set; }
        public string OSVersion { get; set; }
        public bool Is64BitOS { get; set; }
        public bool Is64BitProcess { get; set; }
        public int ProcessorCount { get; set; }
        /// <summary>
        /// CaptureEnvironmentInfo fills this from Environment.Version, while FrameworkDescription
        /// comes from RuntimeInformation, so the two are separate readings of the runtime.
        /// </summary>
        public string CLRVersion { get; set; }
        public string FrameworkDescription { get; set; }
        public string WorkingDirectory { get; set; }
        public string SystemDirectory { get; set; }
        public string UserName { get; set; }
        public string UserDomainName { get; set; }
        public string CommandLine { get; set; }
    }

    /// <summary>
    /// MusicBee player and now-playing state read through the API.
    /// </summary>
    public class MusicBeeStateInfo
    {
        public short ApiRevision { get; set; }
        public string MusicBeeVersion { get; set; }
        /// <summary>
        /// PlayState, RepeatMode and ReplayGainMode hold the ToString of API enum values, so the
        /// JSON shows names rather than numbers.
        /// </summary>
        public string PlayState { get; set; }
        public float Volume { get; set; }
        public bool IsMuted { get; set; }
        public int Position { get; set; }
        public bool IsShuffle { get; set; }
        public string RepeatMode { get; set; }
        public bool IsAutoDjEnabled { get; set; }
        public bool IsStopAfterCurrent { get; set; }
        public bool IsEqualiserEnabled { get; set; }
        public bool IsDspEnabled { get; set; }
        public bool IsScrobbleEnabled { get; set; }
        public string ReplayGainMode { get; set; }
        /// <summary>
        /// Left null when the now-playing file URL is null or empty, and then omitted from the JSON
        /// because nulls are ignored on save.
        /// </summary>
        public TrackInfo CurrentTrack { get; set; }
        public int NowPlayingIndex { get; set; }
        public bool HasPriorTracks { get; set; }
        public bool HasFollowingTracks { get; set; }
        /// <summary>
        /// Both stay null when Player_GetOutputDevices returns false.
        /// </summary>
        public List<string> OutputDevices { get; set; }
        public string ActiveOutputDevice { get; set; }
        public string PersistentStoragePath { get; set; }
        public string CurrentSkin { get; set; }
        /// <summary>
        /// Holds the message of the first exception thrown while reading the API; every field after
        /// the failing call keeps its default value.
        /// </summary>
        public string CaptureError { get; set; }
    }

    /// <summary>
    /// The now-playing track's tags and properties.
    /// </summary>
    public class TrackInfo
    {
        public string FileUrl { get; set; }
        public int Duration { get; set; }
        public string Title { get; set; }
        public string Artist { get; set; }
        public string Album { get; set; }
        public string AlbumArtist { get; set; }
        public string Genre { get; set; }
        public string Year { get; set; }
        public string TrackNo { get; set; }
        public string Rating { get; set; }
        public string Bitrate { get; set; }
        public string Format { get; set; }
        public string SampleRate { get; set; }
        public string Channels { get; set; }
    }

    /// <summary>
    /// A loaded .NET assembly.
    /// </summary>
    public class AssemblyInfo
    {
        public string Name { get; set; }
        public string Version { get; set; }
        public string FullName { get; set; }
        /// <summary>
        /// Set to "[Dynamic]" for in-memory assemblies instead of reading their location.
        /// </summary>
        public string Location { get; set; }
        public bool IsGAC { get; set; }
        public bool IsDynamic { get; set; }
    }

    /// <summary>
    /// Process threads and thread pool figures.
    /// </summary>
    public class ThreadStateInfo
    {
        /// <summary>
        /// Counts every OS thread, so it can exceed ThreadDetails.Count when a thread's properties
        /// could not be read.
        /// </summary>
        public int TotalThreads { get; set; }
        public List<ThreadDetail> ThreadDetails { get; set; }
        public int CurrentManagedThreadId { get; set; }
        public bool IsThreadPoolThread { get; set; }
        public int ThreadPoolWorkerAvailable { get; set; }
        public int ThreadPoolCompletionAvailable { get; set; }
        public int ThreadPoolWorkerMax { get; set; }
        public int ThreadPoolCompletionMax { get; set; }
    }

    /// <summary>
    /// One operating-system thread of the process.
    /// </summary>
    public class ThreadDetail
    {
        public int Id { get; set; }
        public string State { get; set; }
        public int Priority { get; set; }
        /// <summary>
        /// Both processor times are TimeSpan.TotalMilliseconds values, e.g. 1.5 seconds is stored
        /// as 1500.0.
        /// </summary>
        public double TotalProcessorTime { get; set; }
        public double UserProcessorTime { get; set; }
        public DateTime StartTime { get; set; }
    }

    /// <summary>
    /// Process memory and GC figures.
    /// </summary>
    public class MemoryStateInfo
    {
        /// <summary>
        /// The process figures are byte counts; the GC collection counts are cumulative since the
        /// process started.
        /// </summary>
        public long WorkingSet { get; set; }
        public long PrivateMemory { get; set; }
        public long VirtualMemory { get; set; }
        public long PagedMemory { get; set; }
        public long PagedSystemMemory { get; set; }
        public long NonPagedSystemMemory { get; set; }
        public long PeakWorkingSet { get; set; }
        public long PeakVirtualMemory { get; set; }
        public long PeakPagedMemory { get; set; }
        public long GCTotalMemory { get; set; }
        public int GCGen0Collections { get; set; }
        public int GCGen1Collections { get; set; }
        public int GCGen2Collections { get; set; }
        public int GCMaxGeneration { get; set; }
    }

    /// <summary>
    /// Identity and processor time of the process.
    /// </summary>
    public class ProcessStateInfo
    {
        public int ProcessId { get; set; }
        public string ProcessName { get; set; }
        public DateTime StartTime { get; set; }
        public TimeSpan TotalProcessorTime { get; set; }
        public TimeSpan UserProcessorTime { get; set; }
        public TimeSpan PrivilegedProcessorTime { get; set; }
        public int HandleCount { get; set; }
        public int BasePriority { get; set; }
        public string PriorityClass { get; set; }
        public string MainModulePath { get; set; }
    }

    /// <summary>
    /// A dump file found in the data folder.
    /// </summary>
    public class DumpFileInfo
    {
        public string FilePath { get; set; }
        public string FileName { get; set; }
        /// <summary>
        /// File-system creation time; GetExistingDumps sorts on it, newest first.
        /// </summary>
        public DateTime CreatedTime { get; set; }
        public long FileSizeBytes { get; set; }
    }

    #endregion

    #region State Dump Service

    /// <summary>
    /// Service that captures and persists plugin state snapshots.
    /// </summary>
    public class StateDumper
    {
        /// <summary>
        /// Read only by CaptureMusicBeeState.
        /// </summary>
        private readonly MusicBeeApiInterface _mbApi;
        private readonly string _dataFolder;
        /// <summary>
        /// Built once in the constructor and reused by every dump.
        /// </summary>
        private readonly PluginDiscovery _pluginDiscovery;

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public StateDumper(MusicBeeApiInterface mbApi, string dataFolder, string pluginsPath)
        {
            _mbApi = mbApi;
            // A null data folder is rejected up front. A non-null path is created below if
            // missing, and Directory.CreateDirectory also creates any missing parent folders.
            _dataFolder = dataFolder ?? throw new ArgumentNullException(nameof(dataFolder));
            _pluginDiscovery = new PluginDiscovery(pluginsPath);

            // Ensure data folder exists
            if (!Directory.Exists(_dataFolder))
            {
                Directory.CreateDirectory(_dataFolder);
            }
        }

        /// <summary>
        /// Creates a complete state dump and saves it to the data folder.
        /// </summary>
        /// <returns>Path to the created dump file.</returns>
        public string DumpState()
        {
            // Returns the path of the written file. A failed write is rethrown to the caller,
            // while failures during capture only end up in the dump's Errors list.
            Logger.Info("Starting state dump...");

            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            // DumpId keeps the first 8 of the 32 hex digits of a "N"-formatted Guid, e.g.
            // "3f2a9c1b". Combined with the timestamp, this keeps the names of two dumps taken in
            // the same second apart.
            var dump = new StateDump
            {
                Timestamp = DateTime.Now,
                DumpId = Guid.NewGuid().ToString("N").Substring(0, 8)
            };

            // Of the helpers called here, only CaptureEnvironmentInfo has no try of its own. An
            // exception from it lands in the catch below, and every later section is skipped and
            // left null.
            try
            {
                // Capture environment
                dump.Environment = CaptureEnvironmentInfo();

                // Capture MusicBee state
                dump.MusicBeeState = CaptureMusicBeeState();

                // Capture loaded assemblies
                dump.LoadedAssemblies = CaptureLoadedAssemblies();

                // Capture threads
                dump.ThreadInfo = CaptureThreadInfo();

                // Discover plugins
                dump.DiscoveredPlugins = CaptureDiscoveredPlugins();

                // Capture memory
                dump.MemoryInfo = CaptureMemoryInfo();

                // Capture process info
                dump.ProcessInfo = CaptureProcessInfo();

                stopwatch.Stop();
                // Reached only when every step returns. After a caught exception, DumpDurationMs
                // stays 0.
                dump.DumpDurationMs = stopwatch.ElapsedMilliseconds;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error during state dump");
                // Only the exception message is kept in the dump; the full exception goes to the
                // log.
                dump.Errors.Add($"Dump error: {ex.Message}");
            }

            // Save to file
            var fileName = $"state_dump_{dump.Timestamp:yyyyMMdd_HHmmss}_{dump.DumpId}.json";
            // The name has the form state_dump_<yyyyMMdd>_<HHmmss>_<DumpId>.json in local time,
            // which matches the state_dump_*.json pattern that GetExistingDumps searches for.
            var filePath = Path.Combine(_dataFolder, fileName);

            try
            {
                // StringEnumConverter writes any enum values by name. NullValueHandling.Ignore
                // drops null sections such as CurrentTrack, OutputDevices or CaptureError instead
                // of writing them as null.
                var json = JsonConvert.SerializeObject(dump, Formatting.Indented, new JsonSerializerSettings
                {
                    Converters = { new StringEnumConverter() },
                    NullValueHandling = NullValueHandling.Ignore
                });

                // WriteAllText creates the file, or overwrites one that already has the same name.
                File.WriteAllText(filePath, json);
                // When capture succeeded, the stopwatch is already stopped and this logs the
                // capture time. Otherwise it is still running, and the figure also covers
                // serialization.
                Logger.Info($"State dump saved to: {filePath} ({stopwatch.ElapsedMilliseconds}ms)");
            }
            catch (Exception ex)
            {
                Logger.Error(ex, $"Failed to save state dump to: {filePath}");
                // Rethrown after logging, so callers never get a path for a file that was not
                // written.
                throw;
            }

            return filePath;
        }

        /// <summary>
        /// The property reads here are not guarded; a throw from any of them (for example
        /// UserDomainName) propagates to DumpState's catch.
        /// </summary>
        private EnvironmentInfo CaptureEnvironmentInfo()
        {
            return new EnvironmentInfo
            {
                MachineName = Environment.MachineName,
                OSVersion = Environment.OSVersion.ToString(),
                Is64BitOS = Environment.Is64BitOperatingSystem,
                Is64BitProcess = Environment.Is64BitProcess,
                ProcessorCount = Environment.ProcessorCount,
                CLRVersion = Environment.Version.ToString(),
                WorkingDirectory = Environment.CurrentDirectory,
                SystemDirectory = Environment.SystemDirectory,
                UserName = Environment.UserName,
                UserDomainName = Environment.UserDomainName,
                CommandLine = Environment.CommandLine,
                FrameworkDescription = RuntimeInformation.FrameworkDescription
            };
        }

        /// <summary>
        /// One try covers every API call, so the first call that throws ends the capture. Fields
        /// read before it keep their values, and the message goes to CaptureError.
        /// </summary>
        private MusicBeeStateInfo CaptureMusicBeeState()
        {
            var state = new MusicBeeStateInfo();

            try
            {
                // Version info
                state.ApiRevision = _mbApi.ApiRevision;
                state.MusicBeeVersion = _mbApi.MusicBeeVersion.ToString();

                // Player state
                state.PlayState = _mbApi.Player_GetPlayState().ToString();
                // The player calls run in sequence and each reads the live player, so the values
                // come from slightly different moments rather than one atomic snapshot.
                state.Volume = _mbApi.Player_GetVolume();
                state.IsMuted = _mbApi.Player_GetMute();
                state.Position = _mbApi.Player_GetPosition();
                state.IsShuffle = _mbApi.Player_GetShuffle();
                state.RepeatMode = _mbApi.Player_GetRepeat().ToString();
                state.IsAutoDjEnabled = _mbApi.Player_GetAutoDjEnabled();
                state.IsStopAfterCurrent = _mbApi.Player_GetStopAfterCurrentEnabled();
                state.IsEqualiserEnabled = _mbApi.Player_GetEqualiserEnabled();
                state.IsDspEnabled = _mbApi.Player_GetDspEnabled();
                state.IsScrobbleEnabled = _mbApi.Player_GetScrobbleEnabled();
                state.ReplayGainMode = _mbApi.Player_GetReplayGainMode().ToString();

                // Now playing
                string currentFile = _mbApi.NowPlaying_GetFileUrl();
                // Tags and file properties are read only while a file is loaded; with no
                // now-playing file, CurrentTrack stays null.
                if (!string.IsNullOrEmpty(currentFile))
                {
                    state.CurrentTrack = new TrackInfo
                    {
                        FileUrl = currentFile,
                        Duration = _mbApi.NowPlaying_GetDuration(),
                        Title = _mbApi.NowPlaying_GetFileTag(MetaDataType.TrackTitle),
                        Artist = _mbApi.NowPlaying_GetFileTag(MetaDataType.Artist),
                        Album = _mbApi.NowPlaying_GetFileTag(MetaDataType.Album),
                        AlbumArtist = _mbApi.NowPlaying_GetFileTag(MetaDataType.AlbumArtist),
                        Genre = _mbApi.NowPlaying_GetFileTag(MetaDataType.Genre),
                        Year = _mbApi.NowPlaying_GetFileTag(MetaDataType.Year),
                        TrackNo = _mbApi.NowPlaying_GetFileTag(MetaDataType.TrackNo),
                        Rating = _mbApi.NowPlaying_GetFileTag(MetaDataType.Rating),
                        Bitrate = _mbApi.NowPlaying_GetFileProperty(FilePropertyType.Bitrate),
                        Format = _mbApi.NowPlaying_GetFileProperty(FilePropertyType.Format),
                        SampleRate = _mbApi.NowPlaying_GetFileProperty(FilePropertyType.SampleRate),
                        Channels = _mbApi.NowPlaying_GetFileProperty(FilePropertyType.Channels)
                    };
                }

                // Queue info
                state.NowPlayingIndex = _mbApi.NowPlayingList_GetCurrentIndex();
                // The queue fields are read whether or not a track is playing.
                state.HasPriorTracks = _mbApi.NowPlayingList_IsAnyPriorTracks();
                state.HasFollowingTracks = _mbApi.NowPlayingList_IsAnyFollowingTracks();

                // Output devices
                if (_mbApi.Player_GetOutputDevices(out string[] devices, out string activeDevice))
                {
                    // A null device array becomes an empty list, so a successful call always
                    // yields a non-null list.
                    state.OutputDevices = devices?.ToList() ?? new List<string>();
                    state.ActiveOutputDevice = activeDevice;
                }

                // Storage info
                state.PersistentStoragePath = _mbApi.Setting_GetPersistentStoragePath();

                // Skin
                state.CurrentSkin = _mbApi.Setting_GetSkin();
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error capturing MusicBee state");
                state.CaptureError = ex.Message;
            }

            return state;
        }

        /// <summary>
        /// Never throws. Each assembly is read in its own try, so one that cannot be inspected is
        /// skipped silently, and an outer failure leaves whatever was collected so far.
        /// </summary>
        private List<AssemblyInfo> CaptureLoadedAssemblies()
        {
            var assemblies = new List<AssemblyInfo>();

            try
            {
                var loadedAssemblies = AppDomain.CurrentDomain.GetAssemblies();

                foreach (var assembly in loadedAssemblies)
                {
                    try
                    {
                        var name = assembly.GetName();
                        // Dynamic assemblies get "[Dynamic]" because their Location property
                        // cannot be used. Version is null-checked because GetName may return no
                        // version.
                        assemblies.Add(new AssemblyInfo
                        {
                            Name = name.Name,
                            Version = name.Version?.ToString(),
                            FullName = assembly.FullName,
                            Location = assembly.IsDynamic ? "[Dynamic]" : assembly.Location,
                            IsGAC = assembly.GlobalAssemblyCache,
                            IsDynamic = assembly.IsDynamic
                        });
                    }
                    catch
                    {
                        // Skip assemblies we can't inspect
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error capturing loaded assemblies");
            }

            // Sorted by simple name with the default string comparer, so the JSON list is stable
            // between dumps; assemblies that share a name keep their enumeration order.
            return assemblies.OrderBy(a => a.Name).ToList();
        }

        private ThreadStateInfo CaptureThreadInfo()
        {
            var info = new ThreadStateInfo();

            try
            {
                // The using declaration disposes the Process object when the method returns. Each
                // capture helper gets its own Process object, so thread, memory and process
                // figures are separate readings.
                using var process = System.Diagnostics.Process.GetCurrentProcess();
                info.TotalThreads = process.Threads.Count;
                // If anything above throws, ThreadDetails stays null and the section is written
                // without it.
                info.ThreadDetails = new List<ThreadDetail>();

                // Each thread is read in its own try, because a thread can exit or deny access
                // between enumeration and reading. Such threads are left out of ThreadDetails but
                // still counted in TotalThreads.
                foreach (System.Diagnostics.ProcessThread thread in process.Threads)
                {
                    try
                    {
                        info.ThreadDetails.Add(new ThreadDetail
                        {
                            Id = thread.Id,
                            State = thread.ThreadState.ToString(),
                            Priority = thread.BasePriority,
                            TotalProcessorTime = thread.TotalProcessorTime.TotalMilliseconds,
                            UserProcessorTime = thread.UserProcessorTime.TotalMilliseconds,
                            StartTime = thread.StartTime
                        });
                    }
                    catch
                    {
                        // Some threads may not have access
                    }
                }

                // Managed thread info
                info.CurrentManagedThreadId = System.Threading.Thread.CurrentThread.ManagedThreadId;
                // These describe the thread that called DumpState, not any thread of interest to
                // the user.
                info.IsThreadPoolThread = System.Threading.Thread.CurrentThread.IsThreadPoolThread;

                System.Threading.ThreadPool.GetAvailableThreads(out int workerThreads, out int completionPortThreads);
                System.Threading.ThreadPool.GetMaxThreads(out int maxWorkerThreads, out int maxCompletionPortThreads);

                // Threads in use are max minus available. For example, a max of 100 workers with
                // 97 available means 3 pool workers are busy.
                info.ThreadPoolWorkerAvailable = workerThreads;
                info.ThreadPoolCompletionAvailable = completionPortThreads;
                info.ThreadPoolWorkerMax = maxWorkerThreads;
                info.ThreadPoolCompletionMax = maxCompletionPortThreads;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error capturing thread info");
            }

            return info;
        }

        private List<DiscoveredPlugin> CaptureDiscoveredPlugins()
        {
            try
            {
                // Any exception from discovery becomes an empty list, so DiscoveredPlugins is
                // always written, never null.
                return _pluginDiscovery.DiscoverPlugins();
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error discovering plugins");
                return new List<DiscoveredPlugin>();
            }
        }

        private MemoryStateInfo CaptureMemoryInfo()
        {
            var info = new MemoryStateInfo();

            try
            {
                using var process = System.Diagnostics.Process.GetCurrentProcess();

                // All sizes are the 64-bit byte counts from Process; a failure part way leaves the
                // remaining fields at 0.
                info.WorkingSet = process.WorkingSet64;
                info.PrivateMemory = process.PrivateMemorySize64;
                info.VirtualMemory = process.VirtualMemorySize64;
                info.PagedMemory = process.PagedMemorySize64;
                info.PagedSystemMemory = process.PagedSystemMemorySize64;
                info.NonPagedSystemMemory = process.NonpagedSystemMemorySize64;
                info.PeakWorkingSet = process.PeakWorkingSet64;
                info.PeakVirtualMemory = process.PeakVirtualMemorySize64;
                info.PeakPagedMemory = process.PeakPagedMemorySize64;

                // GC info
                info.GCTotalMemory = GC.GetTotalMemory(forceFullCollection: false);
                // GetTotalMemory above passes false, so taking the snapshot does not force a
                // collection and cannot change these counters. The counts are cumulative, e.g.
                // Gen0 = 40 means 40 generation-0 collections since start.
                info.GCGen0Collections = GC.CollectionCount(0);
                info.GCGen1Collections = GC.CollectionCount(1);
                info.GCGen2Collections = GC.CollectionCount(2);
                info.GCMaxGeneration = GC.MaxGeneration;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error capturing memory info");
            }

            return info;
        }

        private ProcessStateInfo CaptureProcessInfo()
        {
            var info = new ProcessStateInfo();

            try
            {
                // The fields are filled in order inside one try, so a throw (MainModule access can
                // fail) leaves that field and every later one at its default.
                using var process = System.Diagnostics.Process.GetCurrentProcess();

                info.ProcessId = process.Id;
                info.ProcessName = process.ProcessName;
                info.StartTime = process.StartTime;
                info.TotalProcessorTime = process.TotalProcessorTime;
                info.UserProcessorTime = process.UserProcessorTime;
                info.PrivilegedProcessorTime = process.PrivilegedProcessorTime;
                info.HandleCount = process.HandleCount;
                info.BasePriority = process.BasePriority;
                info.PriorityClass = process.PriorityClass.ToString();
                // Null-conditional, so a process without a main module yields a null path, which
                // is then omitted from the JSON.
                info.MainModulePath = process.MainModule?.FileName;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error capturing process info");
            }

            return info;
        }

        /// <summary>
        /// Gets a list of existing dump files in the data folder, newest first.
        /// </summary>
        public List<DumpFileInfo> GetExistingDumps()
        {
            // Never throws: a missing folder or a listing failure returns an empty or partial
            // list.
            var dumps = new List<DumpFileInfo>();

            try
            {
                if (Directory.Exists(_dataFolder))
                {
                    // Finds only files whose names follow the pattern DumpState uses; other JSON
                    // files in the folder are ignored.
                    var files = Directory.GetFiles(_dataFolder, "state_dump_*.json");
                    foreach (var file in files)
                    {
                        var fileInfo = new FileInfo(file);
                        dumps.Add(new DumpFileInfo
                        {
                            FilePath = file,
                            FileName = fileInfo.Name,
                            CreatedTime = fileInfo.CreationTime,
                            FileSizeBytes = fileInfo.Length
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error listing dump files");
            }

            // Newest first by creation time, so the latest dump is at index 0.
            return dumps.OrderByDescending(d => d.CreatedTime).ToList();
        }
    }

    #endregion
}
