/*
 * Shows a small draggable, topmost toolbar that turns the inspection overlay on and off and closes
 * it. The toolbar creates and owns one SpyOverlayForm, passing the optional target window through.
 * It listens to the overlay's SpyModeChanged event to restyle the toggle button and status label,
 * so the display follows the overlay's actual state. Closing stops spy mode, raises ToolbarClosed,
 * then closes the form; disposing unhooks the event and disposes the overlay.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using NLog;

namespace MusicBeePlugin.Clouseau.UI
{
    /// <summary>
    /// Small toolbar form with Spy mode toggle button.
    /// Modern dark theme with cyan accent.
    /// </summary>
    public class SpyToolbar : Form
    {
        private Button _toggleButton;
        private Button _closeButton;
        private Label _statusLabel;
        /// <summary>
        /// Owned by the toolbar: created in the constructor and disposed in Dispose.
        /// </summary>
        private SpyOverlayForm _overlayForm;
        private bool _isDragging;
        /// <summary>
        /// Client point where the left button went down; it stays under the cursor while dragging.
        /// </summary>
        private Point _dragOffset;

        // Dark theme colors
        private static readonly Color DarkBackground = Color.FromArgb(45, 45, 48);
        private static readonly Color DarkBorder = Color.FromArgb(0, 174, 255);
        private static readonly Color DarkText = Color.FromArgb(241, 241, 241);

        /// <summary>
        /// Event raised when toolbar is closed
        /// </summary>
        public event EventHandler ToolbarClosed;

        /// <summary>
        /// Gets the overlay form
        /// </summary>
        public SpyOverlayForm OverlayForm => _overlayForm;

        /// <summary>
        /// Creates a new spy toolbar
        /// </summary>
        /// <param name="targetWindow">Optional window handle to inspect (only show controls in this window)</param>
        public SpyToolbar(IntPtr targetWindow = default)
        {
            // InitializeForm must run before InitializeControls because the close button's X is
            // computed from Width, which InitializeForm sets to 200, giving 172.
            InitializeForm();
            InitializeControls();
            // A default handle of IntPtr.Zero leaves the overlay unfiltered.
            _overlayForm = new SpyOverlayForm { TargetWindowHandle = targetWindow };
            _overlayForm.SpyModeChanged += OnSpyModeChanged;
        }

        private void InitializeForm()
        {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            TopMost = true;
            StartPosition = FormStartPosition.Manual;
            BackColor = DarkBackground;

            // Size
            Size = new Size(200, 32);
            Padding = new Padding(2);

            // Position at the top-right of the primary screen
            Rectangle workingArea = Screen.PrimaryScreen.WorkingArea;
            // Example: a working area whose right edge is 1920 puts the toolbar at X 1700, 20 px
            // in from the right and 20 px below the top.
            Location = new Point(workingArea.Right - Width - 20, workingArea.Top + 20);

            // Allow dragging
            MouseDown += OnFormMouseDown;
            MouseMove += OnFormMouseMove;
            MouseUp += OnFormMouseUp;
        }

        private void InitializeControls()
        {
            // Toggle Spy Button
            _toggleButton = new Button
            {
                Text = "Start Spy",
                Location = new Point(4, 4),
                Size = new Size(80, 24),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(60, 60, 60),
                ForeColor = DarkText,
                Font = new Font("Segoe UI", 8)
            };
            _toggleButton.FlatAppearance.BorderColor = DarkBorder;
            _toggleButton.FlatAppearance.MouseOverBackColor = Color.FromArgb(80, 80, 80);
            _toggleButton.Click += OnToggleClick;
            Controls.Add(_toggleButton);

            // Status Label
            _statusLabel = new Label
            {
                Text = "Off",
                Location = new Point(88, 8),
                Size = new Size(70, 16),
                ForeColor = Color.Gray,
                Font = new Font("Segoe UI", 8),
                TextAlign = ContentAlignment.MiddleCenter
            };
            Controls.Add(_statusLabel);

            // Close Button
            _closeButton = new Button
            {
                Text = "X",
                Location = new Point(Width - 28, 4),
                Size = new Size(24, 24),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(60, 60, 60),
                ForeColor = DarkText,
                Font = new Font("Segoe UI", 8, FontStyle.Bold)
            };
            _closeButton.FlatAppearance.BorderSize = 0;
            _closeButton.FlatAppearance.MouseOverBackColor = Color.FromArgb(200, 50, 50);
            _closeButton.Click += OnCloseClick;
            Controls.Add(_closeButton);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);

            // Draw border
            using (Pen pen = new Pen(DarkBorder, 1))
            {
                e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
            }
        }

        private void OnToggleClick(object sender, EventArgs e)
        {
            // The button is not restyled here; that happens in OnSpyModeChanged once the overlay
            // has actually switched.
            _overlayForm.ToggleSpyMode();
        }

        private void OnSpyModeChanged(object sender, bool isActive)
        {
            if (isActive)
            {
                _toggleButton.Text = "Stop Spy";
                _toggleButton.BackColor = Color.FromArgb(0, 100, 150);
                _statusLabel.Text = "Active";
                _statusLabel.ForeColor = Color.FromArgb(0, 174, 255);
            }
            else
            {
                _toggleButton.Text = "Start Spy";
                _toggleButton.BackColor = Color.FromArgb(60, 60, 60);
                _statusLabel.Text = "Off";
                _statusLabel.ForeColor = Color.Gray;
            }
        }

        private void OnCloseClick(object sender, EventArgs e)
        {
            // StopSpyMode returns at once when spy mode is off, so this call has no effect in that
            // state.
            _overlayForm.StopSpyMode();
            ToolbarClosed?.Invoke(this, EventArgs.Empty);
            Close();
        }

        private void OnFormMouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                _isDragging = true;
                _dragOffset = e.Location;
            }
        }

        private void OnFormMouseMove(object sender, MouseEventArgs e)
        {
            if (_isDragging)
            {
                Point screenPoint = PointToScreen(e.Location);
                // Example: pressing at client (10, 12) and moving the cursor to screen (500, 300)
                // moves the toolbar to (490, 288).
                Location = new Point(screenPoint.X - _dragOffset.X, screenPoint.Y - _dragOffset.Y);
            }
        }

        private void OnFormMouseUp(object sender, MouseEventArgs e)
        {
            _isDragging = false;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (_overlayForm != null)
                {
                    // The handler is removed first so the overlay holds no reference back to this
                    // toolbar once both are disposed.
                    _overlayForm.SpyModeChanged -= OnSpyModeChanged;
                    _overlayForm.Dispose();
                }
            }
            base.Dispose(disposing);
        }
    }
}
