/*
 * Shows a two-pane window for inspecting the event handlers attached to the controls of a target
 * form: a tree of controls on the left, and on the right a list of the selected node's handlers
 * with a detail panel below it. LoadControlTree fills the tree from the EventInspector, either as
 * a flat list of controls that have handlers or as the full control hierarchy, and each node's Tag
 * holds a ControlEventInfo or a Control (the root holds the form). Selecting a node fills the
 * list, whose items carry EventHandlerDetail tags, and selecting an item sets _selectedHandler,
 * which enables Invoke and Detach. Both actions take their sender or target control from the
 * currently selected tree node, ask for confirmation and then call the EventInspector.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using MusicBeePlugin.Clouseau.Introspection;
using NLog;

namespace MusicBeePlugin.Clouseau.UI
{
    /// <summary>
    /// Interactive form for inspecting and controlling WinForms event handlers
    /// </summary>
    public class EventInspectorForm : Form
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        
        // Dark theme colors
        private static readonly Color DarkBackground = Color.FromArgb(30, 30, 30);
        private static readonly Color DarkPanel = Color.FromArgb(45, 45, 48);
        private static readonly Color DarkBorder = Color.FromArgb(67, 67, 70);
        private static readonly Color DarkText = Color.FromArgb(241, 241, 241);
        private static readonly Color DarkTextDim = Color.FromArgb(153, 153, 153);
        private static readonly Color DarkAccent = Color.FromArgb(0, 122, 204);
        private static readonly Color DarkHover = Color.FromArgb(62, 62, 64);
        /// <summary>
        /// Warning marks handlers flagged private in the list; success marks tree nodes whose
        /// control has handlers.
        /// </summary>
        private static readonly Color DarkWarning = Color.FromArgb(255, 200, 100);
        private static readonly Color DarkSuccess = Color.FromArgb(100, 200, 100);
        
        // Core components
        private readonly EventInspector _eventInspector;
        private readonly ReflectionExplorer _reflectionExplorer;
        /// <summary>
        /// Not readonly because LoadControlTree replaces it with a located form when it is null or
        /// disposed.
        /// </summary>
        private Form _targetForm;
        
        // UI Components
        private SplitContainer _mainSplit;
        private TreeView _controlTree;
        private ListView _handlerList;
        private TextBox _searchBox;
        private ToolStripStatusLabel _statusLabel;
        private Button _refreshButton;
        private Button _invokeButton;
        private Button _detachButton;
        private CheckBox _showAllControlsCheck;
        private Panel _detailPanel;
        private Label _detailLabel;

        // Data storage
        private List<ControlEventInfo> _allControlsWithHandlers;
        /// <summary>
        /// Set only from a handler-list selection and reset to null whenever the tree or the list
        /// is rebuilt; the button states and the Invoke and Detach actions all read it.
        /// </summary>
        private EventHandlerDetail _selectedHandler;
        
        /// <summary>
        /// Passing null makes the first LoadControlTree locate the target form through
        /// ReflectionExplorer.
        /// </summary>
        public EventInspectorForm() : this(null)
        {
        }
        
        public EventInspectorForm(Form targetForm)
        {
            _eventInspector = new EventInspector();
            _reflectionExplorer = new ReflectionExplorer();
            _targetForm = targetForm;
            
            // The components must exist before the load, which writes into the tree, list, status
            // label and buttons created here.
            InitializeComponents();
            LoadControlTree();
        }
        
        /// <summary>
        /// Builds a vertical split. The left side holds the control tree under a toolbar and search
        /// box; the right side holds the handler list between an action bar and a detail panel. A
        /// status strip runs along the bottom.
        /// </summary>
        private void InitializeComponents()
        {
            // Form properties
            Text = "Event Handler Inspector";
            Size = new Size(1000, 700);
            MinimumSize = new Size(800, 500);
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = DarkBackground;
            ForeColor = DarkText;
            SizeGripStyle = SizeGripStyle.Show;
            
            // Main split container
            _mainSplit = new SplitContainer
            {
                Dock = DockStyle.Fill,
                Orientation = Orientation.Vertical,
                SplitterWidth = 4,
                BackColor = DarkBackground
            };
            _mainSplit.Panel1.BackColor = DarkBackground;
            _mainSplit.Panel2.BackColor = DarkBackground;
            
            // Handle form shown event for proper initialization
            Shown += (s, e) => 
            {
                // These values are applied once the window is shown and the split has its real
                // width. If the setters reject a value that does not fit the current width, the
                // exception is swallowed and the default split stays.
                try
                {
                    _mainSplit.SplitterDistance = 400;
                    _mainSplit.Panel1MinSize = 250;
                    _mainSplit.Panel2MinSize = 300;
                }
                catch { }
            };
            
            // LEFT PANEL - Control tree
            var leftPanel = new Panel { Dock = DockStyle.Fill, BackColor = DarkBackground };
            
            // Top toolbar for tree
            var treeToolbar = new Panel { Dock = DockStyle.Top, Height = 45, BackColor = DarkPanel };
            // Both Refresh and toggling the checkbox rebuild the whole tree, which also clears the
            // handler list and the current selection.
            _refreshButton = CreateButton("Refresh", 10, 8, 80);
            _refreshButton.Height = 28;
            _refreshButton.Click += (s, e) => LoadControlTree();
            treeToolbar.Controls.Add(_refreshButton);
            
            _showAllControlsCheck = new CheckBox
            {
                Text = "Show All Controls",
                Location = new Point(90, 12),
                AutoSize = true,
                ForeColor = DarkText,
                Checked = false
            };
            _showAllControlsCheck.CheckedChanged += (s, e) => LoadControlTree();
            treeToolbar.Controls.Add(_showAllControlsCheck);
            
            // Search box
            _searchBox = new TextBox
            {
                Dock = DockStyle.Top,
                BackColor = DarkPanel,
                ForeColor = DarkText,
                BorderStyle = BorderStyle.FixedSingle,
                Font = new Font("Segoe UI", 9),
                Height = 24
            };
            _searchBox.TextChanged += OnSearchChanged;
            // A placeholder is simulated: the literal "Search controls..." appears in the dim
            // color while the box is empty and unfocused, and is removed on focus. OnSearchChanged
            // compares against the same text lowercased, so all three copies must change together.
            _searchBox.GotFocus += (s, e) => { 
                if (_searchBox.Text == "Search controls...") _searchBox.Text = ""; 
                _searchBox.ForeColor = DarkText;
            };
            _searchBox.LostFocus += (s, e) => { 
                if (string.IsNullOrEmpty(_searchBox.Text)) {
                    _searchBox.Text = "Search controls...";
                    _searchBox.ForeColor = DarkTextDim;
                }
            };
            // Setting the placeholder fires TextChanged, which OnSearchChanged ignores because the
            // text matches the placeholder.
            _searchBox.Text = "Search controls...";
            _searchBox.ForeColor = DarkTextDim;
            leftPanel.Controls.Add(_searchBox);
            // Added after the search box so that it is docked first and takes the top edge.
            leftPanel.Controls.Add(treeToolbar);
            
            // Control tree
            _controlTree = new TreeView
            {
                Dock = DockStyle.Fill,
                BackColor = DarkPanel,
                ForeColor = DarkText,
                BorderStyle = BorderStyle.None,
                Font = new Font("Consolas", 9),
                ShowLines = true,
                ShowPlusMinus = true,
                ShowRootLines = true,
                FullRowSelect = true
            };
            _controlTree.AfterSelect += OnControlSelected;
            // A double-click flashes the chosen control in the inspected form instead of changing
            // the list.
            _controlTree.NodeMouseDoubleClick += OnControlDoubleClick;
            leftPanel.Controls.Add(_controlTree);
            // WinForms docks the last-added control first; at the front the tree is docked last
            // and fills only what the toolbar and search box leave.
            _controlTree.BringToFront();
            
            _mainSplit.Panel1.Controls.Add(leftPanel);
            
            // RIGHT PANEL - Event handler details
            var rightPanel = new Panel { Dock = DockStyle.Fill, BackColor = DarkBackground };
            
            // Bottom - Detail panel
            _detailPanel = new Panel { Dock = DockStyle.Bottom, Height = 140, BackColor = DarkPanel };
            var detailHeader = new Label
            {
                Text = "Handler Details",
                Location = new Point(10, 10),
                AutoSize = true,
                ForeColor = DarkText,
                Font = new Font("Segoe UI", 9, FontStyle.Bold)
            };
            _detailPanel.Controls.Add(detailHeader);
            
            // Fixed at 380 by 95 pixels with no AutoSize, so the label does not grow with the
            // panel when the window is resized.
            _detailLabel = new Label
            {
                Location = new Point(10, 35),
                Size = new Size(380, 95),
                ForeColor = DarkTextDim,
                Font = new Font("Consolas", 9),
                Text = "Select a handler to view details"
            };
            _detailPanel.Controls.Add(_detailLabel);
            
            rightPanel.Controls.Add(_detailPanel);
            
            // Handler list
            _handlerList = new ListView
            {
                Dock = DockStyle.Fill,
                View = View.Details,
                FullRowSelect = true,
                GridLines = true,
                BackColor = DarkPanel,
                ForeColor = DarkText,
                BorderStyle = BorderStyle.None,
                Font = new Font("Consolas", 9)
            };
            // Column order matters: OnControlSelected builds each row from four strings in this
            // same order.
            _handlerList.Columns.Add("Event", 100);
            _handlerList.Columns.Add("Handler Method", 200);
            _handlerList.Columns.Add("Target Type", 200);
            _handlerList.Columns.Add("Access", 60);
            _handlerList.SelectedIndexChanged += OnHandlerSelected;
            _handlerList.DoubleClick += OnHandlerDoubleClick;
            rightPanel.Controls.Add(_handlerList);
            
            // Top - Action buttons
            var actionPanel = new Panel { Dock = DockStyle.Top, Height = 55, BackColor = DarkPanel };
            // Both action buttons start disabled; after this point only UpdateButtons changes
            // their state, based on _selectedHandler.
            _invokeButton = CreateButton("Invoke", 10, 10, 80);
            _invokeButton.Height = 30;
            _invokeButton.BackColor = Color.FromArgb(70, 130, 180);
            _invokeButton.Click += OnInvokeHandler;
            _invokeButton.Enabled = false;
            actionPanel.Controls.Add(_invokeButton);
            
            _detachButton = CreateButton("Detach", 100, 10, 90);
            _detachButton.Height = 30;
            _detachButton.BackColor = Color.FromArgb(180, 80, 80);
            _detachButton.Click += OnDetachHandler;
            _detachButton.Enabled = false;
            actionPanel.Controls.Add(_detachButton);
            
            var actionLabel = new Label
            {
                Text = "Event Handlers",
                Location = new Point(195, 16),
                AutoSize = true,
                ForeColor = DarkText,
                Font = new Font("Segoe UI", 9, FontStyle.Bold)
            };
            actionPanel.Controls.Add(actionLabel);
            
            rightPanel.Controls.Add(actionPanel);
            // Docked last, so the list fills the space between the action and detail panels.
            _handlerList.BringToFront();
            
            _mainSplit.Panel2.Controls.Add(rightPanel);

            // Status bar
            var statusStrip = new StatusStrip { BackColor = DarkPanel, SizingGrip = true };
            _statusLabel = new ToolStripStatusLabel("Ready") 
            { 
                ForeColor = DarkTextDim,
                Spring = true,
                TextAlign = ContentAlignment.MiddleLeft
            };
            statusStrip.Items.Add(_statusLabel);
            
            // Add controls in correct order
            Controls.Add(_mainSplit);
            // The status strip is added after the fill-docked split, so it is docked first and
            // claims the bottom edge before the split fills the rest.
            Controls.Add(statusStrip);
        }
        
        /// <summary>
        /// Shared flat dark styling with a default height of 25; each caller supplies position and
        /// width and may override the height.
        /// </summary>
        private Button CreateButton(string text, int x, int y, int width)
        {
            var button = new Button
            {
                Text = text,
                Location = new Point(x, y),
                Size = new Size(width, 25),
                BackColor = DarkPanel,
                ForeColor = DarkText,
                FlatStyle = FlatStyle.Flat
            };
            button.FlatAppearance.BorderColor = DarkBorder;
            button.FlatAppearance.MouseOverBackColor = DarkHover;
            return button;
        }
        
        /// <summary>
        /// Resets the selection state first, so the buttons are disabled during the rebuild and no
        /// handler from the previous tree stays selected.
        /// </summary>
        private void LoadControlTree()
        {
            _controlTree.Nodes.Clear();
            _handlerList.Items.Clear();
            _selectedHandler = null;
            UpdateButtons();
            
            try
            {
                // Find main form if not provided
                if (_targetForm == null || _targetForm.IsDisposed)
                {
                    // Re-locating whenever the held form is missing or disposed lets Refresh
                    // recover after the target window has been closed.
                    _targetForm = _reflectionExplorer.FindMainForm();
                }
                
                if (_targetForm == null)
                {
                    _controlTree.Nodes.Add("Could not find MusicBee main form");
                    _statusLabel.Text = "Error: Could not find target form";
                    return;
                }
                
                // Used only by the flat view below; the full view queries each control itself
                // while walking the hierarchy.
                _allControlsWithHandlers = _eventInspector.GetAllControlsWithHandlers(_targetForm);
                
                // Create root node
                var rootNode = _controlTree.Nodes.Add(_targetForm.Text ?? _targetForm.Name ?? "Main Form");
                // Tagging the root with the form lets selecting it list the form's own handlers
                // through GetEventHandlers.
                rootNode.Tag = _targetForm;
                rootNode.ForeColor = DarkAccent;
                
                if (_showAllControlsCheck.Checked)
                {
                    // Show full control tree with handler info
                    BuildFullControlTree(rootNode, _targetForm);
                }
                else
                {
                    // Show only controls with handlers (original behavior)
                    foreach (var info in _allControlsWithHandlers.OrderBy(c => c.Depth).ThenBy(c => c.ControlName))
                    {
                        // Entries come ordered by Depth, then ControlName, and are all added
                        // directly under the root whatever their real nesting. A control named
                        // okButton of type Button with two handlers shows as "okButton (Button)
                        // [2]".
                        var nodeText = $"{info.ControlName} ({info.ControlTypeName}) [{info.EventCount}]";
                        var node = rootNode.Nodes.Add(nodeText);
                        node.Tag = info;
                        node.ForeColor = DarkSuccess;
                    }
                }
                
                rootNode.Expand();
                
                // The counts come from a separate statistics call and do not depend on which view
                // is shown.
                var stats = _eventInspector.GetEventStatistics(_targetForm);
                _statusLabel.Text = $"Controls: {stats.TotalControlsWithHandlers} | Handlers: {stats.TotalHandlers}";

            }
            catch (Exception ex)
            {
                // On any failure an error node is added to the tree and the message is shown in
                // the status bar.
                Logger.Error(ex, "Error loading control tree");
                _controlTree.Nodes.Add($"Error: {ex.Message}");
                _statusLabel.Text = $"Error: {ex.Message}";
            }
        }
        
        /// <summary>
        /// Walks parentControl.Controls depth-first and queries each control's handlers once. An
        /// unnamed control shows its type name in brackets, for example "[Panel] (Panel)". Nodes
        /// for controls with handlers get a ControlEventInfo built here with the handlers captured
        /// at build time; the rest keep the bare Control.
        /// </summary>
        private void BuildFullControlTree(TreeNode parentNode, Control parentControl)
        {
            foreach (Control child in parentControl.Controls)
            {
                var handlers = _eventInspector.GetEventHandlers(child);
                var nodeName = string.IsNullOrEmpty(child.Name) ? $"[{child.GetType().Name}]" : child.Name;
                var nodeText = handlers.Count > 0 
                    ? $"{nodeName} ({child.GetType().Name}) [{handlers.Count}]"
                    : $"{nodeName} ({child.GetType().Name})";
                
                var node = parentNode.Nodes.Add(nodeText);
                
                if (handlers.Count > 0)
                {
                    // Store as ControlEventInfo for compatibility with OnControlSelected
                    node.Tag = new ControlEventInfo
                    {
                        Control = child,
                        ControlName = nodeName,
                        ControlType = child.GetType(),
                        ControlTypeName = child.GetType().Name,
                        EventHandlers = handlers,
                        EventCount = handlers.Count
                    };
                    node.ForeColor = DarkSuccess;
                }
                else 
                { 
                    // A bare Control tag makes OnControlSelected query the handlers again when the
                    // node is selected.
                    node.Tag = child; 
                    node.ForeColor = DarkTextDim; 
                }
                
                // Recursively add child controls
                if (child.Controls.Count > 0)
                {
                    // The recursion goes as deep as the controls are nested.
                    BuildFullControlTree(node, child);
                }
            }
        }
        
        /// <summary>
        /// Selects the first node, in depth-first pre-order, whose text contains the search text
        /// case-insensitively; typing "btn" jumps to the first node whose text includes "btn". Each
        /// keystroke searches again from the top. Empty text or the placeholder leaves the
        /// selection alone. Selecting fires AfterSelect, so the list shows that node's handlers.
        /// </summary>
        private void OnSearchChanged(object sender, EventArgs e)
        {
            var searchText = _searchBox.Text?.ToLowerInvariant();
            if (string.IsNullOrEmpty(searchText) || searchText == "search controls...") 
                return;
            
            foreach (TreeNode node in GetAllNodes(_controlTree.Nodes))
            {
                if (node.Text.ToLowerInvariant().Contains(searchText))
                {
                    _controlTree.SelectedNode = node;
                    node.EnsureVisible();
                    break;
                }
            }
        }
        
        /// <summary>
        /// Lazy pre-order walk: each node is yielded before its descendants, so a parent matches
        /// before its children, and the caller's break stops the walk early.
        /// </summary>
        private IEnumerable<TreeNode> GetAllNodes(TreeNodeCollection nodes)
        {
            foreach (TreeNode node in nodes)
            {
                yield return node;
                foreach (var child in GetAllNodes(node.Nodes))
                {
                    yield return child;
                }
            }
        }
        
        /// <summary>
        /// A ControlEventInfo tag supplies the handlers captured when the tree was built, while a
        /// Control tag, including the root form, is queried fresh; nodes without a tag, such as
        /// error messages, stop after the list is cleared.
        /// </summary>
        private void OnControlSelected(object sender, TreeViewEventArgs e)
        {
            _handlerList.Items.Clear();
            _selectedHandler = null;
            UpdateButtons();
            
            var tag = e.Node?.Tag;
            if (tag == null) return;
            
            List<EventHandlerDetail> handlers = null;
            
            if (tag is ControlEventInfo info)
            {
                handlers = info.EventHandlers;
            }
            else if (tag is Control control)
            {
                handlers = _eventInspector.GetEventHandlers(control);
            }
            
            if (handlers == null || handlers.Count == 0)
            {
                _detailLabel.Text = "No event handlers attached to this control";
                return;
            }
            
            foreach (var handler in handlers)
            {
                // The four strings follow the column order. A missing method or type name shows as
                // "?", and the Access column shows "private" or, for anything else, "public".
                var listItem = new ListViewItem(new[]
                {
                    handler.EventName,
                    handler.HandlerMethodName ?? "?",
                    handler.TargetTypeName ?? "?",
                    handler.IsPrivate ? "private" : "public"
                });
                listItem.Tag = handler;
                listItem.ForeColor = handler.IsPrivate ? DarkWarning : DarkText;
                listItem.BackColor = DarkPanel;
                _handlerList.Items.Add(listItem);
            }

            _statusLabel.Text = $"Showing {handlers.Count} handler(s) for {e.Node.Text}";
        }
        
        /// <summary>
        /// Handle double-click on control node to highlight it
        /// </summary>
        private void OnControlDoubleClick(object sender, TreeNodeMouseClickEventArgs e)
        {
            // Both tag kinds resolve to a control; the root's tag is the form, so double-clicking
            // the root flashes the whole form, and untagged nodes do nothing.
            var tag = e.Node?.Tag;
            
            // Get the control from the tag
            if (tag is ControlEventInfo info && info.Control != null)
            {
                HighlightControl(info.Control);
            }
            else if (tag is Control control)
            {
                HighlightControl(control);
            }
        }
        
        /// <summary>
        /// Highlight a control by briefly changing its background color
        /// </summary>
        private void HighlightControl(Control control)
        {
            try
            {
                // Refresh repaints at once so the yellow is visible before the timer. This Timer
                // is the Windows Forms one, which ticks on the UI thread: after 500 ms it restores
                // the color captured here, then stops and disposes itself, so it fires only once.
                var originalColor = control.BackColor;
                control.BackColor = Color.Yellow;
                control.Refresh();
                
                var timer = new Timer { Interval = 500 };
                timer.Tick += (s, e) =>
                {
                    control.BackColor = originalColor;
                    timer.Stop();
                    timer.Dispose();
                };
                timer.Start();
            }
            catch (Exception ex)
            {
                // A failed highlight is logged only at Debug level and is otherwise silent.
                Logger.Debug($"Could not highlight control: {ex.Message}");
            }
        }
        
        private void OnHandlerSelected(object sender, EventArgs e)
        {
            // Resetting first keeps the buttons disabled when the list loses its selection,
            // because SelectedIndexChanged also fires with zero items selected; an item whose tag
            // is not an EventHandlerDetail also leaves them disabled.
            _selectedHandler = null;
            UpdateButtons();

            if (_handlerList.SelectedItems.Count == 0)
            {
                _detailLabel.Text = "Select a handler to view details";
                return;
            }
            
            _selectedHandler = _handlerList.SelectedItems[0].Tag as EventHandlerDetail;
            if (_selectedHandler != null)
            {
                _detailLabel.Text = _selectedHandler.GetDetailedDescription();
                UpdateButtons();
            }
        }
        
        private void OnHandlerDoubleClick(object sender, EventArgs e)
        {
            // A double-click goes through the same path as the Invoke button, including its
            // confirmation dialog.
            if (_selectedHandler != null)
            {
                OnInvokeHandler(sender, e);
            }
        }
        
        private void UpdateButtons()
        {
            // The two buttons are always enabled or disabled together.
            _invokeButton.Enabled = _selectedHandler != null;
            _detachButton.Enabled = _selectedHandler != null;
        }
        
        /// <summary>
        /// After confirmation, the sender comes from the selected tree node (the node whose
        /// handlers fill the list) and stays null if that node's tag is neither a ControlEventInfo
        /// nor a Control. The handler is always called with EventArgs.Empty as its arguments.
        /// </summary>
        private void OnInvokeHandler(object sender, EventArgs e)
        {
            if (_selectedHandler == null) return;
            
            var result = MessageBox.Show(
                $"Invoke event handler?\n\n" +
                $"Event: {_selectedHandler.EventName}\n" +
                $"Handler: {_selectedHandler.TargetTypeName}.{_selectedHandler.HandlerMethodName}()\n\n" +
                $"This may trigger UI actions in MusicBee.",
                "Confirm Invoke",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question);
            
            // Any answer other than Yes cancels without touching the handler.
            if (result != DialogResult.Yes) return;
            
            try
            {
                object handlerSender = null;
                var selectedNode = _controlTree.SelectedNode;
                
                // Try to get sender from ControlEventInfo or Control
                if (selectedNode?.Tag is ControlEventInfo info)
                {
                    handlerSender = info.Control;
                }
                else if (selectedNode?.Tag is Control control)
                {
                    handlerSender = control;
                }
                
                // Any exception from this call is logged, shown in a message box and written to
                // the status bar.
                _eventInspector.InvokeHandler(_selectedHandler, handlerSender, EventArgs.Empty);
                _statusLabel.Text = $"Invoked: {_selectedHandler.HandlerMethodName}";
                Logger.Info($"User invoked handler: {_selectedHandler}");
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error invoking handler");
                MessageBox.Show(
                    $"Error invoking handler:\n{ex.Message}",
                    "Invoke Error",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                _statusLabel.Text = $"Error: {ex.Message}";
            }
        }
        
        /// <summary>
        /// Unlike Invoke, detaching needs a target control and stops with an error box when the
        /// selected node yields none.
        /// </summary>
        private void OnDetachHandler(object sender, EventArgs e)
        {
            if (_selectedHandler == null) return;
            
            var result = MessageBox.Show(
                $"WARNING: Detach event handler?\n\n" +
                $"Event: {_selectedHandler.EventName}\n" +
                $"Handler: {_selectedHandler.TargetTypeName}.{_selectedHandler.HandlerMethodName}()\n\n" +
                $"This may break MusicBee functionality!\n" +
                $"The change will persist until MusicBee is restarted.",
                "Confirm Detach",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Warning);
            
            if (result != DialogResult.Yes) return;
            
            try
            {
                Control targetControl = null;
                var selectedNode = _controlTree.SelectedNode;
                
                // Try to get control from ControlEventInfo or Control
                if (selectedNode?.Tag is ControlEventInfo info)
                {
                    targetControl = info.Control;
                }
                else if (selectedNode?.Tag is Control control)
                {
                    targetControl = control;
                }
                
                if (targetControl == null)
                {
                    MessageBox.Show("Could not find target control", "Error", 
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                // On success the whole tree is reloaded, which drops the detached handler from
                // view, clears the selection and disables both buttons. A false result only shows
                // a warning and leaves the tree as it is.
                if (_eventInspector.DetachEventHandler(targetControl, _selectedHandler))
                {
                    _statusLabel.Text = $"Detached: {_selectedHandler.HandlerMethodName}";
                    Logger.Warn($"User detached handler: {_selectedHandler}");
                    
                    // Refresh the list
                    LoadControlTree();
                }
                else
                {
                    MessageBox.Show("Failed to detach handler", "Error",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error detaching handler");
                MessageBox.Show(
                    $"Error detaching handler:\n{ex.Message}",
                    "Detach Error",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }
        
        protected override void OnFormClosing(FormClosingEventArgs e)
        {

            // Closing is passed straight to the base class with no extra cleanup.
            base.OnFormClosing(e);
        }
    }
}
