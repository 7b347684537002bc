/*
 * Builds a fixed 720×440 mock desktop that previews appearance settings, scaled to the control
 * through a Viewbox. Update resolves the looks from a DesktopStyleState through DesktopStyleRules
 * and stores the appearance, dock and naked text color in the Displayed* properties. It then
 * rebuilds the whole canvas: weather, clock, hardware, to-do and file cards, a free-floating quote
 * and a dock bar. The Card, Row, Text, Brush and Parse helpers turn resolved color strings into
 * WPF elements, and Shadow builds the shadow effects.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using NorroTia.Core.Models;
using NorroTia.Core.Services;
using ContrastRules = NorroTia.Core.Models.ColorContrastRules;

namespace NorroTia.App.Windows;

/// <summary>
/// 外观设置中用于所见即所得预览的示例片段。
/// 唯一数据来源是 DesktopStyleState。
/// 此类型不创建窗口、不启动计时器。
/// </summary>
public sealed class AppearanceSampleView : UserControl
{
    /// <summary>
    /// These three properties hold the values resolved by the most recent Update, so they match
    /// what is drawn; before the first Update they keep their default values.
    /// </summary>
    internal GlassAppearance DisplayedAppearance { get; private set; }
    internal DockGlass DisplayedDock { get; private set; }
    internal string DisplayedNakedTextColor { get; private set; }
    public AppearanceSampleView()
    {
        // Keeps the preview out of keyboard focus, and clips anything drawn past the control's
        // bounds.
        Focusable = false; ClipToBounds = true;
        System.Windows.Automation.AutomationProperties.SetName(this, "示例预览");
    }
    /// <summary>
    /// Each call builds a new element tree and replaces Content, so nothing from an earlier call
    /// survives; lightBackground only changes the backdrop gradient. Because it assigns Content, it
    /// must run on the control's UI thread.
    /// </summary>
    internal void Update(DesktopStyleState style, bool lightBackground)
    {
        var look = DesktopStyleRules.Appearance(style);
        var rendered = DesktopStyleRules.ResolveRenderedCard(style);
        DisplayedAppearance = look;
        var dock = DesktopStyleRules.Dock(style);
        DisplayedDock = dock;
        string nakedColor = DesktopStyleRules.NakedTextColor(style);
        DisplayedNakedTextColor = nakedColor;
        // Every Add coordinate below is in this 720×440 design space; the Viewbox scales it
        // uniformly.
        var canvas = new Canvas
        {
            Width = 720,
            Height = 440,
            ClipToBounds = true
        };
        // The last argument is the gradient angle in degrees.
        canvas.Background = new LinearGradientBrush(
            Parse(lightBackground ? "#E5EDF4" : "#213B58"),
            Parse(lightBackground ? "#B7D2E9" : "#092338"), 35);
        // 裸字且无阴影时改用柔和阴影。
        var cardShadow = style.Glass == GlassMode.Naked && style.CardShadow == CardShadow.None
            ? CardShadow.Soft : style.CardShadow;
        var weatherIcon = new StackPanel { Orientation = Orientation.Horizontal };
        // The sun icon is stroked in the card text color; Stretch.Uniform fits the path data into
        // the 22×22 box.
        weatherIcon.Children.Add(new Path
        {
            Data = Geometry.Parse(WeatherIconRules.GetPathData(WeatherIconKind.Sunny)),
            Stroke = Brush(look.TextColor),
            StrokeThickness = 1.8,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            StrokeLineJoin = PenLineJoin.Round,
            Width = 22,
            Height = 22,
            Stretch = Stretch.Uniform,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0)
        });

        weatherIcon.Children.Add(
            Text("23°  晴", look.TextColor, 27, bold: true));

        Add(canvas,
            Card("天气", look, rendered, 286, 111,
                weatherIcon,
                Text("最高 26°  ·  最低 18°", look.TextColor, 12, false, .76)),
            400, 26);

        // The clock uses its own component look instead of the shared look, but still draws on the
        // rendered card's background color.
        var clockLook = DesktopStyleRules.ComponentLook(
            DesktopComponentKind.Clock, style, 0.18);
        // An opacity at or below 0.015 counts as no visible surface, the same threshold Card uses.
        // At 0.01 the clock gets no border and a shadow on each text block; at 0.2 it gets a
        // framed border and one shadow on the whole stack.
        bool nakedClock = clockLook.BackgroundOpacity <= 0.015;
        var clock = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        var clockTime = Text("09:41", clockLook.TextColor, 44, true);
        // Without a surface behind it, the date is drawn at full opacity so it stays as readable
        // as the time.
        var clockDate = Text("10月26日 星期一 · 农历九月十七", clockLook.TextColor, 12.5, false,
            nakedClock ? 1 : .76);
        clockDate.Margin = new Thickness(0, 2, 0, 0);
        if (nakedClock)
        {
            clockTime.Effect = Shadow(cardShadow);
            clockDate.Effect = Shadow(cardShadow);
        }

        clock.Children.Add(clockTime);
        clock.Children.Add(clockDate);
        // True when the card background is dark (relative luminance below 0.25). Dark surfaces get
        // a fainter white edge gradient, and lighter ones get a stronger white edge.
        bool clockLightColor = ContrastRules.RelativeLuminance(rendered.BackgroundColor) < .25;
        Brush clockBorder = nakedClock ? Brushes.Transparent
            : new LinearGradientBrush(
                Parse(clockLightColor ? "#38FFFFFF" : "#99FFFFFF"),
                Parse(clockLightColor ? "#18FFFFFF" : "#4DFFFFFF"),
                new Point(0, 0), new Point(0, 1));
        // The background takes the card color but the clock's own opacity, so the clock can be
        // more or less transparent than the other cards.
        var clockBorderControl = new Border
        {
            Width = 332,
            Height = 104,
            Padding = new Thickness(16, 10, 16, 10),
            CornerRadius = new CornerRadius(12),
            Background = Brush(rendered.BackgroundColor,
                clockLook.BackgroundOpacity),
            BorderBrush = clockBorder,
            BorderThickness = new Thickness(nakedClock ? 0 : 1),
            Child = clock
        };
        // A framed clock takes the rendered card's shadow on the whole panel, while a naked clock
        // keeps the per-text shadows set above.
        if (!nakedClock)
        {
            clock.Effect = Shadow(rendered.EffectiveShadow);
        }
        Add(canvas,
            clockBorderControl,
            32, 26);

        var hw = new StackPanel();
        hw.Children.Add(Text("CPU  24%       RAM  48%", look.TextColor, 14, bold: true));

        // A sample accent bar with a fixed width of 94, shown only to display the accent color.
        hw.Children.Add(new Border
        {
            Height = 4,
            Margin = new Thickness(0, 9, 0, 9),
            Background = Brush(style.AccentColor),
            Width = 94,
            HorizontalAlignment = HorizontalAlignment.Left,
            CornerRadius = new CornerRadius(2)
        });

        hw.Children.Add(Text("↑ 128 KB/s      ↓ 2.4 MB/s", look.TextColor,
            12, opacity: .8));

        Add(canvas,
            Card("电脑状态", look, rendered, 332, 124, hw), 32, 140);

        Add(canvas,
            Card("今日待办", look, rendered, 286, 174,
                Row("□  整理今天的计划", look, rendered),
                Row("□  阅读一篇文章", look, rendered),
                Text("✓  留一点休息时间", look.TextColor, 12, false, .6)),
            400, 153);

        var files = new StackPanel { Orientation = Orientation.Horizontal };
        // Each tuple pairs a glyph with a label, and each folder column is 85 wide, so the three
        // columns take 255 of the card's body.
        foreach (var tuple in new[] { ("▱", "资料"), ("▤", "笔记"), ("▧", "图片") })
        {
            var folder = new StackPanel { Width = 85 };
            folder.Children.Add(Text(tuple.Item1, look.TextColor, 27, bold: true));
            folder.Children.Add(Text(tuple.Item2, look.TextColor, 12));
            files.Children.Add(folder);
        }

        Add(canvas,
            Card("文件分组", look, rendered, 332, 112, files), 32, 280);

        // The quote sits directly on the canvas with no card behind it. It uses the naked text
        // color and the adjusted cardShadow, so it stays legible on the gradient.
        var quote = Text("把今天过得从容一些", nakedColor, 18, true);
        quote.Effect = Shadow(cardShadow);
        Add(canvas, quote, 415, 347);

        var dockGroup = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (string glyph in new[] { "◫", "◎", "♫", "✉", "▣" })
        {
            dockGroup.Children.Add(new Border
            {
                Width = 30,
                Margin = new Thickness(4, 0, 4, 0),
                Child = Text(glyph, look.TextColor, 21, bold: true)
            });
        }

        // The dock takes its surface and border colors from the DockGlass values, not from the
        // card look.
        Add(canvas, new Border
        {
            Background = Brush(dock.Surface),
            BorderBrush = Brush(dock.Border),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(8, 5, 8, 5),
            Child = dockGroup
        }, 424, 387);

        Content = new Viewbox
        {
            Child = canvas,
            Stretch = Stretch.Uniform
        };
    }

    /// <summary>
    /// The grid has a 34-pixel header row and a body row that fills the rest. The accent tick, the
    /// title and the divider all sit in row 0. As in Update, an opacity at or below 0.015 means no
    /// visible surface.
    /// </summary>
    private static Border Card(string title, GlassAppearance look, RenderedCardLook rendered,
        double width, double height, params UIElement[] content)
    {
        bool naked = rendered.BackgroundOpacity <= 0.015;
        var layout = new Grid();
        layout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(34) });
        layout.RowDefinitions.Add(new RowDefinition());

        layout.Children.Add(new Border
        {
            Width = 4,
            Height = 14,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(12, 0, 0, 0),
            CornerRadius = new CornerRadius(2),
            Background = Brush(look.HeaderColor, look.HeaderOpacity)
        });

        var header = Text(title, look.TextColor, 12, true);
        header.Margin = new Thickness(22, 0, 14, 0);
        header.VerticalAlignment = VerticalAlignment.Center;
        layout.Children.Add(header);

        // This divider sits at the bottom of the header row at 14% of the text color; it is hidden
        // on naked cards.
        layout.Children.Add(new Border
        {
            Height = 1,
            Margin = new Thickness(12, 0, 12, 0),
            VerticalAlignment = VerticalAlignment.Bottom,
            Background = naked ? Brushes.Transparent : Brush(look.TextColor, .14)
        });

        var body = new StackPanel { Margin = new Thickness(14, 6, 14, 8) };
        foreach (var element in content)
        {
            body.Children.Add(element);
        }

        Grid.SetRow(body, 1);
        layout.Children.Add(body);
        // The shadows go on the header and the body rather than on the outer Border, so the
        // translucent background itself casts no shadow.
        header.Effect = Shadow(rendered.EffectiveShadow);
        body.Effect = Shadow(rendered.EffectiveShadow);

        // This uses the same luminance rule and edge gradients as the clock border in Update.
        bool darkSurface = ContrastRules.RelativeLuminance(rendered.BackgroundColor) < .25;
        Brush edge = naked ? Brushes.Transparent
            : new LinearGradientBrush(
                Parse(darkSurface ? "#38FFFFFF" : "#99FFFFFF"),
                Parse(darkSurface ? "#18FFFFFF" : "#4DFFFFFF"),
                new Point(0, 0), new Point(0, 1));

        return new Border
        {
            Width = width,
            Height = height,
            CornerRadius = new CornerRadius(12),
            Background = Brush(rendered.BackgroundColor, rendered.BackgroundOpacity),
            BorderBrush = edge,
            BorderThickness = new Thickness(naked ? 0 : 1),
            Child = layout
        };
    }

    /// <summary>
    /// The bottom margin of 5 separates rows that are stacked in the same card body.
    /// </summary>
    private static Border Row(string text, GlassAppearance look, RenderedCardLook rendered)
    {
        return new Border
        {
            Background = Brush(rendered.ItemSurfaceColor),
            Padding = new Thickness(7, 5, 7, 5),
            Margin = new Thickness(0, 0, 0, 5),
            CornerRadius = new CornerRadius(8),
            Child = Text(text, look.TextColor, 12)
        };
    }

    /// <summary>
    /// Uses the same factory as WidgetWindowBase, so the preview shadows come from the widget code.
    /// </summary>
    private static DropShadowEffect Shadow(CardShadow shadow)
        => WidgetWindowBase.CreateCardShadowEffect(shadow);

    /// <summary>
    /// Opacity fades the whole text block, and wrapping lets long text break inside narrow cards.
    /// </summary>
    private static TextBlock Text(string text, string color, double size,
        bool bold = false, double opacity = 1)
    {
        return new TextBlock
        {
            Text = text,
            Foreground = Brush(color),
            FontSize = size,
            FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
            Opacity = opacity,
            TextWrapping = TextWrapping.Wrap
        };
    }

    /// <summary>
    /// The Canvas attached position is set before the element is added, with left and top in
    /// design-space units.
    /// </summary>
    private static void Add(Canvas canvas, UIElement element, double left, double top)
    {
        Canvas.SetLeft(element, left);
        Canvas.SetTop(element, top);
        canvas.Children.Add(element);
    }

    /// <summary>
    /// ColorConverter accepts forms such as #RRGGBB and #AARRGGBB, and it throws on a string it
    /// cannot parse.
    /// </summary>
    private static Color Parse(string color)
        => (Color)ColorConverter.ConvertFromString(color);

    /// <summary>
    /// Brush opacity multiplies the color's own alpha: a color at alpha 0.6 with opacity 0.5 draws
    /// at about 0.3.
    /// </summary>
    private static SolidColorBrush Brush(string color, double opacity = 1)
        => new SolidColorBrush(Parse(color)) { Opacity = opacity };
}
