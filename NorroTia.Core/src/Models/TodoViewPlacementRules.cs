namespace NorroTia.Core.Models;

/// <summary>A card rectangle in device-independent units: top-left corner and size.</summary>
public readonly record struct CardRect(double Left, double Top, double Width, double Height);

/// <summary>
/// Where the todo card lands when it switches between the list and the weekly view, whose sizes
/// differ.
/// </summary>
public static class TodoViewPlacementRules
{
    /// <summary>
    /// A saved anchor (the list position remembered when the weekly view was entered) is returned
    /// to; otherwise the card keeps its top-left corner. Either way the card of the target size is
    /// then moved the least distance that keeps it inside the work area, and a card larger than
    /// the work area keeps the work area's top-left corner.
    /// </summary>
    public static (double Left, double Top) ComputeToggledPosition(
        CardRect current,
        double targetWidth,
        double targetHeight,
        CardRect workArea,
        (double Left, double Top)? anchor)
    {
        var (left, top) = anchor ?? (current.Left, current.Top);
        left = Math.Max(workArea.Left, Math.Min(left, workArea.Left + workArea.Width - targetWidth));
        top = Math.Max(workArea.Top, Math.Min(top, workArea.Top + workArea.Height - targetHeight));
        return (left, top);
    }
}
