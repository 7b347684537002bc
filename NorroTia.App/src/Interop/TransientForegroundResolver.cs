/*
 * Finds the ordinary top-level window that sits behind a transient foreground window, such as a
 * popup, menu or flyout, so smart-hide can judge against the host instead of the popup. It also
 * reports whether any window on a monitor covers a bar rectangle. TryResolveBackingWindow tries
 * several sources in order: the menu owner from GetGUIThreadInfo, the GW_OWNER chain, the root
 * owner, the first transient owner it met, and finally a walk down the Z-order. Every candidate
 * passes through TryBuildContext, which rejects unusable windows and captures bounds, zoom state
 * and monitor. TryFindCoveringWindowOnMonitor applies the same filters while EnumWindows walks
 * top-level windows. The only shared state is the cached process id.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

using NorroTia.Core.Dock;

namespace NorroTia.App.Interop;

/// <summary>
/// Resolves the real host window when the dock's smart-hide sampler lands on a
/// transient popup (taskbar flyout, context menu, in-window flyout) first.
/// </summary>
internal static class TransientForegroundResolver
{
    /// <summary>
    /// Cached once and compared with each window's owning process, so windows of this process are
    /// never resolved or counted as covering.
    /// </summary>
    private static readonly uint CurrentProcessId = (uint)Environment.ProcessId;

    // GUI_INMENUMODE = 0x4, GUI_POPUPMENUMODE = 0x10 (winuser.h).
    private const uint GuiInMenuMode = 0x00000004u;
    /// <summary>
    /// Either flag in GUITHREADINFO.flags makes TryReadMenuOwner report menu mode.
    /// </summary>
    private const uint GuiPopupMenuMode = 0x00000010u;

    // GW_OWNER (winuser.h).
    private const uint GwOwner = 4u;

    // Window styles (winuser.h).
    private const long WsPopup = 0x80000000L;
    /// <summary>
    /// WS_CAPTION is a two-bit value, so IsTransientPopupWindow requires both bits set rather than
    /// any nonzero overlap.
    /// </summary>
    private const long WsCaption = 0x00C00000L;
    private const long WsThickFrame = 0x00040000L;
    private const long WsExTransparent = 0x00000020L;
    private const long WsExAppWindow = 0x00040000L;

    /// <summary>
    /// Returns true with backing filled when a host is found; every false path leaves backing at
    /// its default value.
    /// </summary>
    internal static bool TryResolveBackingWindow(nint foregroundWindow, nint ownWindowToIgnore, out BackingWindowContext backing)
    {
        backing = default;
        // Menu state is read first because it is also the only source of a host when there is no
        // foreground window.
        bool inMenuMode = TryReadMenuOwner(out nint menuOwner, out nint guiActive);

        if (foregroundWindow == nint.Zero)
        {
            // With no foreground window, only menu mode can yield a host; the menu owner is
            // preferred, else the active window.
            if (inMenuMode && TryBuildContext(menuOwner != nint.Zero ? menuOwner : guiActive, ownWindowToIgnore, out backing))
            {
                return true;
            }
            return false;
        }

        if (foregroundWindow == ownWindowToIgnore || DockNativeMethods.IsIconic(foregroundWindow))
        {
            return false;
        }

        // A foreground window of our own process is never resolved further.
        uint foregroundProcessId;
        // A process id of 0 means the lookup failed, for example because the window is already
        // gone.
        DockNativeMethods.GetWindowThreadProcessId(foregroundWindow, out foregroundProcessId);
        if (foregroundProcessId == 0 || foregroundProcessId == CurrentProcessId)
        {
            return false;
        }

        // The class name is fetched once and reused by the shell-surface and transient tests.
        string foregroundClass = ClassNameOf(foregroundWindow);
        if (IsShellSurface(foregroundWindow, foregroundClass))
        {
            // Shell surfaces are never a backing window.
            return false;
        }

        // A non-transient foreground window is itself the real window, so resolution continues
        // only when an open menu belongs to a different window.
        if (!IsTransientPopupWindow(foregroundWindow, foregroundClass))
        {
            if (!inMenuMode || menuOwner == nint.Zero || menuOwner == foregroundWindow)
            {
                return false;
            }
        }

        if (inMenuMode && menuOwner != nint.Zero && menuOwner != foregroundWindow
            && TryBuildContext(menuOwner, ownWindowToIgnore, out backing))
        {
            return true;
        }

        // Seeding the set with the foreground window and stopping on a repeat guards against owner
        // cycles; the loop also stops after eight owners.
        HashSet<nint> seen = [foregroundWindow];
        nint probe = NativeMethods.GetWindow(foregroundWindow, GwOwner);
        BackingWindowContext transientContext = default;
        bool haveTransient = false;

        // The first non-transient owner that builds a context wins at once; the first transient
        // one is remembered as a later fallback.
        for (int i = 0; i < 8 && probe != nint.Zero && seen.Add(probe); probe = NativeMethods.GetWindow(probe, GwOwner), i++)
        {
            if (!TryBuildContext(probe, ownWindowToIgnore, out BackingWindowContext candidate))
            {
                continue;
            }

            if (IsTransientPopupWindow(candidate.Handle, ClassNameOf(candidate.Handle)))
            {
                if (!haveTransient)
                {
                    transientContext = candidate;
                    haveTransient = true;
                }
                continue;
            }

            backing = candidate;
            return true;
        }

        // GA_ROOTOWNER jumps straight to the top of the owner chain and can reach past the
        // eight-step limit above.
        nint owner = DockNativeMethods.GetAncestor(foregroundWindow, NativeMethods.GA_ROOTOWNER);
        if (owner != nint.Zero
            && owner != foregroundWindow
            && TryBuildContext(owner, ownWindowToIgnore, out BackingWindowContext owned)
            && !IsTransientPopupWindow(owned.Handle, ClassNameOf(owned.Handle)))
        {
            backing = owned;
            return true;
        }

        // A transient owner is used only when neither the owner walk nor the root owner gave a
        // non-transient host.
        if (haveTransient)
        {
            backing = transientContext;
            return true;
        }

        // Z-walk fallback: skip hidden windows, our own process, shell surfaces
        // and WS_EX_TOOLWINDOW / WS_EX_TRANSPARENT stacking entries.
        uint explorerProcessId = ReadExplorerProcessId();
        // GW_HWNDNEXT moves downward in Z-order from the foreground window, one step per pass.
        nint zOrderProbe = NativeMethods.GetWindow(foregroundWindow, NativeMethods.GW_HWNDNEXT);
        int skipped = 0;
        int eligibleInspected = 0;
        // skipped counts every visited window and eligibleInspected counts only those passing the
        // filters below. The post-increment checks 0 first, so at most 128 windows are visited and
        // at most 32 are inspected.
        while (zOrderProbe != nint.Zero && skipped++ < 128 && eligibleInspected < 32)
        {
            if (!DockNativeMethods.IsWindowVisible(zOrderProbe)
                || DockNativeMethods.IsIconic(zOrderProbe)
                || NativeMethods.IsWindowCloaked(zOrderProbe))
            {
                zOrderProbe = NativeMethods.GetWindow(zOrderProbe, NativeMethods.GW_HWNDNEXT);
                continue;
            }

            _ = DockNativeMethods.GetWindowThreadProcessId(zOrderProbe, out uint skippedProcessId);
            if (skippedProcessId == 0 || skippedProcessId == CurrentProcessId)
            {
                zOrderProbe = NativeMethods.GetWindow(zOrderProbe, NativeMethods.GW_HWNDNEXT);
                continue;
            }

            // Tool windows and click-through windows are stacking entries, not hosts, and are not
            // counted as inspected.
            long skippedEx = NativeMethods.GetExStyleOf(zOrderProbe);
            if ((skippedEx & (NativeMethods.WS_EX_TOOLWINDOW | WsExTransparent))
                != 0)
            {
                zOrderProbe = NativeMethods.GetWindow(zOrderProbe, NativeMethods.GW_HWNDNEXT);
                continue;
            }

            string skippedClass = ClassNameOf(zOrderProbe);
            if (IsShellSurface(zOrderProbe, skippedClass))
            {
                zOrderProbe = NativeMethods.GetWindow(zOrderProbe, NativeMethods.GW_HWNDNEXT);
                continue;
            }

            // Counted only after all filters, so the 32 limit applies to real candidates.
            eligibleInspected++;

            // A transient popup of the foreground process is stepped over, and the walk keeps
            // looking beneath it.
            if (skippedProcessId == foregroundProcessId)
            {
                // A window of the foreground process is the host unless it is
                // itself a transient popup.
                if (!IsTransientPopupWindow(zOrderProbe, skippedClass)
                    && TryBuildContext(zOrderProbe, ownWindowToIgnore, out backing))
                {
                    return true;
                }
            }
            else if ((explorerProcessId == 0 || skippedProcessId != explorerProcessId)
                && !IsTransientPopupWindow(zOrderProbe, skippedClass))
            {
                // A foreign non-transient window ahead ends the walk; explorer
                // transients do not.
                break;
            }

            zOrderProbe = NativeMethods.GetWindow(zOrderProbe, NativeMethods.GW_HWNDNEXT);
        }

        return false;
    }

    /// <summary>
    /// Returns true when a qualifying window was found. coveringBounds holds the first such window
    /// in enumeration order; the outs stay false or default otherwise.
    /// </summary>
    internal static bool TryFindCoveringWindowOnMonitor(
        nint monitorHandle,
        PixelRect barBounds,
        nint ownWindowToIgnore,
        out bool anyOverlapsBar,
        out bool anyMaximizedOnMonitor,
        out PixelRect coveringBounds,
        bool requireBarIntersection = false)
    {
        anyOverlapsBar = false;
        anyMaximizedOnMonitor = false;
        coveringBounds = default;

        // No monitor or an empty bar gives false with all outs at their defaults.
        if (monitorHandle == nint.Zero || !barBounds.HasArea)
        {
            return false;
        }

        bool localOverlaps = false;
        bool localMaximized = false;
        PixelRect localBounds = default;
        int visibleChecked = 0;

        NativeMethods.EnumWindows((window, _) =>
        {
            if (window == nint.Zero || window == ownWindowToIgnore)
            {
                return true;
            }

            if (!DockNativeMethods.IsWindowVisible(window)
                || DockNativeMethods.IsIconic(window)
                || NativeMethods.IsWindowCloaked(window))
            {
                return true;
            }

            string className = ClassNameOf(window);

            // Reaching the desktop ends the enumeration.
            if (className is "Progman" or "WorkerW")
            {
                // Returning false stops EnumWindows, so windows below the desktop in the
                // enumeration are never examined.
                return false;
            }

            // Shell surfaces never count as covering windows.
            if (IsShellSurface(window, className))
            {
                return true;
            }

            if ((NativeMethods.GetExStyleOf(window) & (NativeMethods.WS_EX_TOOLWINDOW | WsExTransparent)) != 0)
            {
                return true;
            }

            // Only windows that passed the visibility and style filters increment this, so the
            // 65th such window stops the enumeration.
            if (++visibleChecked > 64)
            {
                // Cheap bound for the pathological case (hundreds of visible
                // DWM-cloaked hosts); well above what a normal session produces.
                return false;
            }

            // MONITOR_DEFAULTTONEAREST maps a partly off-screen window to a monitor, so it is
            // still compared here.
            if (DockNativeMethods.MonitorFromWindow(window, NativeMethods.MONITOR_DEFAULTTONEAREST) != monitorHandle)
            {
                return true;
            }

            // The DWM extended frame bounds are preferred; GetWindowRect is the
            // fallback when the DWM call fails.
            if (DockNativeMethods.DwmGetWindowAttribute(window, DockNativeMethods.DWMWA_EXTENDED_FRAME_BOUNDS, out DockNativeMethods.NativeRect bounds, Marshal.SizeOf<DockNativeMethods.NativeRect>()) != 0
                && !DockNativeMethods.GetWindowRect(window, out bounds))
            {
                return true;
            }

            PixelRect windowBounds = new(bounds.Left, bounds.Top, bounds.Right, bounds.Bottom);
            if (!windowBounds.HasArea)
            {
                return true;
            }

            bool maximized = DockNativeMethods.IsZoomed(window);
            // ANY overlap with the bar counts as covering; a maximized window
            // counts as well unless bar intersection is required.
            if (!windowBounds.Intersects(barBounds) && (!maximized || requireBarIntersection))
            {
                return true;
            }

            // Keeps the bounds of the first qualifying window; later ones only update the flags.
            if (!localBounds.HasArea)
            {
                localBounds = windowBounds;
            }

            localOverlaps = true;
            localMaximized = localMaximized || maximized;
            // localOverlaps is always true here, so enumeration continues until a qualifying
            // maximized window is found.
            return !localOverlaps || !localMaximized;
        }, 0);

        anyOverlapsBar = localOverlaps;
        anyMaximizedOnMonitor = localMaximized;
        coveringBounds = localBounds;
        return localOverlaps || localMaximized;
    }

    /// <summary>
    /// Asks for the foreground thread's GUI state, with thread id 0. The owner and active handles
    /// are filled even when the menu flags are clear.
    /// </summary>
    private static bool TryReadMenuOwner(out nint menuOwner, out nint activeWindow)
    {
        menuOwner = nint.Zero;
        activeWindow = nint.Zero;
        TopBarNativeMethods.GuiThreadInfo info = new()
        {
            Size = Marshal.SizeOf<TopBarNativeMethods.GuiThreadInfo>(),
        };

        // On failure both handles stay zero and menu mode is reported as off.
        if (!TopBarNativeMethods.GetGUIThreadInfo(0, ref info))
        {
            return false;
        }

        menuOwner = info.HwndMenuOwner;
        activeWindow = info.HwndActive;
        return (info.Flags & (GuiInMenuMode | GuiPopupMenuMode)) != 0;
    }

    private static bool TryBuildContext(nint rawWindow, nint ownWindowToIgnore, out BackingWindowContext context)
    {
        context = default;

        if (rawWindow == nint.Zero)
        {
            return false;
        }

        // A child handle, for example a control, is mapped to its root owner so bounds and
        // visibility describe a top-level window.
        nint window = NativeMethods.IsChildWindow(rawWindow)
            ? DockNativeMethods.GetAncestor(rawWindow, NativeMethods.GA_ROOTOWNER)
            : rawWindow;

        if (window == nint.Zero
            || window == ownWindowToIgnore
            || !DockNativeMethods.IsWindowVisible(window)
            || DockNativeMethods.IsIconic(window)
            || NativeMethods.IsWindowCloaked(window))
        {
            return false;
        }

        _ = DockNativeMethods.GetWindowThreadProcessId(window, out uint processId);
        if (processId == 0 || processId == CurrentProcessId)
        {
            return false;
        }

        string className = ClassNameOf(window);
        if (IsShellSurface(window, className))
        {
            return false;
        }

        // A nonzero HRESULT from the DWM call means failure, and GetWindowRect supplies the
        // bounds; if both fail, the window is rejected.
        if (DockNativeMethods.DwmGetWindowAttribute(
            window,
            DockNativeMethods.DWMWA_EXTENDED_FRAME_BOUNDS,
            out DockNativeMethods.NativeRect bounds,
            Marshal.SizeOf<DockNativeMethods.NativeRect>()) != 0
            && !DockNativeMethods.GetWindowRect(window, out bounds))
        {
            return false;
        }

        PixelRect windowBounds = new(bounds.Left, bounds.Top, bounds.Right, bounds.Bottom);
        if (!windowBounds.HasArea)
        {
            return false;
        }

        bool isZoomed = DockNativeMethods.IsZoomed(window);
        nint monitor = DockNativeMethods.MonitorFromWindow(window, NativeMethods.MONITOR_DEFAULTTONEAREST);
        context = new BackingWindowContext(window, windowBounds, isZoomed, monitor);
        return true;
    }

    private static string ClassNameOf(nint window)
    {
        // Names longer than the 64-character buffer are cut short; a failed call yields an empty
        // string.
        StringBuilder name = new(64);
        return DockNativeMethods.GetClassNameW(window, name, name.Capacity) > 0
            ? name.ToString()
            : string.Empty;
    }

    /// <summary>
    /// A window is a shell surface if its class is on the shell list or it is an explorer taskbar
    /// popup.
    /// </summary>
    private static bool IsShellSurface(nint window, string className)
        => ShellSurfaceWindows.IsShellSurface(className)
            || ShellSurfaceNativeMethods.IsExplorerTaskbarPopup(window, className);

    /// <summary>
    /// Collects the style bits and leaves the decision to DockVacateRules. The framed argument
    /// needs the full caption plus a thick frame.
    /// </summary>
    internal static bool IsTransientPopupWindow(nint window, string className)
    {
        long style = NativeMethods.GetWindowLongPtr(window, NativeMethods.GWL_STYLE);
        long exStyle = NativeMethods.GetExStyleOf(window);
        return DockVacateRules.IsTransientPopupForSmartHide(
            className,
            DockNativeMethods.IsZoomed(window),
            (style & WsPopup) != 0,
            (exStyle & NativeMethods.WS_EX_TOOLWINDOW) != 0,
            (style & WsCaption) == WsCaption
                && (style & WsThickFrame) != 0,
            (exStyle & WsExAppWindow) != 0);
    }

    /// <summary>
    /// Explorer's process is found through its taskbar window; 0 is returned when that window does
    /// not exist.
    /// </summary>
    private static uint ReadExplorerProcessId()
    {
        nint tray = TaskbarNativeMethods.FindWindowW("Shell_TrayWnd", null);
        if (tray == nint.Zero)
        {
            return 0;
        }

        _ = DockNativeMethods.GetWindowThreadProcessId(tray, out uint explorerProcessId);
        return explorerProcessId;
    }
}
