/*
 * Decides whether a screen point lands on empty desktop background owned by the shell process.
 * IsDesktopBlankAtAsync runs the cheap checks first: held modifiers, an open system menu, a
 * menu-class or full-screen foreground window. It then finds the shell's process id, checks the
 * parent chain of the window under the point, and rejects points covered by the foreground window
 * or by another top-level window. The icon-list visibility rule can answer true directly.
 * Otherwise an accessibility hit test runs on its own STA thread under a 200 ms timeout, with at
 * most one probe at a time, tracked by _activeProbeCount.
 */
using System.Runtime.InteropServices;
using System.Text;
using NorroTia.App.Interop;
using NorroTia.Core.Desktop;
using NativeMethods = NorroTia.App.Interop.NativeMethods;

namespace NorroTia.App.Services;

internal sealed class DesktopBlankHitTester
{
    /// <summary>
    /// Caps the parent walk at 16 windows, so a chain that never reaches the desktop window still
    /// ends and only the visited windows are checked.
    /// </summary>
    private const int MaxAncestorDepth = 16;
    /// <summary>
    /// Windows owned by this process never pass as desktop windows and are skipped when looking for
    /// covering windows.
    /// </summary>
    private static readonly uint CurrentProcessId = (uint)Environment.ProcessId;
    private static readonly TimeSpan AccessibleProbeTimeout = TimeSpan.FromMilliseconds(200);
    /// <summary>
    /// 0 when idle and 1 while a probe thread runs; CompareExchange claims it and the probe thread
    /// resets it, so a caller that timed out does not free the slot early.
    /// </summary>
    private int _activeProbeCount;

    /// <summary>
    /// Every early exit returns false, so any doubt is treated as "not blank".
    /// </summary>
    internal async Task<bool> IsDesktopBlankAtAsync(int x, int y)
    {
        if (ShellSurfaceNativeMethods.HasHeldModifier() || ShellSurfaceNativeMethods.IsSystemMenuForeground())
        {
            return false;
        }

        var foreground = DockNativeMethods.GetForegroundWindow();
        if (foreground != 0)
        {
            // A foreground window with this class name makes the point count as not blank,
            // whatever lies under it.
            if (string.Equals(ClassNameOf(foreground), "#32768", StringComparison.Ordinal))
            {
                return false;
            }

            if (FullScreenWatcher.IsFullScreen(foreground, 0, true))
            {
                return false;
            }
        }

        // Uses the process of the desktop surface window first; when that yields zero, uses the
        // process that owns the shell window.
        DesktopSurfaceWatcher.FindDesktopSurfaceWindow(out var desktopProcessId);
        if (desktopProcessId == 0)
        {
            var shell = DockNativeMethods.GetShellWindow();
            if (shell != 0)
            {
                NativeMethods.GetWindowThreadProcessId(shell, out desktopProcessId);
            }
        }
        if (desktopProcessId == 0)
        {
            return false;
        }

        var point = new DockNativeMethods.NativePoint { X = x, Y = y };
        var hit = DesktopDoubleClickNativeMethods.WindowFromPoint(point);
        // hitRoot, the top of the checked chain, later marks where the covering-window walk stops
        // and is the parent searched for the view.
        if (!TryValidateDesktopWindowHierarchy(hit, desktopProcessId, out var hitRoot))
        {
            return false;
        }

        if (IsForegroundBlockingPoint(foreground, desktopProcessId, x, y) ||
            IsCoveredAboveDesktop(hitRoot, desktopProcessId, x, y))
        {
            return false;
        }

        var hitClass = ClassNameOf(hit);
        // A hit on the view is used as is, a hit on a host root is searched for its view child,
        // and any other class gives 0, which makes ReadIconListVisibility return null.
        var desktopView = hitClass switch
        {
            "SHELLDLL_DefView" => hit,
            "Progman" or "WorkerW" => NativeMethods.FindWindowExW(hitRoot, 0, "SHELLDLL_DefView", null),
            _ => 0
        };

        if (DesktopDoubleClickRules.IsDesktopBlankWithHiddenIconList(hitClass, ReadIconListVisibility(desktopView, desktopProcessId)))
        {
            return true;
        }

        // Reached only when the icon-list rule gives no positive answer; the probe is slower and
        // can time out.
        return await ProbeBlankDesktopViaMsaaAsync(point, desktopProcessId);
    }

    /// <summary>
    /// Returns null when visibility can't be told: no view, no list child, a list owned by another
    /// process, or a list destroyed while being read.
    /// </summary>
    private static bool? ReadIconListVisibility(nint desktopView, uint shellProcessId)
    {
        if (desktopView == 0)
        {
            return null;
        }

        var listView = NativeMethods.FindWindowExW(desktopView, 0, "SysListView32", null);
        if (listView == 0 || NativeMethods.GetWindowThreadProcessId(listView, out var processId) == 0 || processId != shellProcessId)
        {
            return null;
        }

        var visible = NativeMethods.IsWindowVisible(listView);
        // IsWindow is checked after the visibility read, so a list destroyed in between yields
        // null rather than a stale false.
        return DockNativeMethods.IsWindow(listView) ? visible : null;
    }

