/*
 * A rectangle given by left, top, width and height, with derived right and bottom edges.
 */
namespace NorroTia.Core.TopBar;

public readonly record struct TrayIconBounds(double Left, double Top, double Width, double Height)
{
    public double Right => Left + Width;

    public double Bottom => Top + Height;

    /// <summary>
    /// False for zero, negative or NaN sizes and for infinite or NaN coordinates.
    /// </summary>
    public bool HasArea => Width > 0d && Height > 0d &&
        double.IsFinite(Left) && double.IsFinite(Top) &&
        double.IsFinite(Width) && double.IsFinite(Height);
}
