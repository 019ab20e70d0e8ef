/*
 * Checks the logging layer. EventLogger turns host notifications into LogEntry records enriched
 * with values read from the API. LogBuffer keeps a bounded window of entries, oldest first, and
 * exports it as text, JSON or CSV. SyncTracker restarts its session clock on Reset.
 */
using System;
using System.IO;
using System.Linq;
using MusicBeePlugin.Clouseau.Logging;
using Newtonsoft.Json.Linq;
using Xunit;
using static MusicBeePlugin.Plugin;

namespace Clouseau.Tests
{
    public class LoggingTests
    {
        [Fact]
        public void EventLogger_TurnsNotificationIntoEntryWithApiContext()
        {
            var api = new FakeApi();
            var logger = new EventLogger(api.Build());

            logger.HandleNotification(NotificationType.TrackChanged);
            // The volume changes between the two notifications, which shows each entry reads the
            // API when it is handled: 0.75 becomes 75%.
            api.Volume = 0.75f;
            logger.HandleNotification(NotificationType.VolumeLevelChanged);

            var entries = logger.Buffer.GetAll().ToList();
            // Both notifications become entries, in the order they were handled.
            Assert.Equal(2, entries.Count);
            Assert.Equal("Player", entries[0].Category);
            Assert.Equal("TrackChanged", entries[0].EventType);
            Assert.Contains("So What", entries[0].Message);
            Assert.Equal("So What", entries[0].Context["Title"]);
            Assert.Equal("/music/so_what.mp3", entries[0].SourceFile);
            Assert.Equal("Volume changed to: 75%", entries[1].Message);
            Assert.Equal(75, entries[1].Context["VolumePercent"]);
        }

        [Fact]
        public void LogBuffer_KeepsNewestEntriesInOrderAndExportsEachFormat()
        {
            // The capacity is 3 and there are five adds, so Event1 and Event2 are dropped and the
            // three survivors come back oldest first.
            var buffer = new LogBuffer(3);
            for (int i = 1; i <= 5; i++)
                buffer.Add(new LogEntry("Player", "Event" + i, i, "message " + i));

            Assert.Equal(new[] { "Event3", "Event4", "Event5" }, buffer.GetAll().Select(e => e.EventType));

            var folder = Path.Combine(Path.GetTempPath(), "clouseau-tests", Guid.NewGuid().ToString("N"));
            buffer.Export(Path.Combine(folder, "log.txt"), ExportFormat.Text);
            buffer.Export(Path.Combine(folder, "log.json"), ExportFormat.Json);
            buffer.Export(Path.Combine(folder, "log.csv"), ExportFormat.Csv);

            Assert.Contains("message 5", File.ReadAllText(Path.Combine(folder, "log.txt")));
            var json = JToken.Parse(File.ReadAllText(Path.Combine(folder, "log.json")));
            Assert.Contains("Event4", json.ToString());
            var csv = File.ReadAllLines(Path.Combine(folder, "log.csv"));
            // The four lines are one header plus the three kept entries, with Event3 on the first
            // data row.
            Assert.Equal(4, csv.Length);
            Assert.Contains("Event3", csv[1]);
        }

        [Fact]
        public void SyncTracker_ResetStartsANewSession()
        {
            var tracker = new SyncTracker();
            // Sleeping 30 ms gives the session a duration that the reset must visibly cut.
            System.Threading.Thread.Sleep(30);
            Assert.True(tracker.GetSessionSummary().DurationMs >= 30);

            tracker.Reset();

            Assert.True(tracker.GetSessionSummary().DurationMs < 30);
            Assert.Empty(tracker.GetFailedOperations());
        }
    }
}
