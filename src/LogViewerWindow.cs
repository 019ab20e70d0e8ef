/*
 * Shows a live, color-coded list of log entries from an EventLogger in a dark window, with a
 * category filter, a status bar and a detail dialog. The logger and state manager come through
 * delegates that are called again on each use, so the window can open before they exist. A 500 ms
 * timer polls until the logger appears, then subscribes once to LogEntryAdded and reloads the list
 * from the logger's buffer. After that, new entries arrive through the event, are passed to the UI
 * thread, filtered and capped at 1000 rows. Changing the filter or pressing Refresh rebuilds the
 * list from up to 500 buffered entries, and closing the form stops the timer and detaches the
 * handler.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using MusicBeePlugin.Clouseau.Core;
using MusicBeePlugin.Clouseau.Logging;
using mb_clouseau.Managers;

namespace MusicBeePlugin
{
    /// <summary>Dark-themed log viewer window</summary>
    public class LogViewerWindow : Form
    {
        /// <summary>
        /// Called on every tick, refresh and close rather than cached, and may return null;
        /// UpdateDisplay waits for a non-null result before subscribing.
        /// </summary>
        private readonly Func<EventLogger> _getEventLogger;
        /// <summary>
        /// Supplies only the total event count for the status bar; a null result is shown as 0.
        /// </summary>
        private readonly Func<StateManager> _getStateManager;
        /// <summary>
        /// Attached directly as the Dashboard button's Click handler; the window never invokes it
        /// otherwise.
        /// </summary>
        private readonly EventHandler _onDashboardClick;
        
        private ListBox _logListBox;
        private Label _statusLabel;
        private ComboBox _categoryCombo;
        private CheckBox _autoScrollCheck;
        /// <summary>
        /// A WinForms timer raises Tick on the UI thread, so UpdateDisplay can touch controls
        /// without marshalling.
        /// </summary>
        private System.Windows.Forms.Timer _refreshTimer;
        /// <summary>
        /// Set once LogEntryAdded has a handler attached, so later ticks don't attach it again and
        /// OnFormClosing knows whether to detach.
        /// </summary>
        private bool _subscribed;

        public LogViewerWindow(
            Func<EventLogger> getEventLogger,
            Func<StateManager> getStateManager,
            EventHandler onDashboardClick)
        {
            _getEventLogger = getEventLogger;
            _getStateManager = getStateManager;
            _onDashboardClick = onDashboardClick;
            
            InitializeComponents();
        }

        private void InitializeComponents()
        {
            // Form - dark theme
            Text = "Clouseau - Live Event Log";
            Size = new Size(1350, 700);
            MinimumSize = new Size(900, 500);
            FormBorderStyle = FormBorderStyle.Sizable;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.FromArgb(30, 30, 30);
            ForeColor = Color.White;
            Icon = SystemIcons.Information;
            
            // Toolbar
            var toolbar = new FlowLayoutPanel
            {
                Height = 60,
                Dock = DockStyle.Top,
                BackColor = Color.FromArgb(45, 45, 45),
                Padding = new Padding(10, 10, 10, 5),
                WrapContents = false
            };
            
            var filterLabel = new Label
            {
                Text = "Filter:",
                AutoSize = true,
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 11f),
                Margin = new Padding(0, 8, 5, 0)
            };
            
            _categoryCombo = new ComboBox
            {
                Size = new Size(150, 36),
                DropDownStyle = ComboBoxStyle.DropDownList,
                BackColor = Color.FromArgb(50, 50, 50),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 11f),
                Margin = new Padding(0, 2, 10, 0)
            };
            // Names are compared case-insensitively with LogEntry.Category; "All" is the sentinel
            // that RefreshDisplay and AddEntry treat as no filter.
            _categoryCombo.Items.AddRange(new object[] { "All", "Core", "Player", "Queue", "Library", "Tags", "Playlist", "Download", "Sync", "UI", "System" });
            // The index is set before the handler is attached, so this assignment does not trigger
            // RefreshDisplay.
            _categoryCombo.SelectedIndex = 0;
            // A category change rebuilds the list from the buffer instead of filtering the rows
            // already shown, so rows removed by Clear come back.
            _categoryCombo.SelectedIndexChanged += (s, e) => RefreshDisplay();
            
            _autoScrollCheck = new CheckBox
            {
                Text = "Auto-scroll",
                Size = new Size(180, 40),
                Checked = true,
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 10f),
                Margin = new Padding(0, 0, 10, 0)
            };
            
            var clearButton = new Button
            {
                Text = "Clear",
                Size = new Size(140, 40),
                FlatStyle = FlatStyle.Flat,
                ForeColor = Color.White,
                BackColor = Color.FromArgb(60, 60, 60),
                Font = new Font("Segoe UI", 10f),
                Margin = new Padding(0, 0, 5, 0)
            };
            clearButton.FlatAppearance.BorderSize = 1;
            // Empties only the displayed rows; the logger's buffer is untouched, so Refresh or a
            // filter change fills the list again.
            clearButton.Click += (s, e) => { _logListBox.Items.Clear(); };
            
            var refreshButton = new Button
            {
                Text = "Refresh",
                Size = new Size(160, 40),
                FlatStyle = FlatStyle.Flat,
                ForeColor = Color.White,
                BackColor = Color.FromArgb(60, 60, 60),
                Font = new Font("Segoe UI", 10f),
                Margin = new Padding(0, 0, 5, 0)
            };
            refreshButton.FlatAppearance.BorderSize = 1;
            refreshButton.Click += (s, e) => RefreshDisplay();
            
            var dashboardLinkButton = new Button
            {
                Text = "Dashboard",
                Size = new Size(200, 40),
                FlatStyle = FlatStyle.Flat,
                ForeColor = Color.White,
                BackColor = Color.FromArgb(70, 130, 180),
                Font = new Font("Segoe UI", 10f),
                Margin = new Padding(0, 0, 10, 0)
            };
            dashboardLinkButton.FlatAppearance.BorderSize = 1;
            dashboardLinkButton.Click += _onDashboardClick;
            
            // Add tip label
            var tipLabel = new Label
            {
                Text = "(double-click for details)",
                AutoSize = true,
                ForeColor = Color.Gray,
                Font = new Font("Segoe UI", 9f),
                Margin = new Padding(0, 10, 0, 0)
            };
            
            // WrapContents is false, so a narrow window clips the controls on the right instead of
            // moving them to a second row.
            toolbar.Controls.AddRange(new Control[] { filterLabel, _categoryCombo, _autoScrollCheck, clearButton, refreshButton, dashboardLinkButton, tipLabel });
            
            // Log list
            _logListBox = new ListBox
            {
                Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(25, 25, 25),
                ForeColor = Color.FromArgb(220, 220, 220),
                BorderStyle = BorderStyle.None,
                Font = new Font("Consolas", 11f),
                IntegralHeight = false,
                SelectionMode = SelectionMode.One,
                HorizontalScrollbar = true,
                DrawMode = DrawMode.OwnerDrawFixed,
                ItemHeight = 32
            };
            // With OwnerDrawFixed the list paints no text itself; every 32-pixel row is drawn by
            // LogListBox_DrawItem.
            _logListBox.DrawItem += LogListBox_DrawItem;
            _logListBox.DoubleClick += LogListBox_DoubleClick;
            
            // Status bar
            var statusPanel = new Panel
            {
                Height = 40,
                Dock = DockStyle.Bottom,
                BackColor = Color.FromArgb(45, 45, 45)
            };
            _statusLabel = new Label
            {
                Text = "Initializing...",
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(15, 0, 0, 0),
                ForeColor = Color.LightGray,
                Font = new Font("Segoe UI", 11f)
            };
            statusPanel.Controls.Add(_statusLabel);
            
            // The Fill list is added before the Bottom and Top panels because WinForms docks
            // controls in reverse order of addition, so the list gets only the space those panels
            // leave.
            Controls.Add(_logListBox);
            Controls.Add(statusPanel);
            Controls.Add(toolbar);
            
            // Refresh timer
            _refreshTimer = new System.Windows.Forms.Timer { Interval = 500 };
            _refreshTimer.Tick += (s, e) => UpdateDisplay();
            // Each tick runs UpdateDisplay, which subscribes once the logger exists and refreshes
            // the status counts.
            _refreshTimer.Start();
            
            // Fills the list right away if a logger with a buffer already exists; otherwise it
            // returns early and the first subscribing tick reloads the list.
            RefreshDisplay();
        }

        /// <summary>
        /// Runs every 500 ms. It subscribes to the logger when it first appears and rewrites the
        /// status bar from the current counts.
        /// </summary>
        private void UpdateDisplay()
        {
            var eventLogger = _getEventLogger();
            var stateManager = _getStateManager();
            
            if (eventLogger == null)
            {
                _statusLabel.Text = "Waiting for EventLogger...";
                return;
            }
            
            // Subscribe to events if not already
            if (!_subscribed)
            {
                var logger = eventLogger;
                // The handler can be raised off the UI thread; OnLogEntryAdded marshals it.
                logger.LogEntryAdded += OnLogEntryAdded;
                _subscribed = true;
                // Reloads after subscribing so entries buffered before the handler was attached
                // also appear; later entries come through OnLogEntryAdded.
                RefreshDisplay();
            }
            
            // A missing buffer counts as 0 rather than throwing.
            var bufferCount = eventLogger.Buffer?.Count ?? 0;
            var totalEvents = stateManager?.TotalEventCount ?? 0;
            
            // Displayed can be below Buffer because of the category filter, Clear and the 500 and
            // 1000 row limits.
            _statusLabel.Text = $"Total Events: {totalEvents}  |  Buffer: {bufferCount}  |  Displayed: {_logListBox.Items.Count}";
        }

        /// <summary>
        /// Replaces every row with up to 500 recent buffered entries that pass the current filter,
        /// then scrolls to the end when auto-scroll is on.
        /// </summary>
        private void RefreshDisplay()
        {
            var eventLogger = _getEventLogger();
            // With no logger or buffer the current rows stay as they are and are not cleared.
            if (eventLogger?.Buffer == null) return;
            
            _logListBox.Items.Clear();
            
            var filter = _categoryCombo?.SelectedItem?.ToString() ?? "All";
            // For example, if the 500 recent entries include 40 with category Player and the
            // filter is Player, 40 rows are shown.
            var entries = eventLogger.Buffer.GetRecent(500);
            
            foreach (var entry in entries)
            {
                // "player" matches a filter of "Player", and an entry with a null Category is
                // skipped under any filter other than All.
                if (filter != "All" && !string.Equals(entry.Category, filter, StringComparison.OrdinalIgnoreCase))
                    continue;
                    
                // The field mapping here must match the one in AddEntry, because both paths create
                // the rows that DrawItem and the detail dialog read.
                _logListBox.Items.Add(new LogDisplayEntry
                {
                    Timestamp = entry.Timestamp,
                    Category = entry.Category,
                    Level = entry.Level,
                    Message = entry.Message,
                    SourceFile = entry.SourceFile,
                    EventType = entry.EventType,
                    EventTypeValue = entry.EventTypeValue,
                    SequenceNumber = entry.SequenceNumber,
                    Context = entry.Context
                });
            }
            
            // Setting TopIndex to the last row scrolls the list so that the final entry is in
            // view.
            if (_autoScrollCheck?.Checked == true && _logListBox.Items.Count > 0)
                _logListBox.TopIndex = _logListBox.Items.Count - 1;
        }

        /// <summary>
        /// Handles LogEntryAdded, which may be raised on the logging thread, and moves the row
        /// insert onto the UI thread.
        /// </summary>
        private void OnLogEntryAdded(object sender, LogEntry entry)
        {
            // Drops entries that arrive while the form is closing or after the list has been
            // disposed.
            if (_logListBox == null || _logListBox.IsDisposed) return;
            
            try
            {
                // BeginInvoke queues the insert without waiting for it, so the logging thread does
                // not block on the UI. The filter is read when the queued call runs.
                if (_logListBox.InvokeRequired)
                    _logListBox.BeginInvoke(new Action(() => AddEntry(entry)));
                else
                    AddEntry(entry);
            }
            catch (Exception ex)
            {
                // Failures are written only to debug output, so they never reach the code that
                // raised the event.
                System.Diagnostics.Debug.WriteLine($"Log entry add failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Adds a single live entry that passes the filter, trims the oldest rows and keeps the end
        /// in view.
        /// </summary>
        private void AddEntry(LogEntry entry)
        {
            var filter = _categoryCombo?.SelectedItem?.ToString() ?? "All";
            if (filter != "All" && !string.Equals(entry.Category, filter, StringComparison.OrdinalIgnoreCase))
                return;
                
            _logListBox.Items.Add(new LogDisplayEntry
            {
                Timestamp = entry.Timestamp,
                Category = entry.Category,
                Level = entry.Level,
                Message = entry.Message,
                SourceFile = entry.SourceFile,
                EventType = entry.EventType,
                EventTypeValue = entry.EventTypeValue,
                SequenceNumber = entry.SequenceNumber,
                Context = entry.Context
            });
            
            // Removes rows from the top until at most 1000 remain. At 1000 rows, one more entry
            // makes 1001 and one RemoveAt(0) brings it back to 1000.
            while (_logListBox.Items.Count > 1000)
                _logListBox.Items.RemoveAt(0);
            
            if (_autoScrollCheck?.Checked == true && _logListBox.Items.Count > 0)
                _logListBox.TopIndex = _logListBox.Items.Count - 1;
        }

        /// <summary>
        /// Paints a row in a color taken from its level and category, with a fixed-width timestamp,
        /// category and level prefix.
        /// </summary>
        private void LogListBox_DrawItem(object sender, DrawItemEventArgs e)
        {
            // The list raises DrawItem with index -1 when it has no rows; there is nothing to
            // paint then.
            if (e.Index < 0) return;
            
            // Paints the normal or selected background before the text is drawn over it.
            e.DrawBackground();
            
            var entry = _logListBox.Items[e.Index] as LogDisplayEntry;
            // The default color is used when neither the level nor the category matches a case
            // below.
            var color = Color.FromArgb(180, 220, 180);
            
            if (entry != null)
            {
                // Color by log level priority first
                switch (entry.Level?.ToLowerInvariant())
                {
                    case "error": color = Color.FromArgb(255, 100, 100); break;
                    case "warn":
                    case "warning": color = Color.FromArgb(255, 200, 100); break;
                    case "debug": color = Color.FromArgb(120, 120, 120); break;
                    case "info": color = Color.FromArgb(180, 220, 180); break;
                }
                
                // Then color by category - override for specific categories
                switch (entry.Category?.ToLowerInvariant())
                {
                    case "player": color = Color.FromArgb(100, 200, 255); break;
                    case "queue": color = Color.FromArgb(200, 150, 255); break;
                    case "tags": color = Color.FromArgb(255, 180, 100); break;
                }
            }
            
            // -8 and -5 left-align category and level in padded columns; longer values are not cut
            // and push the message to the right.
            var text = entry != null 
                ? $"{entry.Timestamp:HH:mm:ss.fff} [{entry.Category,-8}] [{entry.Level,-5}] {entry.Message}"
                : "";
            
            using (var brush = new SolidBrush(color))
            {
                e.Graphics.DrawString(text, e.Font, brush, e.Bounds.X + 4, e.Bounds.Y + 2);
            }
            
            e.DrawFocusRectangle();
        }

        private void LogListBox_DoubleClick(object sender, EventArgs e)
        {
            // SelectedItem is null when no row is selected, for example after Clear, so nothing
            // opens.
            var entry = _logListBox.SelectedItem as LogDisplayEntry;
            if (entry == null) return;
            
            // Create detail window with full context
            var detailText = new System.Text.StringBuilder();
            detailText.AppendLine("═══════════════════════════════════════════════════════════");
            detailText.AppendLine($"  EVENT DETAILS  (Seq #{entry.SequenceNumber})");
            detailText.AppendLine("═══════════════════════════════════════════════════════════");
            detailText.AppendLine();
            detailText.AppendLine($"Timestamp:  {entry.Timestamp:yyyy-MM-dd HH:mm:ss.fff}");
            detailText.AppendLine($"Category:   {entry.Category}");
            detailText.AppendLine($"Event:      {entry.EventType} ({entry.EventTypeValue})");
            detailText.AppendLine($"Level:      {entry.Level}");
            detailText.AppendLine($"Message:    {entry.Message}");
            
            if (!string.IsNullOrEmpty(entry.SourceFile))
                detailText.AppendLine($"Source:     {entry.SourceFile}");
            
            detailText.AppendLine();
            detailText.AppendLine("───────────────────────────────────────────────────────────");
            detailText.AppendLine("  CONTEXT DATA");
            detailText.AppendLine("───────────────────────────────────────────────────────────");
            detailText.AppendLine();
            // The context section is whatever entry.FormatContext returns, placed after the fixed
            // header fields.
            detailText.AppendLine(entry.FormatContext());

            // The using block disposes the dialog and its text box once ShowDialog returns.
            using (var detailForm = new Form
            {
                Text = $"Event Details - {entry.EventType}",
                Size = new Size(700, 550),
                StartPosition = FormStartPosition.CenterParent,
                BackColor = Color.FromArgb(30, 30, 30),
                ForeColor = Color.White,
                FormBorderStyle = FormBorderStyle.Sizable,
                MinimumSize = new Size(500, 400)
            })
            {
                var detailTextBox = new TextBox
                {
                    Multiline = true,
                    ReadOnly = true,
                    Dock = DockStyle.Fill,
                    ScrollBars = ScrollBars.Both,
                    BackColor = Color.FromArgb(25, 25, 25),
                    ForeColor = Color.FromArgb(220, 220, 220),
                    Font = new Font("Consolas", 10f),
                    Text = detailText.ToString(),
                    WordWrap = false
                };
                
                detailForm.Controls.Add(detailTextBox);
                
                // Modal and owned by this window. The dialog's message loop keeps timer ticks and
                // queued entries running while it is open.
                detailForm.ShowDialog(this);
            }
        }

        /// <summary>
        /// Stops the polling timer and detaches the LogEntryAdded handler before the base class
        /// raises FormClosing.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Stopped before disposal so that no further Tick is raised during shutdown.
            _refreshTimer?.Stop();
            _refreshTimer?.Dispose();
            
            var eventLogger = _getEventLogger();
            // The logger is fetched again through the delegate, and the handler is detached only
            // if UpdateDisplay attached it.
            if (eventLogger != null && _subscribed)
                eventLogger.LogEntryAdded -= OnLogEntryAdded;
                
            base.OnFormClosing(e);
        }
    }
}
