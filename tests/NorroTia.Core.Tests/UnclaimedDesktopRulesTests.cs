using NorroTia.Core.Models;
using NorroTia.Core.Services;

namespace NorroTia.Core.Tests;

public class UnclaimedDesktopRulesTests
{
    private static readonly string Base = Path.Combine(Path.GetTempPath(), "norrotia-plan");
    private static readonly string Desktop = Path.Combine(Base, "Desktop"); // readable
    private static readonly string Public = Path.Combine(Base, "Public"); // listed but unreadable

    // "D/x" lies on the user desktop, "P/x" on the public one, "O/x" elsewhere.
    private static string P(string spec) => spec.StartsWith("::") ? spec : spec[0] switch
    {
        'D' => Path.Combine(Desktop, spec[2..]),
        'P' => Path.Combine(Public, spec[2..]),
        _ => Path.Combine(Base, "Other", spec[2..]),
    };

    private static (IReadOnlyList<string> Paths, IReadOnlyDictionary<Guid, string> Invalid) Plan(params string[] viewSpecs)
    {
        var view = new FileBoxState { IsUnclaimedDesktop = true };
        view.Items.AddRange(viewSpecs.Select(spec => new FileMappingState { Path = P(spec) }));
        var box = new FileBoxState { Items = [new FileMappingState { Path = P("D/b.txt") }] };
        var desktop = new DesktopEntrySnapshot(
            [P("D/a.txt"), P("D/b.txt"), P("D/c.txt"), P("D/Note.md")],
            new HashSet<string> { Desktop, Public },
            new HashSet<string> { Desktop },
            new HashSet<string> { P("D/locked.txt") });
        return UnclaimedDesktopRules.Plan(view, desktop, [box, view]);
    }

    [Fact]
    public void Plan_ProjectsUnclaimedEntriesNotYetShown_InDesktopOrder()
    {
        var (paths, invalid) = Plan("D/c.txt");

        Assert.Equal([P("D/a.txt"), P("D/Note.md")], paths);
        Assert.Empty(invalid);
    }

    [Theory]
    [InlineData("D/gone.txt", true)] // vanished from a readable desktop
    [InlineData("P/shared.lnk", false)] // its desktop could not be read: keep
    [InlineData("D/locked.txt", false)] // the entry itself could not be read: keep
    [InlineData("D/b.txt", true)] // an ordinary box claims it
    [InlineData("::{645FF040-5081-101B-9F08-00AA002F954E}", true)] // shell entry
    [InlineData("O/x.txt", true)] // not on a desktop
    [InlineData("D/note.md", true)] // live entry is spelled "Note.md"
    public void Plan_AuditsEachShownMapping(string spec, bool expectedInvalid)
    {
        var (paths, invalid) = Plan(spec);

        Assert.Equal(expectedInvalid, invalid.Values.Contains(P(spec)));
        Assert.Contains(P("D/Note.md"), paths);
    }
}
