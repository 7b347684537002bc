using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace NorroTia.App.Tray;

/// <summary>
/// Win32 declarations for the tray panel: finding Explorer's taskbar and overflow windows and
/// their children, and reading them through MSAA.
/// </summary>
internal static class Native
{
    internal delegate bool EnumWindowsProc(nint window, nint parameter);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    internal static extern nint FindWindowW(string? className, string? windowName);

    [DllImport("user32.dll", ExactSpelling = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool EnumWindows(EnumWindowsProc callback, nint parameter);

    [DllImport("user32.dll", ExactSpelling = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool EnumChildWindows(nint parent, EnumWindowsProc callback, nint parameter);

    [DllImport("user32.dll", ExactSpelling = true)]
    internal static extern uint GetWindowThreadProcessId(nint window, out uint processId);

    [DllImport("user32.dll", ExactSpelling = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool IsWindowVisible(nint window);

    [DllImport("oleacc.dll", ExactSpelling = true)]
    internal static extern int AccessibleObjectFromWindow(
        nint window,
        uint objectId,
        ref Guid interfaceId,
        [MarshalAs(UnmanagedType.IUnknown)] out object accessible);

    /// <summary>
    /// Export of the NorroTia native helper: asks Explorer to show the context menu of the tray
    /// button with this UI Automation runtime id. The event handle cancels the wait.
    /// </summary>
    [DllImport("NorroTia.Composition.dll", ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
    internal static extern int NorroTiaTrayShowContextMenu(
        int[] runtimeId,
        int runtimeIdLength,
        uint explorerProcessId,
        SafeWaitHandle cancelEvent);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern int GetClassNameW(nint window, StringBuilder className, int maxCount);

    /// <summary>The window's class name, or an empty string when it cannot be read.</summary>
    internal static string ClassName(nint window)
    {
        var name = new StringBuilder(256);
        return GetClassNameW(window, name, name.Capacity) > 0 ? name.ToString() : string.Empty;
    }
}
