/*
 * Persists a per-user journal of taskbar state and restores the taskbar from it, both for the host
 * process and for a separate watchdog process. Every journal read, write and restore runs inside
 * WithLock, a per-user mutex, so processes cannot overwrite or delete each other's record. Restore
 * retries under the lock and removes the journal only once input, flags and visibility are back.
 * Per-run Ready and Stop events connect host and watchdog: Watch sets Ready, then waits for Stop
 * or for host exit, and restores only after an exit.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using System.Text.Json;
using NorroTia.App.Interop;
using NorroTia.Core.Taskbar;

namespace NorroTia.App.Taskbar;

internal static class TaskbarFullHideRecovery
{
    private static readonly string JournalPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "NorroTiaWidgets", "taskbar-full-hide-recovery.json");
    internal const string GuardImageName = "NorroTia.TaskbarGuard.exe";
    internal const string GuardSwitch = "--watch-taskbar-host";
    private const string RecoveryMutexPrefix = @"Global\NorroTia.TaskbarFullHide.Recovery.";

    /// <summary>
    /// Local\ names are per session, and the run id in N format keeps each run's events distinct.
    /// </summary>
    private static string EventName(Guid run, string kind)
        => $@"Local\NorroTia.TaskbarFullHide.{kind}.{run:N}";

    internal static bool Write(TaskbarFullHideJournal journal)
        => WithLock(() =>
        {
            // Creation fails while any journal exists, so only one run at a time can own the
            // taskbar.
            if (Read() is not null) return false;
            Save(journal, false);
            return true;
        });

    internal static bool Update(TaskbarFullHideJournal journal)
        => WithLock(() =>
        {
            // Only the run that owns the journal may overwrite it.
            if (Read()?.RunId != journal.RunId) return false;
            Save(journal, true);
            return true;
        });

    private static void Save(TaskbarFullHideJournal journal, bool overwrite)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(JournalPath)!);
        // Writing a temporary file, flushing it to disk and then moving it keeps a half-written
        // journal from ever sitting at JournalPath. With overwrite false the move throws
        // IOException if a journal already exists, and WithLock turns that into false.
        var temporary = JournalPath + ".tmp";
        using (var stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            JsonSerializer.Serialize(stream, journal);
            stream.Flush(true);
        }
        File.Move(temporary, JournalPath, overwrite);
    }

    internal static bool Restore(TaskbarFullHideJournal? known = null, int attempts = 2)
    {
        TaskbarFullHideWindows? windows = null;
        Guid? run = null;
        // Kept across attempts, so the extra show request goes out at most once per bar and
        // process.
        var requested = new HashSet<(nint, uint)>();
        for (var attempt = 0; attempt < attempts; attempt++)
        {
            var stopRetrying = false;
            if (WithLock(() =>
            {
                TaskbarFullHideJournal? current;
                var malformed = false;
                // An unreadable journal falls back to the caller's copy and is later moved aside
                // instead of deleted.
                try { current = Read(); }
                catch (InvalidDataException)
                {
                    current = known;
                    malformed = true;
                }
                if (current is null && !malformed)
                {
                    if (known is null) return true;
                    current = known;
                }
                // The expected run is the caller's or the one seen on an earlier attempt; a
                // different run id means another run owns the journal, so retrying stops.
                if (!malformed && (known?.RunId ?? run) is { } expected && current!.RunId != expected)
                {
                    stopRetrying = true;
                    return false;
                }
                // Without a known journal the caller is not the host. A recorded host that is
                // still alive, matched by pid and start time so a reused pid does not count, still
                // owns the taskbar.
                if (known is null && current is not null)
                {
                    using var process = OpenProcess(current.HostPid);
                    if (process is { HasExited: false }
                        && process.StartTime.ToUniversalTime().Ticks == current.HostStartedUtcTicks)
                    {
                        stopRetrying = true;
                        return false;
                    }
                }
                run = current?.RunId;
                // Windows are resolved once, from the first journal's shell, and reused by later
                // attempts.
                windows ??= new TaskbarFullHideWindows(current?.Shell);
                var (primary, pid, _, bars) = windows.Read();
                // No primary taskbar yet, so this attempt fails and the loop retries after 100 ms.
                if (primary == nint.Zero) return false;
                var ok = true;
                foreach (var bar in bars) ok &= TaskbarFullHideWindows.ApplyInput(bar, pid, true);
                // A journal not yet bound to a shell recorded no flags, and nothing was changed.
                if (ok && current is { Shell: not null })
                    ok = TaskbarFullHideWindows.SetFlags(primary, pid, current.OriginalAppBarFlags);
                foreach (var bar in bars)
                {
                    var show = DockNativeMethods.IsWindowEnabled(bar) && requested.Add((bar, pid));
                    ok &= TaskbarFullHideWindows.ApplyVisibility(bar, pid, true, show);
                }
                // The primary must still belong to the same process, so a shell restart during the
                // restore counts as a failed attempt.
                if (!ok || TaskbarFullHideWindows.PidOf(primary) != pid) return false;
                if (malformed) File.Move(JournalPath, $"{JournalPath}.{Guid.NewGuid():N}.invalid");
                else File.Delete(JournalPath);
                // Sets the run's Stop event, so a watchdog waiting in Watch exits without
                // restoring again.
                if (run is { } complete
                    && EventWaitHandle.TryOpenExisting(EventName(complete, "Stop"), out var stop))
                    using (stop) stop.Set();
                return true;
            })) return true;
            if (stopRetrying) return false;
            if (attempt + 1 < attempts) Thread.Sleep(100);
        }
        return false;
    }

    /// <summary>
    /// True while a restore is still owed: a journal from an earlier run is on disk, or another
    /// owner in this session is inside its start within the guard scope.
    /// </summary>
    internal static bool HasRestoreTicket(string guardScope)
    {
        if (File.Exists(JournalPath)) return true;
        // Only the existence of the owner event matters, so the opened handle is released at once.
        if (!EventWaitHandle.TryOpenExisting(TaskbarFullHideWatchdogLaunch.OwnerEventName(guardScope), out var owner))
            return false;
        owner.Dispose();
        return true;
    }

    internal static EventWaitHandle CreateReadyEvent(Guid run)
        => new(false, EventResetMode.ManualReset, EventName(run, "Ready"));
    internal static EventWaitHandle CreateStopEvent(Guid run)
        => new(false, EventResetMode.ManualReset, EventName(run, "Stop"));

    internal static int Watch(Guid run)
    {
        try
        {
            var journal = Read();
            // Exit code 1 when the journal is missing or belongs to another run.
            if (journal?.RunId != run) return 1;
            using var host = OpenProcess(journal.HostPid);
            // Restores at once if the host is gone, its pid was reused, or no Stop event exists;
            // Restore(null) still refuses while the recorded host is alive, which yields 1.
            if (host is not { HasExited: false } ||
                host.StartTime.ToUniversalTime().Ticks != journal.HostStartedUtcTicks
                || !EventWaitHandle.TryOpenExisting(EventName(run, "Stop"), out var stop))
                return Restore(null, 30) ? 0 : 1;
            using (stop)
            using (var exited = new ProcessWaitHandle(host))
            {
                if (EventWaitHandle.TryOpenExisting(EventName(run, "Ready"), out var ready))
                    using (ready) ready.Set();
                // Index 0 is Stop, a clean shutdown that needs no restore; otherwise the host
                // exited and its journal is restored.
                return WaitHandle.WaitAny([stop, exited]) == 0
                    ? 0
                    : Restore(journal, 30) ? 0 : 1;
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            return Restore(null, 30) ? 0 : 1;
        }
    }
    private static TaskbarFullHideJournal? Read()
    {
        try
        {
            // A missing file or folder means there is no journal; content that Parse rejects
            // surfaces as InvalidDataException.
            return TaskbarFullHideJournal.Parse(File.ReadAllText(JournalPath))
                ?? throw new InvalidDataException("任务栏恢复记录无法读取。");
        }
        catch (FileNotFoundException) { return null; }
        catch (DirectoryNotFoundException) { return null; }
    }

    /// <summary>
    /// The process handle is signaled when the process exits; ownsHandle false leaves closing it to
    /// the Process object.
    /// </summary>
    private sealed class ProcessWaitHandle : WaitHandle
    {
        internal ProcessWaitHandle(Process process)
            => SafeWaitHandle = new Microsoft.Win32.SafeHandles.SafeWaitHandle(process.Handle, false);
    }
    internal static Process? OpenProcess(int pid)
    {
        try { return Process.GetProcessById(pid); }
        catch (ArgumentException) { return null; }
    }

    // One shared lock for every journal read/create/restore transition: independent processes
    // must not restore/delete underneath each other.
    private static bool WithLock(Func<bool> work)
    {
        try
        {
            using var owner = WindowsIdentity.GetCurrent();
            // Global\ plus the user's SID gives one mutex per user, shared across sessions.
            using var mutex = new Mutex(false, RecoveryMutexPrefix + owner.User!.Value);
            try
            {
                // A 4 s timeout counts as a failed attempt; an abandoned mutex is still acquired,
                // so the work goes ahead.
                if (!mutex.WaitOne(TimeSpan.FromSeconds(4))) return false;
            }
            catch (AbandonedMutexException) { }
            try { return work(); }
            finally { mutex.ReleaseMutex(); }
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException
            or UnauthorizedAccessException or Win32Exception or InvalidOperationException
            or ArgumentException) { return false; }
    }
}
