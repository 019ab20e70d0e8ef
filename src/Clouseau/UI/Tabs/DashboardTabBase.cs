using System.Drawing;
using System.Windows.Forms;

namespace MusicBeePlugin.Clouseau.UI.Tabs
{
    /// <summary>
    /// Base of the dashboard's tabs: the dark colours, and a refresh the dashboard calls when the
    /// tab is selected.
    /// </summary>
    public abstract class DashboardTabBase : UserControl
    {
        protected static readonly Color DarkBackground = Color.FromArgb(30, 30, 30);
        protected static readonly Color DarkPanel = Color.FromArgb(45, 45, 48);
        protected static readonly Color DarkText = Color.FromArgb(241, 241, 241);
        protected static readonly Color DarkTextDim = Color.FromArgb(153, 153, 153);

        /// <summary>
        /// Reloads what the tab shows.
        /// </summary>
        public abstract void RefreshData();
    }
}
