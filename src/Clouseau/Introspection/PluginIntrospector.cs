/*
 * Wraps reflection results (fields, properties, methods, events, event handlers, field values,
 * method search hits and menu items) in small view objects. Their ToString overrides render
 * one-line, signature-like text for display. The member wrappers take a reflection object in their
 * constructor and derive every other value from it on each read. The remaining classes are
 * settable property bags filled by other code. Every type name shown comes from Type.Name, so
 * namespaces are dropped and generics appear with arity markers such as "List`1".
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using NLog;
using static MusicBeePlugin.Plugin;

namespace MusicBeePlugin.Clouseau.Introspection
{
    #region Supporting Classes

    /// <summary>
    /// Information about a type's members.
    /// </summary>
    public class TypeMemberInfo
    {
        public Type Type { get; set; }
        public List<FieldMemberInfo> Fields { get; set; }
        public List<PropertyMemberInfo> Properties { get; set; }
        public List<MethodMemberInfo> Methods { get; set; }
        public List<EventMemberInfo> Events { get; set; }
    }

    /// <summary>
    /// Information about a field member.
    /// </summary>
    public class FieldMemberInfo
    {
        public FieldInfo Field { get; }
        /// <summary>
        /// These read through to the wrapped FieldInfo on every access; nothing is cached.
        /// </summary>
        public string Name => Field.Name;
        public string TypeName => Field.FieldType.Name;
        public bool IsPrivate => Field.IsPrivate;
        public bool IsStatic => Field.IsStatic;

        public FieldMemberInfo(FieldInfo field) => Field = field;

        /// <summary>
        /// For example, a private static int field named count renders as "private static Int32
        /// count"; public instance fields get no modifier prefix.
        /// </summary>
        public override string ToString() =>
            (IsPrivate ? "private " : "") + (IsStatic ? "static " : "") + TypeName + " " + Name;
    }

    /// <summary>
    /// Information about a property member.
    /// </summary>
    public class PropertyMemberInfo
    {
        public PropertyInfo Property { get; }
        public string Name => Property.Name;
        public string TypeName => Property.PropertyType.Name;
        public bool CanRead => Property.CanRead;
        public bool CanWrite => Property.CanWrite;

        public PropertyMemberInfo(PropertyInfo prop) => Property = prop;

        /// <summary>
        /// Accessors are listed by capability, e.g. a read-write string Name gives "String Name {
        /// get; set; }", and a write-only property gives "{ set; }".
        /// </summary>
        public override string ToString() =>
            TypeName + " " + Name + " { " + (CanRead ? "get; " : "") + (CanWrite ? "set; " : "") + "}";
    }

    /// <summary>
    /// Information about a method member.
    /// </summary>
    public class MethodMemberInfo
    {
        public MethodInfo Method { get; }
        public string Name => Method.Name;
        public string ReturnType => Method.ReturnType.Name;
        public bool IsPrivate => Method.IsPrivate;
        public bool IsStatic => Method.IsStatic;
        public string Parameters { get; }

        public MethodMemberInfo(MethodInfo method)
        {
            Method = method;
            // Built once at construction as "Type name" pairs, e.g. (int x, string y) becomes
            // "Int32 x, String y".
            Parameters = string.Join(", ", method.GetParameters().Select(p => p.ParameterType.Name + " " + p.Name));
        }

        public override string ToString() =>
            (IsPrivate ? "private " : "") + (IsStatic ? "static " : "") + ReturnType + " " + Name + "(" + Parameters + ")";
    }

    /// <summary>
    /// Information about an event member.
    /// </summary>
    public class EventMemberInfo
    {
        public EventInfo Event { get; }
        public string Name => Event.Name;
        /// <summary>
        /// Null-conditional, so an event whose handler type is unavailable renders as "event  Name"
        /// with an empty type.
        /// </summary>
        public string HandlerType => Event.EventHandlerType?.Name;

        public EventMemberInfo(EventInfo evt) => Event = evt;

        public override string ToString() =>
            "event " + HandlerType + " " + Name;
    }

    /// <summary>
    /// Information about an event handler.
    /// </summary>
    public class EventHandlerInfo
    {
        public string EventName { get; set; }
        public MethodInfo HandlerMethod { get; set; }
        public Type TargetType { get; set; }
        public object Target { get; set; }

        /// <summary>
        /// A null TargetType is shown as "static", e.g. "Click -&gt; static.OnClick()"; a null
        /// HandlerMethod leaves the name empty before "()".
        /// </summary>
        public override string ToString() =>
            EventName + " -> " + (TargetType?.Name ?? "static") + "." + HandlerMethod?.Name + "()";
    }

    /// <summary>
    /// Information about a field value.
    /// </summary>
    public class FieldValueInfo
    {
        public string Name { get; set; }
        public Type FieldType { get; set; }
        public object Value { get; set; }
        public string ValueString { get; set; }
        public bool IsPrivate { get; set; }
        public bool IsStatic { get; set; }
        public bool HasError { get; set; }

        /// <summary>
        /// Unlike the member wrappers, this shows no "static" prefix even when IsStatic is set;
        /// ValueString is printed as given.
        /// </summary>
        public override string ToString() =>
            (IsPrivate ? "private " : "") + FieldType?.Name + " " + Name + " = " + ValueString;
    }

    /// <summary>
    /// Search result for a method.
    /// </summary>
    public class MethodSearchResult
    {
        public Type Type { get; set; }
        public MethodInfo Method { get; set; }
        public string FullName { get; set; }

        public override string ToString() => FullName;
    }

    /// <summary>
    /// Information about a MusicBee menu item.
    /// </summary>
    public class MenuItemInfo
    {
        public string Path { get; set; }
        public string Text { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }
        public bool Enabled { get; set; }
        public bool Visible { get; set; }
        public string ShortcutKeys { get; set; }
        public MethodInfo ClickHandler { get; set; }
        public Type HandlerTarget { get; set; }

        public override string ToString()
        {
            // The handler suffix appears only when a click handler is known, and an unknown target
            // shows "?", e.g. "File/Open -> ?.OnOpen()".
            string handler = ClickHandler != null ? " -> " + (HandlerTarget?.Name ?? "?") + "." + ClickHandler.Name + "()" : "";
            return Path + handler;
        }
    }

    #endregion
}
