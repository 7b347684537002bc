using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using NorroTia.Core.Dock;
using static NorroTia.Core.Dock.ShellSurfaceWindows;

namespace NorroTia.App.Interop;

/// <summary>
/// Small Win32 helpers around the Windows shell surfaces: window and process identity, elevation,
/// held input, and the keyboard shortcuts that open Start, Quick Settings and the other surfaces.
/// </summary>
internal static class ShellSurfaceNativeMethods
{
    internal const ushort LeftWindowsKey = 0x5B;
    internal const ushort VirtualKeyB = 0x42;
    private const ushort RightWindowsKey = 0x5C;
    private const ushort VirtualKeyA = 0x41;
    private const ushort VirtualKeyD = 0x44;
    private const ushort VirtualKeyX = 0x58;
    private const ushort VirtualKeyTab = 0x09;
    private const ushort VirtualKeyEscape = 0x1B;
    private const int VirtualKeyShift = 0x10;
    private const int VirtualKeyControl = 0x11;
    private const int VirtualKeyMenu = 0x12;
    private const int VirtualKeyLeftButton = 0x01;
    private const int VirtualKeyRightButton = 0x02;
    private const int VirtualKeyMiddleButton = 0x04;
    private const int VirtualKeyXButton1 = 0x05;
    private const int VirtualKeyXButton2 = 0x06;

    private const uint InputKeyboard = 1;
    private const uint KeyEventExtendedKey = 0x0001;
    private const uint KeyEventKeyUp = 0x0002;
    private const uint WmSysCommand = 0x0112;
    private const nint ScTaskList = 0xF130;


    private static readonly Lazy<bool> CurrentProcessElevated = new(() => IsProcessElevated((uint)Environment.ProcessId));

