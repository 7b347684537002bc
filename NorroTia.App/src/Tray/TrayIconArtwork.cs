using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using NorroTia.App.Interop;
using NorroTia.Core.TopBar;

namespace NorroTia.App.Tray;

/// <summary>
/// Resolves what stands behind each tray entry: the owning executable and process, a picture of
/// the icon, and an activation owner for apps that are opened through their own window. Owners
/// come from Explorer's per-user notification icon records (executable, first tooltip and a
/// snapshot of the icon), matched to the live tooltip by <see cref="TrayArtworkMatchRules"/>.
/// Entries no record explains fall back to a capture of their on-screen pixels.
/// </summary>
internal static class TrayIconArtwork
{
    private const string NotifyIconSettingsKey = @"Control Panel\NotifyIconSettings";
    private const int MaximumRecords = 512;
    private const int MaximumSnapshotBytes = 512 * 1024;
    private const int MaximumCapturedBindings = 128;
    private const int MaximumCaptureDimension = 128;

    private static readonly object Gate = new();
    private static readonly Dictionary<string, (int Hash, BitmapSource? Image)> DecodedSnapshots = new(StringComparer.Ordinal);
    private static readonly Dictionary<string, BitmapSource?> ExecutableIcons = new(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<string, (string? Product, string? Description)> VersionInfo = new(StringComparer.OrdinalIgnoreCase);
    // Pixels of overflow icons captured while Explorer's overflow flyout was on screen, by
    // Explorer process and entry key, then by Explorer process and label.
    private static readonly Dictionary<(uint ExplorerProcessId, string Key), CapturedBinding> CapturedBindings = [];

    internal sealed record Artwork(
        string? Name,
        BitmapSource? Image,
        uint OwnerProcessId,
        string? ExecutablePath,
        TrayActivationOwner? ActivationOwner);

    internal sealed record LoadResult(
        IReadOnlyDictionary<string, Artwork> Artworks,
        bool HasUnresolvedOverflowArtwork,
        string[] UnmatchedRegisteredKeys);

    private sealed record RegisteredIcon(
        string Key,
        string ExecutablePath,
        string Tooltip,
        byte[]? Snapshot,
        bool IsPromoted);

    private sealed record CapturedBinding(string Label, BitmapSource Image, long CapturedAt);

    private sealed record Resolution(
        RegisteredIcon? Icon,
        string[] MatchedKeys,
        string? ExecutablePath,
        uint OwnerProcessId,
        uint[] ProcessIds);

    /// <summary>
    /// The running processes grouped by image path, with parents, taken once per load.
    /// </summary>
    private sealed class ProcessTable
    {
        private readonly Dictionary<string, List<uint>> _byPath = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<uint, uint> _parents = [];
        private readonly Dictionary<uint, string?> _paths = [];

        internal ProcessTable(IEnumerable<string> executablePaths)
        {
            var wanted = new HashSet<string>(
                executablePaths.Select(path => Path.GetFileName(path)).OfType<string>(), StringComparer.OrdinalIgnoreCase);
            foreach (var (processId, parent, exeFile) in Native.ListProcesses())
            {
                _parents[processId] = parent;
                // Only processes whose file name matches a candidate executable are opened.
                if (!wanted.Contains(exeFile) || DockNativeMethods.ReadProcessPath(processId) is not { } path) continue;
                _paths[processId] = path;
                if (!_byPath.TryGetValue(path, out var list)) _byPath[path] = list = [];
                list.Add(processId);
            }
        }

        private Dictionary<uint, List<string>>? _titles;

        /// <summary>The titles of the processes' top-level windows; all windows are read once per table.</summary>
        internal string[] TitlesOf(uint[] processIds)
        {
            if (_titles is null)
            {
                var titles = _titles = [];
                Native.EnumWindows((window, _) =>
                {
                    var title = DockNativeMethods.ReadTitle(window);
                    if (title.Length == 0) return true;
                    var processId = DockNativeMethods.ProcessIdOf(window);
                    if (!titles.TryGetValue(processId, out var list)) titles[processId] = list = [];
                    list.Add(title);
                    return true;
                }, 0);
            }
            return processIds.SelectMany(processId => _titles.GetValueOrDefault(processId) ?? []).ToArray();
        }

        internal uint[] ProcessesOf(string executablePath) =>
            _byPath.TryGetValue(executablePath, out var list) ? [.. list] : [];

        internal string? PathOf(uint processId)
        {
            if (!_paths.TryGetValue(processId, out var path))
                _paths[processId] = path = DockNativeMethods.ReadProcessPath(processId);
            return path;
        }

        /// <summary>
        /// The instance whose parent is not another instance of the same executable, when there is
        /// exactly one such root; zero otherwise.
        /// </summary>
        internal uint RootOf(uint[] processIds)
        {
            if (processIds.Length == 1) return processIds[0];
            var set = new HashSet<uint>(processIds);
            var roots = processIds.Where(id => !_parents.TryGetValue(id, out var parent) || !set.Contains(parent)).ToArray();
            return roots.Length == 1 ? roots[0] : 0;
        }
    }

    internal static LoadResult LoadWithDiagnostics(IReadOnlyList<TrayEntry> entries)
    {
        RegisteredIcon[] icons = ReadRegisteredIcons();
        var processes = new ProcessTable(icons.Select(icon => icon.ExecutablePath)
            .Concat(entries.Select(entry => entry.Registration?.ProcessId ?? 0).Where(id => id != 0)
                .Select(DockNativeMethods.ReadProcessPath).OfType<string>()));
        Resolution?[] resolutions = Resolve(entries, icons, processes);
        var artworks = new Dictionary<string, Artwork>(StringComparer.Ordinal);
        var matched = new HashSet<string>(StringComparer.Ordinal);
        var matchedExecutables = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        uint currentProcessId = (uint)Environment.ProcessId;
        string? currentPath = Environment.ProcessPath;
        bool unresolvedOverflow = false;
        for (int i = 0; i < entries.Count; i++)
        {
            TrayEntry entry = entries[i];
            Resolution? resolution = resolutions[i];
            if (resolution is not null) matched.UnionWith(resolution.MatchedKeys);
            if (resolution?.ExecutablePath is { } resolvedPath) matchedExecutables.Add(resolvedPath);
            BitmapSource? image = null;
            if (resolution?.ExecutablePath is { } executable)
            {
                var preference = TrayArtworkMatchRules.ResolveLiveArtworkPreference(
                    resolution.OwnerProcessId, currentProcessId, currentPath, [executable]);
                // The app's own icon keeps its brand mark, which the panel supplies.
                if (preference == LiveTrayArtworkPreference.ExecutableResource)
                    image = LoadExecutableIcon(executable);
                if (image is null && preference != LiveTrayArtworkPreference.CurrentAppBrand
                    && resolution.Icon is { Snapshot: { } snapshot } snapshotIcon)
                    image = DecodeSnapshot(snapshotIcon.Key, snapshot);
            }
            image ??= FindCapturedImage(entry) ?? CaptureTaskbarEntry(entry);
            if (image is null && entry.Source == "existing-overflow") unresolvedOverflow = true;
            string? name = string.IsNullOrWhiteSpace(entry.Name)
                ? FirstNonEmpty(resolution?.Icon?.Tooltip, resolution?.ExecutablePath is { } path ? ReadVersionInfo(path).Description : null)
                : null;
            if (resolution is null && image is null && name is null) continue;
            artworks[entry.Key] = new Artwork(
                name,
                image,
                resolution?.OwnerProcessId ?? 0,
                resolution?.ExecutablePath,
                resolution is null ? null : CreateActivationOwner(entry, resolution));
        }
        // Hidden (not promoted) icons of running apps that no entry explains are still waiting in
        // the overflow area. An app already shown by some entry is explained, whichever of its
        // records matched.
        string[] unmatched = icons
            .Where(icon => !icon.IsPromoted && !matched.Contains(icon.Key) && !matchedExecutables.Contains(icon.ExecutablePath)
                && processes.ProcessesOf(icon.ExecutablePath).Length > 0)
            .Select(icon => icon.Key)
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        return new LoadResult(artworks, unresolvedOverflow, unmatched);
    }

    internal static bool IsClashVergeExecutable(string? executablePath)
    {
        if (string.IsNullOrWhiteSpace(executablePath)) return false;
        var name = Path.GetFileName(executablePath.Trim());
        return name.Equals("clash-verge.exe", StringComparison.OrdinalIgnoreCase)
            || name.Equals("Clash Verge.exe", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsFeishuExecutable(string? executablePath)
    {
        if (string.IsNullOrWhiteSpace(executablePath)) return false;
        var name = Path.GetFileName(executablePath.Trim());
        return name.Equals("Feishu.exe", StringComparison.OrdinalIgnoreCase)
            || name.Equals("Lark.exe", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// True when the live entry still belongs to one of the target processes: through its
    /// registered owner, or through the executable its tooltip resolves to.
    /// </summary>
    internal static bool VerifyEntryBelongsToProcesses(TrayEntry fresh, IReadOnlySet<uint> targetProcessIds)
    {
        if (targetProcessIds.Count == 0) return false;
        if (fresh.Registration is { ProcessId: > 0 } registration)
            return targetProcessIds.Contains(registration.ProcessId)
                && DockNativeMethods.ProcessIdOf(registration.Owner) == registration.ProcessId;
        RegisteredIcon[] icons = ReadRegisteredIcons();
        var processes = new ProcessTable(icons.Select(icon => icon.ExecutablePath));
        if (Resolve([fresh], icons, processes)[0] is not { ExecutablePath: { } executable } resolution) return false;
        if (resolution.ProcessIds.Any(targetProcessIds.Contains)) return true;
        // A target that runs the same executable counts too, since tray icons often belong to
        // the launcher instance of a multi-process app.
        return targetProcessIds.Any(processId =>
            string.Equals(processes.PathOf(processId), executable, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The process whose context menu the entry will open, so the menu can be found and placed.
    /// </summary>
    internal static TrayActivationOwner? ResolveContextMenuOwner(
        TrayEntry fresh, TrayPanelEntry? displayedEntry, IReadOnlyList<TrayEntry> entries)
    {
        if (fresh.Registration is { Owner: not 0, ProcessId: > 0 } registration
            && DockNativeMethods.ProcessIdOf(registration.Owner) == registration.ProcessId)
            return new TrayActivationOwner(registration.Owner, registration.ProcessId,
                DockNativeMethods.ReadProcessPath(registration.ProcessId) ?? "");
        RegisteredIcon[] icons = ReadRegisteredIcons();
        var processes = new ProcessTable(icons.Select(icon => icon.ExecutablePath));
        // The whole list is resolved so two entries that claim the same record are seen as ties.
        int index = -1;
        for (int i = 0; i < entries.Count; i++)
            if (entries[i].Identity == fresh.Identity) index = i;
        Resolution? resolution = index >= 0
            ? Resolve(entries, icons, processes)[index]
            : Resolve([fresh], icons, processes)[0];
        if (resolution is { OwnerProcessId: > 0, ExecutablePath: { } executable })
            return new TrayActivationOwner(Native.FindTopLevelWindow(resolution.OwnerProcessId),
                resolution.OwnerProcessId, executable);
        // The displayed owner is used only while that process still runs the same executable.
        if (displayedEntry is { OwnerProcessId: > 0, ExecutablePath: { } shownPath } shown
            && string.Equals(processes.PathOf(shown.OwnerProcessId), shownPath, StringComparison.OrdinalIgnoreCase))
            return new TrayActivationOwner(Native.FindTopLevelWindow(shown.OwnerProcessId), shown.OwnerProcessId, shownPath);
        return null;
    }

    /// <summary>
    /// Returns the displayed entry's activation owner only while the live entry still shows the
    /// same app and the owner process still runs the same executable.
    /// </summary>
    internal static TrayActivationOwner? VerifyActivationOwner(TrayPanelEntry displayedEntry, TrayEntry fresh)
    {
        if (displayedEntry.ActivationOwner is not { ProcessId: > 0 } owner) return null;
        if (displayedEntry.Identity != fresh.Identity) return null;
        var shown = TrayArtworkMatchRules.FirstLine(displayedEntry.Name);
        var live = TrayArtworkMatchRules.FirstLine(fresh.Name);
        if (!shown.Equals(live, StringComparison.OrdinalIgnoreCase)
            && !TrayArtworkMatchRules.MatchesSameAppLabel(live, shown)) return null;
        if (fresh.Registration is { ProcessId: > 0 } registration && registration.ProcessId != owner.ProcessId) return null;
        if (!string.Equals(DockNativeMethods.ReadProcessPath(owner.ProcessId), owner.ExecutablePath, StringComparison.OrdinalIgnoreCase))
            return null;
        return owner.Window == 0 || DockNativeMethods.ProcessIdOf(owner.Window) == owner.ProcessId ? owner : null;
    }

    /// <summary>
    /// Captures the pixels of overflow icons while Explorer's overflow flyout is visible, so later
    /// reads can show them after the flyout closes. Stops as soon as the flyout is no longer valid.
    /// </summary>
    internal static void CaptureVisibleOverflowBindings(IReadOnlyList<TrayEntry> entries, Func<bool> isStillValid)
    {
        foreach (TrayEntry entry in entries)
        {
            if (!isStillValid()) return;
            if (entry.Element is null) continue;
            BitmapSource? image;
            try
            {
                AutomationElement.AutomationElementInformation current = entry.Element.Current;
                if (current.IsOffscreen) continue;
                image = CaptureScreen(current.BoundingRectangle);
            }
            catch (Exception exception) when (exception is ElementNotAvailableException
                || TrayAccessibleIcons.IsRecoverableAccessibilityFailure(exception))
            {
                continue;
            }
            // The flyout may have closed during the capture, in which case the pixels show
            // whatever is now behind it.
            if (image is null || !isStillValid()) continue;
            lock (Gate)
            {
                CapturedBindings[(entry.ExplorerProcessId, entry.Key)] =
                    new CapturedBinding(TrayArtworkMatchRules.Normalize(TrayArtworkMatchRules.FirstLine(entry.Name)), image, Environment.TickCount64);
                TrimCapturedBindings(entry.ExplorerProcessId);
            }
        }
    }

    private static void TrimCapturedBindings(uint explorerProcessId)
    {
        // Captures of an earlier Explorer are dropped, then the oldest ones beyond the cap.
        foreach (var key in CapturedBindings.Keys.Where(key => key.ExplorerProcessId != explorerProcessId).ToArray())
            CapturedBindings.Remove(key);
        foreach (var key in CapturedBindings.OrderBy(pair => pair.Value.CapturedAt)
                     .Take(Math.Max(0, CapturedBindings.Count - MaximumCapturedBindings)).Select(pair => pair.Key).ToArray())
            CapturedBindings.Remove(key);
    }

    private static BitmapSource? FindCapturedImage(TrayEntry entry)
    {
        lock (Gate)
        {
            if (CapturedBindings.TryGetValue((entry.ExplorerProcessId, entry.Key), out var exact)) return exact.Image;
            // A flyout reopened with new runtime ids is matched by label, but only when exactly one
            // capture carries it.
            var label = TrayArtworkMatchRules.Normalize(TrayArtworkMatchRules.FirstLine(entry.Name));
            if (label.Length == 0) return null;
            var byLabel = CapturedBindings
                .Where(pair => pair.Key.ExplorerProcessId == entry.ExplorerProcessId
                    && pair.Value.Label.Equals(label, StringComparison.OrdinalIgnoreCase))
                .Take(2).ToArray();
            return byLabel.Length == 1 ? byLabel[0].Value.Image : null;
        }
    }

    /// <summary>
    /// Captures a visible taskbar icon; icons of a hidden taskbar or off-screen elements give null.
    /// </summary>
    private static BitmapSource? CaptureTaskbarEntry(TrayEntry entry)
    {
        try
        {
            if (entry.Source == "taskbar" && entry.Element is { } element)
            {
                AutomationElement.AutomationElementInformation current = element.Current;
                if (!current.IsOffscreen && IsTaskbarVisible())
                    return CaptureScreen(current.BoundingRectangle);
            }
            if (entry.Registration is { } registration && IsTaskbarVisible()
                && DockNativeMethods.ProcessIdOf(registration.Owner) == registration.ProcessId)
                return CaptureScreen(registration.Bounds);
        }
        catch (Exception exception) when (exception is ElementNotAvailableException
            || TrayAccessibleIcons.IsRecoverableAccessibilityFailure(exception)) { }
        return null;
    }

    private static bool IsTaskbarVisible()
    {
        nint taskbar = Native.FindWindowW("Shell_TrayWnd", null);
        return taskbar != 0 && Native.IsWindowVisible(taskbar);
    }

    private static Resolution?[] Resolve(IReadOnlyList<TrayEntry> entries, RegisteredIcon[] icons, ProcessTable processes)
    {
        var result = new Resolution?[entries.Count];
        for (int i = 0; i < entries.Count; i++)
        {
            TrayEntry entry = entries[i];
            string? registeredPath = entry.Registration is { ProcessId: > 0 } registration
                ? processes.PathOf(registration.ProcessId) : null;
            string full = entry.Name.Trim();
            string firstLine = TrayArtworkMatchRules.Normalize(TrayArtworkMatchRules.FirstLine(full));
            var candidates = new List<TrayMatchCandidate>();
            for (int index = 0; index < icons.Length; index++)
            {
                RegisteredIcon icon = icons[index];
                bool located = registeredPath is not null
                    && string.Equals(registeredPath, icon.ExecutablePath, StringComparison.OrdinalIgnoreCase);
                // A registered owner narrows the records to its own executable.
                if (registeredPath is not null && !located) continue;
                string registeredFirstLine = TrayArtworkMatchRules.Normalize(TrayArtworkMatchRules.FirstLine(icon.Tooltip));
                string application = Path.GetFileNameWithoutExtension(icon.ExecutablePath);
                uint[] running = processes.ProcessesOf(icon.ExecutablePath);
                var (product, description) = running.Length > 0 || located ? ReadVersionInfo(icon.ExecutablePath) : (null, null);
                // The owner's window titles also name it, except for hosts whose titles are documents
                // or pages (browsers, editors, Explorer).
                string[]? titles = running.Length > 0 && !TrayArtworkMatchRules.IsMultiDocumentProcessName(Path.GetFileName(icon.ExecutablePath))
                    ? processes.TitlesOf(running) : null;
                int score = firstLine.Length == 0 && !located ? 0 : TrayArtworkMatchRules.MatchLabel(
                    full, firstLine, icon.Tooltip.Trim(), registeredFirstLine, application, product, description, windowTitles: titles);
                if (located) score = Math.Max(score, 1);
                if (score > 0)
                    candidates.Add(new TrayMatchCandidate(index, score, located, running.Length > 0, false));
            }
            int[] best = TrayArtworkMatchRules.SelectBestCandidateIndices(candidates, index => File.Exists(icons[index].ExecutablePath));
            string[] paths = best.Select(index => icons[index].ExecutablePath).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            if (paths.Length != 1)
            {
                // Without a record, a registered owner still names the executable and process.
                if (registeredPath is not null && entry.Registration is { } owner)
                    result[i] = new Resolution(null, [], registeredPath, owner.ProcessId, [owner.ProcessId]);
                continue;
            }
            // Several records of one executable: the one whose placement matches the entry's area
            // gives the picture.
            bool promotedArea = entry.Source == "taskbar";
            RegisteredIcon chosen = best.Select(index => icons[index]).FirstOrDefault(icon => icon.IsPromoted == promotedArea)
                ?? icons[best[0]];
            uint[] instances = processes.ProcessesOf(paths[0]);
            uint ownerProcessId = entry.Registration is { ProcessId: > 0 } owned && instances.Contains(owned.ProcessId)
                ? owned.ProcessId
                : processes.RootOf(instances);
            result[i] = new Resolution(chosen, best.Select(index => icons[index].Key).ToArray(),
                paths[0], ownerProcessId, instances);
        }
        return result;
    }

    private static TrayActivationOwner? CreateActivationOwner(TrayEntry entry, Resolution resolution)
    {
        // Only apps with a dedicated activation path get an owner; every other icon is invoked.
        if (resolution is not { OwnerProcessId: > 0, ExecutablePath: { } executable }
            || !(IsClashVergeExecutable(executable) || IsFeishuExecutable(executable))) return null;
        nint window = entry.Registration is { } registration && DockNativeMethods.ProcessIdOf(registration.Owner) == resolution.OwnerProcessId
            ? registration.Owner
            : Native.FindTopLevelWindow(resolution.OwnerProcessId);
        return new TrayActivationOwner(window, resolution.OwnerProcessId, executable);
    }

    private static RegisteredIcon[] ReadRegisteredIcons()
    {
        var icons = new List<RegisteredIcon>();
        try
        {
            using RegistryKey? root = Registry.CurrentUser.OpenSubKey(NotifyIconSettingsKey);
            if (root is null) return [];
            foreach (string name in root.GetSubKeyNames().Take(MaximumRecords))
            {
                using RegistryKey? record = root.OpenSubKey(name);
                if (record?.GetValue("ExecutablePath") is not string rawPath || rawPath.Length == 0) continue;
                string path = Native.ExpandKnownFolderPath(rawPath);
                string tooltip = record.GetValue("InitialTooltip") as string ?? "";
                byte[]? snapshot = record.GetValue("IconSnapshot") as byte[];
                if (snapshot is { Length: 0 or > MaximumSnapshotBytes }) snapshot = null;
                bool promoted = record.GetValue("IsPromoted") is int promotedValue && promotedValue != 0;
                icons.Add(new RegisteredIcon("reg." + name, path, tooltip.Length > 4096 ? tooltip[..4096] : tooltip, snapshot, promoted));
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or System.Security.SecurityException or ArgumentException) { }
        return [.. icons];
    }

    private static BitmapSource? DecodeSnapshot(string key, byte[] snapshot)
    {
        var hasher = new HashCode();
        hasher.AddBytes(snapshot);
        int hash = hasher.ToHashCode();
        lock (Gate)
            if (DecodedSnapshots.TryGetValue(key, out var cached) && cached.Hash == hash) return cached.Image;
        BitmapSource? image = null;
        try
        {
            using var stream = new MemoryStream(snapshot, writable: false);
            var frame = BitmapFrame.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
            frame.Freeze();
            image = frame;
        }
        catch (Exception exception) when (exception is NotSupportedException or FileFormatException
            or ArgumentException or IOException or InvalidOperationException or COMException) { }
        // A snapshot that does not decode is remembered as such until its bytes change.
        lock (Gate) DecodedSnapshots[key] = (hash, image);
        return image;
    }

    private static BitmapSource? LoadExecutableIcon(string executablePath)
    {
        lock (Gate)
            if (ExecutableIcons.TryGetValue(executablePath, out var cached)) return cached;
        BitmapSource? image = null;
        var large = new nint[1];
        try
        {
            if (File.Exists(executablePath) && Native.ExtractIconExW(executablePath, 0, large, null, 1) > 0 && large[0] != 0)
            {
                var source = Imaging.CreateBitmapSourceFromHIcon(large[0], Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                source.Freeze();
                image = source;
            }
        }
        catch (Exception exception) when (exception is COMException or ArgumentException or IOException
            or UnauthorizedAccessException or ExternalException) { }
        finally
        {
            if (large[0] != 0) NativeMethods.DestroyIcon(large[0]);
        }
        lock (Gate) ExecutableIcons[executablePath] = image;
        return image;
    }

    private static (string? Product, string? Description) ReadVersionInfo(string executablePath)
    {
        lock (Gate)
            if (VersionInfo.TryGetValue(executablePath, out var cached)) return cached;
        (string?, string?) info = (null, null);
        try
        {
            if (File.Exists(executablePath))
            {
                var version = FileVersionInfo.GetVersionInfo(executablePath);
                info = (version.ProductName, version.FileDescription);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException) { }
        lock (Gate) VersionInfo[executablePath] = info;
        return info;
    }

    private static BitmapSource? CaptureScreen(Rect bounds)
    {
        if (bounds.IsEmpty || !double.IsFinite(bounds.Left) || !double.IsFinite(bounds.Top)) return null;
        int x = (int)Math.Round(bounds.Left), y = (int)Math.Round(bounds.Top);
        int width = (int)Math.Round(bounds.Width), height = (int)Math.Round(bounds.Height);
        if (width <= 0 || height <= 0 || width > MaximumCaptureDimension || height > MaximumCaptureDimension) return null;
        nint screen = NativeMethods.GetDC(0);
        if (screen == 0) return null;
        nint memory = Native.CreateCompatibleDC(screen);
        nint bitmap = Native.CreateCompatibleBitmap(screen, width, height);
        nint previous = memory != 0 && bitmap != 0 ? Native.SelectObject(memory, bitmap) : 0;
        try
        {
            if (previous == 0) return null;
            // SRCCOPY | CAPTUREBLT, so layered windows such as the overflow flyout are included.
            if (!Native.BitBlt(memory, 0, 0, width, height, screen, x, y, 0x00CC0020 | 0x40000000)) return null;
            Native.SelectObject(memory, previous);
            previous = 0;
            var source = Imaging.CreateBitmapSourceFromHBitmap(bitmap, 0, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            source.Freeze();
            return source;
        }
        catch (Exception exception) when (exception is COMException or ArgumentException or ExternalException)
        {
            return null;
        }
        finally
        {
            if (previous != 0) Native.SelectObject(memory, previous);
            if (bitmap != 0) NativeMethods.DeleteObject(bitmap);
            if (memory != 0) Native.DeleteDC(memory);
            NativeMethods.ReleaseDC(0, screen);
        }
    }

    private static string? FirstNonEmpty(params string?[] values) =>
        values.Select(value => value is null ? "" : TrayArtworkMatchRules.FirstLine(value).Trim())
            .FirstOrDefault(value => value.Length > 0);
}
