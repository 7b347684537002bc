/*
 * Keeps a process-wide, size-capped icon cache keyed by case-insensitive strings, with
 * least-recently-used eviction and a timer that drops icons left untouched for five minutes. All
 * state sits behind one lock: Icons and AccessOrder track the same keys with the oldest access
 * first, and each entry holds its own list node so it can be moved or removed directly. Loaders
 * run outside the lock; the async path merges concurrent requests for one key through Inflight,
 * and a generation number bumped by Clear stops loads begun earlier from writing back.
 * ShellIconProvider supplies icons for a path through the dock's resolver.
 */
using System.Windows;
using System.Windows.Media;
using NorroTia.App.Dock;
using NorroTia.Core.Dock;
using NorroTia.Core.Models;

namespace NorroTia.App.Services;

/// <summary>启动器图标内存缓存（LRU + 空闲定时清理）。</summary>
internal static class LauncherIconCache
{
    /// <summary>
    /// Hard cap; StoreIconLocked evicts least recently used entries before adding past it.
    /// </summary>
    internal const int MaxEntries = 256;
    /// <summary>
    /// Both the idle age after which an entry is trimmed and the longest delay the trim timer is
    /// ever given.
    /// </summary>
    internal static readonly TimeSpan IdleTrimDelay = TimeSpan.FromMinutes(5);

    private static readonly object Gate = new();
    private static readonly Dictionary<string, CacheEntry> Icons = new(StringComparer.OrdinalIgnoreCase);
    private static readonly LinkedList<string> AccessOrder = new();
    /// <summary>
    /// Pending async loads per key; a second request for a key already loading gets the same task.
    /// </summary>
    private static readonly Dictionary<string, Task<ImageSource?>> Inflight = new(StringComparer.OrdinalIgnoreCase);
    private static System.Threading.Timer? _idleTrimTimer;
    /// <summary>
    /// True while the one-shot timer is scheduled, so storing an icon does not reschedule it on
    /// every insert.
    /// </summary>
    private static bool _idleTrimArmed;
    /// <summary>
    /// Incremented by Clear; a load captures it before starting and stores its result only if it is
    /// unchanged.
    /// </summary>
    private static long _generation;

    /// <summary>
    /// Node is the entry's fixed handle in AccessOrder; the icon and access time are updated in
    /// place.
    /// </summary>
    private sealed class CacheEntry
    {
        public CacheEntry(ImageSource icon, LinkedListNode<string> node, long lastAccessedTick)
        {
            Icon = icon;
            Node = node;
            LastAccessedTick = lastAccessedTick;
        }

        public ImageSource Icon { get; set; }

        public LinkedListNode<string> Node { get; }

        public long LastAccessedTick { get; set; }
    }

    internal static int Count
    {
        get { lock (Gate) return Icons.Count; }
    }

    /// <summary>
    /// The NUL separator keeps these keys apart from plain path keys, since a Windows path cannot
    /// contain NUL.
    /// </summary>
    internal static string KeyForFileBoxPath(string path) => "filebox\0" + path;

    /// <summary>
    /// A hit counts as a use: the entry moves to the newest end and its idle clock restarts. Never
    /// loads.
    /// </summary>
    internal static bool TryGet(string key, out ImageSource? icon)
    {
        lock (Gate)
        {
            if (Icons.TryGetValue(key, out var cached))
            {
                TouchLocked(cached, Environment.TickCount64);
                icon = cached.Icon;
                return true;
            }

            icon = null;
            return false;
        }
    }

    /// <summary>
    /// On a miss the loader runs outside the lock, so two concurrent callers may both load;
    /// whichever stores first wins and the other receives that stored icon. A null result is
    /// returned but not cached, so the next call loads again.
    /// </summary>
    internal static ImageSource? GetOrLoadSync(string key, Func<ImageSource?> loader)
    {
        long generation;
        lock (Gate)
        {
            if (Icons.TryGetValue(key, out var cached))
            {
                TouchLocked(cached, Environment.TickCount64);
                return cached.Icon;
            }

            generation = _generation;
        }

        var icon = loader();
        // A frozen WPF image can be read from threads other than its creator; images that cannot
        // freeze are cached as they are.
        if (icon is { IsFrozen: false, CanFreeze: true })
        {
            icon.Freeze();
        }

        // If Clear ran during the load, the icon is returned without being cached.
        return StoreIcon(key, icon, generation);
    }

