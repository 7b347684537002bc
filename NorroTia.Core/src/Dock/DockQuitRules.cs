/*
 * Decides whether a dock item may be offered a quit command and, once it is quit, which running
 * process IDs to end. CanOfferQuit screens items: path pins, browser-hosted web apps, items
 * sharing an executable with another item, and protected executables or AUMIDs are refused.
 * SelectProcessesToTerminate filters a process snapshot and gathers seed executables from the
 * group and the pinned app. It takes direct matches from MatchesProcess, then widens through
 * parent/child links and through sibling processes in the same dedicated install root that share
 * an app stem. Install roots come from ResolveDedicatedAppRoot, which climbs past version and
 * internal folders and refuses shared containers; the static name sets are only read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NorroTia.Core.Models;
using static System.Environment;

namespace NorroTia.Core.Dock;

/// <summary>
/// 主动退出程序的安全规则：只对可靠映射到单一 Dock 项/进程组的应用开放，避免误杀系统进程或多页浏览器。
/// </summary>
public static class DockQuitRules
{
    /// <summary>
    /// Process IDs at or below this value are never selected or followed as parents. On Windows
    /// this range covers the idle process (0) and System (4).
    /// </summary>
    private const uint ReservedProcessIdCeiling = 4;

    /// <summary>
    /// Matched against the file name alone after normalization, ignoring case, so a file with one
    /// of these names counts as protected in any folder. The bare "system" and "idle" entries only
    /// match a path whose file name has no extension.
    /// </summary>
    private static readonly HashSet<string> ProtectedExecutableNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "explorer.exe",
        "applicationframehost.exe",
        "svchost.exe",
        "csrss.exe",
        "dwm.exe",
        "lsass.exe",
        "winlogon.exe",
        "services.exe",
        "smss.exe",
        "sihost.exe",
        "shellexperiencehost.exe",
        "shellhost.exe",
        "startmenuexperiencehost.exe",
        "searchhost.exe",
        "searchapp.exe",
        "textinputhost.exe",
        "lockapp.exe",
        "runtimebroker.exe",
        "conhost.exe",
        "taskhostw.exe",
        "fontdrvhost.exe",
        "wininit.exe",
        "ctfmon.exe",
        "dllhost.exe",
        "rundll32.exe",
        "msiexec.exe",
        "smartscreen.exe",
        "chsime.exe",
        "msmpeng.exe",
        "securityhealthservice.exe",
        "securityhealthsystray.exe",
        "widgets.exe",
        "widgetservice.exe",
        "phoneexperiencehost.exe",
        "system",
        "idle",
        "norrotia.exe",
        "norrotia.taskbarguard.exe",
    };

    /// <summary>
    /// Used by IsGenericShellExecutable. These hosts are never taken in as parents, children or
    /// siblings during the widening steps of SelectProcessesToTerminate, although a direct
    /// MatchesProcess hit can still select one.
    /// </summary>
    private static readonly HashSet<string> GenericShellExecutableNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "cmd.exe",
        "powershell.exe",
        "pwsh.exe",
        "wt.exe",
        "openconsole.exe",
        "wscript.exe",
        "cscript.exe",
        "mmc.exe",
        "taskmgr.exe",
    };

    /// <summary>
    /// 专属应用安装布局中的内部目录（不含用户可见的版本文件夹）。
    /// 覆盖 Electron/CEF/Squirrel/MSIX 等常见内部子目录命名。
    /// </summary>
    private static readonly HashSet<string> InternalLayoutFolderNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "bin", "bin64", "bin32", "x64", "x86", "arm64", "win64", "win32", "win-x64", "win-arm64",
        "cef", "cef.win7x64", "app", "main", "current", "latest", "release", "winui3apps",
        "resources", "helper", "helpers", "plugins", "runtime", "core", "service", "services",
        "daemon", "tray", "client", "office6", "application", "versions", "lib", "libexec",
    };

    /// <summary>
    /// 公共容器文件夹名：不能作为专属安装根目录，也不能作为应用主名。
    /// </summary>
    private static readonly HashSet<string> SharedContainerFolderNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "program files", "program files (x86)", "programdata", "common files", "windowsapps", "windows",
        "system32", "syswow64", "users", "appdata", "local", "locallow", "roaming", "programs",
        "desktop", "downloads", "documents", "temp", "tmp", "tools", "portable", "portableapps",
        "games", "utils", "utilities", "software", "apps", "app", "startup",
    };

    /// <summary>
    /// 套件/厂商父目录名：同一父目录下会容纳多个独立应用，不得从主发行包推断为同族。
    /// </summary>
    private static readonly HashSet<string> SharedSuiteFolderNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "microsoft office", "office14", "office15", "office16", "office17", "adobe",
        "jetbrains", "sysinternals", "microsoft visual studio", "common",
    };

    /// <summary>启动器/宿主常见的通用文件主名，不能用于识别主进程。</summary>
    private static readonly HashSet<string> GenericExecutableStems = new(StringComparer.OrdinalIgnoreCase)
    {
        "app", "main", "run", "bin", "client", "update", "updater", "launcher", "setup",
        "install", "installer", "start", "host", "service", "helper", "tray", "daemon",
        "core", "worker", "agent", "broker", "monitor", "exe",
    };
    /// <summary>
    /// Compared ignoring case against the whole trimmed AUMID, so an ID that merely contains one of
    /// these values is not protected.
    /// </summary>
    private static readonly HashSet<string> ProtectedAumids = new(StringComparer.OrdinalIgnoreCase)
    {
        "Microsoft.Windows.Explorer",
        "Microsoft.Windows.ShellExperienceHost_cw5n1h2txyewy!App",
        "Microsoft.Windows.StartMenuExperienceHost_cw5n1h2txyewy!App",
    };

    /// <summary>通用 Chromium/Firefox 宿主：共享进程池，禁止单独主动退出。</summary>
    private static readonly HashSet<string> BrowserHostExecutables = new(StringComparer.OrdinalIgnoreCase)
    {
        "msedge.exe",
        "chrome.exe",
        "brave.exe",
        "opera.exe",
        "vivaldi.exe",
        "firefox.exe",
        "chromium.exe",
        "360chrome.exe",
        "360chromex.exe",
        "qqbrowser.exe",
    };

    /// <summary>判断可执行文件是否属于通用浏览器宿主（禁止退出 / 禁止并列固钉）。</summary>
    public static bool IsBrowserHostExecutable(string? executablePath)
    {
        // Blank input is reported as not a browser host rather than raising an error.
        if (string.IsNullOrWhiteSpace(executablePath))
        {
            return false;
        }

        // Only the file name of the normalized path is checked. Any folder holding a file with a
        // listed name counts, and a copy under another name does not.
        var normalized = WindowGrouping.NormalizeExecutablePath(executablePath);
        var name = Path.GetFileName(normalized);
        return !string.IsNullOrEmpty(name) && BrowserHostExecutables.Contains(name);
    }

    /// <summary>浏览器托管的 PWA / 网页应用（Chrome &amp; Edge）。</summary>
    public static bool IsSharedBrowserPwa(DockItem item)
    {
        ArgumentNullException.ThrowIfNull(item);
        // The AUMID is taken only from keys that start with "aumid:". For any other key null is
        // passed, which leaves the launch arguments as the only web-app evidence.
        var aumid = item.Key.StartsWith("aumid:", StringComparison.OrdinalIgnoreCase)
            ? item.Key["aumid:".Length..]
            : null;
        return IsBrowserWebApp(
            PrimaryExecutableOf(item),
            aumid,
            item.LaunchTarget?.Arguments);
    }

    internal static bool IsBrowserWebApp(string? executable, string? appId, string? arguments)
    {
        // A web app is recognised from an app ID containing "_crx_", or from launch arguments with
        // "--app-id=" or "--app=". The result also requires a browser-host executable, so neither
        // a plain browser window nor these flags on a native program count.
        var isPwa = appId?.Contains("_crx_", StringComparison.OrdinalIgnoreCase) == true
            || arguments?.Contains("--app-id=", StringComparison.OrdinalIgnoreCase) == true
            || arguments?.Contains("--app=", StringComparison.OrdinalIgnoreCase) == true;
        return isPwa && IsBrowserHostExecutable(executable);
    }

    /// <summary>若在「完整 Dock 快照」中检测到另一 Dock 项共用同一 exe，则拒绝主动退出。</summary>
    public static bool SharesExecutableWithOtherItem(
        DockItem item,
        IReadOnlyList<DockItem>? allItems)
    {
        // With no snapshot, or with only the item itself in it, there is nothing to share with.
        if (allItems is null || allItems.Count <= 1)
        {
            return false;
        }

        var myExe = PrimaryExecutableOf(item);
        // Items whose executable cannot be determined are never considered shared.
        if (string.IsNullOrWhiteSpace(myExe))
        {
            return false;
        }

        foreach (var other in allItems)
        {
            // Entries with the same key count as the item itself, so a duplicate of this item in
            // the snapshot does not block quitting.
            if (ReferenceEquals(other, item)
                || string.Equals(other.Key, item.Key, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var otherExe = PrimaryExecutableOf(other);
            // One match is enough. Full normalized paths are compared ignoring case, so the same
            // file name in two different folders is not shared.
            if (!string.IsNullOrWhiteSpace(otherExe)
                && string.Equals(myExe, otherExe, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    private static string? PrimaryExecutableOf(DockItem item)
    {
        // The launch target's path is used first; only when it is null does the first non-blank
        // window path of the group apply. An empty-string launch path does not fall through and
        // yields null.
        var raw = item.LaunchTarget?.ExecutablePath
                  ?? item.Group?.Windows
                      .Select(static window => window.ExecutablePath)
                      .FirstOrDefault(static path => !string.IsNullOrWhiteSpace(path));
        return string.IsNullOrWhiteSpace(raw) ? null : WindowGrouping.NormalizeExecutablePath(raw);
    }

    /// <summary>
    /// 判断给定可执行文件是否属于受保护（不可杀）的系统/宿主进程。
    /// </summary>
    public static bool IsProtectedExecutable(string? executablePath)
    {
        if (string.IsNullOrWhiteSpace(executablePath))
        {
            return false;
        }

        // Like IsBrowserHostExecutable, only the normalized file name is compared, and blank input
        // is not protected.
        var normalized = WindowGrouping.NormalizeExecutablePath(executablePath);
        var name = Path.GetFileName(normalized);
        return !string.IsNullOrEmpty(name) && ProtectedExecutableNames.Contains(name);
    }

    /// <summary>
    /// Blank IDs are never protected. Leading and trailing spaces are removed before the exact
    /// lookup.
    /// </summary>
    public static bool IsProtectedAumid(string? appUserModelId)
        => !string.IsNullOrWhiteSpace(appUserModelId)
           && ProtectedAumids.Contains(appUserModelId.Trim());

    /// <summary>判断一个 Dock 项是否允许上下文菜单中的“退出程序”。</summary>
    public static bool CanOfferQuit(
        DockItem item,
        IReadOnlyList<DockItem>? allItems = null)
    {
        ArgumentNullException.ThrowIfNull(item);

        var pinned = item.Pinned;
        // Path pins, as DockPinRules classifies them, never get a quit entry, whatever is running.
        if (pinned is not null && DockPinRules.IsPathPin(pinned))
        {
            return false;
        }

        // Both refusals come before any protection check. A web app runs in the browser's shared
        // process pool, and a shared executable maps to more than one item.
        if (IsSharedBrowserPwa(item) || SharesExecutableWithOtherItem(item, allItems))
        {
            return false;
        }

        // A pinned AUMID decides alone. The result then depends only on whether that AUMID is
        // protected, and window executables are not examined.
        if (item.Pinned is not null && !string.IsNullOrWhiteSpace(item.Pinned.AppUserModelId))
        {
            return !IsProtectedAumid(item.Pinned.AppUserModelId);
        }

        var group = item.Group;
        if (group is not null && group.Windows is { Count: > 0 })
        {
            // One non-protected executable or AUMID among the windows is enough. A group whose
            // windows all carry protected or blank values yields false: windows from explorer.exe
            // alone give false, and adding one window from an unlisted executable gives true.
            var hasNonProtectedExe = group.Windows.Any(window =>
                !string.IsNullOrWhiteSpace(window.ExecutablePath) && !IsProtectedExecutable(window.ExecutablePath));
            var hasNonProtectedAumid = group.Windows.Any(window =>
                !string.IsNullOrWhiteSpace(window.AppUserModelId) && !IsProtectedAumid(window.AppUserModelId));
            return hasNonProtectedExe || hasNonProtectedAumid;
        }

        // With no pinned AUMID and no windows, quitting is allowed only for a non-empty,
        // non-protected launch executable. No launch target yields false.
        return item.LaunchTarget is { ExecutablePath: { Length: > 0 } exe }
               && !IsProtectedExecutable(exe);
    }

    /// <summary>判断给定可执行文件是否为通用 shell（不可作为“专属 App 根目录”线索）。</summary>
    public static bool IsGenericShellExecutable(string? executablePath)
    {
        if (string.IsNullOrWhiteSpace(executablePath))
        {
            return false;
        }

        // Matched by normalized file name only, ignoring case.
        var normalized = WindowGrouping.NormalizeExecutablePath(executablePath);
        var name = Path.GetFileName(normalized);
        return !string.IsNullOrEmpty(name) && GenericShellExecutableNames.Contains(name);
    }

    /// <summary>
    /// 从可执行文件路径推断「专属 App 安装/发行版根目录」（如 QQ 的 …\QQ）。
    /// 向上剥离版本子目录（app-x.y.z / V3.2.29 / 9.9.16 …）与内部子目录后得到根目录；
    /// 位于 Windows 目录、通用容器文件夹或顶层时返回 null。
    /// </summary>
    public static string? ResolveDedicatedAppRoot(string? executablePath)
    {
        if (string.IsNullOrWhiteSpace(executablePath))
        {
            return null;
        }

        var directory = Path.GetDirectoryName(WindowGrouping.NormalizeExecutablePath(executablePath));
        // Executables under the Windows directory never have a dedicated root. The test runs on
        // the executable's folder, not on the file itself.
        if (string.IsNullOrEmpty(directory) || IsUnderWindowsDirectory(directory))
        {
            return null;
        }

        // Trailing separators are removed so that Path.GetFileName returns the last folder name
        // rather than an empty string.
        var current = TrimTrailingSeparators(directory);
        // 向上剥离安全的版本化/内部层级；到达的目录即专属 App 根目录。
        for (var depth = 0; depth < AppLayoutMaxDepth; depth++)
        {
            // Each pass removes one version or internal folder, up to AppLayoutMaxDepth (6)
            // levels. After that the loop stops and the folder it reached is judged below.
            var folderName = Path.GetFileName(current);
            if (string.IsNullOrEmpty(folderName) || !IsVersionOrInternalFolderName(folderName))
            {
                break;
            }

            var parent = Path.GetDirectoryName(current);
            // Running off the top of the path means every folder was a version or internal folder,
            // so there is no root.
            if (string.IsNullOrEmpty(parent))
            {
                return null;
            }

            var trimmedParent = TrimTrailingSeparators(parent);
            // The climb stops with null as soon as a parent is unsafe. For example,
            // D:\Apps\bin\x.exe gives null: bin is internal, and its parent is named Apps, which
            // is a shared container name.
            if (IsUnsafeAppRoot(trimmedParent))
            {
                return null;
            }

            current = trimmedParent;
        }

        // current 是剥离内部/版本层后到达的目录；若它是公共容器则不能作为专属族根目录。
        if (IsUnsafeAppRoot(current))
        {
            return null;
        }

        // 到达的目录本身不是版本/内部文件夹时，即为专属根。
        var currentName = Path.GetFileName(current);
        // After six removals the folder reached may still look versioned, and then no root is
        // returned. Example: D:\X\Foo\app-1.2.3\Foo.exe climbs from app-1.2.3 to D:\X\Foo, which
        // is neither a container nor versioned, so D:\X\Foo is the root; D:\X\Foo\Foo.exe gives
        // the same root at once.
        if (!string.IsNullOrEmpty(currentName) && !IsVersionOrInternalFolderName(currentName))
        {
            return current;
        }

        return null;
    }

    /// <summary>
    /// 同一执行路径，或两侧均为针对同一应用族的独立 Dock 专属文件夹，允许视作同一程序快照。
    /// </summary>
    public static bool MatchesExecutableOrVersionSibling(string referenceExecutablePath, string candidateExecutablePath)
    {
        if (string.IsNullOrWhiteSpace(referenceExecutablePath)
            || string.IsNullOrWhiteSpace(candidateExecutablePath))
        {
            return false;
        }

        var reference = WindowGrouping.NormalizeExecutablePath(referenceExecutablePath);
        var candidate = WindowGrouping.NormalizeExecutablePath(candidateExecutablePath);

        // Identical normalized paths match even under the Windows directory. Every looser relation
        // below is refused there.
        if (string.Equals(reference, candidate, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // The stub test runs in both directions because either path may be the launcher and either
        // may be the deeper main program.
        if (IsUnderWindowsDirectory(reference) || IsUnderWindowsDirectory(candidate))
        {
            return false;
        }

        // 典型自更新 Launcher：folder\Launcher.exe ↔ folder\folder\Main.exe
        return IsSubfolderStubPair(reference, candidate) || IsSubfolderStubPair(candidate, reference);
    }

    /// <summary>
    /// 解析 Squirrel 事件钩子 <c>Update.exe</c> 的真实目标启动器文件名。
    /// 钩子进程未必出现在分组里，但 Update.exe 归属于同一程序族目录。
    /// </summary>
    public static string? ExtractSquirrelStartExecutable(DockPinnedApp? pinned)
    {
        // Only a pinned app that has both an executable path and arguments can carry a hook
        // target.
        if (pinned is null
            || string.IsNullOrWhiteSpace(pinned.ExecutablePath)
            || string.IsNullOrWhiteSpace(pinned.Arguments))
        {
            return null;
        }

        var launcherName = Path.GetFileName(WindowGrouping.NormalizeExecutablePath(pinned.ExecutablePath));
        // The launcher must be named Update.exe. The folder it sits in is not checked here.
        if (!string.Equals(launcherName, "Update.exe", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        var arguments = pinned.Arguments;
        // The marker is searched anywhere in the arguments, ignoring case. What follows it, after
        // optional spaces and an optional '=', is taken as the target.
        var marker = arguments.IndexOf("--processStart", StringComparison.OrdinalIgnoreCase);
        if (marker < 0)
        {
            return null;
        }

        var value = arguments[(marker + "--processStart".Length)..].TrimStart();
        if (value.StartsWith('='))
        {
            value = value[1..].TrimStart();
        }

        if (value.Length == 0)
        {
            return null;
        }

        string targetPath;
        // A quoted value runs to the next quote, or to the end of the string if no quote closes
        // it. An unquoted value ends at the first space or tab. Example: --processStart "Foo.exe"
        // --flag gives Foo.exe, and --processStart=Bar.exe gives Bar.exe.
        if (value[0] == '"')
        {
            var end = value.IndexOf('"', 1);
            targetPath = end > 1 ? value.Substring(1, end - 1) : value[1..];
        }
        else
        {
            var stop = value.IndexOfAny([' ', '\t']);
            targetPath = stop > 0 ? value[..stop] : value;
        }

        // Only the file name is returned, so a target given with a folder, such as sub\Foo.exe,
        // reduces to Foo.exe.
        var fileName = Path.GetFileName(targetPath.Trim());
        return string.IsNullOrWhiteSpace(fileName) ? null : fileName;
    }

    /// <summary>
    /// 正在运行的窗口是否属于该 Dock 项（文件名匹配视作承接器拉起的主进程）。
    /// </summary>
    public static bool MatchesProcess(
        DockPinnedApp? pinned,
        IReadOnlySet<string> groupExecutablePaths,
        IReadOnlySet<string> groupAumids,
        string? candidateExecutablePath,
        string? candidateAumid)
    {
        // 受保护的系统进程 / AUMID 一律不匹配。
        if (IsProtectedExecutable(candidateExecutablePath) || IsProtectedAumid(candidateAumid))
        {
            return false;
        }

        if (!string.IsNullOrWhiteSpace(candidateExecutablePath))
        {
            var normalized = WindowGrouping.NormalizeExecutablePath(candidateExecutablePath);
            // The exact lookup uses the set's own comparer, while the loop below compares ignoring
            // case. Next, any group path that is the same program, or a launcher/subfolder pair
            // under one dedicated root, also matches.
            if (groupExecutablePaths.Contains(normalized))
            {
                return true;
            }

            foreach (var reference in groupExecutablePaths)
            {
                if (MatchesExecutableOrVersionSibling(reference, normalized))
                {
                    return true;
                }
            }

            if (pinned is not null)
            {
                // DockPinRules decides whether the pinned path itself matches the candidate.
                if (DockPinRules.MatchesExecutablePath(pinned, normalized))
                {
                    return true;
                }

                // 带 AUMID 的非浏览器固定项：固定路径与候选为同一程序，
                // 或为同一专属根下的启动器/子目录主程序时视作匹配。
                if (!string.IsNullOrWhiteSpace(pinned.ExecutablePath)
                    && !string.IsNullOrWhiteSpace(pinned.AppUserModelId)
                    && !IsBrowserHostExecutable(pinned.ExecutablePath)
                    && !DockFileDropRules.IsFrameHostPath(pinned.ExecutablePath)
                    && MatchesExecutableOrVersionSibling(
                        pinned.ExecutablePath,
                        normalized))
                {
                    return true;
                }

                // Squirrel/Velopack Launcher 可能由事件钩子 Update.exe 启动。
                if (MatchesSquirrelTarget(pinned, normalized))
                {
                    return true;
                }
            }
        }

        // AUMID matching is reached only when no executable rule matched, or when there was no
        // executable. The candidate AUMID is trimmed, but group AUMIDs are looked up as stored.
        if (!string.IsNullOrWhiteSpace(candidateAumid))
        {
            var normalized = candidateAumid.Trim();
            if (groupAumids.Contains(normalized))
            {
                return true;
            }

            // The pinned AUMID is trimmed and compared ignoring case.
            if (!string.IsNullOrWhiteSpace(pinned?.AppUserModelId)
                && string.Equals(pinned.AppUserModelId.Trim(), normalized, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>选出可安全终止的 PID；宽松匹配但禁止杀整个 PID 池。</summary>
    public static IReadOnlyList<uint> SelectProcessesToTerminate(
        DockPinnedApp? pinned,
        IReadOnlySet<string> groupExecutablePaths,
        IReadOnlySet<string> groupAumids,
        IReadOnlyList<ProcessQuitCandidate> runningProcesses,
        IReadOnlySet<string>? otherItemExecutablePaths = null)
    {
        // The pinned app may be null; the group sets and the snapshot may not.
        ArgumentNullException.ThrowIfNull(groupExecutablePaths);
        ArgumentNullException.ThrowIfNull(groupAumids);
        ArgumentNullException.ThrowIfNull(runningProcesses);

        // Keyed by PID, so a later entry with the same PID replaces an earlier one. Each value
        // keeps the normalized path, or null for a blank path, for reuse in every later pass.
        var candidatesByPid = new Dictionary<uint, (ProcessQuitCandidate Candidate, string? Normalized)>(runningProcesses.Count);
        foreach (var candidate in runningProcesses)
        {
            // Reserved PIDs, protected executables and protected AUMIDs are dropped before any
            // matching, so no later step can select them.
            if (candidate.ProcessId <= ReservedProcessIdCeiling
                || IsProtectedExecutable(candidate.ExecutablePath)
                || IsProtectedAumid(candidate.AppUserModelId))
            {
                continue;
            }

            var normalized = string.IsNullOrWhiteSpace(candidate.ExecutablePath)
                ? null
                : WindowGrouping.NormalizeExecutablePath(candidate.ExecutablePath);
            // Processes whose exact normalized path belongs to another item leave the pool. This
            // also keeps them out of parent/child and sibling expansion.
            if (normalized is not null && otherItemExecutablePaths?.Contains(normalized) == true)
            {
                continue; // 另一已固定程序的进程，绝不可顺走。
            }

            candidatesByPid[candidate.ProcessId] = (candidate, normalized);
        }

        // With nothing left to choose from, the result is an empty array.
        if (candidatesByPid.Count == 0)
        {
            return Array.Empty<uint>();
        }

        // Seed executables are the starting evidence: every group path that is not protected,
        // normalized.
        var seedExes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var exe in groupExecutablePaths)
        {
            if (!string.IsNullOrWhiteSpace(exe) && !IsProtectedExecutable(exe))
            {
                seedExes.Add(WindowGrouping.NormalizeExecutablePath(exe));
            }
        }

        // The pinned path becomes a seed unless it is protected, a frame host, or a browser host
        // pinned with an AUMID. A browser pinned without an AUMID is kept, which makes the target
        // count as a browser below.
        if (!string.IsNullOrWhiteSpace(pinned?.ExecutablePath)
            && !IsProtectedExecutable(pinned.ExecutablePath)
            && !DockFileDropRules.IsFrameHostPath(pinned.ExecutablePath)
            && !(IsBrowserHostExecutable(pinned.ExecutablePath)
                 && !string.IsNullOrWhiteSpace(pinned.AppUserModelId)))
        {
            seedExes.Add(WindowGrouping.NormalizeExecutablePath(pinned.ExecutablePath));
        }

        // When any seed is a browser host, browser executables may enter the widening steps;
        // otherwise they are excluded there.
        var targetIsBrowser = seedExes.Any(IsBrowserHostExecutable);
        var matchedPids = new HashSet<uint>();
        // Roots and stems grow as matches are found, so the order of the later passes changes
        // which processes qualify.
        var seedAppRoots = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var seedStems = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Records the executable's stem if it is specific, and its dedicated root; the root's
        // folder name is also kept as a stem unless it is a suite folder. Example:
        // D:\X\Foo\app-1.2\FooCore.exe adds stem FooCore, root D:\X\Foo and stem Foo.
        void AddSeedEvidence(string? normalizedExe)
        {
            if (string.IsNullOrWhiteSpace(normalizedExe) || IsProtectedExecutable(normalizedExe))
            {
                return;
            }

            var stem = Path.GetFileNameWithoutExtension(normalizedExe);
            if (IsSpecificAppStem(stem))
            {
                seedStems.Add(stem);
            }

            var root = ResolveDedicatedAppRoot(normalizedExe);
            if (root is not null)
            {
                seedAppRoots.Add(root);
                // QQ 这类专属文件夹名本身就是程序名，可补充匹配无版本启动器。
                var rootName = Path.GetFileName(root);
                if (IsSpecificAppStem(rootName) && !SharedSuiteFolderNames.Contains(rootName))
                {
                    seedStems.Add(rootName);
                }
            }
        }

        // A root is shared when its folder name is a suite name, or when some other item's
        // executable lies anywhere beneath it. Without that set, a non-suite root is never shared.
        bool IsSharedSeedRoot(string root)
        {
            // Microsoft Office 等共享套件根目录，或其下还有其他已固定程序时，需要额外的主名匹配。
            if (!SharedSuiteFolderNames.Contains(Path.GetFileName(root)))
            {
                return otherItemExecutablePaths?.Any(exe => IsUnderRoot(exe, root)) == true;
            }

            return true;
        }

        // A candidate qualifies only if it sits in the install layout of some seed root and, for a
        // shared root, its stem also matches a seed stem. Example with root D:\X\Foo:
        // D:\X\Foo\bin\Helper.exe qualifies, but D:\X\Foo\Plugins2\Helper.exe does not, because
        // Plugins2 is neither versioned nor internal.
        bool IsNarrowlyRelatedCandidate(string? normalizedExe)
        {
            if (string.IsNullOrWhiteSpace(normalizedExe) || IsProtectedExecutable(normalizedExe))
            {
                return false;
            }

            if (IsGenericShellExecutable(normalizedExe))
            {
                // 通用 PowerShell/CMD/Terminal 宿主可能是父进程，但绝不可仅凭家族文件夹顺进式退出。
                return false;
            }

            if (!targetIsBrowser && IsBrowserHostExecutable(normalizedExe))
            {
                // 退出普通 native 程序时，不能因为进程树相邻就当作浏览器父进程终止。
                return false;
            }

            return seedAppRoots.Any(root =>
                IsInAppLayout(normalizedExe, root)
                && (!IsSharedSeedRoot(root) || HasMatchingAppStem(normalizedExe, seedStems)));
        }

        // Repeats until a full pass adds nothing. First, each matched process may pull in its
        // parent, whose evidence then widens the roots and stems. Then every unmatched process
        // whose parent is matched may join. Each addition only grows matchedPids from the finite
        // pool, so the loop ends.
        void ExpandRelatedSeedRoots()
        {
            if (matchedPids.Count == 0 || seedAppRoots.Count == 0)
            {
                return;
            }

            var changed = true;
            while (changed)
            {
                changed = false;

                // A copy is iterated because parents are added to matchedPids inside this loop.
                foreach (var pid in matchedPids.ToArray())
                {
                    if (!candidatesByPid.TryGetValue(pid, out var matched))
                    {
                        continue;
                    }

                    var parent = matched.Candidate.ParentProcessId;
                    // A parent outside the filtered pool (reserved, protected, or belonging to
                    // another item) is never added.
                    if (parent > ReservedProcessIdCeiling
                        && !matchedPids.Contains(parent)
                        && candidatesByPid.TryGetValue(parent, out var parentCandidate)
                        && IsNarrowlyRelatedCandidate(parentCandidate.Normalized))
                    {
                        matchedPids.Add(parent);
                        AddSeedEvidence(parentCandidate.Normalized);
                        changed = true;
                    }
                }

                // Children join without adding seed evidence, unlike parents.
                foreach (var (pid, (candidate, normalized)) in candidatesByPid)
                {
                    if (matchedPids.Contains(pid)
                        || candidate.ParentProcessId <= ReservedProcessIdCeiling
                        || !matchedPids.Contains(candidate.ParentProcessId)
                        || !IsNarrowlyRelatedCandidate(normalized))
                    {
                        continue;
                    }

                    matchedPids.Add(pid);
                    changed = true;
                }
            }
        }

        // Counts the matched ancestors above a PID, following parent links only through matched
        // processes. The seen set stops the walk if parent links form a cycle. Example: A has an
        // unmatched parent, B is A's child and C is B's child, which gives depths 0, 1 and 2.
        int TreeDepth(uint pid)
        {
            var depth = 0;
            var current = pid;
            var seen = new HashSet<uint> { current };
            while (candidatesByPid.TryGetValue(current, out var entry)
                   && entry.Candidate.ParentProcessId > ReservedProcessIdCeiling
                   && matchedPids.Contains(entry.Candidate.ParentProcessId)
                   && seen.Add(entry.Candidate.ParentProcessId))
            {
                current = entry.Candidate.ParentProcessId;
                depth++;
            }

            return depth;
        }

        // 先由组/固定项的可执行文件收集根目录与主名线索。
        foreach (var seed in seedExes)
        {
            AddSeedEvidence(seed);
        }

        // The hook target's stem, such as Foo from --processStart Foo.exe, is added for
        // HasMatchingAppStem. No root is derived from it.
        var seedStemPath = ExtractSquirrelStartExecutable(pinned);
        if (seedStemPath is not null)
        {
            var stem = Path.GetFileNameWithoutExtension(seedStemPath);
            if (IsSpecificAppStem(stem))
            {
                seedStems.Add(stem);
            }
        }

        // Direct matches come first. Each candidate that MatchesProcess accepts is selected and
        // its path feeds the evidence, so a single match in a versioned folder makes its install
        // root available to the widening steps.
        foreach (var (pid, (candidate, normalized)) in candidatesByPid)
        {
            if (!MatchesProcess(
                    pinned,
                    groupExecutablePaths,
                    groupAumids,
                    normalized,
                    candidate.AppUserModelId))
            {
                continue;
            }

            matchedPids.Add(pid);
            AddSeedEvidence(normalized);
        }

        // Widens from the direct matches through parents and children before siblings are
        // considered.
        ExpandRelatedSeedRoots();

        // 额外补入同一个专属安装根下、且共享应用主名的兄弟进程（如无版本的渲染子进程）。
        if (seedAppRoots.Count > 0)
        {
            var siblingMatched = false;
            // Siblings need more than IsNarrowlyRelatedCandidate. Their own resolved root must be
            // a seed root, that root must not be shared, and their stem must match a seed stem.
            foreach (var (pid, (candidate, normalized)) in candidatesByPid)
            {
                if (matchedPids.Contains(pid) || !IsNarrowlyRelatedCandidate(normalized))
                {
                    continue;
                }

                // 只接受与 seed 根目录共享应用主名的进程，
                // 杜绝误顺共享套件文件夹或其他已固定程序所在目录下的进程。
                var root = ResolveDedicatedAppRoot(normalized);
                // IsNarrowlyRelatedCandidate has already rejected a null path, so normalized is
                // set here.
                if (root is not null && seedAppRoots.Contains(root)
                    && !IsSharedSeedRoot(root)
                    && HasMatchingAppStem(normalized!, seedStems))
                {
                    matchedPids.Add(pid);
                    siblingMatched = true;
                }
            }

            // Newly added siblings can bring in their own parents and children, so the expansion
            // runs again, but only when something was added.
            if (siblingMatched)
            {
                ExpandRelatedSeedRoots();
            }
        }

        // Zero or one PID needs no ordering.
        if (matchedPids.Count <= 1)
        {
            return matchedPids.ToArray();
        }

        // Ordered shallowest first and then by PID, so each process appears before its matched
        // descendants.
        var ordered = matchedPids
            .OrderBy(TreeDepth)
            .ThenBy(static pid => pid);
        return ordered.ToArray();
    }

    /// <summary>
    /// 匹配 <c>Update.exe --processStart 目标.exe</c> 拉起的真实主进程（可不在运行组里）。
    /// </summary>
    private static bool MatchesSquirrelTarget(
        DockPinnedApp pinned,
        string? normalizedCandidate)
    {
        // The candidate must lie somewhere under the folder holding Update.exe and carry the hook
        // target's file name. Example: launcher D:\X\Foo\Update.exe with target Foo.exe matches
        // D:\X\Foo\app-1.2\Foo.exe.
        var targetFile = ExtractSquirrelStartExecutable(pinned);
        if (targetFile is null || string.IsNullOrWhiteSpace(pinned.ExecutablePath))
        {
            return false;
        }

        var launcherDirectory = Path.GetDirectoryName(
            WindowGrouping.NormalizeExecutablePath(pinned.ExecutablePath));
        if (string.IsNullOrEmpty(launcherDirectory))
        {
            return false;
        }

        return MatchesSquirrelTarget(launcherDirectory, targetFile, normalizedCandidate);
    }

    /// <summary>
    /// A launcher folder under the Windows directory never matches. After the containment test,
    /// only file names are compared, ignoring case.
    /// </summary>
    internal static bool MatchesSquirrelTarget(
        string launcherDirectory,
        string targetFileName,
        string? normalizedCandidate)
        => IsUnderRoot(normalizedCandidate!, launcherDirectory)
           && !IsUnderWindowsDirectory(launcherDirectory)
           && string.Equals(Path.GetFileName(normalizedCandidate!), targetFileName, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Pairs a stub with a deeper path when the deep path lies at least one folder below the stub's
    /// folder and both resolve to the same dedicated root. The stems must then be equal, or the
    /// stub must be a "...launcher" whose prefix or root name equals the deep stem. Example:
    /// D:\X\Foo\FooLauncher.exe and D:\X\Foo\app-2.0\Foo.exe share root D:\X\Foo, and FooLauncher
    /// gives Foo.
    /// </summary>
    internal static bool IsSubfolderStubPair(string stubPath, string deepPath)
    {
        var stubFolder = Path.GetDirectoryName(stubPath);
        if (string.IsNullOrEmpty(stubFolder))
        {
            return false;
        }

        var prefix = TrimTrailingSeparators(stubFolder) + Path.DirectorySeparatorChar;
        // The deep path must contain another separator after the stub's folder, so a file lying
        // beside the stub is never a pair.
        if (!deepPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
            || deepPath.IndexOf(Path.DirectorySeparatorChar, prefix.Length) < 0)
        {
            return false;
        }

        var stubRoot = ResolveDedicatedAppRoot(stubPath);
        // A stub without a dedicated root never pairs.
        if (stubRoot is null || !string.Equals(ResolveDedicatedAppRoot(deepPath), stubRoot, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var stubStem = Path.GetFileNameWithoutExtension(stubPath);
        var deepStem = Path.GetFileNameWithoutExtension(deepPath);
        if (string.Equals(deepStem, stubStem, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // 典型自更新启动器：微信 Launcher.exe → 子目录 Weixin.exe（主名需更像应用，而非 Sysinternals 套件）。
        var rootName = Path.GetFileName(stubRoot);
        if (!stubStem.EndsWith("launcher", StringComparison.OrdinalIgnoreCase)
            || SharedSuiteFolderNames.Contains(rootName))
        {
            return false;
        }

        // Spaces, dashes, underscores and dots left after removing the suffix are dropped, so
        // Foo-Launcher gives Foo. The inferred name must be specific, but a deep stem equal to the
        // root name is accepted on its own.
        var inferredMain = stubStem[..^"launcher".Length].TrimEnd(' ', '-', '_', '.');
        return IsSpecificAppStem(inferredMain)
            && string.Equals(deepStem, inferredMain, StringComparison.OrdinalIgnoreCase)
            || string.Equals(deepStem, rootName, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Matches when the candidate stem starts with a seed stem (seed Foo matches FooHelper). It
    /// also matches when a specific candidate stem of three or more characters is a prefix of a
    /// seed (candidate Foo matches seed FooBar). An empty seed set never matches.
    /// </summary>
    private static bool HasMatchingAppStem(string normalizedExe, HashSet<string> seedStems)
    {
        var stem = Path.GetFileNameWithoutExtension(normalizedExe);
        if (string.IsNullOrWhiteSpace(stem))
        {
            return false;
        }

        foreach (var seed in seedStems)
        {
            if (stem.StartsWith(seed, StringComparison.OrdinalIgnoreCase)
                || (stem.Length >= 3 && seed.StartsWith(stem, StringComparison.OrdinalIgnoreCase)
                    && IsSpecificAppStem(stem)))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Names shorter than three characters, generic launcher words and container folder names are
    /// rejected, so Launcher, app or Programs never count as an app name.
    /// </summary>
    private static bool IsSpecificAppStem(string? value)
        => !string.IsNullOrWhiteSpace(value)
           && value.Length >= 3
           && !GenericExecutableStems.Contains(value)
           && !SharedContainerFolderNames.Contains(value);

    /// <summary>normalizedExe 是否位于 root 目录内（含子路径）。</summary>
    private static bool IsUnderRoot(string normalizedExe, string root)
        => normalizedExe.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// 判断 normalizedExe 是否为 root 专属安装布局的一部分：直属根目录（无版本号包一层）或位于版本/内部子文件夹内。
    /// </summary>
    private static bool IsInAppLayout(string normalizedExe, string root)
    {
        if (!IsUnderRoot(normalizedExe, root))
        {
            return false;
        }

        // Only the first folder below the root is tested; deeper folders are not. Example with
        // root D:\X\Foo: Foo.exe directly inside it is in the layout, app-1.2\a\b.exe is too, and
        // Other\Bar.exe is not.
        var relative = normalizedExe.AsSpan(root.Length + 1);
        var separatorIndex = relative.IndexOf(Path.DirectorySeparatorChar);
        if (separatorIndex >= 0)
        {
            var firstFolder = normalizedExe.AsSpan(root.Length + 1, separatorIndex).ToString();
            return IsVersionOrInternalFolderName(firstFolder);
        }

        return true;
    }

    /// <summary>
    /// 判断某应用文件夹名是"版本/内部文件夹"还是"独立安装文件夹"。
    /// 用于退出时限定进程树，避免误杀同父进程（如 Program Files）下的其他独立应用。
    /// </summary>
    private static bool IsVersionOrInternalFolderName(string folderName)
    {
        // Listed internal folder names qualify whatever their form.
        if (InternalLayoutFolderNames.Contains(folderName))
        {
            return true;
        }

        var value = folderName.AsSpan();
        // An "app-" prefix, or a V/v followed by a digit, is removed before the rest is tested.
        if (value.StartsWith("app-", StringComparison.OrdinalIgnoreCase))
        {
            value = value[4..];
        }
        else if (value.Length > 1 && value[0] is 'V' or 'v' && char.IsAsciiDigit(value[1]))
        {
            value = value[1..];
        }

        // The rest must start with a digit, contain at least one dot, and use only digits, dots,
        // '-', '_' and the lowercase letters a, b, c and r. Examples: app-1.2.3 and V3.2.29
        // qualify. 2024 has no dot, and 1.0-beta contains other letters, so both are rejected.
        if (value.Length == 0 || !char.IsAsciiDigit(value[0]))
        {
            return false;
        }

        var hasVersionSeparator = false;
        foreach (var character in value)
        {
            if (character == '.')
            {
                hasVersionSeparator = true;
                continue;
            }

            if (!char.IsAsciiDigit(character)
                && character
                    is not '-'
                    and not '_'
                    and not 'a'
                    and not 'b'
                    and not 'c'
                    and not 'r')
            {
                return false;
            }
        }

        return hasVersionSeparator;
    }

    /// <summary>
    /// Upper bound on how many version or internal folder levels ResolveDedicatedAppRoot climbs.
    /// </summary>
    private const int AppLayoutMaxDepth = 6;

    private static bool IsUnsafeAppRoot(string trimmedDirectory)
    {
        // A blank directory counts as unsafe.
        if (string.IsNullOrWhiteSpace(trimmedDirectory))
        {
            return true;
        }

        // 必须保持"已剥离版本/内部层"后的安装根也是一个真实目录名：
        // 拒绝盘符根、Windows、Program Files、ProgramData、AppData 容器、系统容器、用户目录。
        var root = Path.GetPathRoot(trimmedDirectory);
        // A drive root such as C:\, or anything no longer than its root, is unsafe.
        if (string.IsNullOrEmpty(root) || trimmedDirectory.Length <= TrimTrailingSeparators(root).Length)
        {
            return true;
        }

        if (IsUnderWindowsDirectory(trimmedDirectory))
        {
            return true;
        }

        var name = Path.GetFileName(trimmedDirectory);
        // Only the last folder name is checked against the container names, so a folder named
        // Tools or Downloads is refused wherever it sits.
        if (string.IsNullOrEmpty(name) || SharedContainerFolderNames.Contains(name))
        {
            return true;
        }

        // 父目录名为 Users 的目录（各用户目录）绝不能成为族根目录，防止 Users\Public 等互杀。
        var parent = Path.GetDirectoryName(trimmedDirectory);
        if (!string.IsNullOrEmpty(parent)
            && string.Equals(Path.GetFileName(TrimTrailingSeparators(parent)), "Users", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // Last, exact matches with the user's and the machine's special folders are refused.
        return IsKnownSpecialContainer(trimmedDirectory);
    }

    private static bool IsKnownSpecialContainer(string trimmedDirectory)
    {
        // Only exact equality with these folders, after trimming separators, counts here; a
        // subfolder of one is not matched. Empty results from GetFolderPath are skipped.
        SpecialFolder[] containers =
        [
            SpecialFolder.ProgramFiles,
            SpecialFolder.ProgramFilesX86,
            SpecialFolder.CommonProgramFiles,
            SpecialFolder.CommonProgramFilesX86,
            SpecialFolder.CommonApplicationData,
            SpecialFolder.LocalApplicationData,
            SpecialFolder.ApplicationData,
            SpecialFolder.UserProfile,
            SpecialFolder.DesktopDirectory,
            SpecialFolder.MyDocuments,
        ];

        foreach (var candidate in containers)
        {
            var path = Environment.GetFolderPath(candidate);
            if (!string.IsNullOrEmpty(path)
                && string.Equals(trimmedDirectory, TrimTrailingSeparators(path), StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        // The temp folder is compared the same way, by exact equality.
        var temp = Path.GetTempPath();
        return !string.IsNullOrEmpty(temp)
               && string.Equals(trimmedDirectory, TrimTrailingSeparators(temp), StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsUnderWindowsDirectory(string path)
    {
        // The path itself, or anything below it, counts. This holds both for the reported Windows
        // folder and for a folder named Windows at the path's own drive root.
        var normalized = TrimTrailingSeparators(WindowGrouping.NormalizeExecutablePath(path));
        var windowsRoot = Environment.GetFolderPath(SpecialFolder.Windows);
        if (!string.IsNullOrEmpty(windowsRoot))
        {
            var trimmedRoot = TrimTrailingSeparators(windowsRoot);
            if (string.Equals(normalized, trimmedRoot, StringComparison.OrdinalIgnoreCase)
                || normalized.StartsWith(trimmedRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        // 拒绝对 <驱动器>:\Windows 的直接子目录命名（如非 C 盘安装的 Windows）。
        var driveRoot = Path.GetPathRoot(normalized);
        if (!string.IsNullOrEmpty(driveRoot))
        {
            var systemDir = Path.Combine(driveRoot, "Windows");
            if (string.Equals(normalized, systemDir, StringComparison.OrdinalIgnoreCase)
                || normalized.StartsWith(systemDir + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Removes trailing \ and / but never shortens a path below its root: C:\ stays C:\ rather than
    /// becoming C:, while D:\Foo\ becomes D:\Foo.
    /// </summary>
    private static string TrimTrailingSeparators(string path)
    {
        var root = Path.GetPathRoot(path);
        var rootLength = root?.Length ?? 0;
        var trimmed = path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        return trimmed.Length < rootLength && root is not null ? root : trimmed;
    }
}
