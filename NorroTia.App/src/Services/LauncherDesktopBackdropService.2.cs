/*
 * Loads the current desktop wallpaper for the launcher's backdrop, and minimizes and restores
 * other programs' windows. The wallpaper path comes from SystemParametersInfo. Loading runs on a
 * thread-pool task and decodes the image scaled down to just cover the monitor, so a large
 * wallpaper is not decoded at full size. The pinned wallpaper field is cleared under
 * WallpaperLock, either at once or by a reusable one-shot timer, and scheduling again pushes the
 * release later. MinimizeOtherWindows returns the handles it minimized, and RestoreWindows takes
 * that list back together with the window to refocus.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Media.Imaging;
using NorroTia.App.Interop;
using NorroTia.Core.Dock;

namespace NorroTia.App.Services;

/// <summary>
/// Desktop wallpaper backdrop for the launcher, plus minimizing and restoring other windows.
/// </summary>
internal static partial class LauncherDesktopBackdropService
{
    private const uint SpiGetDeskWallpaper = 0x0073;

    private static string? _cachedPath;
    private static DateTime _cachedWriteTimeUtc;
    private static int _cachedMonitorWidth;
    private static int _cachedMonitorHeight;
    private static WeakReference<BitmapSource?>? _cachedWallpaper;

    private static readonly object WallpaperLock = new();
    private static BitmapSource? _pinnedWallpaper;
    private static System.Threading.Timer? _releaseTimer;
    private static long _releaseGeneration;
    private static readonly TimeSpan DefaultWallpaperReleaseDelay = TimeSpan.FromSeconds(5);

    internal static bool HasPinnedWallpaper
    {
        get
        {
            lock (WallpaperLock)
            {
                return _pinnedWallpaper is not null;
            }
        }
    }

    internal static void ScheduleReleaseWallpaperCache(TimeSpan? delay = null)
    {
        // A null delay means the five-second default; zero or negative clears the pinned image at
        // once and parks any pending timer.
        var wait = delay ?? DefaultWallpaperReleaseDelay;
        lock (WallpaperLock)
        {
            _releaseGeneration++;
            if (wait <= TimeSpan.Zero)
            {
                CancelReleaseTimerLocked();
                _pinnedWallpaper = null;
                return;
            }

            // Re-arming moves the due time, so scheduling while a release is pending postpones it;
            // e.g. two calls two seconds apart with the default delay release about seven seconds
            // after the first.
            ArmReleaseTimerLocked(wait);
        }
    }

    internal static void ReleaseWallpaperCache()
    {
        // Also the timer callback, which runs on a pool thread, so the field is cleared under the
        // same lock as the schedulers.
        lock (WallpaperLock)
        {
            _releaseGeneration++;
            CancelReleaseTimerLocked();
            _pinnedWallpaper = null;
        }
    }

    private static void ArmReleaseTimerLocked(TimeSpan delay)
    {
        // Created lazily with infinite due time and period so it stays idle until Change; the one
        // instance is reused for every schedule.
        _releaseTimer ??= new System.Threading.Timer(
            _ => ReleaseWallpaperCache(),
            null,
            System.Threading.Timeout.Infinite,
            System.Threading.Timeout.Infinite);
        // An infinite period makes each arming fire only once.
        _releaseTimer.Change(delay, System.Threading.Timeout.InfiniteTimeSpan);
    }

    private static void CancelReleaseTimerLocked()
    {
        // The timer is parked rather than disposed, so ArmReleaseTimerLocked can reuse it.
        _releaseTimer?.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
    }

    /// <summary>Decode width that scales the image down to just cover the monitor; 0 means full size.</summary>
    internal static int ComputeTargetDecodeWidth(int imageWidth, int imageHeight, int monitorWidth, int monitorHeight)
    {
        if (imageWidth <= 0 || imageHeight <= 0 || monitorWidth <= 0 || monitorHeight <= 0)
        {
            return 0;
        }

        // The larger ratio makes both edges cover the monitor. Example: a 4000x2000 image on
        // 1920x1080 gives ratios 0.48 and 0.54, scale 0.54, width ceil(2160) = 2160 and height
        // 1080; with 0.48 the height would be only 960.
        var scale = Math.Max(
            monitorWidth / (double)imageWidth,
            monitorHeight / (double)imageHeight);
        // A scale of 1 or more means the image is already no bigger than the monitor needs, so it
        // is never enlarged.
        if (scale >= 1.0)
        {
            return 0;
        }

        var width = (int)Math.Ceiling(imageWidth * scale);
        // Ceiling keeps full cover after rounding; a result that saves nothing falls back to full
        // size.
        if (width <= 0 || width >= imageWidth)
        {
            return 0;
        }

        return width;
    }

    internal static Task<BitmapSource?> TryLoadWallpaperCropAsync(
        PixelRect monitorBounds,
        PixelRect panelBounds,
        CancellationToken token) =>
        Task.Run(() => TryLoadWallpaperCrop(monitorBounds, panelBounds, token), token);

    internal static BitmapSource? TryLoadWallpaperCropFromFileForTesting(
        string path,
        PixelRect monitorBounds,
        PixelRect panelBounds,
        CancellationToken token) =>
        TryLoadWallpaperCropFromPath(path, monitorBounds, panelBounds, token);

    private static BitmapSource? TryLoadWallpaperCrop(
        PixelRect monitorBounds,
        PixelRect panelBounds,
        CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        var path = ReadDesktopWallpaperPath();
        return string.IsNullOrWhiteSpace(path)
            ? null
            : TryLoadWallpaperCropFromPath(path, monitorBounds, panelBounds, token);
    }

    /// <summary>
    /// 解码整张壁纸，按显示器尺寸缩小解码宽度。
    /// </summary>
    private static BitmapSource? DecodeWallpaperForMonitor(string path, PixelRect monitorBounds)
    {
        // Sharing read, write and delete lets other programs change or replace the wallpaper file
        // while it is open here.
        using var stream = new FileStream(
            path,
            FileMode.Open,
            FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete);
        // This decoder only supplies the first frame's pixel size; a file with no frames returns
        // null.
        var decoder = BitmapDecoder.Create(
            stream,
            BitmapCreateOptions.DelayCreation,
            BitmapCacheOption.None);
        if (decoder.Frames.Count == 0)
        {
            return null;
        }

        var decodeWidth = ComputeTargetDecodeWidth(
            decoder.Frames[0].PixelWidth,
            decoder.Frames[0].PixelHeight,
            monitorBounds.Width,
            monitorBounds.Height);

        // Rewound because the size probe has read from the stream, so the full decode starts from
        // the beginning.
        stream.Position = 0;
        var image = new BitmapImage();
        image.BeginInit();
        // OnLoad decodes everything during EndInit, so the image no longer needs the stream, which
        // the using disposes on return.
        image.CacheOption = BitmapCacheOption.OnLoad;
        if (decodeWidth > 0)
        {
            // Only the width is set, so WPF scales the height in proportion.
            image.DecodePixelWidth = decodeWidth;
        }

        image.StreamSource = stream;
        image.EndInit();
        // Frozen so the image, built on a pool thread, can be used from the UI thread.
        image.Freeze();
        return image;
    }

    private static string? ReadDesktopWallpaperPath()
    {
        // A 1024-character buffer; its capacity is passed as the buffer size.
        var builder = new StringBuilder(1024);
        if (!NativeMethods.SystemParametersInfoW(SpiGetDeskWallpaper, (uint)builder.Capacity, builder, 0))
        {
            return null;
        }

        // Trailing nulls and whitespace are removed, and an empty result becomes null, which the
        // caller treats as no wallpaper.
        var path = builder.ToString().TrimEnd('\0').Trim();
        return path.Length > 0 ? path : null;
    }

    internal static IReadOnlyList<nint> MinimizeOtherWindows()
    {
        var ownPid = (uint)Environment.ProcessId;
        var minimized = new List<nint>();
        var classBuffer = new StringBuilder(128);

        // Each callback returns true, so enumeration continues over all top-level windows; a
        // skipped window just returns early.
        DockNativeMethods.EnumWindows((hwnd, _) =>
        {
            if (hwnd == nint.Zero
                || !DockNativeMethods.IsWindowVisible(hwnd)
                || DockNativeMethods.IsIconic(hwnd))
            {
                return true;
            }

            // 跳过被 cloak 的窗口：它们对用户不可见，但仍带 WS_VISIBLE。
            if (NativeMethods.IsWindowCloaked(hwnd))
            {
                return true;
            }

            DockNativeMethods.GetWindowThreadProcessId(hwnd, out var pid);
            // Windows of this process, including the launcher, and windows with no process id are
            // left alone.
            if (pid == 0 || pid == ownPid)
            {
                return true;
            }

            var exStyle = NativeMethods.GetWindowLongPtr(hwnd, NativeMethods.GWL_EXSTYLE);
            // Tool windows and no-activate windows are skipped, as are owned windows such as
            // dialogs.
            if (((ulong)exStyle & (NativeMethods.WS_EX_TOOLWINDOW | NativeMethods.WS_EX_NOACTIVATE))
                != 0)
            {
                return true;
            }

            if (NativeMethods.GetWindow(hwnd, NativeMethods.GW_OWNER) != nint.Zero)
            {
                return true;
            }

            classBuffer.Clear();
            _ = DockNativeMethods.GetClassNameW(hwnd, classBuffer, classBuffer.Capacity);
            var className = classBuffer.ToString();
            // Desktop and taskbar shell windows are never minimized.
            if (className is "Progman" or "WorkerW"
                or "Shell_TrayWnd" or "Shell_SecondaryTrayWnd")
            {
                return true;
            }

            // ShowWindowAsync does not wait on the target window, so a hung window cannot stall
            // enumeration; only handles for which the call succeeds are recorded for restore.
            if (NativeMethods.ShowWindowAsync(hwnd, NativeMethods.SW_MINIMIZE))
            {
                minimized.Add(hwnd);
            }

            return true;
        }, nint.Zero);

        return minimized;
    }

    internal static void RestoreWindows(IReadOnlyList<nint> windows, nint previousForeground)
    {
        // Walks the list backwards, restoring in reverse of the order the windows were minimized.
        for (var i = windows.Count - 1; i >= 0; i--)
        {
            var hwnd = windows[i];
            // Windows closed since then, or already restored by the user, are skipped.
            if (hwnd != nint.Zero
                && DockNativeMethods.IsWindow(hwnd)
                && DockNativeMethods.IsIconic(hwnd))
            {
                NativeMethods.ShowWindowAsync(hwnd, NativeMethods.SW_RESTORE);
            }
        }

        // Focus returns to the previous foreground window last, after every restore has been
        // requested.
        if (previousForeground != nint.Zero
            && DockNativeMethods.IsWindow(previousForeground))
        {
            DockNativeMethods.SetForegroundWindow(previousForeground);
        }
    }
}
