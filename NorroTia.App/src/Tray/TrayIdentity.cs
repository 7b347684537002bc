/*
 * Value-equal key made of an explorer process id and a runtime id string.
 */
namespace NorroTia.App.Tray;

internal readonly record struct TrayIdentity(uint ExplorerProcessId, string RuntimeId);
