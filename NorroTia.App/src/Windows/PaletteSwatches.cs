/*
 * Fills a panel with one round button per palette in DesktopStyleRules.Palettes, and later marks
 * the chosen one. Fill stores each palette's key in its button's Tag, and Select compares a key
 * against those tags on every Button child. Select is therefore meant for a panel that Fill has
 * populated. The brushes are frozen so they can be shared between elements.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using NorroTia.Core.Models;

namespace NorroTia.App.Windows;

/// <summary>Round colour buttons, one per card palette, for picking a card's base colour.</summary>
internal static class PaletteSwatches
{
    /// <summary>
    /// This one frozen brush outlines the chosen swatch in every panel.
    /// </summary>
    private static readonly Brush SelectedBorder = Freeze(new SolidColorBrush(Color.FromRgb(0x1E, 0xA9, 0xFF)));

    /// <summary>Replaces the panel's children with one swatch per palette; a click reports that palette.</summary>
    internal static void Fill(Panel panel, Action<CardPalette> picked)
    {
        ArgumentNullException.ThrowIfNull(panel);
        ArgumentNullException.ThrowIfNull(picked);
        // Clearing first means a second call to Fill replaces the swatches instead of adding a
        // second set.
        panel.Children.Clear();
        foreach (var palette in DesktopStyleRules.Palettes)
        {
            var swatch = new Button
            {
                Tag = palette.Key,
                ToolTip = palette.Name,
                Width = 32,
                Height = 32,
                Margin = new Thickness(0, 0, 6, 6),
                Padding = new Thickness(0),
                Background = Brushes.Transparent,
                BorderBrush = Brushes.Transparent,
                BorderThickness = new Thickness(2),
                Cursor = Cursors.Hand,
                Content = new Border
                {
                    Width = 22,
                    Height = 22,
                    CornerRadius = new CornerRadius(11),
                    Background = Freeze(new SolidColorBrush(Parse(palette.Body))),
                    BorderBrush = Freeze(new SolidColorBrush(Parse(palette.Header))),
                    BorderThickness = new Thickness(3),
                },
            };
            AutomationProperties.SetName(swatch, palette.Name);
            // Each loop pass gets its own palette variable, so every button reports its own
            // palette and not the last one.
            swatch.Click += (_, _) => picked(palette);
            panel.Children.Add(swatch);
        }
    }

    /// <summary>Marks the swatch with this key; null (or an unknown key) marks none.</summary>
    internal static void Select(Panel panel, string? key)
    {
        ArgumentNullException.ThrowIfNull(panel);
        foreach (var swatch in panel.Children.OfType<Button>())
        {
            // The key is trimmed and compared without regard to case. For example, " Blue " marks
            // a swatch tagged "blue". A null key, or one that matches no tag, clears the border on
            // all swatches.
            var selected = key is not null && string.Equals(swatch.Tag as string, key.Trim(), StringComparison.OrdinalIgnoreCase);
            swatch.BorderBrush = selected ? SelectedBorder : Brushes.Transparent;
            AutomationProperties.SetItemStatus(swatch, selected ? "已选" : string.Empty);
        }
    }

    /// <summary>
    /// Anything that does not come back as a Color is drawn as gray.
    /// </summary>
    private static Color Parse(string color) =>
        ColorConverter.ConvertFromString(color) is Color parsed ? parsed : Colors.Gray;

    private static Brush Freeze(Brush brush)
    {
        brush.Freeze();
        return brush;
    }
}
