using System.Runtime.InteropServices;

namespace NorroTia.App.TopBar;

/// <summary>
/// Win32 declarations for the Everything IPC: queries go to its taskbar-notification window as
/// WM_COPYDATA, and replies come back the same way.
/// </summary>
internal static class EverythingNativeMethods
{
    /// <summary>COPYDATASTRUCT.</summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct CopyData
    {
        public nint Id;
        public int Length;
        public nint Data;
    }

    [DllImport("user32.dll", EntryPoint = "SendMessageTimeoutW", ExactSpelling = true, SetLastError = true)]
    internal static extern nint SendMessageTimeout(
        nint window,
        uint message,
        nint wParam,
        ref CopyData lParam,
        uint flags,
        uint timeoutMilliseconds,
        out nint result);
}
