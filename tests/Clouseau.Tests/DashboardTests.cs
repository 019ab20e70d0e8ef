/*
 * Drives the plug-in's dashboard against a real WinForms window standing in for the host. Each
 * test shows a Form, passes its handle through a FakeApi to PluginTests.Start, raises the startup
 * notification, invokes the private OnDashboardClick handler by reflection, and reads the
 * resulting form from the _dashboard field. One test checks the tab set, that a TrackChanged
 * notification reaches the Events log, and that the Spy tree is rooted at the host form. The other
 * clicks the two export menu items and counts the files they write. Both close the plug-in in
 * finally, so this also runs when an assertion fails.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using MusicBeePlugin;
using MusicBeePlugin.Clouseau.Introspection;
using MusicBeePlugin.Clouseau.UI;
using MusicBeePlugin.Clouseau.UI.Tabs;
using Xunit;
using static MusicBeePlugin.Plugin;

namespace Clouseau.Tests
{
    public class DashboardTests
    {
        /// <summary>
        /// Searches depth-first, checking all direct children of type T before recursing into each
        /// child in order. Recursive calls that find nothing yield null, which the filter drops, so
        /// the result is the first match or null when there is none.
        /// </summary>
        internal static T Find<T>(Control root) where T : Control =>
            root.Controls.OfType<T>().Concat(root.Controls.Cast<Control>().Select(Find<T>)).FirstOrDefault(c => c != null);

        /// <summary>
        /// Looks only one level down, at the drop-down items of each top-level menu. Single throws
        /// if no item or more than one item has the text.
        /// </summary>
        private static ToolStripMenuItem MenuItem(Form form, string text) =>
            form.MainMenuStrip.Items.OfType<ToolStripMenuItem>().SelectMany(m => m.DropDownItems.OfType<ToolStripMenuItem>())
                .Single(i => i.Text == text);

        /// <summary>Closes each modal dialog (the export's message box) as soon as it is shown.</summary>
        private static Timer DismissDialogs()
        {
            // A WinForms timer ticks on the UI thread only while messages are pumped, such as
            // inside a modal message box's own loop, which is exactly when it needs to close that
            // box. ToList snapshots the open forms so closing one does not change the collection
            // being enumerated.
            var timer = new Timer { Interval = 50 };
            timer.Tick += (s, e) =>
            {
                foreach (var dialog in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList())
                    dialog.Close();
            };
            timer.Start();
            return timer;
        }

        private static DashboardForm OpenDashboard(Plugin plugin)
        {
            // As in the host, the plug-in has logged its startup before anyone opens the dashboard.
            plugin.ReceiveNotification(null, NotificationType.PluginStartup);
            typeof(Plugin).GetMethod("OnDashboardClick", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(plugin, new object[] { null, EventArgs.Empty });
            // The field is read after the click rather than taken from a return value, so a test
            // can compare the instance before and after the dashboard is closed.
            return PluginTests.Field<DashboardForm>(plugin, "_dashboard");
        }

        [Fact]
        public void Dashboard_OpensFromPanelWithEventsAndSpyTabs()
        {
            using (var host = new Form { Text = "MusicBee" })
            {
                host.Controls.Add(new Button { Name = "playButton" });
                host.Show();
                var api = new FakeApi { WindowHandle = host.Handle };
                var plugin = PluginTests.Start(api);
                try
                {
                    var dashboard = OpenDashboard(plugin);
                    Assert.True(dashboard.Visible);
                    var tabs = Find<TabControl>(dashboard);
                    Assert.Equal(new[] { "Events", "Spy" }, tabs.TabPages.Cast<TabPage>().Select(p => p.Text));

                    plugin.ReceiveNotification(api.FileUrl, NotificationType.TrackChanged);
                    var events = Find<LogViewerPanel>(tabs.TabPages[0]);
                    Assert.Contains(events.GetAllEntries(), e => e.EventType == "TrackChanged");

                    var spyTree = Find<TreeView>(Find<SpyTab>(tabs.TabPages[1]));
                    var root = spyTree.Nodes[0];
                    // The tree's first node is tagged with the same Form whose handle FakeApi
                    // returns as the host window, and its children include the button added before
                    // Show.
                    Assert.Same(host, root.Tag);
                    Assert.Contains(root.Nodes.Cast<TreeNode>(), n => n.Text.StartsWith("playButton"));

                    dashboard.Close();
                    // Once the dashboard is closed, reopening it must build a new form rather than
                    // hand back the closed one.
                    Assert.NotSame(dashboard, OpenDashboard(plugin));
                }
                finally
                {
                    plugin.Close(PluginCloseReason.MusicBeeClosing);
                }
            }
        }

        [Fact]
        public void Dashboard_ExportMenuWritesReportAndDump()
        {
            using (var host = new Form { Text = "MusicBee" })
            {
                host.Show();
                var api = new FakeApi { WindowHandle = host.Handle };
                var plugin = PluginTests.Start(api);
                try
                {
                    var dashboard = OpenDashboard(plugin);
                    using (DismissDialogs())
                    {
                        MenuItem(dashboard, "Full Report").PerformClick();
                        MenuItem(dashboard, "Dump State").PerformClick();
                    }

                    // Exports land under mb_clouseau in the persistent storage path: the report
                    // goes in an exports subfolder and the state dump sits directly in the data
                    // folder. Assert.Single also proves each click wrote exactly one file.
                    var dataFolder = Path.Combine(api.StoragePath, "mb_clouseau");
                    Assert.Single(Directory.GetFiles(Path.Combine(dataFolder, "exports"), "clouseau_report_*"));
                    Assert.Single(Directory.GetFiles(dataFolder, "state_dump_*.json"));
                    dashboard.Close();
                }
                finally
                {
                    plugin.Close(PluginCloseReason.MusicBeeClosing);
                }
            }
        }
    }
}
