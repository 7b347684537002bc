/*
 * Edits the appearance of a single card without touching the style object it was given. The
 * constructor keeps two snapshots of the incoming style: a five-field selection record used for
 * comparison, and a full copy used to render the original look. All edits go into a third copy,
 * Draft. Selector, slider, swatch and colour-dialog handlers write into Draft, refresh the
 * dependent controls and queue one deferred preview redraw. Apply publishes the selection only
 * when it differs from the snapshot.
 */
namespace NorroTia.App.Windows;

using System;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using NorroTia.App.Dock;
using NorroTia.App.Interop;
using NorroTia.Core.Dock;
using NorroTia.Core.Models;

/// <summary>当前卡片的一份外观草稿。</summary>
internal sealed record CardAppearanceSelection(
    GlassMode Glass,
    string Palette,
    double GlassDensity,
    TextInk TextInk,
    string CustomTextColor)
{
    /// <summary>
    /// Only the five appearance fields are captured. Record value equality therefore compares
    /// exactly these fields, which Apply_Click relies on.
    /// </summary>
    internal static CardAppearanceSelection From(DesktopStyleState style) =>
        new(style.Glass, style.Palette, style.GlassDensity, style.TextInk, style.CustomTextColor);

    /// <summary>
    /// Overwrites the five appearance fields only. AccentColor, CardShadow, CardSpacing and Motion
    /// on the target keep their current values.
    /// </summary>
    internal void ApplyTo(DesktopStyleState style)
    {
        style.Glass = Glass;
        style.Palette = Palette;
        style.GlassDensity = GlassDensity;
        style.TextInk = TextInk;
        style.CustomTextColor = CustomTextColor;
    }
}

/// <summary>
/// 单卡片的外观选择器：当前外观只在这儿改。
/// </summary>
public partial class AppearancePreviewWindow : Window
{
    /// <summary>
    /// Compared against the Draft selection in Apply_Click to decide whether anything changed.
    /// </summary>
    private readonly CardAppearanceSelection _original;
    /// <summary>
    /// Full nine-field copy that the preview renders when the compare button shows the original
    /// look.
    /// </summary>
    private readonly DesktopStyleState _originalStyle;
    /// <summary>
    /// Any draft edit resets this to false through QueuePreview, so the preview returns to the
    /// draft view.
    /// </summary>
    private bool _showOriginal;
    /// <summary>
    /// Keeps at most one deferred refresh pending at a time.
    /// </summary>
    private bool _previewQueued;
    private bool _closed;

    internal DesktopStyleState Draft { get; }

    /// <summary>确认时与原外观不同的选择；未改动时为空。</summary>
    internal CardAppearanceSelection? AppliedAppearance { get; private set; }

    // 初始化期间下拉框/滑块的每一次 Changed 都不该触发预览。
    private bool _loading = true;

    public AppearancePreviewWindow(DesktopStyleState current)
    {
        ArgumentNullException.ThrowIfNull(current);
        _original = CardAppearanceSelection.From(current);
        _originalStyle = CopyStyle(current);
        // This is a separate copy from the one above, so editing Draft never alters the snapshot
        // of the original look.
        Draft = CopyStyle(current);
        InitializeComponent();
        // 位置确定后把完整窗口收回当前屏幕工作区。
        SourceInitialized += (_, _) => FitWorkArea();

        // If the material box was not already on Auto, changing it raises Draft_Changed. That
        // handler then sets Draft.Glass to Auto from the selector.
        PaletteSwatches.Fill(PalettePanel, palette =>
        {
            Draft.Palette = palette.Key;
            // 选中色板时材质框跟着回到第一项。
            MaterialSelector.SelectedIndex = (int)GlassMode.Auto;
            UpdateControls();
            QueuePreview();
        });
        // These casts assume the combo items are in the same order as the enum values.
        MaterialSelector.SelectedIndex = (int)Draft.Glass;
        TextInkSelector.SelectedIndex = (int)Draft.TextInk;
        DensitySlider.Value = Draft.GlassDensity;
        PreviewBackgroundSelector.SelectedIndex = 0;
        // Cleared only after every initial value is set, because setting SelectedIndex and Value
        // above raises the Changed handlers. The first preview is drawn directly rather than
        // queued.
        _loading = false;
        UpdateControls();
        RefreshPreview();

        // Esc 关闭窗口（下拉框展开时交给下拉框）。
        PreviewKeyDown += (_, e) =>
        {
            // Esc is ignored while any of the three drop-downs is open, so the drop-down can
            // consume it.
            if (e.Key != System.Windows.Input.Key.Escape
                || MaterialSelector.IsDropDownOpen || TextInkSelector.IsDropDownOpen
                || PreviewBackgroundSelector.IsDropDownOpen)
            {
                return;
            }
            e.Handled = true;
            Close();
        };
        // 关闭后排队的预览刷新静默停止。
        Closed += (_, _) => _closed = true;
    }

