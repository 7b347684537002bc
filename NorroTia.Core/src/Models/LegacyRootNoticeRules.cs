namespace NorroTia.Core.Models;

/// <summary>
/// When to tell the user that multi-screen is on while the root (global) desktop is still bound to
/// no screen, a state saved before the root had a screen of its own. The notice offers to bind the
/// root to the primary screen, to go back to one shared desktop, or to open the display settings.
/// </summary>
public static class LegacyRootNoticeRules
{
    /// <summary>
    /// <paramref name="autoShown"/> is the previous evaluation's <see cref="LegacyRootNoticeEvaluation.NextAutoShown"/>:
    /// the window opens by itself once while the state lasts, and again only after it was resolved
    /// and came back.
    /// </summary>
    public static LegacyRootNoticeEvaluation Evaluate(
        AppState state,
        IReadOnlyList<RootBindingCandidate> connected,
        bool autoShown)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(connected);
        var shouldNotify = ScreenProfileAccessor.IsMultiScreenEnabled(state)
            && MultiScreenRules.NormalizeScreenKey(state.MultiScreen!.RootMonitorKey) is null;
        // Only the primary screen with a persistent identity is offered, and only while it holds
        // no profile or cards of its own.
        var candidate = shouldNotify
            ? connected.FirstOrDefault(monitor => monitor.IsPrimary
                && monitor.IsPersistentIdentity
                && ScreenProfileAccessor.CanBindLegacyRootToScreen(state, monitor.MonitorKey))
            : null;
        var description = candidate is null
            ? string.Empty
            : string.IsNullOrWhiteSpace(candidate.DisplayLabel)
                ? $"显示器 {candidate.DisplayIndex}"
                : candidate.DisplayLabel.Trim();
        return new LegacyRootNoticeEvaluation(
            ShouldNotify: shouldNotify,
            TrayVisible: shouldNotify,
            CloseWindow: !shouldNotify,
            AutoShowWindow: shouldNotify && !autoShown,
            NextAutoShown: shouldNotify,
            Candidate: candidate,
            CandidateDescription: description);
    }
}
