/*
 * Holds a wallpaper crop rectangle as integer position and size.
 */
namespace NorroTia.Core.Models;

public readonly record struct WallpaperCropRect(int X, int Y, int Width, int Height);
