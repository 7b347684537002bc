/*
 * Checks when the dock may offer to quit a program and which processes a quit ends. Paths are
 * built under the temp folder's drive root so they are absolute on any machine, and a fixed
 * process table models a parent and child tree for the selection tests.
 */
using NorroTia.Core.Dock;
using NorroTia.Core.Models;

namespace NorroTia.Core.Tests;

public class DockQuitRulesTests
{
    private static readonly string Root = Path.GetPathRoot(Path.GetTempPath())!;

    // "a/b/c.exe" under the drive root, with the platform's separator.
    private static string Exe(string relative) => Path.Combine([Root, .. relative.Split('/')]);

    private static readonly string Acme = Exe("Tools/Acme/app-1.2.0/Acme.exe");
    private static readonly string Crashpad = Exe("Tools/Acme/app-1.2.0/crashpad_handler.exe");

    private static DockItem Pinned(string key, string exe, string? arguments = null)
        => new(key, key, new DockPinnedApp { DisplayName = key, ExecutablePath = exe, Arguments = arguments });

    /// <summary>
    /// A running-only item: no pinned app, and one group holding a single window of the given
    /// executable.
    /// </summary>
    private static DockItem Running(string key, string exe) => new(key, key, null,
        new WindowGroup(key, key, [new TrackedWindow(1, 10, key, "", exe, false, false)]));

    /// <summary>
    /// Matching uses the file name regardless of case, so NORROTIA.EXE counts. The empty string is
    /// passed as is, not joined to the root.
    /// </summary>
    [Theory]
    [InlineData("Windows/explorer.exe", true)]
    [InlineData("Apps/NorroTia/NORROTIA.EXE", true)]
    [InlineData("Tools/Acme/app-1.2.0/Acme.exe", false)]
    [InlineData("", false)]
    public void IsProtectedExecutable_ByFileName(string relative, bool expected)
        => Assert.Equal(expected, DockQuitRules.IsProtectedExecutable(relative.Length == 0 ? relative : Exe(relative)));

    [Theory]
    [InlineData("Tools/Acme/app-1.2.0/resources/helper.exe", "Tools/Acme")] // version and internal layers stripped
    [InlineData("Tools/acme.exe", null)] // a shared container is no app root
    [InlineData("Windows/Vendor/tool.exe", null)] // nothing under a Windows folder has one
    public void ResolveDedicatedAppRoot_StripsLayersAndRefusesSharedFolders(string relative, string? expected)
        => Assert.Equal(expected is null ? null : Exe(expected), DockQuitRules.ResolveDedicatedAppRoot(Exe(relative)));

    [Fact]
    public void CanOfferQuit_OnlyForItemsMappingToOneSafeProgram()
    {
        var acme = Pinned("acme", Acme);
        Assert.True(DockQuitRules.CanOfferQuit(acme));
        Assert.False(DockQuitRules.CanOfferQuit(Running("explorer", Exe("Windows/explorer.exe"))));
        Assert.False(DockQuitRules.CanOfferQuit(
            Pinned("pwa", Exe("Chrome/chrome.exe"), "--profile-directory=Default --app-id=abcdef")));
        // Refused because a second item in the list, a running window of the same executable, also
        // maps to that program.
        Assert.False(DockQuitRules.CanOfferQuit(acme, [acme, Running("acme-window", Acme)]));
        Assert.False(DockQuitRules.CanOfferQuit(new DockItem("docs", "docs",
            new DockPinnedApp { TargetPath = Exe("Users/me/Documents") })));
    }

    /// <summary>
    /// PID 100 is the app's root, under the explorer parent 60. PIDs 101 and 102 are its children
    /// inside the app folder, while 200 and 201 are children whose executables lie outside it.
    /// </summary>
    private static readonly ProcessQuitCandidate[] Processes =
    [
        new(60, 1, Exe("Windows/explorer.exe"), ""),
        new(4, 0, Acme, ""), // reserved PID
        new(102, 100, Acme, ""),
        new(101, 100, Crashpad, ""),
        new(100, 60, Acme, ""),
        new(200, 100, Exe("Tools/Other/other.exe"), ""),
        new(201, 100, Exe("Windows/System32/cmd.exe"), ""),
    ];

    [Fact]
    public void SelectProcessesToTerminate_TakesTheAppTreeParentsFirst()
    {
        var pids = DockQuitRules.SelectProcessesToTerminate(
            new DockPinnedApp { ExecutablePath = Acme }, new HashSet<string> { Acme }, new HashSet<string>(), Processes);

        // The reserved PID 4, the parent and the two outside children are left out. The root comes
        // before its children even though the table lists it after them.
        Assert.Equal([100u, 101u, 102u], pids);
    }

    [Fact]
    public void SelectProcessesToTerminate_NeverTakesAnotherDockItemsProcess()
    {
        var pids = DockQuitRules.SelectProcessesToTerminate(
            null, new HashSet<string> { Acme }, new HashSet<string>(), Processes, new HashSet<string> { Crashpad });

        Assert.DoesNotContain(101u, pids);
        Assert.Contains(100u, pids);
    }
}
