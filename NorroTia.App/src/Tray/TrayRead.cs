/*
 * Bundles one tray report with its entries and the Explorer process id.
 */
namespace NorroTia.App.Tray;

internal sealed record TrayRead(TrayReport Report, TrayEntry[] Entries, uint ExplorerProcessId);
