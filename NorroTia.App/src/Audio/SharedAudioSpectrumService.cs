/*
 * Runs one shared loopback capture for any number of subscribers. The first Subscribe creates and
 * starts it, and disposing the last subscription stops it and zeroes the levels. Each capture
 * feeds PublishFrame, which copies bar levels into the shared buffer under Gate and then calls
 * every subscriber. Readers then pull those values with CopyLevels.
 */
namespace NorroTia.App.Audio;

/// <summary>Shares one WASAPI loopback analysis runtime across all spectrum consumers.</summary>
internal static class SharedAudioSpectrumService
{
    internal const int BarCount = 48;
    private static readonly object Gate = new();
    private static readonly List<Action> Subscribers = [];
    private static readonly float[] Levels = new float[BarCount];
    private static WasapiLoopbackCapture? _capture;
    /// <summary>
    /// Snapshot of Subscribers, replaced rather than mutated, so PublishFrame can loop over it
    /// outside the lock.
    /// </summary>
    private static Action[] _notifications = [];
    private static long _generation;
    private static Task _previousStop = Task.CompletedTask;

    private sealed class Subscription(Action frameAvailable) : IDisposable
    {
        private Action? _frameAvailable = frameAvailable;

        public void Dispose()
        {
            // The exchange makes a repeated Dispose a no-op, so one subscription removes its
            // callback at most once.
            var callback = Interlocked.Exchange(ref _frameAvailable, null);
            if (callback is null)
                return;

            lock (Gate)
            {
                // Remove drops only the first matching delegate, so an action subscribed twice
                // stays registered until both subscriptions are disposed.
                Subscribers.Remove(callback);
                _notifications = Subscribers.ToArray();
                if (Subscribers.Count == 0 && _capture is not null)
                {
                    _capture.Dispose();
                    _previousStop = _capture.Completion;
                    _capture = null;
                    Array.Clear(Levels);
                }
            }
        }
    }

    internal static IDisposable Subscribe(Action frameAvailable)
    {
        lock (Gate)
        {
            Subscribers.Add(frameAvailable);
            _notifications = Subscribers.ToArray();
            if (_capture is null)
            {
                Array.Clear(Levels);
                // Each new capture gets a fresh generation so that frames from an earlier capture
                // can be recognised and dropped.
                var generation = ++_generation;
                var capture = new WasapiLoopbackCapture(
                    new NorroTia.Core.Audio.SpectrumAnalyzer(BarCount, 2048, 48000),
                    levels => PublishFrame(generation, levels));
                _capture = capture;
                // Read inside the lock, so this capture's Start waits until the previous capture's
                // Completion finishes.
                var previousStop = _previousStop;
                _ = Task.Run(async () =>
                {
                    await previousStop.ConfigureAwait(false);
                    capture.Start();
                });
            }
        }
        return new Subscription(frameAvailable);
    }

    internal static void CopyLevels(Span<float> destination)
    {
        // The destination must hold at least BarCount floats, or CopyTo throws.
        lock (Gate)
            Levels.AsSpan().CopyTo(destination);
    }

    private static void PublishFrame(long generation, float[] levels)
    {
        Action[] callbacks;
        lock (Gate)
        {
            // Frames arriving after shutdown, or from a replaced capture, are ignored.
            if (_capture is null || generation != _generation)
                return;
            levels.CopyTo(Levels, 0);
            callbacks = _notifications;
        }

        // Callbacks run after the lock is released.
        foreach (var callback in callbacks)
            callback();
    }
}
