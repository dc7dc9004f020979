/*
 * Drives the referral center screen by loading a dashboard from the backend, mapping it onto
 * observable properties and the two reward cards, and paging invite records into Invites.
 * LoadAsync first checks that the app is not packaged and the user is logged in, and it closes the
 * center when the module is disabled or the campaign is a draft. The commands for binding,
 * redeeming, loading more and copying each run a backend call or clipboard write and report the
 * outcome through ShowMessage; all except copying raise IsBusy around their call. _nextPage and
 * _inviteTotal are the paging state shared by a resetting LoadAsync and LoadMoreAsync. A paused
 * campaign blocks binding, copying and redeeming.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using App.Controls;
using App.Taskbar;
using EntitlementState = App.Taskbar.EntitlementState;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EasyBluetooth.Models;
using EasyBluetooth.Services;
using Localization2;
using Microsoft.UI.Xaml;
using Windows.ApplicationModel.DataTransfer;

namespace EasyBluetooth.ViewModels;

public sealed partial class ReferralCenterViewModel : ObservableObject
{
    /// <summary>
    /// Number of records requested per invites page.
    /// </summary>
    private const int PageSize = 20;

    private readonly BackendClient _apiService;
    private readonly EntitlementManager _entitlementService;
    private readonly AddonEntitlementService _addonEntitlementService;
    /// <summary>
    /// Total invite count reported by the latest invites response; compared against Invites.Count
    /// to decide whether more pages exist.
    /// </summary>
    private long _inviteTotal;
    /// <summary>
    /// One-based page for the next invites request; it advances after each successful page and is
    /// reset to 1 on a full refresh.
    /// </summary>
    private long _nextPage = 1;

    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private bool _isInfoOpen;
    [ObservableProperty] private bool _isError;
    [ObservableProperty] private string _infoMessage = string.Empty;
    [ObservableProperty] private string _campaignStatusText = string.Empty;
    [ObservableProperty] private string _campaignDescription = string.Empty;
    [ObservableProperty] private string _inviteCode = string.Empty;
    [ObservableProperty] private bool _canBindInviteCode;
    [ObservableProperty] private string _bindingStatusText = string.Empty;
    [ObservableProperty] private string _bindingInput = string.Empty;
    [ObservableProperty] private Visibility _bindingInputVisibility = Visibility.Collapsed;
    [ObservableProperty] private string _inviteSummaryText = string.Empty;
    [ObservableProperty] private string _fullOwnerMessage = string.Empty;
    [ObservableProperty] private Visibility _fullOwnerVisibility = Visibility.Collapsed;
    [ObservableProperty] private Visibility _loadMoreVisibility = Visibility.Collapsed;
    [ObservableProperty] private bool _canCopyInviteCode;
    [ObservableProperty] private bool _isPaused;

    public ObservableCollection<ReferralInviteItemViewModel> Invites { get; } = new();
    /// <summary>
    /// ServerType is sent to the backend when redeeming; RedeemAsync picks this card for 1 and
    /// AddonReward for any other value.
    /// </summary>
    public ReferralRewardCardViewModel VipReward { get; } = new() { ServerType = 1, Title = "VIP" };
    public ReferralRewardCardViewModel AddonReward { get; } = new() { ServerType = 2, Title = "2.4G 扩展包" };

    public ReferralCenterViewModel(
        BackendClient apiService,
        EntitlementManager entitlementService,
        AddonEntitlementService addonEntitlementService)
    {
        _apiService = apiService;
        _entitlementService = entitlementService;
        _addonEntitlementService = addonEntitlementService;
    }

    [RelayCommand]
    public async Task RefreshAsync()
    {
        await LoadAsync(resetInvites: true);
    }

    public async Task LoadAsync(bool resetInvites)
    {
        // Returns before IsBusy is set, so the busy indicator is left untouched for unsupported
        // sessions.
        if (PackageDetector.IsPackaged() || !AuthService.IsLoggedIn)
        {
            ShowMessage("邀请活动仅支持官网 EXE 登录账号。", error: true);
            return;
        }

        IsBusy = true;
        try
        {
            var dashboardResult = await _apiService.GetReferralDashboard(default);
            // Failure paths return from inside the try, so the finally still clears IsBusy.
            if (!dashboardResult.Success || dashboardResult.Data == null)
            {
                ShowMessage(dashboardResult.Message, error: true);
                return;
            }

            // A disabled module or draft campaign closes the center without showing a message or
            // changing any state.
            if (!dashboardResult.Data.ModuleEnabled ||
                string.Equals(dashboardResult.Data.CampaignStatus, "DRAFT", StringComparison.OrdinalIgnoreCase))
            {
                App.Current.CloseReferralCenter();
                return;
            }

            ApplyDashboard(dashboardResult.Data);

            // Callers pass false after bind or redeem, which refreshes only the dashboard and
            // keeps the loaded invite pages and paging position.
            if (resetInvites)
            {
                Invites.Clear();
                _nextPage = 1;
                _inviteTotal = 0;
                await LoadInvitesCoreAsync();
            }
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task BindAsync()
    {
        // Mirrors the flags set in ApplyDashboard, so a paused campaign or non-bindable account
        // makes the command a no-op.
        if (!CanBindInviteCode || IsPaused)
            return;

        // Normalized again even though OnBindingInputChanged already filters the text; for example
        // "AB23" has length 4 and is rejected with a prompt for 8 characters.
        var inviteCode = (BindingInput ?? string.Empty).Trim().ToUpperInvariant();
        if (inviteCode.Length != 8)
        {
            ShowMessage("请输入 8 位邀请码。", error: true);
            return;
        }

        IsBusy = true;
        try
        {
            var result = await _apiService.SubmitReferralCode(inviteCode, default);
            if (!result.Success)
            {
                ShowMessage(result.Message, error: true);
                return;
            }

            BindingInput = string.Empty;
            ShowMessage("邀请码绑定成功，绑定关系不可更改。", error: false);
            // Reloads the dashboard so the binding status and input visibility reflect the new
            // binding, then updates the tray.
            await LoadAsync(resetInvites: false);
            await App.Current.UpdateTrayAsync(true);
        }
        finally
        {
            IsBusy = false;
        }
    }

    public async Task RedeemAsync(int serverType)
    {
        var card = serverType == 1 ? VipReward : AddonReward;
        if (!card.IsActionEnabled || IsPaused) return;

        // The card is disabled before the request so a second click cannot submit the same
        // redemption while it is in flight.
        card.IsActionEnabled = false;
        IsBusy = true;
        try
        {
            var result = await _apiService.GetReferralReward(serverType, default);
            if (!result.Success)
            {
                ShowMessage(result.Message, error: true);
                return;
            }

            await LoadAsync(resetInvites: false);
            var entitlementRefreshFailed = false;
            // Entitlement refresh errors are caught separately because the redemption has already
            // succeeded on the server; the user gets a success message flagged as an error instead
            // of a plain failure.
            try
            {
                // Order matters: the entitlement snapshot is refreshed first, so ApplySnapshot and
                // the tray update see the redeemed reward.
                await _entitlementService.RefreshAsync(default, false);
                _addonEntitlementService.ApplySnapshot(_entitlementService.CurrentSnapshot);
                await App.Current.UpdateTrayAsync(true);
            }
            catch (Exception ex)
            {
                entitlementRefreshFailed = true;
                Logger.Warn($"[Referral] Reward redeemed but entitlement refresh failed: {ex.Message}");
            }

            ShowMessage(entitlementRefreshFailed
                ? "兑换已成功，权益状态刷新失败，请稍后手动刷新。"
                : "兑换成功，权益状态已更新。",
                error: entitlementRefreshFailed);
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task LoadMoreAsync()
    {
        // Skips while another operation is running, so a load-more cannot overlap a refresh that
        // is resetting the paging state.
        if (IsBusy)
            return;

        IsBusy = true;
        try
        {
            await LoadInvitesCoreAsync();
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void CopyInviteCode()
    {
        // Copying is refused while paused or when there is no code to copy.
        if (!CanCopyInviteCode || string.IsNullOrWhiteSpace(InviteCode))
            return;

        try
        {
            // Clipboard access can throw; the failure is logged and the user is asked to copy
            // manually.
            var package = new DataPackage();
            package.SetText(InviteCode);
            Clipboard.SetContent(package);
            ShowMessage("邀请码已复制。", error: false);
        }
        catch (Exception ex)
        {
            Logger.Warn($"[Referral] Copy invite code failed: {ex.Message}");
            ShowMessage("复制失败，请手动复制邀请码。", error: true);
        }
    }

    private async Task LoadInvitesCoreAsync()
    {
        // On failure _nextPage is not advanced, so the next load-more retries the same page.
        var result = await _apiService.GetReferralInvites(_nextPage, PageSize, default);
        if (!result.Success || result.Data == null)
        {
            ShowMessage(result.Message, error: true);
            return;
        }

        _inviteTotal = result.Data.Total;

        // Sorting applies within the fetched page only: the newest qualified time (or bound time
        // when unqualified) comes first, ties are broken by masked phone in descending ordinal
        // order, and records with no time sort last.
        foreach (var item in result.Data.Records
            .OrderByDescending(item => item.QualifiedAt ?? item.BoundAt)
            .ThenByDescending(item => item.MaskedPhone, StringComparer.Ordinal))
        {
            Invites.Add(new ReferralInviteItemViewModel
            {
                MaskedPhone = item.MaskedPhone,
                StatusText = BindingStatus(item.Status),
                TimeText = FormatInviteTime(item)
            });
        }

        _nextPage++;
        // For example, with a total of 45 and a page size of 20, the button stays visible after 20
        // and 40 records and collapses once 45 are loaded.
        LoadMoreVisibility = Invites.Count < _inviteTotal ? Visibility.Visible : Visibility.Collapsed;
    }

    private void ApplyDashboard(ReferralDashboardDto dashboard)
    {
        // Pause is derived by case-insensitive comparison and overrides the server's copy and bind
        // flags below.
        IsPaused = string.Equals(dashboard.CampaignStatus, "PAUSED", StringComparison.OrdinalIgnoreCase);
        CampaignStatusText = IsPaused ? "活动已暂停" : "活动进行中";
        CampaignDescription = IsPaused
            ? "历史记录与进度可查看；暂停期间不能绑定、推广或兑换。"
            : "邀请好友注册并完成首次有效付费，可分别兑换 VIP 与 2.4G 扩展包。";

        InviteCode = dashboard.InviteCode ?? string.Empty;
        CanCopyInviteCode = !IsPaused && !string.IsNullOrWhiteSpace(InviteCode);
        // Prefers the mapped binding status, then the server's unavailable message, and finally a
        // default not-yet-bound text.
        BindingStatusText = !string.IsNullOrWhiteSpace(dashboard.BindingStatus)
            ? BindingStatus(dashboard.BindingStatus)
            : dashboard.BindUnavailableMessage ?? "当前账号尚未绑定邀请码";

        CanBindInviteCode = dashboard.CanBindInviteCode && !IsPaused;
        BindingInputVisibility = CanBindInviteCode ? Visibility.Visible : Visibility.Collapsed;

        InviteSummaryText = $"有效邀请 {dashboard.EffectiveInviteCount} 人，可用名额 {dashboard.UnallocatedInviteCount} 人";
        FullOwnerVisibility = dashboard.FullyOwned ? Visibility.Visible : Visibility.Collapsed;
        FullOwnerMessage = dashboard.FullyOwned
            ? "你已拥有全部权益，可继续查看邀请记录，但不再显示奖励兑换按钮。"
            : string.Empty;

        ApplyReward(VipReward, dashboard.VipReward, dashboard);
        ApplyReward(AddonReward, dashboard.Addon24GReward, dashboard);
    }

    private static void ApplyReward(ReferralRewardCardViewModel card, ReferralRewardStateDto? reward, ReferralDashboardDto dashboard)
    {
        // When the reward state is missing, the required count defaults to 1 for VIP and 2 for the
        // add-on.
        var required = reward?.RequiredCount ?? (card.ServerType == 1 ? 1 : 2);
        card.ProgressText = $"需要 {required} 位有效付费好友";

        // Status precedence is owned (including fully owned), then active, then revoked, then the
        // redeemable-or-not default.
        if (dashboard.FullyOwned || reward?.Owned == true)
        {
            card.StatusText = "已拥有";
        }
        else if (string.Equals(reward?.Status, "ACTIVE", StringComparison.OrdinalIgnoreCase))
        {
            card.StatusText = "已兑换，权益有效";
        }
        else if (string.Equals(reward?.Status, "REVOKED", StringComparison.OrdinalIgnoreCase))
        {
            card.StatusText = reward?.Redeemable == true
                ? "此前奖励因退款撤销，现已重新满足条件"
                : "因相关邀请退款，当前条件不足";
        }
        else
        {
            card.StatusText = reward?.Redeemable == true ? "已满足兑换条件" : "继续邀请即可解锁";
        }

        // Button visibility, label and enabled state come from EntitlementChecker, independent of
        // StatusText; only the Redeem state gets the re-redeem label.
        var action = EntitlementChecker.ResolveEntitlement(
            dashboard.FullyOwned,
            reward?.Owned == true,
            reward?.Status,
            reward?.Redeemable == true,
            dashboard.CampaignStatus);

        card.ActionVisibility = action == EntitlementState.Hidden ? Visibility.Collapsed : Visibility.Visible;
        card.ActionText = action == EntitlementState.Redeem ? "重新兑换" : "兑换";
        card.IsActionEnabled = action != EntitlementState.Hidden;
    }

    /// <summary>
    /// Case-insensitive mapping; null or any unrecognized status shows the unbound text.
    /// </summary>
    private static string BindingStatus(string? status) => status?.ToUpperInvariant() switch
    {
        "PENDING" => "已绑定，等待首次有效付费",
        "EFFECTIVE" => "已成为有效付费邀请",
        "INVALIDATED" => "相关付费已退款，当前不再计入；绑定关系不可更改",
        _ => "未绑定"
    };

    private static string FormatInviteTime(ReferralInviteDto item)
    {
        // Uses the same qualified-then-bound fallback as the invite sort key; no timestamp yields
        // an empty string.
        var value = item.QualifiedAt ?? item.BoundAt;
        return value.HasValue ? value.Value.ToString("yyyy-MM-dd HH:mm") : string.Empty;
    }

    private void ShowMessage(string? message, bool error)
    {
        // A blank server message is replaced with a generic retry prompt, so the info bar never
        // opens empty.
        InfoMessage = string.IsNullOrWhiteSpace(message) ? "操作失败，请稍后重试。" : message;
        IsError = error;
        IsInfoOpen = true;
    }

    /// <summary>
    /// Strips whitespace and every character outside uppercase letters without I, L, O and the
    /// digits 2–9; for example " ab-1o9 " becomes "AB9". Assigning the result re-enters this
    /// handler, which stops because the value is already normalized.
    /// </summary>
    partial void OnBindingInputChanged(string value)
    {
        var normalized = Regex.Replace(
            (value ?? string.Empty).Trim().ToUpperInvariant(),
            "[^ABCDEFGHJKMNPQRSTUVWXYZ23456789]",
            string.Empty);
        if (!string.Equals(value, normalized, StringComparison.Ordinal))
            BindingInput = normalized;
    }
}
