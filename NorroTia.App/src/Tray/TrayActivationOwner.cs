namespace NorroTia.App.Tray;

/// <summary>
/// The process behind a tray icon that can be activated directly: its window, process id and
/// executable. The window and process id are checked against each other before use, because
/// both can be reused.
/// </summary>
internal sealed record TrayActivationOwner(nint Window, uint ProcessId, string ExecutablePath);
