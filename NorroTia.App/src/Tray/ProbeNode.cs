/*
 * Immutable record describing one probed element by name, id, class, type, offscreen and enabled
 * flags, and pattern names.
 */
namespace NorroTia.App.Tray;

internal sealed record ProbeNode(
    string Name,
    string Id,
    string Class,
    string Type,
    bool Offscreen,
    bool Enabled,
    string[] Patterns);
