/*
 * Keeps two size-capped text logs in a data directory set by Open. The startup log holds
 * timestamped steps, each tagged with the build version and seconds since boot; the crash log
 * holds full exception details. Until Open runs, Write discards its lines, while WriteCrash still
 * writes to a default LocalApplicationData path.
 */
using System.IO;
using System.Reflection;
using System.Threading;

namespace NorroTia.App.Services;

/// <summary>
/// Startup and crash logs, each capped in size on every append.
/// </summary>
internal static class StartupLog
{
    /// <summary>
    /// Prefers the informational version, then the assembly version, then the literal unknown.
    /// </summary>
    internal static readonly string BuildVersion = typeof(StartupLog).Assembly
        .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
        ?? typeof(StartupLog).Assembly.GetName().Version?.ToString() ?? "unknown";

    /// <summary>
    /// Before Open, falls back to the NorroTiaWidgets folder under LocalApplicationData.
    /// </summary>
    internal static string DataDirectory
        => Path.GetDirectoryName(_path) ?? Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData), "NorroTiaWidgets");

    private const long MaximumBytes = 64L * 1024;
    private const long MaximumCrashBytes = 128L * 1024;
    private static string? _path;
    private static string? _crashPath;

    internal static void Open(string dataDirectory)
    {
        _path = Path.Combine(dataDirectory, "startup.log");
        _crashPath = Path.Combine(dataDirectory, "crash.log");
    }

    internal static void Write(string step)
    {
        var path = _path;
        if (path is null) return;
        // Environment.TickCount64 divided by 1000 gives whole seconds since the system started;
        // the cap is passed on to LocalLogFile.Append.
        LocalLogFile.Append(path, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}  [{BuildVersion}]  开机后 {Environment.TickCount64 / 1000} 秒  {step}", MaximumBytes);
    }

    /// <summary>
    /// Records an unhandled exception in the crash log and a one-line summary
    /// in the startup log.
    /// </summary>
    internal static void WriteCrash(string source, object? exceptionObject)
    {
        var path = _crashPath ?? Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData), "NorroTiaWidgets", "crash.log");
        var thread = Thread.CurrentThread;
        // The summary does not depend on the exception's ToString().
        var summary = exceptionObject is Exception ex
            ? ex.GetType().FullName + ": " + ex.Message
            : exceptionObject?.ToString() ?? "未知异常";
        var details = exceptionObject?.ToString() ?? "未知异常";
        var entry = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] version={BuildVersion} os={Environment.OSVersion.VersionString} " +
                    $"x64={Environment.Is64BitProcess} source={source} thread={thread.ManagedThreadId}({thread.Name ?? "unnamed"})\n{details}\n";
        LocalLogFile.Append(path, entry, MaximumCrashBytes);
        // The summary goes through Write, so it is dropped when Open was never called.
        Write("异常(" + source + ")：" + summary);
    }
}
