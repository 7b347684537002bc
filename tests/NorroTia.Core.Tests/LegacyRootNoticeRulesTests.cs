/*
 * Pins how the notice about an unbound root screen is evaluated from saved state and the connected
 * screens. Evaluate takes an autoShown flag and returns whether to notify, auto-show or close the
 * window, which screen to offer with its description, and the flag for the next call. Callers
 * thread NextAutoShown from one evaluation into the next, which is what limits auto-showing to
 * once.
 */
using NorroTia.Core.Models;

namespace NorroTia.Core.Tests;

public class LegacyRootNoticeRulesTests
{
    private const string Primary = @"\\?\DISPLAY#DEL4100#5&1a2b&0&UID4352#{e6f07b5f}";
    /// <summary>
    /// One persistent primary screen with a label, and one non-persistent secondary known only by
    /// its index.
    /// </summary>
    private static readonly RootBindingCandidate[] Connected =
    [
        new(Primary, IsPrimary: true, IsPersistentIdentity: true, DisplayLabel: "显示器 1 · DELL"),
        new(@"\\.\DISPLAY2", IsPrimary: false, IsPersistentIdentity: false, DisplayIndex: 2),
    ];

    [Fact]
    public void UnboundRoot_ShowsOnceAndOffersThePrimaryScreen()
    {
        var state = new AppState { MultiScreen = new MultiScreenState { IsEnabled = true } };

        var first = LegacyRootNoticeRules.Evaluate(state, Connected, autoShown: false);
        // Feeds back the first result's flag, as a caller would on its next evaluation.
        var again = LegacyRootNoticeRules.Evaluate(state, Connected, first.NextAutoShown);

        Assert.True(first.ShouldNotify);
        Assert.True(first.AutoShowWindow);
        Assert.Equal(Primary, first.Candidate?.MonitorKey);
        Assert.Equal("显示器 1 · DELL", first.CandidateDescription);
        Assert.False(again.AutoShowWindow);
        Assert.False(again.CloseWindow);
    }

    [Fact]
    public void BoundRootOrSharedDesktop_ClosesTheNotice()
    {
        var bound = new AppState { MultiScreen = new MultiScreenState { IsEnabled = true, RootMonitorKey = Primary } };
        // A default state with multi-screen off stands for the shared desktop.
        var shared = new AppState();

        foreach (var state in new[] { bound, shared })
        {
            var evaluation = LegacyRootNoticeRules.Evaluate(state, Connected, autoShown: true);
            Assert.False(evaluation.ShouldNotify);
            Assert.True(evaluation.CloseWindow);
            Assert.False(evaluation.NextAutoShown);
            Assert.Null(evaluation.Candidate);
        }
    }

    [Fact]
    public void PrimaryScreenWithCards_IsNotOffered()
    {
        var state = new AppState { MultiScreen = new MultiScreenState { IsEnabled = true } };
        // A card already on the primary screen stops that screen being offered, though the notice
        // still shows, with an empty description.
        state.NoteWidgets.Add(new NoteWidgetState { ScreenKey = Primary });

        var evaluation = LegacyRootNoticeRules.Evaluate(state, Connected, autoShown: false);

        Assert.True(evaluation.ShouldNotify);
        Assert.Null(evaluation.Candidate);
        Assert.Equal(string.Empty, evaluation.CandidateDescription);
    }
}
