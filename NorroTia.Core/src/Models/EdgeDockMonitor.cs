using NorroTia.Core.Dock;

namespace NorroTia.Core.Models;

/// <summary>边缘贴靠用显示器快照。</summary>
public readonly record struct EdgeDockMonitor(string DeviceName, PixelRect Bounds, PixelRect WorkArea, uint Dpi, bool IsPrimary);
