using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows;

namespace NorroTia.App.Interop;

/// <summary>
/// Follows the Windows high-contrast setting. The state is read live from the system, so it is
/// current even before WPF refreshes <see cref="SystemParameters.HighContrast"/>; the change event
/// is raised on the UI thread when WPF reports the setting change and the state really flipped.
/// </summary>
internal static class AccessibilityThemeManager
{
    private const uint SpiGetHighContrast = 0x0042;
    private const uint HcfHighContrastOn = 0x00000001;

    private static bool _lastKnown;

    static AccessibilityThemeManager()
    {
        _lastKnown = ReadSystemHighContrast();
        SystemParameters.StaticPropertyChanged += OnSystemParameterChanged;
    }

    internal static event EventHandler? HighContrastChanged;

    internal static bool IsHighContrastEnabled => ReadSystemHighContrast();

    private static void OnSystemParameterChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(SystemParameters.HighContrast)) return;
        bool current = ReadSystemHighContrast();
        if (current == _lastKnown) return;
        _lastKnown = current;
        HighContrastChanged?.Invoke(null, EventArgs.Empty);
    }

    private static bool ReadSystemHighContrast()
    {
        var info = new HighContrastInfo { Size = (uint)Marshal.SizeOf<HighContrastInfo>() };
        // A failed query falls back to WPF's cached value.
        return SystemParametersInfoW(SpiGetHighContrast, info.Size, ref info, 0)
            ? (info.Flags & HcfHighContrastOn) != 0
            : SystemParameters.HighContrast;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct HighContrastInfo
    {
        public uint Size;
        public uint Flags;
        public nint DefaultScheme;
    }

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool SystemParametersInfoW(uint action, uint param, ref HighContrastInfo info, uint winIni);
}
