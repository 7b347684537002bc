using System.ComponentModel;
using System.Diagnostics;
using System.IO;

namespace NorroTia.App.Taskbar;

/// <summary>
/// Launches the taskbar guard: a copy of this binary named NorroTia.TaskbarGuard.exe, which
/// EntryPoint runs as the helper only. Start proves the guard can run and that no other live
/// host owns a journal (the guard's restore pass exits 0); StartWatcher then attaches a guard to
/// a bound run with --watch-taskbar-host, which restores the taskbar if this process dies.
/// Both happen inside a per-session guard scope that one starting owner holds at a time.
/// </summary>
internal static class TaskbarFullHideWatchdogLaunch
{
    private const string OwnerSuffix = ".Owner";
    private const string GuardSuffix = ".Guard";
    private const string RestoreSwitch = "--restore-taskbar";

    internal static string OwnerEventName(string scope) => scope + OwnerSuffix;

    /// <summary>
    /// Enters the guard scope as the starting owner and marks it ready. A scope already held by
    /// another starting owner throws, so two hosts never start at once in one session.
    /// </summary>
    internal static EventWaitHandle CreateOwnerReadyEvent(string scope)
    {
        var ready = new EventWaitHandle(false, EventResetMode.ManualReset, OwnerEventName(scope), out bool createdNew);
        if (!createdNew)
        {
            ready.Dispose();
            throw new InvalidOperationException("another taskbar owner is starting in this session");
        }
        ready.Set();
        return ready;
    }

    /// <summary>
    /// The scope's guard event, reset until Start has launched the guard.
    /// </summary>
    internal static EventWaitHandle CreateGuardReadyEvent(string scope)
    {
        var ready = new EventWaitHandle(false, EventResetMode.ManualReset, scope + GuardSuffix);
        ready.Reset();
        return ready;
    }

    /// <summary>
    /// Launches the guard's ownership check inside the current owner's scope. The returned
    /// process exits 0 when no other live host holds a journal; null comes with the reason.
    /// </summary>
    internal static Process? Start(out string bindingError)
    {
        var scope = $@"Local\NorroTia-Taskbar-Guard-{CurrentSessionId()}";
        if (!EventWaitHandle.TryOpenExisting(OwnerEventName(scope), out var owner))
        {
            bindingError = "unbound (no owner in the guard scope)";
            return null;
        }
        using (owner)
        {
            if (!owner.WaitOne(0))
            {
                bindingError = "unbound (the owner is not ready)";
                return null;
            }
        }
        var process = Launch([RestoreSwitch], out bindingError);
        if (process is not null && EventWaitHandle.TryOpenExisting(scope + GuardSuffix, out var guard))
        {
            using (guard) guard.Set();
        }
        return process;
    }

    /// <summary>
    /// Starts the guard that watches this host for the run whose journal is on disk.
    /// </summary>
    internal static Process? StartWatcher(Guid run, out string error) =>
        Launch([TaskbarFullHideRecovery.GuardSwitch, run.ToString("N")], out error);

    private static Process? Launch(string[] arguments, out string error)
    {
        if (!TryPrepareImage(out var image, out error))
        {
            return null;
        }
        try
        {
            var info = new ProcessStartInfo(image)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = Path.GetDirectoryName(image)!,
            };
            foreach (var argument in arguments)
            {
                info.ArgumentList.Add(argument);
            }
            var process = Process.Start(info);
            error = process is null ? "not started" : "";
            return process;
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or IOException)
        {
            error = $"not started ({ex.Message})";
            return null;
        }
    }

    /// <summary>
    /// Places the guard copy beside this executable, refreshing it when it differs in size or
    /// time. A copy still in use by a running guard is reused.
    /// </summary>
    private static bool TryPrepareImage(out string image, out string error)
    {
        image = "";
        var source = Environment.ProcessPath;
        if (string.IsNullOrEmpty(source) || Path.GetDirectoryName(source) is not { Length: > 0 } directory)
        {
            error = "unavailable (no process path)";
            return false;
        }
        image = Path.Combine(directory, TaskbarFullHideRecovery.GuardImageName);
        if (string.Equals(Path.GetFullPath(source), Path.GetFullPath(image), StringComparison.OrdinalIgnoreCase))
        {
            error = "";
            return true;
        }
        try
        {
            var original = new FileInfo(source);
            var copy = new FileInfo(image);
            if (!copy.Exists || copy.Length != original.Length || copy.LastWriteTimeUtc != original.LastWriteTimeUtc)
            {
                File.Copy(source, image, overwrite: true);
                File.SetLastWriteTimeUtc(image, original.LastWriteTimeUtc);
            }
            error = "";
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            if (File.Exists(image))
            {
                error = "";
                return true;
            }
            error = $"unavailable ({ex.Message})";
            return false;
        }
    }

    private static int CurrentSessionId()
    {
        using var current = Process.GetCurrentProcess();
        return current.SessionId;
    }
}
