/*
 * Locates and describes windows on screen through Win32 user32 calls for a control-spy feature. A
 * typical flow takes the cursor position, finds the deepest visible child window under it with
 * GetDeepestWindowAtPoint, and turns that handle into a SpyControlInfo with GetControlInfo.
 * GetControlInfo combines native window data with Windows Forms details when the handle belongs to
 * a managed control. The other helpers walk parent chains, test process ownership, search a
 * managed control tree, and format a SpyControlInfo as text. The class is static and holds no
 * state.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using Newtonsoft.Json;

namespace MusicBeePlugin.Clouseau.Introspection
{
    #region Spy Helper - Win32 API

    /// <summary>
    /// Helper class wrapping Win32 APIs for finding windows and controls under the cursor.
    /// </summary>
    public static class SpyHelper
    {
        // Win32 imports
        [DllImport("user32.dll")]
        private static extern bool GetCursorPos(out POINT lpPoint);

        [DllImport("user32.dll")]
        private static extern IntPtr WindowFromPoint(POINT point);

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern int GetClassName(IntPtr hWnd, StringBuilder lpClassName, int nMaxCount);

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern int GetWindowText(IntPtr hWnd, StringBuilder lpString, int nMaxCount);

        [DllImport("user32.dll")]
        private static extern bool GetWindowRect(IntPtr hWnd, out RECT lpRect);

        [DllImport("user32.dll")]
        private static extern IntPtr GetParent(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern int GetWindowLong(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll")]
        private static extern bool IsWindowVisible(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern bool IsWindowEnabled(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern IntPtr GetAncestor(IntPtr hwnd, uint gaFlags);

        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);

        [DllImport("user32.dll")]
        private static extern bool ScreenToClient(IntPtr hWnd, ref POINT lpPoint);

        /// <summary>
        /// Returns the parent itself when the point lies in the parent but in none of its children,
        /// and zero when the point is outside the parent; GetDeepestWindowAtPoint relies on both
        /// cases to stop.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern IntPtr ChildWindowFromPointEx(IntPtr hwndParent, POINT pt, uint uFlags);

        // Styles
        private const int GWL_STYLE = -16;
        /// <summary>
        /// Index values passed to GetWindowLong, and flags for GetAncestor and
        /// ChildWindowFromPointEx, as defined by the Win32 API.
        /// </summary>
        private const int GWL_EXSTYLE = -20;
        private const uint GA_ROOT = 2;
        private const uint CWP_SKIPINVISIBLE = 0x0001;
        private const uint CWP_SKIPDISABLED = 0x0002;
        private const uint CWP_SKIPTRANSPARENT = 0x0004;

        /// <summary>
        /// Sequential layout matches the native POINT, two 32-bit ints, so it can be passed
        /// directly to user32.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct POINT
        {
            public int X;
            public int Y;
            public POINT(int x, int y) { X = x; Y = y; }
            /// <summary>
            /// The implicit conversions let GetCursorPosition return a POINT where a
            /// System.Drawing.Point is expected.
            /// </summary>
            public static implicit operator Point(POINT p) => new Point(p.X, p.Y);
            public static implicit operator POINT(Point p) => new POINT(p.X, p.Y);
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct RECT
        {
            public int Left, Top, Right, Bottom;
            /// <summary>
            /// RECT holds edges, not a size, so FromLTRB derives Width = Right - Left, e.g. Left
            /// 10, Right 110 gives width 100.
            /// </summary>
            public Rectangle ToRectangle() => Rectangle.FromLTRB(Left, Top, Right, Bottom);
        }

        /// <summary>
        /// Gets the current screen cursor position.
        /// </summary>
        public static Point GetCursorPosition()
        {
            // GetCursorPos's result is not checked; on failure the out point keeps its default.
            GetCursorPos(out POINT pt);
            return pt;
        }

        /// <summary>
        /// Gets the window handle at a screen point.
        /// </summary>
        public static IntPtr GetWindowAtPoint(Point screenPoint)
        {
            return WindowFromPoint(new POINT(screenPoint.X, screenPoint.Y));
        }

        /// <summary>
        /// Gets the deepest child window at a screen point.
        /// </summary>
        public static IntPtr GetDeepestWindowAtPoint(Point screenPoint)
        {
            // WindowFromPoint may stop at a container window, so the loop below descends through
            // child windows to the innermost one.
            IntPtr hwnd = WindowFromPoint(new POINT(screenPoint.X, screenPoint.Y));
            if (hwnd == IntPtr.Zero) return IntPtr.Zero;

            IntPtr current = hwnd;
            while (true)
            {
                // ChildWindowFromPointEx expects client coordinates of the current window, so the
                // screen point is converted again at each level. For example, screen (500, 300)
                // over a child at client offset (100, 50) becomes (400, 250).
                POINT clientPoint = new POINT(screenPoint.X, screenPoint.Y);
                ScreenToClient(current, ref clientPoint);

                // Invisible and transparent children are skipped; disabled children are not, so a
                // disabled control can still be returned.
                IntPtr child = ChildWindowFromPointEx(current, clientPoint, CWP_SKIPINVISIBLE | CWP_SKIPTRANSPARENT);

                // Zero means the point is outside the window, and current means no child contains
                // it; either way current is the deepest window found.
                if (child == IntPtr.Zero || child == current)
                {
                    break;
                }
                current = child;
            }

            return current;
        }

        /// <summary>
        /// Gets the Windows Forms control at a screen point.
        /// </summary>
        public static Control GetControlAtPoint(Point screenPoint)
        {
            IntPtr hwnd = GetDeepestWindowAtPoint(screenPoint);
            if (hwnd == IntPtr.Zero) return null;

            // Control.FromHandle returns null for handles that are not Windows Forms controls of
            // this process, e.g. native child windows.
            return Control.FromHandle(hwnd);
        }

        /// <summary>
        /// Gets detailed information about a window handle.
        /// </summary>
        public static SpyControlInfo GetControlInfo(IntPtr hwnd)
        {
            // Returns null only for a zero handle; any other handle produces an info object even
            // if the Win32 calls fail.
            if (hwnd == IntPtr.Zero) return null;

            var info = new SpyControlInfo { Handle = hwnd };

            // Get class name
            var className = new StringBuilder(256);
            // The buffer size matches the count passed in, so names and text longer than 255
            // characters are cut off.
            GetClassName(hwnd, className, 256);
            info.ClassName = className.ToString();

            // Get window text
            var windowText = new StringBuilder(256);
            GetWindowText(hwnd, windowText, 256);
            info.WindowText = windowText.ToString();

            // Get bounds
            if (GetWindowRect(hwnd, out RECT rect))
            {
                // If GetWindowRect fails, ScreenBounds stays an empty Rectangle.
                info.ScreenBounds = rect.ToRectangle();
            }

            // Get state
            info.IsVisible = IsWindowVisible(hwnd);
            info.IsEnabled = IsWindowEnabled(hwnd);
            // Raw style bit masks, stored as signed ints, so a style with the high bit set reads
            // as negative.
            info.Style = GetWindowLong(hwnd, GWL_STYLE);
            info.ExStyle = GetWindowLong(hwnd, GWL_EXSTYLE);

            // Get process
            GetWindowThreadProcessId(hwnd, out uint pid);
            info.ProcessId = (int)pid;

            // Try to get .NET Control
            var control = Control.FromHandle(hwnd);
            // ClientBounds is set only here, so native windows keep an empty ClientBounds.
            if (control != null)
            {
                info.IsManagedControl = true;
                info.ControlType = control.GetType().FullName;
                info.ControlName = control.Name;
                info.ManagedControl = control;
                info.ClientBounds = control.ClientRectangle;

                // Better text for managed controls
                if (string.IsNullOrEmpty(info.WindowText))
                {
                    // Used as a fallback when the Win32 text is empty; for non-managed windows the
                    // text stays empty.
                    info.WindowText = control.Text;
                }
            }

            return info;
        }

        /// <summary>
        /// Gets the parent chain of a window handle.
        /// </summary>
        public static List<SpyControlInfo> GetParentChain(IntPtr hwnd)
        {
            // The first entry is the window itself and the last is the top of the chain.
            var chain = new List<SpyControlInfo>();
            IntPtr current = hwnd;

            while (current != IntPtr.Zero)
            {
                var info = GetControlInfo(current);
                if (info != null)
                {
                    chain.Add(info);
                }
                // GetParent also returns the owner of an owned top-level window, so the chain can
                // continue into the owner window.
                current = GetParent(current);
            }

            return chain;
        }

        /// <summary>
        /// Gets the parent chain of a managed control.
        /// </summary>
        public static List<string> GetParentChain(Control control)
        {
            var chain = new List<string>();
            var current = control;

            while (current != null)
            {
                // Unnamed controls show as "[TypeName]", e.g. "[Panel] (Panel)"; named ones as
                // "playButton (Button)".
                var name = string.IsNullOrEmpty(current.Name) ? "[" + current.GetType().Name + "]" : current.Name;
                chain.Add(name + " (" + current.GetType().Name + ")");
                current = current.Parent;
            }

            return chain;
        }

        /// <summary>
        /// Gets the root window.
        /// </summary>
        public static IntPtr GetRootWindow(IntPtr hwnd)
        {
            // GA_ROOT walks up the parent chain to the top-level window, without following owners.
            return GetAncestor(hwnd, GA_ROOT);
        }

        /// <summary>
        /// Checks if the window belongs to the specified process.
        /// </summary>
        public static bool BelongsToProcess(IntPtr hwnd, int processId)
        {
            GetWindowThreadProcessId(hwnd, out uint pid);
            // The uint pid is compared with the int through promotion to long, so a negative
            // processId never matches.
            return pid == processId;
        }

        /// <summary>
        /// Enumerates child controls recursively.
        /// </summary>
        public static IEnumerable<T> FindControls<T>(Control parent) where T : Control
        {
            // Depth-first and lazy: a matching control is yielded before its descendants, and
            // non-matching controls are still searched. Nothing runs until the result is
            // enumerated.
            foreach (Control child in parent.Controls)
            {
                if (child is T typedChild)
                {
                    yield return typedChild;
                }

                // Each nesting level adds one iterator, so deep trees cost a chain of nested
                // enumerators per item.
                foreach (var nested in FindControls<T>(child))
                {
                    yield return nested;
                }
            }
        }

        /// <summary>
        /// Formats control info for display.
        /// </summary>
        public static string FormatControlInfo(SpyControlInfo info)
        {
            if (info == null) return "No control";

            var sb = new StringBuilder();

            if (info.IsManagedControl)
            {
                sb.AppendLine($"Type: {info.ControlType}");
                if (!string.IsNullOrEmpty(info.ControlName)) sb.AppendLine($"Name: {info.ControlName}");
            }
            else
            {
                sb.AppendLine($"Class: {info.ClassName}");
            }

            // Text is shown only when it is non-empty and under 50 characters, keeping the output
            // short.
            if (!string.IsNullOrEmpty(info.WindowText) && info.WindowText.Length < 50)
                sb.AppendLine($"Text: {info.WindowText}");

            // Shows the position followed by the size, e.g. "Bounds: 10, 20 - 300x40".
            sb.AppendLine($"Bounds: {info.ScreenBounds.X}, {info.ScreenBounds.Y} - {info.ScreenBounds.Width}x{info.ScreenBounds.Height}");
            sb.AppendLine($"Visible: {info.IsVisible}  Enabled: {info.IsEnabled}");
            // X8 pads to at least 8 hex digits, e.g. handle 0x1A2B prints as 0x00001A2B; larger
            // 64-bit values print in full.
            sb.AppendLine($"Handle: 0x{info.Handle.ToInt64():X8}");

            return sb.ToString();
        }
    }

    #endregion
}
