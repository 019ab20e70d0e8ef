/*
 * Paints tool strips in dark colors and reuses the menu color table for anything the base renderer
 * still draws from its table. Buttons are filled only while highlighted or pressed, the strip
 * border is left undrawn, and separators are drawn in either orientation.
 */
using System.Drawing;
using System.Windows.Forms;

namespace MusicBeePlugin.Clouseau.UI
{
    /// <summary>
    /// Custom toolstrip renderer for dark theme
    /// </summary>
    internal class DarkToolStripRenderer : ToolStripProfessionalRenderer
    {
        private static readonly Color DarkBackground = Color.FromArgb(45, 45, 48);
        private static readonly Color DarkBorder = Color.FromArgb(67, 67, 70);
        private static readonly Color DarkHover = Color.FromArgb(62, 62, 64);
        
        public DarkToolStripRenderer() : base(new DarkColorTable())
        {
        }
        
        /// <summary>
        /// Only ToolStripButton items are filled. For other item types the cast gives null, both
        /// tests are false and nothing is painted, so the strip background shows through.
        /// Unselected buttons are also left unfilled.
        /// </summary>
        protected override void OnRenderButtonBackground(ToolStripItemRenderEventArgs e)
        {
            var button = e.Item as ToolStripButton;
            var g = e.Graphics;
            var bounds = new Rectangle(Point.Empty, e.Item.Size);
            
            if (button?.Selected == true || button?.Pressed == true)
            {
                using (var brush = new SolidBrush(DarkHover))
                {
                    g.FillRectangle(brush, bounds);
                }
            }
        }
        
        protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e)
        {
            using (var brush = new SolidBrush(DarkBackground))
            {
                e.Graphics.FillRectangle(brush, e.AffectedBounds);
            }
        }
        
        protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e)
        {
            // Don't draw borders for cleaner look
        }
        
        /// <summary>
        /// A vertical separator gets a line at half its width, inset 4 pixels top and bottom. A
        /// horizontal one gets a line at half its height, inset 4 pixels left and right; for a 6 by
        /// 25 vertical separator the line is at x 3 from y 4 to 21.
        /// </summary>
        protected override void OnRenderSeparator(ToolStripSeparatorRenderEventArgs e)
        {
            var g = e.Graphics;
            var bounds = new Rectangle(Point.Empty, e.Item.Size);
            
            using (var pen = new Pen(DarkBorder))
            {
                if (e.Vertical)
                {
                    int x = bounds.Width / 2;
                    g.DrawLine(pen, x, 4, x, bounds.Height - 4);
                }
                else
                {
                    int y = bounds.Height / 2;
                    g.DrawLine(pen, 4, y, bounds.Width - 4, y);
                }
            }
        }
    }
}