    /// <summary>
    /// 单条热路径查询 + 同 key 并发合并：
    /// <para>1) 先查缓存，命中立即返回（<see cref="Task.FromResult{TResult}"/>）；</para>
    /// <para>2) 未命中时再在同一把锁内做 Inflight 查询；已有在途 Task 则直接返回，避免重复加载；</para>
    /// <para>3) 否则登记 Inflight，调用 loader，完成后 <see cref="CompleteInflight"/> 归还缓存并摘除 Inflight。</para>
    /// </summary>
    internal static Task<ImageSource?> GetOrLoadAsync(
        string key,
        Func<Task<ImageSource?>> loader)
    {
        TaskCompletionSource<ImageSource?>? owner;
        long generation;
        lock (Gate)
        {
            if (Icons.TryGetValue(key, out var cached))
            {
                TouchLocked(cached, Environment.TickCount64);
                return Task.FromResult<ImageSource?>(cached.Icon);
            }

            if (Inflight.TryGetValue(key, out var inflight))
            {
                return inflight;
            }

            generation = _generation;
            // Continuations of awaiting callers run asynchronously, so completing the task does
            // not run their code inline on the loader's thread.
            owner = new TaskCompletionSource<ImageSource?>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            Inflight[key] = owner.Task;
        }

        // Not awaited: the loader starts on this thread up to its first await, and the shared task
        // completes when it finishes.
        _ = RunLoaderAsync(key, loader, owner, generation);
        return owner.Task;
    }

    /// <summary>
    /// Completes tcs with a result, never with an exception: a throwing loader yields null, which
    /// is not cached, so a later request retries.
    /// </summary>
    private static async Task RunLoaderAsync(
        string key,
        Func<Task<ImageSource?>> loader,
        TaskCompletionSource<ImageSource?> tcs,
        long generation)
    {
        ImageSource? resolved = null;
        try
        {
            resolved = await loader().ConfigureAwait(false);
        }
        catch
        {
            resolved = null;
        }
        finally
        {
            // Waiters get the icon as stored, which is an earlier cached instance if one was
            // stored for this key meanwhile.
            var stored = CompleteInflight(key, tcs.Task, resolved, generation);
            tcs.TrySetResult(stored);
        }
    }

    private static ImageSource? StoreIcon(string key, ImageSource? icon, long expectedGeneration)
    {
        if (icon is null)
        {
            return null;
        }

        lock (Gate)
        {
            if (expectedGeneration != _generation)
            {
                return icon;
            }

            return StoreIconLocked(key, icon);
        }
    }

    private static ImageSource? CompleteInflight(
        string key,
        Task<ImageSource?> expectedTask,
        ImageSource? icon,
        long expectedGeneration)
    {
        lock (Gate)
        {
            // Removes only this load's own registration: after Clear empties Inflight, a newer
            // load for the same key may have registered and must stay.
            if (Inflight.TryGetValue(key, out var current) && ReferenceEquals(current, expectedTask))
            {
                Inflight.Remove(key);
            }

            // Null results and results from before a Clear reach the waiters but are not cached.
            if (icon is null || expectedGeneration != _generation)
            {
                return icon;
            }

            return StoreIconLocked(key, icon);
        }
    }

    private static ImageSource? StoreIconLocked(string key, ImageSource icon)
    {
        var now = Environment.TickCount64;
        // If another load stored this key first, that instance is kept and returned so callers
        // share one icon.
        if (Icons.TryGetValue(key, out var existing))
        {
            TouchLocked(existing, now);
            return existing.Icon;
        }

        // Evicts from the least recently used end until there is room: at 256 entries, one is
        // removed before the new one is added.
        while (Icons.Count >= MaxEntries)
        {
            var oldest = AccessOrder.First;
            if (oldest is null)
            {
                break;
            }

            AccessOrder.RemoveFirst();
            Icons.Remove(oldest.Value);
        }

        var node = AccessOrder.AddLast(key);
        Icons[key] = new CacheEntry(icon, node, now);
        // The first store after the timer stopped arms it for the full idle delay.
        if (!_idleTrimArmed)
        {
            ScheduleIdleTrimLocked(IdleTrimDelay);
        }

        return icon;
    }

    /// <summary>
    /// 移除单条图标缓存。
    /// </summary>
    internal static void Remove(string key)
    {
        lock (Gate)
        {
            if (Icons.Remove(key, out var entry))
            {
                AccessOrder.Remove(entry.Node);
            }

            if (Icons.Count == 0)
            {
                StopIdleTrimLocked();
            }
        }
    }

