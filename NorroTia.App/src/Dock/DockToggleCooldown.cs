namespace NorroTia.App.Dock;

/// <summary>
/// Per-app show/hide toggle barrier, kept apart from the launch cooldown: a second toggle of the
/// same app inside the window is ignored, so a double click does not show and hide at once. The
/// clock is injected.
/// </summary>
internal sealed class DockToggleCooldown(Func<long> clock)
{
    internal const int CooldownMs = 400;
    private readonly Dictionary<string, long> _lastToggled = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>True when the toggle may run now; the time is then recorded.</summary>
    internal bool TryAcquire(string appKey)
    {
        if (string.IsNullOrWhiteSpace(appKey)) return true;
        long now = clock();
        if (_lastToggled.TryGetValue(appKey, out long last) && now - last < CooldownMs) return false;
        _lastToggled[appKey] = now;
        return true;
    }
}
