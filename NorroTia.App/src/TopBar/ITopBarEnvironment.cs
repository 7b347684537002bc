using NorroTia.Core.Models;
using NorroTia.Core.TopBar;

namespace NorroTia.App.TopBar;

/// <summary>
/// The system facts the top bar shows, read from Windows, and the few changes it makes there
/// (volume, input method). Reads run on the UI thread and are short; the peripheral batteries are
/// read in the background and reported through <see cref="ReadPeripheralBattery"/>.
/// </summary>
internal interface ITopBarEnvironment
{
    /// <summary>Power status with the power mode and the panel brightness; null when Windows reports no system battery.</summary>
    TopBarBatterySnapshot? ReadBattery();

    /// <summary>The adapter the bar labels, with the Wi-Fi list when a wireless interface exists.</summary>
    TopBarNetworkSnapshot ReadNetwork();

    /// <summary>The default render endpoint's volume and its audio sessions, with the active output devices.</summary>
    TopBarAudioSnapshot ReadAudio();

    void SetMasterVolume(int percent);

    void SetMasterMuted(bool muted);

    /// <summary>The foreground window's keyboard layout, with the IME conversion mode when it has one.</summary>
    (nint KeyboardLayout, int? ConversionMode) ReadInputMethod();

    IReadOnlyList<TopBarInputMethodOption> ReadInputMethodOptions();

    /// <summary>Asks the foreground window to switch to the option's keyboard layout.</summary>
    void SelectInputMethod(TopBarInputMethodOption option);

    /// <summary>The last peripheral battery snapshot; starts a background read when one is due.</summary>
    PeripheralBatterySnapshot ReadPeripheralBattery();

    /// <summary>Raised on the UI thread when a background peripheral read has finished.</summary>
    event Action? PeripheralBatteryChanged;

    /// <summary>Cancels a running peripheral read; the next <see cref="ReadPeripheralBattery"/> starts again.</summary>
    void StopPeripheralBattery();
}

/// <summary>One poll of the facts every bar shows alike, shared so only the owner bar polls.</summary>
internal sealed record TopBarSystemFacts(
    TopBarBatterySnapshot? Battery,
    TopBarNetworkSnapshot Network,
    TopBarAudioSnapshot Audio);
