/*
 * Wraps the Win32 calls the tray panel needs and adds a few helpers on top of them. Some members
 * forward to the shared NativeMethods, DockNativeMethods and ShellSurfaceNativeMethods classes,
 * and others are direct DllImports. The helpers list processes from one toolhelp snapshot, expand
 * known-folder-prefixed paths, find a process's unowned top-level window, turn window rectangles
 * into WPF Rects and look up a monitor work area. TrayAccessibleIcons uses the toolbar messages,
 * the cross-process memory calls and the MSAA entry point declared here.
 */
using System.Runtime.InteropServices;
using System.Windows;
using Microsoft.Win32.SafeHandles;
using NorroTia.App.Interop;
using NorroTia.App.Services;

namespace NorroTia.App.Tray;

/// <summary>
/// Win32 declarations for the tray panel: finding Explorer's taskbar and overflow windows and
/// their children, and reading them through MSAA; also legacy notification toolbars, process
/// lists, icon artwork and screen capture, and menu placement.
/// </summary>
internal static class Native
{
    /// <summary>
    /// The callback returns true to keep enumerating and false to stop.
    /// </summary>
    internal delegate bool EnumWindowsProc(nint window, nint parameter);

    /// <summary>
    /// Makes SendMessageTimeoutW give up at once on a hung target window instead of waiting out the
    /// full timeout.
    /// </summary>
    internal const uint SmtoAbortIfHung = 0x0002;
    /// <summary>
    /// These mouse messages are posted to a notification toolbar to click one of its buttons.
    /// </summary>
    internal const uint WmLButtonDown = 0x0201, WmLButtonUp = 0x0202, WmRButtonDown = 0x0204, WmRButtonUp = 0x0205;
    /// <summary>
    /// These toolbar messages are sent to Explorer's notification toolbar to count its buttons and
    /// copy one button's data into a buffer inside Explorer.
    /// </summary>
    internal const uint TbGetButton = 0x0417, TbButtonCount = 0x0418;

    /// <summary>
    /// Field order and sizes follow the toolhelp process record, and Size must hold Marshal.SizeOf
    /// of this struct before the first Process32FirstW call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct ProcessEntry
    {
        public int Size;
        public uint Usage;
        public uint ProcessId;
        public nint DefaultHeapId;
        public uint ModuleId;
        public uint Threads;
        public uint ParentProcessId;
        public int PriorityClassBase;
        public uint Flags;
        /// <summary>
        /// ExeFile is marshalled as a fixed 260-character Unicode buffer inside the struct.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string ExeFile;
    }

    internal static nint FindWindowW(string? className, string? windowName) => NativeMethods.FindWindowW(className, windowName);

    /// <summary>
    /// Passing callback.Invoke as a method group lets the local delegate type convert to the
    /// delegate type that NativeMethods.EnumWindows takes.
    /// </summary>
    internal static bool EnumWindows(EnumWindowsProc callback, nint parameter) =>
        NativeMethods.EnumWindows(callback.Invoke, parameter);

