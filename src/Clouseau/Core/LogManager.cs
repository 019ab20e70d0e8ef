using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using NLog;
using NLog.Config;
using NLog.Targets;

namespace MusicBeePlugin.Clouseau.Core
{
    public static class LogManager
    {
        private static bool _initialized = false;
        private static bool _usingTempPath = false;
        private static readonly object _lock = new object();
        private static Logger _coreLogger;
        private static Logger _eventsLogger;
        private static Logger _metricsLogger;
        private static Logger _apiLogger;
        private static Logger _uiLogger;
        private static Logger _performanceLogger;

        public static Logger Core
        {
            get
            {
                EnsureInitialized();
                return _coreLogger ?? NLog.LogManager.CreateNullLogger();
            }
        }

        public static Logger Events
        {
            get
            {
                EnsureInitialized();
                return _eventsLogger ?? NLog.LogManager.CreateNullLogger();
            }
        }

        public static Logger Metrics
        {
            get
            {
                EnsureInitialized();
                return _metricsLogger ?? NLog.LogManager.CreateNullLogger();
            }
        }

        public static Logger Api
        {
            get
            {
                EnsureInitialized();
                return _apiLogger ?? NLog.LogManager.CreateNullLogger();
            }
        }

        public static Logger UI
        {
            get
            {
                EnsureInitialized();
                return _uiLogger ?? NLog.LogManager.CreateNullLogger();
            }
        }

        public static Logger Performance
        {
            get
            {
                EnsureInitialized();
                return _performanceLogger ?? NLog.LogManager.CreateNullLogger();
            }
        }

        public static Logger GetLogger(string name)
        {
            EnsureInitialized();
            return NLog.LogManager.GetLogger($"Clouseau.{name}");
        }

        public static void Initialize(string dataPath)
        {
            lock (_lock)
            {
                // A fallback set up in the temp folder, before the plugin gave its data path, is
                // replaced by the real one.
                if (_initialized && !_usingTempPath) return;
                _usingTempPath = false;

                try
                {
                    string logsPath = Path.Combine(dataPath, "logs");

                    if (!Directory.Exists(logsPath))
                        Directory.CreateDirectory(logsPath);

                    string assemblyLocation = Path.GetDirectoryName(typeof(LogManager).Assembly.Location);
                    string nlogConfigPath = Path.Combine(assemblyLocation, "NLog.config");

                    if (File.Exists(nlogConfigPath))
                    {
                        NLog.LogManager.Configuration = new XmlLoggingConfiguration(nlogConfigPath);
                    }
                    else
                    {
                        CreateDefaultConfiguration(logsPath);
                    }

                    _coreLogger = NLog.LogManager.GetLogger("Clouseau.Core");
                    _eventsLogger = NLog.LogManager.GetLogger("Clouseau.Events");
                    _metricsLogger = NLog.LogManager.GetLogger("Clouseau.Metrics");
                    _apiLogger = NLog.LogManager.GetLogger("Clouseau.Api");
                    _uiLogger = NLog.LogManager.GetLogger("Clouseau.UI");
                    _performanceLogger = NLog.LogManager.GetLogger("Clouseau.Performance");

                    _initialized = true;

                    _coreLogger.Info("LogManager initialized successfully");
                    _coreLogger.Debug($"NLog config path: {nlogConfigPath}");
                    _coreLogger.Debug($"Logs directory: {logsPath}");
                }
                catch (Exception ex)
                {
                    Debug.WriteLine($"Failed to initialize NLog: {ex}");
                    CreateDefaultConfiguration(Path.Combine(dataPath, "logs"));
                    _initialized = true;
                }
            }
        }

