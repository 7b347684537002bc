/*
 * An immutable record that identifies a monitor by key, with primary and persistence flags.
 */
namespace NorroTia.Core.Models;

public sealed record RootBindingCandidate(
    string MonitorKey,
    bool IsPrimary,
    bool IsPersistentIdentity,
    string? DisplayLabel = null,
    int DisplayIndex = 0);
