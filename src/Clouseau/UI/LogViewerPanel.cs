/*
 * Shows log entries in a dark-themed, virtual-mode list with category, level and text filters,
 * pause and auto-scroll, clipboard copy, and export to text, CSV or JSON. Entries arrive through
 * AddEntry, either called directly or forwarded from a bound EventLogger, and are kept in the
 * capped list _allEntries. ApplyFilters rebuilds _filteredEntries from that list and sets the list
 * view's virtual size, after which OnRetrieveVirtualItem builds each visible row on demand. Both
 * lists are guarded by _lockObject because AddEntry may run off the UI thread, while display
 * rebuilds are marshalled back with BeginInvoke. A 500 ms timer refreshes the status bar, and
 * Dispose stops it and detaches from the logger.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using MusicBeePlugin.Clouseau.Logging;
using Newtonsoft.Json;
using NLog;

namespace MusicBeePlugin.Clouseau.UI
{
    /// <summary>
    /// Panel for displaying log entries with filtering and export capabilities.
    /// </summary>
    public class LogViewerPanel : UserControl
    {
        /// <summary>
        /// NLog logger for the panel's own diagnostics, such as binding and export errors; it is
        /// separate from the entries the panel displays.
        /// </summary>
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        // Dark theme colors
        private static readonly Color DarkBackground = Color.FromArgb(30, 30, 30);
        /// <summary>
        /// Theme colors shared by the toolbar, list and status bar; each row starts from
        /// DarkListBackground and DarkForeground before category and level colors are applied.
        /// </summary>
        private static readonly Color DarkForeground = Color.FromArgb(220, 220, 220);
        private static readonly Color DarkControlBackground = Color.FromArgb(45, 45, 45);
        private static readonly Color DarkBorder = Color.FromArgb(60, 60, 60);
        private static readonly Color DarkListBackground = Color.FromArgb(25, 25, 25);
        private static readonly Color DarkHeaderBackground = Color.FromArgb(40, 40, 40);
        /// <summary>
        /// Fills the Dashboard button; it has the same RGB value as the Player category color.
        /// </summary>
        private static readonly Color AccentColor = Color.FromArgb(76, 175, 80);        // Green accent

        // Category colors for display
        private static readonly Dictionary<string, Color> CategoryColors = new Dictionary<string, Color>(StringComparer.OrdinalIgnoreCase)
        {
            { "Core", Color.FromArgb(128, 128, 128) },
            { "Player", Color.FromArgb(76, 175, 80) },     // Green
            { "Queue", Color.FromArgb(33, 150, 243) },    // Blue
            { "Library", Color.FromArgb(156, 39, 176) },  // Purple
            { "Tags", Color.FromArgb(255, 152, 0) },      // Orange
            { "Playlist", Color.FromArgb(0, 188, 212) },  // Cyan
            { "Download", Color.FromArgb(255, 235, 59) }, // Yellow
            { "Sync", Color.FromArgb(121, 85, 72) },      // Brown
            { "UI", Color.FromArgb(233, 30, 99) },        // Pink
            { "System", Color.FromArgb(244, 67, 54) },    // Red
        };

        // Level colors for display
        private static readonly Dictionary<string, Color> LevelColors = new Dictionary<string, Color>(StringComparer.OrdinalIgnoreCase)
        {
            { "Trace", Color.FromArgb(100, 100, 100) },
            { "Debug", Color.FromArgb(150, 150, 150) },
            { "Info", Color.FromArgb(220, 220, 220) },
            { "Warn", Color.FromArgb(255, 193, 7) },
            { "Error", Color.FromArgb(244, 67, 54) },
            { "Fatal", Color.FromArgb(183, 28, 28) },
        };

        /// <summary>
        /// Child controls are created once in InitializeComponent; the setup methods the
        /// constructor calls after it assume all of them exist.
        /// </summary>
        private ListView _logListView;
        private ComboBox _categoryFilter;
        private ComboBox _levelFilter;
        private TextBox _searchBox;
        private CheckBox _autoScrollCheckbox;
        private CheckBox _pauseCheckbox;
        private Button _clearButton;
        private Button _exportButton;
        private Button _dashboardButton;
        private Panel _headerPanel;
        private Panel _toolbarPanel;
        private Panel _statusBarPanel;
        private Label _titleLabel;
        private Label _statusLabel;
        private ContextMenuStrip _contextMenu;
        /// <summary>
        /// A Windows Forms timer raises Tick on the UI thread, so its handler may touch controls
        /// directly.
        /// </summary>
        private System.Windows.Forms.Timer _refreshTimer;

        /// <summary>
        /// Every received entry, oldest first; AddEntry trims it from the front and LoadFromBuffer
        /// replaces it wholesale.
        /// </summary>
        private readonly List<LogEntry> _allEntries;
        /// <summary>
        /// The subset of _allEntries that passes the current filters, in the same order; its
        /// indices are the list view's row indices, so selection handlers and virtual items all
        /// index into it.
        /// </summary>
        private readonly List<LogEntry> _filteredEntries;
        /// <summary>
        /// Cap on _allEntries; an entry added at the cap pushes out the oldest one.
        /// </summary>
        private readonly int _maxEntries;
        private bool _autoScroll;
        private bool _isPaused;
        /// <summary>
        /// Start of the session clock shown in the status bar; null hides the clock.
        /// </summary>
        private DateTime? _sessionStartTime;
        /// <summary>
        /// Guards both entry lists, which AddEntry may change from a non-UI thread while the UI
        /// thread filters, paints, copies or exports them.
        /// </summary>
        private readonly object _lockObject = new object();
        /// <summary>
        /// Set by either Bind method and cleared by Unbind; RefreshFromBuffer reloads from it.
        /// </summary>
        private LogBuffer _boundBuffer;
        /// <summary>
        /// The logger whose LogEntryAdded is forwarded to AddEntry; it is kept so the handler can
        /// be detached on rebind, Unbind and Dispose.
        /// </summary>
        private EventLogger _boundEventLogger;

        /// <summary>
        /// Event raised when the dashboard button is clicked.
        /// </summary>
        public event EventHandler DashboardRequested;

        /// <summary>
        /// Gets or sets whether to show the dashboard button.
        /// </summary>
        public bool ShowDashboardButton
        {
            // Control.Visible reads false while the panel itself is not shown, so this getter can
            // return false after being set to true.
            get => _dashboardButton?.Visible ?? false;
            set
            {
                if (_dashboardButton != null)
                    _dashboardButton.Visible = value;
            }
        }

        /// <summary>
        /// Gets or sets whether to show the status bar.
        /// </summary>
        public bool ShowStatusBar
        {
            // Hiding the bottom-docked bar lets the filled list view take its height.
            get => _statusBarPanel?.Visible ?? false;
            set
            {
                if (_statusBarPanel != null)
                    _statusBarPanel.Visible = value;
            }
        }

        /// <summary>
        /// Event raised when a new log entry is added.
        /// </summary>
        public event EventHandler<LogEntry> LogEntryAdded;

        /// <summary>
        /// Initializes a new instance of LogViewerPanel.
        /// </summary>
        /// <param name="maxEntries">Maximum entries to display.</param>
        public LogViewerPanel(int maxEntries = 1000)
        {
            _maxEntries = maxEntries;
            _allEntries = new List<LogEntry>(maxEntries);
            _filteredEntries = new List<LogEntry>(maxEntries);
            _autoScroll = true;
            _isPaused = false;
            // The session clock starts here, so the status bar counts from panel creation unless
            // SessionStartTime is set.
            _sessionStartTime = DateTime.Now;

            // InitializeComponent must run before the other setup calls, since they attach menu
            // items and handlers to the controls it creates; the timer starts at once, before any
            // binding.
            InitializeComponent();
            SetupContextMenu();
            SetupEventHandlers();
            SetupRefreshTimer();
        }

        /// <summary>
        /// Builds the two top panels, the status bar and the list view. Toolbar controls are placed
        /// left to right with a running x offset that adds each control's width plus a gap, so
        /// resizing one shifts all that follow. Both filter combos start at index 0, "All", which
        /// ApplyFilters treats as no filter. The list view starts in virtual mode with zero rows;
        /// rows appear only once ApplyFilters sets VirtualListSize.
        /// </summary>
        private void InitializeComponent()
        {
            SuspendLayout();
            Dock = DockStyle.Fill;
            BackColor = DarkBackground;
            ForeColor = DarkForeground;

            // ===== Header Panel with title and dashboard button =====
            _headerPanel = new Panel
            {
                Dock = DockStyle.Top,
                Height = 42,
                BackColor = DarkHeaderBackground
            };

            _titleLabel = new Label
            {
                Text = "Clouseau Event Log",
                Location = new Point(10, 12),
                AutoSize = true,
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 9F, FontStyle.Bold)
            };
            _headerPanel.Controls.Add(_titleLabel);

            // Dashboard button
            _dashboardButton = new Button
            {
                Text = "Dashboard",
                Location = new Point(200, 7),
                Size = new Size(100, 28),
                FlatStyle = FlatStyle.Flat,
                ForeColor = Color.White,
                BackColor = AccentColor,
            };
            _dashboardButton.FlatAppearance.BorderSize = 0;
            _headerPanel.Controls.Add(_dashboardButton);

            // ===== Toolbar Panel with filters =====
            _toolbarPanel = new Panel
            {
                Dock = DockStyle.Top,
                Height = 38,
                Padding = new Padding(4),
                BackColor = DarkControlBackground
            };

            int x = 5;

            // Category filter
            var categoryLabel = new Label { Text = "Category:", AutoSize = true, Location = new Point(x, 8), ForeColor = DarkForeground };
            _toolbarPanel.Controls.Add(categoryLabel);
            x += categoryLabel.Width + 45;
            _categoryFilter = new ComboBox
            {
                Location = new Point(x, 4),
                Width = 90,
                DropDownStyle = ComboBoxStyle.DropDownList,
                BackColor = DarkControlBackground,
                ForeColor = DarkForeground,
                FlatStyle = FlatStyle.Flat
            };
            _categoryFilter.Items.Add("All");
            _categoryFilter.Items.AddRange(CategoryColors.Keys.ToArray());
            _categoryFilter.SelectedIndex = 0;
            _toolbarPanel.Controls.Add(_categoryFilter);
            x += _categoryFilter.Width + 10;

            // Level filter
            var levelLabel = new Label { Text = "Level:", AutoSize = true, Location = new Point(x, 8), ForeColor = DarkForeground };
            _toolbarPanel.Controls.Add(levelLabel);
            x += levelLabel.Width + 30;
            _levelFilter = new ComboBox
            {
                Location = new Point(x, 4),
                Width = 70,
                DropDownStyle = ComboBoxStyle.DropDownList,
                BackColor = DarkControlBackground,
                ForeColor = DarkForeground,
                FlatStyle = FlatStyle.Flat
            };
            _levelFilter.Items.Add("All");
            _levelFilter.Items.AddRange(new[] { "Trace", "Debug", "Info", "Warn", "Error", "Fatal" });
            _levelFilter.SelectedIndex = 0;
            _toolbarPanel.Controls.Add(_levelFilter);
            x += _levelFilter.Width + 10;

            // Search box
            var searchLabel = new Label { Text = "Search:", AutoSize = true, Location = new Point(x, 8), ForeColor = DarkForeground };
            _toolbarPanel.Controls.Add(searchLabel);
            x += searchLabel.Width + 35;
            _searchBox = new TextBox
            {
                Location = new Point(x, 5),
                Width = 100,
                BackColor = DarkControlBackground,
                ForeColor = DarkForeground,
                BorderStyle = BorderStyle.FixedSingle
            };
            _toolbarPanel.Controls.Add(_searchBox);
            x += _searchBox.Width + 10;

            // Pause checkbox
            _pauseCheckbox = new CheckBox
            {
                Text = "Pause",
                AutoSize = true,
                Location = new Point(x, 7),
                Checked = false,
                ForeColor = DarkForeground
            };
            _toolbarPanel.Controls.Add(_pauseCheckbox);
            x += 60;

            // Auto-scroll checkbox
            _autoScrollCheckbox = new CheckBox
            {
                Text = "Auto-scroll",
                AutoSize = true,
                Location = new Point(x, 7),
                Checked = true,
                ForeColor = DarkForeground
            };
            _toolbarPanel.Controls.Add(_autoScrollCheckbox);
            x += 85;

            // Clear button
            _clearButton = new Button
            {
                Text = "Clear",
                Location = new Point(x, 5),
                Width = 60,
                Height = 28,
                BackColor = DarkControlBackground,
                ForeColor = DarkForeground,
                FlatStyle = FlatStyle.Flat
            };
            _clearButton.FlatAppearance.BorderColor = DarkBorder;
            _toolbarPanel.Controls.Add(_clearButton);
            x += 65;

            // Export button
            _exportButton = new Button
            {
                Text = "Export",
                Location = new Point(x, 5),
                Width = 65,
                Height = 28,
                BackColor = DarkControlBackground,
                ForeColor = DarkForeground,
                FlatStyle = FlatStyle.Flat
            };
            _exportButton.FlatAppearance.BorderColor = DarkBorder;
            _toolbarPanel.Controls.Add(_exportButton);

            Controls.Add(_toolbarPanel);
            // Added after the toolbar, so it is docked first and sits above it.
            Controls.Add(_headerPanel);

            // ===== Status Bar Panel at bottom =====
            _statusBarPanel = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 22,
                BackColor = DarkHeaderBackground
            };

            _statusLabel = new Label
            {
                Text = "Ready",
                Location = new Point(10, 4),
                AutoSize = true,
                ForeColor = Color.Gray,
                Font = new Font("Segoe UI", 8F)
            };
            _statusBarPanel.Controls.Add(_statusLabel);

            Controls.Add(_statusBarPanel);

            // ===== Log ListView =====
            _logListView = new ListView
            {
                Dock = DockStyle.Fill,
                View = View.Details,
                FullRowSelect = true,
                VirtualMode = true,
                VirtualListSize = 0,
                GridLines = true,
                Font = new Font("Consolas", 9F),
                BackColor = DarkListBackground,
                ForeColor = DarkForeground,
                BorderStyle = BorderStyle.None
            };
            _logListView.Columns.Add("Time", -1);
            _logListView.Columns.Add("Level", -1);
            _logListView.Columns.Add("Category", -1);
            _logListView.Columns.Add("Event", -1);
            _logListView.Columns.Add("Details", -2); // Fill
            Controls.Add(_logListView);

            _contextMenu = new ContextMenuStrip
            {
                BackColor = DarkControlBackground,
                ForeColor = DarkForeground
            };
            _logListView.ContextMenuStrip = _contextMenu;

            // Ensure ListView is in front of Panels for proper Fill docking
            _logListView.BringToFront();

            ResumeLayout(false);
        }

        /// <summary>
        /// Clear Log shares OnClearLog with the Clear button; the copy and export items act on the
        /// selected rows, whose indices point into _filteredEntries.
        /// </summary>
        private void SetupContextMenu()
        {
            var copyItem = new ToolStripMenuItem("Copy Entry", null, OnCopyEntry);
            var copyAllItem = new ToolStripMenuItem("Copy All Visible", null, OnCopyAll);
            var exportItem = new ToolStripMenuItem("Export Selection", null, OnExportSelection);
            var separator = new ToolStripSeparator();
            var clearItem = new ToolStripMenuItem("Clear Log", null, OnClearLog);

            _contextMenu.Items.AddRange(new ToolStripItem[] { copyItem, copyAllItem, exportItem, separator, clearItem });
        }

        private void SetupEventHandlers()
        {
            // Filter changes re-filter immediately, even while paused, and that rebuild also shows
            // entries that arrived during the pause.
            _categoryFilter.SelectedIndexChanged += (s, e) => ApplyFilters();
            _levelFilter.SelectedIndexChanged += (s, e) => ApplyFilters();
            _searchBox.TextChanged += (s, e) => ApplyFilters();
            // Only the private flag is set here; AutoScrollEnabled's setter handles the other
            // direction and sets Checked only when it differs.
            _autoScrollCheckbox.CheckedChanged += (s, e) => _autoScroll = _autoScrollCheckbox.Checked;
            // Routed through IsPaused so the checkbox and the property stay in sync.
            _pauseCheckbox.CheckedChanged += OnPauseChanged;
            _clearButton.Click += OnClearLog;
            _exportButton.Click += OnExportLog;
            _dashboardButton.Click += OnDashboardClick;

            // In virtual mode the list view asks this handler for each row it draws.
            _logListView.RetrieveVirtualItem += OnRetrieveVirtualItem;
            // Keeps the Details column stretched whenever another column is resized.
            _logListView.ColumnWidthChanged += OnColumnWidthChanged;
        }

        private void SetupRefreshTimer()
        {
            // Ticks keep the session clock and counts current; the timer only redraws the status
            // bar, not the list.
            _refreshTimer = new System.Windows.Forms.Timer
            {
                Interval = 500 // Refresh every 500ms
            };
            _refreshTimer.Tick += OnRefreshTimerTick;
            _refreshTimer.Start();
        }

        private void OnPauseChanged(object sender, EventArgs e)
        {
            IsPaused = _pauseCheckbox.Checked;
        }

        /// <summary>
        /// Shows the paused state in the header title; IsPaused calls it after the flag changes.
        /// </summary>
        private void UpdatePauseVisual()
        {
            if (_isPaused)
            {
                _titleLabel.Text = "Clouseau Event Log [PAUSED]";
                _titleLabel.ForeColor = Color.FromArgb(255, 193, 7); // Yellow warning color
            }
            else
            {
                _titleLabel.Text = "Clouseau Event Log";
                _titleLabel.ForeColor = Color.White;
            }
        }

        /// <summary>
        /// The panel takes no other action on this click; anything that happens comes from
        /// DashboardRequested subscribers.
        /// </summary>
        private void OnDashboardClick(object sender, EventArgs e)
        {
            DashboardRequested?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Skipping the last column keeps AdjustLastColumnWidth from re-entering this handler,
        /// since it resizes that column and so raises the event again.
        /// </summary>
        private void OnColumnWidthChanged(object sender, ColumnWidthChangedEventArgs e)
        {
            if (e.ColumnIndex != _logListView.Columns.Count - 1)
            {
                AdjustLastColumnWidth();
            }
        }

        /// <summary>
        /// Stretches the last column over the width the others leave, less 20 pixels. For a client
        /// width of 800 and other columns totalling 400, it becomes 380; if the result would be 100
        /// or less, the column keeps its width.
        /// </summary>
        private void AdjustLastColumnWidth()
        {
            if (_logListView.Columns.Count == 0) return;

            int totalWidth = 0;
            for (int i = 0; i < _logListView.Columns.Count - 1; i++)
            {
                totalWidth += _logListView.Columns[i].Width;
            }

            int lastColumnWidth = _logListView.ClientSize.Width - totalWidth - 20;
            if (lastColumnWidth > 100)
            {
                _logListView.Columns[_logListView.Columns.Count - 1].Width = lastColumnWidth;
            }
        }

        private void OnRefreshTimerTick(object sender, EventArgs e)
        {
            UpdateStatusBar();
        }

        /// <summary>
        /// Composes text such as "Session: 01:02:03 | Total: 250 (filtered: 40) [PAUSED]". The
        /// filtered count appears only when it differs from the total, so a filter that matches
        /// every entry adds nothing.
        /// </summary>
        private void UpdateStatusBar()
        {
            if (_statusLabel == null) return;

            string sessionInfo = "";
            if (_sessionStartTime.HasValue)
            {
                var elapsed = DateTime.Now - _sessionStartTime.Value;
                sessionInfo = $"Session: {elapsed.Hours:D2}:{elapsed.Minutes:D2}:{elapsed.Seconds:D2}";
            }

            string pauseInfo = _isPaused ? " [PAUSED]" : "";
            string filterInfo = "";
            // Both counts are read under the lock so they come from the same moment, even while
            // AddEntry changes the list on another thread.
            lock (_lockObject)
            {
                if (_filteredEntries.Count != _allEntries.Count)
                {
                    filterInfo = $" (filtered: {_filteredEntries.Count})";
                }
                _statusLabel.Text = $"{sessionInfo} | Total: {_allEntries.Count}{filterInfo}{pauseInfo}";
            }
        }

        /// <summary>
        /// Adds a new log entry.
        /// </summary>
        /// <param name="entry">The log entry to add.</param>
        public void AddEntry(LogEntry entry)
        {
            // Null entries are dropped without raising LogEntryAdded.
            if (entry == null) return;

            lock (_lockObject)
            {
                // Trim old entries if needed
                while (_allEntries.Count >= _maxEntries)
                {
                    // Oldest entries leave from the front: at a cap of 1000 with 1000 stored, one
                    // is removed before the new one is added. A loop rather than a single removal
                    // also shrinks a list that LoadFromBuffer filled beyond the cap.
                    _allEntries.RemoveAt(0);
                }

                _allEntries.Add(entry);
            }

            // While paused the entry is stored but the view is not rebuilt; unpausing or any
            // filter change shows it. Off the UI thread the rebuild is queued with BeginInvoke,
            // because ApplyFilters reads the filter controls and sets VirtualListSize. The lock is
            // already released, so the queued call can take it.
            if (!_isPaused)
            {
                if (InvokeRequired)
                {
                    BeginInvoke(new Action(() => UpdateDisplay()));
                }
                else
                {
                    UpdateDisplay();
                }
            }

            // Raise event for UI updates
            LogEntryAdded?.Invoke(this, entry);
        }

        /// <summary>
        /// Adds a new log entry from raw data.
        /// </summary>
        /// <param name="category">Log category.</param>
        /// <param name="level">Log level.</param>
        /// <param name="eventType">Event type.</param>
        /// <param name="message">Log message.</param>
        /// <param name="sourceFile">Optional source file.</param>
        public void AddEntry(string category, string level, string eventType, string message, string sourceFile = null)
        {
            // Builds an entry from its parts and hands it to the main overload, so the null check,
            // cap, pause and event rules apply the same way.
            var entry = new LogEntry(category, eventType, 0, message, level);
            if (!string.IsNullOrEmpty(sourceFile))
            {
                // WithSourceFile is called only for a non-empty path.
                entry.WithSourceFile(sourceFile);
            }
            AddEntry(entry);
        }

        /// <summary>
        /// Runs after each added or reloaded entry and on unpause. Auto-scroll brings the last
        /// filtered row into view; with nothing matching, the scroll position is left alone.
        /// </summary>
        private void UpdateDisplay()
        {
            ApplyFilters();

            if (_autoScroll && _filteredEntries.Count > 0)
            {
                _logListView.EnsureVisible(_filteredEntries.Count - 1);
            }
        }

        /// <summary>
        /// Rebuilds _filteredEntries from scratch under the lock, in _allEntries order, keeping the
        /// entries that pass all three tests. "All" disables the category or level test, and both
        /// comparisons ignore case. It must run on the UI thread because it reads the filter
        /// controls and resizes the list view.
        /// </summary>
        private void ApplyFilters()
        {
            lock (_lockObject)
            {
                _filteredEntries.Clear();

                var categoryFilter = _categoryFilter.SelectedItem?.ToString() ?? "All";
                var levelFilter = _levelFilter.SelectedItem?.ToString() ?? "All";
                // Lowered once here; each field is lowered per entry below, which makes the match
                // ignore case.
                var searchText = _searchBox.Text?.ToLowerInvariant() ?? "";

                foreach (var entry in _allEntries)
                {
                    // Category filter
                    if (categoryFilter != "All" && !string.Equals(entry.Category, categoryFilter, StringComparison.OrdinalIgnoreCase))
                        continue;

                    // Level filter
                    if (levelFilter != "All" && !string.Equals(entry.Level, levelFilter, StringComparison.OrdinalIgnoreCase))
                        continue;

                    // Search filter
                    if (!string.IsNullOrEmpty(searchText))
                    {
                        // Substring match against event type, message or source file, where any
                        // one match keeps the entry and a null field counts as no match. For
                        // example, "Play" becomes "play" and keeps a message "Playing track".
                        // Category and level are not searched.
                        if (!(entry.EventType?.ToLowerInvariant().Contains(searchText) ?? false) &&
                            !(entry.Message?.ToLowerInvariant().Contains(searchText) ?? false) &&
                            !(entry.SourceFile?.ToLowerInvariant().Contains(searchText) ?? false))
                            continue;
                    }

                    _filteredEntries.Add(entry);
                }

                // VirtualListSize tells the list how many rows exist; Invalidate repaints, so rows
                // at unchanged indices are fetched again with their new entries.
                _logListView.VirtualListSize = _filteredEntries.Count;
                _logListView.Invalidate();
            }
        }

        /// <summary>
        /// Builds the row for one index on demand. The columns hold the time (hours to
        /// milliseconds), level, category, event type and message, and null fields show as empty
        /// text.
        /// </summary>
        private void OnRetrieveVirtualItem(object sender, RetrieveVirtualItemEventArgs e)
        {
            lock (_lockObject)
            {
                // An index outside the filtered list gets a blank themed row instead of leaving
                // the item unset.
                if (e.ItemIndex < 0 || e.ItemIndex >= _filteredEntries.Count)
                {
                    e.Item = new ListViewItem(new[] { "", "", "", "", "" }) { BackColor = DarkListBackground, ForeColor = DarkForeground };
                    return;
                }

                var entry = _filteredEntries[e.ItemIndex];
                var item = new ListViewItem(new[]
                {
                    entry.Timestamp.ToString("HH:mm:ss.fff"),
                    entry.Level ?? "",
                    entry.Category ?? "",
                    entry.EventType ?? "",
                    entry.Message ?? ""
                });

                // Base row colors from theme
                item.BackColor = DarkListBackground;
                item.ForeColor = DarkForeground;

                // Derive row background from category color
                if (!string.IsNullOrEmpty(entry.Category) && CategoryColors.TryGetValue(entry.Category, out var catColor))
                {
                    // Row tint: each category channel divided by 10 plus 25, with alpha 35. Player
                    // (76, 175, 80) gives (32, 42, 33); the channels always stay between 25 and
                    // 50, close to the list background.
                    item.BackColor = Color.FromArgb(35,
                        Math.Min(25 + (catColor.R / 10), 255),
                        Math.Min(25 + (catColor.G / 10), 255),
                        Math.Min(25 + (catColor.B / 10), 255));
                }

                // Level-based text color override
                if (!string.IsNullOrEmpty(entry.Level) && LevelColors.TryGetValue(entry.Level, out var levelColor))
                {
                    // The level color sets the text color; an unknown level keeps DarkForeground.
                    item.ForeColor = levelColor;
                }

                e.Item = item;
            }
        }

        /// <summary>
        /// Empties both lists and the view. A bound logger stays bound and keeps adding entries,
        /// and RefreshFromBuffer can reload the buffer's entries.
        /// </summary>
        private void OnClearLog(object sender, EventArgs e)
        {
            lock (_lockObject)
            {
                _allEntries.Clear();
                _filteredEntries.Clear();
                _logListView.VirtualListSize = 0;
                _logListView.Invalidate();
            }
        }

        /// <summary>
        /// Exports the currently filtered entries, not every stored one. ExportToFile picks the
        /// format from the chosen file's extension, and the default name carries the current time
        /// to the second.
        /// </summary>
        private void OnExportLog(object sender, EventArgs e)
        {
            using (var dialog = new SaveFileDialog())
            {
                dialog.Filter = "Text Files (*.txt)|*.txt|CSV Files (*.csv)|*.csv|JSON Files (*.json)|*.json";
                dialog.DefaultExt = "txt";
                dialog.FileName = $"clouseau_log_{DateTime.Now:yyyyMMdd_HHmmss}";

                // Success and failure are both reported in a message box; failures are also
                // logged.
                if (dialog.ShowDialog() == DialogResult.OK)
                {
                    try
                    {
                        ExportToFile(dialog.FileName, _filteredEntries);
                        MessageBox.Show($"Log exported to:\n{dialog.FileName}", "Export Complete",
                            MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex, "Error exporting log");
                        MessageBox.Show($"Error exporting log:\n{ex.Message}", "Export Error",
                            MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
            }
        }

        /// <summary>
        /// Copies each selected row as one FormatEntry line, skipping indices outside
        /// _filteredEntries.
        /// </summary>
        private void OnCopyEntry(object sender, EventArgs e)
        {
            if (_logListView.SelectedIndices.Count == 0) return;

            lock (_lockObject)
            {
                var sb = new StringBuilder();
                foreach (int index in _logListView.SelectedIndices)
                {
                    if (index >= 0 && index < _filteredEntries.Count)
                    {
                        var entry = _filteredEntries[index];
                        sb.AppendLine(FormatEntry(entry));
                    }
                }
                Clipboard.SetText(sb.ToString());
            }
        }

        private void OnCopyAll(object sender, EventArgs e)
        {
            lock (_lockObject)
            {
                var sb = new StringBuilder();
                foreach (var entry in _filteredEntries)
                {
                    sb.AppendLine(FormatEntry(entry));
                }
                // The clipboard takes no empty text, so with nothing visible nothing is copied.
                if (sb.Length > 0)
                    Clipboard.SetText(sb.ToString());
            }
        }

        /// <summary>
        /// Uses the same selection handling as OnCopyEntry, but writes a file, which is plain text
        /// unless the typed name ends in .csv or .json. Only failures are reported; a successful
        /// export shows no message.
        /// </summary>
        private void OnExportSelection(object sender, EventArgs e)
        {
            if (_logListView.SelectedIndices.Count == 0) return;

            using (var dialog = new SaveFileDialog())
            {
                dialog.Filter = "Text Files (*.txt)|*.txt";
                dialog.DefaultExt = "txt";
                dialog.FileName = $"clouseau_selection_{DateTime.Now:yyyyMMdd_HHmmss}";

                if (dialog.ShowDialog() == DialogResult.OK)
                {
                    try
                    {
                        // The lock is held through the write so the selected indices still point
                        // to the same entries.
                        lock (_lockObject)
                        {
                            var selectedEntries = new List<LogEntry>();
                            foreach (int index in _logListView.SelectedIndices)
                            {
                                if (index >= 0 && index < _filteredEntries.Count)
                                {
                                    selectedEntries.Add(_filteredEntries[index]);
                                }
                            }
                            ExportToFile(dialog.FileName, selectedEntries);
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex, "Error exporting selection");
                        MessageBox.Show($"Error exporting selection:\n{ex.Message}", "Export Error",
                            MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
            }
        }

        /// <summary>
        /// One line per entry: the date and time to milliseconds, level and category in brackets,
        /// then "EventType: Message". Null fields print as empty text.
        /// </summary>
        private string FormatEntry(LogEntry entry)
        {
            return $"[{entry.Timestamp:yyyy-MM-dd HH:mm:ss.fff}] [{entry.Level}] [{entry.Category}] {entry.EventType}: {entry.Message}";
        }

        private void ExportToFile(string filePath, List<LogEntry> entries)
        {
            // The extension is compared in lower case, so "log.CSV" exports CSV; .txt, no
            // extension or any other extension gives plain text.
            var extension = Path.GetExtension(filePath).ToLowerInvariant();

            switch (extension)
            {
                case ".csv":
                    ExportToCsv(filePath, entries);
                    break;
                case ".json":
                    ExportToJson(filePath, entries);
                    break;
                default:
                    ExportToText(filePath, entries);
                    break;
            }
        }

        /// <summary>
        /// Writes a header with the export time and an 80-character rule, then one FormatEntry line
        /// per entry.
        /// </summary>
        private void ExportToText(string filePath, List<LogEntry> entries)
        {
            var sb = new StringBuilder();
            sb.AppendLine($"mb_clouseau Log Export - {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            sb.AppendLine(new string('=', 80));
            sb.AppendLine();

            foreach (var entry in entries)
            {
                sb.AppendLine(FormatEntry(entry));
            }

            File.WriteAllText(filePath, sb.ToString());
        }

        /// <summary>
        /// Every field is quoted, but only the message has embedded quotes doubled, so He said "hi"
        /// becomes "He said ""hi""". The timestamp uses the same millisecond format as FormatEntry.
        /// </summary>
        private void ExportToCsv(string filePath, List<LogEntry> entries)
        {
            var sb = new StringBuilder();
            sb.AppendLine("Timestamp,Level,Category,EventType,Message,SourceFile");

            foreach (var entry in entries)
            {
                sb.AppendLine($"\"{entry.Timestamp:yyyy-MM-dd HH:mm:ss.fff}\",\"{entry.Level}\",\"{entry.Category}\",\"{entry.EventType}\",\"{entry.Message?.Replace("\"", "\"\"")}\",\"{entry.SourceFile}\"");
            }

            File.WriteAllText(filePath, sb.ToString());
        }

        private void ExportToJson(string filePath, List<LogEntry> entries)
        {
            // Serializes the LogEntry objects with Json.NET's default settings, indented.
            var json = JsonConvert.SerializeObject(entries, Formatting.Indented);
            File.WriteAllText(filePath, json);
        }

        /// <summary>
        /// Gets the number of entries in the log.
        /// </summary>
        public int EntryCount
        {
            get
            {
                lock (_lockObject)
                {
                    return _allEntries.Count;
                }
            }
        }

        /// <summary>
        /// Gets the number of filtered entries displayed.
        /// </summary>
        public int FilteredCount
        {
            get
            {
                lock (_lockObject)
                {
                    return _filteredEntries.Count;
                }
            }
        }

        /// <summary>
        /// Binds the panel to an EventLogger, loading existing entries and subscribing to new ones.
        /// </summary>
        /// <param name="eventLogger">The EventLogger to bind to.</param>
        public void BindToEventLogger(EventLogger eventLogger)
        {
            if (eventLogger == null)
            {
                throw new ArgumentNullException(nameof(eventLogger));
            }

            // Unbind previous if any
            if (_boundEventLogger != null)
            {
                // Detaching the previous logger first stops two loggers from feeding the panel
                // after a rebind, and rebinding the same logger does not subscribe it twice.
                _boundEventLogger.LogEntryAdded -= OnBoundEntryAdded;
            }

            // The logger's buffer becomes the bound buffer. The handler is attached before the
            // existing entries are loaded, and the load replaces _allEntries with the buffer's
            // contents.
            _boundEventLogger = eventLogger;
            _boundBuffer = eventLogger.Buffer;

            // Subscribe to new entries
            eventLogger.LogEntryAdded += OnBoundEntryAdded;

            // Load existing entries
            LoadFromBuffer(_boundBuffer);

            Logger.Debug("LogViewerPanel bound to EventLogger");
        }

        /// <summary>
        /// Binds the panel to a LogBuffer, loading its entries.
        /// </summary>
        /// <param name="buffer">The LogBuffer to bind to.</param>
        public void BindToBuffer(LogBuffer buffer)
        {
            if (buffer == null)
            {
                throw new ArgumentNullException(nameof(buffer));
            }

            // Only a snapshot is loaded; later buffer entries appear only through
            // RefreshFromBuffer. A logger bound earlier stays subscribed.
            _boundBuffer = buffer;

            // Load existing entries
            LoadFromBuffer(buffer);

            Logger.Debug("LogViewerPanel bound to LogBuffer with {0} entries", buffer.Count);
        }

        /// <summary>
        /// Loads entries from a LogBuffer, replacing current entries.
        /// </summary>
        private void LoadFromBuffer(LogBuffer buffer)
        {
            // Replaces rather than appends, so entries added or cleared in the panel give way to
            // the buffer's contents. The cap is not applied here; AddEntry's trimming loop shrinks
            // the list on the next entry.
            lock (_lockObject)
            {
                _allEntries.Clear();
                _allEntries.AddRange(buffer.GetAll());
            }

            // Same marshalling as AddEntry, but here the display updates even while paused.
            if (InvokeRequired)
            {
                BeginInvoke(new Action(() => UpdateDisplay()));
            }
            else
            {
                UpdateDisplay();
            }
        }

        /// <summary>
        /// Refreshes the display from the bound buffer.
        /// </summary>
        public void RefreshFromBuffer()
        {
            // Does nothing when unbound.
            if (_boundBuffer != null)
            {
                LoadFromBuffer(_boundBuffer);
            }
        }

        /// <summary>
        /// Handles new entries from bound EventLogger.
        /// </summary>
        private void OnBoundEntryAdded(object sender, LogEntry entry)
        {
            // Runs on whatever thread the logger raises its event on; AddEntry handles the switch
            // to the UI thread.
            AddEntry(entry);
        }

        /// <summary>
        /// Unbinds from any bound EventLogger.
        /// </summary>
        public void Unbind()
        {
            // Entries already shown stay; only further delivery and buffer reloads stop.
            if (_boundEventLogger != null)
            {
                _boundEventLogger.LogEntryAdded -= OnBoundEntryAdded;
                _boundEventLogger = null;
            }
            _boundBuffer = null;

            Logger.Debug("LogViewerPanel unbound");
        }

        /// <summary>
        /// Gets whether the panel is currently bound to an EventLogger or LogBuffer.
        /// </summary>
        public bool IsBound => _boundEventLogger != null || _boundBuffer != null;

        /// <summary>
        /// Gets or sets whether updates are paused.
        /// </summary>
        public bool IsPaused
        {
            get => _isPaused;
            set
            {
                // The equality check ends the round trip with the checkbox: setting Checked raises
                // OnPauseChanged, which assigns this same value and returns here at once.
                if (_isPaused != value)
                {
                    _isPaused = value;
                    if (_pauseCheckbox != null && _pauseCheckbox.Checked != value)
                    {
                        _pauseCheckbox.Checked = value;
                    }
                    UpdatePauseVisual();
                    UpdateStatusBar();

                    // If un-pausing, refresh display
                    if (!_isPaused)
                    {
                        // Unpausing rebuilds the view so entries that arrived while paused appear.
                        UpdateDisplay();
                    }
                }
            }
        }

        /// <summary>
        /// Gets or sets the session start time for display.
        /// </summary>
        public DateTime? SessionStartTime
        {
            get => _sessionStartTime;
            set
            {
                // Null hides the session time; the status bar updates at once instead of waiting
                // for the next tick.
                _sessionStartTime = value;
                UpdateStatusBar();
            }
        }

        /// <summary>
        /// Gets or sets auto-scroll state.
        /// </summary>
        public bool AutoScrollEnabled
        {
            get => _autoScroll;
            set
            {
                // Changing this does not scroll at once; it takes effect on the next
                // UpdateDisplay.
                _autoScroll = value;
                if (_autoScrollCheckbox != null && _autoScrollCheckbox.Checked != value)
                {
                    _autoScrollCheckbox.Checked = value;
                }
            }
        }

        /// <summary>
        /// Gets the currently selected category filter.
        /// </summary>
        public string SelectedCategory => _categoryFilter?.SelectedItem?.ToString() ?? "All";

        /// <summary>
        /// Gets the currently selected level filter.
        /// </summary>
        public string SelectedLevel => _levelFilter?.SelectedItem?.ToString() ?? "All";

        /// <summary>
        /// Gets the current search text.
        /// </summary>
        public string SearchText => _searchBox?.Text ?? "";

        /// <summary>
        /// Sets the category filter programmatically.
        /// </summary>
        public void SetCategoryFilter(string category)
        {
            // IndexOf needs an exact, case-sensitive match, so "Player" selects that item while
            // "player" leaves the filter unchanged. A change of index raises SelectedIndexChanged,
            // which re-filters.
            if (_categoryFilter == null) return;

            int index = _categoryFilter.Items.IndexOf(category);
            if (index >= 0)
            {
                _categoryFilter.SelectedIndex = index;
            }
        }

        /// <summary>
        /// Sets the level filter programmatically.
        /// </summary>
        public void SetLevelFilter(string level)
        {
            // Same exact-match rule; the valid values are "All" and the six level names.
            if (_levelFilter == null) return;

            int index = _levelFilter.Items.IndexOf(level);
            if (index >= 0)
            {
                _levelFilter.SelectedIndex = index;
            }
        }

        /// <summary>
        /// Sets the search text programmatically.
        /// </summary>
        public void SetSearchText(string text)
        {
            // Each text change re-filters, and null is stored as empty text, which turns the
            // search off.
            if (_searchBox != null)
            {
                _searchBox.Text = text ?? "";
            }
        }

        /// <summary>
        /// Clears all filters to show all entries.
        /// </summary>
        public void ClearFilters()
        {
            // Each reset that changes a control re-filters separately, so up to three rebuilds
            // run.
            if (_categoryFilter != null) _categoryFilter.SelectedIndex = 0;
            if (_levelFilter != null) _levelFilter.SelectedIndex = 0;
            if (_searchBox != null) _searchBox.Text = "";
        }

        /// <summary>
        /// Programmatically scrolls to the bottom of the log.
        /// </summary>
        public void ScrollToEnd()
        {
            // Scrolls to the last filtered row whatever the auto-scroll setting.
            if (_logListView != null && _filteredEntries.Count > 0)
            {
                _logListView.EnsureVisible(_filteredEntries.Count - 1);
            }
        }

        /// <summary>
        /// Programmatically scrolls to the top of the log.
        /// </summary>
        public void ScrollToStart()
        {
            if (_logListView != null && _filteredEntries.Count > 0)
            {
                _logListView.EnsureVisible(0);
            }
        }

        /// <summary>
        /// Gets the current filtered entries.
        /// </summary>
        /// <returns>Copy of filtered entries.</returns>
        public List<LogEntry> GetFilteredEntries()
        {
            // Returns a new list the caller may change; the entries themselves are shared with the
            // panel.
            lock (_lockObject)
            {
                return new List<LogEntry>(_filteredEntries);
            }
        }

        /// <summary>
        /// Gets all entries (unfiltered).
        /// </summary>
        /// <returns>Copy of all entries.</returns>
        public List<LogEntry> GetAllEntries()
        {
            lock (_lockObject)
            {
                return new List<LogEntry>(_allEntries);
            }
        }

        /// <summary>
        /// Stops the timer before disposing it, and unbinds so the logger no longer holds this
        /// panel's handler and cannot call AddEntry on a disposed control.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _refreshTimer?.Stop();
                _refreshTimer?.Dispose();
                Unbind();
                _contextMenu?.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
