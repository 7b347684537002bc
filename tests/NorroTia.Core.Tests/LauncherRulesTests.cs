/*
 * Checks the launcher's rules through small literal inputs: grouping shortcuts by identity,
 * picking a category from name, target, arguments and folder, demoting sparse automatic
 * categories, and the naming and membership rules of user groups. Paths are built under the root
 * of the temp folder's drive, so they are absolute on whatever machine runs the tests. Each test
 * calls a static rules class directly, and no state is shared between tests.
 */
using NorroTia.Core.Models;

namespace NorroTia.Core.Tests;

public class LauncherRulesTests
{
    /// <summary>
    /// Root of the drive that holds the temp folder, for example C:\, so At yields rooted paths
    /// without a fixed drive letter.
    /// </summary>
    private static readonly string Root = Path.GetPathRoot(Path.GetTempPath())!;

    /// <summary>
    /// Splits on '/' and passes the root plus each part to Path.Combine, so
    /// "Apps/Office/WINWORD.EXE" becomes Root, Apps, Office and WINWORD.EXE joined with the
    /// platform separator.
    /// </summary>
    private static string At(string relative) => Path.Combine([Root, .. relative.Split('/')]);

    /// <summary>
    /// Only target, arguments and name vary; the three null slots are left empty for every input
    /// here.
    /// </summary>
    private static LauncherIdentityInput App(string exe, string? arguments = null, string? name = null)
        => new(At(exe), null, null, null, arguments, name);

    [Fact]
    public void Group_FoldsCopiesOfOneAppAndKeepsRealVariantsApart()
    {
        LauncherIdentityInput[] items =
        [
            App("Apps/Slack/slack.exe", "--launch-from=desktop", "Slack"),
            App("Apps/Slack/slack.exe", null, "Slack"),
            App("Apps/Slack/slack.exe", "--profile=work", "Slack 工作区"),
            App("Apps/Discord/Update.exe", "--processStart Discord.exe", "Discord"),
            App("Apps/Discord/app-1.0.9/Discord.exe", null, "Discord"),
        ];

        // The item is its own identity. The expected counts fold the two same-target entries
        // without a profile argument into one group and keep the profile entry alone. They also
        // fold the second app's stub launcher and its versioned exe together.
        var groups = LauncherIdentityRules.Group(items, item => item);

        Assert.Equal([2, 1, 2], groups.Select(group => group.Count));
        // Groups keep input order, so the middle group is the one holding the profile variant.
        Assert.Equal("--profile=work", groups[1][0].Arguments);
    }

    /// <summary>
    /// Each row gives name, target, arguments, folder and expected category. Name or argument
    /// markers win first, then the exe, then the folder. A name that only starts with "Setup" stays
    /// unclassified.
    /// </summary>
    [Theory]
    [InlineData("卸载 Word", "Apps/Office/WINWORD.EXE", "", null, LauncherAppCategory.Auxiliary)] // before the exe table
    [InlineData("Word", "Apps/Office/WINWORD.EXE", "", "Steam", LauncherAppCategory.Office)] // exe beats folder
    [InlineData("Some Game", "Games/run.exe", "", "Steam/Tools", LauncherAppCategory.Games)]
    [InlineData("Tool", "Apps/tool.exe", "/uninstall", null, LauncherAppCategory.Auxiliary)]
    [InlineData("Setupmaster", "Apps/sm.exe", "", null, LauncherAppCategory.Unclassified)]
    public void Classify_AuxiliaryFirstThenExeFolderAndBrand(
        string name, string target, string arguments, string? folder, LauncherAppCategory expected)
        => Assert.Equal(expected, LauncherAppCategoryRules.Classify(name, At(target), arguments, folder));

    [Fact]
    public void ResolveEffectiveCategories_DemotesSparseAutomaticBucketsUnlessTheUserChoseOne()
    {
        // Each tuple is key, automatic category and whether the user chose it. Two automatic
        // Design entries are still demoted, Games survives because one of its members was chosen,
        // and Auxiliary is kept.
        var result = LauncherAppCategoryRules.ResolveEffectiveCategories(
        [
            ("a", LauncherAppCategory.Design, false),
            ("b", LauncherAppCategory.Design, false),
            ("c", LauncherAppCategory.Games, false),
            ("d", LauncherAppCategory.Games, true),
            ("e", LauncherAppCategory.Auxiliary, false),
        ], StringComparer.Ordinal);

        Assert.Equal(LauncherAppCategory.Unclassified, result["a"]);
        Assert.Equal(LauncherAppCategory.Games, result["c"]);
        Assert.Equal(LauncherAppCategory.Auxiliary, result["e"]);
    }

    [Fact]
    public void GroupRules_RejectReservedOrTakenNamesAndDuplicateMembers()
    {
        var groups = new List<LauncherGroupState>();
        // The padded name is accepted; a case-only repeat, a reserved name and a 33-character name
        // are refused.
        Assert.True(LauncherGroupRules.TryCreate(groups, "  Work ", out var work));
        Assert.False(LauncherGroupRules.TryCreate(groups, "work", out _));
        Assert.False(LauncherGroupRules.TryCreate(groups, "常用", out _));
        Assert.False(LauncherGroupRules.TryCreate(groups, new string('x', 33), out _));
        // Renaming a group to another casing of its own name is allowed, since the only clash
        // would be with itself.
        Assert.True(LauncherGroupRules.TryRename(groups, work!.Id, "WORK", out _));

        Assert.True(LauncherGroupRules.TryAdd(work, new LauncherGroupMember("exe:A")));
        Assert.False(LauncherGroupRules.TryAdd(work, new LauncherGroupMember("exe:A")));
        Assert.True(LauncherGroupRules.Remove(work, "exe:A"));
        // Only one group exists because none of the refused creates added anything.
        Assert.Equal(("WORK", 0), (Assert.Single(groups).Name, work.Members.Count));
    }
}
