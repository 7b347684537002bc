/*
 * Builds each settings page once in the constructor, keeps it in _pages by page key, and then
 * builds the navigation list and the search index from the pages that exist. Every row handler
 * writes the live AppState, or one screen's settings through MultiScreenSettingsBridge, then calls
 * ScheduleSave and the matching App apply method. Pages that show screen-dependent data are
 * rebuilt later on the dispatcher through RebuildPage, which swaps the hosted page and rebuilds
 * the search index, because search entries point at page elements. Navigation links, search hits
 * and quick actions all end in Reveal, which shows the page, opens folds and retries until the
 * target can be scrolled to.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Security;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using NorroTia.App.Dock;
using NorroTia.App.Services;
using NorroTia.Core.Dock;
using NorroTia.Core.Models;
using NorroTia.Core.Services;
using NorroTia.Core.TopBar;

namespace NorroTia.App.Windows;

/// <summary>
/// The settings window: the pages of <see cref="SettingsNavigationRules"/>, each built by one
/// method out of <see cref="SettingsRow"/>s, a search box over all of them
/// (<see cref="SettingsSearch"/>) and the "我想…" shortcuts (<see cref="SettingsQuickActions"/>).
/// A change writes <see cref="AppState"/>, schedules a save and is applied through <see cref="App"/>.
/// A page whose part is not running yet is simply not built, and has no navigation item.
/// </summary>
public partial class SettingsWindow : Window
{
    /// <summary>The quick actions' scope for the file box rows.</summary>
    private const string FileBoxScope = "FileBox";

    /// <summary>The quick actions' and the folds' scopes for the selected card (<see cref="SettingsFoldRules.PageExposures"/>).</summary>
    private const string WidgetScope = "Widget";
    /// <summary>
    /// The scope of a built-in component's rows in CardRows; cards whose component kind is null use
    /// WidgetScope instead.
    /// </summary>
    private const string BuiltinScope = "Builtin";

    /// <summary>The text-first cards' backing in the shared look, as <see cref="App.ApplyDesktopStyle"/> applies it.</summary>
    private const double SharedNotepadOpacity = 0.18;

    private readonly App _app;
    private readonly MultiScreenSettingsBridge _screens;
    /// <summary>
    /// Maps each page key to its page's root element. ShowPage and RebuildPage index this map
    /// directly, so any key they receive must already have a page.
    /// </summary>
    private readonly Dictionary<string, FrameworkElement> _pages = new(StringComparer.Ordinal);
    /// <summary>
    /// BuildSearchIndex replaces the whole list. Its entries hold element references into the
    /// current pages, so the index is rebuilt whenever a page or a card's rows are replaced.
    /// </summary>
    private List<SettingsSearchEntry> _entries = [];
    /// <summary>The monitor the Displays page shows the choices of; it stays picked when the page is rebuilt.</summary>
    private string? _displayMonitorKey;
    /// <summary>The screen the Components page lists the cards of (empty: the root desktop's) and the card picked there.</summary>
    private string _componentScreenKey = string.Empty;
    /// <summary>
    /// Kept across rebuilds of the Components page, so CardListSection can select the same card
    /// again. It is cleared when the screen changes or the card is removed.
    /// </summary>
    private WidgetWindowBase? _selectedCard;
    /// <summary>
    /// Each Reveal takes a new value. A pending TryReveal from an older value stops, so only the
    /// latest reveal scrolls and flashes.
    /// </summary>
    private long _revealGeneration;
    /// <summary>
    /// Set when the window closes. RebuildPage and TryReveal check it, so dispatcher work queued
    /// before the close does nothing afterwards.
    /// </summary>
    private bool _closed;
    /// <summary>
    /// True while ShowPage sets the navigation selection itself, so NavigationList_SelectionChanged
    /// does not call ShowPage a second time.
    /// </summary>
    private bool _selectingPage;
    /// <summary>
    /// Set to the kind whose row is taking keys. While it is set, the app's hotkeys are suspended,
    /// and closing the window hands them back.
    /// </summary>
    private GlobalHotkeyKind? _recordingHotkey;
    /// <summary>
    /// Assigned in BuildTaskbarPage, which the constructor runs before any handler that reads this
    /// field can fire, including the top bar switch.
    /// </summary>
    private SettingsRow _taskbarFullHideRow = null!;
    private readonly OpenMeteoCitySearchService _citySearch = new();
    /// <summary>
    /// The source of the newest weather city search. A new search cancels it and replaces it, and
    /// closing the window cancels it.
    /// </summary>
    private CancellationTokenSource? _citySearchCancellation;

    public SettingsWindow(App app, MultiScreenSettingsBridge screens)
    {
        _app = app;
        _screens = screens;
        InitializeComponent();

        var workArea = SystemParameters.WorkArea;
        // Size and position come from the primary screen's work area, and the rules also supply
        // the minimum size.
        var bounds = SettingsWindowSizingRules.Resolve(workArea.Left, workArea.Top, workArea.Width, workArea.Height);
        Left = bounds.Left;
        Top = bounds.Top;
        Width = bounds.Width;
        Height = bounds.Height;
        MinWidth = bounds.MinWidth;
        MinHeight = bounds.MinHeight;

        // Every page is built at once, so search can index all of them and navigation only swaps
        // content without building anything.
        _pages[SettingsNavigationRules.SchemePageKey] = BuildSchemePage();
        _pages[SettingsNavigationRules.ComponentsPageKey] = BuildComponentsPage();
        _pages[SettingsNavigationRules.TopBarPageKey] = BuildTopBarPage();
        _pages[SettingsNavigationRules.DockPageKey] = BuildDockPage();
        _pages[SettingsNavigationRules.TaskbarPageKey] = BuildTaskbarPage();
        _pages[SettingsNavigationRules.LauncherPageKey] = BuildLauncherPage();
        _pages[SettingsNavigationRules.AppearancePageKey] = BuildAppearancePage();
        _pages[SettingsNavigationRules.DisplaysPageKey] = BuildDisplaysPage();
        _pages[SettingsNavigationRules.GeneralPageKey] = BuildGeneralPage();

        // Both of these filter on the keys in _pages, so they have to run after the pages are
        // built.
        BuildNavigation();
        BuildSearchIndex();
        // Marking the window closed comes first, so rebuilds and reveals that are still queued see
        // it.
        Closed += (_, _) =>
        {
            _closed = true;
            _citySearchCancellation?.Cancel();
            // A row closed while recording gives the released hotkeys back.
            if (_recordingHotkey is not null)
                _app.SyncHotkeys();
        };
        // A null link goes through the same resolution as any other link; a page key with no page
        // falls back to DefaultPageKey.
        Navigate(null);
    }

    /// <summary>
    /// Only built pages are indexed, each paired with its navigation title. The section header and
    /// choice card styles are handed to the search builder as well.
    /// </summary>
    private void BuildSearchIndex() => _entries = SettingsSearch.Build(
        SettingsNavigationRules.Pages
            .Where(page => _pages.ContainsKey(page.PageKey))
            .Select(page => (_pages[page.PageKey], page.Title)),
        (Style)FindResource("SectionHeaderStyle"),
        (Style)FindResource("ChoiceCardStyle"));

    /// <summary>
    /// Builds the Displays page again, the Dock page whose switch is a screen's choice, the
    /// Components page whose card list is a screen's windows, and the Appearance page whose layout
    /// fold picks a screen, after the screens or what they show changed (<see cref="App.RefreshSettingsUi"/>).
    /// </summary>
    internal void RefreshDisplaysPage()
    {
        // Each call re-indexes search and closes the result popup, so the four rebuilds leave no
        // stale results behind.
        RebuildPage(SettingsNavigationRules.DisplaysPageKey, BuildDisplaysPage);
        RebuildPage(SettingsNavigationRules.DockPageKey, BuildDockPage);
        RebuildPage(SettingsNavigationRules.ComponentsPageKey, BuildComponentsPage);
        RebuildPage(SettingsNavigationRules.AppearancePageKey, BuildAppearancePage);
    }

    private void RebuildPage(string pageKey, Func<FrameworkElement> build)
    {
        // Rebuilds queued before the window closed end here without building anything.
        if (_closed) return;
        var old = _pages[pageKey];
        var page = build();
        _pages[pageKey] = page;
        // The host is switched only when the old page is the one on display; otherwise the new
        // page waits in _pages until ShowPage picks it up.
        if (ReferenceEquals(PageHost.Content, old))
            PageHost.Content = page;
        BuildSearchIndex();
        // Open results may point into the old page, which is no longer one of the pages.
        SearchPopup.IsOpen = false;
    }

    /// <summary>Rebuilds the pages once the change they show has settled (the dock hides a moment later).</summary>
    private void RefreshDisplaysPageLater() => Dispatcher.BeginInvoke(DispatcherPriority.Background, RefreshDisplaysPage);

    /// <summary>Shows the page (and fold or row) a page key or an older settings key names.</summary>
    internal void Navigate(string? link)
    {
        // A link gives a page key and an optional section; older settings keys are translated by
        // these rules.
        var (pageKey, section) = SettingsNavigationRules.ResolveLink(link);
        pageKey = SettingsNavigationRules.NormalizePageKey(pageKey);
        // For an unknown key, the default page is shown instead, and the section is still looked
        // for on that page.
        if (!_pages.TryGetValue(pageKey, out var page))
        {
            pageKey = SettingsNavigationRules.DefaultPageKey;
            page = _pages[pageKey];
        }
        ShowPage(pageKey);
        if (section is null) return;

        // When the section names no fold, the element is looked for as the section plus "Row". For
        // example, a section "Motion" would look for the element named "MotionRow".
        var targetName = SettingsFoldRules.ResolveFoldForSection(section) ?? section + "Row";
        // When no element has that name, the page is shown without scrolling or tinting anything.
        if (LogicalTreeHelper.FindLogicalNode(page, targetName) is FrameworkElement target)
            Reveal(pageKey, target, []);
    }

    // ---- Pages: one method per page. ----

    private StackPanel BuildSchemePage()
    {
        var page = new StackPanel();

        var actions = new WrapPanel();
        // One button per quick action: its glyph in the Segoe MDL2 Assets icon font, followed by
        // its label.
        foreach (var action in SettingsQuickActions.Items)
        {
            var button = new Button
            {
                Margin = new Thickness(0, 0, 8, 8),
                Padding = new Thickness(12, 8, 12, 8),
                Content = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Children =
                    {
                        new TextBlock { Text = action.Glyph, FontFamily = new FontFamily("Segoe MDL2 Assets"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) },
                        new TextBlock { Text = action.Label, VerticalAlignment = VerticalAlignment.Center },
                    },
                },
            };
            // Resource references keep the buttons in step when the theme brushes are swapped.
            button.SetResourceReference(BackgroundProperty, "SettingsControlBrush");
            button.SetResourceReference(BorderBrushProperty, "SettingsControlBorderBrush");
            AutomationProperties.SetName(button, action.AutomationName);
            button.Click += (_, _) => RunQuickAction(action);
            actions.Children.Add(button);
        }
        var quickActions = new StackPanel { Children = { SectionHeader(SettingsQuickActions.SectionTitle), actions } };
        // The search index leaves the quick-action block out, so its buttons do not appear as
        // settings hits.
        SettingsSearch.SetExclude(quickActions, true);
        page.Children.Add(quickActions);

        // The ! assumes the term table always holds this key; FindByKey returning null would fail
        // on the next line.
        var cleanDesktop = UserFacingTerms.FindByKey(UserFacingTerms.CleanDesktopKey)!;
        page.Children.Add(SectionHeader(cleanDesktop.LegacyTerm));
        page.Children.Add(Row(
            "CleanDesktopRow",
            cleanDesktop.DisplayText,
            cleanDesktop.DescriptionHint,
            Toggle(_app.State.CleanDesktopEnabled, enabled =>
            {
                // Each switch follows the same order: write the state, schedule the save, then
                // apply the change to the running desktop.
                _app.State.CleanDesktopEnabled = enabled;
                _app.ScheduleSave();
                _app.ApplyCleanDesktop();
            }),
            cleanDesktop.SearchSynonyms));
        return page;
    }

    private StackPanel BuildTopBarPage()
    {
        var topBar = UserFacingTerms.FindByKey(UserFacingTerms.TopBarKey)!;
        var page = new StackPanel();
        // Keywords set on the page from the top bar's synonyms.
        SettingsSearch.SetKeywords(page, string.Join(' ', topBar.SearchSynonyms));
        page.Children.Add(Row(
            "TopBarEnabledRow",
            "显示" + topBar.DisplayText,
            topBar.DescriptionHint,
            Toggle(_app.State.TopBar.IsEnabled, enabled =>
            {
                // After the bar is turned on or off, the taskbar is applied again, because its
                // full hide depends on the bar. The full-hide row on the Taskbar page then gets a
                // new reason.
                _app.State.TopBar.IsEnabled = enabled;
                _app.ScheduleSave();
                _app.ApplyTopBar();
                // The taskbar's full hide needs the top bar.
                _app.ApplyTaskbarState();
                ShowTaskbarFullHideReason();
            })));

        var state = _app.State.TopBar;

        // The screen: the primary one, or a connected screen with a lasting identity.
        var monitorBox = new ComboBox { Name = "TopBarMonitorComboBox", MinWidth = 200 };
        // A null Tag stands for the primary screen; picking this item stores null as MonitorKey.
        monitorBox.Items.Add(new ComboBoxItem { Content = "主屏幕", Tag = null });
        // Only screens with a persistent identity are offered, because only those keys can be
        // saved and found again.
        foreach (var monitor in MonitorIdentityResolver.ResolveConnected().Where(monitor => monitor.IsPersistentIdentity))
            monitorBox.Items.Add(new ComboBoxItem { Content = monitor.DisplayLabel, Tag = monitor.MonitorKey });
        // A blank saved key compares as null and selects "主屏幕". Any other key is trimmed and
        // matched without regard to case. The selection is made before SelectionChanged is
        // attached, so it writes nothing back.
        monitorBox.SelectedItem = monitorBox.Items.OfType<ComboBoxItem>().FirstOrDefault(item =>
            string.Equals(item.Tag as string, string.IsNullOrWhiteSpace(state.MonitorKey) ? null : state.MonitorKey.Trim(), StringComparison.OrdinalIgnoreCase));
        // This can only happen when a non-blank saved key matches no connected screen.
        if (monitorBox.SelectedItem is null)
        {
            // A saved screen that is not connected now stays chosen until another is picked.
            monitorBox.Items.Add(new ComboBoxItem { Content = "未连接的屏幕", Tag = state.MonitorKey });
            // The extra item keeps the saved key as its Tag, so reselecting it writes the same key
            // back.
            monitorBox.SelectedIndex = monitorBox.Items.Count - 1;
        }
        monitorBox.SelectionChanged += (_, _) =>
        {
            if (monitorBox.SelectedItem is not ComboBoxItem item) return;
            // The primary-screen item gives null here, which clears the saved key.
            state.MonitorKey = item.Tag as string;
            _app.ScheduleSave();
            _app.ApplyTopBar();
        };
        page.Children.Add(Row("TopBarMonitorRow", "显示在", "多屏设置开启时，按各屏幕自己的设置显示。", monitorBox, ["屏幕", "显示器"]));

        page.Children.Add(SectionHeader("外观"));
        // The slider is disabled while the bar follows the shared look; the follow switch below
        // turns it on and off.
        var opacitySlider = new Slider
        {
            Name = "TopBarSurfaceOpacitySlider",
            Width = 200,
            Minimum = 0,
            Maximum = 1,
            SmallChange = 0.05,
            LargeChange = 0.1,
            Value = state.SurfaceOpacity,
            IsEnabled = !state.FollowCardLook,
        };
        page.Children.Add(Row(
            "TopBarFollowCardLookRow",
            "跟随共享外观",
            "关闭后，顶部信息条用下面的背景不透明度。",
            Toggle(state.FollowCardLook, follow =>
            {
                // The slider is enabled again only when the bar stops following the shared look.
                state.FollowCardLook = follow;
                opacitySlider.IsEnabled = !follow;
                _app.ScheduleSave();
                _app.RefreshTopBarAppearance();
            })));
        // Every step of a drag saves and redraws the bar.
        opacitySlider.ValueChanged += (_, e) =>
        {
            state.SurfaceOpacity = e.NewValue;
            _app.ScheduleSave();
            _app.RefreshTopBarAppearance();
        };
        page.Children.Add(Row("TopBarSurfaceOpacityRow", "背景不透明度", "调到最低时信息条几乎透明，也不再铺磨砂底。", opacitySlider, ["透明"]));

        page.Children.Add(SectionHeader("搜索"));
        var engineBox = new ComboBox { Name = "TopBarSearchEngineComboBox", MinWidth = 160 };
        foreach (var engine in new[] { TopBarSearchRowRules.BingEngine, TopBarSearchRowRules.GoogleEngine, TopBarSearchRowRules.BaiduEngine })
            engineBox.Items.Add(new ComboBoxItem { Content = engine.DisplayName, Tag = engine.Key });
        engineBox.Items.Add(new ComboBoxItem { Content = "自定义", Tag = TopBarSearchRowRules.EngineCustom });
        // First throws when no item has this Tag, so the normalized key must be one of the four
        // Tags added above.
        var engineKey = TopBarSearchRowRules.NormalizeEngineKey(state.SearchEngineKey);
        engineBox.SelectedItem = engineBox.Items.OfType<ComboBoxItem>().First(item => Equals(item.Tag, engineKey));
        page.Children.Add(Row("TopBarSearchEngineRow", "网页搜索引擎", "顶部信息条搜索框里“在网页中搜索”用的引擎。", engineBox, ["浏览器", "网页"]));

        const string customTemplateHint = "用 {0} 代表搜索词，例如 https://example.com/search?q={0}。";
        var templateBox = new TextBox { Name = "TopBarSearchCustomUrlTextBox", MinWidth = 320, Text = state.SearchCustomUrlTemplate ?? string.Empty };
        var templateRow = Row("TopBarSearchCustomUrlRow", "自定义搜索网址", customTemplateHint, templateBox);
        // The template row is shown only while the custom engine is chosen; switching engines
        // shows or hides it again.
        templateRow.Visibility = engineKey == TopBarSearchRowRules.EngineCustom ? Visibility.Visible : Visibility.Collapsed;
        page.Children.Add(templateRow);
        engineBox.SelectionChanged += (_, _) =>
        {
            // Items without a string Tag are ignored.
            if (engineBox.SelectedItem is not ComboBoxItem { Tag: string key }) return;
            state.SearchEngineKey = key;
            _app.ScheduleSave();
            templateRow.Visibility = key == TopBarSearchRowRules.EngineCustom ? Visibility.Visible : Visibility.Collapsed;
        };
        // Only a template that passes the check is saved; until then the search uses Bing.
        templateBox.LostKeyboardFocus += (_, _) =>
        {
            // The template is committed when the box loses focus. It is trimmed first, and an
            // unchanged value does nothing.
            var template = templateBox.Text.Trim();
            if (template == (state.SearchCustomUrlTemplate ?? string.Empty)) return;
            // An invalid template leaves the saved one as it was; the row's description shows the
            // error until a valid template is entered.
            if (!TopBarSearchRowRules.IsValidCustomTemplate(template))
            {
                templateRow.Description = "这个网址不能用：须是 http 或 https 网址，并含 {0}。未设好前使用必应。";
                return;
            }
            // A valid template brings back the usual hint before it is saved.
            templateRow.Description = customTemplateHint;
            state.SearchCustomUrlTemplate = template;
            _app.ScheduleSave();
        };

        page.Children.Add(SectionHeader("外设电量"));
        var batteryHubBox = new TextBox { Name = "BatteryHubPathTextBox", MinWidth = 280, Text = state.BatteryHubPath ?? string.Empty };
        var browseButton = new Button { Content = "浏览…", Margin = new Thickness(8, 0, 0, 0), Padding = new Thickness(12, 4, 12, 4) };
        // Shared by focus loss and the browse button. Blank text is stored as null, which the
        // description treats as "not shown".
        void CommitBatteryHubPath()
        {
            var path = batteryHubBox.Text.Trim();
            // Skipping an unchanged path avoids restarting the battery refresh when the box loses
            // focus without an edit.
            if (path == (state.BatteryHubPath ?? string.Empty)) return;
            state.BatteryHubPath = path.Length > 0 ? path : null;
            _app.ScheduleSave();
            _app.RefreshPeripheralBattery();
        }
        batteryHubBox.LostKeyboardFocus += (_, _) => CommitBatteryHubPath();
        browseButton.Click += (_, _) =>
        {
            // The filter lets only a file named BatteryHub.exe be picked, and the dialog starts
            // from the path typed in the box.
            var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "BatteryHub.exe|BatteryHub.exe", FileName = batteryHubBox.Text };
            if (dialog.ShowDialog(this) != true) return;
            batteryHubBox.Text = dialog.FileName;
            // A path chosen in the dialog is committed at once, instead of waiting for the box to
            // lose focus.
            CommitBatteryHubPath();
        };
        page.Children.Add(Row(
            "BatteryHubPathRow",
            "BatteryHub 程序",
            "填入 BatteryHub.exe 的完整路径后，顶部信息条显示鼠标、耳机等外设的电量；留空则不显示。",
            new StackPanel { Orientation = Orientation.Horizontal, Children = { batteryHubBox, browseButton } },
            ["电池", "鼠标", "耳机"]));
        return page;
    }

    /// <summary>
    /// The dock: on or off on its own screen (the root desktop's, or the primary one), saved as
    /// that screen's <see cref="ScreenSurfacePreferences.DockEnableMode"/> as on the Displays page,
    /// and the pinned apps of <see cref="AppState.DockApps"/>.
    /// </summary>
    private StackPanel BuildDockPage()
    {
        var page = new StackPanel();
        SettingsSearch.SetKeywords(page, "Dock 底栏 应用栏");

        // A null key means the dock's screen cannot store its own choice; the switch then shows on
        // and is disabled.
        var monitorKey = _app.DockMonitorKey();
        // The switch shows on unless the saved mode is Disabled, so Default and Enabled both count
        // as on.
        var enabledToggle = Toggle(
            monitorKey is null || _screens.GetSurfacePreferences(monitorKey).DockEnableMode != ScreenSurfaceEnableMode.Disabled,
            enabled =>
            {
                // The switch is disabled when the key is null, so this handler only runs with a
                // key.
                var preferences = _screens.GetSurfacePreferences(monitorKey!);
                // Turning the dock on writes Default rather than Enabled, so the screen goes back
                // to the default rule that the Displays page describes.
                preferences.DockEnableMode = enabled ? ScreenSurfaceEnableMode.Default : ScreenSurfaceEnableMode.Disabled;
                // Applying the choice also places the dock again (App.ApplyDockState).
                _screens.ApplySurfacePreferences(monitorKey!, preferences);
                // The Displays page shows the same preference. It is rebuilt at Background
                // priority, after this handler has returned.
                Dispatcher.BeginInvoke(DispatcherPriority.Background, () => RebuildPage(SettingsNavigationRules.DisplaysPageKey, BuildDisplaysPage));
            });
        // The switch is disabled when the dock's screen has no key that can be saved.
        enabledToggle.IsEnabled = monitorKey is not null;
        page.Children.Add(Row(
            "DockEnabledRow",
            "显示冰蓝 Dock",
            monitorKey is null
                ? "这块屏幕无法保存单独的选择，Dock 保持显示。"
                : "在原有桌面所在的屏幕上；其他屏幕可在「多屏设置」里单独选择。",
            enabledToggle,
            ["底栏", "开关"]));

        // The entries wrap the objects held in State.DockApps, so unpinning removes the matching
        // entry from the state itself.
        var pins = new ObservableCollection<DockPinnedEntry>(_app.State.DockApps.Select(app => new DockPinnedEntry(app)));
        var pinnedList = SurfaceList(new ListBox
        {
            Name = "DockPinnedList",
            ItemsSource = pins,
            ItemTemplate = (DataTemplate)FindResource("DockPinnedEntryTemplate"),
            MaxHeight = 260,
            Margin = new Thickness(0, 0, 0, 8),
        });
        var unpinButton = new Button { Content = "取消固定", Padding = new Thickness(12, 4, 12, 4), HorizontalAlignment = HorizontalAlignment.Left, IsEnabled = false };
        // Unpinning is possible only while a pin is selected.
        pinnedList.SelectionChanged += (_, _) => unpinButton.IsEnabled = pinnedList.SelectedItem is DockPinnedEntry;
        unpinButton.Click += (_, _) =>
        {
            if (pinnedList.SelectedItem is not DockPinnedEntry pin) return;
            _app.State.DockApps.Remove(pin.App);
            pins.Remove(pin);
            _app.ScheduleSave();
            _app.RefreshDockPins();
        };
        var pinnedFold = Fold(SettingsFoldRules.DockPinnedFold, new StackPanel { Children = { pinnedList, unpinButton } });
        // The dock and the launcher pin apps too; the fold shows the pins as they are when it opens.
        pinnedFold.Expanded += (_, _) =>
        {
            pins.Clear();
            foreach (var pin in _app.State.DockApps)
                pins.Add(new DockPinnedEntry(pin));
        };
        page.Children.Add(pinnedFold);
        page.Children.Add(DockAdvancedFold());
        return page;
    }

    /// <summary>
    /// The motion of the dock and the cards (<see cref="DesktopStyleState.Motion"/>); the dock reads
    /// it from the style, the cards and the launcher from <see cref="CardMotionAnimator.Motion"/>
    /// (<see cref="App.ApplyMotion"/>).
    /// </summary>
    private Expander DockAdvancedFold()
    {
        var style = _app.State.Style;
        // A typed drop-down of the three motion levels; a saved level outside them leaves nothing
        // selected.
        var motionBox = ChoiceBox(
            [(MotionLevel.Standard, "标准"), (MotionLevel.Reduced, "减弱"), (MotionLevel.Off, "关闭")],
            style.Motion,
            motion =>
            {
                style.Motion = motion;
                _app.ScheduleSave();
                // ApplyMotion passes the level to the dock, the cards and the launcher.
                _app.ApplyMotion();
            });
        motionBox.Name = "MotionSelector";
        var content = new StackPanel { Children = { Row("MotionRow", "动画", "Dock、卡片和冰蓝总览的动画；系统关闭了动画时都不播放。", motionBox, ["动效", "过渡"]) } };
        return Fold(SettingsFoldRules.DockAdvancedFold, content);
    }

    private StackPanel BuildTaskbarPage()
    {
        var taskbar = _app.State.Taskbar;
        var page = new StackPanel();

        var modes = new WrapPanel();
        // Each tuple gives the mode, its label and the element name that links and quick actions
        // look for.
        foreach (var (mode, label, name) in new[]
                 {
                     (TaskbarMode.Native, "保持默认", "TaskbarNativeRadio"),
                     (TaskbarMode.Transparent, "透明", "TaskbarTransparentRadio"),
                     (TaskbarMode.AutoHide, "自动隐藏", "TaskbarAutoHideRadio"),
                 })
        {
            // Each radio is checked in its initializer before its Checked handler is attached, so
            // building the page writes nothing.
            var card = new RadioButton
            {
                Name = name,
                GroupName = "TaskbarMode",
                Content = label,
                Style = (Style)FindResource("ChoiceCardStyle"),
                IsChecked = taskbar.Mode == mode,
            };
            AutomationProperties.SetName(card, label);
            // Checked fires only on the newly chosen radio; the group unchecks the others without
            // calling any handler.
            card.Checked += (_, _) =>
            {
                taskbar.Mode = mode;
                _app.ScheduleSave();
                _app.ApplyTaskbarState();
            };
            modes.Children.Add(card);
        }
        page.Children.Add(SectionHeader("任务栏外观"));
        page.Children.Add(modes);

        // The description starts empty and is filled by ShowTaskbarFullHideReason.
        _taskbarFullHideRow = Row(
            "TaskbarFullHideRow",
            "完全隐藏任务栏",
            string.Empty,
            Toggle(taskbar.FullHide, enabled =>
            {
                taskbar.FullHide = enabled;
                _app.ScheduleSave();
                _app.ApplyTaskbarState();
            }));
        // This has to follow the assignment above, because it writes through the field.
        ShowTaskbarFullHideReason();
        page.Children.Add(_taskbarFullHideRow);
        // The drop-down offers only two modes; a saved mode outside them leaves it with nothing
        // selected.
        page.Children.Add(Row(
            "TaskbarEdgeRevealRow",
            "边沿呼出",
            "自动隐藏或完全隐藏时，鼠标碰到屏幕底边的哪里才呼出任务栏。",
            ChoiceBox(
                [(TaskbarEdgeRevealMode.CornersOnly, "仅在角落"), (TaskbarEdgeRevealMode.Disabled, "不呼出")],
                taskbar.EdgeRevealMode,
                mode =>
                {
                    taskbar.EdgeRevealMode = mode;
                    _app.ScheduleSave();
                    _app.ApplyTaskbarState();
                })));
        return page;
    }

    /// <summary>The full hide stays saved while it cannot start; the row says why.</summary>
    private void ShowTaskbarFullHideReason() =>
        _taskbarFullHideRow.Description = _app.TaskbarFullHideUnavailableReason() ?? "由顶部信息条和 Dock 代替 Windows 任务栏；退出时自动恢复。";

    /// <summary>
    /// The desktop cards of <see cref="AppState.DesktopExperience"/>: one section per information
    /// card and the quick places, each scoped to its kind, with the weather card's city.
    /// </summary>
    private StackPanel BuildComponentsPage()
    {
        var cards = UserFacingTerms.FindByKey(UserFacingTerms.DesktopCardsKey)!;
        var experience = _app.State.DesktopExperience;
        var page = new StackPanel();
        SettingsSearch.SetKeywords(page, string.Join(' ', cards.SearchSynonyms));
        // The card list and the picked card's rows come first, above the sections for each kind.
        page.Children.Add(CardListSection());

        // The kinds carry second names (QuickPlaces is QuickLaunch), so the keys are spelled out.
        foreach (var (kind, key) in new[]
                 {
                     (DesktopComponentKind.Clock, "Clock"),
                     (DesktopComponentKind.Weather, "Weather"),
                     (DesktopComponentKind.Greeting, "Greeting"),
                     (DesktopComponentKind.AudioVisualizer, "AudioVisualizer"),
                     (DesktopComponentKind.Ime, "Ime"),
                     (DesktopComponentKind.QuickPlaces, "QuickPlaces"),
                 })
        {
            var component = experience.GetComponent(kind);
            var name = DesktopExperienceRules.GetComponentName(kind);
            var section = new StackPanel();
            // The scope reads, for example, "Kind:Weather"; quick actions use it to pick rows of
            // one kind.
            SettingsSearch.SetScope(section, "Kind:" + key);
            section.Children.Add(SectionHeader(name));
            var rows = new StackPanel();
            // Row names come from the key, for example "WeatherVisibleRow", which links and quick
            // actions can find.
            rows.Children.Add(Row(
                key + "VisibleRow",
                "显示" + name + "卡片",
                string.Empty,
                Toggle(component.IsVisible, visible =>
                {
                    component.IsVisible = visible;
                    _app.ScheduleSave();
                    // After the visibility change is saved, the matching card is shown or hidden
                    // on the desktop.
                    _app.ApplyComponentVisibility(kind);
                    // The card list above offers the card opened, not the one closed.
                    RebuildComponentsPageLater();
                })));

            if (kind == DesktopComponentKind.Weather)
            {
                rows.Children.Add(Row(
                    "WeatherTopLineRow",
                    "显示城市名",
                    "在温度上方显示所在城市。",
                    Toggle(component.ShowWeatherTopLine, shown =>
                    {
                        component.ShowWeatherTopLine = shown;
                        _app.ScheduleSave();
                        _app.ApplyDesktopExperience();
                    })));
                // The header carries its own keywords, so a search for the city finds this block.
                var cityHeader = SectionHeader("天气城市");
                SettingsSearch.SetKeywords(cityHeader, "天气 城市 位置 地点");
                rows.Children.Add(cityHeader);
                rows.Children.Add(WeatherCityPanel());
            }
            else if (kind == DesktopComponentKind.AudioVisualizer)
            {
                var styleBox = ChoiceBox(
                    [(AudioSpectrumStyle.Bars, "柱状"), (AudioSpectrumStyle.Mirror, "镜像"), (AudioSpectrumStyle.Curve, "曲线")],
                    component.SpectrumStyle,
                    picked =>
                    {
                        component.SpectrumStyle = picked;
                        _app.ScheduleSave();
                        _app.ApplyDesktopExperience();
                    });
                styleBox.Name = "SpectrumStyleComboBox";
                rows.Children.Add(Row("SpectrumStyleRow", "频谱样式", string.Empty, styleBox));
                rows.Children.Add(Row(
                    "SpectrumBaselineRow",
                    "显示基线",
                    string.Empty,
                    Toggle(component.ShowSpectrumBaseline, shown =>
                    {
                        component.ShowSpectrumBaseline = shown;
                        _app.ScheduleSave();
                        _app.ApplyDesktopExperience();
                    })));
            }
            section.Children.Add(rows);
            page.Children.Add(section);
        }

        // The file boxes: a new one is drawn where it goes on the Desktop.
        var fileBox = UserFacingTerms.FindByKey(UserFacingTerms.DesktopFileBoxKey)!;
        var fileBoxSection = new StackPanel();
        // File box rows share the quick actions' FileBoxScope, so file box actions can match them.
        SettingsSearch.SetScope(fileBoxSection, FileBoxScope);
        fileBoxSection.Children.Add(SectionHeader(fileBox.DisplayText));
        var addFileBoxButton = new Button { Name = "AddFileBoxButton", Content = "+ " + fileBox.DisplayText, Padding = new Thickness(12, 4, 12, 4) };
        // The new box is not created here; the app lets the user draw its rectangle on the
        // desktop.
        addFileBoxButton.Click += (_, _) => _app.BeginFileBoxMarquee();
        fileBoxSection.Children.Add(Row(
            "AddFileBoxRow",
            "新建" + fileBox.DisplayText,
            fileBox.DescriptionHint + "。点击后在桌面上框出它的位置。",
            addFileBoxButton,
            fileBox.SearchSynonyms));
        fileBoxSection.Children.Add(UnclaimedDesktopRows());
        page.Children.Add(fileBoxSection);
        return page;
    }

    /// <summary>
    /// Every card of the chosen screen (<see cref="MultiScreenSettingsBridge.GetWindowsForScreen"/>),
    /// with the hint how many are scrolled out of sight, a note or a todo list to add, and the
    /// picked card's own rows (<see cref="CardRows"/>).
    /// </summary>
    private StackPanel CardListSection()
    {
        var section = new StackPanel();
        section.Children.Add(SectionHeader("我的卡片"));
        // ScreenChoiceBox gives null unless multi-screen is on and more than one screen exists.
        var screenBox = ScreenChoiceBox(_componentScreenKey, key =>
        {
            // The picked card belongs to the old screen, so changing the screen drops it before
            // the page is rebuilt.
            _componentScreenKey = key;
            _selectedCard = null;
            RebuildComponentsPageLater();
        });
        // Without a screen picker, the field is reset to the root desktop's empty key, so the list
        // cannot stay on a screen that cannot be picked.
        if (screenBox is not null)
        {
            screenBox.Name = "ComponentScreenComboBox";
            section.Children.Add(Row("ComponentScreenRow", "屏幕", "每块屏幕有自己的卡片。", screenBox, ["多屏", "显示器"]));
        }
        else
            _componentScreenKey = string.Empty;

        // A local copy for the closures below, so they keep the screen this list was built for
        // even after _componentScreenKey changes.
        var screenKey = _componentScreenKey;
        var windows = _screens.GetWindowsForScreen(screenKey).ToList();
        // Each item keeps its window in Tag, and its text comes from CardLabel.
        var list = SurfaceList(new ListBox
        {
            Name = "DesktopComponentList",
            ItemsSource = windows.Select(window => new ListBoxItem { Content = CardLabel(window), Tag = window }).ToList(),
            MaxHeight = 240,
        });
        // A card renamed while the list stands shows its new title. The list hears the cards only
        // while it is on screen, and is unloaded each time another page is shown.
        foreach (var item in list.Items.OfType<ListBoxItem>())
        {
            // The item's window is taken from its Tag, for the handlers below.
            var window = (WidgetWindowBase)item.Tag;
            EventHandler retitle = (_, _) => item.Content = CardLabel(window);
            // Loaded brings the label up to date with any rename made while the list was away,
            // then starts listening. Unloaded removes the same handler, so a list that has been
            // replaced stops hearing the cards.
            list.Loaded += (_, _) =>
            {
                retitle(window, EventArgs.Empty);
                window.WidgetTitleChanged += retitle;
            };
            list.Unloaded += (_, _) => window.WidgetTitleChanged -= retitle;
        }
        var hint = new TextBlock { Margin = new Thickness(0, 2, 0, 8), FontSize = 12 };
        hint.SetResourceReference(TextBlock.ForegroundProperty, "IceMutedInkBrush");
        // The hint is worked out again on every scroll. ScrollViewer.CanContentScroll tells the
        // rules whether the offset and viewport are counted in items or in pixels.
        list.AddHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler((_, e) =>
            hint.Text = ComponentListScrollRules.FormatOverflowHint(ComponentListScrollRules.ComputeHiddenBelowCount(
                list.Items.Count, e.VerticalOffset, e.ViewportHeight, e.ExtentHeight, ScrollViewer.GetCanContentScroll(list)))));
        section.Children.Add(list);
        section.Children.Add(hint);

        var addNote = new Button { Name = "AddNoteButton", Content = "+ 便签", Padding = new Thickness(12, 4, 12, 4) };
        var addTodo = new Button { Name = "AddTodoButton", Content = "+ 待办清单", Margin = new Thickness(8, 0, 0, 0), Padding = new Thickness(12, 4, 12, 4) };
        // A new card becomes the selected card, and the page rebuilt afterwards selects it in the
        // list.
        void Add(NewWidgetKind kind)
        {
            // The host adds on the other screens only; the root desktop's card is added by the app.
            _selectedCard = screenKey.Length > 0 ? _screens.AddWidgetOnScreen(screenKey, kind) : _app.AddRootWidget(kind);
            RebuildComponentsPageLater();
        }
        addNote.Click += (_, _) => Add(NewWidgetKind.Note);
        addTodo.Click += (_, _) => Add(NewWidgetKind.Todo);
        section.Children.Add(Row("AddWidgetRow", "添加卡片", "在这块屏幕上新建一张便签或一份待办清单。", new StackPanel { Orientation = Orientation.Horizontal, Children = { addNote, addTodo } }));

        var rows = new StackPanel();
        section.Children.Add(rows);
        // Picking a card replaces the rows below and rebuilds the search index, so the new rows
        // can be found and the old ones drop out.
        list.SelectionChanged += (_, _) =>
        {
            _selectedCard = (list.SelectedItem as ListBoxItem)?.Tag as WidgetWindowBase;
            rows.Children.Clear();
            if (_selectedCard is not null)
                rows.Children.Add(CardRows(_selectedCard, screenKey));
            BuildSearchIndex();
        };
        // This runs after SelectionChanged is attached, so restoring the earlier card builds its
        // rows. When no item matches, nothing is selected and no rows are shown.
        list.SelectedItem = list.Items.OfType<ListBoxItem>().FirstOrDefault(item => ReferenceEquals(item.Tag, _selectedCard));
        return section;
    }

    /// <summary>Shows the Components page with a card picked, on its screen's list (a widget's settings button).</summary>
    internal void ShowCard(WidgetWindowBase card)
    {
        // A window that the bridge maps to no screen is treated as a card of the root desktop.
        _componentScreenKey = _screens.GetScreenKeyForWindow(card) ?? string.Empty;
        _selectedCard = card;
        // The page is rebuilt right away rather than later, so ShowPage below shows the list with
        // this card already selected.
        RebuildPage(SettingsNavigationRules.ComponentsPageKey, BuildComponentsPage);
        ShowPage(SettingsNavigationRules.ComponentsPageKey);
    }

    private void RebuildComponentsPageLater() =>
        Dispatcher.BeginInvoke(DispatcherPriority.Background, () => RebuildPage(SettingsNavigationRules.ComponentsPageKey, BuildComponentsPage));

    /// <summary>
    /// The order of the cases matters: the unclaimed box is checked before the general FileBox
    /// case, and a component kind is tried before falling back to the window title.
    /// </summary>
    private static string CardLabel(WidgetWindowBase window) => window switch
    {
        TodoWidgetWindow todo => "待办 · " + todo.State.Title,
        NoteWidgetWindow note => "便签 · " + note.State.Title,
        FileBoxWindow { IsUnclaimedDesktop: true } => UnclaimedDesktopRules.Title,
        FileBoxWindow box => UserFacingTerms.FindByKey(UserFacingTerms.DesktopFileBoxKey)!.DisplayText + " · " + box.State.Title,
        _ when App.ComponentKindOf(window) is { } kind => DesktopExperienceRules.GetComponentName(kind),
        _ => window.Title,
    };

    /// <summary>
    /// The picked card's rows: show or hide, lock and remove; for a todo list whether unfinished
    /// items carry over; a box's behaviour and collection; a built-in card's own look and options,
    /// and the quick places' list.
    /// </summary>
    private StackPanel CardRows(WidgetWindowBase window, string screenKey)
    {
        var kind = App.ComponentKindOf(window);
        var panel = new StackPanel();
        SettingsSearch.SetScope(panel, kind is null ? WidgetScope : BuiltinScope);
        panel.Children.Add(SectionHeader(CardLabel(window)));

        // Only notes and ordinary boxes get a show or hide switch.
        if (window is NoteWidgetWindow or FileBoxWindow { IsUnclaimedDesktop: false })
        {
            var hidden = window is NoteWidgetWindow note ? note.State.IsHidden : ((FileBoxWindow)window).State.IsHidden;
            // The switch means "shown", so it starts from the inverse of the saved hidden flag.
            panel.Children.Add(Row("SelectedWidgetVisibleRow", "显示", string.Empty, Toggle(!hidden, shown => _app.SetWidgetHidden(window, !shown))));
        }
        panel.Children.Add(Row("SelectedWidgetLockRow", "锁定位置和大小", string.Empty, Toggle(window.IsLocked, locked => _app.SetWidgetLock(window, locked)), ["固定"]));
        // A user card is deleted, while a built-in card is only hidden; the button text says which
        // one happens.
        var removeButton = new Button { Name = "SelectedWidgetRemoveButton", Content = kind is null ? "删除" : "隐藏", Padding = new Thickness(12, 4, 12, 4) };
        removeButton.Click += (_, _) =>
        {
            // Only a deletion asks for confirmation, because the card's content is lost.
            if (kind is null && MessageBox.Show(this, "删除「" + CardLabel(window) + "」？它的内容不会保留。", Title, MessageBoxButton.OKCancel) != MessageBoxResult.OK)
                return;
            _app.RemoveWidget(window);
            _selectedCard = null;
            RebuildComponentsPageLater();
        };
        // The unclaimed box is switched off with its own rows in the file box section, not removed.
        if (window is not FileBoxWindow { IsUnclaimedDesktop: true })
            panel.Children.Add(Row("SelectedWidgetRemoveRow", kind is null ? "删除这张卡片" : "隐藏这张卡片", string.Empty, removeButton));

        switch (window)
        {
            case TodoWidgetWindow todo:
                panel.Children.Add(Row(
                    "TodoCarryOverRow",
                    "未完成的事项顺延到今天",
                    "往日没做完的事项留在今天的清单里。",
                    Toggle(todo.State.CarryOverIncomplete, todo.SetCarryOverIncomplete),
                    ["顺延", "未完成"]));
                break;
            case FileBoxWindow { IsUnclaimedDesktop: false } box:
                panel.Children.Add(FileBoxRows(box));
                break;
        }
        // Built-in cards also get the look and extra rows of their component on this screen.
        if (kind is { } componentKind)
            panel.Children.Add(ComponentRows(componentKind, screenKey));
        return panel;
    }

    /// <summary>A box's behaviour rows, and in its fold what it collects from the Desktop.</summary>
    private StackPanel FileBoxRows(FileBoxWindow box)
    {
        var state = box.State;
        // The container carries the row name, so revealing "FileBoxViewModeRow" shows this whole
        // block.
        var rows = new StackPanel { Name = "FileBoxViewModeRow" };
        SettingsSearch.SetScope(rows, FileBoxScope);
        // The group shares these: a change goes into the tab the box shows now, which the sync copies from.
        void Change(Action change)
        {
            // The order is fixed: change this box's state, copy the shared properties to its
            // group, restart its timers, then save.
            change();
            box.SyncGroupSharedProperties();
            // The running box starts or stops its collapse and idle-hide timers at once.
            box.UpdateTimers();
            _app.ScheduleSave();
        }
        // Each tuple gives a row name, header, description, current value and setter; every switch
        // goes through Change.
        foreach (var (name, header, description, isOn, set) in new (string, string, string, bool, Action<bool>)[]
                 {
                     ("FileBoxAutoCollapseRow", "自动收起", "鼠标离开一会儿后收起成标题栏。", state.AutoCollapse, on => box.State.AutoCollapse = on),
                     ("FileBoxHoverExpandRow", "悬停展开", "鼠标停在收起的标题栏上时展开。", state.HoverExpand, on => box.State.HoverExpand = on),
                     ("FileBoxExpandUpwardRow", "向上展开", "展开时标题栏留在下边。", state.ExpandUpward, on => box.State.ExpandUpward = on),
                     ("FileBoxHideWhenIdleRow", "空闲时隐藏", "鼠标不在附近时淡出，靠近时再出现。", state.HideWhenIdle, on => box.State.HideWhenIdle = on),
                     ("FileBoxHoverSwitchTabsRow", "悬停切换标签", "组合成标签的收纳盒，鼠标停在标签上即切换。", state.HoverSwitchTabs, on => box.State.HoverSwitchTabs = on),
                 })
            rows.Children.Add(Row(name, header, description, Toggle(isOn, on => Change(() => set(on)))));

        var more = new StackPanel();
        var collect = new StackPanel { Name = "FileBoxCollectPanel" };
        var extensions = new TextBox { Name = "FileBoxExtraExtensionsEditor", MinWidth = 240, Text = string.Join(' ', state.CollectExtensions) };
        // The list is rebuilt when the box loses focus. Extensions are split on spaces and commas,
        // given a leading dot, and duplicates are removed without regard to case, keeping the
        // first one. For example, ".PDF pdf" becomes ".PDF".
        extensions.LostKeyboardFocus += (_, _) =>
        {
            // ".pdf docx" → ".pdf", ".docx": the collection compares Path.GetExtension.
            var list = extensions.Text.Split([' ', ',', ';', '，'], StringSplitOptions.RemoveEmptyEntries)
                .Select(extension => extension.StartsWith('.') ? extension : "." + extension)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            // An unchanged list does nothing, so clicking into the box and out again does not
            // restart the automation.
            if (list.SequenceEqual(state.CollectExtensions, StringComparer.OrdinalIgnoreCase)) return;
            state.CollectExtensions = list;
            // The box shows the normalized list, so the user sees what will be compared.
            extensions.Text = string.Join(' ', list);
            _app.ApplyFileBoxAutomation();
        };
        collect.Children.Add(Row("FileBoxCollectTypesRow", "收纳这些类型", "桌面上这些扩展名的文件自动放进这个盒子，例如 .pdf .docx。", extensions, ["扩展名", "自动收纳"]));
        collect.Children.Add(Row("FileBoxCollectFoldersRow", "收纳文件夹", string.Empty, Toggle(state.CollectFolders, on =>
        {
            state.CollectFolders = on;
            _app.ApplyFileBoxAutomation();
        })));
        more.Children.Add(collect);
        // This switch covers automatic collection for all boxes, not only this one.
        var automation = Toggle(_app.State.FileBoxAutomationEnabled, on =>
        {
            _app.State.FileBoxAutomationEnabled = on;
            _app.ApplyFileBoxAutomation();
        });
        automation.Name = "FileBoxAutomationCheckBox";
        more.Children.Add(Row("FileBoxAutomationRow", "自动整理桌面", "关闭时各盒子不再自动收纳新出现的文件。", automation, ["自动收纳"]));
        rows.Children.Add(Fold(SettingsFoldRules.SelectedWidgetMoreFold, more));
        return rows;
    }

    /// <summary>
    /// The unclaimed box: on or off, frameless, the status of the automatic processing that fills
    /// it, and "show again" after it was dismissed (<see cref="UnclaimedDesktopRules"/>).
    /// </summary>
    private StackPanel UnclaimedDesktopRows()
    {
        var state = _app.State;
        var rows = new StackPanel();
        var status = new TextBlock { Margin = new Thickness(0, 0, 0, 8), TextWrapping = TextWrapping.Wrap };
        status.SetResourceReference(TextBlock.ForegroundProperty, "IceMutedInkBrush");
        var showAgain = new Button { Name = "UnclaimedDesktopShowAgainButton", Content = "重新显示", Padding = new Thickness(12, 4, 12, 4) };
        var showAgainRow = Row("UnclaimedDesktopShowAgainRow", "重新显示「" + UnclaimedDesktopRules.Title + "」", "本次关掉后，它的文件都暂时不再显示。", showAgain);
        // Called when the rows are built and after the enabled switch, so the status text and the
        // "show again" row stay in step with the state.
        void ShowStatus()
        {
            status.Text = UnclaimedDesktopRules.IsAutomationEffective(state)
                ? "自动整理已开启：没有收纳盒认领的桌面文件显示在「" + UnclaimedDesktopRules.Title + "」里。"
                : "自动整理未开启：开启「自动整理桌面」或清爽桌面后才会显示。";
            // When no unclaimed box exists, view is null and is passed on as it is.
            var view = state.FileBoxes.FirstOrDefault(box => box.IsUnclaimedDesktop);
            showAgainRow.Visibility = UnclaimedDesktopRules.IsTemporarilyHidden(state, view) ? Visibility.Visible : Visibility.Collapsed;
        }
        showAgain.Click += (_, _) =>
        {
            // The dismissal is cleared before the automation runs again, so the box fills and
            // shows once more.
            UnclaimedDesktopRules.ClearDismissed(state);
            _app.ApplyFileBoxAutomation();
            showAgainRow.Visibility = Visibility.Collapsed;
        };
        rows.Children.Add(Row("UnclaimedDesktopEnabledRow", "显示「" + UnclaimedDesktopRules.Title + "」", "把没有收纳盒认领的桌面文件集中显示在一个盒子里。", Toggle(state.UnclaimedDesktopEnabled, on =>
        {
            UnclaimedDesktopRules.SetEnabled(state, on);
            _app.ApplyFileBoxAutomation();
            ShowStatus();
        }), ["未归类", "桌面文件"]));
        rows.Children.Add(Row("UnclaimedDesktopFramelessRow", "无边框", "空闲时只显示与壁纸同色的底，鼠标靠近时显出边框。", Toggle(state.UnclaimedDesktopFrameless, on =>
        {
            UnclaimedDesktopRules.SetFrameless(state, on);
            _app.ScheduleSave();
            _app.RefreshUnclaimedDesktopLook();
        })));
        rows.Children.Add(status);
        rows.Children.Add(showAgainRow);
        ShowStatus();
        return rows;
    }

    /// <summary>
    /// A built-in card's component on its screen (<see cref="MultiScreenSettingsBridge.GetExperience"/>):
    /// its own look, the clock's divider and the spectrum's strokes in the folds, and the quick places' list.
    /// </summary>
    private StackPanel ComponentRows(DesktopComponentKind kind, string screenKey)
    {
        var rows = new StackPanel();
        // The component is read once, only to seed the controls below. Later changes go through
        // Change.
        var component = _screens.GetExperience(screenKey).GetComponent(kind);
        // Change reads the screen's experience fresh each time, edits this kind's component and
        // hands the whole experience back to the bridge, so two controls never write over each
        // other's edits.
        void Change(Action<DesktopComponentState> change)
        {
            var experience = _screens.GetExperience(screenKey);
            change(experience.GetComponent(kind));
            _screens.ApplyExperience(screenKey, experience);
        }

        var look = new StackPanel();
        // The first choice is an empty name meaning the default font, followed by the system fonts
        // in order. A saved null shows as "默认", and picking it stores null again.
        var fontBox = ChoiceBox(
            new[] { (string.Empty, "默认") }.Concat(Fonts.SystemFontFamilies.Select(family => family.Source).Order().Select(name => (name, name))),
            component.FontFamily ?? string.Empty,
            name => Change(changed => changed.FontFamily = name.Length > 0 ? name : null));
        fontBox.Name = "SelectedComponentFontPicker";
        fontBox.MinWidth = 200;
        look.Children.Add(Row("SelectedComponentFontRow", "字体", string.Empty, fontBox, ["字体"]));
        // The scale runs from 0.8 to 1.6 and starts from the coerced saved value, so an
        // out-of-range saved scale starts inside the range.
        look.Children.Add(Row("SelectedComponentFontScaleRow", "字号", string.Empty,
            ValueSlider("SelectedComponentFontScaleSlider", 0.8, 1.6, DesktopExperienceRules.CoerceFontScale(component.FontScale), value => Change(changed => changed.FontScale = value))));
        look.Children.Add(Row("SelectedComponentCornerRadiusRow", "圆角", string.Empty,
            ValueSlider("SelectedComponentCornerRadiusSlider", 0, 32, component.CornerRadius, value => Change(changed => changed.CornerRadius = value))));
        look.Children.Add(Row("SelectedComponentOpacityRow", "背景不透明度", string.Empty,
            ValueSlider("SelectedComponentOpacitySlider", 0, 1, component.Appearance.BackgroundOpacity, value => Change(changed => changed.Appearance.BackgroundOpacity = value)), ["透明"]));
        // Each tuple pairs a getter with a setter, so one piece of code builds both the background
        // colour button and the text colour button.
        foreach (var (name, header, read, write) in new (string, string, Func<WidgetAppearanceState, string>, Action<WidgetAppearanceState, string>)[]
                 {
                     ("SelectedComponentBackgroundColorEditor", "底色", appearance => appearance.BackgroundColor, (appearance, color) => appearance.BackgroundColor = color),
                     ("SelectedComponentTextColorEditor", "文字颜色", appearance => appearance.TextColor, (appearance, color) => appearance.TextColor = color),
                 })
        {
            var colorButton = new Button { Name = name, Content = "选色… " + read(component.Appearance), Padding = new Thickness(12, 4, 12, 4) };
            colorButton.Click += (_, _) =>
            {
                // An unset or unusable colour starts the dialog on white.
                var current = WidgetAppearanceRules.CoerceColorOrDefault(read(component.Appearance), "#FFFFFF");
                if (!NativeColorDialog.TryPickColor(this, (Color)ColorConverter.ConvertFromString(current), out var picked)) return;
                // The pick is also written into the seed object, so the next opening of the dialog
                // starts from it.
                write(component.Appearance, picked);
                colorButton.Content = "选色… " + picked;
                Change(changed => write(changed.Appearance, picked));
            };
            // The row name comes from the button name, for example
            // "SelectedComponentBackgroundColorEditor" becomes
            // "SelectedComponentBackgroundColorRow".
            look.Children.Add(Row(name.Replace("Editor", "Row"), header, string.Empty, colorButton, ["颜色"]));
        }
        var followButton = new Button { Name = "ComponentFollowSharedLookButton", Content = "恢复共享外观", Padding = new Thickness(12, 4, 12, 4) };
        followButton.Click += (_, _) =>
        {
            // The shared look is worked out from the current style. Only the background colour,
            // the background opacity and the text colour are copied; font, scale and radius are
            // left as they are.
            var shared = DesktopStyleRules.ComponentLook(kind, _app.State.Style, SharedNotepadOpacity);
            Change(changed =>
            {
                changed.Appearance.BackgroundColor = shared.BackgroundColor;
                changed.Appearance.BackgroundOpacity = shared.BackgroundOpacity;
                changed.Appearance.TextColor = shared.TextColor;
            });
            // The page is rebuilt so the colour buttons and the opacity slider show the restored
            // values.
            RebuildComponentsPageLater();
        };
        look.Children.Add(Row("ComponentFollowSharedLookRow", "跟随共享外观", "底色和文字颜色回到「外观样式」页的卡片外观。", followButton));
        rows.Children.Add(Fold(SettingsFoldRules.ComponentOwnLookFold, look));

        var more = new StackPanel();
        if (kind == DesktopComponentKind.Clock)
        {
            // The thickness slider is disabled while no divider is shown, and the divider switch
            // turns it on and off.
            var thickness = ValueSlider("ClockDividerThicknessSlider", 0.5, 4, component.DividerThickness, value => Change(changed => changed.DividerThickness = value));
            thickness.IsEnabled = component.ShowDivider;
            var divider = Toggle(component.ShowDivider, shown =>
            {
                thickness.IsEnabled = shown;
                Change(changed => changed.ShowDivider = shown);
            });
            divider.Name = "ClockDividerCheckBox";
            more.Children.Add(Row("ClockDividerRow", "显示分隔线", "时间和日期之间的细线。", divider));
            more.Children.Add(Row("ClockDividerThicknessRow", "分隔线粗细", string.Empty, thickness));
        }
        else if (kind == DesktopComponentKind.AudioVisualizer)
        {
            more.Children.Add(Row("SpectrumBarWidthRow", "柱宽", "每根频谱柱占它那一格的比例。", ValueSlider(
                "SpectrumBarWidthSlider", 0.1, 0.9, DesktopExperienceRules.CoerceSpectrumBarWidth(component.SpectrumBarWidth), value => Change(changed => changed.SpectrumBarWidth = value))));
            more.Children.Add(Row("SpectrumBaselineThicknessRow", "基线粗细", string.Empty, ValueSlider(
                "SpectrumBaselineThicknessSlider", 0.5, 4, DesktopExperienceRules.CoerceSpectrumBaselineThickness(component.SpectrumBaselineThickness), value => Change(changed => changed.SpectrumBaselineThickness = value))));
        }
        else if (kind == DesktopComponentKind.QuickPlaces)
            more.Children.Add(QuickPlacesEditor(screenKey));
        // The extra fold is added only for kinds that have extra rows: the clock, the spectrum and
        // the quick places.
        if (more.Children.Count > 0)
            rows.Children.Add(Fold(SettingsFoldRules.ComponentMoreFold, more));
        return rows;
    }

    /// <summary>The quick places of a screen (<see cref="MultiScreenSettingsBridge.GetQuickPlaces"/>): add a folder, remove one.</summary>
    private StackPanel QuickPlacesEditor(string screenKey)
    {
        // A working copy of the screen's list; every add or remove saves the whole list through
        // the bridge.
        var places = new ObservableCollection<QuickPlaceState>(_screens.GetQuickPlaces(screenKey));
        var list = SurfaceList(new ListBox
        {
            Name = "QuickPlacesList",
            ItemsSource = places,
            DisplayMemberPath = nameof(QuickPlaceState.Name),
            MaxHeight = 200,
            Margin = new Thickness(0, 0, 0, 8),
        });
        void Save() => _screens.SetQuickPlaces(screenKey, places.ToList());
        var addButton = new Button { Content = "添加文件夹…", Padding = new Thickness(12, 4, 12, 4) };
        addButton.Click += (_, _) =>
        {
            var dialog = new Microsoft.Win32.OpenFolderDialog();
            if (dialog.ShowDialog(this) != true) return;
            // The name is the folder's last part, found after trimming a trailing backslash, so
            // "D:\Work\" gives "Work". When no name comes out, the full path is used.
            places.Add(new QuickPlaceState { Name = Path.GetFileName(dialog.FolderName.TrimEnd('\\')) is { Length: > 0 } name ? name : dialog.FolderName, Target = dialog.FolderName });
            Save();
        };
        var removeButton = new Button { Content = "移除", Margin = new Thickness(8, 0, 0, 0), Padding = new Thickness(12, 4, 12, 4), IsEnabled = false };
        // Removing is possible only while a place is selected.
        list.SelectionChanged += (_, _) => removeButton.IsEnabled = list.SelectedItem is QuickPlaceState;
        removeButton.Click += (_, _) =>
        {
            if (list.SelectedItem is not QuickPlaceState place) return;
            places.Remove(place);
            Save();
        };
        var header = SectionHeader("快捷入口的位置");
        return new StackPanel { Children = { header, list, new StackPanel { Orientation = Orientation.Horizontal, Children = { addButton, removeButton } } } };
    }

    /// <summary>
    /// The weather city: a search box over the Open-Meteo places, the results to pick from and
    /// the city now set. A pick is saved in <see cref="AppState.WeatherCity"/> and fetched at once.
    /// </summary>
    private StackPanel WeatherCityPanel()
    {
        var panel = new StackPanel { Name = "WeatherCityPanel" };
        var currentText = new TextBlock { Margin = new Thickness(0, 0, 0, 8), TextWrapping = TextWrapping.Wrap };
        void ShowCity() => currentText.Text = _app.State.WeatherCity is { } city ? "当前城市：" + city.DisplayName : "还没有设置城市。";
        ShowCity();
        var queryBox = new TextBox { Name = "WeatherCitySearchBox", MinWidth = 240, Padding = new Thickness(6, 4, 6, 4) };
        var searchButton = new Button { Name = "WeatherCitySearchButton", Content = "搜索", Margin = new Thickness(8, 0, 0, 0), Padding = new Thickness(12, 4, 12, 4) };
        var results = SurfaceList(new ListBox
        {
            Name = "WeatherCityResultsList",
            DisplayMemberPath = nameof(CitySearchResult.DisplayName),
            MaxHeight = 220,
            Margin = new Thickness(0, 8, 0, 0),
            Visibility = Visibility.Collapsed,
        });
        var statusText = new TextBlock { Margin = new Thickness(0, 6, 0, 0), TextWrapping = TextWrapping.Wrap };
        statusText.SetResourceReference(TextBlock.ForegroundProperty, "IceMutedInkBrush");

        // Each search cancels the one before it and shows only its own result.
        async void Search()
        {
            var name = queryBox.Text.Trim();
            if (name.Length == 0) return;
            _citySearchCancellation?.Cancel();
            // The local copy keeps this call's token, even after a newer search replaces the
            // field.
            var cancellation = _citySearchCancellation = new CancellationTokenSource();
            statusText.Text = "正在搜索…";
            CitySearchOutcome outcome;
            try
            {
                // The await continues on the UI thread, so the controls below can be set directly.
                outcome = await _citySearch.SearchAsync(name, cancellation.Token);
            }
            catch (OperationCanceledException)
            {
                // A newer search, or the window closed.
                return;
            }
            // A null message clears the status line.
            statusText.Text = outcome.Message ?? string.Empty;
            results.ItemsSource = outcome.Results;
            // The result list is hidden when nothing was found.
            results.Visibility = outcome.Results.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        }
        searchButton.Click += (_, _) => Search();
        queryBox.KeyDown += (_, e) =>
        {
            if (e.Key != Key.Enter) return;
            e.Handled = true;
            Search();
        };
        // Double-click, Enter and the button all go through Pick, which does nothing while no
        // result is selected.
        results.MouseDoubleClick += (_, _) => Pick();
        results.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter) Pick();
        };
        var pickButton = new Button { Name = "WeatherCityPickButton", Content = "设为天气城市", Margin = new Thickness(0, 8, 0, 0), Padding = new Thickness(12, 4, 12, 4), HorizontalAlignment = HorizontalAlignment.Left, IsEnabled = false };
        results.SelectionChanged += (_, _) => pickButton.IsEnabled = results.SelectedItem is CitySearchResult;
        pickButton.Click += (_, _) => Pick();
        // Picking saves the city, fetches its weather at once, and clears the search results and
        // status.
        void Pick()
        {
            if (results.SelectedItem is not CitySearchResult city) return;
            _app.State.WeatherCity = city;
            _app.ScheduleSave();
            _app.ApplyWeatherCity();
            ShowCity();
            statusText.Text = string.Empty;
            results.ItemsSource = null;
            results.Visibility = Visibility.Collapsed;
        }

        panel.Children.Add(currentText);
        panel.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Children = { queryBox, searchButton } });
        panel.Children.Add(statusText);
        panel.Children.Add(results);
        panel.Children.Add(pickButton);
        return panel;
    }

    /// <summary>The launcher's preferences and its own look; an open panel redraws, the rest counts from its next opening.</summary>
    private StackPanel BuildLauncherPage()
    {
        var launcher = UserFacingTerms.FindByKey(UserFacingTerms.LauncherKey)!;
        var preferences = _app.State.LauncherPreferences;
        var appearance = _app.State.LauncherAppearance;
        var page = new StackPanel();
        SettingsSearch.SetKeywords(page, string.Join(' ', launcher.SearchSynonyms));

        page.Children.Add(Row(
            "LauncherShowRecentFilesRow",
            "显示最近使用的文件",
            "在文件页和搜索中列出 Windows 最近记录里的文件。",
            Toggle(preferences.ShowRecentFiles, shown =>
            {
                preferences.ShowRecentFiles = shown;
                _app.ScheduleSave();
                _app.RefreshLauncherPreferences();
            }),
            ["最近", "隐私"]));
        page.Children.Add(Row(
            "LauncherUseEverythingRow",
            "用 Everything 搜索文件",
            "已安装并运行 Everything 时，搜索也找整台电脑上的文件。",
            Toggle(preferences.UseEverything, enabled =>
            {
                preferences.UseEverything = enabled;
                _app.ScheduleSave();
                _app.RefreshLauncherPreferences();
            })));

        page.Children.Add(SectionHeader("面板背景"));
        var backdrops = new WrapPanel();
        // Each backdrop mode takes its text, tooltip and search keywords from its user-facing
        // term.
        foreach (var (mode, termKey, name) in new[]
                 {
                     (LauncherBackdropMode.LiveWindow, UserFacingTerms.LauncherBackdropLiveKey, "LauncherBackdropLiveRadio"),
                     (LauncherBackdropMode.Wallpaper, UserFacingTerms.LauncherBackdropWallpaperKey, "LauncherBackdropWallpaperRadio"),
                     (LauncherBackdropMode.ShowDesktop, UserFacingTerms.LauncherBackdropShowDesktopKey, "LauncherBackdropShowDesktopRadio"),
                 })
        {
            var term = UserFacingTerms.FindByKey(termKey)!;
            var card = new RadioButton
            {
                Name = name,
                GroupName = "LauncherBackdrop",
                Content = term.DisplayText,
                ToolTip = term.DescriptionHint,
                Style = (Style)FindResource("ChoiceCardStyle"),
                IsChecked = preferences.BackdropMode == mode,
            };
            AutomationProperties.SetName(card, term.DisplayText);
            SettingsSearch.SetKeywords(card, string.Join(' ', term.SearchSynonyms));
            card.Checked += (_, _) =>
            {
                preferences.BackdropMode = mode;
                _app.ScheduleSave();
                _app.RefreshLauncherPreferences();
            };
            backdrops.Children.Add(card);
        }
        page.Children.Add(backdrops);

        page.Children.Add(SectionHeader("外观"));
        page.Children.Add(Row(
            "LauncherClearGlassRow",
            "清透玻璃",
            "关闭时为磨砂玻璃；面板上的材质按钮也可切换。",
            Toggle(appearance.UseClearGlass, clear =>
            {
                appearance.UseClearGlass = clear;
                _app.ScheduleSave();
                _app.ApplyLauncherAppearance();
            }),
            ["磨砂", "透明"]));
        // The panel with the launcher's own look is disabled while the launcher follows the shared
        // look.
        var ownLook = new StackPanel { IsEnabled = !appearance.FollowCardLook };
        page.Children.Add(Row(
            "LauncherFollowCardLookRow",
            "跟随共享外观",
            "关闭后，冰蓝总览用下面自己的底色、不透明度和圆角。",
            Toggle(appearance.FollowCardLook, follow =>
            {
                appearance.FollowCardLook = follow;
                ownLook.IsEnabled = !follow;
                _app.ScheduleSave();
                _app.ApplyLauncherAppearance();
            })));
        var colorButton = new Button { Name = "LauncherSurfaceColorButton", Content = "选色… " + appearance.SurfaceColor, Padding = new Thickness(12, 4, 12, 4) };
        colorButton.Click += (_, _) =>
        {
            // The saved surface colour is parsed as it is to seed the dialog; a picked colour
            // comes back in #RRGGBB form.
            if (!NativeColorDialog.TryPickColor(this, (Color)ColorConverter.ConvertFromString(appearance.SurfaceColor), out var picked)) return;
            appearance.SurfaceColor = picked;
            colorButton.Content = "选色… " + appearance.SurfaceColor;
            _app.ScheduleSave();
            _app.ApplyLauncherAppearance();
        };
        ownLook.Children.Add(Row("LauncherSurfaceColorRow", "底色", string.Empty, colorButton, ["颜色"]));
        // The opacity slider's lower end is LauncherAppearanceState.MinimumSurfaceOpacity, not
        // zero.
        ownLook.Children.Add(Row(
            "LauncherSurfaceOpacityRow",
            "不透明度",
            string.Empty,
            ValueSlider("LauncherSurfaceOpacitySlider", LauncherAppearanceState.MinimumSurfaceOpacity, 1, appearance.SurfaceOpacity, value =>
            {
                appearance.SurfaceOpacity = value;
                _app.ScheduleSave();
                _app.ApplyLauncherAppearance();
            })));
        ownLook.Children.Add(Row(
            "LauncherCornerRadiusRow",
            "圆角",
            string.Empty,
            ValueSlider("LauncherCornerRadiusSlider", 0, 32, appearance.CornerRadius, value =>
            {
                appearance.CornerRadius = value;
                _app.ScheduleSave();
                _app.ApplyLauncherAppearance();
            })));
        page.Children.Add(ownLook);

        var more = new StackPanel();
        // A typed drop-down of where the launcher's "常用" group comes from.
        var favoriteBox = ChoiceBox(
            [
                (LauncherFavoriteMode.FollowDock, "与 Dock 固定的应用相同"),
                (LauncherFavoriteMode.Independent, "单独收藏"),
                (LauncherFavoriteMode.LaunchesOnly, "不置顶常用"),
            ],
            preferences.FavoriteMode,
            mode =>
            {
                preferences.FavoriteMode = mode;
                _app.ScheduleSave();
                _app.RefreshLauncherPreferences();
            });
        favoriteBox.Name = "LauncherFavoriteModeComboBox";
        favoriteBox.MinWidth = 200;
        more.Children.Add(Row("LauncherFavoriteModeRow", "常用应用", "应用页顶部“常用”一栏从哪里来。", favoriteBox, ["收藏", "星标"]));
        page.Children.Add(Fold(SettingsFoldRules.LauncherMoreFold, more));
        return page;
    }

    /// <summary>
    /// The shared look of <see cref="AppState.Style"/>: the card look is picked in
    /// <see cref="AppearancePreviewWindow"/>; a change reaches the cards, the bars and the launcher.
    /// </summary>
    private StackPanel BuildAppearancePage()
    {
        var style = _app.State.Style;
        var page = new StackPanel();

        var clearGlass = UserFacingTerms.FindByKey(UserFacingTerms.ClearGlassKey)!;
        var clearButton = new Button { Name = "RecommendedClearLookButton", Content = "换成" + clearGlass.LegacyTerm, Padding = new Thickness(12, 4, 12, 4) };
        var pickerButton = new Button { Name = "AppearancePickerButton", Content = "选择外观…", Padding = new Thickness(12, 4, 12, 4) };
        var glassRow = Row("AppearanceGlassRow", "卡片外观", string.Empty, pickerButton, ["材质", "玻璃", "磨砂", "素色", "底色", "配色", "文字颜色", "浓度"]);
        // The clear-glass button is enabled only while another material is in use.
        void ShowStyle()
        {
            glassRow.Description = DescribeStyle(style);
            clearButton.IsEnabled = style.Glass != GlassMode.Clear;
        }
        void Change(Action<DesktopStyleState> change)
        {
            // ApplyDesktopStyle receives the style as it was before the change, and the state
            // itself then holds the new style.
            var previous = style.Clone();
            change(style);
            _app.ScheduleSave();
            _app.ApplyDesktopStyle(previous);
            ShowStyle();
        }
        pickerButton.Click += (_, _) =>
        {
            var picker = new AppearancePreviewWindow(style) { Owner = this };
            // Only a confirmed dialog with a selection changes the style; the selection's ApplyTo
            // is used as the change.
            if (picker.ShowDialog() == true && picker.AppliedAppearance is { } selection)
                Change(selection.ApplyTo);
        };
        clearButton.Click += (_, _) => Change(changed => changed.Glass = GlassMode.Clear);
        ShowStyle();
        page.Children.Add(glassRow);

        // Each part follows this look unless it is set apart: the cards one by one on the Components
        // page, the bar and the launcher on their own pages; the dock always follows.
        page.Children.Add(SectionHeader(AppearancePartLookRules.SectionTitle));
        // Counts the visible components of the root desktop's experience that have a look of their
        // own; hidden ones are not counted.
        var customCardCount = _app.State.DesktopExperience.Components.Count(component =>
            component.IsVisible && DesktopStyleRules.HasOwnComponentLook(component, _app.State.Style, SharedNotepadOpacity));
        var launcherFollows = _app.State.LauncherAppearance.FollowCardLook;
        var topBarFollows = _app.State.TopBar.FollowCardLook;
        // The summary says "all follow" only when no card has its own look and both the launcher
        // and the top bar follow the shared look.
        var summary = new TextBlock
        {
            Text = AppearancePartLookRules.FormatPageSummary(customCardCount == 0 && launcherFollows && topBarFollows),
            Margin = new Thickness(0, 0, 0, 8),
        };
        summary.SetResourceReference(TextBlock.ForegroundProperty, "IceMutedInkBrush");
        page.Children.Add(summary);
        var parts = new StackPanel();
        foreach (var part in AppearancePartLookRules.Parts)
        {
            // Each part leads to a page and the row to reveal there. The default arm covers the
            // dock, which always reports that it follows the shared look.
            var (pageKey, targetName, status, buttonLabel) = part.Kind switch
            {
                AppearancePartKind.DesktopCards => (SettingsNavigationRules.ComponentsPageKey, "DesktopComponentList",
                    AppearancePartLookRules.EvaluateDesktopCardsPart(customCardCount).StatusText,
                    AppearancePartLookRules.FormatViewCardsButtonLabel(customCardCount)),
                AppearancePartKind.Launcher => (SettingsNavigationRules.LauncherPageKey, "LauncherFollowCardLookRow", FollowText(launcherFollows), "调整…"),
                AppearancePartKind.TopBar => (SettingsNavigationRules.TopBarPageKey, "TopBarFollowCardLookRow", FollowText(topBarFollows), "调整…"),
                _ => (SettingsNavigationRules.DockPageKey, "DockEnabledRow", AppearancePartLookRules.FollowGlobalText, "调整…"),
            };
            var open = new Button { Content = buttonLabel, Padding = new Thickness(12, 4, 12, 4) };
            open.Click += (_, _) =>
            {
                // When the target page or row is missing, the button does nothing.
                if (_pages.TryGetValue(pageKey, out var target) && LogicalTreeHelper.FindLogicalNode(target, targetName) is FrameworkElement row)
                    Reveal(pageKey, row, []);
            };
            // Row names are built from the page key, so each part's row has a name of its own.
            parts.Children.Add(Row(pageKey + "AppearanceRow", AppearancePartLookRules.GetPartTitle(part.Kind), status, open));
        }
        page.Children.Add(parts);
        page.Children.Add(LayoutPresetFold());

        var more = new StackPanel();
        more.Children.Add(Row("RecommendedClearLookRow", clearGlass.DisplayText, clearGlass.DescriptionHint, clearButton, clearGlass.SearchSynonyms));
        var shadowBox = ChoiceBox(
            [(CardShadow.None, "无"), (CardShadow.Soft, "柔和"), (CardShadow.Strong, "明显")],
            style.CardShadow,
            shadow => Change(changed => changed.CardShadow = shadow));
        shadowBox.Name = "CardShadowSelector";
        more.Children.Add(Row("CardShadowRow", "卡片阴影", "无底板的卡片总带柔和阴影，好让文字看得清。", shadowBox, ["投影"]));

        // The rows inside a card (todo items, files) sit on a light or dark wash of this strength.
        var itemSurface = new StackPanel { Name = "ItemSurfacePanel" };
        var tones = new WrapPanel();
        // The two tones are exclusive radios; the checked one writes its tone through Change.
        foreach (var (tone, label, name) in new[] { (SurfaceTone.Light, "浅色", "ItemSurfaceLightRadio"), (SurfaceTone.Dark, "深色", "ItemSurfaceDarkRadio") })
        {
            var card = new RadioButton { Name = name, GroupName = "ItemSurfaceTone", Content = label, Style = (Style)FindResource("ChoiceCardStyle"), IsChecked = style.ItemSurfaceTone == tone };
            AutomationProperties.SetName(card, label);
            card.Checked += (_, _) => Change(changed => changed.ItemSurfaceTone = tone);
            tones.Children.Add(card);
        }
        itemSurface.Children.Add(Row("ItemSurfaceToneRow", "条目底色", "卡片里每一行条目下的衬底。", tones, ["条目", "衬底"]));
        itemSurface.Children.Add(Row(
            "ItemSurfaceStrengthRow",
            "条目底色浓度",
            "近乎透明的卡片上会自动调淡。",
            ValueSlider("ItemSurfaceStrengthSlider", 0, 1, style.ItemSurfaceStrength, value => Change(changed => changed.ItemSurfaceStrength = value)),
            ["条目", "衬底"]));
        more.Children.Add(itemSurface);

        // A dragged card snaps to a grid whose half cell is the card spacing (WidgetWindowBase.SnapStyle).
        var gridSnap = Toggle(style.GridSnap, on => Change(changed => changed.GridSnap = on));
        gridSnap.Name = "GridSnapCheckBox";
        more.Children.Add(Row("GridSnapRow", "拖动时吸附网格", "拖动卡片时对齐到屏幕上的网格。", gridSnap, ["吸附", "网格", "对齐"]));
        var spacing = UserFacingTerms.FindByKey(UserFacingTerms.CardSpacingKey)!;
        more.Children.Add(Row(
            "CardSpacingRow",
            spacing.DisplayText,
            spacing.DescriptionHint,
            ValueSlider("CardSpacingSelector", 0, 48, style.CardSpacing, value => Change(changed => changed.CardSpacing = value)),
            spacing.SearchSynonyms));
        page.Children.Add(Fold(SettingsFoldRules.AppearanceMoreFold, more));
        return page;
    }

    /// <summary>
    /// The layout presets (the "Layout" and "Theme" links open this fold): a preset is picked and
    /// applied to a screen's scheme (<see cref="MultiScreenSettingsBridge.ApplyLayoutPreset"/>),
    /// which places that screen's built-in cards and its primary todo list anew.
    /// </summary>
    private Expander LayoutPresetFold()
    {
        var content = new StackPanel();
        // Starts on the root desktop's key. The closures below share this local, and the screen
        // picker changes it.
        var screenKey = string.Empty;
        var presets = new WrapPanel();
        // Checks the radio whose Tag equals the screen's active preset; when none matches, all are
        // left unchecked.
        void ShowPreset()
        {
            var active = _screens.GetExperience(screenKey).ActivePreset;
            foreach (var card in presets.Children.OfType<RadioButton>())
                card.IsChecked = Equals(card.Tag, active);
        }
        // Picking a screen only updates which preset is checked; nothing is applied until the
        // button is pressed.
        var screenBox = ScreenChoiceBox(screenKey, key =>
        {
            screenKey = key;
            ShowPreset();
        });
        if (screenBox is not null)
            content.Children.Add(Row("LayoutScreenRow", "屏幕", "每块屏幕有自己的布局。", screenBox));
        foreach (var (preset, label, name) in new[]
                 {
                     (DesktopLayoutPreset.QuietInformation, "安静信息", "QuietInformationPresetRadio"),
                     (DesktopLayoutPreset.GlacierWorkbench, "冰川工作台", "GlacierWorkbenchPresetRadio"),
                     (DesktopLayoutPreset.TransparentApple, "通透信息", "TransparentApplePresetRadio"),
                     (DesktopLayoutPreset.CenterClock, "居中时钟", "CenterClockPresetRadio"),
                 })
        {
            // The radios have no Checked handler, so choosing one changes nothing until "应用布局" is
            // pressed.
            var card = new RadioButton { Name = name, GroupName = "LayoutPreset", Content = label, Tag = preset, Style = (Style)FindResource("ChoiceCardStyle") };
            AutomationProperties.SetName(card, label);
            presets.Children.Add(card);
        }
        ShowPreset();
        content.Children.Add(presets);
        var applyButton = new Button { Name = "ApplyLayoutButton", Content = "应用布局", Padding = new Thickness(12, 4, 12, 4), HorizontalAlignment = HorizontalAlignment.Left };
        applyButton.Click += (_, _) =>
        {
            // With no radio checked, the button does nothing.
            if (presets.Children.OfType<RadioButton>().FirstOrDefault(card => card.IsChecked == true)?.Tag is not DesktopLayoutPreset preset) return;
            var experience = _screens.GetExperience(screenKey);
            // The preset is written into a fresh copy of the experience, which is then handed to
            // the bridge to place that screen's cards.
            experience.ActivePreset = preset;
            _screens.ApplyLayoutPreset(screenKey, experience);
        };
        content.Children.Add(applyButton);
        return Fold(SettingsFoldRules.AppearanceLayoutFold, content);
    }

    private static string FollowText(bool follows) =>
        follows ? AppearancePartLookRules.FollowGlobalText : AppearancePartLookRules.CustomizedText;

    private static string DescribeStyle(DesktopStyleState style)
    {
        var material = style.Glass switch
        {
            GlassMode.Dark => "磨砂",
            GlassMode.Tinted => "素色",
            GlassMode.Clear => UserFacingTerms.FindByKey(UserFacingTerms.ClearGlassKey)!.LegacyTerm,
            _ => "玻璃",
        };
        // Only Auto and Tinted add the palette name. For example, Tinted gives "素色 · " plus the
        // palette's name, while Dark gives just "磨砂".
        return style.Glass is GlassMode.Auto or GlassMode.Tinted
            ? $"{material} · {DesktopStyleRules.GetPalette(style.Palette).Name}"
            : material;
    }

    /// <summary>
    /// The screens through <see cref="MultiScreenSettingsBridge"/>: multi-screen on or off, the
    /// connected screens to pick from, and for the picked one where the dock and the top bar show
    /// (<see cref="ScreenSurfacePreferences"/>), the root desktop bound to it, the primary screen's
    /// cards copied onto it and the saved screens that can be moved onto it.
    /// </summary>
    private StackPanel BuildDisplaysPage()
    {
        var page = new StackPanel();
        SettingsSearch.SetKeywords(page, "多屏 显示器 屏幕 副屏");
        // Read once; the switch's handler rebuilds the page, so the rest of the page always
        // matches this value.
        var multiScreenEnabled = _screens.IsEnabled();
        page.Children.Add(Row(
            "MultiScreenEnabledRow",
            "每块屏幕单独设置",
            _screens.HasMultipleMonitors()
                ? $"已连接 {_screens.GetConnectedMonitorCount()} 块屏幕。开启后，每块屏幕有自己的桌面卡片，顶部信息条也按各屏幕的选择显示。"
                : _screens.HasSavedSecondaryState()
                    ? "当前只连接了一块屏幕；其他屏幕的卡片已保存，重新连接后回来。"
                    : "当前只连接了一块屏幕。",
            Toggle(multiScreenEnabled, enabled =>
            {
                _screens.SetEnabled(enabled);
                RefreshDisplaysPageLater();
            })));

        var screens = _screens.GetScreens();
        // With no screens, the page shows only the multi-screen switch.
        if (screens.Count == 0) return page;
        // The screen stays as the one picked before; otherwise the primary screen is used, then
        // the first one.
        var screen = screens.FirstOrDefault(option => option.MonitorKey == _displayMonitorKey)
            ?? screens.FirstOrDefault(option => option.IsPrimary)
            ?? screens[0];
        // The choice is stored back, so a rebuild keeps the same screen.
        _displayMonitorKey = screen.MonitorKey;

        page.Children.Add(SectionHeader("屏幕"));
        var cards = new WrapPanel();
        foreach (var option in screens)
        {
            var label = option.DisplayLabel + (option.IsPrimary ? "（主屏幕）" : string.Empty);
            var card = new RadioButton
            {
                GroupName = "DisplayScreen",
                Style = (Style)FindResource("ChoiceCardStyle"),
                IsChecked = option == screen,
                Content = new StackPanel
                {
                    Children =
                    {
                        new TextBlock { Text = label },
                        new TextBlock { Text = $"{option.ResolutionSummary} · {option.CardCount} 张卡片", FontSize = 12 },
                    },
                },
            };
            AutomationProperties.SetName(card, label);
            // Picking a screen only stores its key, and the page is then rebuilt around it.
            card.Checked += (_, _) =>
            {
                _displayMonitorKey = option.MonitorKey;
                RefreshDisplaysPageLater();
            };
            cards.Children.Add(card);
        }
        page.Children.Add(cards);

        var status = _screens.GetSurfaceStatus(screen.MonitorKey);
        var statusText = new TextBlock { Text = status.DockStatus + " · " + status.TopBarStatus, Margin = new Thickness(0, 0, 0, 8), TextWrapping = TextWrapping.Wrap };
        statusText.SetResourceReference(TextBlock.ForegroundProperty, "IceMutedInkBrush");
        page.Children.Add(statusText);

        var preferences = _screens.GetSurfacePreferences(screen.MonitorKey);
        // Change reads the stored preferences fresh, stamps the screen's current label and applies
        // them. Slider changes pass refresh false so the page is not rebuilt mid-drag.
        void Change(Action<ScreenSurfacePreferences> change, bool refresh = true)
        {
            var changed = _screens.GetSurfacePreferences(screen.MonitorKey);
            changed.DisplayLabel = screen.DisplayLabel;
            change(changed);
            // Applying places the dock and the bars again (App.ApplyDockState, App.ApplyTopBar).
            _screens.ApplySurfacePreferences(screen.MonitorKey, changed);
            // A slider is not rebuilt under the pointer while it is dragged.
            if (refresh) RefreshDisplaysPageLater();
        }

        page.Children.Add(SectionHeader("冰蓝 Dock"));
        page.Children.Add(Row(
            "DisplayDockEnableRow",
            "在这块屏幕显示",
            "默认：只在原有桌面所在的屏幕显示。",
            EnableModeBox(preferences.DockEnableMode, hasGlobalSwitch: false, mode => Change(changed => changed.DockEnableMode = mode)),
            ["Dock", "底栏"]));
        // A missing edge means the bottom. Picking the bottom stores null, so the default is what
        // gets saved.
        page.Children.Add(Row(
            "DisplayDockEdgeRow",
            "位置",
            string.Empty,
            ChoiceBox(
                [(DockEdge.Bottom, "底部"), (DockEdge.Left, "左侧"), (DockEdge.Right, "右侧")],
                DockEdgeRules.Normalize(preferences.DockEdge ?? DockEdge.Bottom),
                edge => Change(changed => changed.DockEdge = edge == DockEdge.Bottom ? null : edge)),
            ["Dock", "边缘"]));
        // Always visible is stored as null, so only the other two modes are saved explicitly.
        page.Children.Add(Row(
            "DisplayDockVisibilityRow",
            "出现方式",
            "智能隐藏时，有最大化的窗口就让开。",
            ChoiceBox(
                [(DockVisibilityMode.AlwaysVisible, "常驻"), (DockVisibilityMode.AutoHide, "智能隐藏"), (DockVisibilityMode.Hidden, "隐藏")],
                preferences.DockVisibilityMode ?? DockVisibilityMode.AlwaysVisible,
                mode => Change(changed => changed.DockVisibilityMode = mode == DockVisibilityMode.AlwaysVisible ? null : mode)),
            ["Dock", "自动隐藏"]));

        var topBar = UserFacingTerms.FindByKey(UserFacingTerms.TopBarKey)!;
        page.Children.Add(SectionHeader(topBar.DisplayText));
        page.Children.Add(Row(
            "DisplayTopBarEnableRow",
            "在这块屏幕显示",
            "默认：只在「顶部信息」页选的屏幕显示。多屏设置开启时才按屏幕生效。",
            EnableModeBox(preferences.TopBarEnableMode, hasGlobalSwitch: true, mode => Change(changed => changed.TopBarEnableMode = mode)),
            topBar.SearchSynonyms));
        page.Children.Add(Row(
            "DisplayTopBarVisibilityRow",
            "出现方式",
            "智能隐藏时不占屏幕顶部，指针在顶边停一下才出现。",
            ChoiceBox(
                [(TopBarVisibilityMode.AlwaysVisible, "常驻"), (TopBarVisibilityMode.AutoHide, "智能隐藏"), (TopBarVisibilityMode.Hidden, "隐藏")],
                preferences.TopBarVisibilityMode ?? TopBarVisibilityMode.AlwaysVisible,
                mode => Change(changed => changed.TopBarVisibilityMode = mode == TopBarVisibilityMode.AlwaysVisible ? null : mode)),
            [.. topBar.SearchSynonyms, "自动隐藏"]));
        // The slider starts from the saved height, or TopBarWindow.BarHeight when none is saved,
        // and the value is rounded to whole pixels.
        page.Children.Add(Row(
            "DisplayTopBarHeightRow",
            "高度",
            string.Empty,
            ValueSlider("DisplayTopBarHeightSlider", 24, 48, preferences.TopBarHeight ?? NorroTia.App.TopBar.TopBarWindow.BarHeight,
                height => Change(changed => changed.TopBarHeight = Math.Round(height), refresh: false)),
            [.. topBar.SearchSynonyms, "高度"]));

        page.Children.Add(SectionHeader("桌面卡片"));
        // Offered only while the bridge reports that the root desktop has no screen of its own.
        if (_screens.CanBindLegacyRoot())
        {
            var bindButton = new Button { Content = "绑定到这块屏幕", Padding = new Thickness(12, 4, 12, 4) };
            bindButton.Click += (_, _) =>
            {
                if (!_screens.BindLegacyRoot(screen.MonitorKey))
                    ShowStatus("这块屏幕已有自己的桌面卡片，不能绑定原有桌面。");
                RefreshDisplaysPageLater();
            };
            page.Children.Add(Row("DisplayBindLegacyRootRow", "原有桌面放在这块屏幕", "原有的桌面卡片还没有归属的屏幕。", bindButton));
        }
        // Copying is offered only with multi-screen on and for a screen that has its own key.
        if (multiScreenEnabled && screen.ScreenKey.Length > 0)
        {
            var copyButton = new Button { Content = "复制", Padding = new Thickness(12, 4, 12, 4) };
            copyButton.Click += (_, _) =>
            {
                ShowStatus(_screens.CopyPrimaryProfileToScreen(screen.ScreenKey));
                RefreshDisplaysPageLater();
            };
            page.Children.Add(Row("DisplayCopyPrimaryRow", "复制主屏幕的卡片方案", "这块屏幕的卡片照主屏幕的方案显示和摆放，内容各自保留。", copyButton));
        }
        if (multiScreenEnabled)
            page.Children.Add(DisplayCardsRows(screen, screens));

        // Saved profiles of screens that are not connected. Each one can be restored onto the
        // picked screen unless the bridge reports it cannot be bound there.
        var offline = _screens.GetOfflineProfiles(screen.MonitorKey);
        if (offline.Count > 0)
        {
            page.Children.Add(SectionHeader("离线档案"));
            foreach (var profile in offline)
            {
                // The restore button is disabled when the profile cannot be bound to this screen.
                var restoreButton = new Button { Content = "恢复到这块屏幕", Padding = new Thickness(12, 4, 12, 4), IsEnabled = profile.CanBind };
                restoreButton.Click += (_, _) =>
                {
                    if (!_screens.BindOfflineProfile(profile.ScreenKey, screen.MonitorKey))
                        ShowStatus("没能把这份档案恢复到这块屏幕。");
                    RefreshDisplaysPageLater();
                };
                page.Children.Add(Row(
                    "DisplayOfflineProfileRow",
                    profile.DisplayLabel,
                    $"未连接 · {profile.CardCount} 张卡片" + (profile.CanBind ? string.Empty : " · 这块屏幕已有自己的设置"),
                    restoreButton));
            }
        }
        return page;
    }

    /// <summary>
    /// The picked screen's cards: for another screen which built-in cards its own scheme shows
    /// (<see cref="MultiScreenSettingsBridge.GetExperience"/>), and each card of the screen to move
    /// onto another screen, or, on another screen, to put back where the screen's layout places it.
    /// </summary>
    private StackPanel DisplayCardsRows(MonitorCardOption screen, IReadOnlyList<MonitorCardOption> screens)
    {
        var rows = new StackPanel();
        var screenKey = screen.ScreenKey;
        // Only screens with their own key have their own scheme, so only they get component
        // switches.
        if (screenKey.Length > 0)
        {
            foreach (var component in _screens.GetExperience(screenKey).Components)
            {
                var kind = component.Kind;
                rows.Children.Add(Row(
                    "DisplayComponentVisibleRow",
                    "显示" + DesktopExperienceRules.GetComponentName(kind) + "卡片",
                    string.Empty,
                    Toggle(component.IsVisible, visible =>
                    {
                        // A fresh copy of the experience is edited and handed back, then the page
                        // is rebuilt to show the new state.
                        var experience = _screens.GetExperience(screenKey);
                        experience.GetComponent(kind).IsVisible = visible;
                        _screens.ApplyExperience(screenKey, experience);
                        RefreshDisplaysPageLater();
                    })));
            }
        }

        // Move targets are the other screens, one per screen key.
        var targets = screens.Where(other => other.ScreenKey != screenKey).DistinctBy(other => other.ScreenKey).ToList();
        var primaryTodoId = _screens.GetPrimaryTodoId(screenKey);
        foreach (var window in _screens.GetWindowsForScreen(screenKey))
        {
            var kind = App.ComponentKindOf(window);
            var buttons = new StackPanel { Orientation = Orientation.Horizontal };
            // The unclaimed box is never offered for moving, and no move box appears when there is
            // no other screen.
            if (targets.Count > 0 && window is not FileBoxWindow { IsUnclaimedDesktop: true })
            {
                // The selected value is null, so the box starts empty and any pick starts a move.
                var moveBox = ChoiceBox(
                    targets.Select(target => (target.ScreenKey, "移到 " + target.DisplayLabel)),
                    (string?)null,
                    targetKey =>
                    {
                        var result = _screens.MoveWidgetToScreen(window, targetKey);
                        ShowStatus(result.Succeeded ? string.Empty : result.Message);
                        RefreshDisplaysPageLater();
                    });
                buttons.Children.Add(moveBox);
            }
            if (screenKey.Length > 0)
            {
                var resetButton = new Button { Content = "恢复默认位置", Margin = new Thickness(8, 0, 0, 0), Padding = new Thickness(12, 4, 12, 4) };
                resetButton.Click += (_, _) =>
                {
                    // The primary todo list is placed as the todo component; the other cards at their kind's offset.
                    var resetKind = kind ?? (window is TodoWidgetWindow todo && todo.State.Id == primaryTodoId ? DesktopComponentKind.Todo : null);
                    if (!_screens.ResetWidgetPlacement(screenKey, window, resetKind))
                        ShowStatus("没能把这张卡片放回默认位置。");
                };
                buttons.Children.Add(resetButton);
            }
            var label = CardLabel(window) + (window is TodoWidgetWindow { State.Id: var id } && id == primaryTodoId ? "（主待办）" : string.Empty);
            rows.Children.Add(Row("DisplayCardRow", label, string.Empty, buttons));
        }
        return rows;
    }

    /// <summary>
    /// Whether the dock or the top bar shows on a screen (<see cref="ScreenSurfaceEnableMode"/>).
    /// Only the top bar has an on/off switch of its own to follow; the dock is always on.
    /// </summary>
    private static ComboBox EnableModeBox(ScreenSurfaceEnableMode mode, bool hasGlobalSwitch, Action<ScreenSurfaceEnableMode> changed) => ChoiceBox(
        hasGlobalSwitch
            ? [(ScreenSurfaceEnableMode.Default, "默认"), (ScreenSurfaceEnableMode.FollowGlobal, "跟随总开关"), (ScreenSurfaceEnableMode.Enabled, "显示"), (ScreenSurfaceEnableMode.Disabled, "不显示")]
            : [(ScreenSurfaceEnableMode.Default, "默认"), (ScreenSurfaceEnableMode.Enabled, "显示"), (ScreenSurfaceEnableMode.Disabled, "不显示")],
        mode,
        changed);

    private StackPanel BuildGeneralPage()
    {
        var page = new StackPanel();

        // Start-up can be changed only when the process path is known; otherwise the switch is
        // disabled.
        var startup = new StartupRegistration(Environment.ProcessPath ?? string.Empty, canModify: Environment.ProcessPath is { Length: > 0 });
        var startupToggle = Toggle(startup.IsEnabled(), enabled =>
        {
            try
            {
                startup.SetEnabled(enabled);
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException or SecurityException or IOException)
            {
                // Registry or permission failures are shown in the status line rather than thrown.
                ShowStatus("开机启动设置失败：" + ex.Message);
            }
        });
        startupToggle.IsEnabled = startup.CanModify;
        page.Children.Add(Row("StartupRow", "开机时启动 NorroTia", "登录 Windows 后自动运行。", startupToggle));

        // The launcher's keys stay in the main group; the rest sit in the "more options" fold.
        page.Children.Add(SectionHeader("全局快捷键"));
        var hotkeys = new StackPanel { Name = "HotkeysSettingsGroup" };
        var more = new StackPanel();
        foreach (var kind in GlobalHotkeyRules.AllKinds)
        {
            var row = HotkeyRow(kind);
            // The row's content is its button, named after the kind plus "HotkeyButton"; the fold
            // rules decide by that name whether the row goes in the fold.
            var inFold = SettingsFoldRules.TryGetFoldForSetting(((FrameworkElement)row.Content).Name, out _);
            (inFold ? more : hotkeys).Children.Add(row);
        }
        page.Children.Add(hotkeys);

        // Each backup starts with its placeholder label; LoadBackupLabels fills in the real labels
        // afterwards.
        var backups = new ObservableCollection<BackupEntry>(_app.ListBackups().Select(path => new BackupEntry(path)));
        more.Children.Add(SectionHeader("备份"));
        var backupList = SurfaceList(new ListBox
        {
            Name = "BackupList",
            ItemsSource = backups,
            DisplayMemberPath = nameof(BackupEntry.Label),
            MaxHeight = 260,
            Margin = new Thickness(0, 0, 0, 8),
        });
        more.Children.Add(backupList);
        // Not awaited, so the page is ready while the labels are still loading.
        LoadBackupLabels(backups);
        more.Children.Add(Row(
            "DataDirectoryRow",
            "数据文件夹",
            "设置、备份和日志都保存在这里。",
            new TextBox { Name = "DataDirectoryText", Text = App.DataDirectory, IsReadOnly = true, MinWidth = 320 }));
        page.Children.Add(Fold(SettingsFoldRules.GeneralMoreFold, more));
        return page;
    }

    // ---- Row builders. ----

    private TextBlock SectionHeader(string text) =>
        new() { Text = text, Style = (Style)FindResource("SectionHeaderStyle") };

    private static SettingsRow Row(string name, string header, string description, FrameworkElement content, IEnumerable<string>? keywords = null)
    {
        var row = new SettingsRow { Name = name, Header = header, Description = description, Content = content };
        // Keywords are joined with spaces and attached to the row for search.
        if (keywords is not null)
            SettingsSearch.SetKeywords(row, string.Join(' ', keywords));
        return row;
    }

    /// <summary>A switch that reports each change after it is set up.</summary>
    private static CheckBox Toggle(bool isOn, Action<bool> changed)
    {
        // IsChecked is set before the handlers are attached, so the initial value is never
        // reported.
        var toggle = new CheckBox { IsChecked = isOn, VerticalAlignment = VerticalAlignment.Center };
        toggle.Checked += (_, _) => changed(true);
        toggle.Unchecked += (_, _) => changed(false);
        return toggle;
    }

    /// <summary>A list on the settings surface colours.</summary>
    private static ListBox SurfaceList(ListBox list)
    {
        list.SetResourceReference(BackgroundProperty, "SettingsSurfaceBrush");
        list.SetResourceReference(BorderBrushProperty, "SettingsSurfaceBorderBrush");
        list.SetResourceReference(ForegroundProperty, "IceInkBrush");
        return list;
    }

    /// <summary>
    /// The screens a page picks one of by its screen key (the root desktop's is empty), while
    /// multi-screen is on with more than one screen; null otherwise.
    /// </summary>
    private ComboBox? ScreenChoiceBox(string selectedKey, Action<string> picked)
    {
        // DistinctBy keeps one entry per screen key, so screens that share a key are listed once.
        var screens = _screens.GetScreens().DistinctBy(screen => screen.ScreenKey).ToList();
        // With multi-screen off or only one distinct screen, there is no choice to offer.
        if (!_screens.IsEnabled() || screens.Count <= 1)
            return null;
        return ChoiceBox(
            screens.Select(screen => (screen.ScreenKey, screen.DisplayLabel + (screen.IsPrimary ? "（主屏幕）" : string.Empty))),
            selectedKey,
            picked);
    }

    /// <summary>A drop-down of fixed choices that reports the one the user picks.</summary>
    private static ComboBox ChoiceBox<T>(IEnumerable<(T Value, string Label)> choices, T selected, Action<T> changed)
    {
        var box = new ComboBox { MinWidth = 140 };
        foreach (var (value, label) in choices)
            box.Items.Add(new ComboBoxItem { Content = label, Tag = value });
        // The selection is set before SelectionChanged is attached, so it is not reported. When
        // nothing equals the selected value, the box starts empty.
        box.SelectedItem = box.Items.OfType<ComboBoxItem>().FirstOrDefault(item => Equals(item.Tag, selected));
        box.SelectionChanged += (_, _) =>
        {
            // The type pattern never matches a null Tag, so only real values are reported.
            if (box.SelectedItem is ComboBoxItem { Tag: T value })
                changed(value);
        };
        return box;
    }

    /// <summary>A slider that reports each value the user sets.</summary>
    private static Slider ValueSlider(string name, double minimum, double maximum, double value, Action<double> changed)
    {
        var slider = new Slider { Name = name, Width = 200, Minimum = minimum, Maximum = maximum, Value = value };
        // Reports every change, including each step of a drag.
        slider.ValueChanged += (_, e) => changed(e.NewValue);
        return slider;
    }

    private static Expander Fold(string foldKey, UIElement content)
    {
        // First throws when the fold key is unknown, so every key used here must appear in
        // SettingsFoldRules.Folds.
        var title = SettingsFoldRules.Folds.First(fold => fold.FoldKey == foldKey).Title;
        // The fold's Name is its key, so Reveal can find it by name and open it.
        var fold = new Expander { Name = foldKey, Header = title, Content = content, Margin = new Thickness(0, 16, 0, 0) };
        SettingsSearch.SetTitle(fold, title);
        return fold;
    }

    /// <summary>
    /// A hotkey row: the button shows the key; clicked, it takes the next combination (Esc keeps
    /// the old one, Delete or Backspace clears it). A key another program or another NorroTia
    /// function holds is refused, with the reason under the header.
    /// </summary>
    private SettingsRow HotkeyRow(GlobalHotkeyKind kind)
    {
        // The button name is the kind plus "HotkeyButton".
        var button = new Button { Name = kind + "HotkeyButton", MinWidth = 160, Padding = new Thickness(12, 4, 12, 4) };
        var row = Row(kind + "HotkeyRow", GlobalHotkeyRules.DisplayName(kind), string.Empty, button);
        void ShowKey()
        {
            var text = GlobalHotkeyRules.Get(_app.State.Hotkeys, kind);
            button.Content = text.Length > 0 ? text : "未设置";
        }
        ShowKey();
        // While recording, NorroTia's own keys are released so they reach the button.
        void StopRecording()
        {
            _recordingHotkey = null;
            _app.SyncHotkeys();
        }
        button.Click += (_, _) =>
        {
            // A click starts recording for this kind and suspends all of the app's hotkeys, so the
            // combination reaches the button.
            _recordingHotkey = kind;
            _app.SuspendHotkeys();
            button.Content = "请按下组合键…";
        };
        button.LostKeyboardFocus += (_, _) =>
        {
            // Focus loss ends the recording only for the row that is recording, and the saved key
            // is shown again.
            if (_recordingHotkey != kind) return;
            StopRecording();
            ShowKey();
        };
        button.PreviewKeyDown += (_, e) =>
        {
            if (_recordingHotkey != kind) return;
            // A combination with Alt arrives as Key.System, with the real key in SystemKey.
            var key = e.Key == Key.System ? e.SystemKey : e.Key;
            // A modifier on its own is ignored while recording waits for the main key.
            if (key is Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt
                or Key.LeftShift or Key.RightShift or Key.LWin or Key.RWin)
                return;
            e.Handled = true;
            var text = string.Empty;
            // Escape, Delete and Backspace skip formatting; Delete and Backspace save the empty
            // text, which clears the hotkey.
            if (key is not (Key.Escape or Key.Delete or Key.Back))
            {
                text = TopBarSearchRules.FormatHotkey(new TopBarHotkeyBinding((uint)Keyboard.Modifiers, KeyInterop.VirtualKeyFromKey(key)));
                // Not a combination that can be registered (a plain letter, say): keep waiting.
                if (GlobalHotkeyRules.ParseOptional(text) is null) return;
            }
            // Recording stops, and the hotkeys are handed back, before the key is checked or
            // saved.
            StopRecording();
            if (key is Key.Escape)
            {
                ShowKey();
                return;
            }
            // Clearing skips the probe. A combination held elsewhere is refused, the saved one is
            // kept, and the row's description shows the conflict.
            if (text.Length > 0 && _app.ProbeHotkey(kind, text) is { IsAvailable: false } probe)
            {
                row.Description = GlobalHotkeyRules.FormatConflictHint(probe);
                ShowKey();
                return;
            }
            row.Description = string.Empty;
            // Setting the key, saving and syncing happen in that order, so the registered keys
            // match the saved state.
            GlobalHotkeyRules.Set(_app.State.Hotkeys, kind, text);
            _app.ScheduleSave();
            _app.SyncHotkeys();
            ShowKey();
        };
        return row;
    }

    /// <summary>
    /// The labels are read one at a time, each off the UI thread, and each is set on the UI thread
    /// after its await. ToList takes a snapshot, so a change to the collection cannot break the
    /// loop.
    /// </summary>
    private static async void LoadBackupLabels(IEnumerable<BackupEntry> backups)
    {
        foreach (var backup in backups.ToList())
            backup.Label = await Task.Run(() => BackupEntry.FormatLabel(backup.Path));
    }

    // ---- Navigation. ----

    private void BuildNavigation()
    {
        // Groups with no built pages are skipped, and a disabled separator goes between the groups
        // that remain.
        foreach (var group in SettingsNavigationRules.Groups)
        {
            var pages = group.Pages.Where(page => _pages.ContainsKey(page.PageKey)).ToList();
            if (pages.Count == 0) continue;
            // A separator is added only after an earlier group, so the list never starts with one.
            if (NavigationList.Items.Count > 0)
                NavigationList.Items.Add(new ListBoxItem { Content = new Separator(), IsEnabled = false, Focusable = false });
            foreach (var page in pages)
            {
                var item = new ListBoxItem { Content = page.Title, Tag = page.PageKey, Padding = new Thickness(12, 8, 12, 8) };
                item.SetResourceReference(ForegroundProperty, "IceInkBrush");
                NavigationList.Items.Add(item);
            }
        }
    }

    private void ShowPage(string pageKey)
    {
        var descriptor = SettingsNavigationRules.Pages.First(page => page.PageKey == pageKey);
        PageTitleText.Text = descriptor.Title;
        PageSubtitleText.Text = descriptor.Subtitle;
        // Only a real page change swaps the content and scrolls to the top; showing the same page
        // again keeps its scroll position.
        if (!ReferenceEquals(PageHost.Content, _pages[pageKey]))
        {
            PageHost.Content = _pages[pageKey];
            PageScroller.ScrollToTop();
        }
        // The flag keeps NavigationList_SelectionChanged from calling ShowPage again while the
        // selection is set here.
        _selectingPage = true;
        NavigationList.SelectedItem = NavigationList.Items.OfType<ListBoxItem>().FirstOrDefault(item => Equals(item.Tag, pageKey));
        _selectingPage = false;
    }

    private void NavigationList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_selectingPage && NavigationList.SelectedItem is ListBoxItem { Tag: string pageKey })
            ShowPage(pageKey);
    }

    private void NavigationList_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key is not (Key.Up or Key.Down)) return;
        e.Handled = true;
        // Separators are disabled items; the rules skip them when moving the selection up or down.
        var selectable = NavigationList.Items.OfType<ListBoxItem>().Select(item => item.IsEnabled).ToList();
        // A negative index means there is no selectable item in that direction, so the selection
        // stays where it is.
        var next = SettingsNavigationRules.FindNextSelectableIndex(selectable, NavigationList.SelectedIndex, e.Key == Key.Down ? 1 : -1);
        if (next < 0) return;
        NavigationList.SelectedIndex = next;
        ((ListBoxItem)NavigationList.Items[next]).Focus();
    }

    // ---- Search and quick actions. ----

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Only entries whose element and page are currently shown count as results.
        var results = SettingsSearch.Find(_entries, SearchBox.Text, entry => SettingsSearch.IsShown(entry.Target, entry.Page));
        SearchResultsList.ItemsSource = results;
        SearchPopup.IsOpen = results.Count > 0;
    }

    private void SearchBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (!SearchPopup.IsOpen || SearchResultsList.Items.Count == 0) return;
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            // Enter opens the first result without selecting it first.
            OpenEntry((SettingsSearchEntry)SearchResultsList.Items[0]);
        }
        else if (e.Key == Key.Down)
        {
            e.Handled = true;
            // Down moves the focus into the results, so the arrow keys go on there.
            SearchResultsList.SelectedIndex = 0;
            (SearchResultsList.ItemContainerGenerator.ContainerFromIndex(0) as ListBoxItem)?.Focus();
        }
        else if (e.Key == Key.Escape)
        {
            e.Handled = true;
            SearchPopup.IsOpen = false;
        }
    }

    private void SearchResultsList_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // The item container is found from the element under the pointer, so a click anywhere
        // inside an item opens its entry.
        if ((e.OriginalSource as DependencyObject) is { } source
            && ItemsControl.ContainerFromElement(SearchResultsList, source) is ListBoxItem { Content: SettingsSearchEntry entry })
            OpenEntry(entry);
    }

    private void SearchResultsList_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter && SearchResultsList.SelectedItem is SettingsSearchEntry entry)
        {
            e.Handled = true;
            OpenEntry(entry);
        }
    }

    private void OpenEntry(SettingsSearchEntry entry)
    {
        SearchPopup.IsOpen = false;
        // The page key is found from the entry's page element, and the folds around the hit are
        // opened by name.
        Reveal(PageKeyOf(entry.Page), entry.Target, entry.Folds.Select(fold => fold.Name));
    }

    private void RunQuickAction(SettingsQuickAction action)
    {
        // When the page is not built, page is null and the lookups below find nothing.
        _pages.TryGetValue(action.ExpectedPageKey, out var page);
        // The file box rows are the picked box's: the list's first box is picked unless a box is.
        if (action.ExpectedScope == FileBoxScope
            && page is not null
            && LogicalTreeHelper.FindLogicalNode(page, "DesktopComponentList") is ListBox cardList
            && cardList.SelectedItem is not ListBoxItem { Tag: FileBoxWindow { IsUnclaimedDesktop: false } })
            cardList.SelectedItem = cardList.Items.OfType<ListBoxItem>().FirstOrDefault(item => item.Tag is FileBoxWindow { IsUnclaimedDesktop: false }) ?? cardList.SelectedItem;
        FrameworkElement? Find(string? name) =>
            page is null || string.IsNullOrWhiteSpace(name) ? null : LogicalTreeHelper.FindLogicalNode(page, name) as FrameworkElement;
        // Both the primary target and the fallback are looked up by element name on the action's
        // page.
        var target = Find(action.TargetKey);
        var fallback = Find(action.FallbackTargetKey);
        // The search entry has to point at this exact element, and, when the action names a scope,
        // carry that scope too.
        var entry = target is null
            ? null
            : _entries.FirstOrDefault(candidate => ReferenceEquals(candidate.Target, target)
                && (action.ExpectedScope is null || candidate.Scope == action.ExpectedScope));

        // The rules choose between opening the search entry, jumping to the target, jumping to the
        // fallback, or reporting that the action is unavailable.
        var resolution = SettingsQuickActions.ResolveExecution(
            action,
            hasPrimaryTarget: target is not null,
            hasPrimarySearchEntry: entry is not null,
            isPrimarySearchEntryAvailable: entry is not null && SettingsSearch.IsShown(entry.Target, entry.Page),
            hasFallbackTarget: fallback is not null,
            // The file box rows stand for boxes that exist; without one the fallback leads to the add button.
            isPrimaryDomainAvailable: page is not null
                && (action.ExpectedScope != FileBoxScope || _app.State.FileBoxes.Any(box => !box.IsUnclaimedDesktop)));
        switch (resolution.Mode)
        {
            case SettingsQuickActionExecutionMode.OpenPrimarySearchEntry:
                OpenEntry(entry!);
                break;
            case SettingsQuickActionExecutionMode.JumpToPrimaryTarget:
                Reveal(action.ExpectedPageKey, target!, []);
                break;
            case SettingsQuickActionExecutionMode.JumpToFallbackTarget:
                Reveal(action.ExpectedPageKey, fallback!, []);
                if (resolution.ShowFallbackStatus)
                    ShowStatus(action.FallbackStatusMessage!);
                break;
            default:
                ShowStatus(SettingsQuickActions.UnavailableStatusMessage);
                break;
        }
    }

    /// <summary>
    /// First throws for a page that is not in _pages. RebuildPage closes the popup and rebuilds the
    /// index, so results from a replaced page are not opened.
    /// </summary>
    private string PageKeyOf(FrameworkElement page) => _pages.First(pair => ReferenceEquals(pair.Value, page)).Key;

    /// <summary>
    /// Shows the page, opens the folds around the target, then scrolls to it and tints it once it
    /// is laid out; a newer reveal or a closed window stops an older one.
    /// </summary>
    private void Reveal(string pageKey, FrameworkElement target, IEnumerable<string> ancestorFolds)
    {
        // Clears any old status before the new reveal.
        ShowStatus(string.Empty);
        ShowPage(pageKey);
        // Opens the folds the rules name for this target. Fold names that are not found on the
        // page are skipped.
        foreach (var foldKey in SettingsFoldRules.ResolveFoldsToExpand(target.Name, ancestorFolds, target is Expander))
        {
            if (LogicalTreeHelper.FindLogicalNode(_pages[pageKey], foldKey) is Expander fold)
                fold.IsExpanded = true;
        }
        // A new generation makes any reveal still pending from before stop at its next check.
        _revealGeneration = SettingsQuickActions.NextRevealGeneration(_revealGeneration);
        TryReveal(target, _revealGeneration, SettingsQuickActions.MaxRevealRetries);
    }

    private void TryReveal(FrameworkElement target, long generation, int remainingRetries)
    {
        // Loaded priority runs after layout, so IsVisible already reflects the folds that were
        // just opened.
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
        {
            // Completes once the target is visible, retries while retries remain, and gives up
            // with a status message. A newer generation or a closed window ends the attempt
            // without doing anything.
            switch (SettingsQuickActions.EvaluateRevealAttempt(generation, _revealGeneration, _closed, target.IsVisible, remainingRetries))
            {
                case SettingsRevealAction.Complete:
                    target.BringIntoView();
                    SettingsSearch.Flash(target);
                    break;
                case SettingsRevealAction.Retry:
                    TryReveal(target, generation, remainingRetries - 1);
                    break;
                case SettingsRevealAction.GiveUp:
                    ShowStatus(SettingsQuickActions.UnavailableStatusMessage);
                    break;
            }
        });
    }

    private void ShowStatus(string message)
    {
        StatusText.Text = message;
        // An empty message hides the status line instead of leaving a blank one.
        StatusText.Visibility = message.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    }
}
