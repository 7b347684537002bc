using System.Runtime.InteropServices;
using NorroTia.App.Tray;
using NorroTia.Core.Models;

namespace NorroTia.App.Interop;

/// <summary>
/// The one screen sampler that the dock's and the top bar's adaptive ink share
/// (<see cref="BackdropSampleStrip"/>): copies the screen pixels of each strip (physical screen
/// pixels) and returns each strip's average colour, for
/// <see cref="BarAdaptiveInkRules.UncompositeOverSurface"/> and
/// <see cref="BarAdaptiveInkRules.PickRepresentativeBackdropColor"/>. A strip that cannot be copied
/// is left out.
/// </summary>
internal static class WindowBackdropCaptureService
{
    /// <summary>
    /// Copies the source rectangle unchanged onto the memory bitmap.
    /// </summary>
    private const uint SrcCopy = 0x00CC0020;
    /// <summary>
    /// Makes the copy include layered windows on top of the strip, so translucent windows count
    /// towards the average.
    /// </summary>
    private const uint CaptureBlt = 0x40000000;

    public static IReadOnlyList<ColorContrastRules.SrgbColor> CaptureStripColors(params BackdropSampleStrip[] strips)
    {
        var colors = new List<ColorContrastRules.SrgbColor>();
        var screen = NativeMethods.GetDC(0);
        if (screen == 0) return colors;
        try
        {
            foreach (var strip in strips)
            {
                // A strip with no area is skipped, so the average below never divides by zero
                // pixels.
                if (strip.Width <= 0 || strip.Height <= 0) continue;
                if (TryAverage(screen, strip) is { } color) colors.Add(color);
            }
        }
        finally
        {
            NativeMethods.ReleaseDC(0, screen);
        }

        return colors;
    }

    private static ColorContrastRules.SrgbColor? TryAverage(nint screen, BackdropSampleStrip strip)
    {
        var memory = Native.CreateCompatibleDC(screen);
        var bitmap = Native.CreateCompatibleBitmap(screen, strip.Width, strip.Height);
        try
        {
            if (memory == 0 || bitmap == 0) return null;
            var previous = Native.SelectObject(memory, bitmap);
            var copied = Native.BitBlt(memory, 0, 0, strip.Width, strip.Height, screen, strip.Left, strip.Top, SrcCopy | CaptureBlt);
            // The bitmap is deselected again before GetDIBits reads it, because it may not stay
            // selected into a device context while its bits are read.
            Native.SelectObject(memory, previous);
            if (!copied) return null;

            var header = new BitmapInfoHeader
            {
                Size = Marshal.SizeOf<BitmapInfoHeader>(),
                Width = strip.Width,
                Height = -strip.Height,
                Planes = 1,
                BitCount = 32
            };
            // At 32 bits per pixel each int holds one whole pixel.
            var pixels = new int[strip.Width * strip.Height];
            if (GetDIBits(memory, bitmap, 0, (uint)strip.Height, pixels, ref header, 0) == 0) return null;

            double r = 0, g = 0, b = 0;
            foreach (var pixel in pixels)
            {
                // Each int is laid out blue, green, red, then unused, from the low byte up, so red
                // sits in bits 16 to 23.
                r += (pixel >> 16) & 0xFF;
                g += (pixel >> 8) & 0xFF;
                b += pixel & 0xFF;
            }

            // This turns byte sums into 0 to 1 channels; two pixels with red 255 and 0 give 255 /
            // 510 = 0.5.
            var scale = 255.0 * pixels.Length;
            return new ColorContrastRules.SrgbColor(r / scale, g / scale, b / scale, 1);
        }
        finally
        {
            if (bitmap != 0) NativeMethods.DeleteObject(bitmap);
            if (memory != 0) Native.DeleteDC(memory);
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct BitmapInfoHeader
    {
        public int Size;
        public int Width;
        public int Height;
        public short Planes;
        public short BitCount;
        public int Compression;
        public int SizeImage;
        public int XPelsPerMeter;
        public int YPelsPerMeter;
        public int ClrUsed;
        public int ClrImportant;
    }

    [DllImport("gdi32.dll")]
    private static extern int GetDIBits(nint dc, nint bitmap, uint startLine, uint lines, [Out] int[] bits, ref BitmapInfoHeader header, uint usage);
}