    /// <summary>
    /// The marshalled callback is valid only for the duration of this call.
    /// </summary>
    [DllImport("user32.dll", ExactSpelling = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool EnumChildWindows(nint parent, EnumWindowsProc callback, nint parameter);

    internal static uint GetWindowThreadProcessId(nint window, out uint processId) =>
        NativeMethods.GetWindowThreadProcessId(window, out processId);

    internal static bool IsWindowVisible(nint window) => NativeMethods.IsWindowVisible(window);

    /// <summary>
    /// Returns an HRESULT, where zero is success, and hands back the object as a raw IUnknown for
    /// the caller to cast.
    /// </summary>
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

    [DllImport("user32.dll", ExactSpelling = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool ScreenToClient(nint window, ref DockNativeMethods.NativePoint point);

    [DllImport("user32.dll", ExactSpelling = true)]
    internal static extern nint MonitorFromRect(ref DockNativeMethods.NativeRect rect, uint flags);

    [DllImport("gdi32.dll", ExactSpelling = true)]
    internal static extern nint CreateCompatibleDC(nint dc);

    [DllImport("gdi32.dll", ExactSpelling = true)]
    internal static extern nint CreateCompatibleBitmap(nint dc, int width, int height);

    [DllImport("gdi32.dll", ExactSpelling = true)]
    internal static extern nint SelectObject(nint dc, nint gdiObject);

    [DllImport("gdi32.dll", ExactSpelling = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool BitBlt(nint target, int x, int y, int width, int height, nint source, int sourceX, int sourceY, uint operation);

    [DllImport("gdi32.dll", ExactSpelling = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool DeleteDC(nint dc);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    internal static extern uint ExtractIconExW(string file, int index, nint[]? large, nint[]? small, uint count);

    /// <summary>
    /// VirtualAllocEx, VirtualFreeEx and ReadProcessMemory give TrayAccessibleIcons a buffer inside
    /// Explorer that toolbar messages can write into and this process can then read.
    /// </summary>
    [DllImport("kernel32.dll", ExactSpelling = true)]
    internal static extern nint VirtualAllocEx(nint process, nint address, nuint size, uint allocationType, uint protect);

    [DllImport("kernel32.dll", ExactSpelling = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool VirtualFreeEx(nint process, nint address, nuint size, uint freeType);

    [DllImport("kernel32.dll", ExactSpelling = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool ReadProcessMemory(nint process, nint address, byte[] buffer, nuint size, out nuint read);

    [DllImport("kernel32.dll", ExactSpelling = true, SetLastError = true)]
    private static extern nint CreateToolhelp32Snapshot(uint flags, uint processId);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool Process32FirstW(nint snapshot, ref ProcessEntry entry);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool Process32NextW(nint snapshot, ref ProcessEntry entry);

    /// <summary>The window's class name, or an empty string when it cannot be read.</summary>
    internal static string ClassName(nint window) => ShellSurfaceNativeMethods.ClassNameOf(window);

    /// <summary>
    /// Every running process with its parent and executable file name, from one toolhelp snapshot.
    /// </summary>
    internal static List<(uint ProcessId, uint ParentProcessId, string ExeFile)> ListProcesses()
    {
        // An empty list comes back when the snapshot cannot be taken.
        var result = new List<(uint, uint, string)>();
        // TH32CS_SNAPPROCESS; INVALID_HANDLE_VALUE is -1.
        nint snapshot = CreateToolhelp32Snapshot(0x2, 0);
        // Both -1 and 0 are rejected, so the loop only runs on a usable handle.
        if (snapshot == -1 || snapshot == 0) return result;
        try
        {
            var entry = new ProcessEntry { Size = Marshal.SizeOf<ProcessEntry>() };
            // Process32FirstW starts the walk and Process32NextW advances it, and the loop ends
            // when either call returns false.
            for (bool more = Process32FirstW(snapshot, ref entry); more; more = Process32NextW(snapshot, ref entry))
                result.Add((entry.ProcessId, entry.ParentProcessId, entry.ExeFile ?? ""));
        }
        finally
        {
            // The snapshot handle is closed even if reading an entry throws.
            DockNativeMethods.CloseHandle(snapshot);
        }
        return result;
    }

    /// <summary>
    /// Resolves a path stored with a leading known-folder GUID ("{GUID}\Vendor\App.exe"), as
    /// Explorer records tray owners; other paths are returned unchanged.
    /// </summary>
    internal static string ExpandKnownFolderPath(string path)
    {
        // A GUID in braces is 38 characters, so '}' must sit at index 37 and at least one
        // character must follow it. Paths that do not match this form have their environment
        // variables expanded instead.
        if (path.Length < 39 || path[0] != '{' || path[37] != '}' || !Guid.TryParse(path[..38], out var folder))
            return Environment.ExpandEnvironmentVariables(path);
        // For "{GUID}\Vendor\App.exe", path[38..] is "\Vendor\App.exe", which is appended to the
        // folder root. When the root is null or empty, the path is returned as it was given.
        return KnownFolders.GetPath(folder) is { Length: > 0 } root ? root + path[38..] : path;
    }

    /// <summary>
    /// The first top-level window of the process that has no owner, in z-order; zero when none.
    /// </summary>
    internal static nint FindTopLevelWindow(uint processId)
    {
        nint found = 0;
        if (processId == 0) return 0;
        // The callback stops the enumeration at the first match, so found holds the first
        // qualifying window in z-order.
        EnumWindows((window, _) =>
        {
            // Windows with a nonzero owner are skipped, which leaves only unowned top-level
            // windows.
            if (DockNativeMethods.ProcessIdOf(window) != processId || NativeMethods.GetWindow(window, NativeMethods.GwOwner) != 0) return true;
            found = window;
            return false;
        }, 0);
        return found;
    }

    /// <summary>
    /// Zero-width, zero-height and inverted rectangles give null.
    /// </summary>
    internal static Rect? WindowBounds(nint window) =>
        DockNativeMethods.GetWindowRect(window, out var rect) && rect.Right > rect.Left && rect.Bottom > rect.Top
            ? new Rect(rect.Left, rect.Top, rect.Right - rect.Left, rect.Bottom - rect.Top)
            : null;

    /// <summary>
    /// The work area of the monitor nearest to the rectangle, in device pixels.
    /// </summary>
    internal static DockNativeMethods.NativeRect WorkAreaFor(Rect bounds)
    {
        // Floor and Ceiling make the integer rectangle enclose the fractional one. For example,
        // Left 10.4 becomes 10 and Right 20.2 becomes 21.
        var rect = new DockNativeMethods.NativeRect
        {
            Left = (int)Math.Floor(bounds.Left),
            Top = (int)Math.Floor(bounds.Top),
            Right = (int)Math.Ceiling(bounds.Right),
            Bottom = (int)Math.Ceiling(bounds.Bottom)
        };
        nint monitor = MonitorFromRect(ref rect, NativeMethods.MONITOR_DEFAULTTONEAREST);
        var info = new DockNativeMethods.MonitorInfo { Size = (uint)Marshal.SizeOf<DockNativeMethods.MonitorInfo>() };
        // When there is no monitor handle or GetMonitorInfoW fails, the rounded input rectangle is
        // returned in place of a work area.
        return monitor != 0 && DockNativeMethods.GetMonitorInfoW(monitor, ref info) ? info.WorkArea : rect;
    }
}
