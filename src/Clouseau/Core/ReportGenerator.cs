/*
 * Builds diagnostic output files from an in-memory event buffer, an optional metrics collector and
 * optional plugin discovery, and writes them into an exports folder under the data path given to
 * the constructor. Each public entry point picks a timestamped file name and renders content for
 * the chosen format. It then writes that content as UTF-8 text, or gzips it through
 * WriteCompressed, and returns the path written. The full report combines every source: JSON
 * serializes a FullDiagnosticReport built by the helper methods, text builds its sections by hand,
 * and CSV streams several files into a ZIP archive. The session id and start time are fixed at
 * construction and shared by every header and metadata block this instance writes. Exports that
 * need the metrics collector or plugin discovery throw when it was not supplied, while the full
 * report leaves those sections out.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using MusicBeePlugin.Clouseau.Introspection;
using MusicBeePlugin.Clouseau.Logging;
using MusicBeePlugin.Clouseau.Metrics;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using NLog;

namespace MusicBeePlugin.Clouseau.Core
{
    /// <summary>
    /// Generates diagnostic reports by aggregating data from LogBuffer, MetricsCollector,
    /// and PluginDiscovery. Supports multiple export formats (JSON, CSV, Text) with
    /// optional gzip compression.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Report outputs are stored in the exports/ subfolder of the data directory.
    /// Filenames include timestamps for easy identification.
    /// </para>
    /// <para>
    /// Report generation may take time and should be called from background threads
    /// for UI responsiveness.
    /// </para>
    /// </remarks>
    public class ReportGenerator
    {
        #region Logging

        /// <summary>
        /// One static logger for the class. Every public export logs its start and its outcome
        /// here, and any failure inside an export's try block is logged before it is rethrown.
        /// </summary>
        private static readonly Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        #endregion

        #region Constants

        /// <summary>
        /// Timestamp format used inside report content
        /// </summary>
        private const string TimestampFormat = "yyyy-MM-dd HH:mm:ss.fff";

        /// <summary>
        /// Date-only format
        /// </summary>
        private const string DateOnlyFormat = "yyyy-MM-dd";

        /// <summary>
        /// File timestamp format for unique filenames
        /// </summary>
        private const string FileTimestampFormat = "yyyyMMdd_HHmmss";

        #endregion

        #region Fields

        /// <summary>
        /// Required source of events. The full report and every event export read it, so the
        /// constructor rejects null.
        /// </summary>
        private readonly LogBuffer _logBuffer;
        /// <summary>
        /// May be null. The full report then has no metrics section and no alerts, and
        /// ExportMetrics throws InvalidOperationException.
        /// </summary>
        private readonly MetricsCollector _metricsCollector;
        /// <summary>
        /// May be null. The full report then lists no plugins, and ExportPluginList throws
        /// InvalidOperationException.
        /// </summary>
        private readonly PluginDiscovery _pluginDiscovery;
        /// <summary>
        /// Never null after construction. The only setting read is Export.CompressionEnabled, which
        /// is the default when a caller passes no compress value.
        /// </summary>
        private readonly ClouseauSettings _settings;
        private readonly string _dataPath;
        /// <summary>
        /// The exports subfolder of _dataPath. It is created in the constructor, and every file
        /// this class writes goes directly into it.
        /// </summary>
        private readonly string _exportsPath;
        /// <summary>
        /// Local time when this instance was created. All session uptime values in reports are
        /// measured from here.
        /// </summary>
        private readonly DateTime _sessionStartTime;
        /// <summary>
        /// Short random id shared by every report and export made by this instance, so files from
        /// the same session can be matched.
        /// </summary>
        private readonly string _sessionId;

        #endregion

        #region Properties

        /// <summary>
        /// Path to the exports folder.
        /// </summary>
        public string ExportsPath => _exportsPath;

        #endregion

        #region Constructor

        /// <summary>
        /// Initializes a new ReportGenerator instance.
        /// </summary>
        /// <param name="logBuffer">The log buffer for event data.</param>
        /// <param name="metricsCollector">The metrics collector for performance data (optional).</param>
        /// <param name="pluginDiscovery">The plugin discovery for plugin information (optional).</param>
        /// <param name="settings">The settings for export configuration.</param>
        /// <param name="dataPath">Path to the data folder.</param>
        /// <exception cref="ArgumentNullException">Thrown when logBuffer or dataPath is null.</exception>
        public ReportGenerator(
            LogBuffer logBuffer,
            MetricsCollector metricsCollector,
            PluginDiscovery pluginDiscovery,
            ClouseauSettings settings,
            string dataPath)
        {
            // The event buffer is the one source every report needs, so a missing one fails here
            // instead of on the first export.
            _logBuffer = logBuffer ?? throw new ArgumentNullException(nameof(logBuffer));
            _metricsCollector = metricsCollector; // Optional
            _pluginDiscovery = pluginDiscovery; // Optional
            // A null settings object is replaced by a fresh default instance, so later reads of
            // _settings.Export need no null check.
            _settings = settings ?? new ClouseauSettings();
            _dataPath = dataPath ?? throw new ArgumentNullException(nameof(dataPath));

            // Path.Combine adds the separator, so dataPath may be given with or without a trailing
            // slash.
            _exportsPath = Path.Combine(_dataPath, "exports");
            // If the folder cannot be created, for example because the path is invalid or access
            // is denied, the exception escapes and construction fails.
            EnsureDirectoryExists(_exportsPath);

            // Track session info
            _sessionStartTime = DateTime.Now;
            // A GUID in "N" format is 32 hex digits with no hyphens. The first 8 digits are kept,
            // giving an id such as the first 8 characters of a value like 3f2a9c01….
            _sessionId = Guid.NewGuid().ToString("N").Substring(0, 8);

            // Logged at debug level, so it only shows when debug logging is enabled.
            Logger.Debug($"ReportGenerator initialized. Exports path: {_exportsPath}");
        }

        #endregion

        #region Report Generation

        /// <summary>
        /// Generates a comprehensive diagnostic report combining all available data.
        /// </summary>
        /// <param name="format">The output format (defaults to JSON).</param>
        /// <param name="compress">Whether to compress the output with gzip (defaults to settings).</param>
        /// <returns>The path to the generated report file.</returns>
        public string GenerateFullReport(
            ReportFormat format = ReportFormat.Json,
            bool? compress = null)
        {
            // A null compress falls back to the setting, so an explicit true or false always
            // overrides the configuration.
            bool shouldCompress = compress ?? _settings.Export.CompressionEnabled;
            // The name has one-second resolution. Two full reports of the same format made within
            // the same second get the same path, and the later one replaces the earlier, because
            // both File.WriteAllText and FileMode.Create overwrite.
            string timestamp = DateTime.Now.ToString(FileTimestampFormat);
            string baseFileName = $"clouseau_report_{timestamp}";

            Logger.Info($"Generating full diagnostic report (format: {format}, compress: {shouldCompress})");

            try
            {
                // Json and Text build the whole report as one string before writing. Csv hands off
                // to the bundle writer, which streams straight into a ZIP file.
                switch (format)
                {
                    case ReportFormat.Json:
                        string jsonPath = Path.Combine(_exportsPath, baseFileName + ".json");
                        string jsonContent = GenerateFullReportJson();
                        if (shouldCompress)
                        {
                            // The .gz suffix is added to the full name, so the file keeps its
                            // inner extension, as in name.json.gz.
                            string gzPath = jsonPath + ".gz";
                            WriteCompressed(gzPath, jsonContent);
                            Logger.Info($"Full report generated: {gzPath}");
                            return gzPath;
                        }
                        // With Encoding.UTF8, File.WriteAllText puts a byte-order mark before the
                        // content.
                        File.WriteAllText(jsonPath, jsonContent, Encoding.UTF8);
                        Logger.Info($"Full report generated: {jsonPath}");
                        return jsonPath;

                    case ReportFormat.Csv:
                        // CSV format produces a multi-file bundle (ZIP)
                        return GenerateFullReportCsvBundle(baseFileName, shouldCompress);

                    // The default label covers Text and any ReportFormat value outside the
                    // declared members, so an out-of-range value produces a text report, not an
                    // error.
                    case ReportFormat.Text:
                    default:
                        string txtPath = Path.Combine(_exportsPath, baseFileName + ".txt");
                        string txtContent = GenerateFullReportText();
                        if (shouldCompress)
                        {
                            string gzPath = txtPath + ".gz";
                            WriteCompressed(gzPath, txtContent);
                            Logger.Info($"Full report generated: {gzPath}");
                            return gzPath;
                        }
                        File.WriteAllText(txtPath, txtContent, Encoding.UTF8);
                        Logger.Info($"Full report generated: {txtPath}");
                        return txtPath;
                }
            }
            catch (Exception ex)
            {
                // The error is logged here and rethrown unchanged, so callers must still handle
                // I/O and serialization exceptions themselves.
                Logger.Error(ex, "Failed to generate full report");
                throw;
            }
        }

        /// <summary>
        /// Generates the full report as JSON format.
        /// </summary>
        private string GenerateFullReportJson()
        {
            // Each section comes from a helper. Metrics is null without a collector, Plugins is an
            // empty list without discovery, and Alerts is an empty list when no warning flag is
            // set.
            FullDiagnosticReport report = new FullDiagnosticReport
            {
                ReportInfo = CreateReportInfo(),
                SystemInfo = CreateSystemInfo(),
                Events = GetEventSummary(),
                Metrics = CreateMetricsSummary(),
                Plugins = GetPluginList(),
                Alerts = GetActiveAlerts()
            };

            // Only the full report registers StringEnumConverter, so enum values here appear as
            // names, while the separate exports write them as numbers. DateFormatString applies to
            // DateTime values, not to TimeSpan fields such as SessionUptime. Null properties are
            // left out instead of being written as null.
            return JsonConvert.SerializeObject(report, Formatting.Indented, new JsonSerializerSettings
            {
                DateFormatString = TimestampFormat,
                NullValueHandling = NullValueHandling.Ignore,
                Converters = new List<JsonConverter> { new StringEnumConverter() }
            });
        }

        /// <summary>
        /// Generates the full report as human-readable text format.
        /// </summary>
        private string GenerateFullReportText()
        {
            // The sections follow a fixed order: header, system, metrics, events, plugins, alerts,
            // footer. Each is framed by rule lines of 80 equals signs.
            StringBuilder sb = new StringBuilder();

            // Header
            sb.AppendLine("================================================================================");
            sb.AppendLine("                     mb_clouseau DIAGNOSTIC REPORT");
            sb.AppendLine("================================================================================");
            sb.AppendLine();
            // Generated and Session Uptime each read DateTime.Now separately, so they can differ
            // by the time between the two calls.
            sb.AppendLine($"Generated:      {DateTime.Now.ToString(TimestampFormat)}");
            sb.AppendLine($"Session ID:     {_sessionId}");
            sb.AppendLine($"Session Start:  {_sessionStartTime.ToString(TimestampFormat)}");
            // Uses TimeSpan's default formatting. An uptime of 1 hour, 2 minutes and 3.5 seconds
            // prints as 01:02:03.5000000, and a day prefix such as 1. is added once it passes 24
            // hours.
            sb.AppendLine($"Session Uptime: {DateTime.Now - _sessionStartTime}");
            sb.AppendLine();

            // System Info
            sb.AppendLine("================================================================================");
            sb.AppendLine("SYSTEM INFORMATION");
            sb.AppendLine("================================================================================");
            sb.AppendLine();
            // These are the same values CreateSystemInfo puts into the JSON report, except
            // WorkingSet, which this text report does not print.
            sb.AppendLine($"Machine Name:    {Environment.MachineName}");
            sb.AppendLine($"OS Version:      {Environment.OSVersion}");
            sb.AppendLine($"CLR Version:     {Environment.Version}");
            sb.AppendLine($"Processor Count: {Environment.ProcessorCount}");
            sb.AppendLine($"64-bit OS:       {Environment.Is64BitOperatingSystem}");
            sb.AppendLine($"64-bit Process:  {Environment.Is64BitProcess}");
            sb.AppendLine();

            // Metrics Summary
            if (_metricsCollector != null)
            {
                // The whole metrics section, heading included, is skipped when no collector was
                // supplied. A collector with no snapshot yet still gets the heading and a
                // placeholder line.
                sb.AppendLine("================================================================================");
                sb.AppendLine("METRICS SUMMARY");
                sb.AppendLine("================================================================================");
                sb.AppendLine();
                // ToDetailedString supplies the entire body of this section, so its layout is
                // decided by MetricsSnapshot.
                MetricsSnapshot snapshot = _metricsCollector.GetCurrentSnapshot();
                if (snapshot != null)
                {
                    sb.AppendLine(snapshot.ToDetailedString());
                }
                else
                {
                    sb.AppendLine("No metrics data available.");
                }
                sb.AppendLine();
            }

            // Event Summary
            sb.AppendLine("================================================================================");
            sb.AppendLine("EVENT SUMMARY");
            sb.AppendLine("================================================================================");
            sb.AppendLine();
            // Count versus MaxSize shows how full the buffer is.
            sb.AppendLine($"Total Events in Buffer: {_logBuffer.Count}");
            sb.AppendLine($"Buffer Capacity:        {_logBuffer.MaxSize}");
            sb.AppendLine();

            // ToList enumerates the buffer only once, so both groupings below count exactly the
            // same entries.
            var allEvents = _logBuffer.GetAll().ToList();
            // Grouping is deferred until the loop below. Groups with equal counts keep the order
            // in which their keys first appear, because OrderByDescending is a stable sort.
            var byCategory = allEvents.GroupBy(e => e.Category)
                .OrderByDescending(g => g.Count());
            var byLevel = allEvents.GroupBy(e => e.Level)
                .OrderByDescending(g => g.Count());

            sb.AppendLine("Events by Category:");
            foreach (var group in byCategory)
            {
                // The key is left-aligned in 15 characters and the count right-aligned in 6. A key
                // of 8 characters gets 7 trailing spaces, and a count of 42 gets 4 leading spaces.
                // Longer keys are not cut and push the colon right, and a null key prints as
                // blank.
                sb.AppendLine($"  {group.Key,-15} : {group.Count(),6}");
            }
            sb.AppendLine();

            sb.AppendLine("Events by Level:");
            foreach (var group in byLevel)
            {
                // Same layout as the category list but with a 10-character key column.
                sb.AppendLine($"  {group.Key,-10} : {group.Count(),6}");
            }
            sb.AppendLine();

            // Recent Events (last 20)
            sb.AppendLine("Recent Events (last 20):");
            // PadRight on a one-dash string to 80 characters produces a full-width rule of 80
            // dashes.
            sb.AppendLine("-".PadRight(80, '-'));
            // GetRecent(20) asks the buffer for up to 20 entries. Each is printed through
            // LogEntry.ToString without its context values, unlike the event text export.
            foreach (LogEntry entry in _logBuffer.GetRecent(20))
            {
                sb.AppendLine(entry.ToString());
            }
            sb.AppendLine();

            // Plugins
            if (_pluginDiscovery != null)
            {
                sb.AppendLine("================================================================================");
                sb.AppendLine("DISCOVERED PLUGINS");
                sb.AppendLine("================================================================================");
                sb.AppendLine();
                // The plugin section is the discovery summary text itself. Without plugin
                // discovery the whole section, heading included, is absent.
                sb.AppendLine(_pluginDiscovery.GetDiscoverySummary());
                sb.AppendLine();
            }

            // Alerts
            var alerts = GetActiveAlerts();
            if (alerts != null && alerts.Count > 0)
            {
                sb.AppendLine("================================================================================");
                sb.AppendLine("ACTIVE ALERTS");
                sb.AppendLine("================================================================================");
                sb.AppendLine();
                foreach (var alert in alerts)
                {
                    // Each alert takes two lines, severity in brackets then the message, followed
                    // by its snapshot time indented below and a blank separator line.
                    sb.AppendLine($"  [{alert.Severity}] {alert.Message}");
                    sb.AppendLine($"           Timestamp: {alert.Timestamp.ToString(TimestampFormat)}");
                    sb.AppendLine();
                }
            }

            // Footer
            sb.AppendLine("================================================================================");
            sb.AppendLine("                           END OF REPORT");
            sb.AppendLine("================================================================================");

            return sb.ToString();
        }

        /// <summary>
        /// Generates a CSV bundle (ZIP) containing multiple CSV files.
        /// </summary>
        private string GenerateFullReportCsvBundle(string baseName, bool compress)
        {
            // The bundle uses the same base name as the other formats with a .zip extension.
            // FileMode.Create replaces an existing file of that name.
            string zipPath = Path.Combine(_exportsPath, baseName + ".zip");

            // The archive must be disposed before the file stream so its central directory is
            // written. The nested usings dispose in reverse order, archive first.
            using (var zipStream = new FileStream(zipPath, FileMode.Create))
            using (var archive = new ZipArchive(zipStream, ZipArchiveMode.Create))
            {
                // Events CSV
                var eventsEntry = archive.CreateEntry("events.csv");
                // In Create mode only one entry may be open for writing at a time, so each writer
                // is disposed, which also closes the entry stream, before the next CreateEntry
                // call.
                using (var writer = new StreamWriter(eventsEntry.Open(), Encoding.UTF8))
                {
                    WriteEventsCsv(writer);
                }

                // Metrics CSV
                if (_metricsCollector != null)
                {
                    // metrics.csv and plugins.csv are added only when their sources were supplied.
                    // events.csv and summary.txt are always in the archive.
                    var metricsEntry = archive.CreateEntry("metrics.csv");
                    using (var writer = new StreamWriter(metricsEntry.Open(), Encoding.UTF8))
                    {
                        // Writes up to 1000 history snapshots in a shorter column set than the
                        // standalone metrics CSV.
                        WriteMetricsCsv(writer);
                    }
                }

                // Plugins CSV
                if (_pluginDiscovery != null)
                {
                    var pluginsEntry = archive.CreateEntry("plugins.csv");
                    using (var writer = new StreamWriter(pluginsEntry.Open(), Encoding.UTF8))
                    {
                        // Runs plugin discovery again for this entry. The same discovery also
                        // feeds the summary text below.
                        WritePluginsCsv(writer);
                    }
                }

                // Summary text
                var summaryEntry = archive.CreateEntry("summary.txt");
                using (var writer = new StreamWriter(summaryEntry.Open(), Encoding.UTF8))
                {
                    // summary.txt holds the same text a Text-format full report would contain,
                    // generated here as a separate call.
                    writer.Write(GenerateFullReportText());
                }
            }

            // The zip path is returned as is. GenerateFullReport passes it straight back to its
            // caller.
            Logger.Info($"Full report bundle generated: {zipPath}");
            return zipPath;
        }

        #endregion

        #region Event Export

        /// <summary>
        /// Exports log events to a file.
        /// </summary>
        /// <param name="format">The output format.</param>
        /// <param name="filter">Optional filter predicate to select specific events.</param>
        /// <param name="compress">Whether to compress with gzip.</param>
        /// <returns>The path to the generated file.</returns>
        public string ExportEvents(
            ReportFormat format = ReportFormat.Json,
            Func<LogEntry, bool> filter = null,
            bool? compress = null)
        {
            // Same compression rule as the full report: an explicit argument wins, otherwise the
            // setting decides.
            bool shouldCompress = compress ?? _settings.Export.CompressionEnabled;
            string timestamp = DateTime.Now.ToString(FileTimestampFormat);
            // Unknown formats map to txt, which matches the text content chosen by the default
            // branch below.
            string extension = GetFileExtension(format);
            // Name is events_ plus the one-second timestamp plus the extension, with .gz appended
            // below when compressed. Two event exports of one format in the same second share a
            // path.
            string filePath = Path.Combine(_exportsPath, $"events_{timestamp}.{extension}");

            Logger.Info($"Exporting events (format: {format}, compress: {shouldCompress})");

            try
            {
                // Get events, applying filter if provided
                IEnumerable<LogEntry> events = _logBuffer.GetAll();
                // A null filter exports every buffered entry. The predicate is applied lazily,
                // once per entry, while ToList runs.
                if (filter != null)
                {
                    events = events.Where(filter);
                }
                // Materialized so that the formatter and the logged entry count see the same list.
                var eventList = events.ToList();

                string content;
                // JSON and text carry session metadata in a header. CSV holds only a column header
                // and one row per entry.
                switch (format)
                {
                    case ReportFormat.Json:
                        content = ExportEventsJson(eventList);
                        break;
                    case ReportFormat.Csv:
                        content = ExportEventsCsv(eventList);
                        break;
                    case ReportFormat.Text:
                    default:
                        content = ExportEventsText(eventList);
                        break;
                }

                // Compressed output goes to the .gz path only. Nothing is written at the plain
                // path.
                if (shouldCompress)
                {
                    string gzPath = filePath + ".gz";
                    WriteCompressed(gzPath, content);
                    Logger.Info($"Events exported: {gzPath} ({eventList.Count} entries)");
                    return gzPath;
                }
                else
                {
                    File.WriteAllText(filePath, content, Encoding.UTF8);
                    Logger.Info($"Events exported: {filePath} ({eventList.Count} entries)");
                    return filePath;
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to export events");
                throw;
            }
        }

        /// <summary>
        /// Exports events as JSON.
        /// </summary>
        private string ExportEventsJson(List<LogEntry> entries)
        {
            // TotalEntries counts the filtered list, not the buffer size, so it matches the number
            // of entries in the file.
            var export = new EventsExport
            {
                ExportInfo = new ExportInfo
                {
                    ExportedAt = DateTime.Now,
                    SessionId = _sessionId,
                    SessionStartTime = _sessionStartTime,
                    TotalEntries = entries.Count,
                    ExportFormat = "JSON"
                },
                Entries = entries
            };

            // Unlike the full report, no StringEnumConverter is registered, so Json.NET writes
            // enum values in this export as numbers.
            return JsonConvert.SerializeObject(export, Formatting.Indented, new JsonSerializerSettings
            {
                DateFormatString = TimestampFormat,
                NullValueHandling = NullValueHandling.Ignore
            });
        }

        /// <summary>
        /// Exports events as CSV.
        /// </summary>
        private string ExportEventsCsv(List<LogEntry> entries)
        {
            StringBuilder sb = new StringBuilder();

            // Header
            sb.AppendLine("Timestamp,SequenceNumber,Level,Category,EventType,EventTypeValue,SourceFile,Message");

            foreach (LogEntry entry in entries)
            {
                // Eight fields in header order. SequenceNumber and EventTypeValue are written
                // through their default string form. All other fields go through EscapeCsv, so
                // commas, quotes or line breaks in a message stay inside one field.
                sb.AppendLine(string.Join(",",
                    EscapeCsv(entry.Timestamp.ToString(TimestampFormat)),
                    entry.SequenceNumber,
                    EscapeCsv(entry.Level),
                    EscapeCsv(entry.Category),
                    EscapeCsv(entry.EventType),
                    entry.EventTypeValue,
                    EscapeCsv(entry.SourceFile),
                    EscapeCsv(entry.Message)));
            }

            return sb.ToString();
        }

        /// <summary>
        /// Exports events as human-readable text.
        /// </summary>
        private string ExportEventsText(List<LogEntry> entries)
        {
            // The header repeats the session metadata that the JSON export puts in ExportInfo.
            StringBuilder sb = new StringBuilder();

            sb.AppendLine("mb_clouseau Event Log Export");
            sb.AppendLine($"Exported: {DateTime.Now.ToString(TimestampFormat)}");
            sb.AppendLine($"Session ID: {_sessionId}");
            sb.AppendLine($"Session Start: {_sessionStartTime.ToString(TimestampFormat)}");
            sb.AppendLine($"Total Entries: {entries.Count}");
            sb.AppendLine(new string('=', 80));
            sb.AppendLine();

            foreach (LogEntry entry in entries)
            {
                // LogEntry.ToString supplies the main line, so its layout is decided by LogEntry.
                sb.AppendLine(entry.ToString());

                // Include context if present
                if (entry.Context != null && entry.Context.Count > 0)
                {
                    // Each context pair goes on its own line, indented four spaces under its
                    // entry. A null or empty Context adds nothing, and a blank line always follows
                    // each entry.
                    foreach (var kvp in entry.Context)
                    {
                        // Key and value use their default string form, so a null value prints as
                        // nothing after the colon.
                        sb.AppendLine($"    {kvp.Key}: {kvp.Value}");
                    }
                }

                sb.AppendLine();
            }

            return sb.ToString();
        }

        /// <summary>
        /// Writes events to a CSV stream.
        /// </summary>
        private void WriteEventsCsv(StreamWriter writer)
        {
            // Same columns and escaping as ExportEventsCsv. It reads the whole buffer with no
            // filter and writes directly to the ZIP entry instead of building a string first.
            writer.WriteLine("Timestamp,SequenceNumber,Level,Category,EventType,EventTypeValue,SourceFile,Message");

            foreach (LogEntry entry in _logBuffer.GetAll())
            {
                writer.WriteLine(string.Join(",",
                    EscapeCsv(entry.Timestamp.ToString(TimestampFormat)),
                    entry.SequenceNumber,
                    EscapeCsv(entry.Level),
                    EscapeCsv(entry.Category),
                    EscapeCsv(entry.EventType),
                    entry.EventTypeValue,
                    EscapeCsv(entry.SourceFile),
                    EscapeCsv(entry.Message)));
            }
        }

        #endregion

        #region Metrics Export

        /// <summary>
        /// Exports metrics data to a file.
        /// </summary>
        /// <param name="format">The output format.</param>
        /// <param name="maxSnapshots">Maximum number of history snapshots to export.</param>
        /// <param name="compress">Whether to compress with gzip.</param>
        /// <returns>The path to the generated file.</returns>
        public string ExportMetrics(
            ReportFormat format = ReportFormat.Json,
            int maxSnapshots = 100,
            bool? compress = null)
        {
            // The check runs before the try block, so this exception reaches the caller without
            // the error log entry that other failures get.
            if (_metricsCollector == null)
            {
                throw new InvalidOperationException("MetricsCollector is not available");
            }

            // Compression default comes from settings when compress is null, as in the other
            // exports.
            bool shouldCompress = compress ?? _settings.Export.CompressionEnabled;
            string timestamp = DateTime.Now.ToString(FileTimestampFormat);
            string extension = GetFileExtension(format);
            string filePath = Path.Combine(_exportsPath, $"metrics_{timestamp}.{extension}");

            Logger.Info($"Exporting metrics (format: {format}, max: {maxSnapshots}, compress: {shouldCompress})");

            try
            {
                // maxSnapshots limits how many history snapshots are requested. The same array
                // feeds the content and the logged count.
                MetricsSnapshot[] history = _metricsCollector.GetHistory(maxSnapshots);

                string content;
                // Formats that are not Json or Csv fall back to the text layout, matching the txt
                // extension chosen above.
                switch (format)
                {
                    case ReportFormat.Json:
                        content = ExportMetricsJson(history);
                        break;
                    case ReportFormat.Csv:
                        content = ExportMetricsCsv(history);
                        break;
                    case ReportFormat.Text:
                    default:
                        content = ExportMetricsText(history);
                        break;
                }

                if (shouldCompress)
                {
                    string gzPath = filePath + ".gz";
                    WriteCompressed(gzPath, content);
                    Logger.Info($"Metrics exported: {gzPath} ({history.Length} snapshots)");
                    return gzPath;
                }
                else
                {
                    File.WriteAllText(filePath, content, Encoding.UTF8);
                    Logger.Info($"Metrics exported: {filePath} ({history.Length} snapshots)");
                    return filePath;
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to export metrics");
                throw;
            }
        }

        /// <summary>
        /// Exports metrics as JSON.
        /// </summary>
        private string ExportMetricsJson(MetricsSnapshot[] history)
        {
            // TotalEntries is the history length. The current snapshot is a separate property and
            // is not counted.
            var export = new MetricsExport
            {
                ExportInfo = new ExportInfo
                {
                    ExportedAt = DateTime.Now,
                    SessionId = _sessionId,
                    SessionStartTime = _sessionStartTime,
                    TotalEntries = history.Length,
                    ExportFormat = "JSON"
                },
                CollectorInfo = new CollectorInfo
                {
                    IsRunning = _metricsCollector.IsRunning,
                    CollectionCount = _metricsCollector.CollectionCount,
                    Uptime = _metricsCollector.Uptime
                },
                CurrentSnapshot = _metricsCollector.GetCurrentSnapshot(),
                History = history
            };

            // If the collector has no current snapshot, CurrentSnapshot is null and is left out of
            // the JSON.
            return JsonConvert.SerializeObject(export, Formatting.Indented, new JsonSerializerSettings
            {
                DateFormatString = TimestampFormat,
                NullValueHandling = NullValueHandling.Ignore
            });
        }

        /// <summary>
        /// Exports metrics as CSV.
        /// </summary>
        private string ExportMetricsCsv(MetricsSnapshot[] history)
        {
            StringBuilder sb = new StringBuilder();

            // Header with key fields
            sb.AppendLine("Timestamp,CpuPercent,MemoryPercent,AvailableMemoryMB,TotalMemoryMB," +
                         "MBWorkingSetMB,MBPrivateBytesMB,MBHandleCount,MBThreadCount," +
                         "GCGen0,GCGen1,GCGen2,ManagedHeapMB,GCTimePercent," +
                         "HandleCountDelta,PrivateBytesDelta,HandleLeakSuspected,MemoryLeakSuspected");

            foreach (MetricsSnapshot snapshot in history)
            {
                // Writes 18 fields in header order. The three percentages use F1, one decimal
                // place, so 7.86 is written as 7.9. Integer values are written in full, and the
                // two leak flags as True or False.
                sb.AppendLine(string.Join(",",
                    EscapeCsv(snapshot.Timestamp.ToString(TimestampFormat)),
                    snapshot.CpuPercent.ToString("F1"),
                    snapshot.MemoryPercent.ToString("F1"),
                    snapshot.AvailableMemoryMB,
                    snapshot.TotalMemoryMB,
                    snapshot.MBWorkingSetMB,
                    snapshot.MBPrivateBytesMB,
                    snapshot.MBHandleCount,
                    snapshot.MBThreadCount,
                    snapshot.GCGen0Collections,
                    snapshot.GCGen1Collections,
                    snapshot.GCGen2Collections,
                    snapshot.ManagedHeapMB,
                    snapshot.GCTimePercent.ToString("F1"),
                    snapshot.HandleCountDelta,
                    snapshot.PrivateBytesDelta,
                    snapshot.HandleLeakSuspected,
                    snapshot.MemoryLeakSuspected));
            }

            return sb.ToString();
        }

        /// <summary>
        /// Exports metrics as human-readable text.
        /// </summary>
        private string ExportMetricsText(MetricsSnapshot[] history)
        {
            // Builds a plain-text export: a header block, then the current snapshot in detail,
            // then one line per history snapshot.
            StringBuilder sb = new StringBuilder();

            sb.AppendLine("mb_clouseau Metrics History Export");
            sb.AppendLine($"Exported: {DateTime.Now.ToString(TimestampFormat)}");
            sb.AppendLine($"Session ID: {_sessionId}");
            sb.AppendLine($"Session Start: {_sessionStartTime.ToString(TimestampFormat)}");
            // Uptime and total collection count come from the collector itself, not from the
            // history array, so they can exceed the number of snapshots exported.
            sb.AppendLine($"Collector Uptime: {_metricsCollector.Uptime}");
            sb.AppendLine($"Total Collections: {_metricsCollector.CollectionCount}");
            sb.AppendLine($"Snapshots in Export: {history.Length}");
            sb.AppendLine(new string('=', 80));
            sb.AppendLine();

            // Current snapshot
            sb.AppendLine("=== CURRENT SNAPSHOT ===");
            // A null current snapshot leaves this section with only its heading and a blank line.
            MetricsSnapshot current = _metricsCollector.GetCurrentSnapshot();
            if (current != null)
            {
                sb.AppendLine(current.ToDetailedString());
            }
            sb.AppendLine();

            // History
            sb.AppendLine("=== HISTORY (Newest First) ===");
            sb.AppendLine();
            // Each history snapshot becomes one line through ToLogLine, in the order GetHistory
            // returned them.
            foreach (MetricsSnapshot snapshot in history)
            {
                sb.AppendLine(snapshot.ToLogLine());
            }

            return sb.ToString();
        }

        /// <summary>
        /// Writes metrics to a CSV stream.
        /// </summary>
        private void WriteMetricsCsv(StreamWriter writer)
        {
            // The bundle requests up to 1000 snapshots instead of taking a caller's limit. It
            // writes only the first 13 columns of the standalone metrics CSV, without GC time,
            // deltas or leak flags.
            MetricsSnapshot[] history = _metricsCollector.GetHistory(1000);
            writer.WriteLine("Timestamp,CpuPercent,MemoryPercent,AvailableMemoryMB,TotalMemoryMB," +
                           "MBWorkingSetMB,MBPrivateBytesMB,MBHandleCount,MBThreadCount," +
                           "GCGen0,GCGen1,GCGen2,ManagedHeapMB");

            foreach (MetricsSnapshot snapshot in history)
            {
                writer.WriteLine(string.Join(",",
                    EscapeCsv(snapshot.Timestamp.ToString(TimestampFormat)),
                    snapshot.CpuPercent.ToString("F1"),
                    snapshot.MemoryPercent.ToString("F1"),
                    snapshot.AvailableMemoryMB,
                    snapshot.TotalMemoryMB,
                    snapshot.MBWorkingSetMB,
                    snapshot.MBPrivateBytesMB,
                    snapshot.MBHandleCount,
                    snapshot.MBThreadCount,
                    snapshot.GCGen0Collections,
                    snapshot.GCGen1Collections,
                    snapshot.GCGen2Collections,
                    snapshot.ManagedHeapMB));
            }
        }

        #endregion

        #region Plugin Export

        /// <summary>
        /// Exports plugin list to a file.
        /// </summary>
        /// <param name="format">The output format.</param>
        /// <param name="compress">Whether to compress with gzip.</param>
        /// <returns>The path to the generated file.</returns>
        public string ExportPluginList(
            ReportFormat format = ReportFormat.Json,
            bool? compress = null)
        {
            // Like ExportMetrics, this check sits outside the try block, so the exception is not
            // logged here.
            if (_pluginDiscovery == null)
            {
                throw new InvalidOperationException("PluginDiscovery is not available");
            }

            bool shouldCompress = compress ?? _settings.Export.CompressionEnabled;
            string timestamp = DateTime.Now.ToString(FileTimestampFormat);
            string extension = GetFileExtension(format);
            string filePath = Path.Combine(_exportsPath, $"plugins_{timestamp}.{extension}");

            Logger.Info($"Exporting plugin list (format: {format}, compress: {shouldCompress})");

            try
            {
                // The returned list drives both the file content and the logged plugin count.
                var plugins = _pluginDiscovery.DiscoverPlugins();

                string content;
                switch (format)
                {
                    case ReportFormat.Json:
                        content = ExportPluginsJson(plugins);
                        break;
                    case ReportFormat.Csv:
                        content = ExportPluginsCsv(plugins);
                        break;
                    case ReportFormat.Text:
                    default:
                        content = ExportPluginsText(plugins);
                        break;
                }

                if (shouldCompress)
                {
                    string gzPath = filePath + ".gz";
                    WriteCompressed(gzPath, content);
                    Logger.Info($"Plugins exported: {gzPath} ({plugins.Count} plugins)");
                    return gzPath;
                }
                else
                {
                    File.WriteAllText(filePath, content, Encoding.UTF8);
                    Logger.Info($"Plugins exported: {filePath} ({plugins.Count} plugins)");
                    return filePath;
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to export plugin list");
                throw;
            }
        }

        /// <summary>
        /// Exports plugins as JSON.
        /// </summary>
        private string ExportPluginsJson(List<DiscoveredPlugin> plugins)
        {
            // ValidPluginCount and InvalidPluginCount split the same list by IsValidPlugin, so
            // together they always equal TotalEntries.
            var export = new PluginsExport
            {
                ExportInfo = new ExportInfo
                {
                    ExportedAt = DateTime.Now,
                    SessionId = _sessionId,
                    SessionStartTime = _sessionStartTime,
                    TotalEntries = plugins.Count,
                    ExportFormat = "JSON"
                },
                PluginsPath = _pluginDiscovery.PluginsPath,
                ValidPluginCount = plugins.Count(p => p.IsValidPlugin),
                InvalidPluginCount = plugins.Count(p => !p.IsValidPlugin),
                Plugins = plugins
            };

            // Dates such as each plugin's LastModified use the shared timestamp format. Null
            // fields of a plugin are left out.
            return JsonConvert.SerializeObject(export, Formatting.Indented, new JsonSerializerSettings
            {
                DateFormatString = TimestampFormat,
                NullValueHandling = NullValueHandling.Ignore
            });
        }

        /// <summary>
        /// Exports plugins as CSV.
        /// </summary>
        private string ExportPluginsCsv(List<DiscoveredPlugin> plugins)
        {
            StringBuilder sb = new StringBuilder();

            // Header
            sb.AppendLine("FileName,PluginName,PluginAuthor,PluginType,Version,IsValid,FileSizeBytes,LastModified,LoadError");

            foreach (DiscoveredPlugin plugin in plugins)
            {
                // Valid plugins get a three-part version from their numeric fields: major 1, minor
                // 4 and revision 2 give 1.4.2. Invalid plugins use the Version string, or an empty
                // field when it is null.
                string version = plugin.IsValidPlugin
                    ? $"{plugin.VersionMajor}.{plugin.VersionMinor}.{plugin.Revision}"
                    : plugin.Version ?? "";

                // Nine fields, including LoadError. Null text fields become empty strings before
                // escaping, and IsValid is written as True or False.
                sb.AppendLine(string.Join(",",
                    EscapeCsv(plugin.FileName),
                    EscapeCsv(plugin.PluginName ?? ""),
                    EscapeCsv(plugin.PluginAuthor ?? ""),
                    EscapeCsv(plugin.PluginType ?? ""),
                    EscapeCsv(version),
                    plugin.IsValidPlugin,
                    plugin.FileSizeBytes,
                    EscapeCsv(plugin.LastModified.ToString(TimestampFormat)),
                    EscapeCsv(plugin.LoadError ?? "")));
            }

            return sb.ToString();
        }

        /// <summary>
        /// Exports plugins as human-readable text.
        /// </summary>
        private string ExportPluginsText(List<DiscoveredPlugin> plugins)
        {
            StringBuilder sb = new StringBuilder();

            // The header gives the export time and plugins folder but no session id, unlike the
            // event and metrics text exports.
            sb.AppendLine("mb_clouseau Plugin List Export");
            sb.AppendLine($"Exported: {DateTime.Now.ToString(TimestampFormat)}");
            sb.AppendLine($"Plugins Path: {_pluginDiscovery.PluginsPath}");
            sb.AppendLine(new string('=', 80));
            sb.AppendLine();
            // The plugin listing itself is the text returned by GetDiscoverySummary, the same text
            // the full text report shows.
            sb.AppendLine(_pluginDiscovery.GetDiscoverySummary());

            return sb.ToString();
        }

        /// <summary>
        /// Writes plugins to a CSV stream.
        /// </summary>
        private void WritePluginsCsv(StreamWriter writer)
        {
            // Runs discovery again for the bundle and writes eight columns, without LoadError, so
            // a load failure reason appears only in the standalone CSV and JSON exports.
            var plugins = _pluginDiscovery.DiscoverPlugins();
            writer.WriteLine("FileName,PluginName,PluginAuthor,PluginType,Version,IsValid,FileSizeBytes,LastModified");

            foreach (DiscoveredPlugin plugin in plugins)
            {
                // Same version rule as ExportPluginsCsv: numeric parts for valid plugins,
                // otherwise the Version string or empty.
                string version = plugin.IsValidPlugin
                    ? $"{plugin.VersionMajor}.{plugin.VersionMinor}.{plugin.Revision}"
                    : plugin.Version ?? "";

                writer.WriteLine(string.Join(",",
                    EscapeCsv(plugin.FileName),
                    EscapeCsv(plugin.PluginName ?? ""),
                    EscapeCsv(plugin.PluginAuthor ?? ""),
                    EscapeCsv(plugin.PluginType ?? ""),
                    EscapeCsv(version),
                    plugin.IsValidPlugin,
                    plugin.FileSizeBytes,
                    EscapeCsv(plugin.LastModified.ToString(TimestampFormat))));
            }
        }

        #endregion

        #region Helper Methods

        /// <summary>
        /// Creates report info for export.
        /// </summary>
        private ReportInfo CreateReportInfo()
        {
            // GeneratedAt and SessionUptime read DateTime.Now separately, so the uptime can be a
            // little longer than GeneratedAt minus SessionStartTime.
            return new ReportInfo
            {
                GeneratedAt = DateTime.Now,
                SessionId = _sessionId,
                SessionStartTime = _sessionStartTime,
                SessionUptime = DateTime.Now - _sessionStartTime,
                ClouseauVersion = GetClouseauVersion(),
                DataPath = _dataPath
            };
        }

        /// <summary>
        /// Creates system info for export.
        /// </summary>
        private SystemInfo CreateSystemInfo()
        {
            // WorkingSet is Environment.WorkingSet, the physical memory mapped to this process, in
            // bytes, read at the moment the report is built.
            return new SystemInfo
            {
                MachineName = Environment.MachineName,
                OSVersion = Environment.OSVersion.ToString(),
                ClrVersion = Environment.Version.ToString(),
                ProcessorCount = Environment.ProcessorCount,
                Is64BitOperatingSystem = Environment.Is64BitOperatingSystem,
                Is64BitProcess = Environment.Is64BitProcess,
                WorkingSet = Environment.WorkingSet
            };
        }

        /// <summary>
        /// Gets event summary for export.
        /// </summary>
        private EventsSummary GetEventSummary()
        {
            // Materialized once so that the total, both groupings and the oldest and newest times
            // all describe the same set of entries.
            var allEvents = _logBuffer.GetAll().ToList();
            // Null category or level keys are grouped under Unknown. Oldest and newest are the
            // first and last entries in the order GetAll yields them, and both are null on an
            // empty buffer because of the ?. operator. RecentEntries holds up to 10 entries from a
            // separate GetRecent call.
            return new EventsSummary
            {
                TotalCount = allEvents.Count,
                BufferCapacity = _logBuffer.MaxSize,
                ByCategory = allEvents.GroupBy(e => e.Category)
                    .ToDictionary(g => g.Key ?? "Unknown", g => g.Count()),
                ByLevel = allEvents.GroupBy(e => e.Level)
                    .ToDictionary(g => g.Key ?? "Unknown", g => g.Count()),
                OldestEntry = allEvents.FirstOrDefault()?.Timestamp,
                NewestEntry = allEvents.LastOrDefault()?.Timestamp,
                RecentEntries = _logBuffer.GetRecent(10).ToList()
            };
        }

        /// <summary>
        /// Creates metrics summary for export.
        /// </summary>
        private MetricsSummary CreateMetricsSummary()
        {
            // Returning null makes the JSON serializer leave the Metrics section out entirely.
            if (_metricsCollector == null) return null;

            MetricsSnapshot current = _metricsCollector.GetCurrentSnapshot();
            // Asks for at most 10 history snapshots to keep the full report short. ExportMetrics
            // defaults to 100 and the CSV bundle asks for 1000.
            MetricsSnapshot[] history = _metricsCollector.GetHistory(10);

            return new MetricsSummary
            {
                IsRunning = _metricsCollector.IsRunning,
                CollectionCount = _metricsCollector.CollectionCount,
                Uptime = _metricsCollector.Uptime,
                CurrentSnapshot = current,
                RecentHistory = history.ToList()
            };
        }

        /// <summary>
        /// Gets plugin list for export.
        /// </summary>
        private List<DiscoveredPlugin> GetPluginList()
        {
            // Never returns null: missing discovery, or a null result from it, becomes an empty
            // list, which serializes as [].
            return _pluginDiscovery?.DiscoverPlugins() ?? new List<DiscoveredPlugin>();
        }

        /// <summary>
        /// Gets active alerts from metrics.
        /// </summary>
        private List<Alert> GetActiveAlerts()
        {
            // Always returns a list, empty when there is no collector, no current snapshot or no
            // raised flag. It holds at most four warnings in a fixed order (handle, memory, GC,
            // low memory), all read from one snapshot and stamped with its time.
            List<Alert> alerts = new List<Alert>();

            if (_metricsCollector != null)
            {
                MetricsSnapshot current = _metricsCollector.GetCurrentSnapshot();
                if (current != null)
                {
                    if (current.HandleLeakSuspected)
                    {
                        // The plus sign is literal text. The message shows the raw handle trend
                        // total and the number of samples it covers.
                        alerts.Add(new Alert
                        {
                            Severity = "Warning",
                            Type = "HandleLeak",
                            Message = $"Handle leak suspected. Handles: {current.MBHandleCount}, " +
                                      $"Trend: +{current.HandleCountTrendTotal} over {current.TrendSampleCount} samples",
                            Timestamp = current.Timestamp
                        });
                    }

                    if (current.MemoryLeakSuspected)
                    {
                        // FormatBytes shows the trend as a size with a magnitude suffix, so a
                        // trend of 5,242,880 bytes over 12 samples reads +5.0MB over 12 samples.
                        alerts.Add(new Alert
                        {
                            Severity = "Warning",
                            Type = "MemoryLeak",
                            Message = $"Memory leak suspected. Private bytes: {current.MBPrivateBytesMB}MB, " +
                                      $"Trend: +{FormatBytes(current.PrivateBytesTrendTotal)} over {current.TrendSampleCount} samples",
                            Timestamp = current.Timestamp
                        });
                    }

                    if (current.GCPressureHigh)
                    {
                        // GCTimePercent uses one decimal place, so 3.25 prints as 3.3 or 3.2
                        // depending on binary rounding. Gen2 is the cumulative collection count.
                        alerts.Add(new Alert
                        {
                            Severity = "Warning",
                            Type = "GCPressure",
                            Message = $"High GC pressure. Gen2: {current.GCGen2Collections}, " +
                                      $"Time in GC: {current.GCTimePercent:F1}%",
                            Timestamp = current.Timestamp
                        });
                    }

                    if (current.LowMemoryWarning)
                    {
                        // MemoryPercent uses one decimal place, so 87.46 prints as 87.5. Available
                        // and total are whole-megabyte figures as stored in the snapshot.
                        alerts.Add(new Alert
                        {
                            Severity = "Warning",
                            Type = "LowMemory",
                            Message = $"Low system memory. Available: {current.AvailableMemoryMB}MB / " +
                                      $"{current.TotalMemoryMB}MB ({current.MemoryPercent:F1}% used)",
                            Timestamp = current.Timestamp
                        });
                    }
                }
            }

            return alerts;
        }

        /// <summary>
        /// Gets the file extension for a report format.
        /// </summary>
        private string GetFileExtension(ReportFormat format)
        {
            // The file extension must match the content chosen by each export's switch, which
            // sends unknown values to text, so the default here is txt.
            switch (format)
            {
                case ReportFormat.Json: return "json";
                case ReportFormat.Csv: return "csv";
                case ReportFormat.Text:
                default: return "txt";
            }
        }

        /// <summary>
        /// Escapes a value for CSV format.
        /// </summary>
        private string EscapeCsv(string value)
        {
            // Null and empty values both become an empty field, so callers may pass null directly.
            if (string.IsNullOrEmpty(value)) return "";
            // Only values containing a comma, a double quote, a line feed or a carriage return are
            // quoted. Other values, even with leading or trailing spaces, are returned unchanged.
            if (value.Contains(",") || value.Contains("\"") || value.Contains("\n") || value.Contains("\r"))
            {
                // Inner quotes are doubled and the whole value is wrapped in quotes, so the text
                // a,"b becomes "a,""b".
                return $"\"{value.Replace("\"", "\"\"")}\"";
            }
            return value;
        }

        /// <summary>
        /// Writes compressed content to a file.
        /// </summary>
        private void WriteCompressed(string path, string content)
        {
            // FileMode.Create truncates an existing file. The usings dispose the writer first,
            // flushing text into the gzip stream, then the gzip stream writes its trailer, and
            // only then is the file closed.
            using (var fileStream = new FileStream(path, FileMode.Create))
            using (var gzipStream = new GZipStream(fileStream, CompressionLevel.Optimal))
            using (var writer = new StreamWriter(gzipStream, Encoding.UTF8))
            {
                // Because the writer uses Encoding.UTF8, the decompressed content starts with a
                // byte-order mark, as the uncompressed files do.
                writer.Write(content);
            }
        }

        /// <summary>
        /// Ensures a directory exists.
        /// </summary>
        private void EnsureDirectoryExists(string path)
        {
            // Directory.CreateDirectory also creates any missing parent folders, so a data path
            // that does not exist yet is built in full.
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
        }

        /// <summary>
        /// Formats bytes into human-readable string.
        /// </summary>
        private static string FormatBytes(long bytes)
        {
            // Negative values are shown by size alone. The callers add their own sign.
            if (bytes < 0) bytes = Math.Abs(bytes);

            // Thresholds are powers of 1024, checked largest first: 1536 gives 1.5KB, 5,242,880
            // gives 5.0MB, 3,221,225,472 gives 3.0GB, and 512 stays 512B.
            if (bytes >= 1024 * 1024 * 1024)
                return $"{bytes / (1024.0 * 1024 * 1024):F1}GB";
            if (bytes >= 1024 * 1024)
                return $"{bytes / (1024.0 * 1024):F1}MB";
            if (bytes >= 1024)
                return $"{bytes / 1024.0:F1}KB";
            return $"{bytes}B";
        }

        /// <summary>
        /// Gets the Clouseau version from assembly.
        /// </summary>
        private string GetClouseauVersion()
        {
            try
            {
                // GetExecutingAssembly is the assembly that contains this class, so the version
                // reported is that of this component.
                var assembly = System.Reflection.Assembly.GetExecutingAssembly();
                var version = assembly.GetName().Version;
                return version?.ToString() ?? "Unknown";
            }
            catch
            {
                // Any failure reading the version yields Unknown, so a report is still produced.
                return "Unknown";
            }
        }

        #endregion
    }

    #region Export Data Classes

    /// <summary>
    /// Complete diagnostic report combining all data sources.
    /// </summary>
    public class FullDiagnosticReport
    {
        /// <summary>
        /// Filled only by GenerateFullReportJson. Each property is one top-level section of the
        /// JSON report.
        /// </summary>
        public ReportInfo ReportInfo { get; set; }
        public SystemInfo SystemInfo { get; set; }
        public EventsSummary Events { get; set; }
        /// <summary>
        /// Null when no metrics collector was supplied, and then left out of the JSON.
        /// </summary>
        public MetricsSummary Metrics { get; set; }
        /// <summary>
        /// An empty list, not null, when plugin discovery is absent, so it is written as [].
        /// </summary>
        public List<DiscoveredPlugin> Plugins { get; set; }
        /// <summary>
        /// Always present. An empty list is written as [] because null handling only drops nulls.
        /// </summary>
        public List<Alert> Alerts { get; set; }
    }

    /// <summary>
    /// Report metadata.
    /// </summary>
    public class ReportInfo
    {
        public DateTime GeneratedAt { get; set; }
        public string SessionId { get; set; }
        public DateTime SessionStartTime { get; set; }
        /// <summary>
        /// Not affected by DateFormatString. Json.NET writes it in TimeSpan's default text form,
        /// such as 01:02:03.5000000.
        /// </summary>
        public TimeSpan SessionUptime { get; set; }
        /// <summary>
        /// The assembly version string, or Unknown when it cannot be read.
        /// </summary>
        public string ClouseauVersion { get; set; }
        public string DataPath { get; set; }
    }

    /// <summary>
    /// System information for report.
    /// </summary>
    public class SystemInfo
    {
        public string MachineName { get; set; }
        public string OSVersion { get; set; }
        public string ClrVersion { get; set; }
        public int ProcessorCount { get; set; }
        public bool Is64BitOperatingSystem { get; set; }
        public bool Is64BitProcess { get; set; }
        /// <summary>
        /// Bytes of physical memory mapped to the process when the report was built.
        /// </summary>
        public long WorkingSet { get; set; }
    }

    /// <summary>
    /// Summary of events in the log buffer.
    /// </summary>
    public class EventsSummary
    {
        public int TotalCount { get; set; }
        public int BufferCapacity { get; set; }
        /// <summary>
        /// Keys are the distinct categories in the buffer, with null folded into Unknown. Values
        /// are entry counts.
        /// </summary>
        public Dictionary<string, int> ByCategory { get; set; }
        public Dictionary<string, int> ByLevel { get; set; }
        /// <summary>
        /// Both are null when the buffer is empty.
        /// </summary>
        public DateTime? OldestEntry { get; set; }
        public DateTime? NewestEntry { get; set; }
        /// <summary>
        /// Up to 10 entries, taken by a separate GetRecent call from the counts above.
        /// </summary>
        public List<LogEntry> RecentEntries { get; set; }
    }

    /// <summary>
    /// Summary of metrics data.
    /// </summary>
    public class MetricsSummary
    {
        public bool IsRunning { get; set; }
        public int CollectionCount { get; set; }
        /// <summary>
        /// Collector uptime as reported by MetricsCollector, which is not the same value as the
        /// session uptime in ReportInfo.
        /// </summary>
        public TimeSpan Uptime { get; set; }
        public MetricsSnapshot CurrentSnapshot { get; set; }
        /// <summary>
        /// At most 10 snapshots, from GetHistory(10).
        /// </summary>
        public List<MetricsSnapshot> RecentHistory { get; set; }
    }

    /// <summary>
    /// An active alert.
    /// </summary>
    public class Alert
    {
        /// <summary>
        /// Every alert built by GetActiveAlerts has Warning as its severity.
        /// </summary>
        public string Severity { get; set; }
        /// <summary>
        /// One of HandleLeak, MemoryLeak, GCPressure or LowMemory in the alerts built here.
        /// </summary>
        public string Type { get; set; }
        public string Message { get; set; }
        /// <summary>
        /// The timestamp of the snapshot that raised the alert, not the time the report was
        /// generated.
        /// </summary>
        public DateTime Timestamp { get; set; }
    }

    /// <summary>
    /// Export metadata for individual exports.
    /// </summary>
    public class ExportInfo
    {
        public DateTime ExportedAt { get; set; }
        public string SessionId { get; set; }
        public DateTime SessionStartTime { get; set; }
        /// <summary>
        /// Number of items in the export: filtered events, history snapshots or discovered plugins.
        /// </summary>
        public int TotalEntries { get; set; }
        /// <summary>
        /// Only the JSON exports build this object, so the value set here is always JSON.
        /// </summary>
        public string ExportFormat { get; set; }
    }

    /// <summary>
    /// Events export structure.
    /// </summary>
    public class EventsExport
    {
        public ExportInfo ExportInfo { get; set; }
        /// <summary>
        /// The filtered entries, in buffer order.
        /// </summary>
        public List<LogEntry> Entries { get; set; }
    }

    /// <summary>
    /// Metrics export structure.
    /// </summary>
    public class MetricsExport
    {
        public ExportInfo ExportInfo { get; set; }
        /// <summary>
        /// Collector state at export time, independent of how many snapshots are in History.
        /// </summary>
        public CollectorInfo CollectorInfo { get; set; }
        public MetricsSnapshot CurrentSnapshot { get; set; }
        /// <summary>
        /// Capped by the maxSnapshots argument of ExportMetrics, in the order GetHistory returns.
        /// </summary>
        public MetricsSnapshot[] History { get; set; }
    }

    /// <summary>
    /// Metrics collector information.
    /// </summary>
    public class CollectorInfo
    {
        /// <summary>
        /// Copied from the collector at export time, like MetricsSummary in the full report.
        /// </summary>
        public bool IsRunning { get; set; }
        public int CollectionCount { get; set; }
        public TimeSpan Uptime { get; set; }
    }

    /// <summary>
    /// Plugins export structure.
    /// </summary>
    public class PluginsExport
    {
        public ExportInfo ExportInfo { get; set; }
        public string PluginsPath { get; set; }
        /// <summary>
        /// ValidPluginCount and InvalidPluginCount always add up to the number of items in Plugins.
        /// </summary>
        public int ValidPluginCount { get; set; }
        public int InvalidPluginCount { get; set; }
        public List<DiscoveredPlugin> Plugins { get; set; }
    }

    #endregion

    /// <summary>
    /// Output format of a report or export.
    /// </summary>
    public enum ReportFormat
    {
        /// <summary>
        /// Json is the first member and the default value for every public export method's format
        /// parameter.
        /// </summary>
        Json,
        Csv,
        Text
    }
}
