using System.IO;
using System.Windows.Interop;
using NorroTia.App.Interop;
using NorroTia.App.Services;

namespace NorroTia.App;

/// <summary>
/// NorroTia's own notification-area icon: its menu (<see cref="TrayMenuItem"/>s) opens the launcher
/// and the settings, shows or hides the desktop widgets, offers the legacy-root notice again while it
/// applies, and quits the program.
/// </summary>
public partial class App
{
    private const int NotifyCallbackMessage = 0x8001; // WM_APP + 1
    private const int WmLButtonUp = 0x0202;
    private const int WmRButtonUp = 0x0205;
    private const uint NotifyModify = 1; // NIM_MODIFY
    private const uint NotifyInfo = 0x10; // NIF_INFO

    private readonly List<TrayMenuItem> _notifyMenu = [];
    private TrayMenuItem? _widgetsMenuItem;
    private TrayMenuItem? _legacyRootNoticeMenuItem;
    private HwndSource? _notifySource;
    private nint _notifyIcon;
    private uint _taskbarCreatedMessage;

    private void StartNotifyIcon()
    {
        _widgetsMenuItem = new TrayMenuItem("隐藏桌面组件", () => SetWidgetsVisible(_widgetsHidden));
        _legacyRootNoticeMenuItem = new TrayMenuItem("屏幕提示", ShowLegacyRootNotice);
        _notifyMenu.AddRange(
        [
            // Opens the launcher after the menu has closed, so the panel is the window in front.
            new TrayMenuItem(Core.Models.UserFacingTerms.FindByKey(Core.Models.UserFacingTerms.LauncherKey)!.DisplayText, () => Dispatcher.BeginInvoke(() =>
            {
                if (_launcherPanel is null)
                    ShowLauncherPanel(null);
            })),
            new TrayMenuItem("设置", () => OpenSettings()),
            _widgetsMenuItem,
            _legacyRootNoticeMenuItem,
            new TrayMenuItem(string.Empty, static () => { }, isSeparator: true),
            // Quits after the menu's message returns: Stop removes this icon and its window.
            new TrayMenuItem("退出 NorroTia", () => Dispatcher.BeginInvoke(() =>
            {
                Stop();
                Shutdown();
            }))
        ]);
        // A hidden top-level window (not message-only) also hears Explorer's TaskbarCreated broadcast.
        _notifySource = new HwndSource(new HwndSourceParameters("NorroTia") { Width = 0, Height = 0, WindowStyle = 0 });
        _notifySource.AddHook(OnNotifyMessage);
        _taskbarCreatedMessage = NativeMethods.RegisterWindowMessageW("TaskbarCreated");
        var resource = GetResourceStream(new Uri("pack://application:,,,/src/Assets/NorroTiaMark.png"));
        using (var stream = resource.Stream)
        {
            var png = new byte[stream.Length];
            stream.ReadExactly(png);
            _notifyIcon = NativeMethods.CreateIconFromResourceEx(png, (uint)png.Length, true, 0x00030000, 0, 0, 0);
        }
        AddNotifyIcon();
    }

    private void AddNotifyIcon()
    {
        var data = NotifyIconData(NativeMethods.NifMessage | NativeMethods.NifIcon | NativeMethods.NifTip);
        if (!NativeMethods.Shell_NotifyIconW(NativeMethods.NimAdd, ref data))
            StartupLog.Write("通知区域图标添加失败");
    }

    private NativeMethods.NotifyIconData NotifyIconData(uint flags) => new()
    {
        Size = System.Runtime.InteropServices.Marshal.SizeOf<NativeMethods.NotifyIconData>(),
        Window = _notifySource!.Handle,
        Flags = flags,
        CallbackMessage = NotifyCallbackMessage,
        Icon = _notifyIcon,
        Tip = "NorroTia",
        Info = string.Empty,
        InfoTitle = string.Empty
    };

    private nint OnNotifyMessage(nint window, int message, nint wParam, nint lParam, ref bool handled)
    {
        if (message == NotifyCallbackMessage && (int)lParam is WmLButtonUp or WmRButtonUp)
        {
            handled = true;
            ShowNotifyMenu(window);
        }
        else if ((uint)message == _taskbarCreatedMessage)
        {
            // Explorer restarted: its notification area starts empty, its taskbar has lost the mode.
            AddNotifyIcon();
            CheckTaskbarMode("资源管理器已重启");
        }
        return 0;
    }

    /// <summary>A balloon from this icon, for news the user should see (the taskbar full hide's).</summary>
    private void ShowNotifyBalloon(string title, string text)
    {
        if (_notifySource is null) return;
        var data = NotifyIconData(NotifyInfo);
        data.InfoTitle = title;
        data.Info = text;
        NativeMethods.Shell_NotifyIconW(NotifyModify, ref data);
    }

    private void ShowNotifyMenu(nint window)
    {
        _widgetsMenuItem!.Text = _widgetsHidden ? "显示桌面组件" : "隐藏桌面组件";
        _legacyRootNoticeMenuItem!.Visible = IsLegacyRootNoticeInTray();
        var items = _notifyMenu.Where(item => item.Visible).ToList();
        var menu = NativeMethods.CreatePopupMenu();
        try
        {
            for (var index = 0; index < items.Count; index++)
                NativeMethods.AppendMenuW(menu, items[index].IsSeparator ? NativeMethods.MfSeparator : NativeMethods.MfString,
                    index + 1, items[index].IsSeparator ? null : items[index].Text);
            DockNativeMethods.GetCursorPos(out var cursor);
            // The menu closes on a click elsewhere only while its owner is in the foreground.
            DockNativeMethods.SetForegroundWindow(window);
            var chosen = NativeMethods.TrackPopupMenuEx(menu,
                NativeMethods.TpmRightButton | NativeMethods.TpmNoNotify | NativeMethods.TpmReturnCmd, cursor.X, cursor.Y, window, 0);
            DockNativeMethods.PostMessageW(window, 0, 0, 0);
            if (chosen > 0)
                items[chosen - 1].PerformClick();
        }
        finally
        {
            NativeMethods.DestroyMenu(menu);
        }
    }

    private void StopNotifyIcon()
    {
        if (_notifySource is null) return;
        var data = NotifyIconData(0);
        NativeMethods.Shell_NotifyIconW(NativeMethods.NimDelete, ref data);
        NativeMethods.DestroyIcon(_notifyIcon);
        _notifySource.Dispose();
        _notifySource = null;
    }
}
