namespace NorroTia.Core.Services;

/// <summary>One UI-stall state transition expressed in its own clock domain.</summary>
public readonly record struct UiStallChange(bool Started, long ElapsedMilliseconds);

/// <summary>Detects a responsive UI that has not consumed one probe within a bounded interval.</summary>
public sealed class UiStallDetector
{
    private readonly long _thresholdMilliseconds;
    private long? _pendingSince;
    private bool _stalled;

    public UiStallDetector(long thresholdMilliseconds) =>
        _thresholdMilliseconds = thresholdMilliseconds;

    public bool IsStalled => _stalled;
    public bool CanSend => _pendingSince is null;

    /// <summary>Records a probe only while no earlier probe is still unanswered.</summary>
    public void Sent(long now)
    {
        // Keeps the earliest unanswered send time, so measured latency runs from the first probe
        // and not from a resend.
        if (_pendingSince is null)
            _pendingSince = now;
    }

    /// <summary>Clears pending latency when a monotonic clock jump makes its age meaningless.</summary>
    public void Reset()
    {
        _pendingSince = null;
        _stalled = false;
    }

    public bool HandleClockJump(long previousTick, long now, long maxExpectedGapMilliseconds)
    {
        // A backward tick or a gap above the limit discards the pending probe and any stall,
        // without emitting a recovery change.
        bool jumped = now < previousTick || now - previousTick > maxExpectedGapMilliseconds;
        if (jumped)
            Reset();
        return jumped;
    }

    public UiStallChange? Answered(long now)
    {
        if (_pendingSince is not { } pending)
            return null;
        _pendingSince = null;
        // An answer that arrives before the threshold only clears the pending probe, so a recovery
        // change is emitted only after a Started change.
        if (!_stalled)
            return null;
        _stalled = false;
        return new UiStallChange(false, now - pending);
    }

    public UiStallChange? Check(long now)
    {
        // Reports a stall only once per unanswered probe. With a threshold of 2000, a probe sent
        // at 1000 and checked at 3000 gives Started with 2000; later checks return null until the
        // probe is answered.
        if (_stalled || _pendingSince is not { } pending || now - pending < _thresholdMilliseconds)
            return null;
        _stalled = true;
        return new UiStallChange(true, now - pending);
    }
}
