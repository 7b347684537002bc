/*
 * Tracks one pending UI probe: Sent stamps when it went out, Check reports a single stall start
 * once the wait reaches the threshold, and Answered clears the probe and reports the stall's end
 * if one started; HandleClockJump wipes both when ticks run backwards or leap too far.
 */
namespace NorroTia.Core.Services;

public readonly record struct UiStallChange(bool Started, long ElapsedMilliseconds);

public sealed class UiStallDetector(long thresholdMilliseconds)
{
    private long? _pendingSince;
    private bool _stalled;

    public bool IsStalled => _stalled;

    public bool CanSend => !_pendingSince.HasValue;

    /// <summary>
    /// A repeated send while one is pending keeps the first timestamp.
    /// </summary>
    public void Sent(long now) => _pendingSince ??= now;

    public void Reset()
    {
        _pendingSince = null;
        _stalled = false;
    }

    public bool HandleClockJump(long previousTick, long now, long maxExpectedGapMilliseconds)
    {
        if (now >= previousTick && now - previousTick <= maxExpectedGapMilliseconds)
        {
            return false;
        }

        Reset();
        return true;
    }

    public UiStallChange? Answered(long now)
    {
        if (_pendingSince is not { } since)
        {
            return null;
        }

        _pendingSince = null;
        if (!_stalled)
        {
            return null;
        }

        _stalled = false;
        return new UiStallChange(false, now - since);
    }

    public UiStallChange? Check(long now)
    {
        // With threshold 500 and Sent(1000), Check(1400) gives null and Check(1600) gives a start
        // at 600 ms; later checks give null until answered.
        if (_stalled || _pendingSince is not { } since || now - since < thresholdMilliseconds)
        {
            return null;
        }

        _stalled = true;
        return new UiStallChange(true, now - since);
    }
}
