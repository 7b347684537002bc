using System;
using System.Collections.Generic;

namespace NorroTia.Core.Dock;

// AppBar strips dock on a screen edge by requesting an edge-short work-area rectangle.
// Repositioning can feed back into itself, so bursts of repositions are dampened and
// z-order-only window position changes are not reported.
// Pure logic with no OS calls.

public sealed class AppBarPositionGuard
{
    public static readonly TimeSpan BurstWindow = TimeSpan.FromSeconds(2);
    public static readonly TimeSpan DeferredDelay = TimeSpan.FromSeconds(1);
    public const int BurstLimit = 6;

    private readonly Queue<long> _recent = new();
    private PixelRect? _submitted;

    // True = handle the reposition now; false = more than BurstLimit repositions fell
    // inside BurstWindow, and the caller defers one re-submission by DeferredDelay.
    public bool TryHandleNow(long nowMilliseconds)
    {
        // An entry exactly BurstWindow old is dropped. With now = 5000 the horizon is 3000, so an
        // entry at 3000 no longer counts.
        long horizon = nowMilliseconds - (long)BurstWindow.TotalMilliseconds;
        while (_recent.Count > 0 && _recent.Peek() <= horizon)
        {
            _recent.Dequeue();
        }
        // The current call is counted even when it is refused, so a sustained burst keeps
        // returning false until the calls thin out.
        _recent.Enqueue(nowMilliseconds);
        return _recent.Count <= BurstLimit;
    }

    /// <summary>
    /// Nothing has been submitted after construction or Reset, so the first call always reports
    /// true.
    /// </summary>
    public bool NeedsSubmit(PixelRect strip) => _submitted is not PixelRect submitted || submitted != strip;

    public void Submitted(PixelRect strip) => _submitted = strip;

    public void Reset()
    {
        _submitted = null;
    }

    public static bool IsZOrderOnlyWindowPosFlags(uint flags)
    {
        const uint swpNoSize = 0x0001;
        const uint swpNoMove = 0x0002;
        const uint swpShowWindow = 0x0040;
        const uint swpHideWindow = 0x0080;
        // Z-order-only means both no-size and no-move are set and neither the show nor the hide
        // flag is.
        return (flags & (swpNoSize | swpNoMove)) == (swpNoSize | swpNoMove) &&
            (flags & (swpShowWindow | swpHideWindow)) == 0;
    }

    public static bool ShouldNotifyWindowPosChanged(
        bool isRegistered,
        bool isPositioning,
        bool isUpdatingLayer,
        bool isZOrderOnly = false)
    {
        return isRegistered && !isPositioning && !isUpdatingLayer && !isZOrderOnly;
    }
}

// A work-area edge that disagrees with the strip's inner edge is answered with one
// re-submission per distinct edge; an edge that matches again clears the memory.
public sealed class AppBarWorkAreaCheck
{
    private int? _answeredEdge;

    public bool NeedsResubmit(int workAreaEdge, int stripInnerEdge)
    {
        if (workAreaEdge == stripInnerEdge)
        {
            _answeredEdge = null;
            return false;
        }

        if (_answeredEdge == workAreaEdge)
        {
            return false;
        }

        _answeredEdge = workAreaEdge;
        return true;
    }

    public void Reset() => _answeredEdge = null;
}
