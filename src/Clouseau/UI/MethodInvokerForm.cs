/*
 * Shows a dark-themed window that lists loaded assemblies in a tree, loads their types and methods
 * only when a node is expanded, shows the chosen method's signature with one input per parameter,
 * and calls static methods through MethodInvoker. Each tree node carries a NodeTag saying what it
 * stands for, and the selection handler reads it to set _selectedMethod and _selectedType, which
 * the invoke, copy and logging code then share. Parameter inputs are built in _parametersPanel
 * with each parameter's info in the control's Tag, and CollectParameters finds them again by
 * parameter name to turn their text into arguments. Results and errors are written in colour to
 * the result box, and when an EventLogger is supplied each completed invocation is added to its
 * buffer. Changing the filter or search text, or pressing Refresh, rebuilds the tree from the top.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Design;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using MusicBeePlugin.Clouseau.Introspection;
using MusicBeePlugin.Clouseau.Logging;
using NLog;
using MethodInvoker = MusicBeePlugin.Clouseau.Introspection.MethodInvoker;

namespace MusicBeePlugin.Clouseau.UI
{
    /// <summary>
    /// Modal form for browsing assemblies, viewing method signatures, and invoking methods.
    /// Dark theme, WinForms only.
    /// </summary>
    public class MethodInvokerForm : Form
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        #region Fields

        private SplitContainer _mainSplitContainer;
        private TreeView _browseTreeView;
        private Panel _detailsPanel;
        private Label _signatureLabel;
        private Panel _parametersPanel;
        private Button _invokeButton;
        private RichTextBox _resultTextBox;
        private CheckBox _showPrivateCheckbox;
        private TextBox _searchBox;
        private ComboBox _filterComboBox;
        private StatusStrip _statusStrip;
        private ToolStripStatusLabel _statusLabel;

        private readonly ReflectionExplorer _reflectionExplorer;
        private readonly MethodInvoker _methodInvoker;
        private readonly EventLogger _eventLogger;
        /// <summary>
        /// Set when a method node is selected and cleared when any other tagged node is selected;
        /// OnInvokeClick, OnCopySignature and LogInvocation all read it.
        /// </summary>
        private MethodInvoker.MethodDisplayInfo _selectedMethod;
        /// <summary>
        /// Target object for instance calls; it is reset to null on every selection, so the
        /// instance branch in OnInvokeClick is only taken once this field has been set to an
        /// object.
        /// </summary>
        private object _selectedInstance;
        private Type _selectedType;
        /// <summary>
        /// Holds only the text boxes built for the current method and is emptied together with the
        /// panel.
        /// </summary>
        private List<TextBox> _parameterInputs;
        /// <summary>
        /// Emptied whenever the tree is rebuilt.
        /// </summary>
        private Dictionary<TreeNode, object> _nodeTagCache;

        // Dark theme colors
        private static readonly Color DarkBackground = Color.FromArgb(30, 30, 30);
        private static readonly Color DarkPanel = Color.FromArgb(45, 45, 48);
        private static readonly Color DarkBorder = Color.FromArgb(67, 67, 70);
        private static readonly Color DarkText = Color.FromArgb(241, 241, 241);
        private static readonly Color DarkTextDim = Color.FromArgb(153, 153, 153);
        private static readonly Color DarkAccent = Color.FromArgb(0, 122, 204);
        private static readonly Color DarkHover = Color.FromArgb(62, 62, 64);
        private static readonly Color DarkSuccess = Color.FromArgb(76, 175, 80);
        private static readonly Color DarkError = Color.FromArgb(244, 67, 54);

        #endregion

        #region Constructor

        /// <summary>
        /// The event logger is optional; when it is null, invocations are shown but not logged. The
        /// three init calls run in this order because PopulateAssemblyTree reads _filterComboBox
        /// and writes to _browseTreeView, both created by InitializeComponents.
        /// </summary>
        public MethodInvokerForm(EventLogger eventLogger = null)
        {
            _reflectionExplorer = new ReflectionExplorer();
            _methodInvoker = new MethodInvoker();
            _eventLogger = eventLogger;
            _parameterInputs = new List<TextBox>();
            _nodeTagCache = new Dictionary<TreeNode, object>();

            InitializeForm();
            InitializeComponents();
            PopulateAssemblyTree();
        }

        #endregion

        #region Initialization

        private void InitializeForm()
        {
            Text = "Method Invoker - mb_clouseau";
            Size = new Size(1100, 750);
            MinimumSize = new Size(800, 500);
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = DarkBackground;
            ForeColor = DarkText;
        }

        private void InitializeComponents()
        {
            // Layout is suspended while the control tree is built so docking is worked out once,
            // at ResumeLayout.
            SuspendLayout();

            // Main split container
            _mainSplitContainer = new SplitContainer
            {
                Dock = DockStyle.Fill,
                Orientation = Orientation.Vertical,
                BackColor = DarkBackground
            };

            // Set splitter distance after form is shown when width is known
            Shown += (s, e) =>
            {
                // Setting these before the form has its real width can throw when the minimum
                // sizes do not fit, so they are applied on Shown and any such error is dropped,
                // leaving the default split.
                try
                {
                    _mainSplitContainer.SplitterDistance = 400;
                    _mainSplitContainer.Panel1MinSize = 200;
                    _mainSplitContainer.Panel2MinSize = 250;
                }
                catch
                {
                    // Ignore sizing issues
                }
            };

            // === Left Panel: Tree View ===
            var leftPanel = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = DarkBackground
            };

            // Toolbar at top of left panel
            var toolbarPanel = CreateToolbar();

            // Tree view (fills remaining space)
            _browseTreeView = new TreeView
            {
                Dock = DockStyle.Fill,
                BackColor = DarkPanel,
                ForeColor = DarkText,
                BorderStyle = BorderStyle.None,
                Font = new Font("Consolas", 9F),
                ShowLines = true,
                ShowPlusMinus = true,
                ShowRootLines = true,
                FullRowSelect = true,
                HideSelection = false
            };
            // Selecting a node fills the details panel, expanding a node replaces its placeholder
            // child with real children, and double-clicking a static method invokes it straight
            // away.
            _browseTreeView.AfterSelect += OnTreeNodeSelected;
            _browseTreeView.BeforeExpand += OnTreeNodeExpanding;
            _browseTreeView.NodeMouseDoubleClick += OnTreeNodeDoubleClick;

            // WinForms docks the last-added control first: the toolbar, added after the tree,
            // takes the top edge and the tree fills the rest.
            leftPanel.Controls.Add(_browseTreeView);
            leftPanel.Controls.Add(toolbarPanel);
            _mainSplitContainer.Panel1.Controls.Add(leftPanel);

            // === Right Panel: Details ===
            _detailsPanel = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = DarkBackground,
                Padding = new Padding(15)
            };

            // Builds the right-hand controls into _detailsPanel, which must already exist at this
            // point.
            CreateDetailsPanel();
            _mainSplitContainer.Panel2.Controls.Add(_detailsPanel);

            // Add main container to form
            Controls.Add(_mainSplitContainer);

            // === Status Bar ===
            CreateStatusBar();
            // The status strip is added after the split container, so it docks first and takes the
            // bottom edge; the split container fills the rest.
            Controls.Add(_statusStrip);

            ResumeLayout(false);
        }

        private Panel CreateToolbar()
        {
            // Two rows at fixed positions: filter, private checkbox and refresh on the first row
            // at about y=5, search box and clear button on the second at about y=43, which is why
            // the panel is 80 pixels tall.
            var panel = new Panel
            {
                Dock = DockStyle.Top,
                Height = 80,
                BackColor = DarkPanel,
                Padding = new Padding(10)
            };

            // Filter label and combo
            var lblFilter = new Label
            {
                Text = "Filter:",
                Location = new Point(5, 8),
                AutoSize = true,
                ForeColor = DarkText
            };
            panel.Controls.Add(lblFilter);

            _filterComboBox = new ComboBox
            {
                Location = new Point(60, 5),
                Width = 100,
                DropDownStyle = ComboBoxStyle.DropDownList,
                BackColor = DarkPanel,
                ForeColor = DarkText,
                FlatStyle = FlatStyle.Flat
            };
            // The entries other than "All" are lowered and passed to
            // ReflectionExplorer.GetAssembliesByCategory, so "MusicBee" becomes "musicbee".
            _filterComboBox.Items.AddRange(new object[] { "All", "MusicBee", "Plugins", "UI", "System" });
            // Selecting index 0 before the handler is attached keeps this initial choice from
            // rebuilding the tree before it exists.
            _filterComboBox.SelectedIndex = 0;
            _filterComboBox.SelectedIndexChanged += OnFilterChanged;
            panel.Controls.Add(_filterComboBox);

            // Private checkbox
            _showPrivateCheckbox = new CheckBox
            {
                Text = "Private",
                Location = new Point(175, 7),
                AutoSize = true,
                ForeColor = DarkText,
                Checked = false
            };
            // Only refreshes the selected type node; other nodes keep the visibility they were
            // loaded with until they are loaded again.
            _showPrivateCheckbox.CheckedChanged += OnShowPrivateChanged;
            panel.Controls.Add(_showPrivateCheckbox);

            var btnRefresh = CreateDarkButton("Refresh", OnRefreshClick);
            btnRefresh.Location = new Point(285, 4);
            btnRefresh.Height = 30;
            btnRefresh.Width = 80;
            panel.Controls.Add(btnRefresh);

            // Search row below
            var lblSearch = new Label
            {
                Text = "Search:",
                Location = new Point(5, 45),
                AutoSize = true,
                ForeColor = DarkText
            };
            panel.Controls.Add(lblSearch);

            _searchBox = new TextBox
            {
                Location = new Point(75, 42),
                Width = 180,
                BackColor = DarkPanel,
                ForeColor = DarkText,
                BorderStyle = BorderStyle.FixedSingle
            };
            // Every change goes to OnSearchChanged, which rebuilds only once the text is empty or
            // at least two characters long.
            _searchBox.TextChanged += OnSearchChanged;
            panel.Controls.Add(_searchBox);

            // Clearing the text raises TextChanged, so the tree is rebuilt with no search applied.
            var btnClearSearch = CreateDarkButton("X", (s, e) => { _searchBox.Text = ""; });
            btnClearSearch.Location = new Point(260, 43);
            btnClearSearch.Width = 30;
            panel.Controls.Add(btnClearSearch);

            return panel;
        }

        private void CreateDetailsPanel()
        {
            // Title
            var lblTitle = new Label
            {
                Text = "Method Details",
                Dock = DockStyle.Top,
                Height = 30,
                Font = new Font("Segoe UI", 10F, FontStyle.Bold),
                ForeColor = DarkText,
                BackColor = DarkPanel
            };

            // Signature label
            _signatureLabel = new Label
            {
                Dock = DockStyle.Top,
                Height = 60,
                Font = new Font("Consolas", 9F),
                ForeColor = DarkAccent,
                BackColor = DarkPanel,
                Text = "Select a method from the tree to see its signature",
                AutoEllipsis = true,
                Padding = new Padding(10, 10, 10, 5)
            };

            // Parameters section
            var parametersGroup = new GroupBox
            {
                Text = "Parameters",
                Dock = DockStyle.Top,
                Height = 160,
                ForeColor = DarkText,
                BackColor = DarkPanel,
                Font = new Font("Segoe UI", 9F, FontStyle.Bold)
            };

            _parametersPanel = new Panel
            {
                Dock = DockStyle.Fill,
                AutoScroll = true,
                BackColor = DarkPanel
            };
            parametersGroup.Controls.Add(_parametersPanel);

            // Buttons
            var buttonsPanel = new Panel
            {
                Dock = DockStyle.Top,
                Height = 45,
                BackColor = DarkBackground
            };

            // Starts disabled and is enabled only by SelectMethod when a static method is chosen.
            _invokeButton = new Button
            {
                Text = "Invoke Method",
                Width = 120,
                Height = 30,
                Location = new Point(10, 8),
                BackColor = DarkSuccess,
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Enabled = false
            };
            _invokeButton.FlatAppearance.BorderSize = 0;
            _invokeButton.Click += OnInvokeClick;
            buttonsPanel.Controls.Add(_invokeButton);

            var btnCopySignature = CreateDarkButton("Copy", OnCopySignature);
            btnCopySignature.Location = new Point(140, 8);
            btnCopySignature.Width = 70;
            btnCopySignature.Height = 30;
            buttonsPanel.Controls.Add(btnCopySignature);


            // Result section
            var resultGroup = new GroupBox
            {
                Text = "Result",
                Dock = DockStyle.Fill,
                ForeColor = DarkText,
                BackColor = DarkPanel,
                Font = new Font("Segoe UI", 9F, FontStyle.Bold)
            };

            // Read-only, so its text is changed only through Clear and AppendText by
            // DisplayResult, ShowError and OnInvokeClick.
            _resultTextBox = new RichTextBox
            {
                Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(25, 25, 25),
                ForeColor = DarkText,
                Font = new Font("Consolas", 9F),
                ReadOnly = true,
                BorderStyle = BorderStyle.None,
                Text = "Results will be displayed here after invocation."
            };
            resultGroup.Controls.Add(_resultTextBox);

            // WinForms docks the last-added control first, so the controls are added in reverse:
            // the title takes the top edge, then the signature, parameters and buttons stack below
            // it, and the result box, added first, fills what is left.
            _detailsPanel.Controls.AddRange(new Control[] { resultGroup, buttonsPanel, parametersGroup, _signatureLabel, lblTitle });
        }

        private void CreateStatusBar()
        {
            _statusStrip = new StatusStrip
            {
                BackColor = DarkPanel,
                ForeColor = DarkText,
                SizingGrip = true
            };

            _statusLabel = new ToolStripStatusLabel
            {
                Text = "Ready",
                ForeColor = DarkText
            };
            _statusStrip.Items.Add(_statusLabel);

            // Spring lets this label take the spare width, pushing its text to the right end of
            // the strip.
            var versionLabel = new ToolStripStatusLabel
            {
                Text = $"Method Invoker v{typeof(MethodInvokerForm).Assembly.GetName().Version}",
                ForeColor = DarkTextDim,
                Spring = true,
                TextAlign = ContentAlignment.MiddleRight
            };
            _statusStrip.Items.Add(versionLabel);
        }

        private Button CreateDarkButton(string text, EventHandler onClick)
        {
            // Shared style for the small flat buttons; callers set location and size afterwards.
            var btn = new Button
            {
                Text = text,
                Height = 24,
                BackColor = DarkPanel,
                ForeColor = DarkText,
                FlatStyle = FlatStyle.Flat
            };
            btn.FlatAppearance.BorderColor = DarkBorder;
            btn.FlatAppearance.MouseOverBackColor = DarkHover;
            btn.Click += onClick;
            return btn;
        }

        #endregion

        #region Tree View Population

        /// <summary>
        /// Rebuilds the top level of the tree: one node per assembly, each with a single
        /// "Loading..." child so it shows an expand sign without its types being read yet.
        /// BeginUpdate and EndUpdate frame the work, and EndUpdate runs after the try/catch so
        /// drawing resumes even if loading fails. The search text is not used here; it is applied
        /// when an assembly is expanded.
        /// </summary>
        private void PopulateAssemblyTree()
        {
            _browseTreeView.BeginUpdate();
            _browseTreeView.Nodes.Clear();
            _nodeTagCache.Clear();

            // Falls back to "All" if nothing is selected.
            var filter = _filterComboBox.SelectedItem?.ToString() ?? "All";

            try
            {
                var assemblies = filter == "All"
                    ? _reflectionExplorer.GetLoadedAssemblies()
                    : _reflectionExplorer.GetAssembliesByCategory(filter.ToLower());

                foreach (var assemblyInfo in assemblies)
                {
                    var assemblyNode = new TreeNode($"{assemblyInfo.Name} ({assemblyInfo.TypeCount} types)")
                    {
                        Tag = new NodeTag { TagType = NodeTagType.Assembly, Assembly = assemblyInfo.Assembly },
                        ForeColor = Color.FromArgb(100, 200, 255),
                        ImageIndex = 0
                    };

                    // Add placeholder for lazy loading
                    assemblyNode.Nodes.Add(new TreeNode("Loading...") { ForeColor = DarkTextDim });
                    _browseTreeView.Nodes.Add(assemblyNode);
                }

                // On failure the status shows the exception message instead, and the tree keeps
                // whatever nodes were added before the error.
                UpdateStatus($"Loaded {assemblies.Count()} assemblies");
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error populating assembly tree");
                UpdateStatus($"Error: {ex.Message}");
            }

            _browseTreeView.EndUpdate();
        }

        /// <summary>
        /// Expands lazily: only a node whose sole child is the "Loading..." placeholder is filled,
        /// so a node that was already loaded keeps its children on later expands. Nodes with no
        /// NodeTag, such as the static and instance group nodes, are skipped because their children
        /// were added up front.
        /// </summary>
        private void OnTreeNodeExpanding(object sender, TreeViewCancelEventArgs e)
        {
            var node = e.Node;
            var tag = node.Tag as NodeTag;

            if (tag == null) return;

            // The placeholder is removed before loading so a failed load leaves only the error
            // node under it instead of a second placeholder.
            if (node.Nodes.Count == 1 && node.Nodes[0].Text == "Loading...")
            {
                node.Nodes.Clear();
                _browseTreeView.BeginUpdate();

                try
                {
                    // Namespace nodes never reach here with a placeholder, since they are built
                    // already holding their type nodes.
                    switch (tag.TagType)
                    {
                        case NodeTagType.Assembly:
                            LoadAssemblyTypes(node, tag.Assembly);
                            break;
                        case NodeTagType.Type:
                            LoadTypeMethods(node, tag.Type);
                            break;
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "Error expanding node");
                    // The error is shown as a red child node so the user sees it in place; the
                    // node will not reload on the next expand because the placeholder is gone.
                    node.Nodes.Add(new TreeNode($"Error: {ex.Message}") { ForeColor = DarkError });
                }

                _browseTreeView.EndUpdate();
            }
        }

        /// <summary>
        /// Lists an assembly's types grouped under namespace nodes sorted by name, each type with
        /// its own placeholder for lazy method loading. Non-public types are dropped unless the
        /// Private box is ticked, and a non-empty search keeps only types whose full name contains
        /// it, ignoring case. At most 500 types are kept, counted after both filters.
        /// </summary>
        private void LoadAssemblyTypes(TreeNode parentNode, Assembly assembly)
        {
            var showPrivate = _showPrivateCheckbox.Checked;
            // The search text is read at expand time, so a rebuilt tree applies the current search
            // to each assembly as it is opened.
            var searchText = _searchBox.Text?.ToLowerInvariant() ?? "";

            try
            {
                // Take(500) runs after the filters, so for example a search matching 700 types
                // shows the first 500 of them in the order GetTypes returns.
                var types = _reflectionExplorer.GetTypes(assembly)
                    .Where(t => showPrivate || t.IsPublic)
                    .Where(t => string.IsNullOrEmpty(searchText) ||
                               t.FullName.ToLowerInvariant().Contains(searchText))
                    .Take(500) // Limit for performance
                    .ToList();

                // Group by namespace
                var namespaces = types
                    .GroupBy(t => t.Namespace ?? "(no namespace)")
                    .OrderBy(g => g.Key);

                foreach (var namespaceGroup in namespaces)
                {
                    var namespaceNode = new TreeNode(namespaceGroup.Key)
                    {
                        Tag = new NodeTag { TagType = NodeTagType.Namespace },
                        ForeColor = Color.FromArgb(200, 200, 100)
                    };

                    foreach (var typeInfo in namespaceGroup.OrderBy(t => t.Name))
                    {
                        var typeIcon = GetTypeIcon(typeInfo.Type);
                        var typeNode = new TreeNode($"{typeIcon} {typeInfo.Name}")
                        {
                            Tag = new NodeTag { TagType = NodeTagType.Type, Type = typeInfo.Type },
                            ForeColor = typeInfo.IsPublic ? DarkText : DarkTextDim
                        };

                        // Lazy load methods
                        typeNode.Nodes.Add(new TreeNode("Loading...") { ForeColor = DarkTextDim });
                        namespaceNode.Nodes.Add(typeNode);
                    }

                    // A group always holds at least one type, so this check holds for every group.
                    if (namespaceNode.Nodes.Count > 0)
                        parentNode.Nodes.Add(namespaceNode);
                }

                UpdateStatus($"Loaded {types.Count()} types from {assembly.GetName().Name}");
            }
            catch (ReflectionTypeLoadException ex)
            {
                // Some types couldn't be loaded, but we got the ones that could
                var loadedTypes = ex.Types.Where(t => t != null);
                Logger.Warn("Some types could not be loaded from {0}", assembly.GetName().Name);

                foreach (var type in loadedTypes.Take(100))
                {
                    var typeNode = new TreeNode(type.FullName)
                    {
                        Tag = new NodeTag { TagType = NodeTagType.Type, Type = type },
                        ForeColor = DarkTextDim
                    };
                    typeNode.Nodes.Add(new TreeNode("Loading...") { ForeColor = DarkTextDim });
                    parentNode.Nodes.Add(typeNode);
                }
            }
        }

        /// <summary>
        /// Loads a type's methods under up to two group nodes, "Static Methods" and "Instance
        /// Methods"; a group is added only when it has at least one method. The third GetMethods
        /// argument is passed as false.
        /// </summary>
        private void LoadTypeMethods(TreeNode parentNode, Type type)
        {
            var showPrivate = _showPrivateCheckbox.Checked;
            var methods = _methodInvoker.GetMethods(type, showPrivate, false).ToList();

            // Group static and instance methods
            var staticMethods = methods.Where(m => m.IsStatic).ToList();
            var instanceMethods = methods.Where(m => !m.IsStatic).ToList();

            if (staticMethods.Any())
            {
                // Group nodes carry no Tag, so selecting one leaves the current selection
                // unchanged and expanding one does no lazy loading.
                var staticNode = new TreeNode("Static Methods")
                {
                    ForeColor = Color.FromArgb(150, 200, 255),
                    NodeFont = new Font(_browseTreeView.Font, FontStyle.Bold)
                };

                foreach (var method in staticMethods)
                {
                    AddMethodNode(staticNode, method);
                }
                parentNode.Nodes.Add(staticNode);
            }

            if (instanceMethods.Any())
            {
                var instanceNode = new TreeNode("Instance Methods")
                {
                    ForeColor = Color.FromArgb(150, 255, 150),
                    NodeFont = new Font(_browseTreeView.Font, FontStyle.Bold)
                };

                foreach (var method in instanceMethods)
                {
                    AddMethodNode(instanceNode, method);
                }
                parentNode.Nodes.Add(instanceNode);
            }

            UpdateStatus($"Loaded {methods.Count} methods from {type.Name}");
        }

        /// <summary>
        /// Node text gives the name, a parameter count and the return type, for example a method
        /// with three parameters shows "Name(3 params) : ReturnType"; the full signature goes into
        /// the tooltip. The declaring type is stored with the method so selection can set
        /// _selectedType.
        /// </summary>
        private void AddMethodNode(TreeNode parentNode, MethodInvoker.MethodDisplayInfo method)
        {
            var paramCount = method.Parameters?.Length ?? 0;
            var paramInfo = paramCount == 0 ? "()" : $"({paramCount} params)";
            var displayText = $"{method.Name}{paramInfo} : {method.ReturnType}";

            var methodNode = new TreeNode(displayText)
            {
                Tag = new NodeTag { TagType = NodeTagType.Method, Method = method, Type = method.DeclaringType },
                ForeColor = method.IsPublic ? DarkText : DarkTextDim,
                ToolTipText = method.Signature
            };

            parentNode.Nodes.Add(methodNode);
        }

        #endregion

        #region Event Handlers

        /// <summary>
        /// Dispatches on the node's tag: a method fills the details for invocation, a type shows
        /// its name and disables invoking, and assembly or namespace nodes clear the selection.
        /// Untagged nodes, such as placeholders, error nodes and group nodes, are ignored.
        /// </summary>
        private void OnTreeNodeSelected(object sender, TreeViewEventArgs e)
        {
            var tag = e.Node?.Tag as NodeTag;
            if (tag == null) return;

            switch (tag.TagType)
            {
                case NodeTagType.Method:
                    SelectMethod(tag.Method, tag.Type);
                    break;

                case NodeTagType.Type:
                    _selectedType = tag.Type;
                    _selectedMethod = null;
                    _selectedInstance = null;
                    _signatureLabel.Text = $"Type: {tag.Type.FullName}\n\nExpand this node to see methods.";
                    _invokeButton.Enabled = false;
                    ClearParametersPanel();
                    break;

                default:
                    _selectedMethod = null;
                    _selectedType = null;
                    _selectedInstance = null;
                    _signatureLabel.Text = "Select a method from the tree to see its signature";
                    _invokeButton.Enabled = false;
                    ClearParametersPanel();
                    break;
            }
        }

        /// <summary>
        /// Makes the method the current selection, shows its signature and builds its parameter
        /// inputs. The invoke button is enabled only for static methods, since no instance is ever
        /// set here.
        /// </summary>
        private void SelectMethod(MethodInvoker.MethodDisplayInfo method, Type declaringType)
        {
            _selectedMethod = method;
            _selectedType = declaringType;
            _selectedInstance = null; // Reset instance for instance methods

            _signatureLabel.Text = method.Signature;

            BuildParametersUI(method);

            // Enable invoke button for static methods only
            if (method.IsStatic)
            {
                _invokeButton.Enabled = true;
                _invokeButton.Text = "Invoke Static Method";
            }
            else
            {
                _invokeButton.Enabled = false;
                _invokeButton.Text = "Invoke (instance required)";
            }

            UpdateStatus($"Selected: {method.Name}");
        }

        /// <summary>
        /// Rebuilds the parameter inputs for a method, one label and one input per parameter, each
        /// input tagged with its ParameterDisplayInfo so CollectParameters can find it by name.
        /// Rows are 50 pixels apart: the first label is at y=10 and its input at y=30, the second
        /// label at y=60 and its input at y=80, and so on, with the panel scrolling when they
        /// overflow.
        /// </summary>
        private void BuildParametersUI(MethodInvoker.MethodDisplayInfo method)
        {
            ClearParametersPanel();

            if (method.Parameters == null || method.Parameters.Length == 0)
            {
                var lblNoParams = new Label
                {
                    Text = "This method has no parameters.",
                    Location = new Point(10, 10),
                    AutoSize = true,
                    ForeColor = DarkTextDim
                };
                _parametersPanel.Controls.Add(lblNoParams);
                return;
            }

            var yPos = 10;
            foreach (var param in method.Parameters)
            {
                // Label
                var lbl = new Label
                {
                    Text = $"{param.TypeName} {param.Name}{(param.IsOptional ? " (optional)" : "")}",
                    Location = new Point(10, yPos),
                    AutoSize = true,
                    ForeColor = DarkText,
                    Font = new Font("Segoe UI", 9F)
                };
                _parametersPanel.Controls.Add(lbl);

                yPos += 20;

                // Input control based on type
                Control inputControl;

                // Enum parameters get a drop-down of EnumValues; the default is preselected by
                // matching its ToString text, and if no default exists the first value is chosen.
                if (param.EnumValues != null && param.EnumValues.Length > 0)
                {
                    // Dropdown for enums
                    var comboBox = new ComboBox
                    {
                        Location = new Point(10, yPos),
                        Width = 300,
                        DropDownStyle = ComboBoxStyle.DropDownList,
                        BackColor = DarkPanel,
                        ForeColor = DarkText,
                        FlatStyle = FlatStyle.Flat,
                        Tag = param
                    };
                    comboBox.Items.AddRange(param.EnumValues);

                    // Set default value if available
                    if (param.HasDefaultValue && param.DefaultValue != null)
                    {
                        var defaultStr = param.DefaultValue.ToString();
                        var index = comboBox.Items.IndexOf(defaultStr);
                        // If the default's text is not among the listed values, nothing is
                        // selected and GetControlValue later returns an empty string.
                        if (index >= 0) comboBox.SelectedIndex = index;
                    }
                    else if (comboBox.Items.Count > 0)
                    {
                        comboBox.SelectedIndex = 0;
                    }

                    inputControl = comboBox;
                }
                else if (param.ParameterType == typeof(bool))
                {
                    // Checkbox for boolean
                    var checkBox = new CheckBox
                    {
                        Location = new Point(10, yPos),
                        Text = "true",
                        Checked = param.HasDefaultValue && param.DefaultValue is bool b && b,
                        ForeColor = DarkText,
                        Tag = param
                    };
                    inputControl = checkBox;
                }
                else
                {
                    // Text box for other types
                    var textBox = new TextBox
                    {
                        Location = new Point(10, yPos),
                        Width = 300,
                        BackColor = DarkPanel,
                        ForeColor = DarkText,
                        BorderStyle = BorderStyle.FixedSingle,
                        Tag = param
                    };

                    // Set default value if available
                    if (param.HasDefaultValue && param.DefaultValue != null)
                    {
                        textBox.Text = param.DefaultValue.ToString();
                    }

                    // Add placeholder behavior
                    if (string.IsNullOrEmpty(textBox.Text))
                    {
                        textBox.ForeColor = DarkTextDim;
                        textBox.Text = $"Enter {param.TypeName}...";
                        textBox.GotFocus += (s, e) =>
                        {
                            var tb = s as TextBox;
                            if (tb.ForeColor == DarkTextDim)
                            {
                                tb.Text = "";
                                tb.ForeColor = DarkText;
                            }
                        };
                    }

                    inputControl = textBox;
                    _parameterInputs.Add(textBox);
                }

                // Combo and check boxes are added to the panel but not to _parameterInputs.
                _parametersPanel.Controls.Add(inputControl);
                yPos += 30;
            }
        }

        /// <summary>
        /// Removes and disposes every control in the parameters panel and empties the text-box
        /// list; the list is copied first because disposing a control changes the collection being
        /// walked.
        /// </summary>
        private void ClearParametersPanel()
        {
            // Disposing a control removes it from the panel; a label's own font goes with it.
            foreach (Control control in _parametersPanel.Controls.Cast<Control>().ToList())
            {
                // Controls that share the panel's font are skipped so the panel's own font stays
                // usable.
                if (control.Font != _parametersPanel.Font)
                    control.Font.Dispose();
                control.Dispose();
            }
            _parameterInputs.Clear();
        }

        /// <summary>
        /// Runs an invocation for the selected method: parameters are collected first, and a null
        /// return means CollectParameters has already shown an error. A static method is called
        /// with a null target; an instance method is called by name on _selectedInstance when one
        /// is set, and otherwise an error is shown. Exceptions that escape the invoker are logged
        /// and shown in the result box.
        /// </summary>
        private void OnInvokeClick(object sender, EventArgs e)
        {
            if (_selectedMethod == null)
            {
                ShowError("No method selected.");
                return;
            }

            try
            {
                // Collect parameter values
                var args = CollectParameters();
                if (args == null) return;

                // Clear previous results
                _resultTextBox.Clear();
                _resultTextBox.SelectionColor = DarkText;
                // This text stays only until DisplayResult or ShowError clears the box.
                _resultTextBox.AppendText($"Invoking: {_selectedMethod.Name}...\n\n");

                MethodInvoker.InvocationResult result;

                if (_selectedMethod.IsStatic)
                {
                    result = _methodInvoker.InvokeMethod(null, _selectedMethod.Method, args);
                }
                else if (_selectedInstance != null)
                {
                    result = _methodInvoker.InvokeInstanceMethod(_selectedInstance, _selectedMethod.Name, args);
                }
                else
                {
                    ShowError("Instance method requires an object instance. Static methods only for now.");
                    return;
                }

                DisplayResult(result);
                LogInvocation(result);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error invoking method");
                ShowError($"Error: {ex.Message}");
            }
        }

        /// <summary>
        /// Builds the argument array in parameter order. A parameter with no input control uses its
        /// default, or stops collection with an error if it has none. An empty or placeholder value
        /// uses the default if there is one, or null for reference types; for value types with no
        /// default the empty text still goes to TryParseParameter. Any parse failure shows an error
        /// and returns null, which makes OnInvokeClick stop.
        /// </summary>
        private object[] CollectParameters()
        {
            if (_selectedMethod?.Parameters == null || _selectedMethod.Parameters.Length == 0)
                return Array.Empty<object>();

            var args = new object[_selectedMethod.Parameters.Length];

            for (int i = 0; i < _selectedMethod.Parameters.Length; i++)
            {
                var paramInfo = _selectedMethod.Parameters[i];
                // Controls are matched by parameter name, so two parameters with the same name
                // would both use the first matching control.
                var control = FindParameterControl(paramInfo);

                if (control == null)
                {
                    if (paramInfo.HasDefaultValue)
                    {
                        args[i] = paramInfo.DefaultValue;
                        continue;
                    }
                    ShowError($"Could not find input for parameter: {paramInfo.Name}");
                    return null;
                }

                // A check box yields "True" or "False", a combo box its selected item text or an
                // empty string, and a text box its raw text.
                var valueText = GetControlValue(control);

                // Check if empty/placeholder
                if (string.IsNullOrEmpty(valueText) || valueText == $"Enter {paramInfo.TypeName}...")
                {
                    if (paramInfo.HasDefaultValue)
                    {
                        args[i] = paramInfo.DefaultValue;
                        continue;
                    }
                    if (!paramInfo.ParameterType.IsValueType)
                    {
                        args[i] = null;
                        continue;
                    }
                }

                // For example a non-nullable numeric parameter left blank with no default reaches
                // this call with an empty string, and whatever error the parser reports is shown
                // next to the parameter name.
                if (!_methodInvoker.TryParseParameter(valueText, paramInfo.ParameterType, out object parsed, out string error))
                {
                    ShowError($"Invalid value for {paramInfo.Name}: {error}");
                    return null;
                }

                args[i] = parsed;
            }

            return args;
        }

        /// <summary>
        /// Scans the panel's controls in order and returns the first whose Tag is a
        /// ParameterDisplayInfo with the same name; labels carry no Tag and are passed over.
        /// </summary>
        private Control FindParameterControl(MethodInvoker.ParameterDisplayInfo param)
        {
            foreach (Control ctrl in _parametersPanel.Controls)
            {
                if (ctrl.Tag is MethodInvoker.ParameterDisplayInfo p && p.Name == param.Name)
                {
                    return ctrl;
                }
            }
            return null;
        }

        private string GetControlValue(Control control)
        {
            switch (control)
            {
                case TextBox tb:
                    return tb.Text;
                case ComboBox cb:
                    return cb.SelectedItem?.ToString() ?? "";
                case CheckBox chk:
                    return chk.Checked.ToString();
                default:
                    return "";
            }
        }

        /// <summary>
        /// Replaces the result box text with a coloured report. On success it shows the time to
        /// three decimals, the return type and the formatted return value, or "(null)". On failure
        /// it shows the error message and, when an exception is attached, its stack trace.
        /// </summary>
        private void DisplayResult(MethodInvoker.InvocationResult result)
        {
            _resultTextBox.Clear();

            if (result.Success)
            {
                _resultTextBox.SelectionColor = DarkSuccess;
                _resultTextBox.AppendText("SUCCESS\n\n");

                _resultTextBox.SelectionColor = DarkText;
                _resultTextBox.AppendText($"Execution Time: {result.ExecutionTimeMs:F3} ms\n\n");

                _resultTextBox.SelectionColor = DarkAccent;
                _resultTextBox.AppendText($"Return Type: {_methodInvoker.GetTypeName(result.ReturnType)}\n\n");

                _resultTextBox.SelectionColor = DarkText;
                _resultTextBox.AppendText("Return Value:\n");
                _resultTextBox.SelectionColor = Color.FromArgb(150, 255, 150);
                _resultTextBox.AppendText(result.FormattedReturnValue ?? "(null)");

                UpdateStatus("Invocation successful");
            }
            else
            {
                _resultTextBox.SelectionColor = DarkError;
                _resultTextBox.AppendText("FAILED\n\n");

                _resultTextBox.SelectionColor = DarkText;
                _resultTextBox.AppendText($"Error: {result.ErrorMessage}\n");

                if (result.Exception != null)
                {
                    _resultTextBox.SelectionColor = DarkTextDim;
                    _resultTextBox.AppendText($"\nStack Trace:\n{result.Exception.StackTrace}");
                }

                UpdateStatus("Invocation failed");
            }
        }

        /// <summary>
        /// Records the invocation in the event logger's buffer when one was supplied. The entry's
        /// level is "Info" or "Error" according to success, and its context holds the method and
        /// type names, the outcome and the time, plus the error message on failure.
        /// </summary>
        private void LogInvocation(MethodInvoker.InvocationResult result)
        {
            if (_eventLogger == null) return;

            var entry = new LogEntry(
                "System",
                "MethodInvocation",
                0,
                $"Invoked {_selectedType?.Name}.{_selectedMethod?.Name}: {(result.Success ? "Success" : "Failed")}",
                result.Success ? "Info" : "Error"
            );

            entry.WithContext("MethodName", _selectedMethod?.Name);
            entry.WithContext("TypeName", _selectedType?.FullName);
            entry.WithContext("Success", result.Success);
            entry.WithContext("ExecutionTimeMs", result.ExecutionTimeMs);

            if (!result.Success)
            {
                entry.WithContext("ErrorMessage", result.ErrorMessage);
            }

            _eventLogger.Buffer.Add(entry);
        }

        #endregion

        #region Helper Methods

        /// <summary>
        /// Used for errors that arise before or around an invocation; it clears any earlier result.
        /// </summary>
        private void ShowError(string message)
        {
            _resultTextBox.Clear();
            _resultTextBox.SelectionColor = DarkError;
            _resultTextBox.AppendText("ERROR\n\n");
            _resultTextBox.SelectionColor = DarkText;
            _resultTextBox.AppendText(message);
        }

        /// <summary>
        /// Guarded because PopulateAssemblyTree reports status and could otherwise run before the
        /// status strip exists.
        /// </summary>
        private void UpdateStatus(string message)
        {
            if (_statusLabel != null)
                _statusLabel.Text = message;
        }

        /// <summary>
        /// The order of checks matters: interfaces count as abstract, so they are tested first;
        /// enums are value types, so they come before the struct test; and static classes are both
        /// abstract and sealed, so they come before the plain abstract test. Structs and static
        /// classes both show "[S]".
        /// </summary>
        private string GetTypeIcon(Type type)
        {
            // Simple text type icons
            if (type.IsInterface) return "[I]";
            if (type.IsEnum) return "[E]";
            if (type.IsValueType) return "[S]";
            if (type.IsAbstract && type.IsSealed) return "[S]"; // Static class
            if (type.IsAbstract) return "[A]";
            return "[C]";
        }

        private void OnFilterChanged(object sender, EventArgs e)
        {
            PopulateAssemblyTree();
        }

        /// <summary>
        /// Reloads the selected type node by putting back the placeholder and collapsing then
        /// expanding it, which makes OnTreeNodeExpanding load its methods again with the new
        /// setting. Any other selected node keeps what it loaded before.
        /// </summary>
        private void OnShowPrivateChanged(object sender, EventArgs e)
        {
            // Refresh current node if type is selected
            var tag = _browseTreeView.SelectedNode?.Tag as NodeTag;
            if (tag?.TagType == NodeTagType.Type)
            {
                var node = _browseTreeView.SelectedNode;
                node.Nodes.Clear();
                node.Nodes.Add(new TreeNode("Loading...") { ForeColor = DarkTextDim });
                node.Collapse();
                node.Expand();
            }
        }

        private void OnSearchChanged(object sender, EventArgs e)
        {
            var searchText = _searchBox.Text?.ToLowerInvariant() ?? "";
            // A single character does not trigger a rebuild; clearing the box does, so the
            // unfiltered tree comes back.
            if (searchText.Length >= 2 || string.IsNullOrEmpty(searchText))
            {
                PopulateAssemblyTree();
            }
        }

        private void OnRefreshClick(object sender, EventArgs e)
        {
            PopulateAssemblyTree();
        }

        private void OnTreeNodeDoubleClick(object sender, TreeNodeMouseClickEventArgs e)
        {
            var tag = e.Node?.Tag as NodeTag;
            // Only static methods are invoked this way, and OnInvokeClick acts on whatever method
            // is currently held in _selectedMethod.
            if (tag?.TagType == NodeTagType.Method && tag.Method.IsStatic)
            {
                // Quick invoke on double-click for static methods
                OnInvokeClick(sender, e);
            }
        }

        private void OnCopySignature(object sender, EventArgs e)
        {
            if (_selectedMethod != null)
            {
                // Only runs when a method is selected, so the copied text is always a method
                // signature.
                Clipboard.SetText(_selectedMethod.Signature);
                UpdateStatus("Signature copied to clipboard");
            }
        }

        #endregion

        #region Node Tag Class

        /// <summary>
        /// Tells the tree handlers what a node stands for; Namespace nodes carry no extra data.
        /// </summary>
        private enum NodeTagType
        {
            Assembly,
            Namespace,
            Type,
            Method
        }

        /// <summary>
        /// Data attached to tree nodes. Assembly is set only on assembly nodes, Type on type and
        /// method nodes, and Method on method nodes; the other properties stay null.
        /// </summary>
        private class NodeTag
        {
            public NodeTagType TagType { get; set; }
            public Assembly Assembly { get; set; }
            public Type Type { get; set; }
            public MethodInvoker.MethodDisplayInfo Method { get; set; }
        }

        #endregion
    }
}
