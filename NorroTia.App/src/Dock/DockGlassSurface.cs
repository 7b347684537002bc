/*
 * Switches a WPF card between system blur and plain brushes for its owner window, and keeps the
 * blur region matched to the card. The constructor subscribes to the owner's handle creation, to
 * DPI changes and to the card's size changes. These events and the two setters all funnel into
 * Apply, which decides whether blur is wanted, turns it on or off through SetBlur and picks the
 * background resource key. SetBlur sets the window's accent policy and DWM blur-behind with a
 * region built from the card's rounded bounds in device pixels. Dispose unhooks the handlers and
 * turns blur off if it was applied.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using NorroTia.App.Interop;

namespace NorroTia.App.Dock;

/// <summary>
/// Glass material for a floating card: the system blur behind the owner window, limited to the
/// card's rounded bounds, with the card painted by resource key. Frosted glass with blur uses the
/// translucent panel brush over the blur; clear glass drops the blur and keeps the panel tint; with
/// blur turned off (or in high contrast) the card falls back to the surface brush.
/// </summary>
internal sealed class DockGlassSurface : IDisposable
{
    /// <summary>
    /// SetWindowCompositionAttribute takes the accent attribute with one of these states: 3 asks
    /// for blur behind and 0 turns the accent off.
    /// </summary>
    private const int WcaAccentPolicy = 19;
    private const int AccentDisabled = 0;
    private const int AccentEnableBlurBehind = 3;
    private const uint DwmBbEnable = 0x00000001;
    private const uint DwmBbBlurRegion = 0x00000002;

    private readonly Window _owner;
    private readonly Border _card;
    private readonly string _surfaceKey;
    private readonly string _borderKey;
    private readonly string _panelKey;
    private bool _frosted;
    private bool _clear;
    /// <summary>
    /// True only while the last SetBlur(true) succeeded. Layout changes rebuild the region only
    /// then, and Dispose undoes blur only then.
    /// </summary>
    private bool _blurApplied;
    private bool _disposed;

    internal DockGlassSurface(
        Window owner,
        Border card,
        string surfaceKey,
        string borderKey,
        string panelKey,
        bool enableBackdropBlur)
    {
        _owner = owner;
        _card = card;
        _surfaceKey = surfaceKey;
        _borderKey = borderKey;
        _panelKey = panelKey;
        _frosted = enableBackdropBlur;
        _owner.SourceInitialized += OnSourceInitialized;
        _owner.DpiChanged += OnLayoutChanged;
        _card.SizeChanged += OnLayoutChanged;
        // Runs once now so the card has brushes before the window has a handle.
        // OnSourceInitialized repeats it once a handle exists.
        Apply();
    }

    internal void SetClearMode(bool clear)
    {
        _clear = clear;
        Apply();
    }

    internal void SetFrostedGlass(bool enabled)
    {
        _frosted = enabled;
        Apply();
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _owner.SourceInitialized -= OnSourceInitialized;
        _owner.DpiChanged -= OnLayoutChanged;
        _card.SizeChanged -= OnLayoutChanged;
        nint handle = new WindowInteropHelper(_owner).Handle;
        // The owner may already be destroyed, so IsWindow guards the native call.
        if (_blurApplied && handle != 0 && DockNativeMethods.IsWindow(handle)) SetBlur(handle, false);
        _blurApplied = false;
    }

    private void OnSourceInitialized(object? sender, EventArgs e) => Apply();

    private void OnLayoutChanged(object? sender, EventArgs e)
    {
        // A size or DPI change moves the card's pixels, so the region is rebuilt. Without blur
        // there is nothing to update.
        if (_blurApplied) Apply();
    }

    private void Apply()
    {
        if (_disposed) return;
        nint handle = new WindowInteropHelper(_owner).Handle;
        // Blur is wanted only in frosted mode, outside clear mode and outside high contrast.
        bool blur = _frosted && !_clear && !SystemParameters.HighContrast;
        // Before the window has a handle the card already gets the brushes it will need.
        bool applied = blur && handle != 0 && SetBlur(handle, true);
        // Blur is switched off natively only when it had been applied and the handle still exists.
        if (!blur && _blurApplied && handle != 0) SetBlur(handle, false);
        _blurApplied = applied;
        // The panel key is used when blur took effect, in clear mode, or when blur is wanted but
        // no handle exists yet. For example, frosted mode with a handle whose SetBlur fails falls
        // back to the surface brush.
        _card.SetResourceReference(Border.BackgroundProperty, applied || _clear || (blur && handle == 0) ? _panelKey : _surfaceKey);
        _card.SetResourceReference(Border.BorderBrushProperty, _borderKey);
    }

    private bool SetBlur(nint handle, bool enabled)
    {
        var accent = new NativeMethods.AccentPolicy { AccentState = enabled ? AccentEnableBlurBehind : AccentDisabled };
        int size = Marshal.SizeOf<NativeMethods.AccentPolicy>();
        // The accent struct is copied to unmanaged memory because the attribute data carries a
        // pointer to it. The region is built only when enabling.
        nint accentPointer = Marshal.AllocHGlobal(size);
        nint region = enabled ? CreateCardRegion() : 0;
        try
        {
            Marshal.StructureToPtr(accent, accentPointer, false);
            var data = new NativeMethods.WindowCompositionAttributeData
            {
                Attribute = WcaAccentPolicy,
                Data = accentPointer,
                SizeOfData = size,
            };
            // The return value comes from this call alone.
            bool ok = NativeMethods.SetWindowCompositionAttribute(handle, ref data);
            // The blur-behind region keeps the blur inside the card's rounded corners.
            var blurBehind = new BlurBehind
            {
                Flags = DwmBbEnable | (region != 0 ? DwmBbBlurRegion : 0),
                Enable = enabled,
                BlurRegion = region,
            };
            // Sent with the same enabled state. When the region is zero, the blur-region flag is
            // left out.
            DwmEnableBlurBehindWindow(handle, ref blurBehind);
            return ok;
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            return false;
        }
        finally
        {
            // The region and the accent buffer are freed on every path, including the caught load
            // failures.
            if (region != 0) NativeMethods.DeleteObject(region);
            Marshal.FreeHGlobal(accentPointer);
        }
    }

    /// <summary>The card's rounded rectangle in the window's device pixels; zero when unknown.</summary>
    private nint CreateCardRegion()
    {
        // Zero when the window has no presentation source yet, when the card is not in the owner's
        // tree, or when the card has no size.
        if (PresentationSource.FromVisual(_owner) is not { CompositionTarget: { } target }
            || !_card.IsDescendantOf(_owner)
            || _card.ActualWidth <= 0 || _card.ActualHeight <= 0)
        {
            return 0;
        }

        // The card's bounds are mapped first into owner coordinates, then into device pixels
        // through the DPI transform.
        Rect bounds = _card.TransformToAncestor(_owner)
            .TransformBounds(new Rect(0, 0, _card.ActualWidth, _card.ActualHeight));
        bounds = Rect.Transform(bounds, target.TransformToDevice);
        double scale = target.TransformToDevice.M11;
        // Only the top-left radius is used, for all corners, scaled by the horizontal factor. A
        // radius of 12 at 150% gives a diameter of 36.
        int diameter = (int)Math.Round(_card.CornerRadius.TopLeft * 2 * scale);
        // CreateRoundRectRgn leaves out the right and bottom edges, hence +1.
        return CreateRoundRectRgn(
            (int)Math.Round(bounds.Left), (int)Math.Round(bounds.Top),
            (int)Math.Round(bounds.Right) + 1, (int)Math.Round(bounds.Bottom) + 1,
            diameter, diameter);
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct BlurBehind
    {
        public uint Flags;
        [MarshalAs(UnmanagedType.Bool)]
        public bool Enable;
        public nint BlurRegion;
        [MarshalAs(UnmanagedType.Bool)]
        public bool TransitionOnMaximized;
    }

    [DllImport("dwmapi.dll")]
    private static extern int DwmEnableBlurBehindWindow(nint window, ref BlurBehind blurBehind);

    [DllImport("gdi32.dll")]
    private static extern nint CreateRoundRectRgn(int left, int top, int right, int bottom, int widthEllipse, int heightEllipse);
}
