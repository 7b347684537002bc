/*
 * Records describe a tray context-menu owner and a registered tray icon with a string key.
 */
namespace NorroTia.App.Tray;

using System;
using System.Windows;

internal sealed record TrayContextMenuOwner(
    nint Window,
    uint ProcessId,
    bool StandardMenusOnly = false,
    string? ObservationExecutablePath = null,
    Guid ObservationIconGuid = default,
    Rect? ObservationTrayBounds = null);

internal sealed record TrayRegisteredIcon(
    nint Owner,
    uint ProcessId,
    uint IconId,
    Guid IconGuid,
    Rect Bounds)
{
    /// <summary>
    /// A non-empty GUID alone decides the key; otherwise, for example, Owner 255, ProcessId 10 and
    /// IconId 1 give msaa.window.FF.10.1.
    /// </summary>
    internal string Key => IconGuid != Guid.Empty ? $"msaa.guid.{IconGuid:N}" : $"msaa.window.{Owner:X}.{ProcessId}.{IconId}";
}
