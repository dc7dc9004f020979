/*
 * Holds the main window view model's command handlers and the entitlement display logic behind
 * them. UpdateAuthUiAsync sets the login menu for non-packaged builds and refreshes referral
 * status. It then either copies cached entitlement state into the texts, while the app's startup
 * entitlement check is unfinished, or calls QueryExpirationAsync, which fills the VIP and 2.4G
 * add-on texts and sets IsVipQueryCompleted. The device commands share AppSettings (hidden IDs,
 * tray device, tray mode) with the visible and hidden collections, and follow each change with
 * tray tooltip, tray icon and property-change updates.
 */
using App.Controls;
using App.Interop;
using App.Taskbar;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EasyBluetooth.Models;
using EasyBluetooth.Services;
using EasyBluetooth.Services.Updates;
using EasyBluetooth.Views;
using Localization2;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace EasyBluetooth.ViewModels;

public partial class MainWindowViewModel : ObservableObject
{
    /// <summary>
    /// Returns false when no UI dispatcher queue exists. On the UI thread it runs the action inline
    /// and lets any exception reach the caller. From another thread it enqueues a wrapper that
    /// swallows exceptions, so true then only means the enqueue succeeded, not that the action ran.
    /// </summary>
    private bool TryRunOnUiThread(Action action)
    {
        var uiQueue = GetUiQueue();
        if (uiQueue is null)
            return false;

        if (uiQueue.HasThreadAccess)
        {
            action();
            return true;
        }

        return uiQueue.TryEnqueue(() =>
        {
            try
            {
                action();
            }
            catch
            {
            }
        });
    }

    private async Task UpdateAuthUiAsync()
    {
        // The counter numbers each call, so the entry log line (for example "#3") can be matched
        // with its exit line when calls overlap.
        var updateAuthCallNum = ++_updateAuthUiCallCount;
        Logger.Debug($">>> UpdateAuthUiAsync 被调用 #{updateAuthCallNum}");
        var isPackaged = PackageDetector.IsPackaged();

        Logger.Log($"更新 UI, IsLoggedIn={AuthService.IsLoggedIn}, IsSessionRecoverable={AuthService.IsSessionRecoverable}, Packaged={isPackaged}");

        // Packaged builds leave LoginMenuText and LoginMenuIcon unchanged. A recoverable session
        // counts as logged in, so it gets the logout entry with the masked user ID.
        if (!isPackaged)
        {
            if (AuthService.IsLoggedIn || AuthService.IsSessionRecoverable)
            {
                var logoutFormat = Localizer.Translate("Tray.LogoutAccountFormat");
                LoginMenuText = string.Format(logoutFormat, MaskUserId(AuthService.UserId));
                LoginMenuIcon = "Cancel";
            }
            else
            {
                LoginMenuText = Localizer.Translate("Tray.LoginAccount");
                LoginMenuIcon = "Contact";
            }
        }

        // Referral status is refreshed before the deferral check, so it runs on both paths below.
        await RefreshReferralStatusAsync(true);

        // While startup confirmation is pending, the texts come only from local cached state, and
        // RefreshUpgradeMembershipEntry is not called on this path.
        if (ShouldDeferStartupEntitlementQuery())
        {
            Logger.Log("[Entitlements] 启动权益确认尚未完成，跳过 ViewModel 抢跑查询并使用本地缓存状态");
            SyncEntitlementTextsFromLocalState();
            Logger.Debug("<<< UpdateAuthUiAsync 结束");
            return;
        }
        await QueryExpirationAsync();

        RefreshUpgradeMembershipEntry();

        Logger.Debug("<<< UpdateAuthUiAsync 结束");
    }

