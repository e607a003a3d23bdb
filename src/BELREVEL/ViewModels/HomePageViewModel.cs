/*
 * Runs the home page's connect and disconnect button for a server session that starts a local
 * Mihomo core. A toggle either stops the active session, or syncs routes, opens a session with the
 * API, fetches its config and starts the core, retrying once on a retryable startup failure. The
 * toggle and the 60-second heartbeat share the _busy flag, so only one runs at a time and the
 * command is disabled while it is set. The heartbeat reports usage while a session exists and
 * tears the connection down on any failure. StopAsync and StopForExit both stop the core, read
 * final usage and end the server session, but only StopAsync updates the page text.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using BELREVEL.Services;

namespace BELREVEL.ViewModels;

public sealed class HomePageViewModel : PageViewModel
{
    private readonly FileLogger _logger;
    private readonly BelrevelApiClient _api;
    private readonly MihomoManager _core;
    private readonly DispatcherTimer _heartbeat;
    /// <summary>
    /// A non-null id marks an active connection: the toggle uses it to choose between stopping and
    /// starting, and the heartbeat does nothing while it is null.
    /// </summary>
    private string? _sessionId;
    private string _noticeMessage = "";
    private Visibility _noticeVisibility = Visibility.Collapsed;
    private string _connectionStatus = "未连接";
    private Brush _connectionBrush = new SolidColorBrush(Color.FromRgb(115, 127, 144));
    private string _currentNode = "未连接";
    private string _actionLabel = "开始连接";
    private bool _busy;
    /// <summary>
    /// Holds the refresh still in flight, so the constructor's background refresh and a toggle that
    /// overlap share one request instead of sending two.
    /// </summary>
    private Task<bool>? _routeRefreshTask;
    private string _selectedRegion = "jp";

    public HomePageViewModel(FileLogger logger, BelrevelApiClient api, MihomoManager core, ObservableCollection<RouteOption> routeOptions)
        : base("连接中心", "选择加速地区，一键开启连接")
    {
        _logger = logger;
        _api = api;
        _core = core;
        RouteOptions = routeOptions;
        // The command is enabled only while _busy is false, so every place that changes _busy also
        // calls NotifyCanExecuteChanged to update the button.
        RequestConnectionCommand = new RelayCommand(async () => await ToggleConnectionAsync(), () => !_busy);
        _heartbeat = new DispatcherTimer { Interval = TimeSpan.FromSeconds(60) };
        _heartbeat.Tick += async (_, _) => await HeartbeatAsync();

        // 首页线路按钮关联账号页的所有可用线路，并默认选择日本专线（jp）
        if (_api.HasToken && Application.Current is not null)
        {
            // Queued at Background priority on the UI dispatcher, so the refresh runs after
            // construction finishes. It is skipped when no token exists or no Application is
            // running.
            _ = Application.Current.Dispatcher.BeginInvoke(
                DispatcherPriority.Background,
                new Action(async () => await RefreshRoutesAsync()));
        }
    }

    public ObservableCollection<RouteOption> RouteOptions { get; private set; }

    public string SelectedRegion
    {
        get => _selectedRegion;
        set => SetProperty(ref _selectedRegion, value);
    }

    public string ConnectionStatus
    {
        get => _connectionStatus;
        private set => SetProperty(ref _connectionStatus, value);
    }

    public Brush ConnectionBrush
    {
        get => _connectionBrush;
        private set => SetProperty(ref _connectionBrush, value);
    }

    public string CurrentNode
    {
        get => _currentNode;
        private set => SetProperty(ref _currentNode, value);
    }

    public string ActionLabel
    {
        get => _actionLabel;
        private set => SetProperty(ref _actionLabel, value);
    }

    public string NoticeMessage
    {
        get => _noticeMessage;
        private set => SetProperty(ref _noticeMessage, value);
    }

    public Visibility NoticeVisibility
    {
        get => _noticeVisibility;
        private set => SetProperty(ref _noticeVisibility, value);
    }

    public RelayCommand RequestConnectionCommand { get; private set; }

    private async Task ToggleConnectionAsync()
    {
        string stage;
        Exception? error = null;
        if (_busy)
        {
            return;
        }

        _busy = true;
        RequestConnectionCommand.NotifyCanExecuteChanged();
        try
        {
            // With a session active the button acts as stop; StopAsync's cleanup result is not
            // used on this path.
            if (_sessionId is not null) { await StopAsync(); return; }

            stage = "授权请求";
            try
            {
                if (!_api.HasToken)
                {
                    throw new InvalidOperationException("请先到账户页兑换卡密并刷新授权状态。");
                }

                stage = "线路同步";
                var routesAvailable = await RefreshRoutesAsync();
                // If the sync fails, the region check is skipped and the session request still
                // goes ahead with SelectedRegion; only a successful sync can reject a region.
                if (routesAvailable)
                {
                    var selectedRoute = RouteOptions.FirstOrDefault(route => route.Id == SelectedRegion);
                    // The pattern matches both a missing route and one with Available false. For
                    // example, SelectedRegion "jp" with no "jp" entry shows the notice and
                    // returns, and the finally block still clears _busy.
                    if (selectedRoute is not { Available: true })
                    {
                        NoticeMessage = "所选地区当前暂无可用线路，请切换地区后重试。";
                        NoticeVisibility = Visibility.Visible;
                        return;
                    }
                }
                SetStatus("授权中", Brushes.DodgerBlue);
                ActionLabel = "授权中…";
                stage = "授权请求";
                var session = await _api.BeginSessionAsync(SelectedRegion);
                _sessionId = session.SessionId;
                // A blank node name falls back to the region label; Node "" with Region "us" shows
                // "美国".
                CurrentNode = string.IsNullOrWhiteSpace(session.Node) ? RegionLabel(session.Region) : session.Node;
                SetStatus("连接中", Brushes.DodgerBlue);
                ActionLabel = "连接中…";

                stage = "配置获取";
                var config = await _api.GetConfigAsync(session.Ticket);
                stage = "线路连接";
                // The retry runs after the catch block has exited, so a second failure reaches the
                // outer handler with stage still set to "线路连接".
                var retryAttempted = false;
                try
                {
                    // The first attempt logs stages through ConnectionStage and the retry through
                    // RetryStage, which keeps the two attempts apart in the log.
                    await _core.StartAsync(config.Config, config.ControllerSecret, ConnectionStage);
                }
                catch (InvalidOperationException exception)
                {
                    // 首次建立专用 TUN 时偶发未就绪；此时同一份配置仍然有效，重试一次即可。
                    if (!MihomoManager.IsRetryableStartupFailure(exception)) { throw; }
                    _logger.Warning("专用网络通道首次初始化未就绪，内核已清理，将自动重试一次。");
                    retryAttempted = true;
                }
                if (retryAttempted)
                {
                    SetStatus("连接中", Brushes.DodgerBlue);
                    ActionLabel = "正在重试…";
                    NoticeMessage = "网络通道正在重新初始化，请稍候…";
                    NoticeVisibility = Visibility.Visible;
                    // Waits three seconds, then starts again with the same config and secret.
                    await Task.Delay(TimeSpan.FromSeconds(3));
                    await _core.StartAsync(config.Config, config.ControllerSecret, RetryStage);
                }
                SetStatus("已连接", new SolidColorBrush(Color.FromRgb(27, 122, 88)));
                ActionLabel = "停止连接";
                NoticeMessage = $"专用通道已开启。仅 VRChat.exe 走{CurrentNode}，其他应用直连。";
                NoticeVisibility = Visibility.Visible;
                _heartbeat.Start();
                _logger.Info("授权通过，连接已建立。");
            }
            catch (Exception exception)
            {
                error = exception;
            }
            if (error is not null)
            {
                _logger.Warning($"连接请求阶段“{stage}”失败（{CurrentNode}）：{error.GetType().Name}");
                string? cleanupError = null;
                // Cleanup runs even if no session was opened yet, which also resets the button
                // label and node. If StopAsync throws, the exception type name is treated as the
                // cleanup error.
                try { cleanupError = await StopAsync(); }
                catch (Exception cleanup) { cleanupError = cleanup.GetType().Name; _logger.Warning("连接清理失败：" + cleanupError); }
                SetStatus("连接失败", Brushes.IndianRed);
                // Only a failure in the core-start stage shows the exception's own message; the
                // other stages show fixed text. StopAsync may have set "未连接" just before, and the
                // failure status set above replaces it.
                NoticeMessage = stage == "线路同步" ? "线路状态暂时无法同步，请检查网络后重试。" :
                    stage == "授权请求" ? "授权未能完成，请检查卡密状态或网络后重试。" :
                    stage == "配置获取" ? "线路配置获取失败，请检查网络后重试。" :
                    stage == "线路连接" ? error.Message :
                    "连接未能完成，本次连接已关闭。请稍后重试或切换地区。";
                if (cleanupError is not null) NoticeMessage += " 网络路由清理未能确认；请重试停止连接，若网络仍异常请重启电脑。";
                NoticeVisibility = Visibility.Visible;
            }
        }
        finally
        {
            _busy = false; RequestConnectionCommand.NotifyCanExecuteChanged();
        }
    }

    private void SetStatus(string text, Brush color)
    {
        ConnectionStatus = text;
        ConnectionBrush = color;
    }

    private Task<bool> RefreshRoutesAsync()
    {
        // Only an unfinished task is reused; a completed one is replaced by a fresh request, so
        // route results are never cached.
        if (_routeRefreshTask is not null && !_routeRefreshTask.IsCompleted)
        {
            return _routeRefreshTask;
        }

        _routeRefreshTask = RefreshRoutesCoreAsync();
        return _routeRefreshTask;
    }

    private async Task<bool> RefreshRoutesCoreAsync()
    {
        if (!_api.HasToken)
        {
            return false;
        }

        try
        {
            var response = await _api.RoutesAsync();
            if (response.Routes is null)
            {
                return false;
            }

            // Null entries and the "auto" route are dropped before the list is merged into
            // RouteOptions.
            var routes = response.Routes.Where(route => route is not null && route.Id != "auto").ToList();
            AccountPageViewModel.SynchronizeRoutes(RouteOptions, routes);
            _logger.Info("首页已同步可用地区：" + string.Join(" / ", routes.Where(route => route.Available).Select(route => route.Name)));
            return true;
        }
        catch (Exception exception)
        {
            _logger.Warning("首页线路同步失败：" + exception.GetType().Name);
            return false;
        }
    }

    private async Task HeartbeatAsync()
    {
        // A tick that arrives during a toggle or with no session is simply dropped, not queued.
        if (_busy || _sessionId is null)
        {
            return;
        }

        _busy = true;
        RequestConnectionCommand.NotifyCanExecuteChanged();
        string? fatalError = null;
        try
        {
            if (!_core.IsRunning)
            {
                throw new InvalidOperationException("Mihomo 内核已意外退出。");
            }

            var usage = _core.ReadUsage();
            await _api.HeartbeatAsync(_sessionId, usage.Uploaded, usage.Downloaded);
        }
        catch (Exception exception)
        {
            _logger.Warning("会话心跳失败：" + exception.GetType().Name);
            // Any failure, whether the core has exited or the heartbeat request failed, sets
            // fatalError, and that ends the connection below.
            fatalError = exception is InvalidOperationException
                ? exception.Message
                : "授权续期失败，连接状态无法确认。";
        }
        finally
        {
            _busy = false;
            RequestConnectionCommand.NotifyCanExecuteChanged();
        }

        // The teardown runs after the finally block has already cleared _busy.
        if (fatalError is not null)
        {
            var cleanupError = await StopAsync();
            SetStatus("连接失败", Brushes.IndianRed);
            NoticeMessage = "连接状态无法确认，BELREVEL 已停止本次连接并尝试关闭专用网络通道。";
            if (cleanupError is not null) NoticeMessage += " 网络路由清理未能确认；若网络仍异常请重启电脑。";
            NoticeVisibility = Visibility.Visible;
        }
    }

    private async Task<string?> StopAsync()
    {
        // The timer is stopped first, so no tick can start a heartbeat during teardown.
        _heartbeat.Stop();
        string? cleanupError = null;
        UsageTotals usage;
        // Usage is read before stopping as a fallback, then read again after a successful Stop. If
        // Stop throws, the pre-stop totals, or a default UsageTotals if that read failed too, are
        // reported.
        try { usage = _core.ReadUsage(); }
        catch (Exception exception) { usage = new UsageTotals(); _logger.Warning("清理期间读取用量失败：" + exception.GetType().Name); }
        try
        {
            _core.Stop();
            usage = _core.ReadUsage();
        }
        catch (Exception stopException)
        {
            cleanupError = stopException.GetType().Name;
            _logger.Warning("内核或 TUN 清理失败：" + cleanupError);
        }
        // The id is cleared before the await, so a heartbeat or toggle that runs during
        // EndSessionAsync sees no session.
        var sessionId = _sessionId;
        _sessionId = null;
        ActionLabel = "开始连接";
        CurrentNode = "未连接";
        if (sessionId is not null)
        {
            // A failed end-of-session report is only logged and does not count as a cleanup error.
            try { await _api.EndSessionAsync(sessionId, usage.Uploaded, usage.Downloaded); }
            catch (Exception exception) { _logger.Warning("会话结束上报失败：" + exception.GetType().Name); }
        }
        if (cleanupError is not null)
        {
            SetStatus("连接失败", Brushes.IndianRed);
            NoticeMessage = "BELREVEL 已停止，但未能确认 TUN 路由已关闭。请重试停止连接；若网络仍异常，请重启电脑恢复路由。";
            NoticeVisibility = Visibility.Visible;
        }
        else if (ConnectionStatus != "连接失败")
        {
            SetStatus("未连接", Brushes.SlateGray);
            NoticeMessage = "连接已停止。";
            NoticeVisibility = Visibility.Visible;
        }
        _logger.Info("本地加速已停止。");
        return cleanupError;
    }

    /// <summary>程序退出时主动释放 TUN/路由并上报用量。</summary>
    public void StopForExit()
    {
        // Follows the same order as StopAsync, timer then usage then core then session, but runs
        // synchronously and leaves the UI alone.
        _heartbeat.Stop();
        UsageTotals usage;
        try { usage = _core.ReadUsage(); }
        catch (Exception exception) { usage = new UsageTotals(); _logger.Warning("程序退出时读取用量失败：" + exception.GetType().Name); }
        try
        {
            _core.Stop();
            usage = _core.ReadUsage();
        }
        catch (Exception exception) { _logger.Warning("程序退出时内核或网络通道清理失败：" + exception.GetType().Name); }

        // 退出时不弹窗等待；给服务器极短时间确认结束。
        if (_sessionId is not null)
        {
            // Wait blocks the caller for at most three seconds. The session id is cleared whether
            // or not the report finished, and a faulted task surfaces as an AggregateException
            // that the catch logs.
            try { _api.EndSessionAsync(_sessionId, usage.Uploaded, usage.Downloaded).Wait(3000); }
            catch (Exception exception) { _logger.Warning("程序退出时上报用量失败：" + exception.GetType().Name); }
            _sessionId = null;
        }
    }

    /// <summary>
    /// Any region other than the three known codes, including null, shows "未连接".
    /// </summary>
    private static string RegionLabel(string? region) => region switch
    {
        "jp" => "日本",
        "us" => "美国",
        "eu" => "欧洲",
        _ => "未连接"
    };

    /// <summary>内核启动各阶段写入普通日志。</summary>
    private void ConnectionStage(string stage)
    {
        _logger.Info("连接阶段：" + stage);
    }

    /// <summary>首次初始化失败后再次启动内核时的阶段日志。</summary>
    private void RetryStage(string stage)
    {
        _logger.Info("重试连接阶段：" + stage);
    }
}
