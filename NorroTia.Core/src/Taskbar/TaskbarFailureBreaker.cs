/*
 * Counts consecutive failures and reports tripped once the count reaches the threshold, which
 * defaults to 3; a success or Reset sets it back to zero.
 */
namespace NorroTia.Core.Taskbar;

public sealed class TaskbarFailureBreaker
{
    private readonly int threshold;

    public TaskbarFailureBreaker(int threshold = 3)
    {
        this.threshold = threshold;
    }

    public int ConsecutiveFailures { get; private set; }

    public bool IsTripped => ConsecutiveFailures >= threshold;

    public void RecordSuccess() => ConsecutiveFailures = 0;

    public bool RecordFailure()
    {
        ConsecutiveFailures++;
        // Keeps returning true on every further failure until the count is reset.
        return IsTripped;
    }

    public void Reset() => ConsecutiveFailures = 0;
}