    /// <summary>
    /// Packaged builds are never deferred. Otherwise the query is deferred until App reports
    /// StartupEntitlementRefreshCompleted, and any exception while reading that flag is treated as
    /// "do not defer".
    /// </summary>
    private static bool ShouldDeferStartupEntitlementQuery()
    {
        if (PackageDetector.IsPackaged())
            return false;

        try
        {
            return !App.Current.StartupEntitlementRefreshCompleted;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Masks a trimmed ID by length: null or blank gives "-", "abcd" stays "abcd", "abcdefgh" (8
    /// chars) gives "ab****gh", "abcdefghijk" (11 chars) gives "abc****hijk".
    /// </summary>
    private static string MaskUserId(string? userId)
    {
        if (string.IsNullOrWhiteSpace(userId))
            return "-";

        var raw = userId.Trim();
        if (raw.Length <= 4)
            return raw;

        if (raw.Length <= 8)
            return raw[..2] + "****" + raw[^2..];

        return raw[..3] + "****" + raw[^4..];
    }

    private async Task QueryExpirationAsync()
    {
        // Same entry and exit numbering scheme as UpdateAuthUiAsync, with a separate counter.
        var callNum = ++_queryExpirationCallCount;
        Logger.Debug($">>> QueryExpirationAsync 被调用 #{callNum}");

        // Cleared at the start and set again in the finally block, so it is true after every exit,
        // including early returns and exceptions.
        IsVipQueryCompleted = false;

        try
        {
            // The deferral check is repeated here so this method also falls back to cached state
            // when it is entered directly.
            if (ShouldDeferStartupEntitlementQuery())
            {
                SyncEntitlementTextsFromLocalState();
                Logger.Log("[Entitlements] 启动权益确认尚未完成，QueryExpirationAsync 使用本地缓存状态");
                return;
            }

            // A non-packaged build with no session records non-VIP in AuthService and shows "not
            // purchased" for both VIP and the add-on without any network query.
            if (!PackageDetector.IsPackaged() &&
                !AuthService.IsLoggedIn &&
                !AuthService.IsSessionRecoverable)
            {
                AuthService.SetVipStatus(false, null);
                ExpirationText = Localizer.Localize("VIP：未购买");
                ExpirationVisibility = Visibility.Visible;
                Addon24GText = Localizer.Localize("2.4G扩展包：未购买");
                Logger.Log("未登录状态：跳过权益网络查询并显示未购买");
                return;
            }

            if (_entitlementService is not null)
            {
                // If the refresh is not verified, the text falls back to AuthService's cached
                // flags: VIP with an expiration shows permanent or purchased, and anything else,
                // including VIP without an expiration, shows "pending online verification".
                var status = await _entitlementService.RefreshAsync(default, false);
                if (!status.Verified)
                {
                    ExpirationText = AuthService.IsVip && AuthService.VipExpirationTime.HasValue
                        ? (AuthService.VipExpirationTime.Value.Year > 2200
                            ? Localizer.Localize("VIP：永久")
                            : Localizer.Localize("VIP：已购买"))
                        : Localizer.Localize("VIP：待联网验证");
                    ExpirationVisibility = Visibility.Visible;
                }
                else if (AuthService.IsVip && AuthService.VipExpirationTime.HasValue)
                {
                    var exp = AuthService.VipExpirationTime.Value;
                    ExpirationText = exp.Year > 2200
                        ? Localizer.Localize("VIP：永久")
                        : Localizer.Localize("VIP：已购买");
                    ExpirationVisibility = Visibility.Visible;
                }
                else
                {
                    ExpirationText = Localizer.Localize("VIP：未购买");
                    ExpirationVisibility = Visibility.Visible;
                }
            }
            else
            {
                // 如果无 EntitlementManager，则根据 AuthService 简单展示
                ExpirationText = AuthService.IsVip
                    ? Localizer.Localize("VIP：永久")
                    : Localizer.Localize("VIP：未购买");
                ExpirationVisibility = Visibility.Visible;
            }

            try
            {
                // With an entitlement service, the add-on service takes that service's current
                // snapshot, so no second network call is made. Without one, it refreshes on its
                // own.
                if (_addonEntitlementService is not null)
                {
                    if (_entitlementService is not null)
                    {
                        _addonEntitlementService.ApplySnapshot(_entitlementService.CurrentSnapshot);
                    }
                    else
                    {
                        await _addonEntitlementService.RefreshAsync(default);
                    }
                }
            }
            catch
            {
            }
            // Runs after the swallowed add-on errors too, so the add-on text still reflects
            // whatever state the service holds.
            UpdateAddon24GTextFromService();
        }
        finally
        {
            IsVipQueryCompleted = true;
            Logger.Log("标记 VIP 查询已完成");
        }

        // Reached only when the try block finishes without an early return or an exception, so the
        // timestamp marks full queries only.
        _lastExpirationQueryBeijing = BeijingNow();
        Logger.Debug("<<< QueryExpirationAsync结束");
    }

    /// <summary>
    /// Strips the PEM header, footer and line breaks, decodes the Base64 as SubjectPublicKeyInfo,
    /// then checks the signature over the UTF-8 bytes of rawData with RSA, SHA-256 and PKCS#1 v1.5
    /// padding. A blank signature or key, bad Base64, or a key that fails to import all return
    /// false.
    /// </summary>
    private static bool VerifySignatureWithPem(string rawData, string signatureBase64, string publicKeyPem)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(signatureBase64) || string.IsNullOrWhiteSpace(publicKeyPem))
                return false;

            // 清洗 PEM 字符串
            string pem = publicKeyPem.Trim()
                    .Replace("-----BEGIN PUBLIC KEY-----", "")
                    .Replace("-----END PUBLIC KEY-----", "")
                    .Replace("\r", "")
                    .Replace("\n", "");

            byte[] publicKeyBytes = Convert.FromBase64String(pem);

            using var rsa = RSA.Create();
            rsa.ImportSubjectPublicKeyInfo(publicKeyBytes, out _);

            var dataBytes = Encoding.UTF8.GetBytes(rawData);
            var signatureBytes = Convert.FromBase64String(signatureBase64);

            return rsa.VerifyData(dataBytes, signatureBytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Looks for Assets/public_key.pem first under AppContext.BaseDirectory and then under the
    /// current working directory. It returns string.Empty when neither file exists or reading
    /// throws.
    /// </summary>
    private static string LoadPublicKeyPem()
    {
        try
        {
            var executableDirectory = AppContext.BaseDirectory;
            // 微软商店打包环境通常在 Assets 子目录下
            var packagePath = Path.Combine(executableDirectory, "Assets", "public_key.pem");
            if (File.Exists(packagePath))
            {
                return File.ReadAllText(packagePath);
            }
            // 本地开发 / 独立运行环境
            var executableDirectoryDev = Path.Combine(Directory.GetCurrentDirectory(), "Assets", "public_key.pem");
            if (File.Exists(executableDirectoryDev))
            {
                return File.ReadAllText(executableDirectoryDev);
            }
            return string.Empty;
        }
        catch (Exception)
        {
            return string.Empty;
        }
    }

    [RelayCommand]
    public async Task ToggleLogin()
    {
        // Packaged builds have no account login, so the command does nothing there.
        if (PackageDetector.IsPackaged())
            return;

        // A recoverable session is logged out rather than reopened, matching the logout menu text
        // set in UpdateAuthUiAsync.
        if (AuthService.IsLoggedIn || AuthService.IsSessionRecoverable)
        {
            await AuthService.LogoutAsync("main-window-toggle-login", null);
        }
        else
        {
            App.Current.ShowLoginWindow(null);
        }
    }

    [RelayCommand]
    public void OpenLogin()
    {
        if (PackageDetector.IsPackaged())
            return;

        App.Current.ShowLoginWindow(null);
    }

    [RelayCommand]
    public void OpenPurchase()
    {
        App.Current.OpenPurchaseDefault();
    }


    [RelayCommand]
    public void OpenReferralCenter()
    {
        App.Current.OpenReferralCenter(null);
    }
    [RelayCommand]
    public void OpenUpgradeMembership()
    {
        // A null add-on service counts as not purchased. Only the Addon24GOffer action maps to the
        // Header24GOffer entry point; every other action opens HeaderUpgradeMembership.
        var action = Models.PurchaseNavigation.GetHeaderUpgradeAction(
            AuthService.IsVip,
            _addonEntitlementService?.IsPurchased == true);
        App.Current.OpenPurchase(action == HeaderUpgradeAction.Addon24GOffer
            ? PurchaseEntryPoint.Header24GOffer
            : PurchaseEntryPoint.HeaderUpgradeMembership);
    }

    [RelayCommand]
    public void ShowApp()
    {
        // Nothing happens when no view has subscribed to RequestShowWindow.
        RequestShowWindow?.Invoke();
    }

    [RelayCommand]
    public void OpenPluginMarketplace() => App.Current.OpenMarketplace();

    [RelayCommand]
    public void OpenUnifiedApiSettings() => App.Current.OpenUnifiedApiSettings();

    [RelayCommand]
    public void OpenExternalDisplaySettings() => App.Current.OpenExternalDisplaySettings();

    [RelayCommand]
    public async Task OpenSettingsAsync()
    {
        // The window is shown before the dialog is requested. The tray variant below skips this
        // step.
        ShowApp(); // 先确保窗口激活
        if (RequestSettingsDialog is not null)
        {
            await RequestSettingsDialog(); // 触发视图打开设置
        }
    }
    [RelayCommand]
    public async Task OpenSettingsFromTrayAsync()
    {
        if (RequestSettingsDialog is not null)
        {
            await RequestSettingsDialog();
        }
    }
    [RelayCommand]
    private void ShowUserNoticeWindow()
    {
        // Each call creates and activates a new notice window; no earlier instance is reused.
        var noticeWindow = new Views.UserNoticeWindow();
        noticeWindow.Activate();
    }

    [RelayCommand]
    private void OpenTutorial()
    {
        OpenHelpUrl(static service => service.GetTutorialUrl(), "tutorial");
    }

    [RelayCommand]
    private void OpenSupportedDevices()
    {
        OpenHelpUrl(static service => service.GetSupportedDevicesUrl(), "supported-devices");
    }

    /// <summary>
    /// Resolves UpdateConfigurationService from the app's service container. A missing service or a
    /// blank URL does nothing, any exception is logged with the source tag, and shell execution
    /// hands the URL to the system's default handler.
    /// </summary>
    private static void OpenHelpUrl(Func<UpdateConfigurationService, string> resolveUrl, string source)
    {
        try
        {
            var updateService = App.Current.Services.GetService(typeof(UpdateConfigurationService)) as UpdateConfigurationService;
            var url = updateService is null ? null : resolveUrl(updateService);
            if (!string.IsNullOrWhiteSpace(url))
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                });
            }
        }
        catch (Exception ex)
        {
            Logger.Error($"[Help] 无法打开 {source}: {ex.Message}");
        }
    }

