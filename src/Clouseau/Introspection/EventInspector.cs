/*
 * Reads WinForms event subscriptions through reflection. Handlers are taken from the private
 * "events" list of Component, whose entries are keyed by static key objects. Those keys are looked
 * up per event by trying several field naming patterns on the control's type and its base types.
 * GetEventHandlers pairs each event that has a found key with the delegate stored under it, and
 * splits multicast delegates into one EventHandlerDetail per subscriber. The tree walk,
 * statistics, invoke and detach operations all build on that list, and detach reuses the stored
 * key and delegate to remove one subscriber.
 */
using NLog;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace MusicBeePlugin.Clouseau.Introspection
{
    /// <summary>
    /// Provides event listener inspection capabilities for WinForms controls
    /// </summary>
    public class EventInspector
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Covers public and non-public, instance and static members; used both to find the
        /// "events" field and to list every event a type declares.
        /// </summary>
        private static readonly BindingFlags AllMembers =
            BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
        /// <summary>
        /// Only non-public static fields are matched here, so FindEventKey walks the base types
        /// itself rather than relying on this lookup to reach private statics declared higher up.
        /// </summary>
        private static readonly BindingFlags PrivateStatic =
            BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.FlattenHierarchy;

        /// <summary>
        /// Gets all event handlers attached to a control
        /// </summary>
        public List<EventHandlerDetail> GetEventHandlers(Control control)
        {
            // Never returns null: a null control or any failure yields an empty or partly filled
            // list, and errors are logged rather than thrown.
            var handlers = new List<EventHandlerDetail>();

            if (control == null)
                return handlers;

            // The field is looked up on Component itself, so the same lookup serves any control
            // subtype; if it is not found a warning is logged and nothing is reported.
            try
            {
                // Access the Component.events field via reflection
                var eventsField = typeof(Component).GetField("events", AllMembers);
                if (eventsField == null)
                {
                    Logger.Warn("Could not find 'events' field on Component");
                    return handlers;
                }

                // Get the EventHandlerList
                var eventHandlerList = eventsField.GetValue(control) as EventHandlerList;
                // A null list is treated as the control having no handlers to report.
                if (eventHandlerList == null)
                {
                    Logger.Debug($"No event handler list found for {control.GetType().Name}");
                    return handlers;
                }

                // Get the control type and find its event keys
                var controlType = control.GetType();
                // Only events whose key object could be found take part, so an event with
                // subscribers but an unrecognised key field name is silently absent from the
                // result.
                var eventKeys = GetAllEventsWithKeys(controlType);

                foreach (var eventEntry in eventKeys)
                {
                    try
                    {
                        // Get the delegate chain for this event key
                        var handler = eventHandlerList[eventEntry.Key];
                        // The list's indexer gives null when nothing is stored under the key,
                        // meaning the event has no subscribers.
                        if (handler != null)
                        {
                            // Break down multicast delegates into individual handlers
                            var invocationList = handler.GetInvocationList();
                            // Each subscriber becomes its own entry: two methods attached to Click
                            // give two details with the same EventName and EventKey but different
                            // Delegate values.
                            foreach (var del in invocationList)
                            {
                                // TargetTypeName falls back to "[Static]" when the delegate has no
                                // target, which is the case for a static handler method.
                                handlers.Add(new EventHandlerDetail
                                {
                                    EventName = eventEntry.EventInfo.Name,
                                    EventKey = eventEntry.Key,
                                    HandlerMethod = del.Method,
                                    HandlerMethodName = del.Method?.Name,
                                    DeclaringType = del.Method?.DeclaringType,
                                    DeclaringTypeName = del.Method?.DeclaringType?.FullName,
                                    TargetObject = del.Target,
                                    TargetType = del.Target?.GetType(),
                                    TargetTypeName = del.Target?.GetType()?.FullName ?? "[Static]",
                                    IsPrivate = del.Method?.IsPrivate ?? false,
                                    IsStatic = del.Method?.IsStatic ?? false,
                                    ParameterCount = del.Method?.GetParameters()?.Length ?? 0,
                                    Delegate = del
                                });
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure on one event is logged at trace level and skipped, so the
                        // remaining events are still examined.
                        Logger.Trace($"Error getting handler for event {eventEntry.EventInfo?.Name}: {ex.Message}");
                    }
                }
            }
            catch (Exception ex)
            {
                // Handlers collected before the failure are kept and returned below.
                Logger.Error(ex, $"Error inspecting event handlers for {control.GetType().Name}");
            }

            return handlers;
        }

        /// <summary>
        /// Gets event handlers for all child controls recursively
        /// </summary>
        public List<ControlEventInfo> GetAllControlsWithHandlers(Control root)
        {
            var results = new List<ControlEventInfo>();

            if (root == null)
                return results;

            // The root is recorded at depth 0, and each level of children adds one.
            CollectControlHandlers(root, results, 0);
            return results;
        }

        /// <summary>
        /// Depth-first, parent before children; a control with no handlers is left out of the
        /// results but its children are still visited, so depths in the list can skip values.
        /// </summary>
        private void CollectControlHandlers(Control control, List<ControlEventInfo> results, int depth)
        {
            var handlers = GetEventHandlers(control);

            if (handlers.Count > 0)
            {
                // An unnamed control is labelled by its type in brackets, for example "[Button]".
                results.Add(new ControlEventInfo
                {
                    Control = control,
                    ControlName = string.IsNullOrEmpty(control.Name)
                        ? $"[{control.GetType().Name}]"
                        : control.Name,
                    ControlType = control.GetType(),
                    ControlTypeName = control.GetType().Name,
                    Depth = depth,
                    EventHandlers = handlers,
                    EventCount = handlers.Count
                });
            }

            foreach (Control child in control.Controls)
            {
                CollectControlHandlers(child, results, depth + 1);
            }
        }

        /// <summary>
        /// Gets detailed info about a specific event handler
        /// </summary>
        public EventHandlerDetail GetEventHandlerInfo(Delegate handler)
        {
            // Fills the same fields as GetEventHandlers except EventName and EventKey, so a detail
            // built here cannot be detached: DetachEventHandler returns false without a key.
            if (handler == null)
                return null;

            return new EventHandlerDetail
            {
                HandlerMethod = handler.Method,
                HandlerMethodName = handler.Method?.Name,
                DeclaringType = handler.Method?.DeclaringType,
                DeclaringTypeName = handler.Method?.DeclaringType?.FullName,
                TargetObject = handler.Target,
                TargetType = handler.Target?.GetType(),
                TargetTypeName = handler.Target?.GetType()?.FullName ?? "[Static]",
                IsPrivate = handler.Method?.IsPrivate ?? false,
                IsStatic = handler.Method?.IsStatic ?? false,
                ParameterCount = handler.Method?.GetParameters()?.Length ?? 0,
                Delegate = handler
            };
        }

        /// <summary>
        /// Invokes a specific event handler on a control
        /// </summary>
        public bool InvokeEventHandler(Control control, string eventName, EventArgs args = null)
        {
            // The event name is matched case-insensitively against EventName, so "click" finds
            // Click handlers.
            if (control == null || string.IsNullOrEmpty(eventName))
                return false;

            try
            {
                // Handlers are re-read from the control on every call, so the result reflects the
                // current subscriptions.
                var handlers = GetEventHandlers(control);
                var targetHandlers = handlers.Where(h =>
                    string.Equals(h.EventName, eventName, StringComparison.OrdinalIgnoreCase)).ToList();

                if (targetHandlers.Count == 0)
                {
                    Logger.Warn($"No handlers found for event '{eventName}' on {control.GetType().Name}");
                    return false;
                }

                foreach (var handlerDetail in targetHandlers)
                {
                    // The control is passed as sender and null args become EventArgs.Empty;
                    // because InvokeHandler rethrows, an exception in one handler stops the
                    // remaining ones and ends in the catch below returning false.
                    InvokeHandler(handlerDetail, control, args ?? EventArgs.Empty);
                }

                Logger.Info($"Invoked {targetHandlers.Count} handler(s) for event '{eventName}' on {control.GetType().Name}");
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, $"Error invoking event handler '{eventName}' on {control.GetType().Name}");
                return false;
            }
        }

        /// <summary>
        /// Invokes a specific event handler delegate
        /// </summary>
        public bool InvokeHandler(EventHandlerDetail handlerDetail, object sender, EventArgs args)
        {
            // Returns false only when there is no delegate; otherwise it returns true or throws.
            if (handlerDetail?.Delegate == null)
                return false;

            try
            {
                // Determine argument count and types
                var parameters = handlerDetail.HandlerMethod?.GetParameters();
                object[] invokeArgs;

                // The argument array follows the parameter count: none gives no arguments, one
                // gives just the args, two or more give sender and args. With no HandlerMethod the
                // delegate is called with no arguments.
                if (parameters == null || parameters.Length == 0)
                {
                    invokeArgs = null;
                }
                else if (parameters.Length == 2)
                {
                    // Standard event signature (sender, args)
                    invokeArgs = new[] { sender, args };
                }
                else if (parameters.Length == 1)
                {
                    // Single parameter - may be just args
                    invokeArgs = new object[] { args };
                }
                else
                {
                    // More complex - pass what we have
                    invokeArgs = new[] { sender, args };
                }

                // DynamicInvoke wraps any exception thrown by the handler itself in a
                // TargetInvocationException.
                handlerDetail.Delegate.DynamicInvoke(invokeArgs);
                Logger.Debug($"Successfully invoked handler: {handlerDetail.DeclaringTypeName}.{handlerDetail.HandlerMethodName}");
                return true;
            }
            catch (TargetInvocationException tie)
            {
                Logger.Error(tie.InnerException ?? tie, $"Error in handler: {handlerDetail.HandlerMethodName}");
                // The inner exception is rethrown so callers see the handler's own exception type
                // rather than the reflection wrapper.
                throw tie.InnerException ?? tie;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, $"Error invoking handler: {handlerDetail.HandlerMethodName}");
                // Other failures, such as arguments that do not match the handler's parameter
                // types, are logged and rethrown unchanged.
                throw;
            }
        }

        /// <summary>
        /// Detaches (removes) an event handler from a control
        /// </summary>
        public bool DetachEventHandler(Control control, EventHandlerDetail handlerDetail)
        {
            if (control == null || handlerDetail == null)
                return false;

            try
            {
                // Access the Component.events field via reflection
                var eventsField = typeof(Component).GetField("events", AllMembers);
                if (eventsField == null)
                    return false;

                // Same lookup as in GetEventHandlers; the list is read again rather than cached.
                var eventHandlerList = eventsField.GetValue(control) as EventHandlerList;
                if (eventHandlerList == null)
                    return false;

                // Remove the handler using its key
                if (handlerDetail.EventKey != null)
                {
                    // Only the given delegate is taken out of the chain stored under the key;
                    // other subscribers to the same event stay attached. True is returned whether
                    // or not the delegate was actually present.
                    eventHandlerList.RemoveHandler(handlerDetail.EventKey, handlerDetail.Delegate);
                    Logger.Warn($"Detached handler '{handlerDetail.HandlerMethodName}' from event '{handlerDetail.EventName}' on {control.GetType().Name}");
                    return true;
                }

                // Reached for details without a key, such as those built by GetEventHandlerInfo.
                return false;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, $"Error detaching handler from {control.GetType().Name}");
                return false;
            }
        }

        /// <summary>
        /// Gets all available events with their static key fields
        /// </summary>
        private List<EventKeyEntry> GetAllEventsWithKeys(Type controlType)
        {
            var entries = new List<EventKeyEntry>();

            // Walk the type hierarchy to find all events
            var currentType = controlType;
            // Walks from the control's own type upward, stopping before object.
            while (currentType != null && currentType != typeof(object))
            {
                var events = currentType.GetEvents(AllMembers);

                // The first type met, the most derived one, wins for a given event name; the same
                // name found again on a base type is skipped.
                foreach (var evt in events)
                {
                    // Skip if we already have this event
                    if (entries.Any(e => e.EventInfo.Name == evt.Name))
                        continue;

                    // Find the corresponding static key field
                    var key = FindEventKey(currentType, evt.Name);
                    // Events with no key field under any naming pattern are dropped here.
                    if (key != null)
                    {
                        entries.Add(new EventKeyEntry
                        {
                            EventInfo = evt,
                            Key = key,
                            DeclaringType = currentType
                        });
                    }
                }

                currentType = currentType.BaseType;
            }

            return entries;
        }

        /// <summary>
        /// Finds the static key field for an event
        /// </summary>
        private object FindEventKey(Type type, string eventName)
        {
            // Common naming patterns for event key fields
            var keyNames = new[]
            {
                $"Event{eventName}",
                $"{eventName}Event", // Mono's naming
                $"EVENT_{eventName.ToUpper()}",
                $"s_{eventName}Event",
                $"_{eventName}Event",
                $"event{eventName}",
                eventName
            };

            // Patterns are tried in array order, and each one is checked across the whole base
            // chain before the next is tried, so "EventClick" on a base type wins over
            // "ClickEvent" on the control's own type.
            foreach (var keyName in keyNames)
            {
                var currentType = type;
                while (currentType != null && currentType != typeof(object))
                {
                    var field = currentType.GetField(keyName, PrivateStatic);
                    if (field != null)
                    {
                        try
                        {
                            // Static field, so no instance is passed; the field's value is the key
                            // object used to index the handler list.
                            return field.GetValue(null);
                        }
                        catch
                        {
                            // Unreadable field - keep searching the base types
                        }
                    }
                    currentType = currentType.BaseType;
                }
            }

            // Null when no pattern matches on any type, which makes GetAllEventsWithKeys skip the
            // event.
            return null;
        }

        /// <summary>
        /// Gets statistics about event handlers in the control tree
        /// </summary>
        public EventStatistics GetEventStatistics(Control root)
        {
            var stats = new EventStatistics();
            // A null root gives an empty list, leaving all counts at zero and the dictionaries
            // empty.
            var allControls = GetAllControlsWithHandlers(root);

            stats.TotalControlsWithHandlers = allControls.Count;
            stats.TotalHandlers = allControls.Sum(c => c.EventCount);

            // Group by event name
            var eventGroups = allControls
                .SelectMany(c => c.EventHandlers)
                .GroupBy(h => h.EventName)
                .ToDictionary(g => g.Key, g => g.Count());

            // Counts subscribers per event name across all controls: three buttons with one Click
            // handler each give Click = 3.
            stats.HandlersByEvent = eventGroups;

            // Group by target type
            var targetGroups = allControls
                .SelectMany(c => c.EventHandlers)
                .GroupBy(h => h.TargetTypeName ?? "Unknown")
                .ToDictionary(g => g.Key, g => g.Count());

            // Static handlers are grouped under the "[Static]" name set in GetEventHandlers.
            stats.HandlersByTargetType = targetGroups;

            // Group by control type
            var controlTypeGroups = allControls
                .GroupBy(c => c.ControlTypeName)
                .ToDictionary(g => g.Key, g => g.Sum(c => c.EventCount));

            // Sums handler counts per control type rather than counting controls: two Buttons with
            // 2 and 3 handlers give Button = 5.
            stats.HandlersByControlType = controlTypeGroups;

            return stats;
        }
    }
}
