using System;
using System.Drawing;
using System.Windows.Forms;

namespace MusicBeePlugin.Clouseau.Introspection
{
    /// <summary>
    /// Represents information about a window or control captured by SpyHelper.
    /// </summary>
    public class SpyControlInfo
    {
        public IntPtr Handle { get; set; }
        public string ClassName { get; set; }
        public string WindowText { get; set; }
        public Rectangle ScreenBounds { get; set; }
        public Rectangle ClientBounds { get; set; }
        public bool IsVisible { get; set; }
        public bool IsEnabled { get; set; }
        public int Style { get; set; }
        public int ExStyle { get; set; }
        public int ProcessId { get; set; }
        public bool IsManagedControl { get; set; }
        public string ControlType { get; set; }
        public string ControlName { get; set; }
        public Control ManagedControl { get; set; }

        /// <summary>
        /// Short type name for display: the last part of the managed type name, or the window class.
        /// </summary>
        public string DisplayTypeName
        {
            get
            {
                // For example, "System.Windows.Forms.Button" gives "Button". A nested type with
                // "+" in its name keeps the full part after the last dot.
                if (IsManagedControl && !string.IsNullOrEmpty(ControlType))
                {
                    var parts = ControlType.Split('.');
                    return parts[parts.Length - 1];
                }
                return ClassName;
            }
        }

        /// <summary>
        /// Name for display: the control name, short window text, or the bracketed type name.
        /// </summary>
        public string DisplayName
        {
            get
            {
                if (!string.IsNullOrEmpty(ControlName)) return ControlName;
                // Window texts of 30 characters or more are not used as names, so the bracketed
                // type takes their place.
                if (!string.IsNullOrEmpty(WindowText) && WindowText.Length < 30) return WindowText;
                return "[" + DisplayTypeName + "]";
            }
        }

        public override string ToString() =>
            $"{DisplayName} ({DisplayTypeName}) at {ScreenBounds.Location}";
    }
}
