/*
 * Hosts the launcher panel window's lifecycle: setup, appearance, positioning, search timing and
 * teardown. The constructor stores the host callbacks and wires the handlers. SourceInitialized
 * makes the window a tool window and positions it. Loaded fetches the snapshot and runs the first
 * search. Closed cancels pending work and drops references. Search text changes go through a 180
 * ms debounce timer, and an IME composition pauses it. Each restart bumps _searchVersion so that
 * IsCurrent rejects stale async results. The _closed and _dismissing flags are re-checked after
 * every await, because the window can close while loads are pending.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using NorroTia.Core.Dock;
using NorroTia.Core.Models;
using NorroTia.App.Dock;
using NorroTia.App.Interop;
using NorroTia.App.Services;
using NorroTia.App.TopBar;

namespace NorroTia.App.Windows;

/// <summary>Project/file browser anchored inside the visible desktop work area.</summary>
public partial class LauncherPanelWindow
{
    /// <summary>
    /// Keys compare ordinally, so category lookups are case-sensitive.
    /// </summary>
    private Dictionary<string, LauncherAppCategory> _effectiveCategories = new(StringComparer.Ordinal);
    private readonly Stack<(string Path, string Name)> _folderStack = new();
    private IReadOnlyList<PanelRow> _directoryRows = Array.Empty<PanelRow>();
    private readonly Dictionary<string, LauncherPanelEntry> _groupEntries = new(StringComparer.Ordinal);
    /// <summary>
    /// Its token is passed to the wallpaper crop load, so cancelling it in Closed aborts that work;
    /// it is cancelled before it is disposed.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    private Task _searchRowsReady = Task.CompletedTask;
    /// <summary>
    /// Cleared on every search text change and again on close.
    /// </summary>
    private List<LauncherPanelEntry> _supplemental = [];
    private List<PanelRow> _unfilteredRows = [];
    private List<PanelRow> _rows = [];
    /// <summary>
    /// Holds -1 until a search has rendered. ResumeAfterComposition treats a value below zero as
    /// "run the first search now", and treats equality with _searchVersion as "nothing left to
    /// redo".
    /// </summary>
    private int _renderedSearchVersion = -1;
    /// <summary>
    /// Starts true to match the empty search box, so the first non-blank keystroke counts as a
    /// transition.
    /// </summary>
    private bool _queryWasEmpty = true;
    private PanelFilter _filter = PanelFilter.Apps;
    /// <summary>
    /// The filter chosen by the active tab; it is restored into _filter when the query goes blank
    /// again.
    /// </summary>
    private PanelFilter _browseFilter = PanelFilter.Apps;

    /// <summary>
    /// Optional callbacks stay null except readGroups, which falls back to an empty list. The
    /// starting tab is initialTab if given, otherwise the normalized preferences' LastTab, and both
    /// filters are derived from that tab.
    /// </summary>
    internal LauncherPanelWindow(Func<Task<LauncherPanelSnapshot>> loadSnapshot,Action<LauncherPanelEntry, bool> openTarget,Func<IReadOnlyList<(Guid Id,string Name)>> readFileBoxes,Func<Guid, string, Task<string>> sendToFileBox,nint previousForeground,MonitorSnapshot monitor,LauncherAppearanceState? appearance=null,DesktopStyleState? style=null,Func<LauncherPanelEntry,string>? pinToDock=null,Func<IList<LauncherGroupState>>? readGroups=null,Action? saveOrganizer=null,Func<IDictionary<string,LauncherAppCategory>>? readCategoryOverrides=null,LauncherPreferencesState? preferences=null,Func<LauncherPanelEntry,string>? unpinFromDock=null,LauncherMainTab? initialTab=null)
    { _loadSnapshot=loadSnapshot;_openTarget=openTarget;_readFileBoxes=readFileBoxes;_sendToFileBox=sendToFileBox;_pinToDock=pinToDock;_unpinFromDock=unpinFromDock;_readGroups=readGroups??(() => Array.Empty<LauncherGroupState>());_saveOrganizer=saveOrganizer;_readCategoryOverrides=readCategoryOverrides;
        // Normalize runs before LastTab is read, and InitializeComponent runs before the next line
        // touches named elements such as PanelSurface.
        PreviousForeground=previousForeground; _monitor=monitor;_appearance=appearance??new LauncherAppearanceState();_preferences=preferences??new LauncherPreferencesState();_preferences.Normalize();_activeTab=initialTab??_preferences.LastTab;_filter=_browseFilter=FilterForTab(_activeTab);_style=style??new DesktopStyleState(); InitializeComponent();
        // The debounce tick stops its own timer before calling SearchAsync, so a burst of typing
        // yields one search 180 ms after the last change. NewGroupButton is shown only when a
        // saveOrganizer callback exists.
        _glass=new(this,PanelSurface,"FloatingGlassSurfaceBrush","FloatingGlassBorderBrush","FloatingGlassPanelBrush",true);NewGroupButton.Visibility=saveOrganizer==null?Visibility.Collapsed:Visibility.Visible;ApplyAppearance();UpdateMainTabButtons();InitializeStatusFadeTimer(); AccessibilityThemeManager.HighContrastChanged += OnHighContrastChanged;_debounce=new(DispatcherPriority.Background,Dispatcher){Interval=TimeSpan.FromMilliseconds(180)}; _debounce.Tick+=(_,_)=>{_debounce.Stop();_=SearchAsync();};
        // A composition start or update with non-empty text pauses searching. An update whose
        // composition text is empty, or committed PreviewTextInput, resumes it. Partially typed
        // IME input therefore never triggers a search.
        InputMethod.SetPreferredImeState(SearchBox,InputMethodState.On);InputMethod.SetPreferredImeConversionMode(SearchBox,ImeConversionModeValues.Native);TextCompositionManager.AddPreviewTextInputStartHandler(SearchBox,(_,e)=>{if(e.TextComposition.CompositionText.Length>0)SuspendForComposition();});TextCompositionManager.AddPreviewTextInputUpdateHandler(SearchBox,(_,e)=>{if(e.TextComposition.CompositionText.Length>0)SuspendForComposition();else ResumeAfterComposition();});SearchBox.PreviewTextInput+=(_,_)=>{ResumeAfterComposition();};
        // The extended style (GWL_EXSTYLE) gets WS_EX_TOOLWINDOW, which
        // keeps the panel out of the taskbar and Alt+Tab. The handle has to exist before
        // PositionPanel can call SetWindowPos.
        SourceInitialized+=(_,_)=>{_handle=new System.Windows.Interop.WindowInteropHelper(this).Handle;long bits=NativeMethods.GetWindowLongPtr(_handle,NativeMethods.GWL_EXSTYLE);NativeMethods.SetWindowLongPtr(_handle,NativeMethods.GWL_EXSTYLE,(nint)(bits|NativeMethods.WS_EX_TOOLWINDOW));if(System.Windows.Interop.HwndSource.FromHwnd(_handle) is {} source)_everything=new(source);PositionPanel();};
        // PositionPanel is deferred through BeginInvoke instead of being called inline from the
        // DpiChanged handler.
        Loaded+=OnPanelLoaded;DpiChanged+=(_,_)=>Dispatcher.BeginInvoke(new Action(PositionPanel));
        // _closed is set first so pending continuations bail out. Running animations are cleared
        // before the transform is reset, and cancellation sources are cancelled before disposal.
        // Item sources, the snapshot and row lists are then released so the closed window keeps no
        // data alive.
        Closed+=(_,_)=>{AccessibilityThemeManager.HighContrastChanged-=OnHighContrastChanged;_closed=true;_deactivateOperation?.Abort();_deactivateOperation=null;_debounce.Stop();_statusFade?.Stop();PanelContentGrid.BeginAnimation(OpacityProperty,null);if(PanelContentGrid.RenderTransform is TranslateTransform translate)translate.BeginAnimation(TranslateTransform.YProperty,null);PanelContentGrid.RenderTransform=Transform.Identity;if(IsKeyboardFocusWithin)Keyboard.ClearFocus();_lifetime.Cancel();_searchCancellation?.Cancel();_searchCancellation?.Dispose();_searchCancellation=null;CancelDirectoryLoad();_menu?.SetCurrentValue(System.Windows.Controls.ContextMenu.IsOpenProperty,false);_menu=null;_everything?.Dispose();_everything=null;_glass.Dispose();_lifetime.Dispose();WallpaperBackdropImage.Source=null;ResultsList.ItemsSource=null;PurposeList.ItemsSource=null;FileTypeList.ItemsSource=null;FilePlacesNavList.ItemsSource=null;CategoriesList.ItemsSource=null;_snapshot=null;_rows=[];_unfilteredRows=[];_supplemental=[];_dragRow=null;_groupEntries.Clear();_folderStack.Clear();};
    }

    private void OnHighContrastChanged(object? sender, EventArgs e)=>ApplyAppearance();

    internal void ApplyAppearance()
    {
        // Following the card look forces a 24 DIP corner; otherwise the configured radius is used.
        PanelSurface.CornerRadius=new(_appearance.FollowCardLook?24:_appearance.CornerRadius);
        var (glass,readability)=_appearance.ResolveReadableGlass(_style);
        var highContrast=AccessibilityThemeManager.IsHighContrastEnabled||SystemParameters.HighContrast;
        // High contrast comes from either the app's manager or the system setting, and it
        // overrides a clear-glass preference here.
        var clear=_appearance.UseClearGlass&&!highContrast;
        // Only clear mode consults ResolveClearModeDarkInk; the frosted look keeps the readability
        // result.
        var darkInk=clear?ResolveClearModeDarkInk(readability.DarkInk):readability.DarkInk;
        FloatingGlassPalette.Apply(Resources,glass,highContrast,true,darkInk,clear);
        Resources["LauncherLabelPlateBrush"]=Brushes.Transparent;
        if(clear)
        {
            // The shadow contrasts with the ink. Dark ink gets a centred white glow (depth 0), and
            // light ink gets a black shadow offset downward (direction 270). Freezing lets the
            // effect be shared as a resource.
            var shadow=darkInk?new System.Windows.Media.Effects.DropShadowEffect{Color=Colors.White,Opacity=.85,BlurRadius=7,ShadowDepth=0}:new System.Windows.Media.Effects.DropShadowEffect{Color=Colors.Black,Opacity=.65,BlurRadius=8,ShadowDepth=1,Direction=270}; shadow.Freeze(); Resources["LauncherTextShadowEffect"]=shadow;
        }
        else Resources["LauncherTextShadowEffect"]=null;
        // The glass surface goes clear when the preference is on or a wallpaper backdrop is
        // loaded, even under high contrast, unlike `clear` above. The button content names the
        // current material, and its tooltip offers the other one.
        _glass.SetClearMode(_appearance.UseClearGlass||_hasWallpaperBackdrop);ApplyWallpaperTint(glass,clear);MaterialButton.Content=_appearance.UseClearGlass?"清透":"磨砂";MaterialButton.ToolTip=_appearance.UseClearGlass?"切换为磨砂玻璃":"切换为清透玻璃";
    }

    private void ApplyWallpaperTint(DockGlass glass,bool clearMode)
    {
        if(WallpaperBackdropHost is null)return;
        // The backdrop host is visible only in wallpaper mode after a crop has actually loaded.
        var show=_preferences.BackdropMode==LauncherBackdropMode.Wallpaper&&_hasWallpaperBackdrop;WallpaperBackdropHost.Visibility=show?Visibility.Visible:Visibility.Collapsed;if(!show)return;
        if(clearMode)
        {
            WallpaperBackdropImage.Effect=null;
            var color=(Color)ColorConverter.ConvertFromString(glass.Surface);
            // In clear mode there is no blur and the tint has a fixed alpha of 40/255, whatever
            // the surface colour's own alpha.
            var tintBrush=new System.Windows.Media.SolidColorBrush(Color.FromArgb(40,color.R,color.G,color.B));tintBrush.Freeze();WallpaperTintOverlay.Background=tintBrush;
            return;
        }
        var blur=new System.Windows.Media.Effects.BlurEffect{Radius=18,KernelType=System.Windows.Media.Effects.KernelType.Gaussian,RenderingBias=System.Windows.Media.Effects.RenderingBias.Performance};blur.Freeze();WallpaperBackdropImage.Effect=blur;
        // Frosted mode raises the tint alpha to at least 145. For example, a surface alpha of 96
        // becomes 145, while 204 stays 204.
        var tint=(Color)ColorConverter.ConvertFromString(glass.Surface);var brush=new System.Windows.Media.SolidColorBrush(Color.FromArgb(Math.Max((byte)145,tint.A),tint.R,tint.G,tint.B));brush.Freeze();WallpaperTintOverlay.Background=brush;
    }

    private async Task LoadWallpaperBackdropAsync()
    {
        // Needs PositionPanel to have run first, because that call sets _activeMonitor and
        // _panelPixelBounds, which give the crop area.
        if(_closed||_preferences.BackdropMode!=LauncherBackdropMode.Wallpaper||_activeMonitor is not {} monitor||_panelPixelBounds is not {} crop)return;
        try
        {
            var source=await LauncherDesktopBackdropService.TryLoadWallpaperCropAsync(monitor.Bounds,crop,_lifetime.Token);
            if(_closed||_dismissing||source is null)return;
            // Setting _hasWallpaperBackdrop before ApplyAppearance lets that call show the host
            // and switch the glass to clear mode.
            WallpaperBackdropImage.Source=source;_hasWallpaperBackdrop=true;ApplyAppearance();
        }
        catch(OperationCanceledException){}
    }

    private bool ResolveClearModeDarkInk(bool fallbackDarkInk)
    {
        if(!_appearance.FollowCardLook)return fallbackDarkInk;
        // Used only when following the card look. Pure white gives light ink and vivid blue gives
        // dark ink. A custom colour whose relative luminance is at most 0.45 gives true here.
        return _style.TextInk switch{TextInk.PureWhite=>false,TextInk.VividBlue=>true,TextInk.CustomColor=>ColorContrastRules.RelativeLuminance(ColorContrastRules.ParseHex(WidgetAppearanceRules.CoerceTextColor(_style.CustomTextColor)))<=.45,_=>fallbackDarkInk};
    }

    internal void RefreshRecentPreference()
    {
        if(_closed||_dismissing)return;
        // Fire-and-forget; the reload reports nothing to the caller.
        _ = ReloadSnapshotAfterPreferenceChangeAsync();
    }

    private async Task ReloadSnapshotAfterPreferenceChangeAsync()
    {
        try
        {
            _snapshot=await _loadSnapshot();
            if(!_closed&&!_dismissing)await SearchAsync();
        }
        catch when(!_closed&&!_dismissing)
        {}
    }

    private void OnMaterialClick(object sender,RoutedEventArgs args)
    {
        // The new material is applied immediately and persisted through saveOrganizer when one was
        // supplied.
        _appearance.UseClearGlass=!_appearance.UseClearGlass;ApplyAppearance();_saveOrganizer?.Invoke();
    }

    private void OnPinPanelClick(object sender,RoutedEventArgs args)
    {
        // Pinning also makes the window topmost; unpinning clears it.
        _isPinned=!_isPinned;Topmost=_isPinned;UpdatePinPanelButton();
        SetStatusText(_isPinned?"已固定并置顶：切到其他软件不会关闭，可拖动顶部空白处移到屏幕一侧（双击归位）":"已取消固定：切到其他软件时自动收起");
    }

    private void UpdatePinPanelButton()
    {
        if(PinPanelButton is null)return;
        PinPanelButton.Content=_isPinned?"\uE840":"\uE718";
        PinPanelButton.Tag=_isPinned?"Selected":null;
        PinPanelButton.Background=(Brush)FindResource(_isPinned?"FloatingGlassSelectedBrush":"FloatingGlassControlBrush");
        PinPanelButton.BorderBrush=(Brush)FindResource(_isPinned?"FloatingGlassFocusBrush":"FloatingGlassControlBorderBrush");
        PinPanelButton.ToolTip=_isPinned?"已固定置顶（点击取消；拖动空白处移动，双击归位）":"固定并置顶（保持打开，可拖动空白处移到屏幕一侧）";
        System.Windows.Automation.AutomationProperties.SetName(PinPanelButton,_isPinned?"取消固定冰蓝总览卡":"固定并置顶冰蓝总览卡");
    }

    internal nint PreviousForeground { get; }

    internal bool DismissedOnDeactivation { get; private set; }

    internal bool LaunchedTarget { get; private set; }

    /// <summary>
    /// Builds a fresh array from the rows currently shown in ResultsList, skipping items that are
    /// not PanelRow.
    /// </summary>
    internal IReadOnlyList<LauncherPanelEntry> VisibleEntries=>ResultsList.Items.OfType<PanelRow>().Select(row=>row.Entry).ToArray();

    internal void Dismiss(bool restoreForeground=false)
    {
        // Queued at Input priority, so the close runs after the current event handler returns.
        Dispatcher.BeginInvoke(new Action(()=>ClosePanel(restoreForeground)),DispatcherPriority.Input);
    }

    private void ClosePanel(bool restoreForeground)
    {
        if(_closed||_dismissing)return;
        // _dismissing makes repeat calls no-ops. Hit testing is turned off so no clicks land while
        // the window closes.
        _dismissing=true;_isPinned=false;Topmost=false;_debounce.Stop();CancelSearch();CancelDirectoryLoad();IsHitTestVisible=false;
        // Captured before Close, because once closed the panel can no longer be the foreground
        // window.
        var wasForeground=DockNativeMethods.GetForegroundWindow()==_handle;
        Close();
        // Focus goes back only if the caller asked, the panel held the foreground, and the
        // previous handle is non-zero, different from the panel and still a window.
        if(restoreForeground&&wasForeground&&PreviousForeground!=0&&PreviousForeground!=_handle&&DockNativeMethods.IsWindow(PreviousForeground))DockNativeMethods.SetForegroundWindow(PreviousForeground);
    }

    private void InitializeStatusFadeTimer()
    {
        _statusFade=new(DispatcherPriority.Background,Dispatcher){Interval=TimeSpan.FromSeconds(4)};
        // Clears a message four seconds after it was set, unless it counts as persistent.
        _statusFade.Tick+=(_,_)=>{_statusFade.Stop();if(!_closed&&!IsPersistentStatus(StatusText.Text))StatusText.Text=string.Empty;};
    }

    internal void SetStatusText(string text)
    {
        StatusText.Text=text;
        if(_statusFade is null)return;
        _statusFade.Stop();
        // Each new text restarts the four-second timer; empty or persistent text leaves it
        // stopped.
        if(!_closed&&!string.IsNullOrEmpty(text)&&!IsPersistentStatus(text))_statusFade.Start();
    }

    /// <summary>
    /// Text starting with "正在", or containing "无法", "失败" or "没有", stays until replaced.
    /// </summary>
    private static bool IsPersistentStatus(string text)=>text.StartsWith("正在",StringComparison.Ordinal)||text.Contains("无法",StringComparison.Ordinal)||text.Contains("失败",StringComparison.Ordinal)||text.Contains("没有",StringComparison.Ordinal);

    private void PlayOpenAnimation()
    {
        if(!CardMotionAnimator.IsAnimationEnabled)return;
        // The content fades in while sliding up 6 DIPs over 160 ms. On completion the transform is
        // reset to Identity.
        var translate=new TranslateTransform(0,6);PanelContentGrid.RenderTransform=translate;
        var duration=TimeSpan.FromMilliseconds(160);var ease=CardMotionAnimator.CreateEase();
        PanelContentGrid.BeginAnimation(OpacityProperty,new System.Windows.Media.Animation.DoubleAnimation(0,1,duration){EasingFunction=ease});
        var slide=new System.Windows.Media.Animation.DoubleAnimation(6,0,duration){EasingFunction=ease};
        slide.Completed+=(_,_)=>PanelContentGrid.RenderTransform=Transform.Identity;
        translate.BeginAnimation(TranslateTransform.YProperty,slide);
    }

    private async void OnPanelLoaded(object sender,RoutedEventArgs args)
    {
        PositionPanel();PlayOpenAnimation();Activate();SearchBox.Focus();
        // When Activate did not bring the panel to the foreground, a second attempt runs at Input
        // priority using SetForegroundWindow.
        if(DockNativeMethods.GetForegroundWindow()!=_handle)
            await Dispatcher.InvokeAsync(()=>{if(_closed)return;DockNativeMethods.SetForegroundWindow(_handle);Activate();SearchBox.Focus();},DispatcherPriority.Input);
        if(_closed)return;
        SetStatusText("正在载入项目…");
        try
        {
            var snapshot=await _loadSnapshot();
            if(_closed)return;
            _snapshot=snapshot;
            // If an IME composition is active when the snapshot arrives, the search is skipped.
            // ResumeAfterComposition runs it later, since _renderedSearchVersion is still below
            // zero.
            if(_composing){SetStatusText("");return;}
            await SearchAsync();
        }
        catch(Exception ex) when(ex is System.IO.IOException or UnauthorizedAccessException or InvalidOperationException or System.Runtime.InteropServices.COMException or ArgumentException)
        {
            if(!_closed)SetStatusText("暂时无法载入项目，请关闭后重试");
        }
    }

    private void PositionPanel()
    {
        if(_closed||_handle==0)return;
        var monitors=MonitorCatalog.GetAll();
        // Prefers the monitor with the original device name, then the first monitor, then the
        // snapshot passed to the constructor.
        var screen=monitors.FirstOrDefault(candidate=>candidate.DeviceName==_monitor.DeviceName)??monitors.FirstOrDefault()??_monitor;
        // Uses the live working area when the monitor handle resolves, otherwise the cached one,
        // then trims it clear of the taskbar.
        var workArea=TaskbarEdgeGuard.AvoidNativeTaskbar(MonitorCatalog.TryGetWorkingArea(screen.MonitorHandle)??screen.WorkingArea,screen.Bounds);
        var layout=LauncherLayoutRules.ComputeBounds(workArea.Left,workArea.Top,workArea.Width,workArea.Height,screen.Dpi);
        Width=layout.DipWidth;Height=layout.DipHeight;BrowseNavigation.Width=layout.NavigationDipWidth;
        // Layouts narrower than 680 DIPs get tighter content margins.
        PanelContentGrid.Margin=layout.DipWidth<680?new Thickness(16,14,16,14):new Thickness(26,20,26,18);
        var radius=PanelSurface.CornerRadius.TopLeft;
        // The backdrop clip is 2 DIPs smaller than the panel and uses the panel's corner radius.
        WallpaperBackdropClip.Rect=new Rect(0,0,Math.Max(0,layout.DipWidth-2),Math.Max(0,layout.DipHeight-2));WallpaperBackdropClip.RadiusX=radius;WallpaperBackdropClip.RadiusY=radius;
        // Stored as pixel left, top, right and bottom edges, which LoadWallpaperBackdropAsync uses
        // as its crop.
        _activeMonitor=screen;_panelPixelBounds=new PixelRect(layout.PixelLeft,layout.PixelTop,layout.PixelLeft+layout.PixelWidth,layout.PixelTop+layout.PixelHeight);
        // SWP_NOZORDER | SWP_NOACTIVATE: the panel moves and resizes without changing
        // z-order or stealing activation.
        NativeMethods.SetWindowPos(_handle,0,layout.PixelLeft,layout.PixelTop,layout.PixelWidth,layout.PixelHeight,NativeMethods.SwpNoZOrder|NativeMethods.SwpNoActivate);
        // Every reposition, including one caused by a DPI change, reloads the wallpaper crop for
        // the new bounds.
        if(_preferences.BackdropMode==LauncherBackdropMode.Wallpaper)_=LoadWallpaperBackdropAsync();
    }

    private void OnSearchTextChanged(object sender,System.Windows.Controls.TextChangedEventArgs args)
    {
        // Returns early while SearchPlaceholder or _debounce is still missing; _debounce is only
        // created after InitializeComponent.
        if(SearchPlaceholder is null||_debounce is null)return;
        SearchPlaceholder.Visibility=SearchBox.Text.Length==0?Visibility.Visible:Visibility.Collapsed;
        var queryEmpty=string.IsNullOrWhiteSpace(SearchBox.Text);
        // The filter changes only on an empty/non-empty transition. Typing switches to All, and
        // clearing restores the tab's browse filter.
        if(queryEmpty!=_queryWasEmpty)
        {
            _queryWasEmpty=queryEmpty;_filter=queryEmpty?_browseFilter:PanelFilter.All;ResetSearchScope();
        }
        if(GroupEditor.Visibility==Visibility.Visible)EndGroupEditing(focusSearch:false);
        if(GroupDeleteConfirm.Visibility==Visibility.Visible)CancelGroupDelete(focusSearch:false);
        // Every change cancels the running search and drops supplemental results. The debounce
        // restarts only when no composition is in progress.
        CancelSearch();_supplemental=[];_debounce.Stop();if(!_composing)_debounce.Start();UpdateFilters();
    }

    private void SuspendForComposition()
    {
        _composing=true;_debounce.Stop();CancelSearch();
    }

    private void ResumeAfterComposition()
    {
        if(!_composing)return;_composing=false;
        Dispatcher.BeginInvoke(new Action(()=>{
            // Does nothing if the window closed, composition restarted, a search is in flight, or
            // the latest version is already rendered.
            if(_closed||_composing||_searchCancellation is not null||_renderedSearchVersion==_searchVersion)return;
            _debounce.Stop();
            // The first search after the snapshot loads runs at once instead of waiting for the
            // debounce.
            if(_snapshot is not null&&_renderedSearchVersion<0){_=SearchAsync();return;}
            _debounce.Start();
        }),DispatcherPriority.Input);
    }

    private void CancelSearch()
    {
        // Bumping the version invalidates an in-flight search even where it does not observe the
        // token; IsCurrent compares against this value.
        _searchVersion++;_searchCancellation?.Cancel();_searchCancellation?.Dispose();_searchCancellation=null;
    }

    private bool IsCurrent(int version,CancellationToken token)=>!_closed&&!token.IsCancellationRequested&&version==_searchVersion;
}
