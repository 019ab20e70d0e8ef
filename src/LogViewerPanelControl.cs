/*
 * Shows live log events in a dark, owner-drawn list with a category filter, status line and links
 * to clear, open the dashboard, pop out or open settings. The logger and state manager are fetched
 * through delegates on every use, so the panel can exist before either is ready. A 500 ms timer
 * calls UpdateDisplay, which shows a placeholder until a logger appears, then subscribes once to
 * LogEntryAdded and loads a snapshot from its buffer. New events then arrive through
 * OnLogEntryAdded, which hands them to AddEntry on the UI thread. Changing the category rebuilds
 * from the buffer, and becoming visible or reparented forces a fresh subscription and reload.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using MusicBeePlugin.Clouseau.Core;
using MusicBeePlugin.Clouseau.Logging;
using mb_clouseau.Managers;

namespace MusicBeePlugin
{
    public class LogViewerPanelControl : UserControl
    {
        /// <summary>
        /// Called on each refresh rather than stored as a logger, so a logger created after the
        /// panel is picked up by the next timer tick.
        /// </summary>
        private readonly Func<EventLogger> _getEventLogger;

        private readonly Func<StateManager> _getStateManager;

        private readonly EventHandler _onDashboardClick;

        private readonly EventHandler _onSettingsClick;

        private ListBox _logListBox;

        private Label _statusLabel;

        private ComboBox _categoryCombo;

        private CheckBox _autoScrollCheck;

        private Timer _refreshTimer;

        private int _lastKnownBufferCount;

        /// <summary>
        /// Set once UpdateDisplay has attached the handler and loaded the snapshot. The visibility
        /// and parent handlers clear it to force a reload, and Dispose detaches the handler only
        /// while it is set.
        /// </summary>
        private bool _subscribed;

        public LogViewerPanelControl(
            Func<EventLogger> getEventLogger,
            Func<StateManager> getStateManager,
            Plugin.MusicBeeApiInterface mbApi,
            EventHandler onDashboardClick,
            EventHandler onSettingsClick)
        {
            _getEventLogger = getEventLogger;
            _getStateManager = getStateManager;
            _onDashboardClick = onDashboardClick;
            _onSettingsClick = onSettingsClick;
            InitializeComponents(mbApi);
        }

        private void InitializeComponents(Plugin.MusicBeeApiInterface mbApi)
        {
            this.BackColor = Color.FromArgb(30, 30, 30);

            // Get skin color for checkbox label
            var labelColor = Color.White;
            // If the skin colour query throws, the checkbox label keeps the white default and only
            // a debug message is written.
            try
            {
                var skinColor = mbApi.Setting_GetSkinElementColour(
                    Plugin.SkinElement.SkinInputPanelLabel,
                    Plugin.ElementState.ElementStateDefault,
                    Plugin.ElementComponent.ComponentForeground);
                labelColor = Color.FromArgb(skinColor);
            }
            catch (Exception ex)
            {
                LogManager.UI.Debug($"Failed to get skin color: {ex.Message}");
            }

            var controlPanel = new FlowLayoutPanel
            {
                Height = 44,
                Dock = DockStyle.Top,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                Padding = new Padding(8, 8, 8, 8),
                BackColor = Color.FromArgb(45, 45, 45)
            };

            _categoryCombo = new ComboBox
            {
                Size = new Size(105, 28),
                Margin = new Padding(40, 0, 8, 0),
                DropDownStyle = ComboBoxStyle.DropDownList,
                BackColor = Color.FromArgb(50, 50, 50),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 9F)
            };
            // These strings are compared case-insensitively with each entry's Category in
            // RefreshDisplay and AddEntry, and "All" turns filtering off.
            _categoryCombo.Items.AddRange(new object[] { "All", "Core", "Player", "Queue", "Library", "Tags", "Playlist", "Download", "Sync", "UI", "System" });
            // The first item is selected before the change handler is attached, so construction
            // does not trigger RefreshDisplay.
            _categoryCombo.SelectedIndex = 0;
            _categoryCombo.SelectedIndexChanged += (s, e) => RefreshDisplay();

            var clearBtn = new LinkLabel
            {
                Text = "Clear",
                AutoSize = true,
                Margin = new Padding(15, 6, 12, 0),
                LinkColor = Color.FromArgb(255, 120, 120),
                ActiveLinkColor = Color.White,
                VisitedLinkColor = Color.FromArgb(255, 120, 120),
                Font = new Font("Segoe UI", 9F)
            };
            // Only the displayed rows are removed; the logger's buffer is untouched, so a category
            // change or reload brings entries back.
            clearBtn.LinkClicked += (s, e) =>
            {
                _logListBox.Items.Clear();
            };

            var dashboardBtn = new LinkLabel
            {
                Text = "Dashboard",
                AutoSize = true,
                Margin = new Padding(0, 6, 12, 0),
                LinkColor = Color.FromArgb(100, 180, 255),
                ActiveLinkColor = Color.White,
                VisitedLinkColor = Color.FromArgb(100, 180, 255),
                Font = new Font("Segoe UI", 9F),
                MinimumSize = new Size(80, 0)
            };
            dashboardBtn.LinkClicked += (s, e) => { _onDashboardClick?.Invoke(s, e); };

            var popoutBtn = new LinkLabel
            {
                Text = "Pop Out",
                AutoSize = true,
                Margin = new Padding(0, 6, 12, 0),
                LinkColor = Color.FromArgb(100, 255, 150),
                ActiveLinkColor = Color.White,
                VisitedLinkColor = Color.FromArgb(100, 255, 150),
                Font = new Font("Segoe UI", 9F)
            };
            popoutBtn.LinkClicked += (s, e) => PopOutToWindow();

            var settingsBtn = new LinkLabel
            {
                Text = "Settings",
                AutoSize = true,
                Margin = new Padding(0, 6, 12, 0),
                LinkColor = Color.FromArgb(255, 200, 100),
                ActiveLinkColor = Color.White,
                VisitedLinkColor = Color.FromArgb(255, 200, 100),
                Font = new Font("Segoe UI", 9F)
            };
            settingsBtn.LinkClicked += (s, e) => { _onSettingsClick?.Invoke(s, e); };

            _autoScrollCheck = new CheckBox
            {
                Text = "Auto-scroll",
                AutoSize = true,
                Margin = new Padding(15, 4, 10, 0),
                Checked = true,
                ForeColor = labelColor,
                Font = new Font("Segoe UI", 9F),
                MinimumSize = new Size(100, 0)
            };

            controlPanel.Controls.AddRange(new Control[] { _categoryCombo, clearBtn, dashboardBtn, popoutBtn, settingsBtn, _autoScrollCheck });

            // OwnerDrawFixed hands all row painting to LogListBox_DrawItem, which expects
            // LogDisplayEntry items.
            _logListBox = new ListBox
            {
                Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(30, 30, 30),
                ForeColor = Color.FromArgb(180, 220, 180),
                BorderStyle = BorderStyle.None,
                Font = new Font("Consolas", 10F),
                IntegralHeight = false,
                SelectionMode = SelectionMode.One,
                HorizontalScrollbar = true,
                DrawMode = DrawMode.OwnerDrawFixed
            };
            _logListBox.DrawItem += LogListBox_DrawItem;

            var statusPanel = new Panel
            {
                Height = 36,
                Dock = DockStyle.Bottom,
                BackColor = Color.FromArgb(45, 45, 45)
            };

            _statusLabel = new Label
            {
                Text = "Initializing...",
                Location = new Point(10, 8),
                AutoSize = true,
                ForeColor = Color.LightGray,
                Font = new Font("Segoe UI", 10F)
            };
            statusPanel.Controls.Add(_statusLabel);

            // The Fill list is added before the docked panels so that, under WinForms docking
            // order, the top and bottom panels take their edges first and the list fills what
            // remains.
            Controls.Add(_logListBox);
            Controls.Add(controlPanel);
            Controls.Add(statusPanel);

            // Each tick either performs the first subscription and load or, once subscribed, only
            // refreshes the status counts.
            _refreshTimer = new Timer { Interval = 500 };
            _refreshTimer.Tick += (s, e) => UpdateDisplay();
            _refreshTimer.Start();

            VisibleChanged += OnVisibleChanged;
            ParentChanged += OnParentChanged;
        }

        /// <summary>
        /// Posting the work with BeginInvoke lets the current visibility change finish first, and
        /// requiring IsHandleCreated ensures BeginInvoke has a window handle to post to.
        /// </summary>
        private void OnVisibleChanged(object sender, EventArgs e)
        {
            System.Diagnostics.Debug.WriteLine($"[Clouseau] VisibleChanged: Visible={Visible}, Handle={IsHandleCreated}, Size={Width}x{Height}");

            if (Visible && IsHandleCreated)
            {
                BeginInvoke((Action)(() =>
                {
                    System.Diagnostics.Debug.WriteLine($"[Clouseau] Deferred refresh: Parent={Parent?.GetType().Name}, Size={Width}x{Height}");

                    // Clearing the flag makes UpdateDisplay re-subscribe and rebuild the list from
                    // the buffer, replacing whatever rows were shown.
                    _subscribed = false;
                    UpdateDisplay();

                    _logListBox.Invalidate();
                    _logListBox.Refresh();
                    Invalidate(true);
                    Refresh();
                }));
            }
        }

        private void OnParentChanged(object sender, EventArgs e)
        {
            // Runs the same forced reload when the panel is placed into a new visible parent.
            if (Parent != null && Visible)
            {
                BeginInvoke((Action)(() =>
                {
                    _subscribed = false;
                    UpdateDisplay();
                    Refresh();
                }));
            }
        }

        /// <summary>
        /// Two paths depend on the logger: without it the status shows a waiting message and a
        /// single placeholder row; with it the first call after _subscribed is cleared rebuilds the
        /// list, and every call updates the counts.
        /// </summary>
        private void UpdateDisplay()
        {
            var eventLogger = _getEventLogger();
            var stateManager = _getStateManager();

            System.Diagnostics.Debug.WriteLine($"[Clouseau] UpdateDisplay: EventLogger={(eventLogger != null ? "OK" : "NULL")}, Subscribed={_subscribed}, Items={_logListBox?.Items.Count ?? -1}");

            if (eventLogger == null)
            {
                _statusLabel.Text = "Waiting for init...";

                // The placeholder is added only into an empty list, so repeated timer ticks do not
                // stack copies.
                if (_logListBox.Items.Count == 0)
                {
                    _logListBox.Items.Add(new LogDisplayEntry
                    {
                        Timestamp = DateTime.Now,
                        Category = "System",
                        Level = "Info",
                        Message = "Panel active - waiting for EventLogger...",
                        SourceFile = ""
                    });
                    _logListBox.Invalidate();
                    System.Diagnostics.Debug.WriteLine("[Clouseau] Added waiting message");
                }
            }
            else
            {
                if (!_subscribed)
                {
                    // Removing before adding keeps exactly one handler attached even when the flag
                    // was reset while the handler was still subscribed.
                    eventLogger.LogEntryAdded -= OnLogEntryAdded;
                    eventLogger.LogEntryAdded += OnLogEntryAdded;
                    _subscribed = true;

                    // BeginUpdate and EndUpdate suppress repainting while the list is cleared and
                    // refilled.
                    _logListBox.BeginUpdate();
                    _logListBox.Items.Clear();

                    // This header row is the first item after every reload; RefreshDisplay does
                    // not add it back.
                    _logListBox.Items.Add(new LogDisplayEntry
                    {
                        Timestamp = DateTime.Now,
                        Category = "Core",
                        Level = "Info",
                        Message = "EventLogger connected! Events will appear here.",
                        SourceFile = ""
                    });

                    // Loads up to 50 entries from the buffer; if the buffer is null, only the
                    // header row is shown.
                    var recentEntries = eventLogger.Buffer?.GetRecent(50);
                    if (recentEntries != null)
                    {
                        foreach (var entry in recentEntries)
                        {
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
                    }

                    _logListBox.EndUpdate();
                    _logListBox.Invalidate();
                    _logListBox.Refresh();
                }

                // For example, after a reload of 50 buffered entries the label might read "Events:
                // 1200 | Buffer: 500 | Shown: 51", since the header row is counted.
                var bufferCount = eventLogger.Buffer?.Count ?? 0;
                var totalEvents = stateManager?.TotalEventCount ?? 0;
                _statusLabel.Text = $"Events: {totalEvents} | Buffer: {bufferCount} | Shown: {_logListBox.Items.Count}";
            }
        }

        /// <summary>
        /// Rebuilds the list from up to 200 buffered entries, keeping those whose category matches
        /// the combo box. Without a logger or buffer it returns and leaves the current rows as they
        /// are.
        /// </summary>
        private void RefreshDisplay()
        {
            var eventLogger = _getEventLogger();
            if (eventLogger?.Buffer == null) return;

            _logListBox.BeginUpdate();
            _logListBox.Items.Clear();

            var selectedCategory = _categoryCombo?.SelectedItem?.ToString() ?? "All";
            var entries = eventLogger.Buffer.GetRecent(200);

            foreach (var entry in entries)
            {
                if (selectedCategory != "All" &&
                    !string.Equals(entry.Category, selectedCategory, StringComparison.OrdinalIgnoreCase))
                    continue;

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

            _logListBox.EndUpdate();

            // Setting TopIndex to the last item scrolls the list to the bottom when auto-scroll is
            // checked.
            if ((_autoScrollCheck?.Checked ?? false) && _logListBox.Items.Count > 0)
                _logListBox.TopIndex = _logListBox.Items.Count - 1;

            _logListBox.Invalidate();
        }

        /// <summary>
        /// The logger can raise this event off the UI thread, so the entry is posted to the list's
        /// thread with BeginInvoke and added later. Events arriving after the list is disposed are
        /// ignored, and a failed post is written to debug output and the entry dropped.
        /// </summary>
        private void OnLogEntryAdded(object sender, LogEntry entry)
        {
            if (_logListBox == null || _logListBox.IsDisposed) return;

            try
            {
                if (_logListBox.InvokeRequired)
                    _logListBox.BeginInvoke((Action)(() => AddEntry(entry)));
                else
                    AddEntry(entry);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Log entry add failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Applies the current category filter, appends the entry and trims the list to its newest
        /// 300 rows.
        /// </summary>
        private void AddEntry(LogEntry entry)
        {
            var selectedCategory = _categoryCombo?.SelectedItem?.ToString() ?? "All";
            if (selectedCategory != "All" &&
                !string.Equals(entry.Category, selectedCategory, StringComparison.OrdinalIgnoreCase))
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

            // Oldest rows sit at index 0, so when a new entry makes 301 rows, one removal brings
            // the count back to 300.
            while (_logListBox.Items.Count > 300)
                _logListBox.Items.RemoveAt(0);

            if ((_autoScrollCheck?.Checked ?? false) && _logListBox.Items.Count > 0)
                _logListBox.TopIndex = _logListBox.Items.Count - 1;
        }

        /// <summary>
        /// Index is -1 when there is nothing to draw, so the handler returns early.
        /// </summary>
        private void LogListBox_DrawItem(object sender, DrawItemEventArgs e)
        {
            if (e.Index < 0) return;

            e.DrawBackground();

            var entry = _logListBox.Items[e.Index] as LogDisplayEntry;
            Color textColor = Color.FromArgb(180, 220, 180);

            if (entry != null)
            {
                // Levels are matched case-insensitively: error is red, warn or warning amber,
                // debug grey, and any other or null level keeps the default green.
                switch (entry.Level?.ToLowerInvariant())
                {
                    case "error": textColor = Color.FromArgb(255, 100, 100); break;
                    case "warn":
                    case "warning": textColor = Color.FromArgb(255, 200, 100); break;
                    case "debug": textColor = Color.FromArgb(150, 150, 150); break;
                }
            }

            using (var brush = new SolidBrush(textColor))
            {
                // An item that is not a LogDisplayEntry is painted as an empty string rather than
                // throwing.
                e.Graphics.DrawString(entry?.ToString() ?? "", e.Font, brush, e.Bounds);
            }

            e.DrawFocusRectangle();
        }

        /// <summary>
        /// Opens a separate window that shares the same logger, state manager and dashboard
        /// delegates; the settings handler is not passed on, and this panel keeps running alongside
        /// it.
        /// </summary>
        private void PopOutToWindow()
        {
            var logWindow = new LogViewerWindow(_getEventLogger, _getStateManager, _onDashboardClick);
            logWindow.Show();
        }

        /// <summary>
        /// The timer is stopped first so no tick runs against controls being disposed, and the
        /// event handler is detached only if a subscription was made.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _refreshTimer?.Stop();
                _refreshTimer?.Dispose();

                var eventLogger = _getEventLogger();
                if (eventLogger != null && _subscribed)
                    eventLogger.LogEntryAdded -= OnLogEntryAdded;
            }
            base.Dispose(disposing);
        }
    }
}
