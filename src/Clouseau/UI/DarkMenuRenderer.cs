/*
 * Paints menus in fixed dark colors. A ToolStripProfessionalRenderer subclass is paired with a
 * color table: the table supplies colors for the parts the base renderer still paints itself,
 * while the overrides paint item backgrounds, the strip background, its border and separators
 * directly. Both classes keep their own copies of the same color values, so changing a color means
 * editing it in each class to keep the two matching.
 */
using System.Drawing;
using System.Windows.Forms;

namespace MusicBeePlugin.Clouseau.UI
{
    /// <summary>
    /// Custom menu renderer for dark theme
    /// </summary>
    internal class DarkMenuRenderer : ToolStripProfessionalRenderer
    {
        private static readonly Color DarkBackground = Color.FromArgb(45, 45, 48);
        private static readonly Color DarkBorder = Color.FromArgb(67, 67, 70);
        private static readonly Color DarkText = Color.FromArgb(241, 241, 241);
        private static readonly Color DarkHover = Color.FromArgb(62, 62, 64);
        private static readonly Color DarkSelected = Color.FromArgb(51, 51, 51);
        
        /// <summary>
        /// The base renderer reads this table for any element the overrides below do not handle,
        /// such as the image margin and item borders.
        /// </summary>
        public DarkMenuRenderer() : base(new DarkColorTable())
        {
        }
        
        /// <summary>
        /// Fills the whole item with the hover color when it is highlighted or held down, and with
        /// the background color otherwise, so unhighlighted items also cover whatever was painted
        /// beneath them.
        /// </summary>
        protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e)
        {
            var item = e.Item;
            var g = e.Graphics;
            // Item graphics use item-local coordinates, so the rectangle starts at 0,0 rather than
            // at the item's position on the strip.
            var bounds = new Rectangle(Point.Empty, item.Size);
            
            if (item.Selected || item.Pressed)
            {
                using (var brush = new SolidBrush(DarkHover))
                {
                    g.FillRectangle(brush, bounds);
                }
            }
            else
            {
                using (var brush = new SolidBrush(DarkBackground))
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
            using (var pen = new Pen(DarkBorder))
            {
                // Width and height are reduced by one because DrawRectangle draws its outline one
                // pixel past the given size; for a 200 by 100 strip the border runs from 0,0 to
                // 199,99 and stays visible.
                e.Graphics.DrawRectangle(pen, 0, 0, e.AffectedBounds.Width - 1, e.AffectedBounds.Height - 1);
            }
        }
        
        protected override void OnRenderSeparator(ToolStripSeparatorRenderEventArgs e)
        {
            var g = e.Graphics;
            var bounds = new Rectangle(Point.Empty, e.Item.Size);
            
            using (var pen = new Pen(DarkBorder))
            {
                // One horizontal line at half the item height, inset 4 pixels at each end; for a
                // separator 180 wide and 7 high it runs from x 4 to 176 at y 3 (integer division).
                int y = bounds.Height / 2;
                g.DrawLine(pen, 4, y, bounds.Width - 4, y);
            }
        }
    }
    
    /// <summary>
    /// Color table for dark theme menus
    /// </summary>
    internal class DarkColorTable : ProfessionalColorTable
    {
        private static readonly Color DarkBackground = Color.FromArgb(45, 45, 48);
        private static readonly Color DarkBorder = Color.FromArgb(67, 67, 70);
        private static readonly Color DarkHover = Color.FromArgb(62, 62, 64);
        
        /// <summary>
        /// Both gradient ends get the same value as the flat color, so the base renderer paints
        /// selected items and the strip as solid fills with no visible gradient.
        /// </summary>
        public override Color MenuItemSelected => DarkHover;
        public override Color MenuItemSelectedGradientBegin => DarkHover;
        public override Color MenuItemSelectedGradientEnd => DarkHover;
        public override Color MenuItemBorder => DarkBorder;
        public override Color MenuBorder => DarkBorder;
        public override Color MenuStripGradientBegin => DarkBackground;
        public override Color MenuStripGradientEnd => DarkBackground;
        public override Color ToolStripDropDownBackground => DarkBackground;
        public override Color ImageMarginGradientBegin => DarkBackground;
        public override Color ImageMarginGradientMiddle => DarkBackground;
        public override Color ImageMarginGradientEnd => DarkBackground;
        public override Color SeparatorDark => DarkBorder;
        public override Color SeparatorLight => DarkBorder;
    }
}
