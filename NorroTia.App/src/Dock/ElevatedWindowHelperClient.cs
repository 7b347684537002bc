/*
 * Starts a separate helper executable with elevated rights and sends it window commands over a
 * named pipe, using fixed-layout binary messages. EnsureStartedAsync checks and hashes the helper
 * file, launches it with the parent pid and a fresh pipe name, then pings it until the helper
 * answers as elevated. ExecuteAsync snapshots the current pipe name and sends one minimize or
 * restore-and-focus request. A lock guards the shared process, pid, pipe name and decline flag. A
 * generation counter, bumped by Stop, makes any start that is still in flight drop its work, so a
 * helper launched after a Stop is shut down instead of being adopted.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace NorroTia.App.Dock;

/// <summary>
/// CommunicationFailed is true when no valid reply came back over the pipe, including when no
/// helper is alive. A false Succeeded with CommunicationFailed false means the helper replied and
/// reported failure, usually with Win32Error set.
/// </summary>
internal sealed record ElevatedHelperCallResult(
    bool Succeeded,
    bool CommunicationFailed,
    uint Win32Error,
    bool IsMinimizedAfter,
    nint ForegroundAfter);

internal sealed class ElevatedWindowHelperClient : IDisposable
{
    /// <summary>
    /// Native error code that marks the elevation prompt as declined; it is compared with the
    /// Win32Exception from Process.Start.
    /// </summary>
    private const int ErrorCancelled = 1223;
    private const uint ErrorInvalidParameter = 87;
    /// <summary>
    /// Each handshake ping waits up to 400 ms to connect, followed by a 125 ms delay. Across 20
    /// attempts the connect waits and delays alone can add up to about 20 × 525 ms ≈ 10.5 s.
    /// </summary>
    private const int HandshakeAttempts = 20;
    private const int HandshakeDelayMs = 125;
    private const int ConnectTimeoutMs = 1200;
    private const int ShutdownTimeoutMs = 300;

    /// <summary>
    /// Every request carries this value and version, and SendRequestAsync rejects any reply that
    /// does not echo both.
    /// </summary>
    private const uint ProtocolMagic = 1112294728;
    private const uint ProtocolVersion = 1;

    private const uint CmdPing = 1;
    private const uint CmdRestoreAndFocus = 2;
    private const uint CmdMinimize = 3;
    private const uint CmdShutdown = 4;

    /// <summary>
    /// Allows only one launch at a time. The lighter _stateGate below protects the fields, which
    /// are read from many paths.
    /// </summary>
    private readonly SemaphoreSlim _startLock = new(initialCount: 1, maxCount: 1);
    private readonly object _stateGate = new();
    private Process? _helperProcess;
    private int _helperPid;
    private string? _pipeName;
    /// <summary>
    /// Incremented only by Stop. A start captures it under the lock and abandons its result if the
    /// value has changed by the time the launch or handshake finishes.
    /// </summary>
    private long _generation;
    private bool _uacDeclinedThisSession;
    private bool _disposed;

    /// <summary>
    /// Reports only whether the helper process is alive. It does not check whether the pipe
    /// responds; TryPingAsync does that.
    /// </summary>
    internal bool IsRunning
    {
        get
        {
            lock (_stateGate)
            {
                return IsProcessAliveLocked();
            }
        }
    }

    internal bool UacDeclinedThisSession
    {
        get
        {
            lock (_stateGate)
            {
                return _uacDeclinedThisSession;
            }
        }
    }

    internal void ResetSessionDecline()
    {
        lock (_stateGate)
        {
            _uacDeclinedThisSession = false;
        }
    }

    /// <summary>
    /// Returns Failed at once when this process is already elevated. Otherwise it takes a fast path
    /// if a live helper answers a ping, and it honours an earlier decline unless
    /// allowPromptWhenDeclined is true.
    /// </summary>
    internal async Task<ElevatedHelperStartStatus> EnsureStartedAsync(
        bool allowPromptWhenDeclined,
        CancellationToken cancellationToken = default)
    {
        if (Environment.IsPrivilegedProcess)
        {
            return ElevatedHelperStartStatus.Failed;
        }

        if (IsRunning && await TryPingAsync(cancellationToken).ConfigureAwait(false))
        {
            return ElevatedHelperStartStatus.Started;
        }

        if (!allowPromptWhenDeclined && UacDeclinedThisSession)
        {
            return ElevatedHelperStartStatus.DeclinedThisSession;
        }

        try
        {
            // A cancelled wait returns Failed instead of throwing, so callers only ever see a
            // status value.
            await _startLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return ElevatedHelperStartStatus.Failed;
        }

        try
        {
            if (_disposed)
            {
                return ElevatedHelperStartStatus.Failed;
            }

            // These checks repeat under _startLock because another caller may have started the
            // helper, or the user may have declined, while this call waited.
            if (IsRunning && await TryPingAsync(cancellationToken).ConfigureAwait(false))
            {
                return ElevatedHelperStartStatus.Started;
            }

            if (!allowPromptWhenDeclined && UacDeclinedThisSession)
            {
                return ElevatedHelperStartStatus.DeclinedThisSession;
            }

            // Drops a dead helper's handle and pipe name so the ping and state checks below do not
            // use them.
            ClearDeadProcess();

            long startGeneration;
            lock (_stateGate)
            {
                if (_disposed)
                {
                    return ElevatedHelperStartStatus.Failed;
                }

                startGeneration = _generation;
            }

            string? path = ResolveHelperPath();
            if (path is null)
            {
                return ElevatedHelperStartStatus.HelperMissing;
            }

            // Each launch gets a new name built from this process id and a new Guid, so a leftover
            // helper never shares a pipe with the new one.
            string pipeName = NorroTia.Core.Dock.ElevatedWindowControlRules.BuildPipeName(
                Environment.ProcessId,
                Guid.NewGuid());

            Process? process;
            try
            {
                // With UseShellExecute, the runas verb asks the shell to start the file elevated.
                // The helper receives the parent pid and the pipe name it must serve.
                ProcessStartInfo startInfo = new(path)
                {
                    UseShellExecute = true,
                    Verb = "runas",
                    Arguments = $"--parent-pid {Environment.ProcessId} --pipe {pipeName}",
                    WindowStyle = ProcessWindowStyle.Hidden
                };
                // The blocking start runs on the thread pool. The token only stops the work if it
                // is cancelled before the task begins; an open prompt keeps running.
                process = await Task.Run(() => Process.Start(startInfo), cancellationToken).ConfigureAwait(false);
            }
            catch (Win32Exception ex) when (ex.NativeErrorCode == ErrorCancelled)
            {
                lock (_stateGate)
                {
                    // The decline is recorded only if no Stop happened meanwhile, so an abandoned
                    // start cannot set the flag after a reset.
                    if (_generation == startGeneration)
                    {
                        _uacDeclinedThisSession = true;
                    }
                }

                return ElevatedHelperStartStatus.UserCancelled;
            }
            catch (OperationCanceledException)
            {
                return ElevatedHelperStartStatus.Failed;
            }
            catch (Exception)
            {
                return ElevatedHelperStartStatus.Failed;
            }

            // Process.Start can return null with shell execution when no new process handle is
            // produced, and that case is reported as a failure.
            if (process is null)
            {
                return ElevatedHelperStartStatus.Failed;
            }

            bool discardStartedProcess;
            lock (_stateGate)
            {
                // If the client was disposed or stopped during the prompt, the new helper belongs
                // to no one. It is told to shut down through its own pipe name, and only the local
                // handle is released.
                discardStartedProcess = _disposed || _generation != startGeneration;
                if (!discardStartedProcess)
                {
                    _helperProcess = process;
                    _helperPid = process.Id;
                    _pipeName = pipeName;
                }
            }

            if (discardStartedProcess)
            {
                ScheduleBestEffortShutdown(pipeName);
                process.Dispose();
                return ElevatedHelperStartStatus.Failed;
            }

            for (int attempt = 0; attempt < HandshakeAttempts; attempt++)
            {
                bool localStateValid;
                lock (_stateGate)
                {
                    // The loop stops early if the helper exits, the start is superseded or the
                    // client is disposed, instead of pinging a pipe that cannot answer.
                    localStateValid = !_disposed && _generation == startGeneration && IsProcessAliveLocked();
                }

                if (cancellationToken.IsCancellationRequested || !localStateValid)
                {
                    break;
                }

                if (await TryPingAsync(cancellationToken).ConfigureAwait(false))
                {
                    lock (_stateGate)
                    {
                        // This is rechecked after the ping because Stop or Dispose may have run
                        // while it was in flight. A successful handshake then clears any earlier
                        // decline.
                        if (_disposed || _generation != startGeneration)
                        {
                            ScheduleBestEffortShutdown(pipeName);
                            return ElevatedHelperStartStatus.Failed;
                        }

                        _uacDeclinedThisSession = false;
                    }

                    return ElevatedHelperStartStatus.Started;
                }

                try
                {
                    await Task.Delay(HandshakeDelayMs, cancellationToken).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }

            // A handshake that failed or timed out goes through Stop. This bumps the generation
            // and asks the helper to exit, leaving no half-started helper recorded.
            Stop();
            return ElevatedHelperStartStatus.Failed;
        }
        finally
        {
            try
            {
                _startLock.Release();
            }
            catch (ObjectDisposedException)
            {
                // Dispose ran while this start was in progress; there is nothing left to release.
            }
        }
    }

    /// <summary>
    /// A None operation, a zero handle or a zero pid returns the invalid-parameter code with
    /// CommunicationFailed false, without touching the pipe. Any operation other than Minimize is
    /// sent as restore-and-focus.
    /// </summary>
    internal async Task<ElevatedHelperCallResult> ExecuteAsync(
        NorroTia.Core.Dock.ElevatedWindowOperation operation,
        nint windowHandle,
        uint expectedPid,
        CancellationToken cancellationToken = default)
    {
        if (operation == NorroTia.Core.Dock.ElevatedWindowOperation.None ||
            windowHandle == 0 ||
            expectedPid == 0)
        {
            return new ElevatedHelperCallResult(false, false, ErrorInvalidParameter, false, 0);
        }

        string? pipeName;
        int helperPid;
        // The pipe name and pid are copied under the lock, and the request uses these copies even
        // if Stop clears the fields meanwhile.
        lock (_stateGate)
        {
            if (!IsProcessAliveLocked() || string.IsNullOrWhiteSpace(_pipeName))
            {
                return new ElevatedHelperCallResult(false, true, 0, false, 0);
            }

            pipeName = _pipeName;
            helperPid = _helperPid;
        }

        if (operation == NorroTia.Core.Dock.ElevatedWindowOperation.RestoreAndFocus && helperPid > 0)
        {
            // Passes the helper's pid to AllowSetForegroundWindow before a focus request. The
            // result is discarded, so a refusal does not block the call.
            _ = NorroTia.App.Interop.DockNativeMethods.AllowSetForegroundWindow((uint)helperPid);
        }

        HelperRequest request = new()
        {
            Magic = ProtocolMagic,
            Version = ProtocolVersion,
            Command = operation == NorroTia.Core.Dock.ElevatedWindowOperation.Minimize
                ? CmdMinimize
                : CmdRestoreAndFocus,
            ExpectedPid = expectedPid,
            Hwnd = unchecked((ulong)windowHandle)
        };

        HelperResponse? response = await SendRequestAsync(
            pipeName,
            request,
            ConnectTimeoutMs,
            cancellationToken).ConfigureAwait(false);
        if (response is null)
        {
            // ClearDeadProcess forgets the helper only if the process has exited, so a live helper
            // that missed one reply stays registered.
            ClearDeadProcess();
            return new ElevatedHelperCallResult(false, true, 0, false, 0);
        }

        return new ElevatedHelperCallResult(
            response.Value.Succeeded != 0,
            false,
            response.Value.Win32Error,
            response.Value.IsMinimizedAfter != 0,
            unchecked((nint)response.Value.ForegroundAfter));
    }

    /// <summary>
    /// Fields are swapped out under the lock, and the pipe shutdown and handle disposal happen
    /// outside it. Disposing the Process object releases only the local handle; ending the helper
    /// relies on the shutdown request.
    /// </summary>
    internal void Stop()
    {
        string? pipeName;
        Process? process;
        lock (_stateGate)
        {
            _generation++;
            pipeName = _pipeName;
            process = _helperProcess;
            _pipeName = null;
            _helperPid = 0;
            _helperProcess = null;
        }

        if (!string.IsNullOrWhiteSpace(pipeName))
        {
            ScheduleBestEffortShutdown(pipeName);
        }

        process?.Dispose();
    }

    private static void ScheduleBestEffortShutdown(string pipeName)
    {
        // This runs fire-and-forget with a 300 ms connect timeout, and every exception is
        // swallowed, so the caller never waits for or observes the helper's exit.
        _ = Task.Run(async () =>
        {
            try
            {
                HelperRequest shutdownRequest = new()
                {
                    Magic = ProtocolMagic,
                    Version = ProtocolVersion,
                    Command = CmdShutdown,
                    ExpectedPid = 0,
                    Hwnd = 0
                };
                _ = await SendRequestAsync(
                    pipeName,
                    shutdownRequest,
                    ShutdownTimeoutMs,
                    CancellationToken.None).ConfigureAwait(false);
            }
            catch
            {
                // Best effort only.
            }
        });
    }

    /// <summary>
    /// A second call returns at once. Stop runs before the semaphore is disposed, and a start still
    /// holding the semaphore tolerates ObjectDisposedException when it releases.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        Stop();
        _startLock.Dispose();
    }

    private async Task<bool> TryPingAsync(CancellationToken cancellationToken)
    {
        string? pipeName;
        lock (_stateGate)
        {
            pipeName = _pipeName;
        }

        if (string.IsNullOrWhiteSpace(pipeName))
        {
            return false;
        }

        HelperRequest request = new()
        {
            Magic = ProtocolMagic,
            Version = ProtocolVersion,
            Command = CmdPing,
            ExpectedPid = 0,
            Hwnd = 0
        };

        HelperResponse? response = await SendRequestAsync(pipeName, request, 400, cancellationToken).ConfigureAwait(false);
        // Both flags must be nonzero. A server that replies successfully but does not report
        // itself as the elevated helper does not count as started.
        return response is { Succeeded: not 0, IsElevatedHelper: not 0 };
    }

    /// <summary>
    /// Returns null for a timeout, cancellation, a closed pipe, a short reply or a wrong magic or
    /// version. Exception types other than the three caught here still propagate.
    /// </summary>
    private static async Task<HelperResponse?> SendRequestAsync(
        string pipeName,
        HelperRequest request,
        int connectTimeoutMs,
        CancellationToken cancellationToken)
    {
        try
        {
            // "." limits the connection to a pipe on the local machine.
            await using NamedPipeClientStream client = new(
                ".",
                pipeName,
                PipeDirection.InOut,
                PipeOptions.Asynchronous);

            await client.ConnectAsync(connectTimeoutMs, cancellationToken).ConfigureAwait(false);

            byte[] requestBytes = SerializeStruct(request);
            await client.WriteAsync(requestBytes, cancellationToken).ConfigureAwait(false);
            await client.FlushAsync(cancellationToken).ConfigureAwait(false);

            // With Pack = 1 the response is six uints plus one ulong, so 32 bytes. The loop
            // gathers partial reads until all 32 bytes arrive, and a zero-byte read means the
            // helper closed the pipe early.
            byte[] responseBytes = new byte[Marshal.SizeOf<HelperResponse>()];
            int totalRead = 0;
            while (totalRead < responseBytes.Length)
            {
                int read = await client.ReadAsync(responseBytes.AsMemory(totalRead), cancellationToken)
                    .ConfigureAwait(false);
                if (read == 0)
                {
                    return null;
                }

                totalRead += read;
            }

            HelperResponse response = DeserializeStruct<HelperResponse>(responseBytes);
            return response.Magic == ProtocolMagic &&
                   response.Version == ProtocolVersion
                ? response
                : null;
        }
        catch (OperationCanceledException)
        {
            return null;
        }
        catch (Exception ex) when (ex is IOException or TimeoutException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Callers must hold _stateGate. An exception from HasExited, for example with a handle that is
    /// no longer usable, counts as not alive.
    /// </summary>
    private bool IsProcessAliveLocked()
    {
        if (_helperProcess is null || _helperPid <= 0)
        {
            return false;
        }

        try
        {
            return !_helperProcess.HasExited;
        }
        catch
        {
            return false;
        }
    }

    private void ClearDeadProcess()
    {
        lock (_stateGate)
        {
            if (!IsProcessAliveLocked())
            {
                _helperProcess?.Dispose();
                _helperProcess = null;
                _helperPid = 0;
                _pipeName = null;
            }
        }
    }

    private static string? ResolveHelperPath()
    {
        // The helper must sit beside this process's executable. AppContext.BaseDirectory is used
        // only when no directory can be taken from the process path.
        string helperPath = Path.Combine(
            Path.GetDirectoryName(Environment.ProcessPath) ?? AppContext.BaseDirectory,
            "NorroTia.ElevatedWindowHelper.exe");
        if (!File.Exists(helperPath))
        {
            return null;
        }

        try
        {
            // Refuse to launch with administrator rights through a reparse point.
            FileAttributes attributes = File.GetAttributes(helperPath);
            if ((attributes & FileAttributes.ReparsePoint) != 0)
            {
                return null;
            }

            // Integrity check of the helper executable.
            const string VerifiedHelperSha256 =
                "13DBF555D25997C1A2C2B0E7B1F7179D91B54D6869CDC45205AAA3911BC42B4B";
            if (!string.IsNullOrWhiteSpace(VerifiedHelperSha256))
            {
                using FileStream stream = File.OpenRead(helperPath);
                // The whole file is hashed and compared as hex, ignoring case. A mismatch or an
                // I/O error returns null, which EnsureStartedAsync reports as HelperMissing.
                string actualSha256 = Convert.ToHexString(SHA256.HashData(stream));
                if (!string.Equals(actualSha256, VerifiedHelperSha256, StringComparison.OrdinalIgnoreCase))
                {
                    return null;
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }

        return helperPath;
    }

    /// <summary>
    /// Copies the struct's raw bytes in host byte order. Pack = 1 leaves no padding, so a request
    /// is four uints plus one ulong, 24 bytes.
    /// </summary>
    private static byte[] SerializeStruct<T>(T value)
        where T : unmanaged
    {
        byte[] bytes = new byte[Marshal.SizeOf<T>()];
        MemoryMarshal.Write(bytes, in value);
        return bytes;
    }

    private static T DeserializeStruct<T>(ReadOnlySpan<byte> bytes)
        where T : unmanaged
    {
        // MemoryMarshal.Read throws if the span is shorter than T. SendRequestAsync always passes
        // a buffer of the full size.
        return MemoryMarshal.Read<T>(bytes);
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private struct HelperRequest
    {
        public uint Magic;
        public uint Version;
        public uint Command;
        public uint ExpectedPid;
        public ulong Hwnd;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private struct HelperResponse
    {
        /// <summary>
        /// Magic and Version come first in both structs, so a reply from a mismatched protocol is
        /// rejected before its other fields are used.
        /// </summary>
        public uint Magic;
        public uint Version;
        public uint Succeeded;
        public uint Win32Error;
        public uint IsMinimizedAfter;
        public uint IsElevatedHelper;
        public ulong ForegroundAfter;
    }
}
