namespace NorroTia.Core.Models;

/// <summary>
/// The immutable side effects selected by a one-shot legacy root-route
/// notice.
/// </summary>
public readonly record struct LegacyRootNoticeEvaluation(
    bool ShouldNotify,
    bool TrayVisible,
    bool CloseWindow,
    bool AutoShowWindow,
    bool NextAutoShown,
    RootBindingCandidate? Candidate,
    string CandidateDescription);
