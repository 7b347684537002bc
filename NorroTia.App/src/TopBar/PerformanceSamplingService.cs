using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Windows.Threading;
using NorroTia.Core.TopBar;

namespace NorroTia.App.TopBar;

/// <summary>
/// CPU from GetSystemTimes, memory load from GlobalMemoryStatusEx and network rates from the
/// byte counters of the interfaces that are up, each sample taken against the one before.
/// </summary>
internal sealed class PerformanceSamplingService : IPerformanceSamplingService
{
    private static readonly TimeSpan SampleInterval = TimeSpan.FromSeconds(1);
    private readonly DispatcherTimer _timer;
    private readonly Stopwatch _clock = new();
    private long _idle, _kernel, _user;
    private long _sent, _received;
    private bool _hasBaseline;

    internal PerformanceSamplingService()
    {
        _timer = new DispatcherTimer(DispatcherPriority.Background) { Interval = SampleInterval };
        _timer.Tick += (_, _) => Sample();
    }

    public PerformanceSnapshot? Current { get; private set; }

    public event Action<PerformanceSnapshot>? Sampled;

    public void UpdateSamplingMode(bool active)
    {
        if (active == _timer.IsEnabled) return;
        if (active)
        {
            // A fresh baseline, so the first rate after a pause does not span the pause.
            _hasBaseline = false;
            Sample();
            _timer.Start();
        }
        else
        {
            _timer.Stop();
        }
    }

    public void Dispose() => _timer.Stop();

    private void Sample()
    {
        if (!TopBarSystemNativeMethods.GetSystemTimes(out var idle, out var kernel, out var user)) return;
        var (sent, received) = ReadNetworkBytes();
        var seconds = _clock.Elapsed.TotalSeconds;
        _clock.Restart();
        if (_hasBaseline && seconds > 0)
        {
            // Kernel time includes idle time, so busy time is the total less idle.
            var total = (kernel - _kernel) + (user - _user);
            var cpu = total > 0 ? 100.0 * (total - (idle - _idle)) / total : 0;
            var memory = new TopBarSystemNativeMethods.MemoryStatusEx
            {
                Length = (uint)System.Runtime.InteropServices.Marshal.SizeOf<TopBarSystemNativeMethods.MemoryStatusEx>()
            };
            var memoryPercent = TopBarSystemNativeMethods.GlobalMemoryStatusEx(ref memory) ? memory.MemoryLoad : double.NaN;
            // A counter that went backwards (an adapter went away) reads as no traffic.
            Current = new PerformanceSnapshot(
                cpu,
                memoryPercent,
                Math.Max(0, sent - _sent) / seconds,
                Math.Max(0, received - _received) / seconds);
            Sampled?.Invoke(Current);
        }

        (_idle, _kernel, _user) = (idle, kernel, user);
        (_sent, _received) = (sent, received);
        _hasBaseline = true;
    }

    private static (long Sent, long Received) ReadNetworkBytes()
    {
        long sent = 0, received = 0;
        try
        {
            foreach (var adapter in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (adapter.OperationalStatus != OperationalStatus.Up
                    || adapter.NetworkInterfaceType is NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel)
                    continue;
                var statistics = adapter.GetIPStatistics();
                sent += statistics.BytesSent;
                received += statistics.BytesReceived;
            }
        }
        catch (NetworkInformationException)
        {
        }

        return (sent, received);
    }
}
