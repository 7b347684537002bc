using NorroTia.Core.Dock;

namespace NorroTia.App.Interop;

/// <summary>
/// The top-level window of another process that sits behind a transient foreground surface, with
/// its frame bounds in physical pixels, its zoomed state and the monitor it is on.
/// </summary>
internal readonly record struct BackingWindowContext(
    nint Handle,
    PixelRect WindowBounds,
    bool IsZoomed,
    nint Monitor);
