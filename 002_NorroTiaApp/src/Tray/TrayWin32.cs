using System.Runtime.InteropServices;
using System.Text;
using System.Windows;

namespace NorroTia.App.Tray;

/// <summary>
/// Win32 calls used by the tray artwork, MSAA and menu placement code: process images, window
/// geometry, legacy notification toolbars and screen capture.
/// </summary>
internal static class TrayWin32
{
    internal delegate bool EnumWindowsProc(nint window, nint parameter);

    internal const uint GwOwner = 4;
    internal const int GwlStyle = -16;
    internal const long WsPopup = 0x80000000L;
    internal const uint SwpNoSize = 0x0001, SwpNoZOrder = 0x0004, SwpNoActivate = 0x0010;
    internal const uint SmtoAbortIfHung = 0x0002;
    internal const uint WmLButtonDown = 0x0201, WmLButtonUp = 0x0202, WmRButtonDown = 0x0204, WmRButtonUp = 0x0205;
    internal const uint TbGetButton = 0x0417, TbButtonCount = 0x0418;

    [StructLayout(LayoutKind.Sequential)]
    internal struct Win32Rect
    {
        public int Left, Top, Right, Bottom;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct Win32Point
    {
        public int X, Y;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct MonitorInfo
    {
        public int Size;
        public Win32Rect Monitor;
        public Win32Rect Work;
        public uint Flags;
    }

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
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string ExeFile;
    }

