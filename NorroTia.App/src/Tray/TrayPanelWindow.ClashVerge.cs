using System.IO;

namespace NorroTia.App.Tray;

internal sealed partial class TrayPanelWindow
{
    /// <summary>
    /// True when the proxy app's settings make a tray click open its main window, so relaunching
    /// its executable does the same. The settings file is read only up to 256 KiB; a missing,
    /// larger or unreadable file counts as false.
    /// </summary>
    private static bool UsesClashVergeMainWindowAction(string? executablePath)
    {
        if (!TrayIconArtwork.IsClashVergeExecutable(executablePath)) return false;
        var config = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ClashVergeAppId, "verge.yaml");
        try
        {
            var file = new FileInfo(config);
            if (!file.Exists || file.Length > MaximumClashConfigBytes) return false;
            using var reader = new StreamReader(config);
            return ReadsClashVergeMainWindowAction(reader);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }
}
