/*
 * Turns a dock item into a display name and a frozen icon image by trying a chain of icon sources
 * and converting whatever native icon or bitmap it finds into a WPF ImageSource. Resolve picks the
 * name, then walks the pin's fields and finally each grouped window until one loader returns
 * non-null. LoadIconFile handles "path,index" locations and plain image files, LoadShellItem asks
 * the shell's image factory for a bitmap, and ToBitmapSource copies that GDI bitmap into a 32-bit
 * pixel array. Native handles and COM objects are released before a loader returns, and the listed
 * icon failures become null so the chain moves on.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using NorroTia.App.Interop;
using NorroTia.Core.Dock;

namespace NorroTia.App.Dock;

/// <summary>What a dock item shows: its name and its icon (frozen, usable from any thread).</summary>
internal sealed record DockAppVisual(string DisplayName, ImageSource? Icon);

/// <summary>
/// Resolves a dock item's visual. The icon comes from the first source that yields one: the pin's
/// icon file, its AppUserModelId, its executable or target path, then the running windows' app id
/// and executable. Runs on a worker thread.
/// </summary>
internal static class DockAppResolver
{
    /// <summary>
    /// Edge length in pixels requested from every source: the decode width for image files, the
    /// extraction size for PrivateExtractIconsW and the size asked of the shell image factory.
    /// </summary>
    private const int IconPixels = 128;

    internal static DockAppVisual Resolve(DockItem item)
    {
        var pin = item.Pinned;
        var windows = item.Group?.Windows ?? [];
        // A non-null pin path is used as it is; only when it is null does the first window with a
        // non-blank path supply it. Here it only feeds the name fallback.
        string? executable = pin?.ExecutablePath
            ?? windows.Select(window => window.ExecutablePath).FirstOrDefault(path => !string.IsNullOrWhiteSpace(path));
        // Name order: the item's own name, then AppDisplayNameRules' result for the executable,
        // then the file name without extension, and the item key when no executable is known. For
        // example, with no name, C:\Tools\foo.exe and a null normalization, the name is foo.
        string displayName = !string.IsNullOrWhiteSpace(item.DisplayName)
            ? item.DisplayName
            : AppDisplayNameRules.Normalize(null, executable)
              ?? (string.IsNullOrWhiteSpace(executable) ? item.Key : Path.GetFileNameWithoutExtension(executable));

        // Pin sources are tried in order, and the first non-null icon stops the chain. A null pin
        // makes every loader here return null at once, because each one rejects a blank argument.
        ImageSource? icon = LoadIconFile(pin?.IconFile)
            ?? LoadAppsFolderItem(pin?.AppUserModelId)
            ?? LoadShellItem(pin?.ExecutablePath)
            ?? LoadShellItem(pin?.TargetPath);
        foreach (var window in windows)
        {
            // Windows are consulted in group order, only while no icon exists yet. For each window
            // the app id is preferred over the executable.
            if (icon is not null) break;
            icon = LoadAppsFolderItem(window.AppUserModelId) ?? LoadShellItem(window.ExecutablePath);
        }

        return new DockAppVisual(displayName, icon);
    }

    /// <summary>
    /// An AppUserModelId is reached through the shell's AppsFolder namespace, so an app with only
    /// an id still gets an icon without a file path.
    /// </summary>
    private static ImageSource? LoadAppsFolderItem(string? appUserModelId) =>
        string.IsNullOrWhiteSpace(appUserModelId) ? null : LoadShellItem(@"shell:AppsFolder\" + appUserModelId.Trim());

    /// <summary>An icon location, "path" or "path,index"; plain image files load as images.</summary>
    private static ImageSource? LoadIconFile(string? iconFile)
    {
        if (string.IsNullOrWhiteSpace(iconFile)) return null;
        string path = iconFile.Trim();
        int index = 0;
        // Only the last comma counts, and only when it is not the first character and the rest
        // parses as an integer. "app.exe,-101" gives index -101, while "a,b.ico" keeps the whole
        // string as the path.
        int comma = path.LastIndexOf(',');
        if (comma > 0 && int.TryParse(path.AsSpan(comma + 1).Trim(), out int parsed))
        {
            index = parsed;
            path = path[..comma];
        }
        // Quotes are stripped after the index split and environment variables are expanded. A
        // location that reduces to nothing yields null.
        path = Environment.ExpandEnvironmentVariables(path.Trim().Trim('"'));
        if (path.Length == 0) return null;

        try
        {
            string extension = Path.GetExtension(path);
            // These formats are decoded directly at IconPixels width. OnLoad reads the file
            // completely during EndInit, and Freeze lets the image leave the worker thread.
            if (extension.Equals(".png", StringComparison.OrdinalIgnoreCase)
                || extension.Equals(".jpg", StringComparison.OrdinalIgnoreCase)
                || extension.Equals(".jpeg", StringComparison.OrdinalIgnoreCase)
                || extension.Equals(".bmp", StringComparison.OrdinalIgnoreCase))
            {
                if (!File.Exists(path)) return null;
                var image = new BitmapImage();
                image.BeginInit();
                image.UriSource = new Uri(path, UriKind.Absolute);
                image.DecodePixelWidth = IconPixels;
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.EndInit();
                image.Freeze();
                return image;
            }

            var icons = new nint[1];
            var ids = new uint[1];
            // Zero and uint.MaxValue both count as failure, so only a positive count with a
            // non-zero handle is converted.
            if (PrivateExtractIconsW(path, index, IconPixels, IconPixels, icons, ids, 1, 0) is > 0 and not uint.MaxValue
                && icons[0] != 0)
            {
                try
                {
                    var source = Imaging.CreateBitmapSourceFromHIcon(
                        icons[0], Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                    source.Freeze();
                    return source;
                }
                finally
                {
                    // The HICON is destroyed even when the conversion throws.
                    NativeMethods.DestroyIcon(icons[0]);
                }
            }
        }
        catch (Exception ex) when (IsIconFailure(ex))
        {
            return null;
        }

        // Reached when the file yields no icon by extraction, so the shell is asked for the same
        // path. An icon failure caught above returns null without trying this.
        return LoadShellItem(path);
    }

    /// <summary>The shell's icon for a parsing name (a file path or a shell: path).</summary>
    private static ImageSource? LoadShellItem(string? parsingName)
    {
        if (string.IsNullOrWhiteSpace(parsingName)) return null;
        // Both are declared outside the try so that finally can release whichever of them was
        // obtained.
        IShellItemImageFactory? factory = null;
        nint bitmap = 0;
        try
        {
            Guid iid = typeof(IShellItemImageFactory).GUID;
            // A negative HRESULT or a null factory means the shell could not parse or bind the
            // name.
            if (SHCreateItemFromParsingName(parsingName.Trim().Trim('"'), 0, ref iid, out factory) < 0 || factory is null)
                return null;
            // The flags ask for an icon rather than a thumbnail and accept a larger image than
            // requested, so the bitmap may exceed IconPixels.
            if (factory.GetImage(new NativeSize { Width = IconPixels, Height = IconPixels },
                    SiigbfBiggerSizeOk | SiigbfIconOnly, out bitmap) < 0 || bitmap == 0)
                return null;
            return ToBitmapSource(bitmap);
        }
        catch (Exception ex) when (IsIconFailure(ex))
        {
            return null;
        }
        finally
        {
            // The HBITMAP is deleted only after ToBitmapSource has copied its pixels into managed
            // memory, and the COM factory is released on every path.
            if (bitmap != 0) NativeMethods.DeleteObject(bitmap);
            if (factory is not null) Marshal.ReleaseComObject(factory);
        }
    }

    private static BitmapSource? ToBitmapSource(nint bitmap)
    {
        // GetObjectW fills the BITMAP description. A failed call or a zero width or height gives
        // null. The height can be negative for a top-down bitmap, hence Math.Abs.
        if (GetObjectW(bitmap, Marshal.SizeOf<NativeBitmap>(), out NativeBitmap info) == 0
            || info.Width <= 0 || info.Height == 0)
            return null;
        int width = info.Width;
        int height = Math.Abs(info.Height);
        // A negative height asks for top-down rows, which is what BitmapSource expects.
        var header = new BitmapInfoHeader
        {
            Size = (uint)Marshal.SizeOf<BitmapInfoHeader>(),
            Width = width,
            Height = -height,
            Planes = 1,
            BitCount = 32,
        };
        // Four bytes per pixel because 32 bits are requested; 128×128 gives 65,536 bytes. A stride
        // of width*4 needs no row padding.
        var pixels = new byte[width * height * 4];
        // GetDIBits needs a device context, so the screen DC is borrowed and released even when
        // the copy fails.
        nint screen = NativeMethods.GetDC(0);
        try
        {
            if (GetDIBits(screen, bitmap, 0, (uint)height, pixels, ref header, 0) == 0) return null;
        }
        finally
        {
            NativeMethods.ReleaseDC(0, screen);
        }

        // A bitmap without any alpha is opaque, not invisible.
        bool hasAlpha = false;
        // Checks every fourth byte, the alpha of each BGRA pixel, and stops at the first non-zero
        // one.
        for (int i = 3; i < pixels.Length && !hasAlpha; i += 4) hasAlpha = pixels[i] != 0;
        // Bgr32 ignores the all-zero alpha bytes. Otherwise the bytes are read as premultiplied
        // BGRA.
        var source = BitmapSource.Create(width, height, 96, 96,
            hasAlpha ? PixelFormats.Pbgra32 : PixelFormats.Bgr32, null, pixels, width * 4);
        source.Freeze();
        return source;
    }

    /// <summary>
    /// These exception types count as "no icon here". Any other exception propagates to the caller
    /// of Resolve.
    /// </summary>
    private static bool IsIconFailure(Exception ex) =>
        ex is ExternalException or IOException or UnauthorizedAccessException or ArgumentException
            or NotSupportedException or InvalidOperationException or FormatException;

    private const int SiigbfBiggerSizeOk = 0x00000001;
    private const int SiigbfIconOnly = 0x00000004;

    [StructLayout(LayoutKind.Sequential)]
    private struct NativeSize
    {
        public int Width;
        public int Height;
    }

    /// <summary>
    /// Mirrors the GDI BITMAP layout; only Width and Height are read.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct NativeBitmap
    {
        public int Type;
        public int Width;
        public int Height;
        public int WidthBytes;
        public ushort Planes;
        public ushort BitsPixel;
        public nint Bits;
    }

    /// <summary>
    /// Mirrors BITMAPINFOHEADER. Compression left at 0 requests uncompressed RGB rows.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct BitmapInfoHeader
    {
        public uint Size;
        public int Width;
        public int Height;
        public ushort Planes;
        public ushort BitCount;
        public uint Compression;
        public uint SizeImage;
        public int XPelsPerMeter;
        public int YPelsPerMeter;
        public uint ClrUsed;
        public uint ClrImportant;
    }

    [ComImport]
    [Guid("bcc18b79-ba16-442f-80c4-8a59c30c463b")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellItemImageFactory
    {
        [PreserveSig]
        int GetImage(NativeSize size, int flags, out nint bitmap);
    }

    /// <summary>
    /// Binds the parsed item and returns the interface named by iid, here the image factory.
    /// </summary>
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHCreateItemFromParsingName(
        string path, nint bindContext, ref Guid iid,
        [MarshalAs(UnmanagedType.Interface)] out IShellItemImageFactory? factory);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern uint PrivateExtractIconsW(string file, int index, int width, int height,
        [Out] nint[] icons, [Out] uint[] ids, uint count, uint flags);

    [DllImport("gdi32.dll", EntryPoint = "GetObjectW")]
    private static extern int GetObjectW(nint handle, int size, out NativeBitmap bitmap);

    [DllImport("gdi32.dll")]
    private static extern int GetDIBits(nint dc, nint bitmap, uint start, uint lines,
        [Out] byte[] bits, ref BitmapInfoHeader info, uint usage);
}
