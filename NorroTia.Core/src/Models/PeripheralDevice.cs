namespace NorroTia.Core.Models;

/// <summary>One peripheral reported by the battery source; Percent is 0–100, or outside that range when unknown.</summary>
public sealed record PeripheralDevice(
    string Key,
    string Name,
    PeripheralDeviceKind Kind,
    string Via,
    int Percent,
    bool Charging,
    bool Asleep,
    bool Connected);
