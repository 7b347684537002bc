/*
 * Creates a hidden popup window that never takes activation, turns on the DWM host backdrop brush
 * for it, and hands it to native composition code that returns an opaque state handle. Position
 * keeps the window's topmost band matching the content window, places it directly behind that
 * window at the given pixel bounds, and asks the native side to resize only when width or height
 * change. Update sends the rounded-rectangle geometry and colors to the native state, and Hide
 * hides the window without moving it. Dispose releases the native state first and then the window,
 * and skips either step when the process is ending or the call comes from another thread.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using NorroTia.App.Interop;
using NorroTia.App.Services;
using NorroTia.Core.Dock;

namespace NorroTia.App.Dock;

/// <summary>
/// Owns DirectComposition visual state for one Dock shell.
///
/// The backdrop window is placed directly under the Dock's own window and lets
/// hit tests pass through, so the Dock remains the only event target.
/// </summary>
internal sealed class DockCompositionBackdrop : IDisposable
{
    const uint WsExNoRedirectionBitmap = 0x00200000;
    /// <summary>
    /// Tested against the content window's extended style in Position.
    /// </summary>
    const long WsExTopmost = 0x00000008;
    const int DwmUseHostBackdropBrush = 17;

    /// <summary>
    /// Volatile so a flag set on one thread is seen by Dispose running on another.
    /// </summary>
    static volatile bool _sessionEnding;
    nint _window, _compositionState;
    PixelRect? _bounds;
    /// <summary>
    /// Null until the first Position call, so the first call always applies a topmost or
    /// non-topmost band.
    /// </summary>
    bool? _topmost;
    /// <summary>
    /// Static, so the window class is registered once per process and shared by every instance.
    /// </summary>
    static bool _classRegistered;
    /// <summary>
    /// Captured at construction; Dispose compares against it to decide which native teardown may
    /// run.
    /// </summary>
    readonly int _ownerThreadId = Environment.CurrentManagedThreadId;

    internal DockCompositionBackdrop()
    {
        try
        {
            if (!_classRegistered)
            {
                var wc = new NativeMethods.WindowClass
                {
                    Size = (uint)Marshal.SizeOf<NativeMethods.WindowClass>(),
                    Procedure = Procedure,
                    Name = "NorroTiaDockComposition"
                };
                if (NativeMethods.RegisterClassEx(ref wc) == 0)
                    throw new InvalidOperationException("Cannot register Dock background.");
                _classRegistered = true;
            }
            // No-activate keeps focus on the Dock, and tool-window style keeps the backdrop off
            // the taskbar.
            const uint exStyle = NativeMethods.WsExNoActivate | WsExNoRedirectionBitmap | NativeMethods.WsExToolWindow;
            // Created at 1×1 and not shown; the first Position call supplies the real bounds and
            // shows it.
            _window = NativeMethods.CreateWindowEx(exStyle, "NorroTiaDockComposition", "冰蓝 Dock 玻璃背景", NativeMethods.WsPopup,
                0, 0, 1, 1, 0, 0, 0, 0);
            if (_window == 0) throw new InvalidOperationException("Cannot create Dock background.");
            int useHostBackdropBrush = 1;
            Marshal.ThrowExceptionForHR(NativeMethods.DwmSetWindowAttribute(_window, DwmUseHostBackdropBrush, ref useHostBackdropBrush, sizeof(int)));
            // Both calls throw on a failing HRESULT, which lands in the catch below.
            Marshal.ThrowExceptionForHR(NorroTiaBackdrop_Attach(_window, out _compositionState));
        }
        catch
        {
            // Dispose checks each handle for zero, so it also cleans up after a partial
            // construction.
            Dispose();
            throw;
        }
    }

    [DllImport("NorroTia.Composition.dll", ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
    static extern int NorroTiaBackdrop_Attach(nint hwnd, out nint outState);
    [DllImport("NorroTia.Composition.dll", ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
    static extern void NorroTiaBackdrop_Resize(nint state, float width, float height);
    [DllImport("NorroTia.Composition.dll", ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
    static extern void NorroTiaBackdrop_Update(nint state,
                                              float x, float y, float width, float height,
                                              float radiusX, float radiusY, float opacity,
                                              byte fillA, byte fillR, byte fillG, byte fillB,
                                              byte borderA, byte borderR, byte borderG, byte borderB);
    [DllImport("NorroTia.Composition.dll", ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
    static extern void NorroTiaBackdrop_Destroy(nint state);

    internal static void MarkSessionEnding() => _sessionEnding = true;

    internal nint Handle => _window;
    internal PixelRect? Bounds => _bounds;
    internal bool IsShown { get; private set; }

    internal void Position(nint content, PixelRect bounds, bool reorder)
    {
        if (_window == 0 || _compositionState == 0) return;
        bool topmost = (NativeMethods.GetExStyleOf(content) & WsExTopmost) != 0;
        if (_topmost != topmost)
        {
            NativeMethods.SetWindowPos(_window, topmost ? NativeMethods.HwndTopmost : NativeMethods.HwndNoTopmost, 0, 0, 0, 0,
                NativeMethods.SwpNoMove | NativeMethods.SwpNoSize | NativeMethods.SwpNoActivate);
            _topmost = topmost;
            // A band change forces the following SetWindowPos so the backdrop is re-inserted
            // behind the content within the new band.
            reorder = true;
        }
        if (_bounds != bounds || reorder || !IsShown)
        {
            uint flags = NativeMethods.SwpNoActivate | NativeMethods.SwpShowWindow;
            // Unchanged bounds with a reorder only adjust the z-order and show the window, leaving
            // position and size alone.
            if (_bounds is { } old && old == bounds) flags |= NativeMethods.SwpNoMove | NativeMethods.SwpNoSize;
            UiDiagnostics.Hit(UiActivity.GlassMove);
            if (!NativeMethods.SetWindowPos(_window, content, bounds.Left, bounds.Top,
                bounds.Width, bounds.Height, flags))
                throw new InvalidOperationException("Cannot position Dock background.");
            // On the first call _bounds is null, so both comparisons are true and the native
            // surface is sized once.
            if (_bounds?.Width != bounds.Width || _bounds?.Height != bounds.Height)
                NorroTiaBackdrop_Resize(_compositionState, bounds.Width, bounds.Height);
            _bounds = bounds;
            IsShown = true;
        }
    }

    internal void Hide()
    {
        if (_window != 0 && IsShown)
        {
            NativeMethods.SetWindowPos(_window, 0, 0, 0, 0, 0,
                NativeMethods.SwpHideWindow | NativeMethods.SwpNoMove | NativeMethods.SwpNoSize | NativeMethods.SwpNoZOrder | NativeMethods.SwpNoActivate);
            IsShown = false;
        }
    }

    internal void Update(Rect rect, double radiusX, double radiusY, double opacity, Color fill, Color border, byte tintAlpha)
    {
        if (_compositionState == 0) return;
        // Insets by half a pixel, so (0, 0, 100, 40) becomes (0.5, 0.5, 99, 39), and sizes below
        // one clamp to zero. Fill alpha is taken from tintAlpha rather than fill.A, and opacity is
        // clamped to 0–1.
        NorroTiaBackdrop_Update(_compositionState,
            (float)rect.X + 0.5f, (float)rect.Y + 0.5f, (float)Math.Max(0, rect.Width - 1), (float)Math.Max(0, rect.Height - 1),
            (float)radiusX, (float)radiusY, (float)Math.Clamp(opacity, 0, 1),
            tintAlpha, fill.R, fill.G, fill.B, border.A, border.R, border.G, border.B);
    }

    public void Dispose()
    {
        IsShown = false;
        bool ownerThread = Environment.CurrentManagedThreadId == _ownerThreadId;
        // During session end, runtime shutdown or a call from another thread, the native state is
        // only forgotten, not destroyed.
        bool ending = _sessionEnding || Environment.HasShutdownStarted || !ownerThread;
        if (_compositionState != 0)
        {
            var state = _compositionState;
            // Handles are zeroed before release, so a second Dispose does nothing.
            _compositionState = 0;
            if (!ending) NorroTiaBackdrop_Destroy(state);
        }
        if (_window != 0)
        {
            var window = _window;
            _window = 0;
            if (ownerThread) NativeMethods.DestroyWindow(window);
        }
    }

    /// <summary>
    /// Held in a static field so the delegate the window class points at is never collected.
    /// </summary>
    static readonly NativeMethods.WindowProcedure Procedure = WindowProc;
    /// <summary>
    /// Refusing activation and answering hit tests as transparent lets clicks fall through to the
    /// window beneath.
    /// </summary>
    static nint WindowProc(nint hwnd, uint message, nint wParam, nint lParam) => message switch
    {
        NativeMethods.WmMouseActivate => NativeMethods.MaNoActivate,
        NativeMethods.WmNcHitTest => NativeMethods.HtTransparent,
        _ => NativeMethods.DefWindowProc(hwnd, message, wParam, lParam)
    };
}
