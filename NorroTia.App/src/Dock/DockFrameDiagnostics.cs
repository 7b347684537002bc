/*
 * Runs one measuring session at a time. Begin reports any running session as interrupted, then, if
 * the environment gate and deadline allow, resets its counters and either subscribes to
 * CompositionTarget.Rendering or expects the caller to feed frames through Observe. Observe
 * records the wall-clock gap between distinct frames and the range of the scale read through the
 * supplied delegate. Finish unsubscribes, copies the counters and hands the interval list to a
 * background Write, which computes p95, maximum and counts over 33 ms and 50 ms and appends one
 * invariant-culture line to a per-process file in the temp directory.
 */
using System.Diagnostics;
using System.IO;
using System.Windows.Media;

namespace NorroTia.App.Dock;

/// <summary>
/// Records Dock frame cadence when enabled through an environment variable.
///
/// Recording is limited to the first ten minutes after process start; the hot path
/// only appends to an in-memory list, and one deferred task sorts the intervals
/// and appends a summary line to a temporary log file.
/// </summary>
internal sealed class DockFrameDiagnostics(Func<double> readScale)
{
    /// <summary>
    /// Stopwatch timestamp at which recording stops; zero means recording is disabled.
    /// </summary>
    static readonly long Deadline = ResolveDeadline();
    static readonly object LogLock = new();

    internal static bool CanStart => Deadline != 0 && Stopwatch.GetTimestamp() < Deadline;

    static long ResolveDeadline()
    {
        if (Environment.GetEnvironmentVariable("NORROTIA_DIAG_DOCK_FRAMES") != "1")
            return 0;
        using var process = Process.GetCurrentProcess();
        // With a process started four minutes ago, 360 seconds remain, and they are converted to
        // Stopwatch ticks.
        var remaining = process.StartTime.ToUniversalTime().AddMinutes(10) - DateTime.UtcNow;
        return remaining <= TimeSpan.Zero
            ? 0
            : Stopwatch.GetTimestamp() + (long)(remaining.TotalSeconds * Stopwatch.Frequency);
    }

    private string? _action;
    private List<double>? _intervals;
    private TimeSpan _lastFrame;
    private long _startTicks, _lastTicks;
    private double _startScale, _minScale, _maxScale;
    private bool _subscribed;

    internal void Begin(string action, bool useOwnRendering)
    {
        // Begin called mid-session closes the previous session as interrupted.
        Finish(completed: false);
        if (!CanStart)
            return;
        _action = action;
        _startTicks = Stopwatch.GetTimestamp();
        _lastTicks = 0;
        // MinValue is a sentinel that Observe also rejects, so the first real frame always counts.
        _lastFrame = TimeSpan.MinValue;
        _startScale = readScale();
        _minScale = double.PositiveInfinity;
        _maxScale = double.NegativeInfinity;
        _intervals = new List<double>(32);
        // When false, the caller must call Observe itself.
        _subscribed = useOwnRendering;
        if (_subscribed)
            CompositionTarget.Rendering += OnRendering;
    }

    private void OnRendering(object? sender, EventArgs e)
    {
        if (e is RenderingEventArgs args)
            Observe(args.RenderingTime);
    }

    internal void Observe(TimeSpan frame)
    {
        var intervals = _intervals;
        // Rendering can be raised more than once for the same RenderingTime, and such repeats are
        // skipped.
        if (intervals is null || frame == TimeSpan.MinValue || frame == _lastFrame)
            return;
        long timestamp = Stopwatch.GetTimestamp();
        // Finishing after the deadline makes the status "expired".
        if (timestamp >= Deadline)
        {
            Finish(completed: false);
            return;
        }
        // The first frame only sets the baseline, so n frames yield n − 1 intervals.
        if (_lastTicks != 0)
            intervals.Add(Stopwatch.GetElapsedTime(_lastTicks, timestamp).TotalMilliseconds);
        double scale = readScale();
        _minScale = Math.Min(_minScale, scale);
        _maxScale = Math.Max(_maxScale, scale);
        _lastTicks = timestamp;
        _lastFrame = frame;
    }

    internal void Finish(bool completed)
    {
        // Returns when no session is running, so repeated Finish calls are harmless.
        if (_action is not { } action || _intervals is not { } intervals)
            return;
        if (_subscribed)
        {
            CompositionTarget.Rendering -= OnRendering;
            _subscribed = false;
        }
        _action = null;
        // Cleared before Write starts, so this instance never touches the list again; Begin
        // allocates a fresh one.
        _intervals = null;
        long finishedAt = Stopwatch.GetTimestamp();
        string status = finishedAt >= Deadline ? "expired" : completed ? "completed" : "interrupted";
        double endScale = readScale();
        int frameCount = _lastTicks == 0 ? 0 : intervals.Count + 1;
        double elapsedMs = Stopwatch.GetElapsedTime(_startTicks, finishedAt).TotalMilliseconds;
        double startScale = _startScale;
        // With no frames the extremes are still infinities, so they are written as empty values
        // instead.
        double? minScale = frameCount == 0 ? null : _minScale;
        double? maxScale = frameCount == 0 ? null : _maxScale;
        _ = Task.Run(() => Write(action, status, intervals, frameCount, elapsedMs,
            startScale, endScale, minScale, maxScale));
    }

    private static void Write(string action, string status, List<double> intervals,
        int frameCount, double elapsedMs, double startScale, double endScale,
        double? minScale, double? maxScale)
    {
        intervals.Sort();
        // Nearest-rank percentile: with 20 intervals, ceil(19) − 1 gives index 18, the 19th
        // smallest.
        double? p95 = intervals.Count == 0 ? null : intervals[(int)Math.Ceiling(intervals.Count * 0.95) - 1];
        double? max = intervals.Count == 0 ? null : intervals[^1];
        int over33 = intervals.Count(ms => ms > 33d);
        int over50 = intervals.Count(ms => ms > (1000d / 20));
        string line = FormattableString.Invariant(
            $"{DateTimeOffset.UtcNow:O} action={action} status={status} frames={frameCount} elapsedMs={elapsedMs:F2} p95Ms={p95:F2} maxMs={max:F2} over33Ms={over33} over50Ms={over50} startScale={startScale:F4} minRenderedScale={minScale:F4} maxRenderedScale={maxScale:F4} endScale={endScale:F4}");
        string path = Path.Combine(Path.GetTempPath(), $"NorroTia-Dock-Frames-{Environment.ProcessId}.log");
        // The lock serializes appends from overlapping Write tasks; I/O and access errors silently
        // drop the line.
        try { lock (LogLock) File.AppendAllText(path, line + Environment.NewLine); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
