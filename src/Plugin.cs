/*
 * Initialise builds everything in a fixed order. Logging and settings come first, then the API
 * delegates are wrapped, then the services, each of which takes the wrapped API. Notifications
 * from MusicBee raise the session count and go to the event logger. The dock panel, dashboard and
 * settings dialog are built on demand over these same service instances. Close disposes the
 * running services and shuts logging down last.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using mb_clouseau.Managers;
using MusicBeePlugin.Clouseau.Core;
using MusicBeePlugin.Clouseau.Introspection;
using MusicBeePlugin.Clouseau.Logging;
using MusicBeePlugin.Clouseau.Metrics;
using MusicBeePlugin.Clouseau.UI;
using Newtonsoft.Json;

namespace MusicBeePlugin
{
    /// <summary>
    /// The class MusicBee creates and calls: builds Clouseau's services on Initialise, logs each
    /// notification, hosts the dock panel and shuts everything down on Close.
    /// </summary>
    public partial class Plugin
    {
        private MusicBeeApiInterface mbApiInterface;
        private readonly PluginInfo about = new PluginInfo();
        private string _dataFolder;
        private ClouseauSettings _settings;
        private ApiInterceptor _apiInterceptor;
        private StateManager _stateManager;
        private EventLogger _eventLogger;
        private MetricsCollector _metricsCollector;
        private PluginDiscovery _pluginDiscovery;
        private PluginMonitor _pluginMonitor;
        private ReportGenerator _reportGenerator;
        private StateDumper _stateDumper;
        private ReflectionExplorer _reflectionExplorer;
        private DashboardForm _dashboard;

        public PluginInfo Initialise(IntPtr apiInterfacePtr)
        {
            mbApiInterface = new MusicBeeApiInterface();
            mbApiInterface.Initialise(apiInterfacePtr);

            // Logs, settings.json and exports share this subfolder of MusicBee's persistent
            // storage.
            _dataFolder = Path.Combine(mbApiInterface.Setting_GetPersistentStoragePath(), "mb_clouseau");
            // First, so every logger below writes into the data folder.
            LogManager.Initialize(_dataFolder);
            // Load gives defaults when settings.json is absent or holds JSON null.
            _settings = ClouseauSettings.Load(_dataFolder);

            // Wrapped before any copy of the struct is handed out, so every service's calls are timed.
            _apiInterceptor = new ApiInterceptor();
            _apiInterceptor.WrapApiDelegates(ref mbApiInterface);

            _stateManager = new StateManager();
            _eventLogger = new EventLogger(mbApiInterface);

            _metricsCollector = new MetricsCollector();
            _metricsCollector.AudioMetrics.SetMusicBeeApi(mbApiInterface);
            // Sampling starts at once, before any panel or dashboard exists to show it.
            _metricsCollector.Start();

            _pluginDiscovery = PluginDiscovery.FromMusicBeePath(Application.StartupPath);
            _pluginMonitor = PluginMonitor.FromMusicBeePath(Application.StartupPath);
            _pluginMonitor.StartMonitoring();

            // The report generator keeps this same settings instance. ShowSettings copies saved
            // values into it, so the change reaches reports without rebuilding the generator.
            _reportGenerator = new ReportGenerator(_eventLogger.Buffer, _metricsCollector, _pluginDiscovery, _settings, _dataFolder);
            _stateDumper = new StateDumper(mbApiInterface, _dataFolder, _pluginDiscovery.PluginsPath);
            _reflectionExplorer = new ReflectionExplorer();

            var version = typeof(Plugin).Assembly.GetName().Version;
            about.Name = "Clouseau";
            about.Description = "Logs MusicBee notifications, metrics and API timings, and inspects the host's UI";
            about.Author = "mb_clouseau";
            about.Type = PluginType.General;
            about.VersionMajor = (short)version.Major;
            about.VersionMinor = (short)version.Minor;
            about.Revision = (short)version.Build;
            return about;
        }

        public int OnDockablePanelCreated(Control panel)
        {
            // The lambdas read the fields each time the panel calls them, not values captured when
            // the panel is built.
            var view = new LogViewerPanelControl(() => _eventLogger, () => _stateManager, mbApiInterface,
                OnDashboardClick, OnSettingsClick)
            {
                Dock = DockStyle.Fill
            };
            panel.Controls.Add(view);
            return 0;
        }

        public void ReceiveNotification(string sourceFileUrl, NotificationType type)
        {
            _stateManager.TotalEventCount++;
            _eventLogger.HandleNotification(type);
        }

        public bool Configure(IntPtr panelHandle)
        {
            ShowSettings(new NativeWindowWrapper(panelHandle));
            return true;
        }

        public void Close(PluginCloseReason reason)
        {
            // LogManager.Shutdown comes last, after the services that may still log while they are
            // disposed.
            _pluginMonitor?.Dispose();
            _metricsCollector?.Dispose();
            _eventLogger?.Dispose();
            LogManager.Shutdown();
        }

        private void OnDashboardClick(object sender, EventArgs e)
        {
            // One dashboard at a time, created again once it has been closed.
            if (_dashboard == null || _dashboard.IsDisposed)
                _dashboard = new DashboardForm(_eventLogger, _reflectionExplorer, _reportGenerator, _stateDumper);
            // An open dashboard is not shown again but is still brought to the front. Its owner is
            // MusicBee's window.
            if (!_dashboard.Visible)
                _dashboard.Show(new NativeWindowWrapper(mbApiInterface.MB_GetWindowHandle()));
            _dashboard.Activate();
        }

        private void OnSettingsClick(object sender, EventArgs e)
        {
            ShowSettings(new NativeWindowWrapper(mbApiInterface.MB_GetWindowHandle()));
        }

        /// <summary>
        /// Edits a copy of the settings; OK saves it to settings.json and applies it.
        /// </summary>
        private void ShowSettings(IWin32Window owner)
        {
            // A JSON round trip gives a deep copy, so Cancel leaves _settings untouched.
            var edited = JsonConvert.DeserializeObject<ClouseauSettings>(JsonConvert.SerializeObject(_settings));
            using (var form = new Form { Text = "Clouseau Settings", Size = new Size(420, 320), StartPosition = FormStartPosition.CenterParent })
            {
                var ok = new Button { Text = "OK", DialogResult = DialogResult.OK };
                var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
                var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 36, FlowDirection = FlowDirection.RightToLeft };
                buttons.Controls.AddRange(new Control[] { cancel, ok });
                // The grid edits the copy's public properties. Export expands in place because of
                // the ExpandableObjectConverter attribute on it.
                form.Controls.Add(new PropertyGrid { Dock = DockStyle.Fill, SelectedObject = edited });
                // It is added after the grid, so it docks first and takes the bottom strip before
                // the grid fills the rest.
                form.Controls.Add(buttons);
                form.AcceptButton = ok;
                form.CancelButton = cancel;

                if (form.ShowDialog(owner) == DialogResult.OK)
                {
                    edited.Save(_dataFolder);
                    // PopulateObject copies the saved values into the existing object rather than
                    // replacing it. Anything already holding _settings therefore sees them.
                    JsonConvert.PopulateObject(JsonConvert.SerializeObject(edited), _settings);
                }
            }
        }
    }
}
