using System.ComponentModel;
using System.Diagnostics;

namespace NorroTia.App.Services;

/// <summary>Starts programs, documents and URLs through the shell without blocking the caller.</summary>
internal static class ShellLauncher
{
    /// <summary>
    /// Runs Process.Start on the thread pool, since shell execution can stall on slow or network
    /// targets. Returns false when the target is missing or the user cancels a prompt.
    /// </summary>
    internal static Task<bool> StartAsync(ProcessStartInfo startInfo)
    {
        ArgumentNullException.ThrowIfNull(startInfo);
        return Task.Run(() =>
        {
            try
            {
                Process.Start(startInfo)?.Dispose();
                return true;
            }
            catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or PlatformNotSupportedException)
            {
                StartupLog.Write($"无法打开 {startInfo.FileName}：{ex.Message}");
                return false;
            }
        });
    }
}