    [RelayCommand]
    private async Task RenameDeviceAsync(DeviceModel device)
    {
        // Null devices and local widget entries are not renamable.
        if (device is null) return;

        if (DeviceIdentity.IsEasyNoteLocalWidget(device.DeviceId))
            return;

        var window = new Views.RenameDeviceWindow(device);
        // The tray tooltip is refreshed through the callback registered with WindowDetacher, so a
        // new name can reach the tooltip after the window is activated.
        WindowDetacher.Track(window, (_, _) => UpdateTrayToolTip());
        window.Activate();
        // Keeps the method awaitable without waiting for the rename window.
        await Task.CompletedTask;
    }

    [RelayCommand]
    private void HideDevice(DeviceModel device)
    {
        if (device is null || string.IsNullOrEmpty(device.DeviceId))
            return;

        if (DeviceIdentity.IsEasyNoteLocalWidget(device.DeviceId))
            return;

        // The device is persisted as hidden under its user config key rather than its raw
        // DeviceId, and the same key is matched by UnhideDevice and the hidden-devices dialog.
        var userConfigKey = GetUserConfigKey(device);

        AppSettings.HideDevice(userConfigKey);

        MoveVisibleToHidden(device);

        Logger.Log($"[Device] 设备 {device.DisplayName} 已隐藏");
        UpdateTrayToolTip();
        RefreshTrayIconFromDevices();
        // HasHiddenDevices and HiddenDevicesCount are computed from AppSettings and raise no
        // notifications of their own, so every change to the hidden list must raise them here.
        OnPropertyChanged(nameof(HasHiddenDevices));
        OnPropertyChanged(nameof(HiddenDevicesCount));
    }

