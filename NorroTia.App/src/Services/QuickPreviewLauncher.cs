using System.Diagnostics;
using System.IO;

namespace NorroTia.App.Services;

/// <summary>
/// Toggles a QuickLook preview of a file (QuickLook, a separate program, opens or closes its
/// preview when started with a path). Without QuickLook installed nothing happens.
/// </summary>
internal static class QuickPreviewLauncher
{
    private static readonly string[] Candidates =
    [
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "QuickLook", "QuickLook.exe"),
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "QuickLook", "QuickLook.exe"),
    ];

    /// <summary>When the last preview was toggled (Environment.TickCount64); 0 before any.</summary>
    internal static long LastToggleTick { get; private set; }

    internal static Task<bool> TryTogglePreviewAsync(string path)
    {
        var quickLook = Candidates.FirstOrDefault(File.Exists);
        if (quickLook is null)
            return Task.FromResult(false);
        LastToggleTick = Environment.TickCount64;
        var startInfo = new ProcessStartInfo(quickLook) { UseShellExecute = false };
        startInfo.ArgumentList.Add(path);
        return ShellLauncher.StartAsync(startInfo);
    }
}
