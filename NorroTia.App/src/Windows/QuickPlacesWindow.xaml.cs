/*
 * A card that shows a row of places and opens the clicked one in Windows Explorer. SetItems turns
 * each saved place into a private row record with its icon glyph. ApplyComponent sets the look,
 * corner radius and font from a component state, and ApplyStyle sets the shared card shadow. A
 * click reads the row from the button's DataContext and starts explorer.exe with the place's
 * target.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Media;
using NorroTia.App.Services;
using NorroTia.Core.Models;

namespace NorroTia.App.Windows;

/// <summary>
/// 快捷入口卡片：一排常用位置（<see cref="QuickPlaceRules"/> 整理过的列表），点一下在资源管理器中打开。
/// </summary>
public partial class QuickPlacesWindow : WidgetWindowBase
{
    private const double BaseFontSize = 12;

    public QuickPlacesWindow()
    {
        InitializeComponent();
    }

    /// <summary>换上一组位置（调用方已用 <see cref="QuickPlaceRules.Normalize"/> 整理过）。</summary>
    public void SetItems(IReadOnlyList<QuickPlaceState> items) =>
        PlacesList.ItemsSource = items
            .Select(place => new PlaceRow(place.Name, place.Target, QuickPlaceRules.GetGlyph(place.Icon)))
            .ToList();

    /// <summary>套用组件的外观、圆角与字体。</summary>
    public void ApplyComponent(DesktopComponentState component)
    {
        ApplyAppearance(component.Appearance);
        WidgetCornerRadius = component.CornerRadius;
        // The font size scales a base of 12 points. For example, a coerced scale of 1.5 gives 18.
        FontSize = BaseFontSize * DesktopExperienceRules.CoerceFontScale(component.FontScale);
        // When no usable family comes back, the local value is cleared, so the font inherited from
        // resources applies again.
        if (WidgetAppearanceRules.CoerceTitleFontFamily(component.FontFamily) is { } family)
            FontFamily = new FontFamily(family);
        else
            ClearValue(FontFamilyProperty);
    }

    /// <summary>套用全局卡片样式（阴影）。</summary>
    public void ApplyStyle(DesktopStyleState style) =>
        Surface.Effect = CreateCardShadowEffect(DesktopStyleRules.ResolveRenderedCard(style).EffectiveShadow);

    private void Place_Click(object sender, RoutedEventArgs e)
    {
        // The clicked element's DataContext is the row it was generated for; a click on anything
        // else is ignored.
        if ((sender as FrameworkElement)?.DataContext is not PlaceRow place)
            return;
        // Explorer resolves both folder paths and shell: names such as shell:Downloads.
        _ = ShellLauncher.StartAsync(new ProcessStartInfo("explorer.exe") { ArgumentList = { place.Target } });
    }

    private sealed record PlaceRow(string Name, string Target, string Glyph);
}