    /// <summary>
    /// Presses the keys in order and releases them in reverse, as one SendInput batch. Returns
    /// false when Windows rejected the input, for example because of UIPI.
    /// </summary>
    internal static bool SendChord(params ushort[] keys)
    {
        if (keys.Length == 0) return false;
        var inputs = new Input[keys.Length * 2];
        for (var index = 0; index < keys.Length; index++)
        {
            inputs[index] = KeyInput(keys[index], keyUp: false);
            inputs[inputs.Length - 1 - index] = KeyInput(keys[index], keyUp: true);
        }
        return SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<Input>()) == inputs.Length;
    }

    internal static bool ShowDesktop() => SendChord(LeftWindowsKey, VirtualKeyD);

    internal static bool OpenStartMenu() => SendChord(LeftWindowsKey);

    internal static bool OpenQuickSettings() => SendChord(LeftWindowsKey, VirtualKeyA);

    internal static bool OpenQuickLinkMenu() => SendChord(LeftWindowsKey, VirtualKeyX);

    internal static bool OpenTaskView() => SendChord(LeftWindowsKey, VirtualKeyTab);

    /// <summary>Closes Quick Settings with Escape while it is the foreground window.</summary>
    internal static bool CloseQuickSettings() => IsQuickSettingsForeground() && SendChord(VirtualKeyEscape);

    /// <summary>
    /// Posts the taskbar's own Start command (SC_TASKLIST, what Ctrl+Esc does) to Shell_TrayWnd.
    /// </summary>
    internal static bool PostStartMenuCommand()
    {
        var taskbar = NativeMethods.FindWindowW(TaskbarClass, null);
        if (taskbar == 0) return false;
        // Lets Explorer bring Start to the foreground.
        if (NativeMethods.GetWindowThreadProcessId(taskbar, out var explorerProcessId) != 0 && explorerProcessId != 0)
            _ = DockNativeMethods.AllowSetForegroundWindow(explorerProcessId);
        return DockNativeMethods.PostMessageW(taskbar, WmSysCommand, ScTaskList, 0);
    }

    /// <summary>
    /// Sends Escape only when the given popup (or a child of it) is the foreground window, so the
    /// key never reaches an unrelated window.
    /// </summary>
    internal static bool DismissForegroundPopupWithEscape(nint popup)
    {
        if (popup == 0) return false;
        var foreground = DockNativeMethods.GetForegroundWindow();
        if (foreground == 0 || (foreground != popup && DockNativeMethods.GetAncestor(foreground, DockNativeMethods.GaRoot) != popup)) return false;
        return SendChord(VirtualKeyEscape);
    }

    /// <summary>Tick count of the last user input, or null when it cannot be read.</summary>
    internal static uint? GetLastInputTick()
    {
        var info = new LastInputInfo { Size = (uint)Marshal.SizeOf<LastInputInfo>() };
        return GetLastInputInfo(ref info) ? info.Time : null;
    }

    internal static bool HasHeldModifier() =>
        IsDown(VirtualKeyShift) || IsDown(VirtualKeyControl) || IsDown(VirtualKeyMenu) ||
        IsDown(LeftWindowsKey) || IsDown(RightWindowsKey);

    internal static bool IsAnyMouseButtonPressed() =>
        IsDown(VirtualKeyLeftButton) || IsDown(VirtualKeyRightButton) || IsDown(VirtualKeyMiddleButton) ||
        IsDown(VirtualKeyXButton1) || IsDown(VirtualKeyXButton2);

    /// <summary>The window's class name, or an empty string when it cannot be read.</summary>
    internal static string ClassNameOf(nint window)
    {
        if (window == 0) return string.Empty;
        var name = new StringBuilder(256);
        return DockNativeMethods.GetClassNameW(window, name, name.Capacity) > 0 ? name.ToString() : string.Empty;
    }

    /// <summary>
    /// The owning process's name without extension (as Process.ProcessName gives it), or null
    /// when the process cannot be identified.
    /// </summary>
    internal static string? ProcessNameOf(nint window)
    {
        if (window == 0 || NativeMethods.GetWindowThreadProcessId(window, out var processId) == 0 || processId == 0) return null;
        if (DockNativeMethods.ReadProcessPath(processId) is { } path)
            return Path.GetFileNameWithoutExtension(path);

        try
        {
            using var fallback = System.Diagnostics.Process.GetProcessById((int)processId);
            return fallback.ProcessName;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or Win32Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// True when the foreground window belongs to an elevated process while this one is not, so
    /// input sent now would be blocked.
    /// </summary>
    internal static bool IsForegroundElevated() => IsWindowElevated(DockNativeMethods.GetForegroundWindow());

    /// <summary>True when Explorer's taskbar runs elevated while this process does not.</summary>
    internal static bool IsTaskbarElevated() => IsWindowElevated(NativeMethods.FindWindowW(TaskbarClass, null));

    internal static bool IsStartMenuForeground()
    {
        var foreground = DockNativeMethods.GetForegroundWindow();
        return foreground != 0
            && ClassNameOf(foreground) == CoreWindowClass
            && string.Equals(ProcessNameOf(foreground), "StartMenuExperienceHost", StringComparison.OrdinalIgnoreCase);
    }

    internal static bool IsQuickSettingsForeground()
    {
        var foreground = DockNativeMethods.GetForegroundWindow();
        return foreground != 0 && IsQuickSettingsWindow(foreground, ClassNameOf(foreground));
    }

    /// <summary>True when a Quick Settings window is shown, even without the foreground.</summary>
    internal static bool IsQuickSettingsVisible()
    {
        nint window = 0;
        // The guard bounds the walk in case the window list changes underneath it.
        for (var guard = 0; guard < 16; guard++)
        {
            window = NativeMethods.FindWindowExW(0, window, QuickSettingsClass, null);
            if (window == 0) return false;
            if (IsQuickSettingsWindow(window, QuickSettingsClass) && IsShownNonEmpty(window)) return true;
        }
        return false;
    }

    /// <summary>
    /// True when a shell menu or flyout is the foreground window: a Win32 menu, Start, Search,
    /// Quick Settings, the notification center, the quick-link menu or an Explorer taskbar popup.
    /// </summary>
    internal static bool IsSystemMenuForeground()
    {
        var foreground = DockNativeMethods.GetForegroundWindow();
        if (foreground == 0) return false;
        var className = ClassNameOf(foreground);
        switch (className)
        {
            case Win32MenuClass:
            case QuickLinkMenuClass:
            case OverflowXamlClass:
            case NotifyIconOverflowClass:
                return true;
            case QuickSettingsClass:
            case CoreWindowClass:
                return ClassifySystemMenu(className, ProcessNameOf(foreground)) == SystemSurfaceKind.GlobalSystemMenu;
            default:
                return IsExplorerTaskbarPopup(foreground, className);
        }
    }

    /// <summary>
    /// True for a menu or XAML popup of the taskbar's Explorer that is owned by a taskbar or runs
    /// on the taskbar's thread, and for the quick-link (Win+X) menu.
    /// </summary>
    internal static bool IsExplorerTaskbarPopup(nint window, string className)
    {
        if (window == 0 || className is not (Win32MenuClass or XamlPopupClass or QuickLinkMenuClass)) return false;
        var taskbar = NativeMethods.FindWindowW(TaskbarClass, null);
        if (taskbar == 0) return false;
        var taskbarThread = NativeMethods.GetWindowThreadProcessId(taskbar, out var explorerProcessId);
        var popupThread = NativeMethods.GetWindowThreadProcessId(window, out var processId);
        if (explorerProcessId == 0 || processId != explorerProcessId) return false;
        if (className == QuickLinkMenuClass) return true;

        // Up to four owners are followed, each lifted to its root window first.
        var owner = NativeMethods.GetWindow(window, NativeMethods.GwOwner);
        for (var depth = 0; depth < 4 && owner != 0; depth++, owner = NativeMethods.GetWindow(owner, NativeMethods.GwOwner))
        {
            var root = DockNativeMethods.GetAncestor(owner, DockNativeMethods.GaRoot);
            if (root != 0) owner = root;
            if (ClassNameOf(owner) is TaskbarClass or SecondaryTaskbarClass or QuickLinkMenuClass) return true;
        }

        return popupThread != 0 && popupThread == taskbarThread;
    }

    private static bool IsQuickSettingsWindow(nint window, string className) =>
        className == QuickSettingsClass
        && ClassifySystemMenu(className, ProcessNameOf(window)) == SystemSurfaceKind.GlobalSystemMenu;

    private static bool IsShownNonEmpty(nint window)
    {
        if (!NativeMethods.IsWindowVisible(window)) return false;
        // A cloaked window is hidden by DWM even though it is marked visible.
        if (NativeMethods.IsWindowCloaked(window)) return false;
        return DockNativeMethods.GetWindowRect(window, out var rect) && rect.Right > rect.Left && rect.Bottom > rect.Top;
    }

    private static bool IsWindowElevated(nint window)
    {
        if (window == 0 || CurrentProcessElevated.Value) return false;
        return NativeMethods.GetWindowThreadProcessId(window, out var processId) != 0 && IsProcessElevated(processId);
    }

    private static bool IsProcessElevated(uint processId) => DockNativeMethods.IsProcessElevated(processId) == true;

    private static bool IsDown(int virtualKey) => TopBarNativeMethods.IsKeyCurrentlyDown(virtualKey);

    private static Input KeyInput(ushort virtualKey, bool keyUp)
    {
        var flags = keyUp ? KeyEventKeyUp : 0;
        // The Windows keys are extended keys.
        if (virtualKey is LeftWindowsKey or RightWindowsKey) flags |= KeyEventExtendedKey;
        return new Input
        {
            Type = InputKeyboard,
            Data = new InputUnion { Keyboard = new KeyboardInput { VirtualKey = virtualKey, Flags = flags } },
        };
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Input
    {
        public uint Type;
        public InputUnion Data;
    }

    // The mouse member is the largest and sets the size SendInput expects for INPUT.
    [StructLayout(LayoutKind.Explicit)]
    private struct InputUnion
    {
        [FieldOffset(0)] public MouseInput Mouse;
        [FieldOffset(0)] public KeyboardInput Keyboard;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MouseInput
    {
        public int Dx;
        public int Dy;
        public uint MouseData;
        public uint Flags;
        public uint Time;
        public nint ExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct KeyboardInput
    {
        public ushort VirtualKey;
        public ushort ScanCode;
        public uint Flags;
        public uint Time;
        public nint ExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct LastInputInfo
    {
        public uint Size;
        public uint Time;
    }

    [DllImport("user32.dll", ExactSpelling = true, SetLastError = true)]
    private static extern uint SendInput(uint count, [In] Input[] inputs, int size);

    [DllImport("user32.dll", ExactSpelling = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetLastInputInfo(ref LastInputInfo info);
}