    [RelayCommand]
    private void SetTrayDevice(DeviceModel device)
    {
        if (device is null || string.IsNullOrEmpty(device.DeviceId))
            return;

        if (DeviceIdentity.IsEasyNoteLocalWidget(device.DeviceId))
            return;

        var currentTrayId = AppSettings.TraySelectedDeviceId;
        var userConfigKey = GetUserConfigKey(device);

        // Matches the stored tray ID against either the user config key or the raw DeviceId,
        // ignoring case, so an entry saved under either form is recognized.
        bool isAlreadyFixed = string.Equals(currentTrayId, userConfigKey, StringComparison.OrdinalIgnoreCase) ||
                              string.Equals(currentTrayId, device.DeviceId, StringComparison.OrdinalIgnoreCase);

        if (isAlreadyFixed)
        {
            // Selected but not in fixed mode: the key is normalized and fixed mode is turned on,
            // then the method returns at once.
            if (AppSettings.TrayDisplayMode != TrayDisplayMode.FixedDevice)
            {
                AppSettings.TraySelectedDeviceId = userConfigKey;
                AppSettings.TrayDisplayMode = TrayDisplayMode.FixedDevice;
                return;
            }
            else
            {
                // 固定展示 -> 取消固定（恢复默认最低电量）
                AppSettings.TraySelectedDeviceId = string.Empty;
                AppSettings.TrayDisplayMode = TrayDisplayMode.LowestBattery;
                Logger.Log($"[Device] 已取消 {device.DisplayName} 的托盘显示设置，恢复默认最低电量显示");
            }
        }
        else
        {
            // 未展示 -> 设置为特定设备
            AppSettings.TraySelectedDeviceId = userConfigKey;
            AppSettings.TrayDisplayMode = TrayDisplayMode.FixedDevice;
            Logger.Log($"[Device] 已设置 {device.DisplayName} 在托盘中显示");
        }

        RefreshTrayIconFromDevices();
        UpdateTrayToolTip();
    }

