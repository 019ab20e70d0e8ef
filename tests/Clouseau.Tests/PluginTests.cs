/*
 * Drives the Plugin class through the host entry points Initialise, ReceiveNotification and Close,
 * using an API pointer built by FakeApi. Private parts created by Initialise are read back through
 * Field to check how notifications flow and that Close stops background work. These are the event
 * logger, state manager, interceptor, metrics collector and plugin monitor. Test parallelisation
 * is switched off for the whole assembly, because these tests share LogManager's static state.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using MusicBeePlugin;
using MusicBeePlugin.Clouseau.Core;
using MusicBeePlugin.Clouseau.Introspection;
using MusicBeePlugin.Clouseau.Logging;
using MusicBeePlugin.Clouseau.Metrics;
using mb_clouseau.Managers;
using Xunit;
using static MusicBeePlugin.Plugin;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Clouseau.Tests
{
    public class PluginTests
    {
        /// <summary>
        /// Reads a private instance field by name through reflection; with a wrong name GetField
        /// returns null and the call throws.
        /// </summary>
        internal static T Field<T>(object owner, string name) =>
            (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);

        /// <summary>Starts the plug-in as the host does, with a fresh log folder.</summary>
        internal static Plugin Start(FakeApi api)
        {
            // LogManager is static, so it is shut down first to let Initialise open a new log
            // under this fake's storage path.
            LogManager.Shutdown();
            var plugin = new Plugin();
            plugin.Initialise(api.BuildPointer());
            // Keeps the fake reachable until Initialise has returned, so it is not collected while
            // the pointer to it is in use.
            GC.KeepAlive(api);
            return plugin;
        }

        [Fact]
        public void Initialise_ReturnsInfoAndCreatesLogFolder()
        {
            var api = new FakeApi();
            var plugin = new Plugin();
            // As in Start, any log left open by an earlier test is closed before Initialise.
            LogManager.Shutdown();

            var info = plugin.Initialise(api.BuildPointer());
            try
            {
                Assert.Equal("Clouseau", info.Name);
                Assert.Equal(PluginType.General, info.Type);
                Assert.True(Directory.Exists(Path.Combine(api.StoragePath, "mb_clouseau", "logs")));
            }
            finally
            {
                plugin.Close(PluginCloseReason.MusicBeeClosing);
            }
            // Close writes a shutdown line to clouseau.log, so the file is read only after the
            // finally block has run.
            Assert.Contains("LogManager shutting down",
                File.ReadAllText(Path.Combine(api.StoragePath, "mb_clouseau", "logs", "clouseau.log")));
        }

        [Fact]
        public void Notifications_BecomeEntriesAndAreCounted()
        {
            var api = new FakeApi();
            var plugin = Start(api);
            try
            {
                plugin.ReceiveNotification(api.FileUrl, NotificationType.TrackChanged);
                api.Volume = 0.3f;
                plugin.ReceiveNotification(api.FileUrl, NotificationType.VolumeLevelChanged);

                var entries = Field<EventLogger>(plugin, "_eventLogger").Buffer.GetAll().ToList();
                Assert.Equal(2, entries.Count);
                Assert.Equal("So What", entries[0].Context["Title"]);
                Assert.Equal(30, entries[1].Context["VolumePercent"]);
                // Both notifications also reach the state manager, which counts them.
                Assert.Equal(2, Field<StateManager>(plugin, "_stateManager").TotalEventCount);

                // The EventLogger was given the wrapped API, so its calls are timed.
                var interceptor = Field<ApiInterceptor>(plugin, "_apiInterceptor");
                Assert.True(interceptor.GetMethodStatistics("NowPlaying_GetFileTag").CallCount > 0);
            }
            finally
            {
                plugin.Close(PluginCloseReason.MusicBeeClosing);
            }
        }

        [Fact]
        public void Close_StopsEveryTimer()
        {
            var plugin = Start(new FakeApi());
            var metrics = Field<MetricsCollector>(plugin, "_metricsCollector");
            var monitor = Field<PluginMonitor>(plugin, "_pluginMonitor");
            // Initialise starts both timers; the test checks them before and after Close.
            Assert.True(metrics.IsRunning);
            Assert.True(monitor.IsMonitoring);

            plugin.Close(PluginCloseReason.MusicBeeClosing);

            Assert.False(metrics.IsRunning);
            Assert.False(monitor.IsMonitoring);
        }
    }
}
