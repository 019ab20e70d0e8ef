/*
 * Exposes a raw window handle as an IWin32Window, so WinForms calls needing one can take it.
 */
using System;
using System.Runtime.Versioning;
using System.Windows.Forms;
using mb_clouseau.Managers;

internal class NativeWindowWrapper : IWin32Window
{
    public IntPtr Handle { get; }
    /// <summary>
    /// Stores the handle unchanged, without checking whether it is zero or valid.
    /// </summary>
    public NativeWindowWrapper(IntPtr handle) => Handle = handle;
}
