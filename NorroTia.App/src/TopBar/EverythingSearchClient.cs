/*
 * Sends a search query to a desktop search server window as a WM_COPYDATA message and waits for
 * its reply, which arrives as another WM_COPYDATA on a hooked HwndSource. The reply is parsed into
 * file and folder candidates. Only one request is pending at a time: _pending and _replyId tie the
 * window hook to the latest SearchAsync call, and starting a new search cancels the one still
 * waiting. SearchAsync must run on the source's dispatcher thread. Dispose removes the hook and
 * makes later searches return Unavailable.
 */
using System.Buffers.Binary;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows.Interop;
using System.Windows.Threading;
using NorroTia.App.Interop;
using NorroTia.Core.Services;
using NorroTia.Core.TopBar;

namespace NorroTia.App.TopBar;

/// <summary>
/// Available false means no server, a timeout or a malformed reply. Available true with no
/// candidates is a genuine empty result.
/// </summary>
internal sealed record EverythingSearchResult(bool Available, IReadOnlyList<TopBarSearchCandidate> Candidates)
{
    internal static EverythingSearchResult Unavailable { get; } = new(false, []);
}

internal sealed class EverythingSearchClient : IDisposable
{
    internal const int MaximumCandidates = 128;
    private const int MaximumReplyBytes = 2_097_152;
    private const int WmCopyData = 0x004A;
    private const int QueryUnicode = 2;
    private const int RegexSearchFlag = 8;
    private readonly HwndSource _source;
    private TaskCompletionSource<byte[]?>? _pending;
    private uint _replyId;
    private bool _disposed;
    /// <summary>
    /// Static and advanced with Interlocked, so reply ids stay distinct across client instances.
    /// </summary>
    private static int _nextReplyId = 0x424C0000;

    internal EverythingSearchClient(HwndSource source)
    {
        _source = source;
        source.AddHook(OnMessage);
    }

    internal async Task<EverythingSearchResult> SearchAsync(string query, CancellationToken cancellationToken, nint? serverWindow = null)
    {
        _source.Dispatcher.VerifyAccess();
        cancellationToken.ThrowIfCancellationRequested();
        if (_disposed || string.IsNullOrWhiteSpace(query) || query.Length > 256) return EverythingSearchResult.Unavailable;
        var server = serverWindow ?? NativeMethods.FindWindowW("EVERYTHING_TASKBAR_NOTIFICATION", null);
        if (server == 0 && serverWindow is null) server = NativeMethods.FindWindowW("EVERYTHING_TASKBAR_NOTIFICATION_(1.5a)", null);
        if (server == 0) return EverythingSearchResult.Unavailable;

        // A search still awaiting its reply sees its task cancelled, so its await throws to its
        // caller.
        _pending?.TrySetCanceled();
        // Asynchronous continuations keep TrySetResult in OnMessage from running the awaiting code
        // inside the window procedure.
        var pending = new TaskCompletionSource<byte[]?>(TaskCreationOptions.RunContinuationsAsynchronously);
        _pending = pending;
        _replyId = unchecked((uint)Interlocked.Increment(ref _nextReplyId));
        var request = CreateRequest(_source.Handle, _replyId, query);
        var replyWindow = _source.Handle;
        // The blocking send runs on the pool, which leaves the UI thread free to receive the
        // reply. A failed or cancelled send completes with an empty array, which ParseResponse
        // maps to Unavailable.
        _ = Task.Run(() =>
        {
            if (cancellationToken.IsCancellationRequested || !SendQuery(server, replyWindow, request)) pending.TrySetResult([]);
        }, CancellationToken.None);

        try
        {
            try
            {
                var response = await pending.Task.WaitAsync(TimeSpan.FromMilliseconds(600), cancellationToken);
                return await Task.Run(() => ParseResponse(response), cancellationToken);
            }
            catch (TimeoutException)
            {
                return EverythingSearchResult.Unavailable;
            }
        }
        finally
        {
            // A newer search may already have replaced _pending, so only this call's own source is
            // cleared.
            if (ReferenceEquals(_pending, pending)) _pending = null;
        }
    }

    internal static byte[] CreateRequest(nint replyWindow, uint replyId, string query)
    {
        // Whitespace-separated terms are escaped and become lookaheads, so every term must appear
        // in any order. For "foo bar" the pattern is "^(?=.*foo)(?=.*bar).*": 21 UTF-16
        // characters, 44 bytes with the terminator, and 64 bytes for the whole request.
        var terms = query.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Take(16);
        var search = "^" + string.Concat(terms.Select(static token => "(?=.*" + Regex.Escape(token) + ")")) + ".*";
        byte[] text = [.. System.Text.Encoding.Unicode.GetBytes(search), 0, 0];
        // Header: reply window (low 32 bits) at 0, reply id at 4, flags at 8, bytes 12–15 left
        // zero, maximum results at 16, and query text from 20.
        var request = new byte[20 + text.Length];
        BinaryPrimitives.WriteUInt32LittleEndian(request, unchecked((uint)replyWindow));
        BinaryPrimitives.WriteUInt32LittleEndian(request.AsSpan(4), replyId);
        BinaryPrimitives.WriteUInt32LittleEndian(request.AsSpan(8), RegexSearchFlag);
        BinaryPrimitives.WriteUInt32LittleEndian(request.AsSpan(16), MaximumCandidates);
        text.CopyTo(request, 20);
        return request;
    }

