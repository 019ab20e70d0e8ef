/*
 * Builds a dark-themed inspector tab that shows the host's live controls, loaded assemblies, open
 * forms or menu items in a tree, and fills two detail lists when a node is selected. Each tree
 * node's Tag holds the object it stands for, such as a Control, Assembly or MenuItemInfo. The
 * selection handler dispatches on that Tag's runtime type to decide what the Properties & Fields
 * and Event Handlers & Methods lists show. Rows in the events list carry their own Tag, which the
 * Invoke button reads to call the chosen method by reflection after a confirmation prompt. The
 * overlay button creates and tears down a separate toolbar window, and that window's close event
 * resets the button state. All queries go through one shared ReflectionExplorer.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using NLog;
using MusicBeePlugin.Clouseau.Introspection;
using MusicBeePlugin.Clouseau.UI.Theme;

namespace MusicBeePlugin.Clouseau.UI.Tabs
{
    /// <summary>
    /// Spy tab for real-time UI element inspection.
    /// </summary>
    public class SpyTab : DashboardTabBase
    {
        /// <summary>
        /// Every reflection query in this tab goes through this explorer. The constructor falls
        /// back to a new instance when null is passed, so it is never null after construction.
        /// </summary>
        private readonly ReflectionExplorer _reflectionExplorer;

        // Spy-specific controls
        private TreeView _spyTreeView;
        /// <summary>
        /// Has four columns: Name, Type, Value and Access. Rows are added through AddMetadataItem
        /// so their colours stay the same.
        /// </summary>
        private ListView _spyMetadataList;
        /// <summary>
        /// Each row here carries a Tag that OnSpyInvokeMethod reads to decide how to invoke it. The
        /// list is cleared on every tree selection.
        /// </summary>
        private ListView _spyEventsList;
        private TextBox _spySearchBox;
        /// <summary>
        /// Null while no overlay is running. OnSpyOverlayToggle sets it and resets it, and
        /// OnSpyToolbarClosed also resets it.
        /// </summary>
        private SpyToolbar _spyToolbar;
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Both split sizes are assigned in the Load handler rather than here, because
        /// SplitterDistance must fall within the container's real size and minimum panel sizes.
        /// </summary>
        private SplitContainer _spyMainSplit;
        private SplitContainer _spyRightSplit;
        /// <summary>
        /// Kept as a field so its text and colour can switch between the start and stop states.
        /// </summary>
        private ToolStripButton _spyOverlayButton;

        public SpyTab(ReflectionExplorer reflectionExplorer)
        {
            // InitializeComponents ends by populating the tree through the explorer, so the
            // explorer must be assigned before that call.
            _reflectionExplorer = reflectionExplorer ?? new ReflectionExplorer();
            InitializeComponents();
        }

        private void InitializeComponents()
        {
            BackColor = DarkBackground;

            // MAIN LAYOUT: Main split panel splitter distance will be set on Load
            _spyMainSplit = new SplitContainer
            {
                Dock = DockStyle.Fill,
                Orientation = Orientation.Vertical,
                BackColor = DarkBackground,
                Panel1MinSize = 100,
                Panel2MinSize = 100
            };

            // LEFT: Assembly/Control Tree
            var leftPanel = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = DarkBackground
            };

            var spyTreeToolbar = new ToolStrip
            {
                BackColor = DarkPanel,
                ForeColor = DarkText,
                GripStyle = ToolStripGripStyle.Hidden,
                Renderer = new DarkToolStripRenderer()
            };

            // OnSpyRefresh later finds the View combo by walking the items of this button's owning
            // ToolStrip, so the combo must stay on the same strip as Refresh.
            var spyRefresh = new ToolStripButton("Refresh", null, OnSpyRefresh) { ForeColor = DarkText };
            spyTreeToolbar.Items.Add(spyRefresh);

            var spyExpandAll = new ToolStripButton("Expand All", null, OnSpyExpandAll) { ForeColor = DarkText };
            spyTreeToolbar.Items.Add(spyExpandAll);

            var spyCollapseAll = new ToolStripButton("Collapse", null, OnSpyCollapseAll) { ForeColor = DarkText };
            spyTreeToolbar.Items.Add(spyCollapseAll);

            // Spy overlay button
            spyTreeToolbar.Items.Add(new ToolStripSeparator());
            _spyOverlayButton = new ToolStripButton("Spy Overlay", null, OnSpyOverlayToggle)
            {
                ForeColor = DarkText,
                ToolTipText = "Start real-time UI element highlighting"
            };
            spyTreeToolbar.Items.Add(_spyOverlayButton);

            spyTreeToolbar.Items.Add(new ToolStripSeparator());

            var viewLabel = new ToolStripLabel("View:") { ForeColor = DarkText };
            spyTreeToolbar.Items.Add(viewLabel);

            var spyViewCombo = new ToolStripComboBox { ForeColor = DarkText, Width = 120 };
            spyViewCombo.ComboBox.BackColor = DarkPanel;
            spyViewCombo.ComboBox.ForeColor = DarkText;
            spyViewCombo.ComboBox.FlatStyle = FlatStyle.Flat;
            // These strings must match the case labels in PopulateSpyTree exactly. A string with
            // no matching case leaves the tree empty without any error node.
            spyViewCombo.Items.AddRange(new object[] { "UI Controls", "Assemblies", "Forms", "Menus" });
            // The index is set before SelectedIndexChanged is subscribed, so this first choice
            // does not trigger a repopulate. The constructor populates UI Controls explicitly
            // instead.
            spyViewCombo.SelectedIndex = 0;
            spyViewCombo.SelectedIndexChanged += OnSpyViewChanged;
            spyTreeToolbar.Items.Add(spyViewCombo);

            _spySearchBox = new TextBox
            {
                Dock = DockStyle.Top,
                BackColor = DarkPanel,
                ForeColor = DarkText,
                BorderStyle = BorderStyle.FixedSingle,
                Font = new Font("Segoe UI", 9F)
            };
            _spySearchBox.TextChanged += OnSpySearchChanged;
            // Placeholder handling: the literal "Search..." is cleared on focus and restored when
            // focus leaves an empty box. OnSpySearchChanged ignores that literal, so no search
            // runs for it.
            _spySearchBox.GotFocus += (s, e) => { if (_spySearchBox.Text == "Search...") { _spySearchBox.Text = ""; } };
            _spySearchBox.LostFocus += (s, e) => { if (string.IsNullOrEmpty(_spySearchBox.Text)) { _spySearchBox.Text = "Search..."; } };
            // Setting the text raises TextChanged, but OnSpySearchChanged returns early because
            // the lower-cased text equals the placeholder.
            _spySearchBox.Text = "Search...";
            _spySearchBox.ForeColor = DarkTextDim;

            _spyTreeView = new TreeView
            {
                Dock = DockStyle.Fill,
                BackColor = DarkPanel,
                ForeColor = DarkText,
                BorderStyle = BorderStyle.None,
                Font = new Font("Consolas", 9F),
                ShowLines = true,
                ShowPlusMinus = true,
                ShowRootLines = true,
                FullRowSelect = true
            };
            _spyTreeView.AfterSelect += OnSpyTreeNodeSelected;
            _spyTreeView.NodeMouseDoubleClick += OnSpyTreeNodeDoubleClick;

            // With docking, the control added last is laid out first. The toolbar added last
            // therefore takes the top edge, the search box docks just below it, and the Fill tree
            // takes the rest.
            leftPanel.Controls.Add(_spyTreeView);
            leftPanel.Controls.Add(_spySearchBox);
            leftPanel.Controls.Add(spyTreeToolbar);

            _spyMainSplit.Panel1.Controls.Add(leftPanel);

            // RIGHT: Details Split
            // Will set splitter distance on Load to avoid "SplitterDistance must be between..." exception.

            // RIGHT SPLIT: Will set splitter distance on Load
            _spyRightSplit = new SplitContainer
            {
                Dock = DockStyle.Fill,
                Orientation = Orientation.Horizontal,
                BackColor = DarkBackground,
                Panel1MinSize = 100,
                Panel2MinSize = 100,
                SplitterWidth = 8 // Show draggable splitter
            };

            // RIGHT-TOP: Metadata List
            var metadataPanel = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = DarkBackground
            };

            var metadataLabel = new Label
            {
                Text = "Properties & Fields",
                Dock = DockStyle.Top,
                Height = 40,
                BackColor = DarkPanel,
                ForeColor = DarkText,
                Font = new Font("Segoe UI", 9F, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(8, 0, 0, 0)
            };

            _spyMetadataList = new ListView
            {
                Dock = DockStyle.Fill,
                View = View.Details,
                FullRowSelect = true,
                GridLines = true,
                BackColor = DarkPanel,
                ForeColor = DarkText,
                BorderStyle = BorderStyle.None,
                Font = new Font("Consolas", 9F)
            };
            _spyMetadataList.Columns.Add("Name", 90);
            _spyMetadataList.Columns.Add("Type", 85);
            _spyMetadataList.Columns.Add("Value", 140);
            _spyMetadataList.Columns.Add("Access", 70);

            metadataPanel.Controls.Add(_spyMetadataList);
            // The label is added after the list, so it docks to the top and the Fill list takes
            // the space below it.
            metadataPanel.Controls.Add(metadataLabel);
            _spyRightSplit.Panel1.Controls.Add(metadataPanel);

            // Events list panel with toolbar
            var eventsPanel = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = DarkBackground
            };

            // Events header with invoke button
            var eventsHeaderPanel = new Panel
            {
                Dock = DockStyle.Top,
                Height = 45,
                BackColor = DarkPanel
            };

            // The label is placed absolutely rather than docked so that the Invoke button can sit
            // beside it. The label spans x 8 to 208, and the button starts at x 210.
            var eventsLabel = new Label
            {
                Text = "Event Handlers & Methods",
                Location = new Point(8, 0),
                Size = new Size(200, 45),
                TextAlign = ContentAlignment.MiddleLeft,
                ForeColor = DarkText,
                Font = new Font("Segoe UI", 9F, FontStyle.Bold)
            };

            // Clicking runs OnSpyInvokeMethod against the first selected row of the events list.
            var invokeButton = DarkTheme.CreateButton("Invoke", OnSpyInvokeMethod);
            invokeButton.Location = new Point(210, 8);
            invokeButton.Size = new Size(90, 30);
            invokeButton.BackColor = Color.FromArgb(70, 130, 180);

            eventsHeaderPanel.Controls.Add(eventsLabel);
            eventsHeaderPanel.Controls.Add(invokeButton);

            _spyEventsList = new ListView
            {
                Dock = DockStyle.Fill,
                View = View.Details,
                FullRowSelect = true,
                GridLines = true,
                BackColor = DarkPanel,
                ForeColor = DarkText,
                BorderStyle = BorderStyle.None,
                Font = new Font("Consolas", 9F)
            };
            _spyEventsList.Columns.Add("Event/Method", 100);
            _spyEventsList.Columns.Add("Handler", 115);
            _spyEventsList.Columns.Add("Target Type", 100);
            _spyEventsList.Columns.Add("Visibility", 80);

            eventsPanel.Controls.Add(_spyEventsList);
            // Same docking order as above: the header added last takes the top, and the events
            // list fills the rest.
            eventsPanel.Controls.Add(eventsHeaderPanel);
            _spyRightSplit.Panel2.Controls.Add(eventsPanel);

            _spyMainSplit.Panel2.Controls.Add(_spyRightSplit);
            Controls.Add(_spyMainSplit);

            // Set initial splitter distances on Load
            Load += (s, e) =>
            {
                // Sizes are checked because the container may have no size yet. For example, a
                // 900-pixel-wide tab gives the tree 300 pixels, and a 600-pixel-tall right pane
                // splits at 300.
                if (_spyMainSplit.Width > 0)
                {
                    _spyMainSplit.SplitterDistance = _spyMainSplit.Width / 3;
                }
                if (_spyRightSplit.Height > 0)
                {
                    _spyRightSplit.SplitterDistance = _spyRightSplit.Height / 2;
                }
            };

            // Populate initial view
            PopulateSpyTree("UI Controls");
        }

        /// <summary>
        /// Refresh the tree data.
        /// </summary>
        public override void RefreshData()
        {
            // Always rebuilds the UI Controls view, whatever the View combo shows. The Refresh
            // button, by contrast, reads the combo.
            PopulateSpyTree("UI Controls");
        }

        /// <summary>
        /// Populate the spy tree with UI controls
        /// </summary>
        private void PopulateSpyTree(string viewMode)
        {
            // The tree is cleared before the try block. On an exception, the red error node is
            // appended after any nodes added before the failure.
            _spyTreeView.Nodes.Clear();

            try
            {
                // A mode string that matches no case leaves the tree empty.
                switch (viewMode)
                {
                    case "UI Controls":
                        PopulateUIControlsTree();
                        break;
                    case "Assemblies":
                        PopulateAssembliesTree();
                        break;
                    case "Forms":
                        PopulateFormsTree();
                        break;
                    case "Menus":
                        PopulateMenusTree();
                        break;
                }
            }
            catch (Exception ex)
            {
                _spyTreeView.Nodes.Add($"Error: {ex.Message}").ForeColor = Color.Red;
            }
        }

        /// <summary>
        /// Populate UI controls tree
        /// </summary>
        private void PopulateUIControlsTree()
        {
            var mainForm = _reflectionExplorer.FindMainForm();
            if (mainForm == null)
            {
                // A missing main form is shown as a plain node rather than as an error.
                _spyTreeView.Nodes.Add("Could not find main form");
                return;
            }

            var rootNode = _spyTreeView.Nodes.Add("MainForm (" + mainForm.GetType().Name + ")");
            // The root is tagged with the form itself, so selecting it shows the form's own
            // properties and events, like any child control.
            rootNode.Tag = mainForm;
            rootNode.ForeColor = Color.FromArgb(100, 200, 255);

            PopulateControlNode(rootNode, mainForm);
            // Only the root is expanded. Deeper levels stay collapsed until Expand All or manual
            // expansion.
            rootNode.Expand();
        }

        /// <summary>
        /// Recursively populate control tree nodes
        /// </summary>
        private void PopulateControlNode(TreeNode parentNode, Control control)
        {
            foreach (Control child in control.Controls)
            {
                // The label uses the control's name when it has one, and otherwise its type in
                // brackets. For example, an unnamed Panel reads "[Panel] (Panel)", and a hidden
                // one gains " [HIDDEN]".
                string nodeText = $"{(string.IsNullOrEmpty(child.Name) ? $"[{child.GetType().Name}]" : child.Name)} ({child.GetType().Name})";
                if (!child.Visible)
                {
                    nodeText += " [HIDDEN]";
                }

                var node = parentNode.Nodes.Add(nodeText);
                // The selection handler relies on this Tag being the control, so it can show that
                // control's properties and events.
                node.Tag = child;

                // Set color based on type
                if (child is MenuStrip)
                {
                    // The first matching test wins. MenuStrip is tested before ToolStrip because
                    // MenuStrip derives from ToolStrip. A hidden MenuStrip, ToolStrip, Panel or
                    // SplitContainer keeps its type colour, and only other hidden controls are
                    // dimmed.
                    node.ForeColor = Color.FromArgb(255, 200, 100);
                }
                else if (child is ToolStrip)
                {
                    node.ForeColor = Color.FromArgb(200, 150, 255);
                }
                else if (child is Panel || child is SplitContainer)
                {
                    node.ForeColor = Color.FromArgb(150, 200, 150);
                }
                else if (!child.Visible)
                {
                    node.ForeColor = DarkTextDim;
                }
                else
                {
                    node.ForeColor = DarkText;
                }

                // Recursively add child controls
                if (child.Controls.Count > 0)
                {
                    // Depth-first recursion, so the call depth equals the nesting depth of the
                    // control hierarchy. The Count guard skips the call for leaf controls.
                    PopulateControlNode(node, child);
                }
            }
        }

        /// <summary>
        /// Populate assemblies tree
        /// </summary>
        private void PopulateAssembliesTree()
        {
            // Each string is passed to GetAssembliesByCategory and, upper-cased, labels a top
            // node. Category nodes have no Tag, so selecting one clears the detail lists and shows
            // nothing.
            var categories = new[] { "musicbee", "plugins", "ui", "system" };

            foreach (var category in categories)
            {
                var categoryNode = _spyTreeView.Nodes.Add(category.ToUpper());
                categoryNode.ForeColor = Color.FromArgb(100, 200, 255);

                var assemblies = _reflectionExplorer.GetAssembliesByCategory(category);
                // At most 50 assemblies are listed per category.
                foreach (var asm in assemblies.Take(50))
                {
                    var asmNode = categoryNode.Nodes.Add($"{asm.Name} v{asm.Version}");
                    // The Tag holds the Assembly so that selection or double-click can load its
                    // types. The "Loading..." child only gives the node an expand box, and it is
                    // cleared before the real types are added.
                    asmNode.Tag = asm.Assembly;
                    asmNode.ForeColor = DarkText;

                    // Add placeholder for types
                    asmNode.Nodes.Add("Loading...");
                }
            }
        }

        /// <summary>
        /// Populate forms tree
        /// </summary>
        private void PopulateFormsTree()
        {
            var forms = _reflectionExplorer.GetOpenForms();

            foreach (var form in forms)
            {
                var node = _spyTreeView.Nodes.Add($"{form.Text} ({form.Type})");
                node.Tag = form.Form;
                node.ForeColor = Color.FromArgb(100, 200, 255);

                // The child is a count label with no Tag, not a list of the form's controls.
                node.Nodes.Add($"{form.ControlCount} controls...");
            }
        }

        /// <summary>
        /// Populate menus tree
        /// </summary>
        private void PopulateMenusTree()
        {
            var mainForm = _reflectionExplorer.FindMainForm();
            if (mainForm == null)
            {
                _spyTreeView.Nodes.Add("Could not find main form");
                return;
            }

            // MainMenuStrip is added first, and the Contains check stops it being added again when
            // it is also a direct child. Only direct children of the form are searched, not nested
            // containers.
            var menus = new List<MenuStrip>();
            if (mainForm.MainMenuStrip != null)
            {
                menus.Add(mainForm.MainMenuStrip);
            }

            // Find menu strips in controls
            foreach (Control c in mainForm.Controls)
            {
                if (c is MenuStrip ms && !menus.Contains(ms))
                {
                    menus.Add(ms);
                }
            }

            if (menus.Count == 0)
            {
                _spyTreeView.Nodes.Add("No menus found on main form");
                return;
            }

            foreach (var menu in menus)
            {
                var menuNode = _spyTreeView.Nodes.Add($"Menu: {menu.Name}");
                menuNode.Tag = menu;
                menuNode.ForeColor = Color.FromArgb(255, 200, 100);

                var items = _reflectionExplorer.GetMenuItems(menu);
                foreach (var item in items)
                {
                    // Each item node is tagged with its MenuItemInfo. Selection uses it to fill
                    // both detail lists, and Invoke uses it to call the handler.
                    var itemNode = menuNode.Nodes.Add(item.Path);
                    itemNode.Tag = item;

                    if (item.ClickHandler != null)
                    {
                        itemNode.ForeColor = Color.FromArgb(100, 255, 100);
                        // Items with a handler are shown green with the handler name appended. For
                        // example, a handler named OnOpen adds " -> OnOpen()". Items without a
                        // handler are dimmed.
                        itemNode.Text += $" -> {item.ClickHandler.Name}()";
                    }
                    else
                    {
                        itemNode.ForeColor = DarkTextDim;
                    }
                }

                menuNode.Expand();
            }
        }

        /// <summary>
        /// Toggle spy overlay mode on/off.
        /// </summary>
        private void OnSpyOverlayToggle(object sender, EventArgs e)
        {
            try
            {
                // A toolbar that has already been disposed counts as not running, so this click
                // starts a new one instead of trying to stop it.
                if (_spyToolbar == null || _spyToolbar.IsDisposed)
                {
                    // Get main form handle
                    var mainForm = _reflectionExplorer?.FindMainForm();
                    // When no main form is found, IntPtr.Zero is passed to SpyToolbar.
                    var mainFormHandle = mainForm?.Handle ?? IntPtr.Zero;
                    _spyToolbar = new SpyToolbar(mainFormHandle);
                    // Subscribing before Show lets OnSpyToolbarClosed reset the button if the
                    // toolbar window is closed directly.
                    _spyToolbar.ToolbarClosed += OnSpyToolbarClosed;
                    _spyToolbar.Show();

                    _spyOverlayButton.Text = "Stop Overlay";
                    _spyOverlayButton.ForeColor = Color.FromArgb(0, 174, 255);
                    // Spy mode starts after the toolbar is shown and the button is updated. An
                    // exception here is logged and shown by the catch below, while the button
                    // keeps its "Stop Overlay" text.
                    _spyToolbar.OverlayForm.StartSpyMode();
                    Logger.Info("Spy overlay started");
                }
                else
                {
                    // Spy mode is stopped before the toolbar closes, and the field is cleared here
                    // so the next click takes the start branch.
                    _spyToolbar.OverlayForm.StopSpyMode();
                    _spyToolbar.Close();
                    _spyToolbar = null;

                    _spyOverlayButton.Text = "Spy Overlay";
                    _spyOverlayButton.ForeColor = DarkText;
                    Logger.Info("Spy overlay stopped");
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error toggling spy overlay");
                MessageBox.Show($"Error toggling spy overlay:\n{ex.Message}", "Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void OnSpyToolbarClosed(object sender, EventArgs e)
        {
            // Returns the field and the button to the stopped state, so the next overlay click
            // creates a fresh toolbar.
            _spyToolbar = null;
            _spyOverlayButton.Text = "Spy Overlay";
            _spyOverlayButton.ForeColor = DarkText;
        }

        private void OnSpyRefresh(object sender, EventArgs e)
        {
            // Finds the View combo through the clicked button's owning ToolStrip. If the sender is
            // not a ToolStripButton, or there is no combo or selection, it falls back to UI
            // Controls.
            var viewCombo = (sender as ToolStripButton)?.Owner?.Items
                .OfType<ToolStripComboBox>()
                .FirstOrDefault();
            var viewMode = viewCombo?.SelectedItem?.ToString() ?? "UI Controls";
            PopulateSpyTree(viewMode);
        }

        private void OnSpyExpandAll(object sender, EventArgs e)
        {
            _spyTreeView.ExpandAll();
        }

        private void OnSpyCollapseAll(object sender, EventArgs e)
        {
            _spyTreeView.CollapseAll();
        }

        private void OnSpyViewChanged(object sender, EventArgs e)
        {
            // A null selection is ignored, which leaves the current tree as it is.
            if (sender is ToolStripComboBox combo && combo.SelectedItem != null)
            {
                PopulateSpyTree(combo.SelectedItem.ToString());
            }
        }

        private void OnSpySearchChanged(object sender, EventArgs e)
        {
            // Runs a case-insensitive substring search on every keystroke, from the top of the
            // tree. It selects only the first match in pre-order. For example, typing "pan"
            // selects the first node containing "Panel" or "PANEL". Setting SelectedNode raises
            // AfterSelect, so the detail lists follow the match.
            var searchText = _spySearchBox.Text?.ToLower();
            if (string.IsNullOrEmpty(searchText) || searchText == "search...") return;

            foreach (TreeNode node in GetAllNodes(_spyTreeView.Nodes))
            {
                if (node.Text.ToLower().Contains(searchText))
                {
                    _spyTreeView.SelectedNode = node;
                    node.EnsureVisible();
                    break;
                }
            }
        }

        /// <summary>
        /// Lazily yields nodes in pre-order, parent before children, by recursing into each node's
        /// Nodes. Only nodes already in the tree are visited, so an assembly's types can be found
        /// only after they are loaded.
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

        private void OnSpyTreeNodeSelected(object sender, TreeViewEventArgs e)
        {
            // Both lists are cleared first. A node with no Tag, or with a Tag of a type not
            // handled below (such as a Type), therefore leaves them empty.
            _spyMetadataList.Items.Clear();
            _spyEventsList.Items.Clear();

            var selectedObject = e.Node?.Tag;
            if (selectedObject == null) return;

            // Control selected
            if (selectedObject is Control control)
            {
                // A control fills both lists: its properties and fields on top, and its handlers
                // and invokable methods below.
                PopulateControlMetadata(control);
                PopulateControlEvents(control);
            }
            // Assembly selected
            else if (selectedObject is Assembly assembly)
            {
                // The children, including the placeholder, are cleared first, as on double-click,
                // so selecting the assembly again does not add its types again.
                e.Node.Nodes.Clear();
                PopulateAssemblyTypes(assembly, e.Node);
            }
            // Menu item selected
            else if (selectedObject is MenuItemInfo menuItem)
            {
                // A menu item fills the metadata list and, when it has a click handler, one row in
                // the events list.
                PopulateMenuItemInfo(menuItem);
            }
        }

        private void OnSpyTreeNodeDoubleClick(object sender, TreeNodeMouseClickEventArgs e)
        {
            if (e.Node?.Tag is Assembly assembly)
            {
                // Loads an assembly's types the same way selection does, clearing the children
                // first so they are not duplicated, then expands the node.
                e.Node.Nodes.Clear();
                PopulateAssemblyTypes(assembly, e.Node);
                e.Node.Expand();
            }
        }

        private void PopulateControlMetadata(Control control)
        {
            // Public properties
            AddMetadataItem("Name", "string", control.Name, "public");
            // A fixed set of public properties comes first, followed by up to 30 fields from
            // GetPrivateFields.
            AddMetadataItem("Type", "Type", control.GetType().FullName, "public");
            AddMetadataItem("Visible", "bool", control.Visible.ToString(), "public");
            AddMetadataItem("Enabled", "bool", control.Enabled.ToString(), "public");
            AddMetadataItem("Bounds", "Rectangle", control.Bounds.ToString(), "public");
            AddMetadataItem("Dock", "DockStyle", control.Dock.ToString(), "public");
            AddMetadataItem("Anchor", "AnchorStyles", control.Anchor.ToString(), "public");

            // Private/internal fields
            var fields = _reflectionExplorer.GetPrivateFields(control);
            foreach (var field in fields.Take(30))
            {
                // A private field is labelled private whether or not it is static. Any other field
                // reads "static" when static and "internal" otherwise.
                string access = field.IsPrivate ? "private" : (field.IsStatic ? "static" : "internal");
                // A null FieldType is shown as "?". The item is returned so private fields can be
                // dimmed below.
                var item = AddMetadataItem(field.Name, field.FieldType?.Name ?? "?", field.ValueString, access);

                if (field.IsPrivate)
                {
                    item.ForeColor = DarkTextDim;
                }
            }
        }

        private void PopulateControlEvents(Control control)
        {
            // Event handlers
            var events = _reflectionExplorer.GetEventHandlers(control);
            foreach (var evt in events)
            {
                var item = new ListViewItem(new[]
                {
                    evt.EventName,
                    evt.HandlerMethod?.Name ?? "?",
                    evt.TargetType?.Name ?? "?",
                    evt.HandlerMethod?.IsPrivate == true ? "private" : "public"
                });
                item.Tag = evt;
                item.ForeColor = evt.HandlerMethod?.IsPrivate == true ? Color.FromArgb(255, 200, 100) : DarkText;
                item.BackColor = DarkPanel;
                _spyEventsList.Items.Add(item);
            }

            // Also show non-public methods that could be invoked
            var methods = control.GetType()
                .GetMethods(BindingFlags.NonPublic | BindingFlags.Instance)
                .Where(m => !m.IsSpecialName && m.GetParameters().Length == 0)
                .Take(20);

            // The list holds only non-public instance methods with no parameters, capped at 20.
            // Special-name methods such as property accessors and event add/remove are left out.
            // Invoke calls these with a null argument list. Inherited non-private methods from
            // base classes are included, which is why the third column shows DeclaringType.
            foreach (var method in methods)
            {
                // Any non-private method in this list, protected included, is labelled "internal".
                var item = new ListViewItem(new[]
                {
                    "[Method]",
                    method.Name + "()",
                    method.DeclaringType?.Name ?? "?",
                    method.IsPrivate ? "private" : "internal"
                });
                // Each method is paired with its control so OnSpyInvokeMethod knows which instance
                // to call it on.
                item.Tag = new MethodInvokeInfo { Target = control, Method = method };
                item.ForeColor = Color.FromArgb(150, 150, 255);
                item.BackColor = DarkPanel;
                _spyEventsList.Items.Add(item);
            }
        }

        private void PopulateAssemblyTypes(Assembly assembly, TreeNode parentNode)
        {
            try
            {
                // Takes at most 100 types, and each node is tagged with its Type. The "Type Count"
                // row counts this capped query, so it never exceeds 100 and is not the assembly's
                // total.
                var types = _reflectionExplorer.GetTypes(assembly).Take(100);
                foreach (var type in types)
                {
                    var node = parentNode.Nodes.Add(type.FullName);
                    node.Tag = type.Type;
                    node.ForeColor = type.IsPublic ? DarkText : DarkTextDim;
                }

                // Show assembly info in metadata panel
                _spyMetadataList.Items.Clear();
                AddMetadataItem("Assembly", "string", assembly.GetName().Name, "public");
                AddMetadataItem("Version", "string", assembly.GetName().Version?.ToString() ?? "?", "public");
                AddMetadataItem("Type Count", "int", types.Count().ToString(), "public");
            }
            catch (Exception ex)
            {
                // A failure is shown as a metadata row with access "error". Type nodes added
                // before the failure stay in the tree.
                AddMetadataItem("Error", "string", ex.Message, "error");
            }
        }

        private void PopulateMenuItemInfo(MenuItemInfo menuItem)
        {
            // These rows are added to the lists that OnSpyTreeNodeSelected has just cleared.
            AddMetadataItem("Path", "string", menuItem.Path, "public");
            AddMetadataItem("Text", "string", menuItem.Text, "public");
            AddMetadataItem("Name", "string", menuItem.Name, "public");
            AddMetadataItem("Enabled", "bool", menuItem.Enabled.ToString(), "public");
            // A null ShortcutKeys value is shown as "None".
            AddMetadataItem("Shortcut", "string", menuItem.ShortcutKeys ?? "None", "public");

            if (menuItem.ClickHandler != null)
            {
                AddMetadataItem("Handler", "MethodInfo", menuItem.ClickHandler.Name, "private");
                AddMetadataItem("Target", "Type", menuItem.HandlerTarget?.FullName ?? "?", "private");

                var item = new ListViewItem(new[]
                {
                    "Click",
                    menuItem.ClickHandler.Name + "()",
                    menuItem.HandlerTarget?.Name ?? "?",
                    menuItem.ClickHandler.IsPrivate ? "private" : "public"
                });
                // The row is tagged with the MenuItemInfo, so OnSpyInvokeMethod takes its menu
                // branch and calls the handler on the main form.
                item.Tag = menuItem;
                item.ForeColor = Color.FromArgb(100, 255, 100);
                item.BackColor = DarkPanel;
                _spyEventsList.Items.Add(item);
            }
        }

        private ListViewItem AddMetadataItem(string name, string type, string value, string access)
        {
            // Every metadata row goes through here so the colours stay uniform. The item is
            // returned so callers can restyle it.
            var item = new ListViewItem(new[] { name, type, value, access });
            item.ForeColor = DarkText;
            item.BackColor = DarkPanel;
            _spyMetadataList.Items.Add(item);
            return item;
        }

        private void OnSpyInvokeMethod(object sender, EventArgs e)
        {
            if (_spyEventsList.SelectedItems.Count == 0)
            {
                MessageBox.Show("Select a method or event handler to invoke.", "No Selection", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Only the first selected row is used. Its Tag decides the branch below, and a Tag
            // matching no branch does nothing.
            var selectedInfo = _spyEventsList.SelectedItems[0].Tag;

            try
            {
                // An event row needs both a Target and a HandlerMethod. Without either, it matches
                // no branch and nothing is invoked.
                if (selectedInfo is EventHandlerInfo evtInfo && evtInfo.Target != null && evtInfo.HandlerMethod != null)
                {
                    if (MessageBox.Show($"Invoke method: {evtInfo.HandlerMethod.Name}?\n\nTarget: {evtInfo.TargetType?.Name}\nThis may trigger UI actions.",
                        "Confirm Invoke", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                    {
                        // A two-parameter handler gets null as sender and EventArgs.Empty. Any
                        // other parameter count passes null, which works only for parameterless
                        // methods. Otherwise Invoke throws, and the catch below reports it.
                        var parameters = evtInfo.HandlerMethod.GetParameters().Length == 2 ? new object[] { null, EventArgs.Empty } : null;
                        evtInfo.HandlerMethod.Invoke(evtInfo.Target, parameters);
                        Logger.Info($"Invoked: {evtInfo.HandlerMethod.Name}");
                    }
                }
                else if (selectedInfo is MethodInvokeInfo methodInfo)
                {
                    if (MessageBox.Show($"Invoke method: {methodInfo.Method.Name}()?\n\nTarget: {methodInfo.Target?.GetType().Name}\nThis may trigger UI actions.",
                        "Confirm Invoke", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                    {
                        // Listed methods take no parameters, so a null argument list fits them.
                        methodInfo.Method.Invoke(methodInfo.Target, null);
                        Logger.Info($"Invoked: {methodInfo.Method.Name}");
                    }
                }
                else if (selectedInfo is MenuItemInfo menuInfo && menuInfo.ClickHandler != null)
                {
                    if (MessageBox.Show($"Invoke menu handler: {menuInfo.ClickHandler.Name}?\n\nMenu: {menuInfo.Path}\nThis may trigger UI actions.",
                        "Confirm Invoke", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                    {
                        var parameters = menuInfo.ClickHandler.GetParameters().Length == 2 ? new object[] { null, EventArgs.Empty } : null;
                        var mainForm = _reflectionExplorer.FindMainForm();
                        // The handler is invoked only when its target type is exactly the main
                        // form's type, because the main form is the only instance available. Any
                        // other target type, including a base type, shows the warning.
                        if (mainForm != null && menuInfo.HandlerTarget == mainForm.GetType())
                        {
                            menuInfo.ClickHandler.Invoke(mainForm, parameters);
                            Logger.Info($"Invoked menu: {menuInfo.Path}");
                        }
                        else
                        {
                            MessageBox.Show("Could not determine target instance for this handler.", "Invoke Failed", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions from reflection, including those thrown inside the invoked method,
                // are logged and shown here.
                Logger.Error(ex, "Error invoking method");
                MessageBox.Show($"Error invoking method:\n{ex.Message}", "Invoke Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        /// <summary>
        /// Pairs a control with one of its parameterless methods so the Invoke button can call it
        /// on that instance.
        /// </summary>
        private class MethodInvokeInfo
        {
            public object Target { get; set; }
            public MethodInfo Method { get; set; }
        }
    }
}
