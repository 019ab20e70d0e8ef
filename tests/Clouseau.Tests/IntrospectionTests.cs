/*
 * Checks three introspection parts against a MusicBee API built by FakeApi. StateDumper writes the
 * player's state to a JSON file and lists the dump back. PluginDiscovery sorts a folder's files
 * into .NET plugins and other files. ApiInterceptor times calls made through the wrapped API
 * delegates and reports slow ones.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MusicBeePlugin.Clouseau.Introspection;
using Newtonsoft.Json.Linq;
using Xunit;
using static MusicBeePlugin.Plugin;

namespace Clouseau.Tests
{
    public class IntrospectionTests
    {
        /// <summary>
        /// Each call yields a new GUID-named path under the temp directory, so no test sees another
        /// run's dumps or plugin files.
        /// </summary>
        private static string NewFolder() =>
            Path.Combine(Path.GetTempPath(), "clouseau-tests", Guid.NewGuid().ToString("N"));

        [Fact]
        public void StateDumper_WritesApiStateAndListsTheDump()
        {
            var folder = NewFolder();
            var dumper = new StateDumper(new FakeApi { Volume = 0.25f }.Build(), folder, Path.Combine(folder, "Plugins"));

            var path = dumper.DumpState();

            var json = JObject.Parse(File.ReadAllText(path));
            Assert.Equal("Playing", (string)json["MusicBeeState"]["PlayState"]);
            Assert.Equal(0.25f, (float)json["MusicBeeState"]["Volume"]);
            Assert.Equal("So What", (string)json["MusicBeeState"]["CurrentTrack"]["Title"]);
            Assert.Equal("Speakers", (string)json["MusicBeeState"]["ActiveOutputDevice"]);
            // A missing CaptureError token means reading the state raised no error.
            Assert.Null(json["MusicBeeState"]["CaptureError"]);
            // The folder is new, so the dump just written must be the only one listed, at the same
            // path.
            Assert.Equal(path, dumper.GetExistingDumps().Single().FilePath);
        }

        [Fact]
        public void PluginDiscovery_TellsPluginFromNonDotNetFile()
        {
            var plugins = Directory.CreateDirectory(Path.Combine(NewFolder(), "Plugins")).FullName;
            // The assembly holding MusicBeePlugin.Plugin is copied in as a real .NET plugin, and
            // the text file beside it has a .dll name but no PE image.
            File.Copy(typeof(MusicBeePlugin.Plugin).Assembly.Location, Path.Combine(plugins, "mb_clouseau.dll"));
            File.WriteAllText(Path.Combine(plugins, "native.dll"), "not a PE image");

            var found = new PluginDiscovery(plugins).DiscoverPlugins().ToDictionary(p => p.FileName);

            Assert.True(found["mb_clouseau.dll"].IsValidPlugin);
            Assert.Equal("MusicBeePlugin.Plugin", found["mb_clouseau.dll"].PluginTypeName);
            Assert.False(found["native.dll"].IsValidPlugin);
            Assert.Equal("Not a .NET assembly", found["native.dll"].LoadError);
        }

        [Fact]
        public void ApiInterceptor_TimesWrappedCallsAndRaisesSlowCall()
        {
            var fake = new FakeApi { Delay = 30 };
            var api = fake.Build();
            var interceptor = new ApiInterceptor(warnThresholdMs: 20, errorThresholdMs: 1000);
            var slow = new List<SlowApiCallEventArgs>();
            interceptor.SlowCallDetected += (s, e) => slow.Add(e);

            // The API interface is a struct, so it is passed by ref and the wrapped delegates
            // replace the ones in this local copy; later calls through api are the timed ones.
            Assert.True(interceptor.WrapApiDelegates(ref api));
            Assert.Equal("So What", api.NowPlaying_GetFileTag(MetaDataType.TrackTitle));
            api.Player_GetVolume();

            var stats = interceptor.GetMethodStatistics("NowPlaying_GetFileTag");
            Assert.Equal(1, stats.CallCount);
            Assert.True(stats.AverageDurationMs >= 20);
            Assert.Equal(1, interceptor.GetMethodStatistics("Player_GetVolume").CallCount);
            // With a 20 ms warning threshold and a 1000 ms error threshold, a 30 ms call lands in
            // Warning; the test expects only the tag lookup to cross the warning line.
            var call = Assert.Single(slow);
            Assert.Equal("NowPlaying_GetFileTag", call.MethodName);
            Assert.Equal(SlowCallSeverity.Warning, call.Severity);
        }
    }
}
