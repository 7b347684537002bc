/*
 * Shows a desktop card for one built-in component, chosen at construction, and keeps it current.
 * The constructor makes only that component's panel visible. While the card is visible and is not
 * the spectrum card, a one-second timer calls Refresh, which redraws the clock, greeting or
 * input-method text, or asks for new weather. ApplyDesktopExperience switches to a new settings
 * set and reapplies this component's look, fonts and spectrum style, and CaptureState writes
 * placement and lock back into that same component state. Weather comes from WeatherSource,
 * guarded by a busy flag and a fetch time, and any fetch still running is cancelled when the
 * window closes.
 */
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using NorroTia.App.Interop;
using NorroTia.Core.Models;
using NorroTia.Core.Services;
using NorroTia.Core.TopBar;

namespace NorroTia.App.Windows;

/// <summary>
/// 桌面信息卡片：一张卡只显示 <see cref="ComponentKind"/> 指定的一个内置组件（时钟、问候语、天气、
/// 音乐频谱或输入法状态），外观取自该组件的 <see cref="DesktopComponentState"/>。
/// </summary>
public partial class InformationWidgetWindow : WidgetWindowBase
{
    private const uint WmImeControl = 0x0283;
    private const nint ImcGetConversionMode = 0x0001;
    private const uint SmtoAbortIfHung = 0x0002;
    /// <summary>
    /// SmtoAbortIfHung with this timeout means a hung foreground app makes SendMessageTimeoutW
    /// return zero, so the conversion mode stays null and the UI thread never waits on that app.
    /// </summary>
    private const uint InputMethodQueryTimeoutMs = 100;
    private static readonly TimeSpan WeatherRefreshInterval = TimeSpan.FromMinutes(30);
    /// <summary>A city not set yet, or a failed fetch, is asked for again sooner.</summary>
    private static readonly TimeSpan WeatherRetryInterval = TimeSpan.FromMinutes(1);

    private readonly DispatcherTimer _tickTimer;
    private readonly CancellationTokenSource _closing = new();
    private DesktopExperienceState _experience;
    private WeatherSnapshot? _weather;
    /// <summary>
    /// MinValue makes the first computed age far larger than either interval, so the first call
    /// fetches; RefreshWeather resets it to force a fetch.
    /// </summary>
    private DateTime _weatherFetchedAt = DateTime.MinValue;
    /// <summary>
    /// The timer calls RefreshWeatherIfNeeded every second while a fetch may still be awaiting, and
    /// this flag keeps those calls from starting overlapping fetches.
    /// </summary>
    private bool _weatherRefreshing;

    public InformationWidgetWindow(
        InformationWidgetState state,
        DesktopExperienceState experience,
        DesktopComponentKind kind)
    {
        State = state;
        ComponentKind = kind;
        _experience = experience;
        InitializeComponent();
        Title = DesktopExperienceRules.GetComponentName(kind);
        PanelOf(kind).Visibility = Visibility.Visible;
        // Bound to this window's Dispatcher, so Tick and Refresh run on the UI thread that owns
        // the text elements.
        _tickTimer = new DispatcherTimer(DispatcherPriority.Background, Dispatcher) { Interval = TimeSpan.FromSeconds(1) };
        _tickTimer.Tick += (_, _) => Refresh();
        // The clock, greeting and input method tick only while the card is on screen; the
        // spectrum view subscribes to the shared capture by itself while visible.
        IsVisibleChanged += (_, _) =>
        {
            // The kind is captured once, so the spectrum card never starts the timer and only
            // stops it.
            if (IsVisible && kind != DesktopComponentKind.AudioVisualizer)
            {
                Refresh();
                _tickTimer.Start();
            }
            else
            {
                _tickTimer.Stop();
            }
        };
        // Runs after InitializeComponent because it sets named elements and calls Refresh.
        ApplyDesktopExperience(experience);
    }

    public InformationWidgetState State { get; }

    public DesktopComponentKind ComponentKind { get; }

    /// <summary>取天气的来源（顶栏的天气服务）；为 null 时天气卡只显示占位。</summary>
    public Func<CancellationToken, Task<WeatherSnapshot>>? WeatherSource { get; set; }

    /// <summary>
    /// Looked up through _experience on each read, so after ApplyDesktopExperience it returns the
    /// new set's entry for this kind.
    /// </summary>
    private DesktopComponentState Component => _experience.GetComponent(ComponentKind);