    [RelayCommand]
    private void UnhideDevice(DeviceModel device)
    {
        if (device is null || string.IsNullOrEmpty(device.DeviceId))
            return;

        if (DeviceIdentity.IsEasyNoteLocalWidget(device.DeviceId))
            return;

        var userConfigKey = GetUserConfigKey(device);

        // A device may be hidden under its user config key or its raw ID, so both are removed. The
        // second call is skipped when they are equal ignoring case.
        AppSettings.UnhideDevice(userConfigKey);

        if (!string.Equals(userConfigKey, device.DeviceId, StringComparison.OrdinalIgnoreCase))
        {
            AppSettings.UnhideDevice(device.DeviceId);
        }

        // If no hidden model matches, the settings are still updated but the collections are left
        // as they are.
        var hidden = FindHiddenByUserConfigKey(userConfigKey) ?? FindHiddenByDeviceId(device.DeviceId);
        if (hidden is not null)
        {
            MoveHiddenToVisible(hidden);
        }

        Logger.Log($"[Device] 设备 {device.DisplayName} 已恢复显示");
        UpdateTrayToolTip();
        RefreshTrayIconFromDevices();
        OnPropertyChanged(nameof(HasHiddenDevices));
        OnPropertyChanged(nameof(HiddenDevicesCount));
    }

