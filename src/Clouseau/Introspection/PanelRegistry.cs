/*
 * Keeps a concurrent dictionary that maps a window handle to a registration record for each panel.
 * It also keeps a capped log of create, remove, resize and visibility changes. RegisterPanel adds
 * a record and logs a Create, UnregisterPanel removes it and logs a Remove, and the two Update
 * methods log only when the stored value actually differs. Every change passes through
 * RecordStateChange, which appends to the shared queue, trims it, copies the entry into the
 * panel's own history if the panel is still in the map, and raises PanelStateChanged. Query
 * methods return new lists, but the records inside them are the same objects the registry holds
 * and updates.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using MusicBeePlugin.Clouseau.Core;

namespace MusicBeePlugin.Clouseau.Introspection
{
    /// <summary>
    /// Tracks panels as they are registered with MusicBee API.
    /// </summary>
    public class PanelRegistry : IDisposable
    {
        /// <summary>
        /// Keyed by the handle read at registration, so later lookups must pass that same handle
        /// value.
        /// </summary>
        private readonly ConcurrentDictionary<IntPtr, PanelRegistration> _panels;
        /// <summary>
        /// Holds the history for all panels, oldest entry first, and is kept to at most
        /// MaxHistorySize entries by RecordStateChange.
        /// </summary>
        private readonly ConcurrentQueue<PanelStateChange> _stateHistory;
        private const int MaxHistorySize = 500;
        private bool _disposed;

        public event EventHandler<PanelRegistration> PanelAdded;
        public event EventHandler<PanelRegistration> PanelRemoved;
        public event EventHandler<PanelStateChange> PanelStateChanged;

        public PanelRegistry()
        {
            _panels = new ConcurrentDictionary<IntPtr, PanelRegistration>();
            _stateHistory = new ConcurrentQueue<PanelStateChange>();
        }

        public int Count => _panels.Count;

        /// <summary>
        /// Register a panel when created by MusicBee API
        /// </summary>
        public void RegisterPanel(Control panelControl, Plugin.PluginPanelDock dockLocation, string ownerPlugin = null, Control resultControl = null)
        {
            if (panelControl == null)
                return;

            // Reading Handle makes WinForms create the native window if the control does not have
            // one yet.
            var handle = panelControl.Handle;
            var registration = new PanelRegistration
            {
                PanelHandle = handle,
                PanelControl = panelControl,
                ResultControl = resultControl,
                DockLocation = dockLocation,
                OwnerPluginName = ownerPlugin ?? "Unknown",
                CreatedTime = DateTime.Now,
                InitialBounds = panelControl.Bounds,
                CurrentBounds = panelControl.Bounds,
                IsVisible = panelControl.Visible,
                IsActive = true,
                StateHistory = new List<PanelStateChange>()
            };

            // When the handle is already present, TryAdd fails and the new record is dropped with
            // no log, history entry or event.
            if (_panels.TryAdd(handle, registration))
            {
                LogManager.Core.Debug($"Panel registered: Handle=0x{handle.ToInt64():X8}, " +
                    $"Dock={dockLocation}, Owner={ownerPlugin}");

                // The record is already in the map at this point, so the Create entry also lands
                // in the record's own StateHistory.
                RecordStateChange(handle, PanelChangeType.Create, panelControl.Bounds, panelControl.Visible);
                OnPanelAdded(registration);
            }
        }

        /// <summary>
        /// Unregister a panel when destroyed
        /// </summary>
        public void UnregisterPanel(Control panelControl)
        {
            if (panelControl == null)
                return;

            UnregisterPanel(panelControl.Handle);
        }

        /// <summary>
        /// Unregister a panel by handle
        /// </summary>
        public void UnregisterPanel(IntPtr handle)
        {
            // An unknown handle does nothing. The record is removed before RecordStateChange runs,
            // so the Remove entry goes only to the shared queue and not to the removed record's
            // StateHistory.
            if (_panels.TryRemove(handle, out var registration))
            {
                registration.RemovedTime = DateTime.Now;
                registration.IsActive = false;

                LogManager.Core.Debug($"Panel unregistered: Handle=0x{handle.ToInt64():X8}, " +
                    $"Lifetime={(registration.RemovedTime.Value - registration.CreatedTime).TotalSeconds:F1}s");

                RecordStateChange(handle, PanelChangeType.Remove, null, null);
                OnPanelRemoved(registration);
            }
        }

        /// <summary>
        /// Update panel bounds
        /// </summary>
        public void UpdateBounds(IntPtr handle, Rectangle bounds)
        {
            if (_panels.TryGetValue(handle, out var registration))
            {
                // Rectangle equality compares X, Y, Width and Height, so a pure move with an
                // unchanged size is also logged as Resize.
                if (registration.CurrentBounds != bounds)
                {
                    registration.CurrentBounds = bounds;
                    RecordStateChange(handle, PanelChangeType.Resize, bounds, null);
                }
            }
        }

        /// <summary>
        /// Update panel visibility
        /// </summary>
        public void UpdateVisibility(IntPtr handle, bool visible)
        {
            if (_panels.TryGetValue(handle, out var registration))
            {
                if (registration.IsVisible != visible)
                {
                    registration.IsVisible = visible;
                    // Bounds is passed as null because only visibility changed.
                    RecordStateChange(handle, PanelChangeType.Visibility, null, visible);
                }
            }
        }

        /// <summary>
        /// Get all registered panels
        /// </summary>
        public IReadOnlyList<PanelRegistration> GetAllPanels()
        {
            // Copies the values at this moment, so the list does not change when panels are later
            // added or removed.
            return _panels.Values.ToList();
        }

        /// <summary>
        /// Get panel by handle
        /// </summary>
        public PanelRegistration GetPanelByHandle(IntPtr handle)
        {
            // Leaves registration null and returns null for a handle that was never registered or
            // has already been unregistered.
            _panels.TryGetValue(handle, out var registration);
            return registration;
        }

        /// <summary>
        /// Get panels by dock location
        /// </summary>
        public IReadOnlyList<PanelRegistration> GetPanelsByDock(Plugin.PluginPanelDock dock)
        {
            return _panels.Values.Where(p => p.DockLocation == dock).ToList();
        }

        /// <summary>
        /// Get panels by owner plugin
        /// </summary>
        public IReadOnlyList<PanelRegistration> GetPanelsByPlugin(string pluginName)
        {
            // OwnerPluginName is set to "Unknown" when no owner was given, so asking for "unknown"
            // in any case returns those panels.
            return _panels.Values.Where(p => p.OwnerPluginName.Equals(pluginName, StringComparison.OrdinalIgnoreCase)).ToList();
        }

        /// <summary>
        /// Get state change history
        /// </summary>
        public IReadOnlyList<PanelStateChange> GetRecentStateChanges(int count = 50)
        {
            var changes = _stateHistory.ToArray();
            // Keeps the newest count entries. With 500 stored and count 50, Skip(450) leaves the
            // last 50; a count larger than the queue returns everything, and a count of zero or
            // less returns an empty list.
            return changes.Skip(Math.Max(0, changes.Length - count)).ToList();
        }

        /// <summary>
        /// Get a summary of panel status
        /// </summary>
        public PanelRegistrySummary GetSummary()
        {
            // Takes one snapshot so that all the counts below are computed from the same set of
            // panels.
            var panels = _panels.Values.ToList();

            return new PanelRegistrySummary
            {
                TotalPanels = panels.Count,
                ActivePanels = panels.Count(p => p.IsActive),
                VisiblePanels = panels.Count(p => p.IsVisible),
                PanelsByDock = panels.GroupBy(p => p.DockLocation)
                    .ToDictionary(g => g.Key, g => g.Count()),
                PanelsByPlugin = panels.GroupBy(p => p.OwnerPluginName)
                    .ToDictionary(g => g.Key, g => g.Count()),
                StateChangeCount = _stateHistory.Count
            };
        }

        private void RecordStateChange(IntPtr handle, PanelChangeType changeType, Rectangle? bounds, bool? visibility)
        {
            var change = new PanelStateChange
            {
                Timestamp = DateTime.Now,
                PanelHandle = handle,
                ChangeType = changeType,
                Bounds = bounds,
                Visibility = visibility
            };

            _stateHistory.Enqueue(change);

            // Trim history if too large
            while (_stateHistory.Count > MaxHistorySize)
            {
                _stateHistory.TryDequeue(out _);
            }

            // Also add to per-panel history
            if (_panels.TryGetValue(handle, out var registration))
            {
                // The per-panel list has no cap and shares the same change objects as the queue.
                registration.StateHistory.Add(change);
            }

            // The event fires on the caller's thread after both histories are updated, so handlers
            // already see the new entry in GetRecentStateChanges.
            OnPanelStateChanged(change);
        }

        protected virtual void OnPanelAdded(PanelRegistration reg) => PanelAdded?.Invoke(this, reg);
        protected virtual void OnPanelRemoved(PanelRegistration reg) => PanelRemoved?.Invoke(this, reg);
        protected virtual void OnPanelStateChanged(PanelStateChange change) => PanelStateChanged?.Invoke(this, change);

        public void Dispose()
        {
            if (!_disposed)
            {
                // Only the panel map is cleared; the history queue and any event subscribers
                // remain.
                _panels.Clear();
                _disposed = true;
            }
        }
    }

    /// <summary>
    /// Registration record for a tracked panel
    /// </summary>
    public class PanelRegistration
    {
        public IntPtr PanelHandle { get; set; }
        public Control PanelControl { get; set; }
        public Control ResultControl { get; set; }
        public Plugin.PluginPanelDock DockLocation { get; set; }
        public string OwnerPluginName { get; set; }
        public DateTime CreatedTime { get; set; }
        public DateTime? RemovedTime { get; set; }
        public Rectangle InitialBounds { get; set; }
        public Rectangle CurrentBounds { get; set; }
        public bool IsVisible { get; set; }
        public bool IsActive { get; set; }
        /// <summary>
        /// Filled by RecordStateChange for Create, Resize and Visibility entries while the panel is
        /// registered.
        /// </summary>
        public List<PanelStateChange> StateHistory { get; set; }

        /// <summary>
        /// Lifetime of the panel (time so far if still active)
        /// </summary>
        public TimeSpan? Lifetime => RemovedTime.HasValue
            ? RemovedTime.Value - CreatedTime
            : DateTime.Now - CreatedTime;
    }

    /// <summary>
    /// Record of a state change for a panel
    /// </summary>
    public class PanelStateChange
    {
        public DateTime Timestamp { get; set; }
        public IntPtr PanelHandle { get; set; }
        public PanelChangeType ChangeType { get; set; }
        /// <summary>
        /// Set for Create and Resize entries, and null for Remove and Visibility entries.
        /// </summary>
        public Rectangle? Bounds { get; set; }
        /// <summary>
        /// Set for Create and Visibility entries, and null for Remove and Resize entries.
        /// </summary>
        public bool? Visibility { get; set; }
    }

    /// <summary>
    /// Summary of panel registry state
    /// </summary>
    public class PanelRegistrySummary
    {
        public int TotalPanels { get; set; }
        public int ActivePanels { get; set; }
        public int VisiblePanels { get; set; }
        public Dictionary<Plugin.PluginPanelDock, int> PanelsByDock { get; set; }
        public Dictionary<string, int> PanelsByPlugin { get; set; }
        /// <summary>
        /// Counts the capped shared queue, so this value never goes above 500 once trimming has
        /// run.
        /// </summary>
        public int StateChangeCount { get; set; }
    }

    /// <summary>
    /// Kind of change recorded for a panel.
    /// </summary>
    public enum PanelChangeType
    {
        Create,
        Remove,
        Resize,
        Visibility
    }
}