    private static bool SendQuery(nint server, nint replyWindow, byte[] request)
    {
        // Pinned so the pointer passed in COPYDATASTRUCT stays valid for the whole synchronous
        // send, which times out after 150 ms.
        var pinned = GCHandle.Alloc(request, GCHandleType.Pinned);
        try
        {
            var data = new EverythingNativeMethods.CopyData { Id = QueryUnicode, Length = request.Length, Data = pinned.AddrOfPinnedObject() };
            return EverythingNativeMethods.SendMessageTimeout(server, WmCopyData, replyWindow, ref data, TopBarSystemNativeMethods.SmtoAbortIfHung, 150, out var result) != 0 && result != nint.Zero;
        }
        finally { pinned.Free(); }
    }

    private nint OnMessage(nint hwnd, int message, nint wParam, nint lParam, ref bool handled)
    {
        if (message != WmCopyData || _pending is not { } pending || lParam == 0) return nint.Zero;
        var data = Marshal.PtrToStructure<EverythingNativeMethods.CopyData>(lParam);
        // Replies tagged with an older id are passed on unhandled.
        if (data.Id != _replyId) return nint.Zero;
        handled = true;
        if (data.Length < 28 || data.Length > MaximumReplyBytes || data.Data == nint.Zero)
        {
            pending.TrySetResult([]);
            return 1;
        }
        // The data is copied while the message is being handled, because the sender's buffer is
        // valid only during that message.
        var bytes = new byte[data.Length];
        Marshal.Copy(data.Data, bytes, 0, bytes.Length);
        pending.TrySetResult(bytes);
        return 1;
    }

    internal static EverythingSearchResult ParseResponse(ReadOnlySpan<byte> bytes)
    {
        if (bytes.Length < 28 || bytes.Length > MaximumReplyBytes) return EverythingSearchResult.Unavailable;
        var count = BinaryPrimitives.ReadUInt32LittleEndian(bytes[20..]);
        // The bound is computed in ulong so a large count cannot overflow. With count 2, records
        // sit at 28 and 40 and strings start at 52.
        if (count > MaximumCandidates || 28UL + count * 12UL > (ulong)bytes.Length) return EverythingSearchResult.Unavailable;
        var candidates = new List<TopBarSearchCandidate>((int)count);
        var stringsStart = 28 + (int)count * 12;
        for (var index = 0; index < count; index++)
        {
            var record = bytes.Slice(28 + index * 12, 12);
            var flags = BinaryPrimitives.ReadUInt32LittleEndian(record);
            var name = ReadString(bytes, BinaryPrimitives.ReadUInt32LittleEndian(record[4..]), stringsStart);
            var folder = ReadString(bytes, BinaryPrimitives.ReadUInt32LittleEndian(record[8..]), stringsStart);
            // A bad string offset, or a name that contains a path separator, rejects the whole
            // reply rather than just that entry.
            if (name is null || folder is null || name.IndexOfAny(['\\', '/']) >= 0) return EverythingSearchResult.Unavailable;
            var path = Path.Combine(folder, name);
            if (!Path.IsPathFullyQualified(path)) continue;
            // Bit 0 of a record's flags marks a folder.
            candidates.Add(new((flags & 1) != 0 ? TopBarSearchItemKind.Folder : TopBarSearchItemKind.File,
                FileMappingService.GetDisplayName(path), name, path));
        }
        return new(true, candidates);
    }

    private static string? ReadString(ReadOnlySpan<byte> bytes, uint offset, int stringsStart)
    {
        // The offset must fall in the string area, leave room for one UTF-16 unit and be even. The
        // string ends at the first aligned pair of zero bytes; without one it is null.
        if (offset < stringsStart || offset > bytes.Length - 2 || (offset & 1) != 0) return null;
        var start = (int)offset;
        for (var index = start; index + 1 < bytes.Length; index += 2)
        {
            if (bytes[index] == 0 && bytes[index + 1] == 0) return System.Text.Encoding.Unicode.GetString(bytes[start..index]);
        }
        return null;
    }

    /// <summary>
    /// Hooks and pending state are touched without locks, so this is meant to run on the dispatcher
    /// thread like SearchAsync.
    /// </summary>
    public void Dispose()
    {
        _disposed = true;
        _pending?.TrySetCanceled();
        _pending = null;
        _source.RemoveHook(OnMessage);
    }
}
