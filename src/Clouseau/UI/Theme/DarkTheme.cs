using System;
using System.Drawing;
using System.Windows.Forms;

namespace MusicBeePlugin.Clouseau.UI.Theme
{
    /// <summary>
    /// Dark-themed controls shared by the dashboard's tabs.
    /// </summary>
    public static class DarkTheme
    {
        /// <summary>
        /// A flat dark button that calls onClick when clicked.
        /// </summary>
        public static Button CreateButton(string text, EventHandler onClick)
        {
            var button = new Button
            {
                Text = text,
                BackColor = Color.FromArgb(45, 45, 48),
                ForeColor = Color.FromArgb(241, 241, 241),
                FlatStyle = FlatStyle.Flat
            };
            button.FlatAppearance.BorderColor = Color.FromArgb(67, 67, 70);
            button.FlatAppearance.MouseOverBackColor = Color.FromArgb(62, 62, 64);
            button.Click += onClick;
            return button;
        }
    }
}
