/*
 * Immutable records for tray probe results: per-surface nodes, child windows and error text,
 * gathered into one report with session details.
 */
using NorroTia.Core.TopBar;

namespace NorroTia.App.Tray;

internal sealed record SurfaceReport(
    string Source,
    int ProcessId,
    string Class,
    ProbeNode[] Nodes,
    ChildReport[] Windows,
    string Error);

internal sealed record TrayReport(
    string Windows,
    int SessionId,
    bool Interactive,
    SurfaceReport[] Surfaces,
    int Actionable,
    string Limitation);
