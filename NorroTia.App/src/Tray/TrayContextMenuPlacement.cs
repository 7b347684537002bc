using System.Windows;
using NorroTia.App.Interop;

namespace NorroTia.App.Tray;

/// <summary>
/// Requests a tray icon's context menu and moves the menu that its app opens next to the panel
/// button. Apps place the menu at the (possibly hidden) taskbar icon, so the new menu window of
/// the owner's process is found and anchored to the button instead.
/// </summary>
internal static class TrayContextMenuPlacement
{
    private const string PopupMenuClass = "#32768";
    private static readonly TimeSpan MenuWait = TimeSpan.FromMilliseconds(1500);
    private static readonly TimeSpan FollowDuration = TimeSpan.FromMilliseconds(600);
    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(25);
    private static CancellationTokenSource? _pending;

    /// <summary>
    /// Stops any placement still watching or holding a menu from an earlier request.
    /// </summary>
    internal static void CancelPending()
    {
        try
        {
            Interlocked.Exchange(ref _pending, null)?.Cancel();
        }
        catch (ObjectDisposedException)
        {
            // The placement finished while it was being cancelled.
        }
    }

    /// <summary>
    /// Runs the request and returns "context-opened" once the owner's menu has been found and
    /// placed, "context-unconfirmed" when no menu appeared in time, or the request's own result
    /// when it failed. Without an owner or anchor the request's success cannot be checked and is
    /// taken as opened.
    /// </summary>
    internal static async Task<string> InvokeAsync(
        TrayActivationOwner? owner, TrayMenuAnchor? anchor, Func<string> request, CancellationToken token)
    {
        if (owner is null || anchor is null)
        {
            var direct = request();
            return direct == "context-requested" ? "context-opened" : direct;
        }
        HashSet<nint> before = FindMenus(owner);
        var placement = CancellationTokenSource.CreateLinkedTokenSource(token);
        try
        {
            Interlocked.Exchange(ref _pending, placement)?.Cancel();
        }
        catch (ObjectDisposedException)
        {
            // The earlier placement finished while it was being cancelled.
        }
        bool following = false;
        try
        {
            // The request can block while Explorer delivers it, so the menu is watched alongside.
            Task<string> requested = Task.Run(request, CancellationToken.None);
            long deadline = Environment.TickCount64 + (long)MenuWait.TotalMilliseconds;
            while (Environment.TickCount64 < deadline)
            {
                token.ThrowIfCancellationRequested();
                if (placement.IsCancellationRequested) return "context-unconfirmed";
                // GetResult rethrows the request's own exception (not an AggregateException), which
                // the caller handles.
                if (requested.IsCompleted && requested.GetAwaiter().GetResult() != "context-requested")
                    return requested.GetAwaiter().GetResult();
                nint menu = FindMenus(owner).FirstOrDefault(window => !before.Contains(window));
                if (menu != 0)
                {
                    Place(menu, anchor);
                    // The follow-up owns the placement from here and releases it when done.
                    following = true;
                    _ = Task.Run(() => FollowAsync(menu, anchor, placement), CancellationToken.None);
                    return "context-opened";
                }
                try
                {
                    await Task.Delay(PollInterval, placement.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    token.ThrowIfCancellationRequested();
                    return "context-unconfirmed";
                }
            }
            return requested.IsCompleted && requested.GetAwaiter().GetResult() != "context-requested"
                ? requested.GetAwaiter().GetResult()
                : "context-unconfirmed";
        }
        finally
        {
            if (!following) Release(placement);
        }
    }

    private static void Release(CancellationTokenSource placement)
    {
        Interlocked.CompareExchange(ref _pending, null, placement);
        placement.Dispose();
    }

    /// <summary>
    /// Keeps the menu on its anchor for a short while, since some apps move their menu after
    /// showing it.
    /// </summary>
    private static async Task FollowAsync(nint menu, TrayMenuAnchor anchor, CancellationTokenSource placement)
    {
        long deadline = Environment.TickCount64 + (long)FollowDuration.TotalMilliseconds;
        try
        {
            while (Environment.TickCount64 < deadline && DockNativeMethods.IsWindow(menu) && Native.IsWindowVisible(menu))
            {
                await Task.Delay(PollInterval * 2, placement.Token).ConfigureAwait(false);
                if (Native.WindowBounds(menu) is { } bounds && Target(bounds.Size, anchor) is var target
                    && (Math.Abs(bounds.Left - target.X) > 1 || Math.Abs(bounds.Top - target.Y) > 1))
                    Place(menu, anchor);
            }
        }
        catch (OperationCanceledException) { }
        finally
        {
            Release(placement);
        }
    }

    private static void Place(nint menu, TrayMenuAnchor anchor)
    {
        if (Native.WindowBounds(menu) is not { } bounds) return;
        Point target = Target(bounds.Size, anchor);
        NativeMethods.SetWindowPos(menu, 0, (int)Math.Round(target.X), (int)Math.Round(target.Y), 0, 0,
            NativeMethods.SwpNoSize | NativeMethods.SwpNoZOrder | NativeMethods.SwpNoActivate);
    }

    /// <summary>
    /// The menu's top-left corner: left-aligned with the button, above or below it as preferred,
    /// flipped when that side lacks room, and kept inside the monitor's work area.
    /// </summary>
    private static Point Target(Size menu, TrayMenuAnchor anchor)
    {
        Rect button = anchor.Bounds;
        var work = Native.WorkAreaFor(button);
        double gap = Math.Round(4 * (anchor.Dpi > 0 ? anchor.Dpi : 1));
        double above = button.Top - gap - menu.Height;
        double below = button.Bottom + gap;
        bool fitsAbove = above >= work.Top;
        bool fitsBelow = below + menu.Height <= work.Bottom;
        double y = anchor.PreferAbove
            ? fitsAbove || !fitsBelow ? above : below
            : fitsBelow || !fitsAbove ? below : above;
        y = Math.Max(work.Top, Math.Min(y, work.Bottom - menu.Height));
        double x = Math.Max(work.Left, Math.Min(button.Left, work.Right - menu.Width));
        return new Point(x, y);
    }

    /// <summary>
    /// Visible menu windows of the owner: classic popup menus, and unowned popup windows that
    /// toolkits draw their own menus in. The owner's executable also counts, for apps whose tray
    /// icon belongs to another instance.
    /// </summary>
    private static HashSet<nint> FindMenus(TrayActivationOwner owner)
    {
        var menus = new HashSet<nint>();
        var paths = new Dictionary<uint, bool>();
        Native.EnumWindows((window, _) =>
        {
            if (!Native.IsWindowVisible(window)) return true;
            uint processId = DockNativeMethods.ProcessIdOf(window);
            if (processId == 0 || !BelongsToOwner(processId)) return true;
            string className = Native.ClassName(window);
            if (className == PopupMenuClass
                || className != "tooltips_class32" && (NativeMethods.GetWindowLongPtr(window, NativeMethods.GwlStyle) & NativeMethods.WsPopup) != 0
                   && window != owner.Window && Native.WindowBounds(window) is { } bounds
                   && bounds.Width < 1200 && bounds.Height < 1600)
                menus.Add(window);
            return true;
        }, 0);
        return menus;

        bool BelongsToOwner(uint processId)
        {
            if (processId == owner.ProcessId) return true;
            if (owner.ExecutablePath.Length == 0) return false;
            if (!paths.TryGetValue(processId, out bool same))
                paths[processId] = same = string.Equals(DockNativeMethods.ReadProcessPath(processId), owner.ExecutablePath,
                    StringComparison.OrdinalIgnoreCase);
            return same;
        }
    }
}
