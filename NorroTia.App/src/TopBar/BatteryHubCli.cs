/*
 * Finds a configured command-line executable, confirms through its opened handle that it lives on
 * a local drive, runs it with a JSON flag, and returns its standard output. GetConfiguredPath and
 * ResolveLocalExecutable filter the path, ReadAsync moves the scan to the thread pool, and
 * ScanAsync reads output with a size cap and a time limit. Timeouts, a nonzero exit code,
 * malformed output and expected process errors all give null. Cancellation by the caller's token
 * propagates, and the child process tree is killed in every outcome.
 */
using System.IO;
using System.Text;
using Microsoft.Win32;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;

namespace NorroTia.App.TopBar;

internal static class BatteryHubCli
{
    private const string ExecutableName = "BatteryHub.exe";
    private static readonly TimeSpan ScanTimeout = TimeSpan.FromSeconds(15);
    private const int MaxOutputCharacters = 256 * 1024;

    /// <summary>
    /// Accepts only drive-letter paths whose file name matches ExecutableName, ignoring case, and
    /// returns them normalised. For example "C:\" fails the length check, while UNC and "\\?\"
    /// paths fail the letter-and-colon test.
    /// </summary>
    internal static string? GetConfiguredPath(string? path)
    {
        if (path is null || path.Length <= 3 || !char.IsAsciiLetter(path[0]) || path[1] != ':' || !Path.IsPathFullyQualified(path)) return null;
        try
        {
            var full = Path.GetFullPath(path);
            return string.Equals(Path.GetFileName(full), ExecutableName, StringComparison.OrdinalIgnoreCase) ? full : null;
        }
        catch (Exception exception) when (exception is ArgumentException or IOException or NotSupportedException) { return null; }
    }