    /// <summary>换用一套方案，并按其中本组件的设置重新套用外观、字体与频谱样式。</summary>
    public void ApplyDesktopExperience(DesktopExperienceState experience)
    {
        _experience = experience;
        var component = Component;
        ApplyAppearance(component.Appearance);
        WidgetCornerRadius = component.CornerRadius;
        if (WidgetAppearanceRules.CoerceTitleFontFamily(component.FontFamily) is { } family)
            FontFamily = new FontFamily(family);
        else
            ClearValue(FontFamilyProperty);

        var scale = DesktopExperienceRules.CoerceFontScale(component.FontScale);
        // Base sizes are multiplied by the coerced scale; with a scale of 1.5 the greeting becomes
        // 33 and its date 19.5.
        GreetingText.FontSize = 22 * scale;
        GreetingDateText.FontSize = 13 * scale;
        WeatherCityText.FontSize = 13 * scale;
        WeatherCityText.Visibility = component.ShowWeatherTopLine ? Visibility.Visible : Visibility.Collapsed;
        WeatherTemperatureText.FontSize = 30 * scale;
        WeatherIcon.Stroke = Foreground;
        WeatherConditionText.FontSize = 13 * scale;
        InputMethodText.FontSize = 20 * scale;
        SpectrumView.BarWidth = component.SpectrumBarWidth;
        SpectrumView.SpectrumStyle = component.SpectrumStyle;
        SpectrumView.ShowBaseline = component.ShowSpectrumBaseline;
        SpectrumView.BaselineThickness = component.SpectrumBaselineThickness;
        ApplyClockTypography(component);
        // Updates text at once rather than on the next tick, and on a weather card it may start a
        // fetch.
        Refresh();
    }

    /// <summary>套用全局卡片样式（阴影）。</summary>
    public void ApplyStyle(DesktopStyleState style) =>
        Surface.Effect = CreateCardShadowEffect(DesktopStyleRules.ResolveRenderedCard(style).EffectiveShadow);

    /// <summary>把卡片位置与锁定写回本组件的设置。</summary>
    public void CaptureState()
    {
        var component = Component;
        CopyPlacementTo(component.Placement);
        component.IsLocked = IsWidgetLocked;
    }

    /// <summary>天气卡：上次取到的天气已过时（或还没有）时重新获取。</summary>
    public async void RefreshWeatherIfNeeded()
    {
        // Returns at once for cards other than weather, when no source is set, or while a fetch is
        // running.
        if (ComponentKind != DesktopComponentKind.Weather || WeatherSource is not { } source || _weatherRefreshing)
            return;
        var age = DateTime.UtcNow - _weatherFetchedAt;
        // A Ready snapshot fetched 10 minutes ago is kept because that is under 30 minutes; a
        // missing or failed one fetched 2 minutes ago is fetched again because that is over 1
        // minute.
        if (age < (_weather is { Status: WeatherModuleStatus.Ready } ? WeatherRefreshInterval : WeatherRetryInterval))
            return;
        _weatherRefreshing = true;
        try
        {
            _weather = await source(_closing.Token);
            // Set only after a fetch returns, so a cancelled fetch leaves the old time and
            // snapshot.
            _weatherFetchedAt = DateTime.UtcNow;
            ShowWeather();
        }
        catch (OperationCanceledException)
        {
            // The card closed while the fetch ran.
        }
        finally
        {
            _weatherRefreshing = false;
        }
    }

    /// <summary>天气卡：城市换了，不等刷新间隔立即重新获取。</summary>
    public void RefreshWeather()
    {
        // This forces the age past both intervals, but if a fetch is already running the call
        // returns without starting a new one.
        _weatherFetchedAt = DateTime.MinValue;
        RefreshWeatherIfNeeded();
    }

    protected override void OnClosed(EventArgs e)
    {
        _tickTimer.Stop();
        // Cancelling makes an in-flight weather fetch end with OperationCanceledException, which
        // RefreshWeatherIfNeeded catches.
        _closing.Cancel();
        base.OnClosed(e);
    }

    /// <summary>
    /// Any kind not listed, Ime included, maps to the input-method text.
    /// </summary>
    private FrameworkElement PanelOf(DesktopComponentKind kind) => kind switch
    {
        DesktopComponentKind.Clock => ClockPanel,
        DesktopComponentKind.Greeting => GreetingPanel,
        DesktopComponentKind.Weather => WeatherPanel,
        DesktopComponentKind.AudioVisualizer => SpectrumView,
        _ => InputMethodText,
    };

