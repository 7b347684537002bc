using System.Runtime.InteropServices;

namespace NorroTia.App.Interop;

/// <summary>
/// Win32 declarations for the taskbar: app-bar state, enabling the bar and finding shell windows.
/// TrayOverflowController imports this class with <c>using static</c> next to
/// <see cref="DockNativeMethods"/>, so the two must not share member names.
/// </summary>
internal static class TaskbarNativeMethods
{
    // SHAppBarMessage messages.
    internal const uint AppBarMessageGetState = 0x00000004; // ABM_GETSTATE
    internal const uint AppBarMessageSetState = 0x0000000A; // ABM_SETSTATE

    // Win+B, which moves keyboard focus to the notification area.
    internal const ushort LeftWindowsKey = ShellSurfaceNativeMethods.LeftWindowsKey;
    internal const ushort VirtualKeyB = ShellSurfaceNativeMethods.VirtualKeyB;

    /// <summary>APPBARDATA.</summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct AppBarData
    {
        public uint Size;
        public nint Window;
        public uint CallbackMessage;
        public uint Edge;
        public DockNativeMethods.NativeRect Bounds;
        public nint Parameter;
    }

    [DllImport("shell32.dll", ExactSpelling = true)]
    internal static extern nuint SHAppBarMessage(uint message, ref AppBarData data);

    [DllImport("user32.dll", ExactSpelling = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool EnableWindow(nint window, [MarshalAs(UnmanagedType.Bool)] bool enable);

    internal static nint FindWindowW(string? className, string? windowName) => NativeMethods.FindWindowW(className, windowName);

    [DllImport("user32.dll", ExactSpelling = true)]
    internal static extern int GetSystemMetrics(int index);
}
