/*
 * Records which commands and menu entries were registered, keyed case-insensitively by name or
 * path, plus a rolling log of command invocations. When no source is given, the record methods
 * find the plugin source by walking the call stack, then log a debug line and raise the matching
 * event. Registering an existing key again keeps the first record and bumps its re-registration
 * count. Readers get sorted snapshots or the newest invocations, and GetSummary renders them as
 * text.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using MusicBeePlugin.Clouseau.Core;

namespace MusicBeePlugin.Clouseau.Introspection
{
    /// <summary>
    /// Tracks plugin commands and menu items registered with the MusicBee API.
    /// Provides visibility into which commands are registered and how they're invoked.
    /// </summary>
    public class CommandRegistry : IDisposable
    {
        /// <summary>
        /// OrdinalIgnoreCase makes "Play" and "play" one entry; the menu map below behaves the same
        /// way.
        /// </summary>
        private readonly ConcurrentDictionary<string, CommandRegistration> _commands;
        private readonly ConcurrentDictionary<string, MenuRegistration> _menus;
        /// <summary>
        /// Keeps only the newest MaxInvocationHistory invocations.
        /// </summary>
        private readonly ConcurrentQueue<CommandInvocation> _invocationHistory;
        private const int MaxInvocationHistory = 500;
        private bool _disposed;
        /// <summary>
        /// Counts every invocation ever recorded, not just the retained ones. It supplies each
        /// sequence number, starting at 1, and is what InvocationCount reports.
        /// </summary>
        private long _invocationSequence = 0;

        /// <summary>
        /// Raised when a command is registered.
        /// </summary>
        public event EventHandler<CommandRegistration> CommandRegistered;

        /// <summary>
        /// Raised when a command is invoked.
        /// </summary>
        public event EventHandler<CommandInvocation> CommandInvoked;

        /// <summary>
        /// Raised when a menu is registered.
        /// </summary>
        public event EventHandler<MenuRegistration> MenuRegistered;

        public CommandRegistry()
        {
            _commands = new ConcurrentDictionary<string, CommandRegistration>(StringComparer.OrdinalIgnoreCase);
            _menus = new ConcurrentDictionary<string, MenuRegistration>(StringComparer.OrdinalIgnoreCase);
            _invocationHistory = new ConcurrentQueue<CommandInvocation>();
        }

        /// <summary>
        /// Number of unique commands registered.
        /// </summary>
        public int CommandCount => _commands.Count;

        /// <summary>
        /// Number of unique menus registered.
        /// </summary>
        public int MenuCount => _menus.Count;

        /// <summary>
        /// Total number of command invocations recorded.
        /// </summary>
        public long InvocationCount => _invocationSequence;

        /// <summary>
        /// Records a command registration.
        /// </summary>
        public void RecordCommandRegistration(string commandName, string pluginSource = null, string hotkey = null)
        {
            // Null or empty names are ignored: nothing is stored, logged or raised.
            if (string.IsNullOrEmpty(commandName)) return;

            // The stack walk runs only when pluginSource is null; an empty string is kept as
            // given.
            var reg = new CommandRegistration
            {
                CommandName = commandName,
                PluginSource = pluginSource ?? DetectCallingPlugin(),
                Hotkey = hotkey,
                RegisteredAt = DateTime.Now
            };

            // For a key already present, the new record is discarded. The existing one keeps its
            // original RegisteredAt, source and hotkey, and gains a count and a LastRegisteredAt.
            _commands.AddOrUpdate(commandName, reg, (key, existing) =>
            {
                existing.ReregistrationCount++;
                existing.LastRegisteredAt = DateTime.Now;
                return existing;
            });

            LogManager.Core.Debug($"Command registered: {commandName} by {reg.PluginSource}");
            // Handlers receive the newly built record even when the map kept the older one, so a
            // re-registration shows ReregistrationCount 0 here.
            OnCommandRegistered(reg);
        }

        /// <summary>
        /// Records a command invocation.
        /// </summary>
        public void RecordCommandInvocation(Plugin.Command commandType, object parameter, bool success, long durationMs)
        {
            // A null parameter is stored as "" with type name "null". CommandValue keeps the
            // enum's numeric value next to its name.
            var invocation = new CommandInvocation
            {
                SequenceNumber = Interlocked.Increment(ref _invocationSequence),
                CommandType = commandType.ToString(),
                CommandValue = (int)commandType,
                Parameter = parameter?.ToString() ?? "",
                ParameterType = parameter?.GetType().Name ?? "null",
                Success = success,
                DurationMs = durationMs,
                InvokedAt = DateTime.Now,
                PluginSource = DetectCallingPlugin()
            };

            // Appends the invocation, then removes the oldest entries once more than 500 are held.
            _invocationHistory.Enqueue(invocation);
            while (_invocationHistory.Count > MaxInvocationHistory)
            {
                _invocationHistory.TryDequeue(out _);
            }

            LogManager.Core.Debug($"Command invoked: {commandType} with {parameter} - {(success ? "OK" : "FAIL")} ({durationMs}ms)");
            OnCommandInvoked(invocation);
        }

        /// <summary>
        /// Records a menu item registration.
        /// </summary>
        public void RecordMenuRegistration(string menuPath, string hotkeyDescription, System.Windows.Forms.ToolStripItem menuItem = null, string pluginSource = null)
        {
            // An empty path is ignored, as with commands.
            if (string.IsNullOrEmpty(menuPath)) return;

            // Without a menu item, MenuItemText and MenuItemName stay null.
            var reg = new MenuRegistration
            {
                MenuPath = menuPath,
                HotkeyDescription = hotkeyDescription,
                PluginSource = pluginSource ?? DetectCallingPlugin(),
                RegisteredAt = DateTime.Now,
                MenuItemText = menuItem?.Text,
                MenuItemName = menuItem?.Name
            };

            // On re-registration, the first record's hotkey description and menu item details are
            // kept.
            _menus.AddOrUpdate(menuPath, reg, (key, existing) =>
            {
                existing.ReregistrationCount++;
                existing.LastRegisteredAt = DateTime.Now;
                return existing;
            });

            LogManager.Core.Debug($"Menu registered: {menuPath} by {reg.PluginSource}");
            OnMenuRegistered(reg);
        }

        /// <summary>
        /// Gets all registered commands.
        /// </summary>
        public IReadOnlyList<CommandRegistration> GetCommands()
        {
            // Returns a copy ordered by name with the default string comparer; GetMenus does the
            // same by path.
            return _commands.Values.OrderBy(c => c.CommandName).ToList();
        }

        /// <summary>
        /// Gets all registered menus.
        /// </summary>
        public IReadOnlyList<MenuRegistration> GetMenus()
        {
            return _menus.Values.OrderBy(m => m.MenuPath).ToList();
        }

        /// <summary>
        /// Gets recent command invocations.
        /// </summary>
        public IReadOnlyList<CommandInvocation> GetRecentInvocations(int count = 100)
        {
            var array = _invocationHistory.ToArray();
            // Returns the newest count entries, oldest first; a count larger than the history
            // returns all of it.
            return array.Skip(Math.Max(0, array.Length - count)).ToList();
        }

        /// <summary>
        /// Gets a summary of the command registry state.
        /// </summary>
        public string GetSummary()
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine($"=== Command Registry Summary ===");
            sb.AppendLine($"Commands: {_commands.Count}");
            sb.AppendLine($"Menus: {_menus.Count}");
            sb.AppendLine($"Invocations: {_invocationSequence}");
            sb.AppendLine();

            // Each section is left out entirely when its map is empty.
            if (_commands.Any())
            {
                sb.AppendLine($"--- Registered Commands ---");
                foreach (var cmd in GetCommands())
                {
                    sb.AppendLine($"  {cmd.CommandName} (from {cmd.PluginSource})");
                }
            }

            if (_menus.Any())
            {
                sb.AppendLine($"--- Registered Menus ---");
                // Lists every command but only the first 20 menus by path; with 25 menus it adds
                // "... and 5 more".
                foreach (var menu in GetMenus().Take(20))
                {
                    sb.AppendLine($"  {menu.MenuPath}");
                }
                if (_menus.Count > 20)
                    sb.AppendLine($"  ... and {_menus.Count - 20} more");
            }

            return sb.ToString();
        }

        /// <summary>
        /// Walks stack frames from the innermost call outward. It returns the first assembly name
        /// that starts with "mb_" and is not "mb_clouseau". Frames without a method or declaring
        /// type are skipped. It returns "Unknown" when nothing matches or when the walk throws.
        /// Each call builds a full stack trace.
        /// </summary>
        private string DetectCallingPlugin()
        {
            try
            {
                var stackTrace = new System.Diagnostics.StackTrace();
                var frames = stackTrace.GetFrames() ?? Array.Empty<System.Diagnostics.StackFrame>();

                foreach (var frame in frames)
                {
                    var method = frame.GetMethod();
                    var assembly = method?.DeclaringType?.Assembly;
                    if (assembly != null)
                    {
                        var name = assembly.GetName().Name;
                        // The == true comparison treats a null assembly name as no match.
                        if (name?.StartsWith("mb_") == true && name != "mb_clouseau")
                        {
                            return name;
                        }
                    }
                }
            }
            catch { }
            return "Unknown";
        }

        protected virtual void OnCommandRegistered(CommandRegistration reg)
        {
            CommandRegistered?.Invoke(this, reg);
        }

        protected virtual void OnCommandInvoked(CommandInvocation inv)
        {
            CommandInvoked?.Invoke(this, inv);
        }

        protected virtual void OnMenuRegistered(MenuRegistration reg)
        {
            MenuRegistered?.Invoke(this, reg);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Clears the command and menu maps but not the invocation history or sequence counter; a
        /// second call does nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    _commands.Clear();
                    _menus.Clear();
                }
                _disposed = true;
            }
        }
    }

    /// <summary>
    /// Information about a registered command.
    /// </summary>
    public class CommandRegistration
    {
        public string CommandName { get; set; }
        public string PluginSource { get; set; }
        public string Hotkey { get; set; }
        public DateTime RegisteredAt { get; set; }
        public DateTime? LastRegisteredAt { get; set; }
        public int ReregistrationCount { get; set; }
    }

    /// <summary>
    /// Information about a registered menu item.
    /// </summary>
    public class MenuRegistration
    {
        public string MenuPath { get; set; }
        public string HotkeyDescription { get; set; }
        public string PluginSource { get; set; }
        public DateTime RegisteredAt { get; set; }
        public DateTime? LastRegisteredAt { get; set; }
        public int ReregistrationCount { get; set; }
        public string MenuItemText { get; set; }
        public string MenuItemName { get; set; }
    }

    /// <summary>
    /// Information about a command invocation.
    /// </summary>
    public class CommandInvocation
    {
        public long SequenceNumber { get; set; }
        public string CommandType { get; set; }
        public int CommandValue { get; set; }
        public string Parameter { get; set; }
        public string ParameterType { get; set; }
        public bool Success { get; set; }
        public long DurationMs { get; set; }
        public DateTime InvokedAt { get; set; }
        public string PluginSource { get; set; }
    }
}
