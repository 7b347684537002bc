/*
 * Crops the slice of the desktop wallpaper that sits behind a panel, for the launcher backdrop.
 * Bounds and file checks come first, then a weakly held decoded wallpaper is looked up under
 * WallpaperLock, decoding only on a miss. The result is pinned strongly unless a release began
 * meanwhile, and a frozen crop is returned. The cache fields, _releaseGeneration, _pinnedWallpaper
 * and the release timer are shared and touched only inside WallpaperLock. Cancellation throws,
 * while the listed file and decode errors return null.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media.Imaging;
using NorroTia.Core.Dock;
using NorroTia.Core.Models;

namespace NorroTia.App.Services;

internal static partial class LauncherDesktopBackdropService
{
    /// <summary>
    /// Crops the part of the wallpaper that lies behind the panel, as the desktop shows it in fill
    /// mode. The decoded wallpaper is reused while the file, its write time and the monitor size
    /// are unchanged, and is pinned unless a release was requested after this load began.
    /// </summary>
    private static BitmapSource? TryLoadWallpaperCropFromPath(
        string path,
        PixelRect monitorBounds,
        PixelRect panelBounds,
        CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        if (!monitorBounds.HasArea || !panelBounds.HasArea)
        {
            return null;
        }

        DateTime writeTimeUtc;
        try
        {
            if (!File.Exists(path))
            {
                return null;
            }

            // The write time is part of the cache key, so a wallpaper overwritten at the same path
            // is decoded again.
            writeTimeUtc = File.GetLastWriteTimeUtc(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return null;
        }

        long generation;
        BitmapSource? wallpaper = null;
        lock (WallpaperLock)
        {
            // Read before the slow decode, so a release that bumps the generation meanwhile blocks
            // the pin below.
            generation = _releaseGeneration;
            // A cached bitmap the garbage collector has already reclaimed counts as a miss.
            if (string.Equals(_cachedPath, path, StringComparison.OrdinalIgnoreCase)
                && _cachedWriteTimeUtc == writeTimeUtc
                && _cachedMonitorWidth == monitorBounds.Width
                && _cachedMonitorHeight == monitorBounds.Height
                && _cachedWallpaper is not null
                && _cachedWallpaper.TryGetTarget(out var cached))
            {
                wallpaper = cached;
            }
        }

        if (wallpaper is null)
        {
            try
            {
                // Runs outside the lock, so other callers are not held up by a slow decode.
                wallpaper = DecodeWallpaperForMonitor(path, monitorBounds);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException
                                           or FormatException or ArgumentException or InvalidOperationException
                                           or COMException or OverflowException)
            {
                return null;
            }

            if (wallpaper is null)
            {
                return null;
            }

            lock (WallpaperLock)
            {
                _cachedPath = path;
                _cachedWriteTimeUtc = writeTimeUtc;
                _cachedMonitorWidth = monitorBounds.Width;
                _cachedMonitorHeight = monitorBounds.Height;
                // Only a weak reference is kept here; the pin below is what holds the bitmap
                // alive.
                _cachedWallpaper = new WeakReference<BitmapSource>(wallpaper);
            }
        }

        token.ThrowIfCancellationRequested();
        lock (WallpaperLock)
        {
            // A newer use supersedes a release scheduled before this load began.
            if (generation == _releaseGeneration)
            {
                _pinnedWallpaper = wallpaper;
                // The lock is already held here, as the Locked suffix expects.
                CancelReleaseTimerLocked();
            }
        }

        var crop = LauncherBackdropRules.ComputeWallpaperCrop(
            wallpaper.PixelWidth,
            wallpaper.PixelHeight,
            monitorBounds.Left,
            monitorBounds.Top,
            monitorBounds.Width,
            monitorBounds.Height,
            panelBounds.Left,
            panelBounds.Top,
            panelBounds.Width,
            panelBounds.Height);
        // A null crop leaves nothing to show, so the caller gets null.
        if (crop is not { } rect)
        {
            return null;
        }

        var cropped = new CroppedBitmap(wallpaper, new Int32Rect(rect.X, rect.Y, rect.Width, rect.Height));
        // A frozen bitmap can be used from threads other than the one that made it.
        cropped.Freeze();
        return cropped;
    }
}
