/*
 * Checks the Windows Forms tools. It covers how the log panels draw and hold back entries, and how
 * the event inspector, reflection explorer and menu walker find handlers. It also covers how the
 * method invoker form runs a chosen method and how the spy tab fills its tree. Controls sit in
 * real, shown forms so that docking takes effect, and layout checks go through
 * AssertFillsOnlyFreeSpace. Private members are reached by reflection.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using MusicBeePlugin;
using MusicBeePlugin.Clouseau.Introspection;
using MusicBeePlugin.Clouseau.Logging;
using MusicBeePlugin.Clouseau.UI;
using MusicBeePlugin.Clouseau.UI.Tabs;
using mb_clouseau.Managers;
using Xunit;
using static MusicBeePlugin.Plugin;

namespace Clouseau.Tests
{
    public class UiTests
    {
        /// <summary>
        /// An empty handler whose method name is what the handler lookups are matched against.
        /// </summary>
        private static void Handler(object sender, EventArgs e) { }

        /// <summary>The Fill-docked control overlaps none of its visible docked siblings.</summary>
        private static void AssertFillsOnlyFreeSpace(Control fill)
        {
            Assert.Equal(DockStyle.Fill, fill.Dock);
            foreach (Control sibling in fill.Parent.Controls)
            {
                // Bounds are in the parent's coordinates, so siblings compare directly; hidden
                // siblings take no docking space and undocked ones are outside dock layout, so
                // both are skipped.
                if (sibling != fill && sibling.Visible && sibling.Dock != DockStyle.None)
                    Assert.False(fill.Bounds.IntersectsWith(sibling.Bounds), $"{fill.GetType().Name} overlaps {sibling.GetType().Name}");
            }
            // A Fill control squeezed to zero height would overlap nothing yet show nothing, so
            // its height is checked too.
            Assert.True(fill.Height > 0);
        }

        private static Form Host(Control content)
        {
            // Showing the form creates the handles and runs layout, which the bounds checks need.
            var form = new Form { Size = new Size(1200, 800) };
            content.Dock = DockStyle.Fill;
            form.Controls.Add(content);
            form.Show();
            return form;
        }

        [Fact]
        public void DockPanel_DrawsErrorsInTheirColour()
        {
            // The panel is built with placeholder delegates and a default API struct, and only its
            // list box drawing is used here.
            var panel = new LogViewerPanelControl(() => null, () => new StateManager(), default(MusicBeeApiInterface), null, null);
            var list = DashboardTests.Find<ListBox>(panel);
            list.Items.Add(new LogDisplayEntry { Timestamp = DateTime.Now, Category = "System", Level = "Error", Message = "broken" });

            using (var bitmap = new Bitmap(400, 20))
            using (var g = Graphics.FromImage(bitmap))
            {
                var args = new DrawItemEventArgs(g, list.Font, new Rectangle(0, 0, 400, 20), 0, DrawItemState.None, Color.Red, Color.Black);
                // OnDrawItem is protected, so reflection is used to paint the single Error entry
                // onto the 400 by 20 bitmap.
                typeof(ListBox).GetMethod("OnDrawItem", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(list, new object[] { args });

                Assert.Equal(DrawMode.OwnerDrawFixed, list.DrawMode);
                var pixels = Enumerable.Range(0, 400).SelectMany(x => Enumerable.Range(0, 20).Select(y => bitmap.GetPixel(x, y)));
                // A pixel with red above 200 and green and blue below 140 shows the entry was
                // drawn in a red tone.
                Assert.Contains(pixels, p => p.R > 200 && p.G < 140 && p.B < 140);
            }
        }

        [Fact]
        public void EventInspector_ShowsStatusAndHandlersOfATargetForm()
        {
            using (var target = new Form())
            {
                var button = new Button { Name = "playButton" };
                button.Click += Handler;
                target.Controls.Add(button);

                var handlers = new EventInspector().GetEventHandlers(button);
                Assert.Contains(handlers, h => h.EventName == "Click" && h.HandlerMethodName.Contains(nameof(Handler)));

                using (var form = new EventInspectorForm(target))
                {
                    form.Show();
                    var status = DashboardTests.Find<StatusStrip>(form).Items[0];
                    // The status strip's first item reports on the target form's controls.
                    Assert.StartsWith("Controls: ", status.Text);

                    AssertFillsOnlyFreeSpace(DashboardTests.Find<TreeView>(form));
                    AssertFillsOnlyFreeSpace(DashboardTests.Find<ListView>(form));
                }
            }
        }

        [Fact]
        public void ReflectionExplorerAndMenuWalker_FindClickHandlers()
        {
            var button = new Button();
            button.Click += Handler;
            Assert.Contains(new ReflectionExplorer().GetEventHandlers(button), h => h.EventName == "Click" && h.HandlerMethod.Name == nameof(Handler));

            using (var form = new Form())
            {
                var menu = new MenuStrip();
                var file = new ToolStripMenuItem("File");
                file.DropDownItems.Add(new ToolStripMenuItem("Open", null, Handler));
                menu.Items.Add(file);
                form.Controls.Add(menu);
                form.MainMenuStrip = menu;

                // GetMenuItems reaches items nested in drop-downs, since Open sits under File.
                var open = new MenuWalker().GetMenuItems(form).Single(i => i.Text == "Open");
                Assert.True(open.HasClickHandler);
                Assert.Equal(nameof(Handler), open.ClickHandler.Name);
                var explored = new ReflectionExplorer().GetMenuItems(menu);
                Assert.Equal(nameof(Handler), explored.Single(i => i.Text == "Open").ClickHandler?.Name);

                // A handler that throws part way has run once, and is not run again.
                var calls = 0;
                var failing = new ToolStripMenuItem("Fail", null, (s, e) => { calls++; throw new InvalidOperationException(); });
                file.DropDownItems.Add(failing);
                // InvokeMenuItem reports the exception by returning false, so it does not escape
                // into the test.
                Assert.False(new MenuWalker().InvokeMenuItem(failing));
                Assert.Equal(1, calls);
            }
        }

        [Fact]
        public void MethodInvoker_InvokesSelectedOverloadAndLogsIt()
        {
            var logger = new EventLogger(new FakeApi().Build());
            using (var form = new MethodInvokerForm(logger))
            {
                form.Show();
                var max = new MusicBeePlugin.Clouseau.Introspection.MethodInvoker()
                    .GetMethodDisplayInfo(typeof(Math).GetMethod("Max", new[] { typeof(int), typeof(int) }));
                // SelectMethod is private; it is given Math.Max(int, int) and its declaring type,
                // and the test expects one text box per parameter.
                typeof(MethodInvokerForm).GetMethod("SelectMethod", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(form, new object[] { max, typeof(Math) });
                var inputs = PluginTests.Field<Panel>(form, "_parametersPanel").Controls.OfType<TextBox>().ToList();
                inputs[0].Text = "3";
                inputs[1].Text = "7";

                PluginTests.Field<Button>(form, "_invokeButton").PerformClick();

                // Max(3, 7) is 7, so the result text must end with it.
                Assert.EndsWith("7", PluginTests.Field<RichTextBox>(form, "_resultTextBox").Text);
                var entry = Assert.Single(logger.Buffer.GetAll());
                Assert.Equal("MethodInvocation", entry.EventType);
                Assert.Equal(true, entry.Context["Success"]);

                AssertFillsOnlyFreeSpace(DashboardTests.Find<TreeView>(form));
                var result = DashboardTests.Find<RichTextBox>(form).Parent;
                AssertFillsOnlyFreeSpace(result);
                var title = result.Parent.Controls.OfType<Label>().Single(l => l.Text == "Method Details");
                // The "Method Details" label must sit at the very top of its container's display
                // area, above the docked result panel.
                Assert.Equal(result.Parent.DisplayRectangle.Top, title.Top);
            }
        }

        [Fact]
        public void LogViewerPanel_ShowsEntriesFromThePauseWhenUnpaused()
        {
            using (var form = Host(new LogViewerPanel()))
            {
                var panel = (LogViewerPanel)form.Controls[0];
                var list = DashboardTests.Find<ListView>(panel);
                // Copy All Visible is clicked while the list is still empty, and an exception
                // there would fail the test.
                list.ContextMenuStrip.Items.OfType<ToolStripMenuItem>().Single(i => i.Text == "Copy All Visible").PerformClick();
                panel.AddEntry("Player", "Info", "TrackChanged", "first");
                var pause = DashboardTests.Find<CheckBox>(panel);
                Assert.Equal("Pause", pause.Text);

                pause.Checked = true;
                panel.AddEntry("Player", "Info", "TrackChanged", "during pause");
                // While the panel is paused, the new entry is held back, so only the first one is
                // counted.
                Assert.Equal(1, panel.FilteredCount);
                pause.Checked = false;

                Assert.Equal(2, panel.FilteredCount);
                var header = PluginTests.Field<Panel>(panel, "_headerPanel");
                // The title header must end above the filter toolbar that holds the Pause box.
                Assert.True(header.Bottom <= pause.Parent.Top, "title header above the filter toolbar");
                AssertFillsOnlyFreeSpace(list);
            }
        }

        [Fact]
        public void SpyTab_TreeIsNotCoveredAndListsAssemblyTypesOnce()
        {
            using (var form = Host(new SpyTab(new ReflectionExplorer())))
            {
                var tree = DashboardTests.Find<TreeView>(form);
                AssertFillsOnlyFreeSpace(tree);

                // Selecting an assembly again lists its types once, without the placeholder.
                DashboardTests.Find<ToolStrip>(form).Items.OfType<ToolStripComboBox>().Single().SelectedItem = "Assemblies";
                var assembly = tree.Nodes.Cast<TreeNode>().SelectMany(n => n.Nodes.Cast<TreeNode>()).First(n => n.Text.StartsWith("mb_clouseau"));
                tree.SelectedNode = assembly;
                var count = assembly.Nodes.Count;
                // Moving to the parent and back selects the assembly a second time.
                tree.SelectedNode = assembly.Parent;
                tree.SelectedNode = assembly;
                Assert.Equal(count, assembly.Nodes.Count);
                Assert.DoesNotContain(assembly.Nodes.Cast<TreeNode>(), n => n.Text == "Loading...");
            }
        }
    }
}
