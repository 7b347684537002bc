/*
 * Caches the latest tray snapshot and runs one background read at a time, with every cache access
 * and read-task swap done under a single lock. A cached snapshot is dropped as soon as the
 * supplied Explorer process id no longer matches it.
 */
namespace NorroTia.App.Tray;

internal sealed class TraySnapshotCache
{
    private readonly Func<uint> readExplorerProcessId;
    private readonly Func<TraySnapshot?> readSnapshot;
    private readonly object gate = new();
    /// <summary>
    /// The last read started; while it is still running, every caller gets this same task.
    /// </summary>
    private Task<TraySnapshot?>? read;
    private TraySnapshot? cached;

    public TraySnapshotCache(Func<uint> readExplorerProcessId, Func<TraySnapshot?> readSnapshot)
    {
        this.readExplorerProcessId = readExplorerProcessId;
        this.readSnapshot = readSnapshot;
    }

    internal TrayPanelEntry[]? CachedSnapshot
    {
        get
        {
            lock (gate)
                return ReadCurrentCache()?.Entries;
        }
    }

    internal Task<TraySnapshot?> ReadAsync(bool force = false)
    {
        lock (gate)
        {
            if (read is { IsCompleted: false })
                return read;
            var current = ReadCurrentCache();
            // Without force, a finished read is reused only while the cache is still current; e.g.
            // if the process id moves from 100 to 200, the cache empties and a new read starts.
            if (!force && current is not null
                && read is { IsCompletedSuccessfully: true } && read.Result is not null)
                return read;
            read = Task.Run(() =>
            {
                var snapshot = readSnapshot();
                lock (gate)
                {
                    ReadCurrentCache();
                    // The ReadCurrentCache call above clears any stale cache; a snapshot with id
                    // 0, or whose id no longer matches, is returned as null and not cached.
                    if (snapshot is null || snapshot.ExplorerProcessId == 0
                        || snapshot.ExplorerProcessId != readExplorerProcessId())
                        return null;
                    cached = snapshot;
                    return snapshot;
                }
            });
            return read;
        }
    }

    /// <summary>
    /// Callers must hold gate.
    /// </summary>
    private TraySnapshot? ReadCurrentCache()
    {
        if (cached is not null && cached.ExplorerProcessId != readExplorerProcessId())
            cached = null;
        return cached;
    }
}
