using System.Diagnostics;
using System.Threading;

namespace NorroTia.App.Services;

/// <summary>Background activity counted by <see cref="UiDiagnostics.Hit"/>.</summary>
internal enum UiActivity
{
    StateEvent,
    DesktopEvent,
    GlassMove,
}

/// <summary>
/// Cheap UI-thread diagnostics: activity counters that any thread may bump, and timed spans
/// that write a line to the startup log when one piece of UI work runs long.
/// </summary>
internal static class UiDiagnostics
{
    private const double SlowSpanMilliseconds = 100;
    private static readonly long[] Hits = new long[Enum.GetValues<UiActivity>().Length];

    internal static void Hit(UiActivity activity) => Interlocked.Increment(ref Hits[(int)activity]);

    internal static Span Measure(string name) => new(name, Stopwatch.GetTimestamp());

    internal readonly struct Span(string name, long started) : IDisposable
    {
        public void Dispose()
        {
            // A default span was never started and records nothing.
            if (started == 0) return;
            double elapsed = Stopwatch.GetElapsedTime(started).TotalMilliseconds;
            if (elapsed < SlowSpanMilliseconds) return;
            StartupLog.Write(FormattableString.Invariant(
                $"界面耗时 {name} {elapsed:F0} ms（状态事件 {Volatile.Read(ref Hits[(int)UiActivity.StateEvent])}，桌面事件 {Volatile.Read(ref Hits[(int)UiActivity.DesktopEvent])}，玻璃移动 {Volatile.Read(ref Hits[(int)UiActivity.GlassMove])}）"));
        }
    }
}
