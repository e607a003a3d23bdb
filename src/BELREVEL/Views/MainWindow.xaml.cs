/*
 * Hosts the main window and lets it hide to the system tray instead of closing when the settings
 * ask for it. The constructor builds or removes the tray icon from the current setting and does so
 * again each time the settings page raises its tray preference event. Once the native handle
 * exists, a message hook restores the window on the app's registered show message and re-clamps
 * its size on display or DPI changes. Closing either hides the window, or tears down the tray icon
 * and stops the home page.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using BELREVEL.Models;
using BELREVEL.Services;
using BELREVEL.ViewModels;
using DrawingIcon = System.Drawing.Icon;
using Forms = System.Windows.Forms;

namespace BELREVEL.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Win32 message ids for WM_DISPLAYCHANGE and WM_DPICHANGED, both of which can shrink the
    /// usable work area.
    /// </summary>
    private const int WmDisplayChange = 0x007E;
    private const int WmDpiChanged = 0x02E0;
    private readonly AppSettings _settings;
    private readonly FileLogger _logger;
    private readonly MainViewModel _viewModel;
    private Forms.NotifyIcon? _trayIcon;
    private Forms.ContextMenuStrip? _trayMenu;
    private DrawingIcon? _trayIconImage;
    /// <summary>
    /// Set only by ExitFromTray, so the Closing handler lets the window really close instead of
    /// hiding it.
    /// </summary>
    private bool _exitRequested;
    private HwndSource? _windowSource;

    public MainWindow(MainViewModel viewModel, AppSettings settings, FileLogger logger)
    {
        InitializeComponent();
        DataContext = viewModel;
        _viewModel = viewModel;
        _settings = settings;
        _logger = logger;
        viewModel.SettingsPage.TrayPreferenceChanged += (_, _) => UpdateTrayIcon();
        UpdateTrayIcon();
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        // The window handle exists only from this point, so the hook is attached here rather than
        // in the constructor.
        ClampWindowSizeToWorkArea();
        _windowSource = HwndSource.FromHwnd(new WindowInteropHelper(this).Handle);
        _windowSource?.AddHook(WindowMessageHook);
    }

    private nint WindowMessageHook(nint hwnd, int message, nint wParam, nint lParam, ref bool handled)
    {
        // A zero value would match message 0, so the show message is checked only when it is
        // nonzero.
        if (App.ShowMainWindowMessage != 0 && message == (int)App.ShowMainWindowMessage)
        {
            // BeginInvoke defers the restore until the hook has returned.
            Dispatcher.BeginInvoke(new Action(RestoreFromTray));
            handled = true;
        }
        else if (message == WmDisplayChange || message == WmDpiChanged)
        {
            Dispatcher.BeginInvoke(new Action(ClampWindowSizeToWorkArea));
        }

        return IntPtr.Zero;
    }

    private void MainWindow_OnClosing(object? sender, CancelEventArgs e)
    {
        // The close button also ends up here, so in tray mode it hides the window rather than
        // closing it.
        if (!_exitRequested && _settings.MinimizeToTrayOnClose)
        {
            e.Cancel = true;
            Hide();
            _logger.Info("主窗口已隐藏至系统托盘。");
            return;
        }

        DisposeTrayIcon();
        _viewModel.HomePage.StopForExit();
        _logger.Info("程序窗口正在关闭。");
    }

    private void MinimizeButton_OnClick(object sender, RoutedEventArgs e)
    {
        WindowState = WindowState.Minimized;
    }

    private void TitleBar_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ClickCount == 1 && e.LeftButton == MouseButtonState.Pressed)
        {
            DragMove();
        }
    }

    private void WindowContent_OnSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Collapsed sizes are skipped, since a clip rectangle needs a positive size.
        if (e.NewSize.Width <= 0 || e.NewSize.Height <= 0)
        {
            return;
        }

        // For example, 800x600 content is clipped to an 800x600 rectangle with 14-unit rounded
        // corners.
        WindowContent.Clip = new RectangleGeometry(new Rect(0, 0, e.NewSize.Width, e.NewSize.Height), 14, 14);
    }

    private void CloseButton_OnClick(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void UpdateTrayIcon()
    {
        if (!_settings.MinimizeToTrayOnClose)
        {
            DisposeTrayIcon();
            return;
        }

        // Repeated calls keep the existing icon, so no second tray icon is added.
        if (_trayIcon is not null) return;
        _trayMenu = new Forms.ContextMenuStrip();
        _trayMenu.Items.Add("显示 BELREVEL 主界面", image: null, (_, _) => Dispatcher.Invoke(RestoreFromTray));
        _trayMenu.Items.Add(new Forms.ToolStripSeparator());
        _trayMenu.Items.Add("退出 BELREVEL", image: null, (_, _) => Dispatcher.Invoke(ExitFromTray));

        _trayIcon = new Forms.NotifyIcon
        {
            Text = "BELREVEL 游戏加速器"
        };
        _trayIconImage = DrawingIcon.ExtractAssociatedIcon(Process.GetCurrentProcess().MainModule!.FileName!);
        // Falls back to the generic application icon when no icon can be extracted from the
        // executable.
        _trayIcon.Icon = _trayIconImage ?? SystemIcons.Application;
        _trayIcon.ContextMenuStrip = _trayMenu;
        _trayIcon.Visible = true;
        _trayIcon.DoubleClick += (_, _) => Dispatcher.Invoke(RestoreFromTray);
        _logger.Info("系统托盘图标已启用。");
    }

    private void RestoreFromTray()
    {
        Show();
        WindowState = WindowState.Normal;
        ClampWindowSizeToWorkArea();
        Activate();
    }

    private void ClampWindowSizeToWorkArea()
    {
        Rect workArea = SystemParameters.WorkArea;
        if (workArea.Width <= 0 || workArea.Height <= 0)
        {
            return;
        }

        // With a 1920x1040 work area the limits become 1280x900; with 1024x700 they become
        // 1024x700. In neither case do they go below MinWidth or MinHeight.
        MaxWidth = Math.Max(MinWidth, Math.Min(1280, workArea.Width));
        MaxHeight = Math.Max(MinHeight, Math.Min(900, workArea.Height));

        if (Width > MaxWidth)
        {
            Width = MaxWidth;
        }

        if (Height > MaxHeight)
        {
            Height = MaxHeight;
        }
    }

    private void ExitFromTray()
    {
        // Must be set before Shutdown, because Shutdown closes the window and fires the Closing
        // handler.
        _exitRequested = true;
        _viewModel.HomePage.StopForExit();
        DisposeTrayIcon();
        Application.Current.Shutdown();
    }

    private void DisposeTrayIcon()
    {
        // Returns early when there is no icon, so calling this from both exit paths is harmless.
        if (_trayIcon is null) return;
        _trayIcon.Visible = false;
        _trayIcon.Dispose();
        _trayIcon = null;
        _trayIconImage?.Dispose();
        _trayIconImage = null;
        _trayMenu?.Dispose();
        _trayMenu = null;
        _logger.Info("系统托盘图标已停用。");
    }
}
