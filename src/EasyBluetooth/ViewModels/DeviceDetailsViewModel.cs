/*
 * Backs a device's battery-details window: it reads battery samples for the bound device and
 * selected time range from the history cache, then fills bindable text, arrow and visibility
 * properties. Changing the device, the range index, a custom bound while the custom range is
 * selected, or the device's restriction flag starts RefreshAsync without awaiting it. Each refresh
 * takes a new request number and drops its result if another refresh or InvalidatePendingRefresh
 * has bumped the counter by the time it resumes. UpdateCards then splits the work: VIP sessions
 * get statistics from the samples and the estimator, while others get member-only placeholders.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI;

using EasyBluetooth.Models;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using Core;
using Localization2;
using App.Controls;

namespace EasyBluetooth.ViewModels;

/// <summary>
/// 设备详情 ViewModel（MVVM）。
/// </summary>
public class DeviceDetailsViewModel : ObservableObject
{
    private static string L(string key) => Localizer.Translate(key);

    /// <summary>
    /// Translates the key and fills its placeholders with args through string.Format, so template
    /// keys must carry matching {0}, {1} slots.
    /// </summary>
    private static string F(string key, params object[] args) => string.Format(L(key), args);

    private readonly BatteryHistoryCache _historyService;
    private readonly BatteryEstimator _predictionService;
    /// <summary>
    /// Six-hour span that UpdateCards uses to cut the rate, estimate and trend samples from
    /// whatever range was loaded; the estimator calls pass their own six-hour span separately.
    /// </summary>
    private static readonly TimeSpan PredictionWindow = TimeSpan.FromHours(6);
    /// <summary>
    /// Generation counter for refreshes: each RefreshAsync increments it and keeps its own value,
    /// and a refresh applies its results only if the counter still matches after the await.
    /// </summary>
    private int _refreshRequestId;

    /// <summary>
    /// Starts empty and is replaced as a whole by each refresh, by the restricted state, by a
    /// failure or by release.
    /// </summary>
    private IReadOnlyList<BatteryHistorySample> _latestSamples = System.Array.Empty<BatteryHistorySample>();
    /// <summary>
    /// 当前 QuickPanel 已渲染窗口的电量采样，供详情窗口复用。
    /// </summary>
    public IReadOnlyList<BatteryHistorySample> LatestSamples
    {
        get => _latestSamples;
        private set => SetProperty(ref _latestSamples, value);
    }

    /// <summary>
    /// 当前绑定的设备模型。
    /// </summary>
    private DeviceModel _device;
    /// <summary>
    /// 设置/获取当前绑定的设备模型，设置时会自动刷新数据。
    /// </summary>
    public DeviceModel Device
    {
        get => _device;
        set
        {
            // Assigning the same instance does nothing, so no duplicate refresh starts.
            if (ReferenceEquals(_device, value)) return;
            // Detaches from the outgoing device first so its later changes no longer trigger
            // refreshes here.
            _device.PropertyChanged -= OnDevicePropertyChanged;
            SetProperty(ref _device, value);
            _device.PropertyChanged += OnDevicePropertyChanged;
            // Fire-and-forget refresh; failures inside RefreshAsync's try block are caught there,
            // and stale runs discard themselves through the request counter.
            _ = RefreshAsync();
        }
    }

    private void OnDevicePropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs args)
    {
        // Only restriction-flag changes trigger a reload; other device property changes leave the
        // displayed statistics as they are.
        if (args.PropertyName == nameof(DeviceModel.IsBatteryRestricted))
        {
            _ = RefreshAsync();
        }
    }

    /// <summary>
    /// 时间范围索引（对应详情窗口的时间范围按钮）。
    /// </summary>
    private int _selectedRangeIndex;
    /// <summary>
    /// 获取/设置当前选中的时间范围索引，变更时自动刷新。
    /// </summary>
    public int SelectedRangeIndex
    {
        get => _selectedRangeIndex;
        set
        {
            // SetProperty returns false when the value is unchanged, so reselecting the same range
            // does not reload.
            if (SetProperty(ref _selectedRangeIndex, value)) { _ = RefreshAsync(); }
        }
    }

    /// <summary>
    /// 自定义起始时间
    /// </summary>
    private long _customFromTicks;
    /// <summary>
    /// Holds a DateTime in ToBinary form, since RefreshAsync decodes it with FromBinary; zero or
    /// negative means no custom start.
    /// </summary>
    public long CustomFromTicks
    {
        get => _customFromTicks;
        set
        {
            // Custom bounds reload only while index 4, the custom range, is selected; otherwise
            // they are just stored for later.
            if (SetProperty(ref _customFromTicks, value) && SelectedRangeIndex == 4)
            {
                _ = RefreshAsync();
            }
        }
    }

    /// <summary>
    /// 自定义结束时间
    /// </summary>
    private long _customToTicks;
    /// <summary>
    /// Same encoding as CustomFromTicks; zero or negative leaves the custom range without an end,
    /// which is passed as null to the history query.
    /// </summary>
    public long CustomToTicks
    {
        get => _customToTicks;
        set
        {
            if (SetProperty(ref _customToTicks, value) && SelectedRangeIndex == 4)
            {
                _ = RefreshAsync();
            }
        }
    }

    /// <summary>
    /// 无数据提示的可见性。
    /// </summary>
    private Visibility _noDataVisibility = Visibility.Collapsed;
    /// <summary>
    /// 获取/设置“无数据”提示文字的可见性。
    /// </summary>
    public Visibility NoDataVisibility
    {
        get => _noDataVisibility;
        set => SetProperty(ref _noDataVisibility, value);
    }

    // 用于 XAML 绑定的简单文本属性。
    /// <summary>
    /// 预计剩余时间显示文本。
    /// </summary>
    private string _estimatedRemainingDisplay = Localizer.Translate("DeviceDetailsWindow.Value.Calculating");
    /// <summary>
    /// Starts as the localized calculating text until a refresh writes a value.
    /// </summary>
    public string EstimatedRemainingDisplay { get => _estimatedRemainingDisplay; set => SetProperty(ref _estimatedRemainingDisplay, value); }
    /// <summary>
    /// 放电速度显示文本。
    /// </summary>
    private string _dischargeRateDisplay = "-";
    public string DischargeRateDisplay { get => _dischargeRateDisplay; set => SetProperty(ref _dischargeRateDisplay, value); }
    /// <summary>
    /// 最近一次电量变化的方向箭头字符（▲/▼）。
    /// </summary>
    private string _rateArrow = string.Empty;
    public string RateArrow { get => _rateArrow; set => SetProperty(ref _rateArrow, value); }

    /// <summary>
    /// 最近一次电量变化的方向箭头画笔。
    /// </summary>
    private Brush _rateArrowBrush = new SolidColorBrush(Colors.Transparent);
    /// <summary>
    /// A transparent brush hides the arrow whenever no direction is shown.
    /// </summary>
    public Brush RateArrowBrush { get => _rateArrowBrush; set => SetProperty(ref _rateArrowBrush, value); }
    /// <summary>
    /// 电量状态显示文本。
    /// </summary>
    private string _statusDisplay = "-";
    public string StatusDisplay { get => _statusDisplay; set => SetProperty(ref _statusDisplay, value); }
    /// <summary>
    /// 上次满电（≥99%）时间显示文本（用户本地时区）。
    /// </summary>
    private string _lastFullDisplay = "-";
    public string LastFullDisplay { get => _lastFullDisplay; set => SetProperty(ref _lastFullDisplay, value); }
    /// <summary>
    /// 平均充放电趋势显示文本。
    /// </summary>
    private string _averageTrendDisplay = "-";
    public string AverageTrendDisplay { get => _averageTrendDisplay; set => SetProperty(ref _averageTrendDisplay, value); }
    /// <summary>
    /// 当前电池状态显示文本。
    /// </summary>
    private string _currentStateDisplay = "-";
    public string CurrentStateDisplay { get => _currentStateDisplay; set => SetProperty(ref _currentStateDisplay, value); }
    /// <summary>
    /// 上次电量变化显示文本。
    /// </summary>
    private string _lastChangeDisplay = "-";
    public string LastChangeDisplay { get => _lastChangeDisplay; set => SetProperty(ref _lastChangeDisplay, value); }

    /// <summary>
    /// 使用历史与预测服务初始化，并绑定一个占位设备。
    /// </summary>
    public DeviceDetailsViewModel(BatteryHistoryCache historyService, BatteryEstimator predictionService)
    {
        _historyService = historyService;
        _predictionService = predictionService;
        // A placeholder device keeps _device non-null, so the Device setter can detach from it on
        // the first assignment.
        _device = new DeviceModel
        {
            Name = "(未选择设备)",
            BatteryLevel = 0,
            DeviceId = string.Empty,
            ConnectionStatus = "UNKNOWN"
        };
        // Defaults to index 2, the last 24 hours; writing the field directly avoids starting a
        // refresh during construction.
        _selectedRangeIndex = 2;
    }

    /// <summary>
    /// 设置要在详情窗口里查看的设备数据。
    /// </summary>
    public void SetDevice(DeviceModel device)
    {
        // Rejects null before it reaches the Device setter, which subscribes to the new device's
        // events.
        Device = device ?? throw new ArgumentNullException(nameof(device));
    }

    /// <summary>
    /// 使任何进行中的异步刷新（RefreshAsync）失效。
    /// 详情页离开前调用，确保异步回调不会操作已离开的 UI。
    /// </summary>
    public void ReleaseResources()
    {
        // Invalidates first, so any refresh still awaiting history returns without writing to the
        // properties.
        InvalidatePendingRefresh();
        _device.PropertyChanged -= OnDevicePropertyChanged;
        LatestSamples = System.Array.Empty<BatteryHistorySample>();
        // Assigns the field directly rather than through Device, so no refresh starts and no
        // handler is attached to the placeholder.
        _device = new DeviceModel
        {
            Name = "(Disposed)",
            BatteryLevel = 0,
            DeviceId = string.Empty,
            ConnectionStatus = "UNKNOWN"
        };
    }

    internal void InvalidatePendingRefresh()
    {
        // Bumping the counter makes the saved request number of every in-flight refresh stale.
        _ = System.Threading.Interlocked.Increment(ref _refreshRequestId);
    }

    /// <summary>
    /// 从 BatteryHistoryCache 读取真实采样数据并刷新统计信息。
    /// </summary>
    public async Task RefreshAsync()
    {
        // Takes a new request number and copies the device, range and custom bounds before any
        // await, so settings changed mid-query do not mix into this run.
        var requestId = System.Threading.Interlocked.Increment(ref _refreshRequestId);
        var deviceSnapshot = Device;
        var rangeIndex = SelectedRangeIndex;
        // FromBinary restores the stored DateTime; the DateTimeOffset constructor then uses its
        // Kind, taking the local offset for local or unspecified values and zero for UTC.
        var customFrom = CustomFromTicks > 0 ? new DateTimeOffset(DateTime.FromBinary(CustomFromTicks)) : (DateTimeOffset?)null;
        var customTo = CustomToTicks > 0 ? new DateTimeOffset(DateTime.FromBinary(CustomToTicks)) : (DateTimeOffset?)null;

        try
        {
            // Restricted devices skip the history read entirely and show the restricted text in
            // every card.
            if (deviceSnapshot?.IsBatteryRestricted == true)
            {
                LatestSamples = System.Array.Empty<BatteryHistorySample>();
                NoDataVisibility = Visibility.Visible;
                EstimatedRemainingDisplay = Localizer.Translate("DeviceDetailsWindow.Value.Restricted");
                DischargeRateDisplay = Localizer.Translate("DeviceDetailsWindow.Value.Restricted");
                RateArrow = "";
                RateArrowBrush = new SolidColorBrush(Colors.Transparent);
                StatusDisplay = Localizer.Translate("DeviceDetailsWindow.Value.Restricted");
                LastFullDisplay = Localizer.Translate("DeviceDetailsWindow.Value.Restricted");
                AverageTrendDisplay = Localizer.Translate("DeviceDetailsWindow.Value.Restricted");
                CurrentStateDisplay = Localizer.Translate("DeviceDetailsWindow.Value.Restricted");
                LastChangeDisplay = Localizer.Translate("DeviceDetailsWindow.Value.Restricted");
                return;
            }

            // Sample window range on UI thread
            var (from, to) = GetRangeByIndex(rangeIndex, customFrom, customTo);

            // Capture the UI context so the continuation resumes on the UI thread
            var samples = await _historyService
                .GetHistoryAsync(deviceSnapshot?.Name ?? string.Empty, deviceSnapshot?.DeviceId, from, to)
                .ConfigureAwait(true);

            {
                // Drops the result if a newer refresh or InvalidatePendingRefresh has run
                // meanwhile, or if the same device object became restricted during the query.
                if (requestId != _refreshRequestId || deviceSnapshot?.IsBatteryRestricted == true) return;

                _ = samples.Count; // keep variable typed/used
                LatestSamples = samples;

                // An empty result shows the no-data hint but still runs UpdateCards, where VIP
                // cards fall back to their unknown or dash texts and non-VIP cards show
                // member-only text.
                NoDataVisibility = samples.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

                UpdateCards(samples);
            }
        }
        catch (Exception)
        {
            // Show no data on error
            if (requestId != _refreshRequestId || deviceSnapshot?.IsBatteryRestricted == true) return;

            // When a still-current request fails, every card returns to its initial value and the
            // no-data hint is shown.
            LatestSamples = System.Array.Empty<BatteryHistorySample>();
            NoDataVisibility = Visibility.Visible;
            EstimatedRemainingDisplay = Localizer.Translate("DeviceDetailsWindow.Value.Calculating");
            DischargeRateDisplay = "-";
            RateArrow = "";
            RateArrowBrush = new SolidColorBrush(Colors.Transparent);
            StatusDisplay = "-";
            LastFullDisplay = "-";
            AverageTrendDisplay = "-";
            CurrentStateDisplay = "-";
            LastChangeDisplay = "-";
        }
    }

    /// <summary>
    /// 根据时间范围索引计算查询的起止时间。
    /// </summary>
    private static (DateTimeOffset from, DateTimeOffset? to) GetRangeByIndex(int index, DateTimeOffset? customFrom, DateTimeOffset? customTo)
    {
        // All preset ranges end at the current local time.
        var now = DateTimeOffset.Now;
        switch (index)
        {
            // Example: index 0 at 10:00 yields 09:00 to 10:00; indexes 1 to 3 widen this to 6
            // hours, 24 hours and 7 days.
            case 0:
                // 最近1小时
                return (now.AddHours(-1), now);
            case 1:
                // 最近6小时
                return (now.AddHours(-6), now);
            case 2:
                // 最近24小时
                return (now.AddHours(-24), now);
            case 3:
                // 最近7天
                return (now.AddDays(-7), now);
            // For the custom range, a missing start falls back to 24 hours ago and a missing end
            // stays null.
            case 4:
                // 自定义
                return (customFrom ?? now.AddHours(-24), customTo);
            // Any other index, including negatives, behaves like index 2.
            default:
                // 默认最近24小时
                return (now.AddHours(-24), now);
        }
    }

    /// <summary>
    /// Splits the loaded samples: the status card sees the whole selected range, while rate,
    /// estimate and trend use only the last six hours, sorted oldest first.
    /// </summary>
    private void UpdateCards(IReadOnlyList<BatteryHistorySample> samples)
    {
        // 根据 VIP 状态决定是否显示高级统计
        var now = DateTimeOffset.Now;
        // Example: with the 7-day range selected at 18:00, only samples from 12:00 to 18:00 reach
        // rateSamples; samples stamped later than now are excluded too.
        var from = now - PredictionWindow;
        var rateSamples = samples
            .Where(s => s.Timestamp >= from && s.Timestamp <= now)
            .OrderBy(s => s.Timestamp)
            .ToList();

        // Non-VIP sessions get placeholder texts and make no estimator calls.
        if (AuthService.IsVip)
        {
            UpdateStatusCard(samples);
            UpdateRateCard(rateSamples);
            UpdateEstimatedRemaining(rateSamples);
            UpdateTrendInfo(rateSamples);
        }
        else
        {
            // 非Vip用户：禁用高级统计功能
            UpdateStatusCardForNonVip();
            UpdateRateCardForNonVip();
            UpdateEstimatedRemainingForNonVip();
            UpdateTrendInfoForNonVip();
        }
    }

    /// <summary>
    /// 更新电量状态卡片
    /// </summary>
    private void UpdateStatusCard(IReadOnlyList<BatteryHistorySample> allSamples)
    {
        // 获取当前连接状态
        var isConnected = (Device.ConnectionStatus ?? string.Empty).Contains("CONNECTED", StringComparison.OrdinalIgnoreCase);

        // 从采样判断是否连接
        if (allSamples.Count > 0)
        {
            // Takes the last element in the order the cache returned; the device counts as
            // connected only if its status text contains CONNECTED and that sample also reports
            // connected.
            var latestSample = allSamples[allSamples.Count - 1];
            isConnected = isConnected && latestSample.IsConnected;
        }

        if (!isConnected)
        {
            StatusDisplay = Localizer.Translate("DeviceDetailsWindow.Status.NotConnected");
        }
        else
        {
            // 检查是否在充电（比较最后两个采样的电量）
            var sortedSamples = allSamples.OrderBy(s => s.Timestamp).ToList();
            // Charging is decided by the last two samples alone: 80 then 81 shows charging, while
            // 80 then 80 or 81 then 80 shows discharging.
            if (sortedSamples.Count >= 2)
            {
                int prevLevel = sortedSamples[sortedSamples.Count - 2].BatteryLevel;
                int currLevel = sortedSamples[sortedSamples.Count - 1].BatteryLevel;
                StatusDisplay = currLevel > prevLevel
                    ? Localizer.Translate("DeviceDetailsWindow.Status.Charging")
                    : Localizer.Translate("DeviceDetailsWindow.Status.Discharging");
            }
            else
            {
                StatusDisplay = Localizer.Translate("DeviceDetailsWindow.Status.Unknown");
            }
        }

        // 计算上次充满时间（99%以上）
        DateTimeOffset? lastFull = null;
        // Scans from oldest to newest and keeps the start of the latest run at 99% or more; for
        // levels 100, 100, 95, 99, 100 it keeps the timestamp of the 99.
        var sortedAllSamples = allSamples.OrderBy(s => s.Timestamp).ToList();
        for (int i = 0; i < sortedAllSamples.Count; i++)
        {
            if (sortedAllSamples[i].BatteryLevel >= 99)
            {
                bool isLast = (i == 0) || (sortedAllSamples[i - 1].BatteryLevel < 99);
                if (isLast)
                {
                    lastFull = sortedAllSamples[i].Timestamp;
                }
            }
        }

        // Shown as month-day hour:minute in local time; with no sample at 99% or above, the
        // unknown text is shown.
        LastFullDisplay = lastFull != null
            ? F("DeviceDetailsWindow.LastFull.Template", lastFull.Value.ToLocalTime().ToString("MM-dd HH:mm"))
            : L("DeviceDetailsWindow.LastFull.Unknown");
    }

    /// <summary>
    /// 更新放电速度卡片
    /// </summary>
    private void UpdateRateCard(IReadOnlyList<BatteryHistorySample> windowSamples)
    {
        // 动态计算速度
        if (windowSamples.Count < 2)
        {
            DischargeRateDisplay = L("DeviceDetailsWindow.DischargeRate.Unknown");
            RateArrow = "";
            RateArrowBrush = new SolidColorBrush(Colors.Transparent);
            return;
        }

        // 计算总掉电在窗口时间内
        double totalDrop = 0;
        double totalHours = 0;

        // Sums only falling, positive-length steps between two connected samples; rising or flat
        // steps add neither drop nor time.
        for (int i = 1; i < windowSamples.Count; i++)
        {
            var prev = windowSamples[i - 1];
            var curr = windowSamples[i];

            if (prev.IsConnected && curr.IsConnected)
            {
                var hours = (curr.Timestamp - prev.Timestamp).TotalHours;
                // Equal or reversed timestamps are skipped so they cannot add zero or negative
                // time.
                if (hours <= 0) continue;

                int diff = curr.BatteryLevel - prev.BatteryLevel;
                if (diff < 0)
                {
                    totalDrop += -diff;
                    totalHours += hours;
                }
            }
        }

        // With no qualifying drop, or near-zero total time, the unknown rate is shown instead of
        // dividing.
        if (totalHours <= 1e-6 || totalDrop <= 0)
        {
            DischargeRateDisplay = L("DeviceDetailsWindow.DischargeRate.Unknown");
        }
        else
        {
            // Example: 90 to 88 over 0.5 h, 88 to 89 over 0.5 h and 89 to 86 over 1 h give 5
            // points over 1.5 h, shown as 3.33.
            double rate = totalDrop / totalHours;
            DischargeRateDisplay = F("DeviceDetailsWindow.DischargeRate.Template", rate.ToString("F2"));
        }

        // The arrow follows only the last step, whatever the connection state: a rise shows a
        // green up arrow, and a drop or no change shows a red down arrow.
        int latestDelta = windowSamples[windowSamples.Count - 1].BatteryLevel - windowSamples[windowSamples.Count - 2].BatteryLevel;
        if (latestDelta > 0)
        {
            RateArrow = "▲";
            RateArrowBrush = new SolidColorBrush(Colors.LimeGreen);
        }
        else
        {
            RateArrow = "▼";
            RateArrowBrush = new SolidColorBrush(Colors.IndianRed);
        }
    }

    /// <summary>
    /// 更新预计剩余续航时间 - 使用实时预测算法
    /// </summary>
    private void UpdateEstimatedRemaining(IReadOnlyList<BatteryHistorySample> windowSamples)
    {
        // Needs at least two samples in the six-hour window, even though the estimator is queried
        // separately.
        if (windowSamples.Count < 2)
        {
            EstimatedRemainingDisplay = "--";
            return;
        }

        // 使用预测服务获取实时预测结果
        var deviceId = _device.Name ?? "Unknown";
        // Keys the estimate by device name, falling back to Unknown, plus DeviceId, and waits on
        // the task synchronously, so the caller blocks until it completes.
        var prediction = _predictionService.EstimateAsync(deviceId, _device.DeviceId, TimeSpan.FromHours(6)).GetAwaiter().GetResult();

        if (!prediction.IsAvailable)
        {
            EstimatedRemainingDisplay = "--";
            return;
        }

        double totalHours = prediction.RemainingTime.TotalHours;
        // Only a Status equal to this exact literal adds the historical marker; any other status
        // is formatted plainly.
        bool isHistorical = prediction.Status == "基于历史";
        EstimatedRemainingDisplay = FormatRemainingTime(totalHours, isHistorical);
    }

    /// <summary>
    /// 格式化时间为人性化的显示
    /// </summary>
    /// <param name="totalHours">剩余小时数</param>
    /// <param name="isHistorical">是否为历史数据预测</param>
    private static string FormatRemainingTime(double totalHours, bool isHistorical = false)
    {
        string result;
        // Under one hour, shows rounded minutes with a minimum of 1: 0.004 h is 0.24 min, which
        // rounds to 0 and is raised to 1.
        if (totalHours < 1)
        {
            int minutes = Math.Max(1, (int)Math.Round(totalHours * 60));
            result = F("DeviceDetailsWindow.RemainingTime.Minutes", minutes);
        }
        else if (totalHours < 24)
        {
            // Hours and minutes are truncated, not rounded: 2.75 h gives 2 and 45, while exactly
            // 3.0 h gives the hours-only text.
            int hours = (int)totalHours;
            int minutes = (int)((totalHours - hours) * 60);

            result = minutes > 0
                ? F("DeviceDetailsWindow.RemainingTime.HoursMinutes", hours, minutes)
                : F("DeviceDetailsWindow.RemainingTime.Hours", hours);
        }
        else
        {
            // From 24 hours up, shows whole days plus one-decimal hours: 30.5 h gives 1 day and
            // 6.5, while 48.05 h leaves 0.05 h, at most 0.1, so only 2 days are shown.
            int days = (int)(totalHours / 24);
            double remainingHours = totalHours - (days * 24);

            result = remainingHours > 0.1
                ? F("DeviceDetailsWindow.RemainingTime.DaysHours", days, remainingHours.ToString("F1"))
                : F("DeviceDetailsWindow.RemainingTime.Days", days);
        }

        // 如果是历史数据预测，添加标记
        if (isHistorical)
        {
            // The historical template wraps the already formatted text.
            return F("DeviceDetailsWindow.RemainingTime.Historical", result);
        }

        return result;
    }

    /// <summary>
    /// 更新趋势信息（平均趋势、当前状态、上次变化）
    /// </summary>
    private void UpdateTrendInfo(IReadOnlyList<BatteryHistorySample> windowSamples)
    {
        // With fewer than two window samples, all three trend texts stay as dashes.
        if (windowSamples.Count < 2)
        {
            AverageTrendDisplay = "-";
            CurrentStateDisplay = "-";
            LastChangeDisplay = "-";
            return;
        }

        // 使用预测服务获取平均趋势
        var deviceId = _device.Name ?? "Unknown";
        // Same estimate request as in UpdateEstimatedRemaining, so the average trend shows the
        // remaining-time text again rather than a rate.
        var prediction = _predictionService.EstimateAsync(deviceId, _device.DeviceId, TimeSpan.FromHours(6)).GetAwaiter().GetResult();

        // 平均趋势 - 映射预测结果到UI显示
        if (prediction.IsAvailable)
        {
            double totalHours = prediction.RemainingTime.TotalHours;
            bool isHistorical = prediction.Status == "基于历史";
            AverageTrendDisplay = FormatRemainingTime(totalHours, isHistorical);
        }
        else
        {
            AverageTrendDisplay = "--";
        }

        // The current-state card is always a dash on this path.
        CurrentStateDisplay = "-";

        // 查找上次变化 - 从后往前找，找到第一个趋势发生变化的点
        DateTimeOffset? lastChange = null;

        // 从倒数第二个点开始往前查找
        for (int i = windowSamples.Count - 2; i > 0; i--)
        {
            // 计算当前点和前一个点的变化
            int diffPrev = windowSamples[i].BatteryLevel - windowSamples[i - 1].BatteryLevel;
            // 计算当前点和下一个点的变化
            int diffNext = windowSamples[i + 1].BatteryLevel - windowSamples[i].BatteryLevel;

            // 如果趋势发生了变化（上升->下降 或 下降->上升）
            bool prevUp = diffPrev > 0;
            bool nextUp = diffNext > 0;

            // Scans backward from the second-newest sample down to index 1 so both neighbours
            // exist; a step counts as up only when positive, so flat steps group with falls.
            // Example: levels 80, 79, 80, 80 match at index 2, where a rise meets a flat step.
            if ((prevUp && !nextUp) || (!prevUp && nextUp))
            {
                // 找到变化点
                lastChange = windowSamples[i].Timestamp;
                // Stops at the newest turning point; with only two samples the loop never runs and
                // the none text is shown.
                break;
            }
        }

        if (lastChange != null)
        {
            var timeSinceChange = DateTimeOffset.Now - lastChange.Value;
            // Elapsed time picks the unit: under 60 minutes as whole minutes, under 24 hours as
            // one-decimal hours (90 minutes shows 1.5), otherwise as whole days.
            if (timeSinceChange.TotalMinutes < 60)
            {
                LastChangeDisplay = F("DeviceDetailsWindow.LastChange.MinutesAgo", timeSinceChange.TotalMinutes.ToString("F0"));
            }
            else if (timeSinceChange.TotalHours < 24)
            {
                LastChangeDisplay = F("DeviceDetailsWindow.LastChange.HoursAgo", timeSinceChange.TotalHours.ToString("F1"));
            }
            else
            {
                LastChangeDisplay = F("DeviceDetailsWindow.LastChange.DaysAgo", timeSinceChange.TotalDays.ToString("F0"));
            }
        }
        else
        {
            LastChangeDisplay = L("DeviceDetailsWindow.LastChange.None");
        }
    }

    /// <summary>
    /// 非Vip用户：更新电量状态卡片（禁用）
    /// </summary>
    private void UpdateStatusCardForNonVip()
    {
        // Non-VIP cards show member-only text or a dash, and no statistics are computed.
        StatusDisplay = L("DeviceDetailsWindow.Value.MemberOnly");
        LastFullDisplay = "-";
    }

    /// <summary>
    /// 非Vip用户：更新放电速度卡片（禁用）
    /// </summary>
    private void UpdateRateCardForNonVip()
    {
        DischargeRateDisplay = L("DeviceDetailsWindow.Value.MemberOnly");
        RateArrow = "";
        RateArrowBrush = new SolidColorBrush(Colors.Transparent);
    }

    /// <summary>
    /// 非Vip用户：更新预计剩余续航时间（禁用）
    /// </summary>
    private void UpdateEstimatedRemainingForNonVip()
    {
        EstimatedRemainingDisplay = L("DeviceDetailsWindow.Value.MemberOnly");
    }

    /// <summary>
    /// 非Vip用户：更新趋势信息（禁用）
    /// </summary>
    private void UpdateTrendInfoForNonVip()
    {
        AverageTrendDisplay = L("DeviceDetailsWindow.Value.MemberOnly");
        CurrentStateDisplay = L("DeviceDetailsWindow.Value.MemberOnly");
        // The last-change card shows a dash rather than member-only text.
        LastChangeDisplay = "-";
    }
}
