/*
 * Backs the account page: it redeems a card code and refreshes license status through the API
 * client, then shows the plan, the expiry time and a remaining-time summary, and syncs a shared
 * list of route options. Both commands go through one busy flag, so only one server call runs at a
 * time, and both finish through LoadStatusAsync. Between refreshes, a one-minute timer counts down
 * the remaining seconds held locally.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using BELREVEL.Services;

namespace BELREVEL.ViewModels;

public sealed class AccountPageViewModel : PageViewModel
{
    private readonly BelrevelApiClient _api;
    private readonly FileLogger _logger;
    /// <summary>
    /// Recounts the remaining time once a minute and runs only while the license is active.
    /// </summary>
    private readonly DispatcherTimer _remainingTimer;
    private string _cardCode = "";
    private string _status = "尚未兑换卡密";
    private string _licenseName = "未授权";
    private string _remainingSummary = "请先兑换卡密";
    private bool _busy;
    /// <summary>
    /// Set from the server's value, then lowered by one timer interval on each UpdateRemaining
    /// call.
    /// </summary>
    private long _remainingSeconds;

    public AccountPageViewModel(
        BelrevelApiClient api,
        FileLogger logger,
        ObservableCollection<RouteOption> routeOptions)
        : base("账户与卡密", "兑换卡密，服务器确认授权有效期与当前可用地区")
    {
        _api = api;
        _logger = logger;
        RouteOptions = routeOptions;
        RedeemCommand = new RelayCommand(async () => await RedeemAsync(), () => !_busy);
        RefreshCommand = new RelayCommand(async () => await RefreshAsync(), () => !_busy);
        _remainingTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
        _remainingTimer.Tick += (_, _) => UpdateRemaining();

        // With a saved token, the first status load is queued at background priority, so the
        // constructor never waits on the network.
        if (_api.HasToken)
        {
            Status = "正在从服务器同步本机授权…";
            Application.Current.Dispatcher.BeginInvoke(
                DispatcherPriority.Background,
                new Action(async () => await RefreshAsync()));
        }
    }

    public ObservableCollection<RouteOption> RouteOptions { get; }

    public string CardCode
    {
        get => _cardCode;
        set => SetProperty(ref _cardCode, value);
    }

    public string Status
    {
        get => _status;
        private set => SetProperty(ref _status, value);
    }

    public string LicenseName
    {
        get => _licenseName;
        private set => SetProperty(ref _licenseName, value);
    }

    public string RemainingSummary
    {
        get => _remainingSummary;
        private set => SetProperty(ref _remainingSummary, value);
    }

    public RelayCommand RedeemCommand { get; }
    public RelayCommand RefreshCommand { get; }

    public static ObservableCollection<RouteOption> CreateInitialRoutes() =>
        new()
        {
            new RouteOption { Id = "us", Name = "美国", Available = false },
            new RouteOption { Id = "jp", Name = "日本", Available = false },
            new RouteOption { Id = "eu", Name = "欧洲", Available = false }
        };

    /// <summary>
    /// Updates target in place, so items already bound to the UI keep their identity. Nulls and the
    /// "auto" id are dropped, existing ids missing from the incoming list are marked unavailable
    /// rather than removed, and new ids are appended. Example: target us/jp/eu with incoming jp and
    /// kr leaves us and eu unavailable, updates jp and adds kr.
    /// </summary>
    public static void SynchronizeRoutes(
        ObservableCollection<RouteOption> target,
        IEnumerable<RouteOption> incomingRoutes)
    {
        var routes = incomingRoutes.Where(route => route is not null && route.Id != "auto").ToList();
        foreach (var existing in target.ToList())
        {
            var route = routes.FirstOrDefault(item => item.Id == existing.Id);
            if (route is null)
            {
                existing.Available = false;
                continue;
            }

            existing.Name = route.Name;
            existing.Available = route.Available;
            existing.Region = route.Region;
            existing.Multiplier = route.Multiplier;
        }

        // The filter re-checks target lazily as items are added, so an id repeated in the incoming
        // list is added once.
        foreach (var route in routes.Where(route => !target.Any(existing => existing.Id == route.Id)))
        {
            target.Add(route);
        }
    }

    private async Task RedeemAsync()
    {
        // Repeats the CanExecute check because the command can also be invoked directly.
        if (_busy)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(CardCode))
        {
            Status = "请输入卡密。";
            return;
        }

        SetBusy(true);
        Status = "正在向服务器验证卡密…";
        try
        {
            // The result is discarded, and success is confirmed by reloading the status.
            _ = await _api.RedeemAsync(CardCode);
            CardCode = "";
            await LoadStatusAsync("卡密已激活。");
            _logger.Info("卡密兑换成功。");
        }
        catch (Exception ex)
        {
            // Only InvalidOperationException messages reach the user, while the log records just
            // the exception type name.
            Status = ex is InvalidOperationException ? ex.Message : "兑换失败，请稍后再试。";
            _logger.Warning("卡密兑换失败：" + ex.GetType().Name);
        }
        finally
        {
            SetBusy(false);
        }
    }

    private async Task RefreshAsync()
    {
        if (_busy)
        {
            return;
        }

        SetBusy(true);
        Status = "正在刷新授权信息…";
        try
        {
            await LoadStatusAsync("状态已从服务器刷新。");
        }
        catch (Exception ex)
        {
            Status = ex is InvalidOperationException ? ex.Message : "无法读取授权状态，请检查网络。";
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Errors from MeAsync propagate to the calling command. A route-fetch failure is caught here,
    /// so the license details still display.
    /// </summary>
    private async Task LoadStatusAsync(string prefix)
    {
        var me = await _api.MeAsync();
        LicenseName = PlanName(me.Plan);
        // Inactive licenses start from zero, so UpdateRemaining shows them as expired or
        // unredeemed.
        _remainingSeconds = me.Active ? me.RemainingSeconds : 0;
        UpdateRemaining();
        if (me.Active) _remainingTimer.Start(); else _remainingTimer.Stop();
        // ExpiresAt is read as Unix seconds and shown in local time.
        var expiresAt = DateTimeOffset.FromUnixTimeSeconds(me.ExpiresAt)
            .ToLocalTime()
            .ToString("yyyy-MM-dd HH:mm");
        string routeStatus;
        try
        {
            var routes = await _api.RoutesAsync();
            if (routes.Routes is not null)
            {
                SynchronizeRoutes(RouteOptions, routes.Routes);
            }
            routeStatus = " 已同步线路：" + string.Join(" / ", RouteOptions.Select(route => route.DisplayName));
        }
        catch (Exception)
        {
            routeStatus = " 线路状态暂未同步，请稍后刷新。";
        }
        Status = prefix + " " + (me.Active
            ? LicenseName + "有效"
            : LicenseName + "已到期") + "，到期时间：" + expiresAt + "。" + routeStatus;
    }

    /// <summary>
    /// Example: 90000 seconds shows 1 day 1 hour, while 5400 seconds rounds up to 2 hours. A value
    /// under one day shows at least 1 hour.
    /// </summary>
    private void UpdateRemaining()
    {
        if (_remainingSeconds <= 0)
        {
            RemainingSummary = LicenseName == "未授权" ? "请先兑换卡密" : "已到期";
            _remainingTimer.Stop();
            return;
        }
        var span = TimeSpan.FromSeconds(_remainingSeconds);
        RemainingSummary = span.TotalDays >= 1
            ? "剩余 " + (int)span.TotalDays + "天 " + span.Hours + "小时"
            : "剩余 " + Math.Max(1, (int)Math.Ceiling(span.TotalHours)) + "小时";
        // Decrements after display, so each tick shows the value before subtracting 60 seconds.
        _remainingSeconds = Math.Max(0, _remainingSeconds - (long)_remainingTimer.Interval.TotalSeconds);
    }

    /// <summary>
    /// Raising CanExecuteChanged on both commands lets bound controls disable themselves during a
    /// call.
    /// </summary>
    private void SetBusy(bool value)
    {
        _busy = value;
        RedeemCommand.NotifyCanExecuteChanged();
        RefreshCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Any plan value other than "trial" maps to the full card name.
    /// </summary>
    private static string PlanName(string plan) => plan == "trial" ? "体验卡" : "正式卡";
}
