/*
 * Checks metric collection and reporting. MetricsCollector gathers process, memory and audio
 * figures into a MetricsSnapshot. ProcessMetrics keeps a trend over successive samples to flag
 * handle and memory leaks. ReportGenerator combines a log buffer, the collector and a plugin scan
 * into reports and exports. NewGenerator puts reports in a new temp folder and logs one
 * TrackChanged event, so the event sections have content.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using MusicBeePlugin.Clouseau.Core;
using MusicBeePlugin.Clouseau.Introspection;
using MusicBeePlugin.Clouseau.Logging;
using MusicBeePlugin.Clouseau.Metrics;
using Newtonsoft.Json.Linq;
using Xunit;
using static MusicBeePlugin.Plugin;

namespace Clouseau.Tests
{
    public class MetricsTests
    {
        [Fact]
        public void CollectNow_FillsSnapshotFromEveryCollector()
        {
            using (var collector = new MetricsCollector())
            {
                // Only the audio collector is given an API, and its volume, output device and
                // sample rate come from the FakeApi.
                collector.AudioMetrics.SetMusicBeeApi(new FakeApi { Volume = 0.4f }.Build());

                var snapshot = collector.CollectNow();

                Assert.Equal(Environment.ProcessorCount, snapshot.CpuCoreCount);
                Assert.True(snapshot.MBWorkingSetMB > 0);
                Assert.True(snapshot.MBThreadCount > 0);
                Assert.True(snapshot.ManagedHeapBytes > 0);
                Assert.Equal(0.4f, snapshot.Volume);
                Assert.Equal("Speakers", snapshot.AudioOutputDevice);
                Assert.Equal(44100, snapshot.SampleRate);
                // The snapshot returned and the one held as current must be different objects.
                Assert.NotSame(snapshot, collector.GetCurrentSnapshot());
            }
        }

        [Fact]
        public void ProcessMetrics_FlagsLeaksOnlyForSustainedGrowth()
        {
            var growing = new ProcessMetrics();
            var steady = new ProcessMetrics();
            MetricsSnapshot grown = null, flat = null;
            for (int i = 0; i <= 12; i++)
            {
                grown = new MetricsSnapshot();
                // Each step adds 5 MB (5 << 20 bytes) of private bytes and 10 handles; the steady
                // collector gets identical figures on every step.
                growing.Record(grown, 100L << 20, (100L + 5 * i) << 20, 500 + 10 * i, 20);
                flat = new MetricsSnapshot();
                steady.Record(flat, 100L << 20, 100L << 20, 500, 20);
                // After 12 samples (11 growth steps) neither flag may be set; the test expects the
                // flags only on the 13th sample.
                if (i == 11)
                    Assert.False(grown.HandleLeakSuspected || grown.MemoryLeakSuspected);
            }

            // Thirteen samples give 12 deltas: 12 × 10 = 120 handles and 12 × 5 MB = 60 MB in all,
            // with the last step's delta still 10.
            Assert.Equal(12, grown.TrendSampleCount);
            Assert.Equal(120, grown.HandleCountTrendTotal);
            Assert.Equal(60L << 20, grown.PrivateBytesTrendTotal);
            Assert.Equal(10, grown.HandleCountDelta);
            Assert.True(grown.HandleLeakSuspected);
            Assert.True(grown.MemoryLeakSuspected);
            Assert.False(flat.HandleLeakSuspected);
            Assert.False(flat.MemoryLeakSuspected);
        }

        [Fact]
        public void Snapshot_CloneSharesNoArray()
        {
            var snapshot = new MetricsSnapshot { PerCoreCpuPercent = new[] { 10f, 20f } };
            var copy = snapshot.Clone();
            // Writing through the copy's array must leave the source's element at 10, so Clone
            // must copy the array itself and not only the reference to it.
            copy.PerCoreCpuPercent[0] = 99f;
            Assert.Equal(10f, snapshot.PerCoreCpuPercent[0]);
        }

        /// <summary>
        /// dataPath is only a path; just its Plugins subfolder is created here, and it is left
        /// empty.
        /// </summary>
        private static ReportGenerator NewGenerator(MetricsCollector collector, out string dataPath)
        {
            dataPath = Path.Combine(Path.GetTempPath(), "clouseau-tests", Guid.NewGuid().ToString("N"));
            var logger = new EventLogger(new FakeApi().Build());
            logger.HandleNotification(NotificationType.TrackChanged);
            var plugins = Directory.CreateDirectory(Path.Combine(dataPath, "Plugins")).FullName;
            return new ReportGenerator(logger.Buffer, collector, new PluginDiscovery(plugins), new ClouseauSettings(), dataPath);
        }

        [Fact]
        public void ReportGenerator_WritesFullReportInEachFormat()
        {
            using (var collector = new MetricsCollector())
            {
                // Here the collector is started, while the export test below fills it with one
                // CollectNow call instead.
                collector.Start();
                var reports = NewGenerator(collector, out _);

                var json = JObject.Parse(File.ReadAllText(reports.GenerateFullReport(ReportFormat.Json, compress: false)));
                Assert.NotNull(json["Metrics"]["CurrentSnapshot"]["MBWorkingSetMB"]);

                var gz = reports.GenerateFullReport(ReportFormat.Json, compress: true);
                Assert.EndsWith(".json.gz", gz);
                using (var reader = new StreamReader(new GZipStream(File.OpenRead(gz), CompressionMode.Decompress)))
                    Assert.NotNull(JObject.Parse(reader.ReadToEnd())["Events"]);

                // The CSV form of the full report is a zip archive, and its entries must include
                // events.csv.
                using (var zip = ZipFile.OpenRead(reports.GenerateFullReport(ReportFormat.Csv)))
                    Assert.Contains("events.csv", zip.Entries.Select(e => e.Name));

                var text = File.ReadAllText(reports.GenerateFullReport(ReportFormat.Text));
                var current = collector.GetCurrentSnapshot();
                // The text report is checked against the collector's current figures, written as
                // "Working Set: <n>MB" and "Threads: <n>".
                Assert.Contains($"Working Set: {current.MBWorkingSetMB}MB", text);
                Assert.Contains($"Threads: {current.MBThreadCount}", text);
            }
        }

        [Fact]
        public void ReportGenerator_ExportsEventsMetricsAndPlugins()
        {
            using (var collector = new MetricsCollector())
            {
                collector.CollectNow();
                var reports = NewGenerator(collector, out _);

                Assert.Contains("TrackChanged", File.ReadAllText(reports.ExportEvents(ReportFormat.Csv)));
                Assert.Contains("MBWorkingSetMB", File.ReadAllText(reports.ExportMetrics(ReportFormat.Csv)));
                Assert.Contains("Plugins", File.ReadAllText(reports.ExportPluginList(ReportFormat.Json)));
            }
        }

        [Fact]
        public void ReportGenerator_RequiresALogBuffer()
        {
            // Every argument but the data path is null, and the test expects ArgumentNullException
            // from the constructor.
            Assert.Throws<ArgumentNullException>(() =>
                new ReportGenerator(null, null, null, null, Path.GetTempPath()));
        }
    }
}
