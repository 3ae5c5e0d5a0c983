/*
 * Declares Windows API entry points for allocating, attaching to and releasing a process console,
 * and for deleting a GDI object handle.
 */
using System;
using System.Runtime.InteropServices;

namespace ZenleZa.Quaralix.QuickInstallerCore;

internal static class NativeMethods
{
    /// <summary>
    /// Passed to AttachConsole to attach to the parent process's console.
    /// </summary>
    public const int ATTACH_PARENT_PROCESS = -1;

    [DllImport("kernel32.dll")]
    public static extern bool AllocConsole();

    [DllImport("kernel32.dll")]
    public static extern bool AttachConsole(int dwProcessId);

    [DllImport("Kernel32.dll")]
    public static extern bool FreeConsole();

    [DllImport("gdi32.dll")]
    public static extern bool DeleteObject(IntPtr hObject);
}