    [RelayCommand]
    private async Task OpenHiddenDevicesDialogAsync()
    {
        var displayDevices = new List<DeviceModel>();

        // The list is driven by the persisted IDs, not by the hidden collection, so IDs without a
        // live model still appear.
        foreach (var hiddenId in AppSettings.HiddenDeviceIds)
        {
            var device = FindHiddenByUserConfigKey(hiddenId) ?? FindHiddenByDeviceId(hiddenId);
            if (device is null)
            {
                device = new DeviceModel
                {
                    DeviceId = hiddenId,
                    UserConfigKey = hiddenId,
                    Name = hiddenId,
                    BatteryLevel = -1,
                    LastUpdated = DateTime.Now,
                    Source = DeviceSource.Unknown,
                    ConnectionStatus = "HIDDEN"
                };

                // A saved custom name lets DisplayName show something friendlier than the bare ID.
                var savedCustomName = AppSettings.GetCustomDeviceName(hiddenId);
                if (!string.IsNullOrEmpty(savedCustomName))
                {
                    device.CustomName = savedCustomName;
                }
            }
            displayDevices.Add(device);
        }

        var grid = new Grid { MinWidth = 360, MaxWidth = 520, MaxHeight = 520 };

        // An empty list shows only a centered grey message inside the size-limited grid.
        if (displayDevices.Count == 0)
        {
            var emptyText = new TextBlock
            {
                Text = Localizer.Localize("暂无隐藏设备"),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.Gray),
                FontSize = 14
            };
            grid.Children.Add(emptyText);
        }
        else
        {
            var scrollViewer = new ScrollViewer
            {
                Margin = new Thickness(12),
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto
            };

            var stackPanel = new StackPanel { Spacing = 8 };

            foreach (var device in displayDevices)
            {
                var itemGrid = new Grid
                {
                    HorizontalAlignment = HorizontalAlignment.Stretch
                };
                itemGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                itemGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                var nameText = new TextBlock
                {
                    Text = string.IsNullOrEmpty(device.DisplayName) ? Localizer.Localize("未知设备") : device.DisplayName,
                    VerticalAlignment = VerticalAlignment.Center,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    TextWrapping = TextWrapping.NoWrap
                };

                ToolTipService.SetToolTip(nameText, device.DeviceId ?? string.Empty);

                // Each row's click handler captures its own device.
                var currentDevice = device;
                var restoreButton = new Button
                {
                    Content = Localizer.Localize("取消隐藏"),
                    MinWidth = 96,
                    Margin = new Thickness(12, 0, 0, 0),
                    HorizontalAlignment = HorizontalAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Center
                };

                // After one restore the dialog is hidden when the grid's parent is a
                // ContentDialog, so the row list is never rebuilt while open.
                restoreButton.Click += (s, e) =>
                {
                    UnhideDeviceCommand.Execute(currentDevice);

                    if (grid.Parent is ContentDialog dialog)
                    {
                        dialog.Hide();
                    }
                };

                Grid.SetColumn(nameText, 0);
                Grid.SetColumn(restoreButton, 1);

                itemGrid.Children.Add(nameText);
                itemGrid.Children.Add(restoreButton);

                stackPanel.Children.Add(itemGrid);
            }

            scrollViewer.Content = stackPanel;
            grid.Children.Add(scrollViewer);
        }

        var dlg = new ContentDialog
        {
            Title = Localizer.Localize("已隐藏设备"),
            Content = grid,
            CloseButtonText = Localizer.Localize("关闭")
        };

        // The XamlRoot comes from the main window only when it is a MainWindow2; otherwise it is
        // left unset.
        if (App.MainWindow is MainWindow2 mw)
        {
            dlg.XamlRoot = mw.Content?.XamlRoot;
        }

        await DialogGate.ShowConfirmAsync(dlg, -1);
    }

    /// <summary>返回是否有隐藏设备</summary>
    public bool HasHiddenDevices => AppSettings.HiddenDeviceIds.Length > 0;

    /// <summary>返回隐藏设备的个数</summary>
    public int HiddenDevicesCount => AppSettings.HiddenDeviceIds.Length;

    [RelayCommand]
    public async Task CheckUpdatesAsync()
    {
        await App.Current.CheckForUpdatesAsync();
    }

    [RelayCommand]
    public void ExitApp()
    {
        Logger.Log($"ExitApp 被调用，开始清理资源...");
        try
        {
            // The widget host is shut down only when widgets are enabled.
            if (IsWidgetEnabled)
            {
                Logger.Log("关闭 Widget 窗口");
                App.Current.ShutdownWidgetHost();
            }
            // The timer is stopped before RequestExit so no refresh starts during shutdown.
            _refreshTimer?.Stop();
            Logger.Log("已停止刷新计时器");

            Logger.Log("触发 RequestExit 事件");
            RequestExit?.Invoke();
        }
        catch (Exception ex)
        {
            Logger.Log("ExitApp 异常", ex);
            // RequestExit is raised again from the handler, so exit still proceeds when cleanup
            // throws.
            RequestExit?.Invoke();
        }
    }

    [RelayCommand]
    public async Task RefreshExpirationAsync()
    {
        var isPkg = PackageDetector.IsPackaged();
        // Non-packaged builds with no session return silently and keep the current texts.
        if (!isPkg && !AuthService.IsLoggedIn && !AuthService.IsSessionRecoverable)
        {
            return;
        }

        try
        {
            // The forced short entitlement refresh first, then the texts from local state only.
            // Any failure leaves the existing texts unchanged.
            await App.Current.RefreshSoonAsync();

            SyncEntitlementTextsFromLocalState();
        }
        catch (Exception)
        {
        }
    }
}