    private void ApplyClockTypography(DesktopComponentState component)
    {
        // The clock always uses the Classic preset; only the centering input depends on whether
        // CenterClock is the active preset.
        var spec = ClockLayoutRules.ResolveTypography(
            ClockLayoutPreset.Classic,
            component.FontFamily,
            component.FontScale,
            component.Appearance.TextColor,
            centerClockPreset: _experience.ActivePreset == DesktopLayoutPreset.CenterClock,
            backgroundOpacity: component.Appearance.BackgroundOpacity);
        // The clock's lines and its divider take the spec's ink.
        if (spec.EffectiveTextColor is { } ink)
        {
            var inkBrush = Brush(ink, 1);
            ClockTimeText.Foreground = inkBrush;
            ClockDateText.Foreground = inkBrush;
            ClockDivider.Background = inkBrush;
        }
        // When the spec has no ink, the brushes set earlier stay in place, but the divider's
        // visibility and thickness are still applied.
        ClockDivider.Visibility = component.ShowDivider ? Visibility.Visible : Visibility.Collapsed;
        ClockDivider.Height = component.DividerThickness;
        ClockTimeText.FontSize = spec.TimeFontSize;
        ClockTimeText.FontWeight = FontWeight.FromOpenTypeWeight(spec.TimeFontWeightOpenType);
        ClockDateText.FontSize = spec.DateFontSize;
        ClockDateText.FontWeight = FontWeight.FromOpenTypeWeight(spec.DateFontWeightOpenType);
        if (spec.EffectiveTimeFontFamily is { } timeFamily)
            ClockTimeText.FontFamily = new FontFamily(timeFamily);
        else
            ClockTimeText.ClearValue(FontFamilyProperty);
        if (spec.EffectiveDateFontFamily is { } dateFamily)
            ClockDateText.FontFamily = new FontFamily(dateFamily);
        else
            ClockDateText.ClearValue(FontFamilyProperty);
        ClockPanel.HorizontalAlignment = spec.CenterHorizontally ? HorizontalAlignment.Center : HorizontalAlignment.Left;
    }

    private void Refresh()
    {
        var now = DateTime.Now;
        switch (ComponentKind)
        {
            case DesktopComponentKind.Clock:
                // The clock is always 24-hour with a date; DateText may be null, and it then shows
                // as empty text.
                var parts = ClockLayoutRules.FormatClockParts(now, ClockLayoutPreset.Classic, use24HourClock: true, showDate: true);
                ClockTimeText.Text = parts.TimeText;
                ClockDateText.Text = parts.DateText ?? string.Empty;
                break;
            case DesktopComponentKind.Greeting:
                GreetingText.Text = GreetingService.FormatGreeting(now);
                GreetingDateText.Text = GreetingService.FormatDate(now);
                break;
            case DesktopComponentKind.Weather:
                RefreshWeatherIfNeeded();
                break;
            case DesktopComponentKind.Ime:
                InputMethodText.Text = DescribeForegroundInputMethod();
                break;
        }
    }

    private void ShowWeather()
    {
        if (_weather is not { } weather)
            return;
        WeatherCityText.Text = WeatherSnapshot.CompactLocation(weather.City);
        // Math.Round rounds halves to even, so 21.6 shows "22°" and 22.5 also shows "22°"; a
        // missing temperature shows "—".
        WeatherTemperatureText.Text = weather.TemperatureCelsius is { } temperature ? $"{Math.Round(temperature):0}°" : "—";
        WeatherConditionText.Text = weather.Condition;
        WeatherIcon.Data = Geometry.Parse(WeatherIconRules.GetPathData(weather.Condition));
    }

    /// <summary>前台窗口线程的键盘布局与输入法中/英状态。</summary>
    private static string DescribeForegroundInputMethod()
    {
        var foreground = DockNativeMethods.GetForegroundWindow();
        // With no foreground window the thread id is 0, and GetKeyboardLayout(0) then reports the
        // layout of this calling thread instead.
        var threadId = foreground == 0 ? 0 : NativeMethods.GetWindowThreadProcessId(foreground, out _);
        var layout = NativeMethods.GetKeyboardLayout(threadId);
        int? conversionMode = null;
        var imeWindow = foreground == 0 ? 0 : NativeMethods.ImmGetDefaultIMEWnd(foreground);
        // A nonzero return means the IME window replied in time, and only then is its reply used
        // as the conversion mode.
        if (imeWindow != 0 && DockNativeMethods.SendMessageTimeoutW(
                imeWindow, WmImeControl, ImcGetConversionMode, 0, SmtoAbortIfHung, InputMethodQueryTimeoutMs, out var mode) != 0)
            conversionMode = (int)mode;
        return TopBarModuleRules.DescribeInputMethod(layout, conversionMode);
    }
}