    /// <summary>挤窄时两栏叠起，预览模型继续占可用纵向空间而不是固定高度。</summary>
    private void PickerBody_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Example in the stacked layout: an ActualHeight of 300 gives min(290, 180) = 180, so the
        // preview row is 180 and the sample is 90 tall. An ActualHeight of 200 gives 80, which is
        // under 96, so the preview collapses.
        var horizontal = PickerBody.ActualWidth >= 712;
        var maximumHeightOrZero = Math.Min(290,
            Math.Max(0, PickerBody.ActualHeight - 120));
        var alignmentEligible = horizontal || maximumHeightOrZero >= 96;
        PickerBody.ColumnDefinitions[1].Width = new GridLength(horizontal ? 272 : 0);
        PickerBody.RowDefinitions[0].Height = horizontal
            ? new GridLength(1, GridUnitType.Star)
            : new GridLength(alignmentEligible ? maximumHeightOrZero : 0);
        PickerBody.RowDefinitions[1].Height = horizontal
            ? new GridLength(0) : new GridLength(1, GridUnitType.Star);
        Grid.SetColumn(ParameterScroll, horizontal ? 1 : 0);
        Grid.SetRow(ParameterScroll, horizontal ? 0 : 1);
        PreviewPanel.Visibility = alignmentEligible ? Visibility.Visible : Visibility.Collapsed;
        PreviewPanel.Margin = horizontal ? new Thickness(0, 0, 24, 0) : new Thickness(0, 0, 0, 10);
        SamplePreview.Height = horizontal
            ? double.NaN : Math.Clamp(maximumHeightOrZero - 90, 0, 200);
    }

    /// <summary>最终屏幕确定后把尺寸收进工作区并居中。</summary>
    private void FitWorkArea()
    {
        // Prefers the owner's monitor, so the dialog opens on the same screen as its owner.
        var helper = new System.Windows.Interop.WindowInteropHelper(this);
        var reference = Owner is null
            ? helper.Handle
            : new System.Windows.Interop.WindowInteropHelper(Owner!).Handle;
        var monitorHandle = DockNativeMethods.MonitorFromWindow(reference, 2u);
        var monitors = MonitorCatalog.GetAll();
        // Falls back from the matching monitor to the primary one, then to the first one found.
        // With none at all, SystemParameters.WorkArea is used.
        var current = monitors.FirstOrDefault(item => item.MonitorHandle == monitorHandle)
            ?? monitors.FirstOrDefault(item => item.IsPrimary) ?? monitors.FirstOrDefault();
        // Converts physical pixels to DIPs. Example: at 144 dpi the scale is 1.5, so a
        // 1920-pixel-wide working area becomes 1280 DIPs and MaxWidth becomes 1256.
        var scale = (current?.Dpi ?? 96u) / 96d;
        var area = current is null ? SystemParameters.WorkArea : new Rect(
            current.WorkingArea.Left / scale, current.WorkingArea.Top / scale,
            current.WorkingArea.Width / scale, current.WorkingArea.Height / scale);
        MaxWidth = Math.Max(1, area.Width - 24);
        MaxHeight = Math.Max(1, area.Height - 24);
        // Lowers the minimums so they never exceed the new maximums and the window can still
        // shrink to fit.
        MinWidth = Math.Min(MinWidth, MaxWidth);
        MinHeight = Math.Min(MinHeight, MaxHeight);
        Width = Math.Min(Width, MaxWidth);
        Height = Math.Min(Height, MaxHeight);
        WindowStartupLocation = WindowStartupLocation.Manual;
        if (helper.Handle != IntPtr.Zero && current is not null && current.WorkingArea.HasArea)
        {
            // Back to physical pixels, clamped to the working area, then centred. The Math.Max
            // guards against a negative offset.
            var width = Math.Clamp((int)Math.Round(Width * scale), 1, current.WorkingArea.Width);
            var height = Math.Clamp((int)Math.Round(Height * scale), 1, current.WorkingArea.Height);
            var left = current.WorkingArea.Left + Math.Max(0, (current.WorkingArea.Width - width) / 2);
            var top = current.WorkingArea.Top + Math.Max(0, (current.WorkingArea.Height - height) / 2);
            var target = new PixelRect(left, top, left + width, top + height);
            // ToolWindow 在 HWND 创建期可能落回主屏；按物理像素重设位置，最多尝试两次。
            for (var attempt = 0; attempt < 2; attempt++)
            {
                if (DockNativeMethods.GetWindowRect(helper.Handle, out var actual)
                    && new PixelRect(actual.Left, actual.Top, actual.Right, actual.Bottom) == target)
                {
                    break;
                }
                NativeMethods.SetWindowPos(helper.Handle, IntPtr.Zero,
                    target.Left, target.Top, target.Width, target.Height, NativeMethods.SwpNoActivate | NativeMethods.SwpNoZOrder);
            }
            // Skips the DIP-based centring below, since the window was already positioned in
            // pixels.
            return;
        }

        // Used when there is no handle yet or no monitor was found. It centres in DIPs within the
        // chosen area.
        Left = area.Left + (area.Width - Width) / 2;
        Top = area.Top + (area.Height - Height) / 2;
    }

    /// <summary>
    /// Copies all nine fields, including those outside the selection record, so both previews share
    /// the same shadow, spacing and motion.
    /// </summary>
    private static DesktopStyleState CopyStyle(DesktopStyleState style) => new()
    {
        Glass = style.Glass,
        Palette = style.Palette,
        GlassDensity = style.GlassDensity,
        TextInk = style.TextInk,
        CustomTextColor = style.CustomTextColor,
        AccentColor = style.AccentColor,
        CardShadow = style.CardShadow,
        CardSpacing = style.CardSpacing,
        Motion = style.Motion
    };

    private void Draft_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_loading) return;
        // Both values are read from the selectors whichever one raised the event.
        Draft.Glass = (GlassMode)MaterialSelector.SelectedIndex;
        Draft.TextInk = (TextInk)TextInkSelector.SelectedIndex;
        UpdateControls();
        QueuePreview();
    }

    private void Density_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_loading) return;
        Draft.GlassDensity = e.NewValue;
        UpdateControls();
        QueuePreview();
    }

    private void UpdateControls()
    {
        // The density slider is disabled only for Tinted. The swatch highlight is shown only in
        // Auto mode and is cleared with null otherwise.
        DensitySlider.IsEnabled = Draft.Glass != GlassMode.Tinted;
        // For example, a density of 0.35 is shown as 35%.
        DensityText.Text = $"{Draft.GlassDensity * 100:0}%";
        PaletteSwatches.Select(PalettePanel, Draft.Glass == GlassMode.Auto ? Draft.Palette : null);
        CustomColorButton.Content = "选色… " + Draft.CustomTextColor;
    }

    private void CustomColor_Click(object sender, RoutedEventArgs e)
    {
        // Seeds the dialog with the current custom colour. If the dialog is cancelled, Draft stays
        // as it was.
        var color = (Color)ColorConverter.ConvertFromString(Draft.CustomTextColor);
        if (!NativeColorDialog.TryPickColor(this, color, out var pickedColor)) return;

        Draft.CustomTextColor = pickedColor;
        // Switching to Custom raises Draft_Changed when the index actually changes.
        TextInkSelector.SelectedIndex = (int)TextInk.Custom;
        UpdateControls();
        QueuePreview();
    }

    private void PreviewBackground_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_loading) return;
        QueuePreview();
    }

    private void QueuePreview()
    {
        // This resets even when a refresh is already queued, so the pending refresh shows the
        // draft.
        _showOriginal = false;
        if (_previewQueued || _closed) return;

        _previewQueued = true;
        // Background priority lets a burst of changes collapse into one redraw that reads the
        // final Draft.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, () =>
        {
            _previewQueued = false;
            if (!_closed) RefreshPreview();
        });
    }

    internal void RefreshPreview()
    {
        // Index 0 of the background selector passes true to Update.
        SamplePreview.Update(_showOriginal ? _originalStyle : Draft,
            PreviewBackgroundSelector.SelectedIndex == 0);
        PreviewStatusText.Text = _showOriginal ? "原外观的示例效果" : "试选外观的示例效果";
        CompareButton.Content = _showOriginal ? "返回试选效果" : "查看原效果";
        // Keeps the accessible name matching the button's changing text.
        AutomationProperties.SetName(CompareButton, (string)CompareButton.Content);
    }

    private void Compare_Click(object sender, RoutedEventArgs e)
    {
        _showOriginal = !_showOriginal;
        RefreshPreview();
    }

    private void Apply_Click(object sender, RoutedEventArgs e)
    {
        // 与原外观相同时 AppliedAppearance 保持为空。
        var selected = CardAppearanceSelection.From(Draft);
        // Relies on record equality over the five fields. Reverting every edit therefore yields
        // null.
        AppliedAppearance = selected == _original ? null : selected;
        DialogResult = true;
    }

    /// <summary>
    /// DialogResult is never set here, and AppliedAppearance stays null.
    /// </summary>
    private void Cancel_Click(object sender, RoutedEventArgs e) => Close();
}
