/*
 * Reads the notification-area icons that the taskbar process exposes through UI Automation, builds
 * panel entries with thumbnails from them, and clicks an icon or opens its context menu on
 * request. Read walks the taskbar and overflow windows of the process that owns Shell_TrayWnd and
 * keeps NotifyItemIcon elements keyed by runtime id. When no taskbar element is found, it falls
 * back to TrayAccessibleIcons. ReadSnapshot filters that read through SelectSnapshotEntries, joins
 * artwork and feeds SnapshotCache. Every action passes through RunActionAsync, which lets one
 * action run at a time under a timeout. Overflow binding capture runs at most one task at a time,
 * and a shared generation counter lets a newer start or InvalidateOverflowBindingCapture stop an
 * older capture.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Automation;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32.SafeHandles;
using NorroTia.App.Dock;
using NorroTia.Core.Dock;
using NorroTia.Core.TopBar;

namespace NorroTia.App.Tray;

internal static class TrayReader
{
    /// <summary>
    /// Cap on entries in one snapshot; taskbar entries are ordered first, so overflow entries are
    /// the ones dropped past 128.
    /// </summary>
    private const int MaximumSnapshotEntries = 128;
    /// <summary>
    /// Longest side of a thumbnail in pixels; larger icons are scaled down, smaller ones keep their
    /// size.
    /// </summary>
    private const int MaximumThumbnailDimension = 64;
    /// <summary>
    /// The running or last overflow capture, read and replaced only under OverflowCaptureGate; a
    /// new capture starts only once this one has completed.
    /// </summary>
    private static Task? _overflowCaptureTask;
    /// <summary>
    /// Bumped by every new capture and by InvalidateOverflowBindingCapture; a capture keeps working
    /// only while the value still equals the one it started with.
    /// </summary>
    private static long _overflowCaptureGeneration;
    /// <summary>
    /// 1 while an action started by RunActionAsync is running and 0 otherwise; set by
    /// CompareExchange and cleared when the action itself returns.
    /// </summary>
    private static int _invoking;

    internal static readonly TimeSpan OperationTimeout = TimeSpan.FromSeconds(8);
    /// <summary>
    /// The cache is given the taskbar process id reader and ReadSnapshot as its snapshot builder.
    /// </summary>
    private static readonly TraySnapshotCache SnapshotCache = new(ReadExplorerProcessId, ReadSnapshot);
    private static readonly object OverflowCaptureGate = new();

    internal static TrayPanelEntry[]? CachedSnapshot => SnapshotCache.CachedSnapshot;
    /// <summary>
    /// WarmSnapshotAsync reads through the cache without force, while the two methods below pass
    /// force: true; both entry-returning methods yield null when no snapshot was built.
    /// </summary>
    internal static async Task<TrayPanelEntry[]?> WarmSnapshotAsync() => (await SnapshotCache.ReadAsync().ConfigureAwait(false))?.Entries;
    internal static async Task<TrayPanelEntry[]?> RefreshSnapshotAsync() => (await ReadSnapshotAsync().ConfigureAwait(false))?.Entries;
    internal static Task<TraySnapshot?> ReadSnapshotAsync() => SnapshotCache.ReadAsync(force: true);

    /// <summary>
    /// Reads the tray, keeps the selection only if every entry came from the current taskbar
    /// process, loads artwork for it and builds one panel entry per selected entry. Returns null
    /// when the selection is rejected or one of the listed automation, COM, IO, argument or support
    /// exceptions is thrown.
    /// </summary>
    private static TraySnapshot? ReadSnapshot()
    {
        try
        {
            TrayRead read = Read();
            TrayEntry[]? selected = SelectSnapshotEntries(read);
            if (selected is null) return null;
            // The previous snapshot's entries by identity, so an unchanged icon can keep its old
            // bitmap object; a duplicate identity throws ArgumentException, which the catch below
            // turns into null.
            Dictionary<TrayIdentity, TrayPanelEntry>? previousEntries = CachedSnapshot?.ToDictionary(entry => entry.Identity);
            TrayIconArtwork.LoadResult artwork = TrayIconArtwork.LoadWithDiagnostics(selected);
            IReadOnlyDictionary<string, TrayIconArtwork.Artwork> artworks = artwork.Artworks;
            var built = new TrayPanelEntry[selected.Length];
            for (int i = 0; i < selected.Length; i++)
            {
                TrayEntry entry = selected[i];
                BitmapSource? thumbnail = null;
                artworks.TryGetValue(entry.Key, out TrayIconArtwork.Artwork? entryArtwork);
                if (entryArtwork?.Image is { } image)
                {
                    // CreateThumbnail hands this bitmap back when the new pixels match it byte for
                    // byte.
                    BitmapSource? previous = previousEntries?.GetValueOrDefault(entry.Identity)?.Thumbnail;
                    thumbnail = CreateThumbnail(image, previous);
                }
                // The owner process comes from the artwork first and from the MSAA registration
                // only when the artwork gives 0; it stays 0 when neither has one.
                uint ownerProcessId = entryArtwork?.OwnerProcessId ?? 0;
                if (ownerProcessId == 0 && entry.Registration is { } registration && registration.ProcessId > 0)
                {
                    ownerProcessId = registration.ProcessId;
                }
                // A name from the artwork wins over the automation name.
                built[i] = new TrayPanelEntry(entry.Identity, entryArtwork?.Name ?? entry.Name, entry.Source, thumbnail,
                    entryArtwork?.ActivationOwner, ownerProcessId, entryArtwork?.ExecutablePath);
            }
            // Only overflow surfaces of the current taskbar process count; one surface with an
            // error is enough to set overflowError.
            SurfaceReport[] overflowSurfaces = read.Report.Surfaces
                .Where(surface => surface.Source == "existing-overflow" && surface.ProcessId == read.ExplorerProcessId)
                .ToArray();
            bool overflowError = overflowSurfaces.Any(surface => surface.Error is not null);
            // TrayOverflowBootstrapRules decides how "a surface exists" and "a surface failed"
            // combine into readability.
            bool overflowReadable = TrayOverflowBootstrapRules.IsOverflowReadable(
                overflowSurfaces.Length > 0, overflowError);
            return new TraySnapshot(read.ExplorerProcessId, built, overflowReadable, overflowError,
                artwork.UnmatchedRegisteredKeys, artwork.HasUnresolvedOverflowArtwork);
        }
        catch (Exception exception) when (
            exception is ElementNotAvailableException or InvalidOperationException
            or COMException or ArgumentException or NotSupportedException or IOException)
        {
            return null;
        }
    }

    /// <summary>
    /// Returns null when the process id is 0 or any entry came from another process, so one
    /// snapshot never mixes processes. Otherwise it returns up to 128 entries, taskbar first.
    /// </summary>
    internal static TrayEntry[]? SelectSnapshotEntries(TrayRead read)
    {
        if (read.ExplorerProcessId == 0 || read.Entries.Any(entry => entry.ExplorerProcessId != read.ExplorerProcessId))
            return null;
        // OrderBy is stable, so entries keep their read order within each group; for example,
        // overflow A, taskbar B, overflow C gives B, A, C.
        TrayEntry[] entries = [.. read.Entries.OrderBy(entry => entry.Source == "taskbar" ? 0 : 1).Take(MaximumSnapshotEntries)];
        if (entries.Length > 0) return entries;
        // An empty read is only accepted as an empty tray when a Shell_TrayWnd surface of this
        // process read without error and no surface of this process has an error; otherwise null
        // tells a failed read apart from an empty tray.
        SurfaceReport[] surfaces = read.Report.Surfaces.Where(surface => surface.ProcessId == read.ExplorerProcessId).ToArray();
        return surfaces.Any(surface => surface.Class == "Shell_TrayWnd" && surface.Error is null) &&
               surfaces.All(surface => surface.Error is null)
            ? [] : null;
    }

    /// <summary>
    /// Scales the image so its longest side is at most 64 pixels, converts it to premultiplied BGRA
    /// and copies out the pixels. It returns previous when the sizes and bytes match, or a new
    /// frozen 96 DPI bitmap otherwise.
    /// </summary>
    private static BitmapSource CreateThumbnail(BitmapSource image, BitmapSource? previous)
    {
        // For example, 256×128 gives min(1, 64/256) = 0.25 and a 64×32 thumbnail, while 32×32
        // gives min(1, 2) = 1 and is used unscaled.
        double scale = Math.Min(1, MaximumThumbnailDimension / (double)Math.Max(image.PixelWidth, image.PixelHeight));
        var normalized = new FormatConvertedBitmap(
            scale < 1
                ? new TransformedBitmap(image, new ScaleTransform(scale, scale))
                : image,
            PixelFormats.Pbgra32,
            null,
            0);
        // Pbgra32 has 4 bytes per pixel; a 64×32 thumbnail has a 256-byte stride and an 8192-byte
        // buffer.
        int stride = normalized.PixelWidth * 4;
        byte[] pixels = new byte[stride * normalized.PixelHeight];
        normalized.CopyPixels(pixels, stride, 0);
        if (previous is not null && previous.PixelWidth == normalized.PixelWidth &&
            previous.PixelHeight == normalized.PixelHeight)
        {
            byte[] previousPixels = new byte[pixels.Length];
            // Previous thumbnails are made by this method, so they share the Pbgra32 layout and
            // this stride.
            previous.CopyPixels(previousPixels, stride, 0);
            if (pixels.AsSpan().SequenceEqual(previousPixels)) return previous;
        }
        var source = BitmapSource.Create(
            normalized.PixelWidth, normalized.PixelHeight, 96, 96,
            PixelFormats.Pbgra32, null, pixels, stride);
        // Freezing lets the bitmap be used on threads other than the one that made it.
        source.Freeze();
        return source;
    }

    /// <summary>
    /// Finds the taskbar process from Shell_TrayWnd, gathers the taskbar and overflow windows of
    /// that process and searches each window's automation roots for tray buttons. An element
    /// becomes an entry only if it belongs to that process, has the NotifyItemIcon id and one of
    /// the two tray class names, supports Invoke and is enabled. Failures are stored on each
    /// window's surface report instead of being thrown.
    /// </summary>
    internal static TrayRead Read(bool diagnostics = false)
    {
        var surfaces = new List<SurfaceReport>();
        var entries = new List<TrayEntry>();
        // Diagnostics needs every element to record probes; otherwise the search is narrowed to
        // NotifyItemIcon, and the checks below still apply in both modes.
        var condition = diagnostics
            ? Condition.TrueCondition
            : new PropertyCondition(AutomationElement.AutomationIdProperty, "NotifyItemIcon");
        IntPtr taskbar = Native.FindWindowW("Shell_TrayWnd", null);
        // Every window and element must match this id.
        Native.GetWindowThreadProcessId(taskbar, out uint explorerProcessId);
        var windows = new List<IntPtr>();
        Native.EnumWindows((window, _) =>
        {
            string className = Native.ClassName(window);
            if (className == "Shell_TrayWnd" || className == "Shell_SecondaryTrayWnd" ||
                className == "TopLevelWindowForOverflowXamlIsland" || className == "NotifyIconOverflowWindow") windows.Add(window);
            return true;
        }, 0);
        // The main taskbar window is added in case enumeration did not return it.
        if (taskbar != 0 && !windows.Contains(taskbar)) windows.Add(taskbar);
        foreach (IntPtr window in windows)
        {
            string className = Native.ClassName(window);
            Native.GetWindowThreadProcessId(window, out uint processId);
            // Windows of other processes are skipped, and so is every window when no taskbar
            // process id was found.
            if (processId != explorerProcessId || processId == 0) continue;
            // Any class name containing "Overflow" marks an overflow surface, and the rest are
            // taskbar surfaces.
            string source = className.Contains("Overflow", StringComparison.Ordinal) ? "existing-overflow" : "taskbar";
            // When the taskbar window itself is disabled, disabled icons on it are still accepted
            // by the enabled check below.
            bool invokeFallback = source == "taskbar" && !NorroTia.App.Interop.DockNativeMethods.IsWindowEnabled(window);
            var children = new List<ChildReport>();
            // Up to 32 same-process child windows, shared by the diagnostic report and the
            // automation roots.
            List<IntPtr> shellChildren = GetShellChildren(window, explorerProcessId);
            if (diagnostics)
            {
                children.Add(ReadWindow(window));
                children.AddRange(shellChildren.Select(ReadWindow));
            }
            var probes = new List<ProbeNode>();
            var seenKeys = new HashSet<string>();
            // Set only in diagnostics; when it is null, the comparison below is false and no
            // probes are recorded.
            var seenDiagnosticRuntimeIds = diagnostics ? new HashSet<string>() : null;
            string? error = null;
            foreach (IntPtr root in GetAutomationRoots(window, shellChildren))
            {
                try
                {
                    AutomationElementCollection found = AutomationElement.FromHandle(root)
                        .FindAll(TreeScope.Descendants, condition);
                    // At most 512 matches are examined per root.
                    for (int i = 0; i < Math.Min(found.Count, 512); i++)
                    {
                        try
                        {
                            AutomationElement element = found[i];
                            int[] runtimeId = element.GetRuntimeId();
                            // Only runtime ids of 1 to 64 ints are kept; the key joins them with
                            // dots, so [42, 7, 3] becomes "42.7.3".
                            if (runtimeId.Length is < 1 or > 64) continue;
                            string key = string.Join(".", runtimeId);
                            // seenKeys is per window and gets only accepted keys. The check
                            // against entries below also drops duplicates across windows.
                            if (seenKeys.Contains(key)) continue;
                            AutomationElement.AutomationElementInformation current = element.Current;
                            if (seenDiagnosticRuntimeIds?.Contains(key) == false)
                            {
                                string[] patterns = [.. element.GetSupportedPatterns().Select(p => p.ProgrammaticName)];
                                probes.Add(new ProbeNode(current.Name, current.AutomationId, current.ClassName,
                                    current.ControlType.ProgrammaticName, current.IsOffscreen,
                                    current.IsEnabled, patterns));
                                seenDiagnosticRuntimeIds!.Add(key);
                            }
                            // The process, id and class checks are repeated here because
                            // diagnostics mode matched every element.
                            if (current.ProcessId != explorerProcessId || current.AutomationId != "NotifyItemIcon" ||
                                (current.ClassName is not "SystemTray.NotifyIconView" and not "SystemTray.NormalButton")) continue;
                            if (!element.TryGetCurrentPattern(InvokePattern.Pattern, out object? pattern) ||
                                (!current.IsEnabled && !invokeFallback)) continue;
                            // When the same element shows up under two windows, the first window
                            // keeps it.
                            if (entries.Any(e => e.Key == key)) continue;
                            string name = current.Name;
                            // Names are cut to 4096 characters.
                            if (name.Length > 4096) name = name[..4096];
                            entries.Add(new TrayEntry(key, name, source, explorerProcessId, element));
                            seenKeys.Add(key);
                        }
                        catch (Exception exception) when (IsAccessibilityFailure(exception)) { error = exception.Message; }
                    }
                }
                catch (Exception exception) when (IsAccessibilityFailure(exception)) { error = exception.Message; }
            }
            // One report per window, carrying the last error seen there, since a later error
            // overwrites an earlier one.
            surfaces.Add(new SurfaceReport(source, (int)processId, className, [.. probes], [.. children], error));
        }
        // When UI Automation gave no taskbar icon, TrayAccessibleIcons reads them through MSAA
        // instead. If that read fails, an extra errored surface is added, which makes
        // SelectSnapshotEntries reject a read that is otherwise empty.
        if (taskbar != 0 && !entries.Any(entry => entry.Source == "taskbar"))
        {
            entries.AddRange(TrayAccessibleIcons.Read(taskbar, explorerProcessId, out bool error));
            if (error)
                surfaces.Add(new SurfaceReport("taskbar", (int)explorerProcessId, "MSAA",
                    [], [], "Registered tray buttons could not be read."));
        }
        return new TrayRead(new TrayReport(Environment.OSVersion.Version.ToString(),
            Process.GetCurrentProcess().SessionId, Environment.UserInteractive,
            [.. surfaces], entries.Count, "Actions require live buttons from the current Explorer process. Overflow icons require an existing accessibility surface."),
            [.. entries], explorerProcessId);
    }

    internal static IEnumerable<IntPtr> GetAutomationRoots(IntPtr window, uint explorerProcessId) =>
        GetAutomationRoots(window, GetShellChildren(window, explorerProcessId));

    /// <summary>
    /// Yields the window itself first, then only those children whose class is the input-site
    /// window class.
    /// </summary>
    private static IEnumerable<IntPtr> GetAutomationRoots(IntPtr window, IEnumerable<IntPtr> children)
    {
        yield return window;
        foreach (IntPtr child in children)
            if (Native.ClassName(child) == "Windows.UI.Input.InputSite.WindowClass") yield return child;
    }

    private static List<IntPtr> GetShellChildren(IntPtr window, uint explorerProcessId)
    {
        var children = new List<IntPtr>();
        Native.EnumChildWindows(window, (child, _) =>
        {
            Native.GetWindowThreadProcessId(child, out uint processId);
            if (processId == explorerProcessId) children.Add(child);
            // Returning false once 32 children are collected stops the enumeration.
            return children.Count < 32;
        }, 0);
        return children;
    }

    /// <summary>
    /// Diagnostics only: lists up to 32 raw-view children as "class|id|name" and asks MSAA for the
    /// child count. A UI Automation exception skips the MSAA step and puts its message in
    /// msaaError.
    /// </summary>
    private static ChildReport ReadWindow(IntPtr window)
    {
        var observed = new List<string>();
        int? msaa = null;
        string? msaaError = null;
        try
        {
            var root = AutomationElement.FromHandle(window);
            TreeWalker walker = TreeWalker.RawViewWalker;
            AutomationElement? child = walker.GetFirstChild(root);
            while (child is not null && observed.Count < 32)
            {
                AutomationElement.AutomationElementInformation current = child.Current;
                observed.Add($"{current.ClassName}|{current.AutomationId}|{current.Name}");
                child = walker.GetNextSibling(child);
            }
            var iidAccessible = new Guid("618736E0-3C3D-11CF-810C-00AA00389B71");
            int accessibleHresult = Native.AccessibleObjectFromWindow(window, unchecked((uint)-4),
                ref iidAccessible, out object accessible);
            if (accessibleHresult == 0 && accessible is IAccessibleDispatch dispatch)
            {
                msaa = dispatch.ChildCount;
                // The COM object is released only on the path where it was obtained as the
                // expected interface.
                Marshal.ReleaseComObject(accessible);
            }
            else msaaError = $"MSAA HRESULT=0x{accessibleHresult:X8}";
        }
        catch (Exception exception) when (exception is ElementNotAvailableException or InvalidOperationException or COMException) { msaaError = exception.Message; }
        return new ChildReport($"0x{window:X}", Native.ClassName(window), Native.IsWindowVisible(window), [.. observed], msaa, msaaError);
    }

    /// <summary>
    /// Takes a forced snapshot, allowing 2 seconds, and asks TrayAttentionMatchRules for the one
    /// entry matching the target processes, where a negative index means none or several. It then
    /// re-reads the tray on a worker thread and returns the entry only if a fresh entry with the
    /// same identity still verifies against those processes, again within 2 seconds. A timeout from
    /// WaitAsync surfaces as TimeoutException to the caller.
    /// </summary>
    private static async Task<TrayPanelEntry?> ResolveVerifiedUniqueEntryAsync(
        IReadOnlySet<uint> targetProcessIds, CancellationToken token)
    {
        TraySnapshot? snapshot = await ReadSnapshotAsync()
            .WaitAsync(TimeSpan.FromSeconds(2), token);
        if (snapshot?.Entries is not { Length: > 0 } entries || token.IsCancellationRequested)
            return null;
        int selectedIndex = TrayAttentionMatchRules.FindUniqueTargetIndex(
            entries.Select((entry, index) => new TrayAttentionCandidate(
                index, entry.OwnerProcessId, entry.ExecutablePath)).ToArray(),
            targetProcessIds);
        if (selectedIndex < 0) return null;
        TrayPanelEntry selected = entries[selectedIndex];
        return await Task.Run(() =>
        {
            // A changed taskbar process makes the old identity meaningless, so verification fails
            // before any re-read.
            if (token.IsCancellationRequested || !IsCurrentExplorer(selected.Identity.ExplorerProcessId))
                return false;
            TrayEntry? fresh = SelectSnapshotEntries(Read())?.FirstOrDefault(entry =>
                entry.Identity == selected.Identity);
            return fresh is not null &&
                TrayIconArtwork.VerifyEntryBelongsToProcesses(fresh, targetProcessIds);
        }, token).WaitAsync(TimeSpan.FromSeconds(2), token) && !token.IsCancellationRequested
            ? selected : null;
    }

    /// <summary>
    /// Allows at most 16 non-zero target processes, in set enumeration order, to take the
    /// foreground; zero ids are skipped and do not count.
    /// </summary>
    private static void GrantForegroundPermission(IReadOnlySet<uint> targetProcessIds)
    {
        int grants = 0;
        foreach (uint processId in targetProcessIds)
        {
            if (processId == 0)
                continue;
            NorroTia.App.Interop.DockNativeMethods.AllowSetForegroundWindow(processId);
            if (++grants >= 16) return;
        }
    }

    /// <summary>
    /// Checks once at once, then polls at DirectTrayWakePollInterval until the deadline or
    /// cancellation, and returns the first window found or 0. Task.Delay throws
    /// OperationCanceledException when the token is cancelled.
    /// </summary>
    private static async Task<IntPtr> WaitForShownWindowAsync(
        IReadOnlySet<uint> targetProcessIds, TimeSpan timeout, CancellationToken token)
    {
        IntPtr hwnd = WindowCommandService.FindShownWindow(targetProcessIds);
        if (hwnd != 0) return hwnd;
        int pollMs = (int)TrayAppRevealRules.DirectTrayWakePollInterval.TotalMilliseconds;
        // TickCount64 does not wrap, so the deadline comparison holds for long waits.
        long deadline = Environment.TickCount64 + (long)timeout.TotalMilliseconds;
        while (Environment.TickCount64 < deadline && !token.IsCancellationRequested)
        {
            await Task.Delay(pollMs, token);
            if ((hwnd = WindowCommandService.FindShownWindow(targetProcessIds)) != 0)
                return hwnd;
        }
        // One last look catches a window that appeared after the final poll.
        return WindowCommandService.FindShownWindow(targetProcessIds);
    }

    /// <summary>
    /// Wakes an app that runs only in the tray: the one icon verified to belong to the target
    /// processes is clicked and the window it shows is returned; 0 when there is no single icon,
    /// the click failed or no window showed within the timeout.
    /// </summary>
    internal static async Task<IntPtr> RevealAppAsync(
        IReadOnlySet<uint> targetProcessIds, TimeSpan timeout, CancellationToken token)
    {
        TrayPanelEntry? entry = await ResolveVerifiedUniqueEntryAsync(targetProcessIds, token);
        if (entry is null) return 0;
        // Permission is granted before the click so that the process woken by it may bring its
        // window forward.
        GrantForegroundPermission(targetProcessIds);
        // No activateApp is passed, so InvokeAsync skips its activation step and goes straight to
        // the MSAA registration or the Invoke pattern.
        if (await InvokeAsync(entry.Identity, cancellation: token, displayedEntry: entry) != "invoked") return 0;
        return await WaitForShownWindowAsync(targetProcessIds, timeout, token);
    }

    /// <summary>
    /// Runs inside RunActionAsync, so it fails fast with "action-in-progress" while another action
    /// runs. It re-reads the tray and requires the identity to still name one live element of the
    /// same taskbar process. It then tries, in order, the context menu, the activateApp callback,
    /// the MSAA registration and the UI Automation Invoke pattern. The result is a status string,
    /// or an exception type name for the caught failures.
    /// </summary>
    internal static Task<string> InvokeAsync(
        TrayIdentity identity, bool contextMenu = false, CancellationToken cancellation = default,
        Func<TrayActivationOwner, CancellationToken, Task<bool?>>? activateApp = null,
        TrayPanelEntry? displayedEntry = null, TrayMenuAnchor? menuAnchor = null) =>
        RunActionAsync(async token =>
        {
            // Any context-menu placement still pending from an earlier request is cancelled first.
            TrayContextMenuPlacement.CancelPending();
            try
            {
                if (token.IsCancellationRequested || !IsCurrentExplorer(identity.ExplorerProcessId)) return "element-unavailable";
                TrayEntry[] entries = Read().Entries;
                // Two entries with the same identity make SingleOrDefault throw
                // InvalidOperationException, which is returned as its type name.
                TrayEntry? fresh = entries.SingleOrDefault(entry => entry.Identity == identity);
                if (fresh is null || token.IsCancellationRequested) return "element-unavailable";
                AutomationElement? element = fresh.Element;
                int[]? runtimeId = null;
                if (element is not null)
                {
                    runtimeId = element.GetRuntimeId();
                    AutomationElement.AutomationElementInformation current = element.Current;
                    // Registration-based entries have no element and skip this check.
                    if (current.ProcessId != identity.ExplorerProcessId || string.Join(".", runtimeId) != identity.RuntimeId)
                        return "element-unavailable";
                }
                if (contextMenu)
                {
                    // A menu owner is resolved only when the caller gave an anchor.
                    TrayActivationOwner? menuOwner = menuAnchor is null ? null
                        : TrayIconArtwork.ResolveContextMenuOwner(fresh, displayedEntry, entries);
                    return await TrayContextMenuPlacement.InvokeAsync(menuOwner, menuAnchor, () =>
                    {
                        if (token.IsCancellationRequested) return "cancelled-before-context";
                        if (fresh.Registration is { } registration)
                            return TrayAccessibleIcons.Invoke(registration, identity.ExplorerProcessId, true, token);
                        if (runtimeId is null) return "element-unavailable";
                        SafeWaitHandle waitHandle = token.WaitHandle.SafeWaitHandle;
                        if (token.IsCancellationRequested) return "cancelled-before-context";
                        // The token's wait handle is passed to the native call, and a negative
                        // HRESULT is returned as text, for example -1 giving
                        // "context-error-0xFFFFFFFF".
                        int hr = Native.NorroTiaTrayShowContextMenu(runtimeId, runtimeId.Length,
                            identity.ExplorerProcessId, waitHandle);
                        return hr < 0 ? $"context-error-0x{hr:X8}" : "context-requested";
                    }, token);
                }
                // The callback is used only when the displayed entry's activation owner verifies
                // against the fresh entry. A null answer falls through to clicking the icon.
                if (activateApp is not null && displayedEntry is not null &&
                    TrayIconArtwork.VerifyActivationOwner(displayedEntry, fresh) is { } owner)
                {
                    if (!IsCurrentExplorer(identity.ExplorerProcessId) || token.IsCancellationRequested)
                        return "cancelled-before-invoke";
                    bool? activation = await activateApp(owner, token);
                    if (activation.HasValue) return activation.Value ? "invoked" : "activation-failed";
                }
                if (token.IsCancellationRequested) return "cancelled-before-invoke";
                if (fresh.Registration is { } reg)
                    return TrayAccessibleIcons.Invoke(reg, identity.ExplorerProcessId, false, token);
                if (element is null || !element.TryGetCurrentPattern(InvokePattern.Pattern, out object? invokePatternObject) ||
                    invokePatternObject is not InvokePattern invoke) return "invoke-unavailable";
                // The taskbar process and the token are checked again right before clicking, since
                // time has passed since the read.
                if (!IsCurrentExplorer(identity.ExplorerProcessId) || token.IsCancellationRequested) return "cancelled-before-invoke";
                invoke.Invoke();
                return "invoked";
            }
            catch (ElementNotEnabledException) { return "invoke-unavailable"; }
            catch (Exception exception) when (
                exception is ElementNotAvailableException or InvalidOperationException or COMException
                or DllNotFoundException or EntryPointNotFoundException) { return exception.GetType().Name; }
        }, cancellation, OperationTimeout);

    /// <summary>
    /// Lets one action run at a time: a call made while the flag is set returns
    /// "action-in-progress" without running anything. The returned task ends when the action
    /// finishes or when cancellation or the timeout fires, but the flag clears only when the action
    /// itself returns, so a stuck action keeps blocking later ones.
    /// </summary>
    internal static Task<string> RunActionAsync(
        Func<CancellationToken, Task<string>> action, CancellationToken cancellation, TimeSpan timeout)
    {
        if (Interlocked.CompareExchange(ref _invoking, 1, 0) != 0)
            return Task.FromResult("action-in-progress");
        // The linked source is disposed only after the work ends, because the action may still
        // hold its token after the wait has given up.
        var lifetime = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        lifetime.CancelAfter(timeout);
        CancellationToken token = lifetime.Token;
        Task<string> work = Task.Run(async () =>
        {
            try { return await action(token); }
            finally { Volatile.Write(ref _invoking, 0); }
        });
        Task<string> waited = work.WaitAsync(token);
        // Reading Exception marks a fault as observed, so a failed action that nobody awaited
        // still counts as handled.
        _ = work.ContinueWith(completed => { _ = completed.Exception; lifetime.Dispose(); },
            CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        return waited;
    }

    /// <summary>
    /// ElementNotAvailableException plus whatever TrayAccessibleIcons treats as recoverable.
    /// </summary>
    private static bool IsAccessibilityFailure(Exception exception) =>
        exception is ElementNotAvailableException || TrayAccessibleIcons.IsRecoverableAccessibilityFailure(exception);

    /// <summary>
    /// A running capture sees the changed generation at its next validity check and stops.
    /// </summary>
    internal static void InvalidateOverflowBindingCapture() =>
        Interlocked.Increment(ref _overflowCaptureGeneration);

    /// <summary>
    /// Returns the capture still running if there is one, whatever process id it was started with.
    /// Otherwise it bumps the generation and starts a capture that stays valid only while the
    /// generation is unchanged, the token is not cancelled and the overflow window is visible and
    /// owned by the process. A zero id or a cancelled token returns a completed task.
    /// </summary>
    internal static Task StartVisibleOverflowBindingCapture(
        uint explorerProcessId, CancellationToken cancellationToken)
    {
        if (explorerProcessId == 0 || cancellationToken.IsCancellationRequested) return Task.CompletedTask;
        Task task;
        lock (OverflowCaptureGate)
        {
        task = _overflowCaptureTask;
        if (task is not null && !task.IsCompleted) return task;
        long generation = Interlocked.Increment(ref _overflowCaptureGeneration);
        task = _overflowCaptureTask = Task.Run(() => CaptureVisibleOverflowBindingsCore(
            explorerProcessId,
            () => Volatile.Read(ref _overflowCaptureGeneration) == generation &&
                !cancellationToken.IsCancellationRequested && IsVisibleOverflowWindow(explorerProcessId)));
        }
        return task;
    }

    /// <summary>
    /// Collects tray buttons from the visible overflow window much like Read, but checks validity
    /// before each root and element and ignores accessibility failures. It hands the entries to
    /// TrayIconArtwork together with the same validity check.
    /// </summary>
    private static void CaptureVisibleOverflowBindingsCore(uint explorerProcessId, Func<bool> isStillValid)
    {
        if (!isStillValid()) return;
        try
        {
            IntPtr overflow = Native.FindWindowW("TopLevelWindowForOverflowXamlIsland", null);
            if (overflow == 0 || !Native.IsWindowVisible(overflow) ||
                Native.GetWindowThreadProcessId(overflow, out uint owner) == 0 || owner != explorerProcessId) return;
            var condition = new PropertyCondition(AutomationElement.AutomationIdProperty, "NotifyItemIcon");
            var entries = new List<TrayEntry>();
            var seenKeys = new HashSet<string>(StringComparer.Ordinal);
            foreach (IntPtr root in GetAutomationRoots(overflow, explorerProcessId))
            {
                if (!isStillValid()) return;
                try
                {
                    AutomationElementCollection found = AutomationElement.FromHandle(root)
                        .FindAll(TreeScope.Descendants, condition);
                    for (int i = 0; i < Math.Min(found.Count, 512); i++)
                    {
                        if (!isStillValid()) return;
                        try
                        {
                            AutomationElement element = found[i];
                            int[] runtimeId = element.GetRuntimeId();
                            if (runtimeId.Length is < 1 or > 64) continue;
                            string key = string.Join(".", runtimeId);
                            // Unlike in Read, a key is recorded before filtering, so an element
                            // seen once is not checked again under another root.
                            if (!seenKeys.Add(key)) continue;
                            AutomationElement.AutomationElementInformation current = element.Current;
                            // No Invoke-pattern or enabled check is made here, unlike in Read.
                            if (current.ProcessId != explorerProcessId || current.AutomationId != "NotifyItemIcon" ||
                                current.ClassName is not ("SystemTray.NotifyIconView" or "SystemTray.NormalButton")) continue;
                            string name = current.Name;
                            if (name.Length > 4096) name = name[..4096];
                            entries.Add(new TrayEntry(key, name, "existing-overflow", explorerProcessId, element));
                        }
                        catch (Exception exception) when (IsAccessibilityFailure(exception)) { }
                    }
                }
                catch (Exception exception) when (IsAccessibilityFailure(exception)) { }
            }
            // Validity is checked once more, because the scan may have taken long enough for the
            // window to close.
            if (entries.Count > 0 && isStillValid()) TrayIconArtwork.CaptureVisibleOverflowBindings(entries, isStillValid);
        }
        catch (Exception exception) when (IsAccessibilityFailure(exception)) { }
    }

    internal static bool IsVisibleOverflowWindow(uint explorerProcessId)
    {
        if (explorerProcessId == 0) return false;
        // Only the first window of this class that FindWindowW returns is checked.
        IntPtr window = Native.FindWindowW("TopLevelWindowForOverflowXamlIsland", null);
        return window != 0 && Native.IsWindowVisible(window) &&
            Native.GetWindowThreadProcessId(window, out uint owner) != 0 && owner == explorerProcessId;
    }

    /// <summary>
    /// An expected id of 0 never counts as current, so an identity without a process always fails.
    /// </summary>
    private static bool IsCurrentExplorer(uint expectedProcessId) =>
        expectedProcessId != 0 && ReadExplorerProcessId() == expectedProcessId;

    /// <summary>
    /// Returns 0 when there is no taskbar window or the owner lookup fails.
    /// </summary>
    internal static uint ReadExplorerProcessId()
    {
        IntPtr taskbar = Native.FindWindowW("Shell_TrayWnd", null);
        return taskbar != 0 && Native.GetWindowThreadProcessId(taskbar, out uint processId) != 0
            ? processId : 0;
    }
}