    private async Task<bool> ProbeBlankDesktopViaMsaaAsync(DockNativeMethods.NativePoint point, uint shellProcessId)
    {
        // A call that arrives while a probe is running gets false at once instead of waiting in a
        // queue.
        if (Interlocked.CompareExchange(ref _activeProbeCount, 1, 0) != 0)
        {
            return false;
        }

        // RunContinuationsAsynchronously keeps the awaiting caller's continuation from running
        // inline on the probe thread.
        var completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        var thread = new Thread(() =>
        {
            try
            {
                completion.TrySetResult(ProbeBlankDesktopViaMsaaSync(point, shellProcessId));
            }
            catch
            {
                completion.TrySetResult(false);
            }
            finally
            {
                // Runs on the probe thread when it really ends, even if the caller already gave up
                // after the timeout.
                Interlocked.Exchange(ref _activeProbeCount, 0);
            }
        })
        {
            IsBackground = true,
            Name = "NorroTia.DesktopBlankProbe"
        };
        // COM accessibility calls need an STA thread, and the apartment state must be set before
        // Start.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();

        // If the probe takes 350 ms, the delay wins at 200 ms and the result is false; the thread
        // keeps running and its later result is ignored.
        return await Task.WhenAny(completion.Task, Task.Delay(AccessibleProbeTimeout)) == completion.Task && completion.Task.Result;
    }

    private static bool ProbeBlankDesktopViaMsaaSync(DockNativeMethods.NativePoint point, uint shellProcessId)
    {
        var initResult = DesktopDoubleClickNativeMethods.CoInitializeEx(0, 2u);
        // Zero and one are success codes that need a matching CoUninitialize; a negative result
        // means COM is unusable here, so the probe gives up.
        var shouldUninitialize = initResult is 0 or 1;
        if (!shouldUninitialize && initResult < 0)
        {
            return false;
        }

        DesktopDoubleClickNativeMethods.IAccessible? accessible = null;
        object? child = null;
        try
        {
            if (DesktopDoubleClickNativeMethods.AccessibleObjectFromPoint(point, out accessible, out child) != 0 || accessible == null)
            {
                return false;
            }
            // The window behind the accessible object must pass the same shell-process chain check
            // as the window under the point.
            if (DesktopDoubleClickNativeMethods.WindowFromAccessibleObject(accessible, out var rawWindow) != 0 ||
                !TryValidateDesktopWindowHierarchy(rawWindow, shellProcessId, out _))
            {
                return false;
            }

            // A child that is not an int becomes null, and null != 0 is true, so only child id 0,
            // the object itself, goes on.
            int? childId = child is int value ? value : null;
            if (childId != 0)
            {
                return false;
            }

            // If the role can't be read as an int it stays null and the rule decides what that
            // means.
            int? role = accessible.get_accRole(0, out var roleValue) == DesktopDoubleClickNativeMethods.SOk && roleValue is int roleInt
                ? roleInt
                : null;
            return DesktopDoubleClickRules.IsDesktopBlankAccessibleHit(childId, role);
        }
        catch (Exception ex) when (ex is COMException or InvalidCastException or ExternalException)
        {
            return false;
        }
        finally
        {
            // The COM objects are released on every exit path, before CoUninitialize ends COM on
            // this thread.
            if (child != null && Marshal.IsComObject(child))
            {
                Marshal.ReleaseComObject(child);
            }
            if (accessible != null)
            {
                Marshal.ReleaseComObject(accessible);
            }
            if (shouldUninitialize)
            {
                DesktopDoubleClickNativeMethods.CoUninitialize();
            }
        }
    }

