/*
 * Immutable record holding an identity, name, source and bitmap thumbnail, with optional
 * activation owner, owner process id and executable path.
 */
using System.Windows.Media.Imaging;

namespace NorroTia.App.Tray;

internal sealed record TrayPanelEntry(
    TrayIdentity Identity,
    string Name,
    string Source,
    BitmapSource Thumbnail,
    TrayActivationOwner ActivationOwner = null,
    uint OwnerProcessId = 0,
    string? ExecutablePath = null);
