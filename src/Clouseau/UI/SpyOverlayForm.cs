/*
 * Highlights the window or control under the mouse and shows its details next to the cursor. A
 * borderless, topmost form is stretched over the whole virtual screen with a magenta transparency
 * key, so only what it paints is visible. While active, a 50 ms timer asks SpyHelper for the
 * window at the cursor, skips the overlay's own windows and optionally filters to one target
 * window tree. When the handle changes, the tick fetches control info and a parent chain, stores
 * the bounds that OnPaint outlines, and hands the details to a child SpyInfoPanel that draws them.
 * StartSpyMode and StopSpyMode start and stop the timer and reset the cached state.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Collections.Generic;
using System.Windows.Forms;
using NLog;
using MusicBeePlugin.Clouseau.Introspection;

namespace MusicBeePlugin.Clouseau.UI
{
    /// <summary>
    /// Transparent overlay form for Spy++-like window inspection.
    /// Covers the entire screen to allow highlighting controls anywhere.
    /// Modern dark theme with cyan accent.
    /// </summary>
    public class SpyOverlayForm : Form
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        // Dark theme colors
        private static readonly Color HighlightColor = Color.FromArgb(0, 174, 255);
        private static readonly Color HighlightColorAlt = Color.FromArgb(255, 128, 0);
        private static readonly Color InfoPanelBackground = Color.FromArgb(230, 30, 30, 30);
        private static readonly Color InfoPanelBorder = Color.FromArgb(255, 0, 174, 255);
        private static readonly Color InfoPanelText = Color.FromArgb(255, 241, 241, 241);
        private static readonly Color InfoPanelTextDim = Color.FromArgb(255, 153, 153, 153);
        private static readonly Color InfoPanelHeader = Color.FromArgb(255, 100, 200, 255);

        // Window styles
        private const int GWL_EXSTYLE = -20;
        private const int WS_EX_LAYERED = 0x80000;
        private const int WS_EX_TRANSPARENT = 0x20;
        private const int WS_EX_TOOLWINDOW = 0x80;
        private const int WS_EX_NOACTIVATE = 0x08000000;
        private const uint LWA_ALPHA = 0x2;

        [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
        private static extern int GetWindowLong(IntPtr hWnd, int nIndex);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool SetLayeredWindowAttributes(IntPtr hwnd, uint crKey, byte bAlpha, uint dwFlags);

        /// <summary>
        /// Polling period for the cursor; at 50 ms the overlay re-queries about twenty times a
        /// second.
        /// </summary>
        private const int UPDATE_INTERVAL_MS = 50;
        private const int HIGHLIGHT_BORDER_WIDTH = 3;
        private const int INFO_PANEL_WIDTH = 320;
        private const int INFO_PANEL_MAX_HEIGHT = 280;
        /// <summary>
        /// Gap in pixels between the cursor and the panel's near corner; the same amounts are used
        /// when the panel flips to the other side of the cursor.
        /// </summary>
        private const int INFO_PANEL_OFFSET_X = 15;
        private const int INFO_PANEL_OFFSET_Y = 15;

        private System.Windows.Forms.Timer _updateTimer;
        private SpyInfoPanel _infoPanel;
        /// <summary>
        /// Handle seen on the previous tick, so an unchanged handle skips the info queries;
        /// IntPtr.Zero means nothing is cached and forces the next tick to query again.
        /// </summary>
        private IntPtr _lastHighlightedHandle;
        /// <summary>
        /// Screen-coordinate bounds of the outlined control; Rectangle.Empty tells OnPaint to draw
        /// nothing.
        /// </summary>
        private Rectangle _lastHighlightRect;
        private SpyControlInfo _currentControlInfo;
        private List<string> _currentParentChain;
        private bool _isActive;
        private int _currentProcessId;
        /// <summary>
        /// When nonzero, only windows whose root is this handle, or this handle itself, are
        /// highlighted; zero lets every window qualify.
        /// </summary>
        private IntPtr _targetWindowHandle;

        /// <summary>
        /// Event raised when spy mode is toggled
        /// </summary>
        public event EventHandler<bool> SpyModeChanged;

        /// <summary>
        /// Event raised when a control is selected
        /// </summary>
        public event EventHandler<SpyControlInfo> ControlSelected;

        /// <summary>
        /// Gets whether spy mode is currently active
        /// </summary>
        public bool IsSpyModeActive => _isActive;

        /// <summary>
        /// Gets or sets the handle of the window to inspect (filters to only this window tree)
        /// </summary>
        public IntPtr TargetWindowHandle
        {
            get => _targetWindowHandle;
            set => _targetWindowHandle = value;
        }

        /// <summary>
        /// Creates a new spy overlay form
        /// </summary>
        public SpyOverlayForm()
        {
            InitializeForm();
            InitializeInfoPanel();
            InitializeTimer();
            _currentProcessId = System.Diagnostics.Process.GetCurrentProcess().Id;
        }

        private void InitializeForm()
        {
            // Make form transparent and always on top
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            TopMost = true;
            StartPosition = FormStartPosition.Manual;

            // Use magenta as transparency key (common trick)
            BackColor = Color.Magenta;
            // Pixels painted in the key color are not drawn, so the full-screen form shows only
            // the outline and the info panel.
            TransparencyKey = Color.Magenta;

            // Enable double buffering
            DoubleBuffered = true;

            // Cover all screens
            Rectangle virtualScreen = SystemInformation.VirtualScreen;
            // The virtual screen spans all monitors, and its origin is negative when a monitor
            // sits left of or above the primary one; OnPaint subtracts this Location to map screen
            // bounds to client coordinates.
            Location = virtualScreen.Location;
            Size = virtualScreen.Size;

            // Custom, flicker-free painting
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint |
                     ControlStyles.OptimizedDoubleBuffer, true);
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);

            // Set window style to be a tool window (no taskbar entry, no alt-tab)
            int exStyle = GetWindowLong(Handle, GWL_EXSTYLE);
            // Layered plus transparent lets mouse input fall through to the windows being
            // inspected, and no-activate keeps the overlay from taking focus when it is shown.
            exStyle |= WS_EX_TOOLWINDOW | WS_EX_LAYERED | WS_EX_TRANSPARENT | WS_EX_NOACTIVATE;
            SetWindowLong(Handle, GWL_EXSTYLE, exStyle);
        }

        protected override bool ShowWithoutActivation => true;

        private void InitializeInfoPanel()
        {
            _infoPanel = new SpyInfoPanel
            {
                Visible = false,
                Size = new Size(INFO_PANEL_WIDTH, INFO_PANEL_MAX_HEIGHT)
            };
            // As a child control, the panel's Location is in this form's client coordinates, which
            // UpdateInfoPanelPosition relies on.
            Controls.Add(_infoPanel);
        }

        private void InitializeTimer()
        {
            _updateTimer = new System.Windows.Forms.Timer
            {
                Interval = UPDATE_INTERVAL_MS
            };
            _updateTimer.Tick += OnUpdateTimerTick;
        }

        /// <summary>
        /// Starts the spy mode
        /// </summary>
        public void StartSpyMode()
        {
            // A second start is ignored, so the timer start and SpyModeChanged happen once per
            // activation.
            if (_isActive) return;

            _isActive = true;
            // Clearing the cache makes the first tick query whatever is under the cursor, even if
            // it matches the handle from the previous session.
            _lastHighlightedHandle = IntPtr.Zero;
            _lastHighlightRect = Rectangle.Empty;

            // Ensure we're covering the right area
            Rectangle virtualScreen = SystemInformation.VirtualScreen;
            // Bounds are read again because the virtual screen can change between sessions, for
            // example when a monitor is attached.
            Location = virtualScreen.Location;
            Size = virtualScreen.Size;

            Show();
            _updateTimer.Start();

            // Raised after Show and the timer start; SpyToolbar uses it to restyle its button and
            // label.
            SpyModeChanged?.Invoke(this, true);
            Logger.Info("Spy mode started");
        }

        /// <summary>
        /// Stops the spy mode
        /// </summary>
        public void StopSpyMode()
        {
            if (!_isActive) return;

            // Clearing _isActive makes both OnUpdateTimerTick and OnPaint return at once; stopping
            // the timer and hiding then end polling and drawing.
            _isActive = false;
            _updateTimer.Stop();
            Hide();

            _lastHighlightedHandle = IntPtr.Zero;
            _lastHighlightRect = Rectangle.Empty;
            // Cached details are dropped so a later start cannot show stale data before its first
            // query.
            _currentControlInfo = null;
            _currentParentChain = null;

            SpyModeChanged?.Invoke(this, false);
            Logger.Info("Spy mode stopped");
        }

        /// <summary>
        /// Toggles spy mode on/off
        /// </summary>
        public void ToggleSpyMode()
        {
            if (_isActive)
                StopSpyMode();
            else
                StartSpyMode();
        }

        private void OnUpdateTimerTick(object sender, EventArgs e)
        {
            if (!_isActive) return;

            try
            {
                Point cursorPos = SpyHelper.GetCursorPosition();
                IntPtr hwnd = SpyHelper.GetDeepestWindowAtPoint(cursorPos);

                // Skip our own windows
                if (IsOwnWindow(hwnd))
                {
                    return;
                }

                // If target window is set, only show controls within that window tree
                if (_targetWindowHandle != IntPtr.Zero)
                {
                    IntPtr hwndRoot = SpyHelper.GetRootWindow(hwnd);
                    // A window counts as inside the target when its root window is the target or
                    // it is the target itself.
                    if (hwndRoot != _targetWindowHandle && hwnd != _targetWindowHandle)
                    {
                        // Control is outside target window, clear highlight
                        if (_lastHighlightedHandle != IntPtr.Zero)
                        {
                            _lastHighlightedHandle = IntPtr.Zero;
                            _lastHighlightRect = Rectangle.Empty;
                            _currentControlInfo = null;
                            _infoPanel.Visible = false;
                            Invalidate();
                        }
                        return;
                    }
                }

                // Check if this is a different window than last time
                if (hwnd == _lastHighlightedHandle)
                {
                    // Same window, just update info panel position
                    UpdateInfoPanelPosition(cursorPos);
                    return;
                }

                // The handle is cached before the queries, so when GetControlInfo returns null the
                // same window is not queried again until the cursor leaves it; an exception
                // instead resets the cache in the catch block.
                _lastHighlightedHandle = hwnd;

                // Get control info
                _currentControlInfo = SpyHelper.GetControlInfo(hwnd);
                // A null result hides the outline and panel while the handle stays cached.
                if (_currentControlInfo != null)
                {
                    // Update highlight rectangle
                    _lastHighlightRect = _currentControlInfo.ScreenBounds;

                    // Get parent chain for managed controls
                    if (_currentControlInfo.ManagedControl != null)
                    {
                        // Managed controls yield a ready list of strings; native windows yield
                        // entries that are flattened below into the same string form.
                        _currentParentChain = SpyHelper.GetParentChain(_currentControlInfo.ManagedControl);
                    }
                    else
                    {
                        // For native windows, get the window parent chain
                        _currentParentChain = new List<string>();
                        var nativeParents = SpyHelper.GetParentChain(hwnd);
                        foreach (var parent in nativeParents)
                        {
                            // Each native parent becomes its display name followed by its type
                            // name in parentheses.
                            _currentParentChain.Add($"{parent.DisplayName} ({parent.DisplayTypeName})");
                        }
                    }

                    // Update info panel
                    _infoPanel.SetControlInfo(_currentControlInfo, _currentParentChain);
                    // The panel is moved before it is made visible, so it first appears beside the
                    // cursor rather than at its previous location.
                    UpdateInfoPanelPosition(cursorPos);
                    _infoPanel.Visible = true;
                }
                else
                {
                    _lastHighlightRect = Rectangle.Empty;
                    _infoPanel.Visible = false;
                }

                // One Invalidate repaints the whole form, erasing the old outline and drawing the
                // new one in OnPaint.
                Invalidate();
            }
            catch (Exception ex)
            {
                // Logged at Trace level and swallowed, so a window that vanishes mid-query skips a
                // single tick instead of raising an error every 50 ms. The old outline is removed
                // and the handle forgotten, so the next tick queries the window again.
                Logger.Trace($"Error in spy update: {ex.Message}");
                _lastHighlightedHandle = IntPtr.Zero;
                _lastHighlightRect = Rectangle.Empty;
                _infoPanel.Visible = false;
                Invalidate();
            }
        }

        /// <summary>
        /// Returns true for the overlay, its info panel and any managed control whose parent chain
        /// reaches this form; IntPtr.Zero and handles with no managed Control in this process, such
        /// as other processes' windows, give false.
        /// </summary>
        private bool IsOwnWindow(IntPtr hwnd)
        {
            if (hwnd == IntPtr.Zero) return false;
            if (hwnd == Handle) return true;
            if (_infoPanel != null && hwnd == _infoPanel.Handle) return true;

            // Check if it's a child of our form
            Control control = Control.FromHandle(hwnd);
            if (control != null)
            {
                Control current = control;
                while (current != null)
                {
                    if (current == this) return true;
                    current = current.Parent;
                }
            }

            return false;
        }

        /// <summary>
        /// Places the panel 15 px right of and below the cursor, and flips it to the left or above
        /// when it would cross the right or bottom edge of the virtual screen. The edge test uses
        /// screen coordinates while the final position is in client coordinates. Example with the
        /// form at (0,0) on a 1920-wide screen: a cursor at X 1800 gives a right edge of
        /// 1800+15+320 = 2135, past 1920, so X becomes 1800-15-320 = 1465.
        /// </summary>
        private void UpdateInfoPanelPosition(Point cursorPos)
        {
            Point panelPos = PointToClient(cursorPos);

            // Offset from cursor
            int x = panelPos.X + INFO_PANEL_OFFSET_X;
            int y = panelPos.Y + INFO_PANEL_OFFSET_Y;

            // Keep panel on screen
            Rectangle workingArea = SystemInformation.VirtualScreen;
            Rectangle newPanelRect = new Rectangle(cursorPos.X + INFO_PANEL_OFFSET_X,
                                                   cursorPos.Y + INFO_PANEL_OFFSET_Y,
                                                   _infoPanel.Width, _infoPanel.Height);

            // Adjust if panel would go off screen
            if (newPanelRect.Right > workingArea.Right)
            {
                x = panelPos.X - INFO_PANEL_OFFSET_X - _infoPanel.Width;
            }
            if (newPanelRect.Bottom > workingArea.Bottom)
            {
                y = panelPos.Y - INFO_PANEL_OFFSET_Y - _infoPanel.Height;
            }

            _infoPanel.Location = new Point(x, y);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);

            // Nothing is drawn while inactive or when no bounds are cached, which leaves the form
            // fully see-through.
            if (!_isActive || _lastHighlightRect.IsEmpty) return;

            // Example of the conversion below: with a monitor left of the primary the form may sit
            // at X -1920, so a control at screen X -100 is drawn at client X 1820.
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;

            // Convert screen coordinates to form coordinates
            Rectangle formRect = new Rectangle(
                _lastHighlightRect.X - Location.X,
                _lastHighlightRect.Y - Location.Y,
                _lastHighlightRect.Width,
                _lastHighlightRect.Height);

            // Draw highlight border
            using (Pen highlightPen = new Pen(HighlightColor, HIGHLIGHT_BORDER_WIDTH))
            {
                highlightPen.DashStyle = DashStyle.Solid;
                // The 3 px pen is centered on the rectangle edge, so the stroke covers about a
                // pixel inside and outside the control's bounds.
                g.DrawRectangle(highlightPen, formRect);
            }

            // Draw inner border for better visibility
            using (Pen innerPen = new Pen(Color.FromArgb(100, HighlightColor), 1f))
            {
                Rectangle innerRect = formRect;
                // Inflating by -3 moves each side in by 3, so width and height drop by 6; a
                // control 5 px wide would go negative, and the inner line is then skipped.
                innerRect.Inflate(-HIGHLIGHT_BORDER_WIDTH, -HIGHLIGHT_BORDER_WIDTH);
                if (innerRect.Width > 0 && innerRect.Height > 0)
                {
                    g.DrawRectangle(innerPen, innerRect);
                }
            }

            // Draw corner markers
            DrawCornerMarkers(g, formRect, HighlightColor);
        }

        /// <summary>
        /// Draws an L-shaped bracket at each corner, 8 px long and 3 px thick, starting about one
        /// pixel outside the edge so it overlaps the border stroke; markerSize sets the arm length
        /// while the thickness stays 3 in every call.
        /// </summary>
        private void DrawCornerMarkers(Graphics g, Rectangle rect, Color color)
        {
            int markerSize = 8;
            using (SolidBrush brush = new SolidBrush(color))
            {
                // Top-left
                g.FillRectangle(brush, rect.Left - 1, rect.Top - 1, markerSize, 3);
                g.FillRectangle(brush, rect.Left - 1, rect.Top - 1, 3, markerSize);

                // Top-right
                g.FillRectangle(brush, rect.Right - markerSize + 1, rect.Top - 1, markerSize, 3);
                g.FillRectangle(brush, rect.Right - 2, rect.Top - 1, 3, markerSize);

                // Bottom-left
                g.FillRectangle(brush, rect.Left - 1, rect.Bottom - 2, markerSize, 3);
                g.FillRectangle(brush, rect.Left - 1, rect.Bottom - markerSize + 1, 3, markerSize);

                // Bottom-right
                g.FillRectangle(brush, rect.Right - markerSize + 1, rect.Bottom - 2, markerSize, 3);
                g.FillRectangle(brush, rect.Right - 2, rect.Bottom - markerSize + 1, 3, markerSize);
            }
        }

        /// <summary>
        /// The timer is stopped and disposed before the base dispose so it cannot tick on a
        /// disposed form; the panel releases its fonts through its own Dispose.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _updateTimer?.Stop();
                _updateTimer?.Dispose();
                _infoPanel?.Dispose();
            }
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// Info panel showing control details in Spy++ style
    /// </summary>
    internal class SpyInfoPanel : Control
    {
        /// <summary>
        /// Holds the references passed to SetControlInfo without copying them; a null info draws
        /// only the background and border.
        /// </summary>
        private SpyControlInfo _controlInfo;
        private List<string> _parentChain;
        /// <summary>
        /// Created once in the constructor and owned by the panel until Dispose.
        /// </summary>
        private Font _headerFont;
        private Font _normalFont;
        private Font _smallFont;

        // Dark theme colors
        private static readonly Color BackgroundColor = Color.FromArgb(245, 30, 30, 30);
        private static readonly Color BorderColor = Color.FromArgb(255, 0, 174, 255);
        private static readonly Color TextColor = Color.FromArgb(255, 241, 241, 241);
        private static readonly Color TextDimColor = Color.FromArgb(255, 153, 153, 153);
        private static readonly Color HeaderColor = Color.FromArgb(255, 100, 200, 255);
        private static readonly Color TypeColor = Color.FromArgb(255, 78, 201, 176);
        private static readonly Color ValueColor = Color.FromArgb(255, 206, 145, 120);

        public SpyInfoPanel()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint |
                     ControlStyles.OptimizedDoubleBuffer, true);

            _headerFont = new Font("Segoe UI", 10, FontStyle.Bold);
            _normalFont = new Font("Consolas", 9);
            _smallFont = new Font("Consolas", 8);
        }

        /// <summary>
        /// Only stores the data and invalidates; all drawing happens in OnPaint.
        /// </summary>
        public void SetControlInfo(SpyControlInfo info, List<string> parentChain)
        {
            _controlInfo = info;
            _parentChain = parentChain;
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);

            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

            // Draw background
            using (SolidBrush bgBrush = new SolidBrush(BackgroundColor))
            {
                g.FillRectangle(bgBrush, ClientRectangle);
            }

            // Draw border
            using (Pen borderPen = new Pen(BorderColor, 2))
            {
                // The 2 px pen is inset by one pixel and the size reduced by 3 so the whole stroke
                // stays inside the client area.
                g.DrawRectangle(borderPen, 1, 1, Width - 3, Height - 3);
            }

            if (_controlInfo == null) return;

            // y is a running position: each row adds its own height, 22 after the header, 16 per
            // property through DrawProperty, and 14 and 13 in the parent list.
            int y = 8;
            const int x = 10;

            // Header - Control Type
            using (SolidBrush headerBrush = new SolidBrush(HeaderColor))
            {
                // Managed controls show their type name; native windows show their window class
                // name.
                string typeName = _controlInfo.IsManagedControl ? _controlInfo.DisplayTypeName : _controlInfo.ClassName;
                g.DrawString(typeName, _headerFont, headerBrush, x, y);
            }
            y += 22;

            // Separator line
            using (Pen sepPen = new Pen(Color.FromArgb(100, BorderColor)))
            {
                g.DrawLine(sepPen, x, y, Width - x, y);
            }
            y += 8;

            // Control Name
            y = DrawProperty(g, "Name:", _controlInfo.DisplayName, x, y);

            // Window Text (for controls that have it)
            if (!string.IsNullOrEmpty(_controlInfo.WindowText) && _controlInfo.WindowText.Length < 40)
            {
                // Text of 40 characters or more is skipped entirely. Line breaks are flattened,
                // then anything over 35 characters is cut to 32 plus an ellipsis, so a
                // 38-character title becomes 35 characters.
                string text = _controlInfo.WindowText.Replace("\r", "").Replace("\n", " ");
                if (text.Length > 35) text = text.Substring(0, 32) + "...";
                y = DrawProperty(g, "Text:", text, x, y);
            }

            // Size
            y = DrawProperty(g, "Size:", $"{_controlInfo.ScreenBounds.Width} x {_controlInfo.ScreenBounds.Height}", x, y);

            // Location
            y = DrawProperty(g, "Location:", $"{_controlInfo.ScreenBounds.X}, {_controlInfo.ScreenBounds.Y}", x, y);

            // Visible
            y = DrawProperty(g, "Visible:", _controlInfo.IsVisible.ToString(), x, y);

            // Enabled
            y = DrawProperty(g, "Enabled:", _controlInfo.IsEnabled.ToString(), x, y);

            // Handle
            y = DrawProperty(g, "Handle:", $"0x{_controlInfo.Handle.ToInt64():X8}", x, y);

            y += 4;

            // Parent Chain
            if (_parentChain != null && _parentChain.Count > 1)
            {
                using (Pen sepPen = new Pen(Color.FromArgb(100, BorderColor)))
                {
                    g.DrawLine(sepPen, x, y, Width - x, y);
                }
                y += 6;

                using (SolidBrush dimBrush = new SolidBrush(TextDimColor))
                {
                    g.DrawString("Parent Chain:", _smallFont, dimBrush, x, y);
                }
                y += 14;

                // Entry 0 is never drawn, so the section needs at least two entries; entries 1 to
                // 4 at most are shown, each indented two more spaces. Example: a chain of 8 shows
                // entries 1 to 4, then "... +3 more" for entries 5 to 7.
                for (int i = 1; i < Math.Min(_parentChain.Count, 5); i++) // Show up to 4 parents
                {
                    string indent = new string(' ', (i - 1) * 2) + "> ";
                    string parentName = _parentChain[i];
                    if (parentName.Length > 35) parentName = parentName.Substring(0, 32) + "...";

                    using (SolidBrush dimBrush = new SolidBrush(TextDimColor))
                    {
                        g.DrawString(indent + parentName, _smallFont, dimBrush, x, y);
                    }
                    y += 13;
                }

                if (_parentChain.Count > 5)
                {
                    using (SolidBrush dimBrush = new SolidBrush(TextDimColor))
                    {
                        g.DrawString($"  ... +{_parentChain.Count - 5} more", _smallFont, dimBrush, x, y);
                    }
                }
            }
        }

        /// <summary>
        /// Draws the label in the dim color and the value 4 px past the label's measured width,
        /// then returns y advanced by a fixed 16 px row height whatever the font metrics.
        /// </summary>
        private int DrawProperty(Graphics g, string label, string value, int x, int y)
        {
            using (SolidBrush labelBrush = new SolidBrush(TextDimColor))
            using (SolidBrush valueBrush = new SolidBrush(ValueColor))
            {
                g.DrawString(label, _normalFont, labelBrush, x, y);
                SizeF labelSize = g.MeasureString(label, _normalFont);
                g.DrawString(value, _normalFont, valueBrush, x + labelSize.Width + 4, y);
            }
            return y + 16;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _headerFont?.Dispose();
                _normalFont?.Dispose();
                _smallFont?.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