    /// <summary>Resolves the same file object that will be executed; reparse aliases are not followed away from local storage.</summary>
    internal static string? ResolveLocalExecutable(string? path)
    {
        var candidate = GetConfiguredPath(path);
        if (candidate is null) return null;
        try
        {
            if (!IsLocalDrive(candidate)) return null;
            using var handle = File.OpenHandle(candidate, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
            var buffer = new StringBuilder(260);
            // With flags 0 the handle's final path comes back in DOS form after reparse points are
            // followed. If the buffer is too small, the call returns the size it needs, so the
            // second call retries once with that capacity, up to 32,768.
            var length = Interop.NativeMethods.GetFinalPathNameByHandleW(handle, buffer, (uint)buffer.Capacity, 0);
            if (length >= buffer.Capacity && length <= 32_768)
            {
                buffer.EnsureCapacity((int)length);
                length = Interop.NativeMethods.GetFinalPathNameByHandleW(handle, buffer, (uint)buffer.Capacity, 0);
            }
            // A result that still does not fit, or lacks the "\\?\" prefix, is rejected. The
            // stripped path then passes the same name, drive-letter and local-drive checks again,
            // so a link that leads to another name or to a network location fails.
            if (length <= @"\\?\".Length || length >= buffer.Capacity || !buffer.ToString().StartsWith(@"\\?\", StringComparison.Ordinal)) return null;
            var opened = GetConfiguredPath(buffer.ToString(@"\\?\".Length, (int)length - @"\\?\".Length));
            return opened is not null && IsLocalDrive(opened) ? opened : null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException) { return null; }
    }

    /// <summary>
    /// Fixed, removable and RAM drives count as local; network, optical and unknown drive types do
    /// not.
    /// </summary>
    private static bool IsLocalDrive(string path) => new DriveInfo(Path.GetPathRoot(path)!).DriveType is DriveType.Fixed or DriveType.Removable or DriveType.Ram;

    internal static Task<string?> ReadAsync(string executablePath, CancellationToken cancellationToken) =>
        Task.Run(() => ScanAsync(executablePath, cancellationToken), cancellationToken);

    private static async Task<string?> ScanAsync(string executablePath, CancellationToken cancellationToken)
    {
        string? result = null;
        cancellationToken.ThrowIfCancellationRequested();
        var executable = ResolveLocalExecutable(executablePath);
        if (executable is null) return null;
        // Linked to the caller's token so that either the caller or the ScanTimeout deadline set
        // below can stop the reads and waits.
        using var scanCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        using var process = new Process();
        process.StartInfo = new ProcessStartInfo
        {
            FileName = executable,
            WorkingDirectory = Path.GetDirectoryName(executable)!,
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = new UTF8Encoding(false, true)
        };
        process.StartInfo.ArgumentList.Add("--json");
        Task<string>? outputRead = null;
        Task? errorRead = null;
        Exception? fatal = null;
        try
        {
            scanCancellation.CancelAfter(ScanTimeout);
            scanCancellation.Token.ThrowIfCancellationRequested();
            if (!process.Start()) return null;
            // Standard error is drained and discarded so the child cannot block on a full error
            // pipe while standard output is still being read.
            errorRead = process.StandardError.BaseStream.CopyToAsync(Stream.Null, scanCancellation.Token);
            outputRead = ReadBoundedOutputAsync(process.StandardOutput, scanCancellation.Token);
            var json = await outputRead.WaitAsync(scanCancellation.Token).ConfigureAwait(false);
            await process.WaitForExitAsync(scanCancellation.Token).ConfigureAwait(false);
            await errorRead.WaitAsync(scanCancellation.Token).ConfigureAwait(false);
            result = process.ExitCode == 0 && !string.IsNullOrWhiteSpace(json) ? json : null;
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested) { result = null; }
        catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or IOException or InvalidDataException or InvalidOperationException or ArgumentException) { result = null; }
        finally
        {
            // Cancels pending pipe reads before the process is stopped. A failure from
            // StopProcessAsync is kept and rethrown after cleanup with its original stack.
            scanCancellation.Cancel();
            try { await StopProcessAsync(process).ConfigureAwait(false); }
            catch (Exception exception) { fatal = exception; }
            if (outputRead is not null) ObservePipeFault(outputRead);
            if (errorRead is not null) ObservePipeFault(errorRead);
        }
        if (fatal is not null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(fatal).Throw();
        return result;
    }

    /// <summary>
    /// Checks each chunk before appending, so the text never exceeds MaxOutputCharacters. With
    /// 262,000 characters held and 4,096 just read, only 144 remain, so the read throws
    /// InvalidDataException, which ScanAsync turns into null.
    /// </summary>
    private static async Task<string> ReadBoundedOutputAsync(StreamReader reader, CancellationToken cancellationToken)
    {
        var output = new StringBuilder();
        var buffer = new char[4096];
        while (true)
        {
            var read = await reader.ReadAsync(buffer.AsMemory(), cancellationToken).ConfigureAwait(false);
            if (read <= 0) break;
            if (read > MaxOutputCharacters - output.Length) throw new InvalidDataException("BatteryHub 输出超过大小限制。");
            output.Append(buffer, 0, read);
        }
        return output.ToString();
    }

    /// <summary>
    /// Kills the whole process tree and waits at most one second for the exit. A process that never
    /// started or already exited makes HasExited or Kill throw, and those errors are swallowed.
    /// </summary>
    private static async Task StopProcessAsync(Process process)
    {
        try
        {
            if (!process.HasExited)
            {
                process.Kill(entireProcessTree: true);
                using var stopDeadline = new CancellationTokenSource(TimeSpan.FromSeconds(1));
                await process.WaitForExitAsync(stopDeadline.Token).ConfigureAwait(false);
            }
        }
        catch (Exception exception) when (exception is InvalidOperationException or System.ComponentModel.Win32Exception or AggregateException or OperationCanceledException) { }
    }

    /// <summary>
    /// Reads the Exception of a pipe task that faults so the fault counts as observed. Tasks that
    /// finished successfully or were cancelled are left alone.
    /// </summary>
    private static void ObservePipeFault(Task task)
    {
        if (task is { IsCompletedSuccessfully: false }) _ = task.ContinueWith(static faulted => _ = faulted.Exception, CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
    }
}