    /// <summary>
    /// 清空所有图标缓存并递增世代号。
    /// <para>递增世代号防止旧 loader 把过期 icon 写回缓存。</para>
    /// </summary>
    internal static void Clear()
    {
        lock (Gate)
        {
            _generation++;
            Icons.Clear();
            AccessOrder.Clear();
            Inflight.Clear();
            StopIdleTrimLocked();
        }
    }

    /// <summary>
    /// Also the timer callback, with both arguments defaulted. Walks from the oldest entry,
    /// removing those idle at least maxAge or beyond the cap, and stops at the first recent enough
    /// entry, since the list is in access order. Returns how many entries were removed.
    /// </summary>
    internal static int TrimExpiredEntries(
        long? nowTick = null,
        TimeSpan? maxAge = null)
    {
        lock (Gate)
        {
            if (Icons.Count == 0)
            {
                StopIdleTrimLocked();
                return 0;
            }

            var currentTick = nowTick ?? Environment.TickCount64;
            // A negative age is treated as zero, which expires every entry.
            var expirationMs = Math.Max(0L, (long)(maxAge ?? IdleTrimDelay).TotalMilliseconds);
            var removed = 0;
            while (AccessOrder.First is { } oldest)
            {
                // A node with no dictionary entry is dropped without being counted.
                if (!Icons.TryGetValue(oldest.Value, out var entry))
                {
                    AccessOrder.RemoveFirst();
                    continue;
                }

                if (currentTick - entry.LastAccessedTick < expirationMs && Icons.Count <= MaxEntries)
                {
                    break;
                }

                AccessOrder.RemoveFirst();
                Icons.Remove(oldest.Value);
                removed++;
            }

            if (AccessOrder.First is { } next
                && Icons.TryGetValue(next.Value, out var nextEntry))
            {
                // Reschedules for when the new oldest entry expires: with a 300000 ms age and that
                // entry last used 120000 ms ago, the timer fires in 180000 ms; the delay is never
                // below one second.
                var nextDelayMs = Math.Max(1_000L, expirationMs
                    - Math.Max(0L, currentTick - nextEntry.LastAccessedTick));
                ScheduleIdleTrimLocked(TimeSpan.FromMilliseconds(nextDelayMs));
            }
            else
            {
                StopIdleTrimLocked();
            }

            return removed;
        }
    }

    /// <summary>
    /// TickCount64 does not go backwards, so moving touched entries to the end keeps access times
    /// rising along the list, which TrimExpiredEntries relies on.
    /// </summary>
    private static void TouchLocked(CacheEntry entry, long now)
    {
        entry.LastAccessedTick = now;
        if (!ReferenceEquals(AccessOrder.Last, entry.Node))
        {
            AccessOrder.Remove(entry.Node);
            AccessOrder.AddLast(entry.Node);
        }
    }

    private static void ScheduleIdleTrimLocked(TimeSpan delay)
    {
        // Clamped to between one second and the idle delay: a requested 200 ms becomes 1000 ms.
        var dueMs = Math.Clamp(
            (long)delay.TotalMilliseconds,
            1_000L,
            (long)IdleTrimDelay.TotalMilliseconds);
        if (_idleTrimTimer is null)
        {
            // One-shot timer created on first use and reused through Change; its callback runs on
            // a thread-pool thread and takes the lock inside TrimExpiredEntries.
            _idleTrimTimer = new System.Threading.Timer(
                static _ => TrimExpiredEntries(),
                null,
                dueMs,
                System.Threading.Timeout.Infinite);
        }
        else
        {
            _idleTrimTimer.Change(dueMs, System.Threading.Timeout.Infinite);
        }

        _idleTrimArmed = true;
    }

    private static void StopIdleTrimLocked()
    {
        // Disarms the timer without disposing it, so a later store can reschedule the same
        // instance.
        _idleTrimTimer?.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
        _idleTrimArmed = false;
    }
}

/// <summary>
/// The shell icon of a path or an icon location ("path" or "path,index"), resolved the way the
/// dock resolves a pin's icon file; null when the shell has none. Runs on a worker thread.
/// </summary>
internal static class ShellIconProvider
{
    /// <summary>
    /// Wraps the path in a throwaway DockItem, passing it as both leading arguments and as the
    /// pin's IconFile, and keeps only the resolved Icon; blank input returns null without calling
    /// the resolver.
    /// </summary>
    internal static ImageSource? GetIcon(string? path) =>
        string.IsNullOrWhiteSpace(path)
            ? null
            : DockAppResolver.Resolve(new DockItem(path, path, new DockPinnedApp { IconFile = path }, null)).Icon;
}