        private static void CreateDefaultConfiguration(string logsPath)
        {
            var config = new LoggingConfiguration();

            var mainLogTarget = new FileTarget("mainLog")
            {
                FileName = Path.Combine(logsPath, "clouseau.log"),
                Layout = "${longdate}|${level:uppercase=true:padding=-5}|${logger:shortName=true}|${message}" +
                        "${onexception:inner=${newline}${exception:format=tostring}}",
                ArchiveFileName = Path.Combine(logsPath, "archive", "clouseau.{#}.log"),
                ArchiveEvery = FileArchivePeriod.Day,
                ArchiveNumbering = ArchiveNumberingMode.DateAndSequence,
                MaxArchiveFiles = 30,
                ConcurrentWrites = true,
                KeepFileOpen = true,
                Encoding = Encoding.UTF8
            };

            var eventsLogTarget = new FileTarget("eventsLog")
            {
                FileName = Path.Combine(logsPath, "events.log"),
                Layout = "${longdate}|${event-properties:item=Category}|${event-properties:item=EventType}|${message}",
                ArchiveFileName = Path.Combine(logsPath, "archive", "events.{#}.log"),
                ArchiveEvery = FileArchivePeriod.Day,
                MaxArchiveFiles = 14,
                ConcurrentWrites = true,
                KeepFileOpen = true,
                Encoding = Encoding.UTF8
            };

            var errorLogTarget = new FileTarget("errorLog")
            {
                FileName = Path.Combine(logsPath, "errors.log"),
                Layout = "${longdate}|${level:uppercase=true}|${logger}|${message}${newline}${exception:format=tostring}",
                ArchiveFileName = Path.Combine(logsPath, "archive", "errors.{#}.log"),
                ArchiveEvery = FileArchivePeriod.Day,
                MaxArchiveFiles = 30,
                ConcurrentWrites = true,
                KeepFileOpen = true,
                Encoding = Encoding.UTF8
            };

            var debuggerTarget = new DebuggerTarget("debugger")
            {
                Layout = "${time}|${level:padding=-5}|${message}"
            };

            config.AddTarget(mainLogTarget);
            config.AddTarget(eventsLogTarget);
            config.AddTarget(errorLogTarget);

#if DEBUG
            config.AddTarget(debuggerTarget);
#endif

            config.AddRule(NLog.LogLevel.Trace, NLog.LogLevel.Fatal, mainLogTarget, "*");
            config.AddRule(NLog.LogLevel.Info, NLog.LogLevel.Fatal, eventsLogTarget, "Clouseau.Events");
            config.AddRule(NLog.LogLevel.Error, NLog.LogLevel.Fatal, errorLogTarget, "*");
#if DEBUG
            config.AddRule(NLog.LogLevel.Debug, NLog.LogLevel.Fatal, debuggerTarget, "*");
#endif

            NLog.LogManager.Configuration = config;

            _coreLogger = NLog.LogManager.GetLogger("Clouseau.Core");
            _eventsLogger = NLog.LogManager.GetLogger("Clouseau.Events");
            _metricsLogger = NLog.LogManager.GetLogger("Clouseau.Metrics");
            _apiLogger = NLog.LogManager.GetLogger("Clouseau.Api");
            _uiLogger = NLog.LogManager.GetLogger("Clouseau.UI");
            _performanceLogger = NLog.LogManager.GetLogger("Clouseau.Performance");
        }

        private static void EnsureInitialized()
        {
            if (!_initialized)
            {
                string tempPath = Path.Combine(Path.GetTempPath(), "mb_clouseau");
                Initialize(tempPath);
                _usingTempPath = true;
            }
        }

        public static void Shutdown()
        {
            lock (_lock)
            {
                if (_initialized)
                {
                    try
                    {
                        _coreLogger?.Info("LogManager shutting down");
                        NLog.LogManager.Shutdown();
                    }
                    catch (Exception ex)
                    {
                        Debug.WriteLine($"Error during NLog shutdown: {ex.Message}");
                    }
                    finally
                    {
                        _initialized = false;
                        _coreLogger = null;
                        _eventsLogger = null;
                        _metricsLogger = null;
                        _apiLogger = null;
                        _uiLogger = null;
                        _performanceLogger = null;
                    }
                }
            }
        }

        public static void Flush()
        {
            try
            {
                NLog.LogManager.Flush();
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Error during NLog flush: {ex.Message}");
            }
        }

        public static void LogPerformance(string operation, long durationMs, string details = null)
        {
            var logEvent = new LogEventInfo(NLog.LogLevel.Info, "Clouseau.Performance", details ?? operation);
            logEvent.Properties["Operation"] = operation;
            logEvent.Properties["DurationMs"] = durationMs;
            logEvent.Properties["Details"] = details ?? "";

            Performance.Log(logEvent);
        }

        public static void LogApiCall(string methodName, long durationMs, string result = null)
        {
            var logEvent = new LogEventInfo(NLog.LogLevel.Debug, "Clouseau.Api", result ?? methodName);
            logEvent.Properties["ApiMethod"] = methodName;
            logEvent.Properties["Duration"] = durationMs;

            Api.Log(logEvent);
        }
    }
}
