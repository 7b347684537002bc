namespace NorroTia.Core.Models;

/// <summary>
/// A presentation area that shares the global widget appearance.
/// </summary>
public sealed record AppearancePartDescriptor(
    AppearancePartKind Kind,
    string Key,
    string Title);

/// <summary>
/// Derived status for one part area. Pure output of a settings snapshot
/// plus collection counts; never persisted. Part looks stay single global truth for now
/// because there is no part-level follow/customized flag in Core settings.
/// </summary>
public readonly record struct AppearancePartStatus(
    AppearancePartKind Kind,
    bool IsCustomized,
    string StatusText,
    bool CanRestoreFollow);
