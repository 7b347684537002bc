/*
 * Lists and clicks notification icons on Explorer's classic tray toolbars: the SysPager toolbar in
 * the taskbar and the toolbar in the overflow window, if that window is present. FindToolbars
 * yields these toolbars. For each one, TryReadButtonOwners copies every button's owner window and
 * icon id out of Explorer's memory, and WithAccessible walks the toolbar's MSAA children to get
 * names, roles, states and screen rectangles. Read pairs the two lists by button index, drops
 * hidden, chevron and ownerless buttons, and filters out overlapping candidates. Invoke later
 * finds a button by owner and icon id rather than by index, and posts mouse messages at its
 * center.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows;
using NorroTia.App.Interop;
using NorroTia.Core.TopBar;

namespace NorroTia.App.Tray;

/// <summary>
/// Reads and invokes notification icons through MSAA on Explorer's classic notification toolbars
/// (the taskbar's SysPager toolbar and the overflow window's toolbar). Used when UI Automation
/// finds no XAML tray buttons. Each button's owner window and icon id come from the toolbar's
/// button data inside Explorer, so an entry stays tied to the app that registered it.
/// </summary>
internal static class TrayAccessibleIcons
{
    /// <summary>
    /// This is OBJID_CLIENT, that is -4 stored as unsigned; the client object's children are the
    /// toolbar buttons.
    /// </summary>
    private const uint ObjectIdClient = 0xFFFFFFFC;
    private const int RolePushButton = 0x2B;
    private const int StateInvisible = 0x8000;
    /// <summary>
    /// Caps both the MSAA child count and the toolbar button count, which bounds the loops and the
    /// size of the owners array.
    /// </summary>
    private const int MaximumButtons = 256;
    private static readonly Guid AccessibleInterfaceId = new("618736E0-3C3D-11CF-810C-00AA00389B71");

    [ComImport]
    [Guid("618736E0-3C3D-11CF-810C-00AA00389B71")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    internal interface IAccessibleObject
    {
        [return: MarshalAs(UnmanagedType.IDispatch)] object get_accParent();
        int get_accChildCount();
        [return: MarshalAs(UnmanagedType.IDispatch)] object get_accChild(object childId);
        [return: MarshalAs(UnmanagedType.BStr)] string get_accName(object childId);
        [return: MarshalAs(UnmanagedType.BStr)] string get_accValue(object childId);
        [return: MarshalAs(UnmanagedType.BStr)] string get_accDescription(object childId);
        object get_accRole(object childId);
        object get_accState(object childId);
        [return: MarshalAs(UnmanagedType.BStr)] string get_accHelp(object childId);
        int get_accHelpTopic([MarshalAs(UnmanagedType.BStr)] out string helpFile, object childId);
        [return: MarshalAs(UnmanagedType.BStr)] string get_accKeyboardShortcut(object childId);
        object get_accFocus();
        object get_accSelection();
        [return: MarshalAs(UnmanagedType.BStr)] string get_accDefaultAction(object childId);
        void accSelect(int flags, object childId);
        void accLocation(out int left, out int top, out int width, out int height, object childId);
        object accNavigate(int direction, object start);
        object accHitTest(int x, int y);
        void accDoDefaultAction(object childId);
        void put_accName(object childId, [MarshalAs(UnmanagedType.BStr)] string name);
        void put_accValue(object childId, [MarshalAs(UnmanagedType.BStr)] string value);
    }

    /// <summary>
    /// Failures that mean the tray changed or Explorer is busy, so the caller may retry later.
    /// </summary>
    internal static bool IsRecoverableAccessibilityFailure(Exception exception) =>
        exception is COMException or InvalidOperationException or TimeoutException
            or UnauthorizedAccessException or Win32Exception or InvalidCastException;

    /// <summary>
    /// Sets error when any toolbar could not be fully read, but still returns the entries gathered
    /// from the other toolbars. Keys are deduplicated across toolbars. The taskbar toolbar is read
    /// first, so an icon found on both toolbars keeps the "taskbar" source.
    /// </summary>
    internal static List<TrayEntry> Read(nint taskbar, uint explorerProcessId, out bool error)
    {
        error = false;
        var entries = new List<TrayEntry>();
        if (taskbar == 0 || explorerProcessId == 0) return entries;
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var (toolbar, source) in FindToolbars(taskbar, explorerProcessId))
        {
            try
            {
                // If the button data cannot be read, the MSAA children cannot be matched to
                // owners, so the whole toolbar is skipped.
                if (!TryReadButtonOwners(toolbar, explorerProcessId, out var owners))
                {
                    error = true;
                    continue;
                }
                var candidates = new List<(string Name, TrayRegisteredIcon Registration)>();
                TrayIconBounds? chevron = null;
                if (!WithAccessible(toolbar, accessible =>
                {
                    // A child count above 256 is cut to 256, and MSAA child ids run from 1 to
                    // count inclusive.
                    int count = Math.Min(accessible.get_accChildCount(), MaximumButtons);
                    for (int child = 1; child <= count; child++)
                    {
                        // ToInt turns an unrecognised VARIANT into 0, and 0 never equals the
                        // push-button role, so such children are skipped.
                        if ((ToInt(accessible.get_accState(child)) & StateInvisible) != 0
                            || ToInt(accessible.get_accRole(child)) != RolePushButton) continue;
                        string name = accessible.get_accName(child) ?? "";
                        accessible.accLocation(out int left, out int top, out int width, out int height, child);
                        // Negative widths and heights are clamped to 0 so the Rect constructor
                        // does not throw.
                        var bounds = new Rect(left, top, Math.Max(0, width), Math.Max(0, height));
                        // The chevron is only recorded for filtering and never becomes an entry;
                        // if several children match, the last one is kept.
                        if (TrayAccessibleFilterRules.IsOverflowChevronName(name))
                        {
                            chevron = ToIconBounds(bounds);
                            continue;
                        }
                        // MSAA children are numbered from 1 in toolbar button order.
                        if (child - 1 >= owners.Length || owners[child - 1].Owner == 0) continue;
                        // For example, child 3 pairs with owners[2]. An Owner of 0 means that
                        // button's data could not be read.
                        var (owner, iconId) = owners[child - 1];
                        uint processId = DockNativeMethods.ProcessIdOf(owner);
                        // The owner window no longer maps to a process, so the icon cannot be tied
                        // to an app.
                        if (processId == 0) continue;
                        if (name.Length > 4096) name = name[..4096];
                        // This path has no icon GUID, so Guid.Empty is recorded and the icon is
                        // identified by owner window and icon id.
                        candidates.Add((name, new TrayRegisteredIcon(owner, processId, iconId, Guid.Empty, bounds)));
                    }
                }))
                {
                    error = true;
                    continue;
                }
                // Buttons sharing a slot, or sitting on the chevron, cannot be told apart on screen.
                foreach (var (name, registration) in TrayAccessibleFilterRules.FilterExclusiveTaskbarCandidates(
                             candidates, candidate => ToIconBounds(candidate.Registration.Bounds), chevron))
                {
                    // A key already seen on an earlier toolbar is not added again.
                    if (!seen.Add(registration.Key)) continue;
                    entries.Add(new TrayEntry(registration.Key, name, source, explorerProcessId, null!, registration));
                }
            }
            catch (Exception exception) when (IsRecoverableAccessibilityFailure(exception) || exception is ArgumentException)
            {
                // ArgumentException is also treated as recoverable here. Any other exception
                // propagates to the caller.
                error = true;
            }
        }
        return entries;
    }

    /// <summary>
    /// Clicks (or right-clicks, for the context menu) the live toolbar button that still belongs to
    /// the registered owner window and icon id.
    /// </summary>
    internal static string Invoke(
        TrayRegisteredIcon registration, uint explorerProcessId, bool contextMenu, CancellationToken token)
    {
        // Returns a status string rather than throwing for the expected failures, and the
        // cancellation status names the requested action.
        string cancelled = contextMenu ? "cancelled-before-context" : "cancelled-before-invoke";
        if (token.IsCancellationRequested) return cancelled;
        // The stored owner window must still belong to the same process id, otherwise the app has
        // exited or the handle now refers to some other window.
        if (registration.Owner == 0 || DockNativeMethods.ProcessIdOf(registration.Owner) != registration.ProcessId)
            return "element-unavailable";
        nint taskbar = Native.FindWindowW("Shell_TrayWnd", null);
        // A taskbar in a different Explorer process means the shell restarted, so the registration
        // no longer applies.
        if (taskbar == 0 || DockNativeMethods.ProcessIdOf(taskbar) != explorerProcessId) return "element-unavailable";
        try
        {
            foreach (var (toolbar, _) in FindToolbars(taskbar, explorerProcessId))
            {
                if (!TryReadButtonOwners(toolbar, explorerProcessId, out var owners)) continue;
                // The button is matched by owner and icon id because its index can change as icons
                // are added or removed.
                int index = Array.FindIndex(owners, button =>
                    button.Owner == registration.Owner && button.IconId == registration.IconId);
                if (index < 0) continue;
                Rect bounds = Rect.Empty;
                if (!WithAccessible(toolbar, accessible =>
                    {
                        // The MSAA child id is the toolbar index plus one.
                        accessible.accLocation(out int left, out int top, out int width, out int height, index + 1);
                        // A zero-size location leaves bounds empty, which is reported as
                        // invoke-unavailable.
                        if (width > 0 && height > 0) bounds = new Rect(left, top, width, height);
                    }) || bounds.IsEmpty)
                    return "invoke-unavailable";
                // Aims at the button's center. For example, Left 100 with Width 24 gives X = 112.
                var point = new DockNativeMethods.NativePoint
                {
                    X = (int)Math.Round(bounds.Left + bounds.Width / 2),
                    Y = (int)Math.Round(bounds.Top + bounds.Height / 2)
                };
                if (!Native.ScreenToClient(toolbar, ref point)) return "invoke-unavailable";
                // Packs the client point into lParam with X in the low word and Y in the high
                // word, each masked to 16 bits. For example, X 12 and Y 20 give 0x0014000C.
                nint position = unchecked(((point.Y & 0xFFFF) << 16) | (point.X & 0xFFFF));
                if (token.IsCancellationRequested) return cancelled;
                // The shell may have restarted while the button was located.
                if (DockNativeMethods.ProcessIdOf(toolbar) != explorerProcessId) return "element-unavailable";
                // The icon's app opens its window or menu from Explorer's notification, which
                // needs the right to take the foreground.
                DockNativeMethods.AllowSetForegroundWindow(registration.ProcessId);
                // The button-up message is only posted if posting the button-down succeeded.
                // Posting does not wait for the toolbar to handle either message.
                bool posted = contextMenu
                    ? DockNativeMethods.PostMessageW(toolbar, Native.WmRButtonDown, 0x0002, position)
                      && DockNativeMethods.PostMessageW(toolbar, Native.WmRButtonUp, 0, position)
                    : DockNativeMethods.PostMessageW(toolbar, Native.WmLButtonDown, 0x0001, position)
                      && DockNativeMethods.PostMessageW(toolbar, Native.WmLButtonUp, 0, position);
                if (!posted) return "invoke-unavailable";
                // Only the first toolbar holding the button is clicked, and the method returns
                // right after that.
                return contextMenu ? "context-requested" : "invoked";
            }
        }
        catch (Exception exception) when (IsRecoverableAccessibilityFailure(exception) || exception is ArgumentException)
        {
            // The exception's type name becomes the status string.
            return exception.GetType().Name;
        }
        // No toolbar held a button with this owner and icon id.
        return "element-unavailable";
    }

    private static IEnumerable<(nint Toolbar, string Source)> FindToolbars(nint taskbar, uint explorerProcessId)
    {
        // Each step searches only when the previous window was found, going from Shell_TrayWnd to
        // TrayNotifyWnd, then SysPager, then ToolbarWindow32.
        nint notify = NativeMethods.FindWindowExW(taskbar, 0, "TrayNotifyWnd", null);
        nint pager = notify == 0 ? 0 : NativeMethods.FindWindowExW(notify, 0, "SysPager", null);
        nint toolbar = pager == 0 ? 0 : NativeMethods.FindWindowExW(pager, 0, "ToolbarWindow32", null);
        // A toolbar is only used if it belongs to the expected Explorer process.
        if (toolbar != 0 && DockNativeMethods.ProcessIdOf(toolbar) == explorerProcessId) yield return (toolbar, "taskbar");
        // The overflow window is only looked up, never created, so it is yielded only when it
        // already exists. The iterator runs lazily, step by step as the caller enumerates it.
        nint overflow = Native.FindWindowW("NotifyIconOverflowWindow", null);
        nint overflowToolbar = overflow == 0 ? 0 : NativeMethods.FindWindowExW(overflow, 0, "ToolbarWindow32", null);
        if (overflowToolbar != 0 && DockNativeMethods.ProcessIdOf(overflowToolbar) == explorerProcessId)
            yield return (overflowToolbar, "existing-overflow");
    }

    private static bool WithAccessible(nint window, Action<IAccessibleObject> read)
    {
        var interfaceId = AccessibleInterfaceId;
        // A nonzero HRESULT or a null object means the window exposes no accessible object.
        int result = Native.AccessibleObjectFromWindow(window, ObjectIdClient, ref interfaceId, out object accessible);
        if (result != 0 || accessible is null) return false;
        try
        {
            // If the returned object does not support the interface, the result is false rather
            // than an InvalidCastException.
            if (accessible is not IAccessibleObject typed) return false;
            read(typed);
            return true;
        }
        finally
        {
            // The COM reference is released even when read throws, and the exception still reaches
            // the caller's catch.
            Marshal.ReleaseComObject(accessible);
        }
    }

    /// <summary>
    /// Reads each button's owner window and icon id from the toolbar's button data in Explorer:
    /// TB_GETBUTTON fills a TBBUTTON in Explorer's memory, and its dwData points at the tray
    /// record, which starts with the owner window and the icon id.
    /// </summary>
    private static bool TryReadButtonOwners(nint toolbar, uint explorerProcessId, out (nint Owner, uint IconId)[] owners)
    {
        // On any failure owners stays empty, and Read then skips the toolbar.
        owners = [];
        // The layouts below are the 64-bit ones; Explorer and this process share the bitness.
        if (nint.Size != 8 || toolbar == 0) return false;
        // Waits at most 500 milliseconds. A zero return means the send failed or timed out.
        if (DockNativeMethods.SendMessageTimeoutW(toolbar, Native.TbButtonCount, 0, 0, Native.SmtoAbortIfHung, 500, out nint countResult) == 0)
            return false;
        // A negative reply becomes 0 and anything above 256 becomes 256.
        int count = (int)Math.Clamp((long)countResult, 0, MaximumButtons);
        // PROCESS_VM_OPERATION | PROCESS_VM_READ
        nint process = DockNativeMethods.OpenProcess(0x0008 | 0x0010, false, explorerProcessId);
        if (process == 0) return false;
        nint remote = 0;
        try
        {
            // MEM_COMMIT | MEM_RESERVE, PAGE_READWRITE
            remote = Native.VirtualAllocEx(process, 0, 64, 0x3000, 0x04);
            if (remote == 0) return false;
            // A slot stays (0, 0) when its button cannot be read, and Read treats an Owner of 0 as
            // "skip".
            var result = new (nint, uint)[count];
            var button = new byte[32];
            var record = new byte[16];
            for (int i = 0; i < count; i++)
            {
                // A zero result from TB_GETBUTTON means no button was copied for this index.
                if (DockNativeMethods.SendMessageTimeoutW(toolbar, Native.TbGetButton, i, remote, Native.SmtoAbortIfHung, 500, out nint got) == 0
                    || got == 0
                    || !Native.ReadProcessMemory(process, remote, button, 32, out _)) continue;
                // TBBUTTON: iBitmap, idCommand, fsState, fsStyle, 6 reserved bytes, dwData at 16.
                nint data = (nint)BitConverter.ToInt64(button, 16);
                if (data == 0 || !Native.ReadProcessMemory(process, data, record, 16, out _)) continue;
                // Reads the owner handle as 64 bits at offset 0 and the icon id as 32 bits at
                // offset 8.
                result[i] = ((nint)BitConverter.ToInt64(record, 0), BitConverter.ToUInt32(record, 8));
            }
            // A partially read array still counts as success, and unreadable buttons are left as
            // zero slots.
            owners = result;
            return true;
        }
        finally
        {
            // MEM_RELEASE
            if (remote != 0) Native.VirtualFreeEx(process, remote, 0, 0x8000);
            DockNativeMethods.CloseHandle(process);
        }
    }

    /// <summary>
    /// Role and state come back as boxed VARIANT integers. A uint is reinterpreted bit for bit, so
    /// 0xFFFFFFFF becomes -1. Null and any other type give 0.
    /// </summary>
    private static int ToInt(object? value) => value switch
    {
        int number => number,
        uint number => unchecked((int)number),
        short number => number,
        _ => 0
    };

    /// <summary>
    /// An empty Rect becomes the default TrayIconBounds, because an empty Rect's infinite
    /// coordinates must not reach the bounds type.
    /// </summary>
    private static TrayIconBounds ToIconBounds(Rect bounds) =>
        bounds.IsEmpty ? default : new TrayIconBounds(bounds.Left, bounds.Top, bounds.Width, bounds.Height);
}
