/*
 * Data classes filled by EventInspector: one per subscriber delegate, one per control found in the
 * tree walk, an internal pairing of an event with its key object, and aggregate counts. Their
 * formatting methods only read the properties set by the inspector.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace MusicBeePlugin.Clouseau.Introspection
{
    /// <summary>
    /// Detailed information about an event handler
    /// </summary>
    public class EventHandlerDetail
    {
        /// <summary>
        /// Null for details built by GetEventHandlerInfo, which has no event context.
        /// </summary>
        public string EventName { get; set; }
        /// <summary>
        /// Opaque key object indexing the control's handler list; DetachEventHandler needs it.
        /// </summary>
        public object EventKey { get; set; }
        public MethodInfo HandlerMethod { get; set; }
        public string HandlerMethodName { get; set; }
        public Type DeclaringType { get; set; }
        public string DeclaringTypeName { get; set; }
        public object TargetObject { get; set; }
        public Type TargetType { get; set; }
        public string TargetTypeName { get; set; }
        public bool IsPrivate { get; set; }
        public bool IsStatic { get; set; }
        public int ParameterCount { get; set; }
        /// <summary>
        /// A single subscriber, never a combined multicast chain, when built by GetEventHandlers.
        /// </summary>
        public Delegate Delegate { get; set; }

        public override string ToString()
        {
            // Any non-private method, including protected or internal ones, is shown as "public".
            var accessibility = IsPrivate ? "private" : "public";
            var staticModifier = IsStatic ? "static " : "";
            // Parentheses are always empty whatever ParameterCount is, e.g. "Click -> private
            // Form1.OnClick()".
            return $"{EventName} -> {accessibility} {staticModifier}{TargetTypeName}.{HandlerMethodName}()";
        }

        /// <summary>
        /// Gets a detailed multi-line description
        /// </summary>
        public string GetDetailedDescription()
        {
            return $"Event: {EventName}\n" +
                   $"Handler: {HandlerMethodName}\n" +
                   $"Declaring Type: {DeclaringTypeName}\n" +
                   $"Target Type: {TargetTypeName}\n" +
                   $"Access: {(IsPrivate ? "private" : "public")}\n" +
                   $"Static: {IsStatic}\n" +
                   $"Parameters: {ParameterCount}";
        }
    }

    /// <summary>
    /// Information about a control and its event handlers
    /// </summary>
    public class ControlEventInfo
    {
        public Control Control { get; set; }
        public string ControlName { get; set; }
        public Type ControlType { get; set; }
        public string ControlTypeName { get; set; }
        /// <summary>
        /// Distance from the root passed to GetAllControlsWithHandlers, which sits at 0.
        /// </summary>
        public int Depth { get; set; }
        public List<EventHandlerDetail> EventHandlers { get; set; }
        public int EventCount { get; set; }

        public override string ToString()
        {
            return $"{ControlName} ({ControlTypeName}) - {EventCount} handlers";
        }
    }

    /// <summary>
    /// Entry in the event key lookup table
    /// </summary>
    internal class EventKeyEntry
    {
        public EventInfo EventInfo { get; set; }
        /// <summary>
        /// Value of the static key field, used to look up and remove delegates in the control's
        /// handler list.
        /// </summary>
        public object Key { get; set; }
        /// <summary>
        /// The type in the hierarchy where the event was first found while walking upward.
        /// </summary>
        public Type DeclaringType { get; set; }
    }

    /// <summary>
    /// Statistics about event handlers
    /// </summary>
    public class EventStatistics
    {
        public int TotalControlsWithHandlers { get; set; }
        public int TotalHandlers { get; set; }
        /// <summary>
        /// Initialised empty so GetSummary works even when nothing has been assigned.
        /// </summary>
        public Dictionary<string, int> HandlersByEvent { get; set; } = new Dictionary<string, int>();
        public Dictionary<string, int> HandlersByTargetType { get; set; } = new Dictionary<string, int>();
        public Dictionary<string, int> HandlersByControlType { get; set; } = new Dictionary<string, int>();

        public string GetSummary()
        {
            var summary = $"Controls with handlers: {TotalControlsWithHandlers}\n" +
                         $"Total handlers: {TotalHandlers}\n\n";

            if (HandlersByEvent.Count > 0)
            {
                summary += "By Event:\n";
                // Prints only the ten most frequent events; target-type and control-type counts
                // are not included in the summary.
                foreach (var kvp in HandlersByEvent.OrderByDescending(x => x.Value).Take(10))
                {
                    summary += $"  {kvp.Key}: {kvp.Value}\n";
                }
            }

            return summary;
        }
    }
}