    /// <summary>
    /// Walks from the window up through its parents, requiring each to be a live, named window of
    /// the shell process and not of this process, and collects class names from the bottom up for
    /// the chain rule.
    /// </summary>
    internal static bool TryValidateDesktopWindowHierarchy(nint window, uint shellProcessId, out nint rootWindow)
    {
        rootWindow = 0;
        if (window == 0 || !DockNativeMethods.IsWindow(window))
        {
            return false;
        }

        var desktop = DockNativeMethods.GetDesktopWindow();
        var classNames = new List<string>(4);
        var current = window;
        nint root = 0;
        for (var depth = 0; depth < MaxAncestorDepth && current != 0 && current != desktop; depth++)
        {
            NativeMethods.GetWindowThreadProcessId(current, out var processId);
            if (processId == 0 || processId == CurrentProcessId || processId != shellProcessId)
            {
                return false;
            }

            var className = ClassNameOf(current);
            if (className.Length == 0)
            {
                return false;
            }

            classNames.Add(className);
            root = current;
            var parent = DockNativeMethods.GetAncestor(current, DockNativeMethods.GaParent);
            if (parent == current)
            {
                break;
            }
            current = parent;
        }

        // root is still 0 only when the loop never ran, as when the window is the desktop window
        // itself.
        if (root == 0 || !NativeMethods.IsWindowVisible(root) || NativeMethods.IsWindowCloaked(root))
        {
            return false;
        }
        if (!DesktopDoubleClickRules.IsDesktopAncestorChain(classNames))
        {
            return false;
        }

        rootWindow = root;
        return true;
    }

    private static bool IsForegroundBlockingPoint(nint foreground, uint shellProcessId, int x, int y)
    {
        // Only a visible, non-minimized, uncloaked foreground window can block the point.
        if (foreground == 0 || !NativeMethods.IsWindowVisible(foreground) ||
            NativeMethods.IsIconic(foreground) || NativeMethods.IsWindowCloaked(foreground))
        {
            return false;
        }

        NativeMethods.GetWindowThreadProcessId(foreground, out var foregroundProcessId);
        var foregroundClass = ClassNameOf(foreground);
        if (foregroundProcessId == shellProcessId && DesktopDoubleClickRules.IsDesktopHostClass(foregroundClass))
        {
            return false;
        }

        var exStyle = NativeMethods.GetExStyleOf(foreground);
        // A window that is both layered and transparent lets clicks through, so it does not block.
        if ((exStyle & NativeMethods.WsExLayered) != 0 && (exStyle & NativeMethods.WsExTransparent) != 0)
        {
            return false;
        }

        return TryGetWindowBounds(foreground, out var bounds) && ContainsPoint(bounds, x, y);
    }

    private static bool IsCoveredAboveDesktop(nint desktopRoot, uint shellProcessId, int x, int y)
    {
        var covered = false;
        // Returning false stops the enumeration, and reaching the desktop root stops it, so only
        // windows listed before that root are tested.
        NativeMethods.EnumWindows((window, _) =>
        {
            if (window == desktopRoot)
            {
                return false;
            }
            if (!NativeMethods.IsWindowVisible(window) || NativeMethods.IsIconic(window) || NativeMethods.IsWindowCloaked(window))
            {
                return true;
            }

            NativeMethods.GetWindowThreadProcessId(window, out var ownerProcessId);
            if (ownerProcessId == CurrentProcessId)
            {
                return true;
            }
            if (ownerProcessId == shellProcessId && DesktopDoubleClickRules.IsDesktopHostClass(ClassNameOf(window)))
            {
                return true;
            }

            var exStyle = NativeMethods.GetExStyleOf(window);
            // Any layered window is skipped here even without the transparent flag, unlike the
            // foreground check, which needs both flags.
            if ((exStyle & NativeMethods.WsExLayered) != 0)
            {
                return true;
            }
            if (TryGetWindowBounds(window, out var bounds) && ContainsPoint(bounds, x, y))
            {
                covered = true;
                return false;
            }
            return true;
        }, 0);
        return covered;
    }

    private static bool TryGetWindowBounds(nint window, out DockNativeMethods.NativeRect bounds)
    {
        // Prefers the DWM extended frame bounds and falls back to GetWindowRect; either result
        // must be a non-empty rectangle.
        if (DockNativeMethods.DwmGetWindowAttribute(
                window,
                DockNativeMethods.DwmwaExtendedFrameBounds,
                out bounds,
                Marshal.SizeOf<DockNativeMethods.NativeRect>()) == DockNativeMethods.SOk &&
            bounds.Right > bounds.Left && bounds.Bottom > bounds.Top)
        {
            return true;
        }
        return DockNativeMethods.GetWindowRect(window, out bounds) && bounds.Right > bounds.Left && bounds.Bottom > bounds.Top;
    }

    /// <summary>
    /// The right and bottom edges are excluded: with Left 0 and Right 100, x = 99 is inside and x =
    /// 100 is not.
    /// </summary>
    private static bool ContainsPoint(DockNativeMethods.NativeRect rect, int x, int y) =>
        x >= rect.Left && x < rect.Right && y >= rect.Top && y < rect.Bottom;

    private static string ClassNameOf(nint window)
    {
        var builder = new StringBuilder(64);
        // Returns an empty string when the call fails, which TryValidateDesktopWindowHierarchy
        // treats as a reason to reject.
        return DockNativeMethods.GetClassNameW(window, builder, builder.Capacity) > 0 ? builder.ToString() : string.Empty;
    }
}