    [DllImport("user32.dll", ExactSpelling = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool EnumWindows(EnumWindowsProc callback, nint parameter);

    [DllImport("user32.dll", ExactSpelling = true)]
    internal static extern uint GetWindowThreadProcessId(nint window, out uint processId);

    [DllImport("user32.dll", ExactSpelling = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool IsWindowVisible(nint window);

    [DllImport("user32.dll", ExactSpelling = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool IsWindow(nint window);

    [DllImport("user32.dll", ExactSpelling = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool GetWindowRect(nint window, out Win32Rect rect);

    [DllImport("user32.dll", ExactSpelling = true)]
    internal static extern nint GetWindow(nint window, uint command);

    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW", ExactSpelling = true)]
    internal static extern nint GetWindowLongPtr(nint window, int index);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern int GetClassNameW(nint window, StringBuilder className, int maxCount);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    internal static extern nint FindWindowExW(nint parent, nint childAfter, string? className, string? windowName);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    internal static extern nint FindWindowW(string? className, string? windowName);

    [DllImport("user32.dll", ExactSpelling = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool SetWindowPos(nint window, nint insertAfter, int x, int y, int width, int height, uint flags);

    [DllImport("user32.dll", ExactSpelling = true)]
    internal static extern nint MonitorFromRect(ref Win32Rect rect, uint flags);

    [DllImport("user32.dll", ExactSpelling = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool GetMonitorInfoW(nint monitor, ref MonitorInfo info);

    [DllImport("user32.dll", ExactSpelling = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool ScreenToClient(nint window, ref Win32Point point);

    [DllImport("user32.dll", ExactSpelling = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool PostMessageW(nint window, uint message, nint wParam, nint lParam);

    [DllImport("user32.dll", ExactSpelling = true)]
    internal static extern nint SendMessageTimeoutW(
        nint window, uint message, nint wParam, nint lParam, uint flags, uint timeout, out nint result);

    [DllImport("user32.dll", ExactSpelling = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool AllowSetForegroundWindow(uint processId);

    [DllImport("user32.dll", ExactSpelling = true)]
    internal static extern nint GetDC(nint window);

    [DllImport("user32.dll", ExactSpelling = true)]
    internal static extern int ReleaseDC(nint window, nint dc);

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
    internal static extern bool DeleteObject(nint gdiObject);

    [DllImport("gdi32.dll", ExactSpelling = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool DeleteDC(nint dc);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    internal static extern uint ExtractIconExW(string file, int index, nint[]? large, nint[]? small, uint count);

    [DllImport("user32.dll", ExactSpelling = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool DestroyIcon(nint icon);

    [DllImport("shell32.dll", ExactSpelling = true)]
    private static extern int SHGetKnownFolderPath(ref Guid folderId, uint flags, nint token, out nint path);

    [DllImport("kernel32.dll", ExactSpelling = true, SetLastError = true)]
    internal static extern nint OpenProcess(uint access, [MarshalAs(UnmanagedType.Bool)] bool inherit, uint processId);

    [DllImport("kernel32.dll", ExactSpelling = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool CloseHandle(nint handle);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool QueryFullProcessImageNameW(nint process, uint flags, StringBuilder path, ref int size);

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

    internal static string ClassName(nint window)
    {
        var name = new StringBuilder(256);
        return GetClassNameW(window, name, name.Capacity) > 0 ? name.ToString() : string.Empty;
    }

    internal static uint ProcessIdOf(nint window) =>
        window != 0 && GetWindowThreadProcessId(window, out uint processId) != 0 ? processId : 0;

    /// <summary>
    /// The full image path of a running process, or null when it is gone or cannot be queried.
    /// </summary>
    internal static string? ProcessImagePath(uint processId)
    {
        if (processId == 0) return null;
        // PROCESS_QUERY_LIMITED_INFORMATION is enough for the image name, also for elevated
        // processes of the same user.
        nint process = OpenProcess(0x1000, false, processId);
        if (process == 0) return null;
        try
        {
            var path = new StringBuilder(1024);
            int size = path.Capacity;
            return QueryFullProcessImageNameW(process, 0, path, ref size) ? path.ToString(0, size) : null;
        }
        finally
        {
            CloseHandle(process);
        }
    }

    /// <summary>
    /// Every running process with its parent and executable file name, from one toolhelp snapshot.
    /// </summary>
    internal static List<(uint ProcessId, uint ParentProcessId, string ExeFile)> ListProcesses()
    {
        var result = new List<(uint, uint, string)>();
        // TH32CS_SNAPPROCESS; INVALID_HANDLE_VALUE is -1.
        nint snapshot = CreateToolhelp32Snapshot(0x2, 0);
        if (snapshot == -1 || snapshot == 0) return result;
        try
        {
            var entry = new ProcessEntry { Size = Marshal.SizeOf<ProcessEntry>() };
            for (bool more = Process32FirstW(snapshot, ref entry); more; more = Process32NextW(snapshot, ref entry))
                result.Add((entry.ProcessId, entry.ParentProcessId, entry.ExeFile ?? ""));
        }
        finally
        {
            CloseHandle(snapshot);
        }
        return result;
    }

    /// <summary>
    /// Resolves a path stored with a leading known-folder GUID ("{GUID}\Vendor\App.exe"), as
    /// Explorer records tray owners; other paths are returned unchanged.
    /// </summary>
    internal static string ExpandKnownFolderPath(string path)
    {
        if (path.Length < 39 || path[0] != '{' || path[37] != '}' || !Guid.TryParse(path[..38], out var folder))
            return Environment.ExpandEnvironmentVariables(path);
        if (SHGetKnownFolderPath(ref folder, 0, 0, out nint buffer) != 0)
        {
            if (buffer != 0) Marshal.FreeCoTaskMem(buffer);
            return path;
        }
        try
        {
            var root = Marshal.PtrToStringUni(buffer) ?? "";
            return root.Length == 0 ? path : root + path[38..];
        }
        finally
        {
            Marshal.FreeCoTaskMem(buffer);
        }
    }

    /// <summary>
    /// The first top-level window of the process that has no owner, in z-order; zero when none.
    /// </summary>
    internal static nint FindTopLevelWindow(uint processId)
    {
        nint found = 0;
        if (processId == 0) return 0;
        EnumWindows((window, _) =>
        {
            if (ProcessIdOf(window) != processId || GetWindow(window, GwOwner) != 0) return true;
            found = window;
            return false;
        }, 0);
        return found;
    }

    internal static Rect? WindowBounds(nint window) =>
        GetWindowRect(window, out var rect) && rect.Right > rect.Left && rect.Bottom > rect.Top
            ? new Rect(rect.Left, rect.Top, rect.Right - rect.Left, rect.Bottom - rect.Top)
            : null;

    /// <summary>
    /// The work area of the monitor nearest to the rectangle, in device pixels.
    /// </summary>
    internal static Win32Rect WorkAreaFor(Rect bounds)
    {
        var rect = new Win32Rect
        {
            Left = (int)Math.Floor(bounds.Left),
            Top = (int)Math.Floor(bounds.Top),
            Right = (int)Math.Ceiling(bounds.Right),
            Bottom = (int)Math.Ceiling(bounds.Bottom)
        };
        // MONITOR_DEFAULTTONEAREST
        nint monitor = MonitorFromRect(ref rect, 2);
        var info = new MonitorInfo { Size = Marshal.SizeOf<MonitorInfo>() };
        return monitor != 0 && GetMonitorInfoW(monitor, ref info) ? info.Work : rect;
    }
}
