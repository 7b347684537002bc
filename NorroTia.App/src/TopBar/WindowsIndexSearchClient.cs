/*
 * Searches the Windows Search index for files and folders through ADO COM objects created from
 * ProgIDs, and turns the returned rows into top-bar search candidates. SearchAsync checks the
 * query, takes a one-slot semaphore and runs the blocking ReadIndex on a thread-pool task. A
 * continuation releases the semaphore only when that task ends, so a read that has timed out still
 * holds the slot. ReadIndex builds SQL with CreateQuery, retries without the word-prefix clause
 * when the first pass is empty and ShouldFallbackToSubstringScan allows it, then hands the fetched
 * rows to ParseRows.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using NorroTia.Core.Services;
using NorroTia.Core.TopBar;

namespace NorroTia.App.TopBar;

internal static class WindowsIndexSearchClient
{
    /// <summary>
    /// Caps the SQL TOP clause, the GetRows count and the number of records ParseRows reads.
    /// </summary>
    internal const int MaximumCandidates = 128;
    /// <summary>
    /// Held from acquisition until the worker task finishes, not until the caller returns.
    /// </summary>
    private static readonly SemaphoreSlim QueryGate = new(1, 1);

    internal static Task<WindowsIndexSearchResult> SearchAsync(
        string query,
        CancellationToken cancellationToken)
    {
        return SearchAsync(query, cancellationToken, ReadIndex);
    }

    // The read operation is injectable so unit tests exercise the real acquisition,
    // timeout, cancellation and late-result release paths.  QueryGate allows at most
    // one unreleased worker task; exhausting it makes search unavailable rather than
    // allowing an unbounded number of abandoned background reads to accumulate.
    internal static async Task<WindowsIndexSearchResult> SearchAsync(
        string query,
        CancellationToken cancellationToken,
        Func<string, CancellationToken, WindowsIndexSearchResult> readIndex)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Blank queries and queries over 256 characters never reach the index.
        if (string.IsNullOrWhiteSpace(query) || query.Length > 256)
        {
            return WindowsIndexSearchResult.Unavailable;
        }

        // Waits up to 500 ms while an earlier read still holds the slot; cancellation throws
        // instead of returning.
        if (!await QueryGate.WaitAsync(TimeSpan.FromMilliseconds(500), cancellationToken))
        {
            return WindowsIndexSearchResult.Unavailable;
        }

        var task = Task.Run(() => readIndex(query, cancellationToken), cancellationToken);
        _ = task.ContinueWith(
            completedTask =>
            {
                // Reading Exception observes faults from reads the caller has already abandoned.
                _ = completedTask.Exception;
                QueryGate.Release();
            },
            CancellationToken.None,
            TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);

        try
        {
            // After 900 ms the caller gets Unavailable, but the worker keeps running and keeps the
            // gate until it ends.
            return await task.WaitAsync(TimeSpan.FromMilliseconds(900), cancellationToken);
        }
        catch (TimeoutException)
        {
            return WindowsIndexSearchResult.Unavailable;
        }
    }

    internal static string CreateQuery(
        string query,
        bool useWordPrefix = true)
    {
        // Splits on whitespace and keeps 16 tokens at most, escaping quotes and the LIKE wildcards
        // so they match literally; "a_b" becomes System.FileName LIKE '%a[_]b%'.
        var terms = query
            .Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
            .Take(16)
            .Select(token => "System.FileName LIKE '%" +
                token.Replace("'", "''")
                    .Replace("[", "[[]")
                    .Replace("%", "[%]")
                    .Replace("_", "[_]") +
                "%'");
        // The first run of two or more letters or digits; for "report 2024" this adds
        // CONTAINS(System.FileName, '"report*"') AND before the LIKE terms.
        var firstWord = Regex.Match(query, @"[\p{L}\p{Nd}]{2,}").Value;
        var wordMatch = useWordPrefix && firstWord.Length > 0
            ? "CONTAINS(System.FileName, '\"" + firstWord + "*\"') AND "
            : "";
        // The columns are ItemUrl then FileAttributes, which ParseRows reads as field indexes 0
        // and 1.
        return $"SELECT TOP {MaximumCandidates} System.ItemUrl, System.FileAttributes FROM SystemIndex " +
            "WHERE scope='file:' AND " +
            wordMatch +
            string.Join(" AND ", terms);
    }

    // CJK is one Unicode word and cannot be split by ASCII spaces.  A two-character
    // query is also valid, but the Windows Search word index may omit one-character
    // prefixes; falling back to the SQL LIKE substring scan keeps 王 and 王道 usable.
    internal static bool ShouldFallbackToSubstringScan(string query)
    {
        var firstWord = Regex.Match(query, @"[\p{L}\p{Nd}]{2,}");
        if (!firstWord.Success)
        {
            // Without such a word no CONTAINS clause was added, so a second pass would run the
            // same query.
            return false;
        }

        foreach (var character in query)
        {
            if (!char.IsAscii(character))
            {
                // Any non-ASCII character allows the fallback, so "王道" returns true.
                return true;
            }
        }

        // ASCII-only queries fall back only when the first word has four or more characters: "ab"
        // gives false, "report" gives true.
        return firstWord.Value.Length >= 4;
    }

    private static WindowsIndexSearchResult ReadIndex(
        string query,
        CancellationToken cancellationToken)
    {
        object? connection = null;
        object? recordset = null;
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A null type means the ProgID is not registered, which is reported as Unavailable.
            var connectionType = ConnectionType.Value;
            var recordsetType = RecordsetType.Value;
            if (connectionType is null || recordsetType is null)
            {
                return WindowsIndexSearchResult.Unavailable;
            }

            connection = Activator.CreateInstance(connectionType)!;
            recordset = Activator.CreateInstance(recordsetType)!;
            dynamic adoConnection = connection;
            dynamic adoRecordset = recordset;
            adoConnection.ConnectionTimeout = 1;
            adoConnection.CommandTimeout = 1;
            adoConnection.Open("Provider=Search.CollatorDSO;Extended Properties='Application=Windows';");
            cancellationToken.ThrowIfCancellationRequested();
            // The arguments are the ADO values for a forward-only cursor, read-only locking and a
            // text command.
            adoRecordset.Open(CreateQuery(query), adoConnection, 0, 1, 1);
            cancellationToken.ThrowIfCancellationRequested();
            if (adoRecordset.EOF)
            {
                // Reuses the same recordset, closing it before it is reopened with the query
                // without the prefix clause.
                if (ShouldFallbackToSubstringScan(query))
                {
                    adoRecordset.Close();
                    adoRecordset.Open(CreateQuery(query, useWordPrefix: false), adoConnection, 0, 1, 1);
                    cancellationToken.ThrowIfCancellationRequested();
                    if (adoRecordset.EOF)
                    {
                        return new WindowsIndexSearchResult(
                            Available: true,
                            Array.Empty<TopBarSearchCandidate>());
                    }
                }
                else
                {
                    return new WindowsIndexSearchResult(
                        Available: true,
                        Array.Empty<TopBarSearchCandidate>());
                }
            }

            // GetRows returns an array indexed as [field, record].
            var rows = (object[,])adoRecordset.GetRows(MaximumCandidates);
            return new WindowsIndexSearchResult(
                Available: true,
                ParseRows(rows));
        }
        catch (Exception exception) when (
            exception is COMException or InvalidCastException or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException)
        {
            // Only COM, cast and late-binding failures become Unavailable; cancellation exceptions
            // propagate.
            return WindowsIndexSearchResult.Unavailable;
        }
        finally
        {
            // Runs on every exit, closing the recordset before the connection it was opened on.
            CloseAndRelease(recordset);
            CloseAndRelease(connection);
        }
    }

    internal static IReadOnlyList<TopBarSearchCandidate> ParseRows(object[,] rows)
    {
        var candidates = new List<TopBarSearchCandidate>();
        // The second dimension holds the records, so each column is one search hit.
        for (var column = 0; column < Math.Min(rows.GetLength(1), MaximumCandidates); column++)
        {
            // Skips values that are not strings, not absolute URIs or not file URIs.
            if (rows[0, column] is not string url ||
                !Uri.TryCreate(url, UriKind.Absolute, out var uri) ||
                !uri.IsFile)
            {
                continue;
            }

            var path = uri.LocalPath;
            if (!Path.IsPathFullyQualified(path))
            {
                continue;
            }

            // Missing attributes count as 0, so the row is classed as a file.
            var attributes = rows[1, column] is null or DBNull
                ? 0L
                : Convert.ToInt64(rows[1, column]);
            var kind = (attributes & (long)FileAttributes.Directory) != 0
                ? TopBarSearchItemKind.Folder
                : TopBarSearchItemKind.File;
            candidates.Add(new TopBarSearchCandidate(
                kind,
                FileMappingService.GetDisplayName(path),
                Path.GetFileName(path),
                path));
        }

        return candidates;
    }

    private static void CloseAndRelease(object? value)
    {
        if (value is null)
        {
            return;
        }

        try
        {
            dynamic comObject = value;
            // Closes only objects whose State is not 0, the ADO closed state; a COMException here
            // is ignored so the release still runs.
            if (comObject.State != 0)
            {
                comObject.Close();
            }
        }
        catch (COMException)
        {
        }
        finally
        {
            // Drops every runtime-callable-wrapper reference so the COM object is freed now.
            Marshal.FinalReleaseComObject(value);
        }
    }

    /// <summary>
    /// Lazy resolves each ProgID once per process, and the cached null is reused when it is
    /// missing.
    /// </summary>
    private static readonly Lazy<Type?> ConnectionType = new(() =>
        Type.GetTypeFromProgID("ADODB.Connection"));
    private static readonly Lazy<Type?> RecordsetType = new(() =>
        Type.GetTypeFromProgID("ADODB.Recordset"));
}
