/*
 * Names widget backdrop modes and pairs a chosen mode with detail text.
 */
namespace NorroTia.App.Windows;

public enum WidgetBackdropMode
{
    AccentBlurBehind,
    AcrylicBlurBehind,
    MicaCompatible,
}

public sealed record WidgetBackdropResult(WidgetBackdropMode Mode, string Detail);
