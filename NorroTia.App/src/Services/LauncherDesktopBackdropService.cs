/*
 * Finds the desktop wallpaper path through SystemParametersInfo and decodes the image, scaled down
 * to the monitor size, on a thread-pool task. It also keeps an optional pinned bitmap that callers
 * can drop at once or after a delay. All state for that bitmap is changed under WallpaperLock. A
 * second group of methods minimizes other processes' top-level windows and later restores them in
 * reverse order, then returns focus to the window that had it.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using NorroTia.App.Interop;
using NorroTia.Core.Dock;

namespace NorroTia.App.Services;

internal static partial class LauncherDesktopBackdropService
{
    private const uint SpiGetDeskWallpaper = 0x0073;
    private const int GwlExStyle = -20;
    private const long WsExToolWindow = 0x00000080;
    private const long WsExNoActivate = 0x08000000;
    private const uint GwOwner = 4;
    private const int SwMinimize = 6;
    private const int SwRestore = 9;

    private static readonly TimeSpan DefaultWallpaperReleaseDelay = TimeSpan.FromSeconds(5);
    private static readonly object WallpaperLock = new();

    private static string? _cachedPath;
    private static DateTime _cachedWriteTimeUtc;
    private static int _cachedMonitorWidth;
    private static int _cachedMonitorHeight;
    private static WeakReference<BitmapSource>? _cachedWallpaper;
    private static BitmapSource? _pinnedWallpaper;
    private static Timer? _releaseTimer;
    /// <summary>
    /// Incremented on every release request, whether the release is scheduled or immediate.
    /// </summary>
    private static long _releaseGeneration;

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

    /// <summary>
    /// A delay of zero or less drops the pinned bitmap at once. Otherwise the single shared timer
    /// is re-armed, so a later call replaces an earlier pending release.
    /// </summary>
    internal static void ScheduleReleaseWallpaperCache(TimeSpan? delay = null)
    {
        var releaseDelay = delay ?? DefaultWallpaperReleaseDelay;
        lock (WallpaperLock)
        {
            _releaseGeneration++;
            if (releaseDelay <= TimeSpan.Zero)
            {
                CancelReleaseTimerLocked();
                _pinnedWallpaper = null;
            }
            else
            {
                ArmReleaseTimerLocked(releaseDelay);
            }
        }
    }

    internal static void ReleaseWallpaperCache()
    {
        lock (WallpaperLock)
        {
            _releaseGeneration++;
            CancelReleaseTimerLocked();
            _pinnedWallpaper = null;
        }
    }

    private static void ArmReleaseTimerLocked(TimeSpan delay)
    {
        // Created lazily and disarmed. When it fires, it calls ReleaseWallpaperCache on a
        // thread-pool thread, which takes the lock again itself.
        _releaseTimer ??= new Timer(_ => ReleaseWallpaperCache(), null, Timeout.Infinite, Timeout.Infinite);
        _releaseTimer.Change(delay, Timeout.InfiniteTimeSpan);
    }

    private static void CancelReleaseTimerLocked() => _releaseTimer?.Change(-1, -1);

    /// <summary>
    /// Returns a width that makes the image cover the whole monitor at the smallest size, or 0
    /// meaning decode at full size. The larger of the two ratios keeps both dimensions at least as
    /// big as the monitor. Example: a 4000x2000 image on a 1920x1080 monitor gives max(0.48, 0.54)
    /// = 0.54, so the width is 2160 and the height is 1080.
    /// </summary>
    internal static int ComputeTargetDecodeWidth(int imageWidth, int imageHeight, int monitorWidth, int monitorHeight)
    {
        if (imageWidth <= 0 || imageHeight <= 0 || monitorWidth <= 0 || monitorHeight <= 0)
        {
            return 0;
        }

        var scale = Math.Max((double)monitorWidth / imageWidth, (double)monitorHeight / imageHeight);
        if (scale >= 1d)
        {
            return 0;
        }

        var width = (int)Math.Ceiling(imageWidth * scale);
        return width > 0 && width < imageWidth ? width : 0;
    }

    internal static Task<BitmapSource?> TryLoadWallpaperCropAsync(
        PixelRect monitorBounds,
        PixelRect panelBounds,
        CancellationToken token)
    {
        // The token stops the task only if it is cancelled before the work starts; after that, the
        // loader has to check it itself.
        return Task.Run(() => TryLoadWallpaperCrop(monitorBounds, panelBounds, token), token);
    }

    internal static BitmapSource? TryLoadWallpaperCropFromFileForTesting(
        string path,
        PixelRect monitorBounds,
        PixelRect panelBounds,
        CancellationToken token)
        => TryLoadWallpaperCropFromPath(path, monitorBounds, panelBounds, token);

    private static BitmapSource? TryLoadWallpaperCrop(PixelRect monitorBounds, PixelRect panelBounds, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        var wallpaperPath = ReadDesktopWallpaperPath();
        if (string.IsNullOrWhiteSpace(wallpaperPath))
        {
            return null;
        }

        return TryLoadWallpaperCropFromPath(wallpaperPath, monitorBounds, panelBounds, token);
    }

    private static BitmapSource? DecodeWallpaperForMonitor(string path, PixelRect monitorBounds)
    {
        // Opening with wide sharing lets other processes keep writing, replacing or deleting the
        // wallpaper file while it is being read.
        using var source = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
        // The first pass only reads frame dimensions. The stream is then rewound, so the
        // BitmapImage decodes from the start of the file.
        var header = BitmapDecoder.Create(source, BitmapCreateOptions.DelayCreation, BitmapCacheOption.None);
        if (header.Frames.Count == 0)
        {
            return null;
        }

        var frame = header.Frames[0];
        var decodeWidth = ComputeTargetDecodeWidth(
            frame.PixelWidth,
            frame.PixelHeight,
            monitorBounds.Width,
            monitorBounds.Height);

        source.Position = 0;
        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        // OnLoad reads all pixels during EndInit, before the using statement closes the stream.
        // Freeze then lets the bitmap be passed from the worker thread to the UI thread.
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        if (decodeWidth > 0)
        {
            bitmap.DecodePixelWidth = decodeWidth;
        }

        bitmap.StreamSource = source;
        bitmap.EndInit();
        bitmap.Freeze();
        return bitmap;
    }

    private static string? ReadDesktopWallpaperPath()
    {
        var buffer = new StringBuilder(1024);
        if (!NativeMethods.SystemParametersInfoW(
                SpiGetDeskWallpaper,
                (uint)buffer.Capacity,
                buffer,
                0))
        {
            return null;
        }

        // The path comes back padded with nulls in a fixed 1024-character buffer. An empty result,
        // such as when no wallpaper is set, is returned as null.
        var value = buffer.ToString().TrimEnd('\0').Trim();
        return value.Length > 0 ? value : null;
    }

    /// <summary>
    /// Skips hidden, already minimized and cloaked windows, windows of this process, tool or
    /// no-activate windows, owned windows, and the desktop and taskbar shell windows. It returns,
    /// in enumeration order, only the handles whose ShowWindowAsync call succeeded. The callback
    /// always returns true, so enumeration goes through every window.
    /// </summary>
    internal static IReadOnlyList<nint> MinimizeOtherWindows()
    {
        var ownPid = (uint)Environment.ProcessId;
        var minimized = new List<nint>();
        var classBuffer = new StringBuilder(128);

        DockNativeMethods.EnumWindows((hWnd, _) =>
        {
            if (hWnd == IntPtr.Zero || !DockNativeMethods.IsWindowVisible(hWnd) || DockNativeMethods.IsIconic(hWnd))
            {
                return true;
            }

            if (NativeMethods.IsWindowCloaked(hWnd))
            {
                return true;
            }

            DockNativeMethods.GetWindowThreadProcessId(hWnd, out var pid);
            if (pid == 0 || pid == ownPid)
            {
                return true;
            }

            var exStyle = NativeMethods.GetWindowLongPtr(hWnd, GwlExStyle).ToInt64();
            if ((exStyle & (WsExToolWindow | WsExNoActivate)) != 0)
            {
                return true;
            }

            if (NativeMethods.GetWindow(hWnd, GwOwner) != IntPtr.Zero)
            {
                return true;
            }

            classBuffer.Clear();
            _ = DockNativeMethods.GetClassNameW(hWnd, classBuffer, classBuffer.Capacity);
            var cls = classBuffer.ToString();
            if (cls is "Progman" or "WorkerW" or "Shell_TrayWnd" or "Shell_SecondaryTrayWnd")
            {
                return true;
            }

            if (NativeMethods.ShowWindowAsync(hWnd, SwMinimize))
            {
                minimized.Add(hWnd);
            }

            return true;
        }, 0);

        return minimized;
    }

    /// <summary>
    /// Goes in reverse of the minimize order. It skips handles that have been destroyed and
    /// restores only windows that are still minimized, so windows the user has already restored are
    /// left alone.
    /// </summary>
    internal static void RestoreWindows(IReadOnlyList<nint> windows, nint previousForeground)
    {
        for (var i = windows.Count - 1; i >= 0; i--)
        {
            var hWnd = windows[i];
            if (hWnd == IntPtr.Zero || !DockNativeMethods.IsWindow(hWnd))
            {
                continue;
            }

            if (DockNativeMethods.IsIconic(hWnd))
            {
                NativeMethods.ShowWindowAsync(hWnd, SwRestore);
            }
        }

        if (previousForeground != IntPtr.Zero && DockNativeMethods.IsWindow(previousForeground))
        {
            DockNativeMethods.SetForegroundWindow(previousForeground);
        }
    }
}
