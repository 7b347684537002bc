/*
 * Immutable record pairing an automation element with its key, name, source, explorer process id
 * and optional registration.
 */
using System.Windows.Automation;

namespace NorroTia.App.Tray;

internal sealed record TrayEntry(
    string Key,
    string Name,
    string Source,
    uint ExplorerProcessId,
    AutomationElement Element,
    TrayRegisteredIcon Registration = null)
{
    /// <summary>
    /// Builds a new identity on each read, so equal process ids and keys give equal identities.
    /// </summary>
    internal TrayIdentity Identity => new(ExplorerProcessId, Key);
}
