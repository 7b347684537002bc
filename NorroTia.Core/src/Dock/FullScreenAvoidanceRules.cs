namespace NorroTia.Core.Dock;

/// <summary>
/// Whether a window in front of a full-screen window hides enough of it that the monitor no
/// longer counts as showing full-screen content.
/// </summary>
public static class FullScreenAvoidanceRules
{
    /// <summary>A background window must cover at least a quarter of the monitor.</summary>
    private const double BackgroundShare = 0.25;

    /// <summary>The foreground window is being used, so a twentieth of the monitor is enough.</summary>
    private const double ForegroundShare = 0.05;

    /// <summary>
    /// True when the part of <paramref name="window"/> on <paramref name="monitor"/> reaches the
    /// share for its state. Small popups, toasts and overlays stay below it.
    /// </summary>
    public static bool IsSignificantMonitorObstruction(PixelRect window, PixelRect monitor, bool isForeground)
    {
        if (!window.HasArea || !monitor.HasArea || !window.Intersects(monitor))
        {
            return false;
        }

        long width = Math.Min(window.Right, monitor.Right) - Math.Max(window.Left, monitor.Left);
        long height = Math.Min(window.Bottom, monitor.Bottom) - Math.Max(window.Top, monitor.Top);
        var share = (double)(width * height) / ((long)monitor.Width * monitor.Height);
        return share >= (isForeground ? ForegroundShare : BackgroundShare);
    }
}
