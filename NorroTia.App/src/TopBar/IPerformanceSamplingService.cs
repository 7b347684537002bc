using NorroTia.Core.TopBar;

namespace NorroTia.App.TopBar;

/// <summary>
/// Samples CPU, memory and network rates once a second while anything shows them, formatted by
/// <see cref="PerformanceSamplingRules"/>.
/// </summary>
internal interface IPerformanceSamplingService : IDisposable
{
    /// <summary>The latest sample; null until two readings allow a rate.</summary>
    PerformanceSnapshot? Current { get; }

    /// <summary>Raised on the UI thread after each sample.</summary>
    event Action<PerformanceSnapshot>? Sampled;

    /// <summary>Starts sampling while active, stops it otherwise; App calls it when a consumer opens or closes.</summary>
    void UpdateSamplingMode(bool active);
}
