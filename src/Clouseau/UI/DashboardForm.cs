/*
 * All wiring is done in the constructor, over services the plug-in creates and passes in. The
 * Tools items open a new window on each click. The Export items run through ShowWrittenFile, which
 * reports either the returned path or the exception's message. Switching tabs asks the selected
 * page's DashboardTabBase content to reload.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using MusicBeePlugin.Clouseau.Core;
using MusicBeePlugin.Clouseau.Introspection;
using MusicBeePlugin.Clouseau.Logging;
using MusicBeePlugin.Clouseau.UI.Tabs;

namespace MusicBeePlugin.Clouseau.UI
{
    /// <summary>
    /// Clouseau's dashboard: the session's events and the Spy tab, with the inspector tools and
    /// exports in its menu.
    /// </summary>
    public class DashboardForm : Form
    {
        private static readonly Color DarkBackground = Color.FromArgb(30, 30, 30);
        private static readonly Color DarkText = Color.FromArgb(241, 241, 241);

        public DashboardForm(EventLogger eventLogger, ReflectionExplorer reflectionExplorer,
            ReportGenerator reportGenerator, StateDumper stateDumper)
        {
            Text = "Clouseau Dashboard";
            Size = new Size(1200, 800);
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = DarkBackground;
            ForeColor = DarkText;

            var tools = new ToolStripMenuItem("Tools") { ForeColor = DarkText };
            // FindMainForm is called at click time, so each inspector window opens over whatever
            // form it returns then.
            tools.DropDownItems.Add(new ToolStripMenuItem("Event Inspector", null, (s, e) =>
                new EventInspectorForm(reflectionExplorer.FindMainForm()).Show()) { ForeColor = DarkText });
            tools.DropDownItems.Add(new ToolStripMenuItem("Method Invoker", null, (s, e) =>
                new MethodInvokerForm(eventLogger).Show()) { ForeColor = DarkText });

            var export = new ToolStripMenuItem("Export") { ForeColor = DarkText };
            // Both exports run synchronously in the click handler, so the dashboard does not
            // respond until the file is written.
            export.DropDownItems.Add(new ToolStripMenuItem("Full Report", null, (s, e) =>
                ShowWrittenFile(() => reportGenerator.GenerateFullReport())) { ForeColor = DarkText });
            export.DropDownItems.Add(new ToolStripMenuItem("Dump State", null, (s, e) =>
                ShowWrittenFile(stateDumper.DumpState)) { ForeColor = DarkText });

            var menu = new MenuStrip { Renderer = new DarkMenuRenderer() };
            menu.Items.AddRange(new ToolStripItem[] { tools, export });
            // Mono's drop-downs don't take their owner's renderer by themselves.
            tools.DropDown.Renderer = export.DropDown.Renderer = menu.Renderer;

            // The panel's own dashboard button is hidden here, since this panel already sits
            // inside the dashboard.
            var eventsPanel = new LogViewerPanel { Dock = DockStyle.Fill, ShowDashboardButton = false };
            eventsPanel.BindToEventLogger(eventLogger);

            var tabs = new TabControl { Dock = DockStyle.Fill };
            tabs.TabPages.Add(CreatePage("Events", eventsPanel));
            tabs.TabPages.Add(CreatePage("Spy", new SpyTab(reflectionExplorer) { Dock = DockStyle.Fill }));
            // Only the first DashboardTabBase among the page's direct controls is refreshed. A
            // page with no such control is left as it is. The event does not fire for the tab that
            // is selected when the form opens.
            tabs.SelectedIndexChanged += (s, e) =>
                tabs.SelectedTab?.Controls.OfType<DashboardTabBase>().FirstOrDefault()?.RefreshData();

            // The last added control is docked first, so the menu takes the top before the tabs fill.
            Controls.Add(tabs);
            Controls.Add(menu);
            MainMenuStrip = menu;
        }

        private static TabPage CreatePage(string title, Control content)
        {
            var page = new TabPage(title) { BackColor = DarkBackground, ForeColor = DarkText };
            page.Controls.Add(content);
            return page;
        }

        /// <summary>
        /// Runs an export and shows the path it wrote, or its failure.
        /// </summary>
        private void ShowWrittenFile(Func<string> write)
        {
            try
            {
                // write() runs before the message text is built. If it throws, no path is shown;
                // the catch displays only the exception's message.
                MessageBox.Show(this, "Written to:\n" + write(), Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
