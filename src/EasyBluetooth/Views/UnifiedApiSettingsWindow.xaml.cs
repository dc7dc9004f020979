/*
 * Backs a settings window for the local HTTP data API. It loads the saved enable flag, port,
 * listen scope and token into controls, writes each edit back to AppSettings and asks the resolved
 * services to reapply their configuration. Two tool buttons run an elevated netsh chain that
 * registers URL reservations and a firewall rule, and probe the API over loopback, localhost and
 * the first LAN IPv4 address. The lower half lists output devices: events from the main view
 * model, the selection store and each device queue one coalesced refresh, which compares a
 * snapshot with the last one and rebuilds rows only when something changed. The flags
 * _isInitializing and _updatingOutputDevices keep handlers from saving values that the code itself
 * sets, and closing the window unhooks the subscriptions.
 */
using App.Controls;
using App.Interop;
using App.Taskbar;
using Core;
using EasyBluetooth.Services;
using Localization2;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading.Tasks;
using Windows.Graphics;
using WinRT.Interop;
using EasyBluetooth.Models;
using EasyBluetooth.ViewModels;

namespace EasyBluetooth.Views;

/// <summary>
/// 数据接口（HTTP API）设置窗口。
/// </summary>
public sealed partial class UnifiedApiSettingsWindow : Window
{
    /// <summary>
    /// Main view model whose Devices collection and ExportPolicyChanged event drive the output
    /// list; it stays null until InitializeOutputDevices runs.
    /// </summary>
    private MainWindowViewModel? _outputViewModel;
    /// <summary>
    /// Supplies the ordered candidate devices; GetOutputCandidates dereferences it with !, so
    /// InitializeOutputDevices must run first.
    /// </summary>
    private UnifiedApiSnapshotBuilder? _outputSnapshotProvider;
    /// <summary>
    /// True while RefreshOutputDevices sets control values. ChangeOutputChoice and
    /// OutputMode_Checked return early on it, so programmatic IsChecked changes are not saved as
    /// user choices.
    /// </summary>
    private bool _updatingOutputDevices;
    /// <summary>
    /// Set when a refresh is enqueued and cleared when it runs, so a burst of events yields one
    /// refresh.
    /// </summary>
    private bool _outputRefreshQueued;
    /// <summary>
    /// Set first when the window closes; queued refreshes and the deferred scroll restore check it
    /// and then do nothing.
    /// </summary>
    private bool _outputDevicesClosed;
    /// <summary>
    /// Snapshot of the last completed refresh; a new snapshot that Matches it ends the refresh
    /// before any control is touched.
    /// </summary>
    private OutputSnapshot? _outputSnapshot;
    /// <summary>
    /// Row identities last rendered. The first element holds the isVip flag the rows were built
    /// with, so a change in entitlement forces a rebuild between CheckBox and RadioButton rows.
    /// </summary>
    private (bool Custom, (ExportDeviceChoice Key, string Detail)[] Rows)? _outputRowsSnapshot;
    /// <summary>
    /// Devices whose PropertyChanged this window is subscribed to, kept in step with Devices so
    /// removed devices get unhooked.
    /// </summary>
    private readonly HashSet<DeviceModel> _outputObservedDevices = [];

    /// <summary>
    /// Guard that is true from before InitializeComponent until the initial values are applied, so
    /// the setting handlers fired by those assignments do not write settings.
    /// </summary>
    private bool _isInitializing;
    /// <summary>
    /// Second guard checked by each setting handler alongside _isInitializing.
    /// </summary>
    private bool _suppressHandlers;
    /// <summary>
    /// Makes the Activated handler run its refresh only on the first activation.
    /// </summary>
    private bool _postLoadLocalized;
    private AppWindow _appWindow;
    private WindowStateManager? _windowStateManager;
    private readonly nint _windowHandle;
    /// <summary>
    /// Recomputes and enforces the minimum window size; created before the saved size is restored.
    /// </summary>
    private WindowMinSizeTracker? _minSizeGuard;
    private readonly WindowThemeHost _themeHelper;

    /// <summary>
    /// Tutorial links chosen by UI language in ViewApiTutorialButton_Click.
    /// </summary>
    private const string ApiTutorialZhUrl = "https://share.example/s/api-tutorial";
    private const string ApiTutorialEnUrl = "https://docs.example/device-adaptation-guide.md";

    public UnifiedApiSettingsWindow()
    {
        // Raised before InitializeComponent so handlers that fire while the XAML and the initial
        // values below are applied return without saving.
        _isInitializing = true;
        InitializeComponent();
        WindowContentRegistrar.Register(this, new (string, object)[] { ("root", Content) });
        // The native handle leads to the WindowId and then the AppWindow, which the theme host and
        // the size restore need.
        _windowHandle = WindowNative.GetWindowHandle(this);
        var windowId = Win32Interop.GetWindowIdFromWindow(_windowHandle);
        _appWindow = AppWindow.GetFromWindowId(windowId);
        _themeHelper = new WindowThemeHost(this, _appWindow, () => Content as FrameworkElement, ApplyThemeVisuals, AppTitleBar);
        _themeHelper.Attach();
        // The guard must exist before the restore so ClampToMinSize can raise a saved size that is
        // below the minimum.
        InitializeMinSizeGuard();
        RestoreUnifiedApiWindowState();
        // Saves later size changes into the same two settings that RestoreUnifiedApiWindowState
        // reads.
        _windowStateManager = WindowStateBinder.Bind(this, "UnifiedApiSettingsWindow",
            w => AppSettings.UnifiedApiSettingsWindowWidth = w,
            h => AppSettings.UnifiedApiSettingsWindowHeight = h,
            null, null);
        SizeChanged += UnifiedApiSettingsWindow_SizeChanged;
        Activated += UnifiedApiSettingsWindow_Activated;

        // Initial values come straight from AppSettings while _isInitializing is still true.
        UnifiedApiSwitch.IsOn = AppSettings.UnifiedApiEnabled;
        UnifiedApiPortBox.Value = AppSettings.UnifiedApiPort;
        UnifiedApiAuthSwitch.IsOn = AppSettings.UnifiedApiAuthEnabled;
        UnifiedApiTokenBox.Text = AppSettings.UnifiedApiToken;
        // Index 1 is the LAN item. Any saved value other than "lan" (in any case) selects index 0,
        // so an unknown mode shows as localhost only.
        UnifiedApiBindModeCombo.SelectedIndex =
            string.Equals(AppSettings.UnifiedApiBindMode, "lan", StringComparison.OrdinalIgnoreCase) ? 1 : 0;

        // The same three updates run now, again from the dispatcher queue after the constructor
        // returns, and once more on first activation.
        ApplyLocalizedStaticTexts();
        _isInitializing = false;
        ApplyEntitlementState();
        UpdateAddressText();
        DispatcherQueue.TryEnqueue(() =>
        {
            ApplyLocalizedStaticTexts();
            ApplyEntitlementState();
            UpdateAddressText();
        });
        // Subscribed after the first entitlement pass; Window_Closed removes it.
        AuthService.VipStateChanged += OnVipStateChanged;
        InitializeOutputDevices();
    }

    private static string L(string key) => Localizer.Translate(key);

    /// <summary>
    /// Formats a translated template; the args must fill the placeholders the translation contains.
    /// </summary>
    private static string LF(string key, params object[] args) => string.Format(L(key), args);

    /// <summary>
    /// Picks by language prefix. For example, "zh-CN" gives zh, "es-MX" gives es, and "fr-FR" or
    /// any other language gives en.
    /// </summary>
    private static string LT(string zh, string en, string es)
    {
        if (Localizer.CurrentLanguage.StartsWith("zh", StringComparison.OrdinalIgnoreCase)) return zh;
        if (!Localizer.CurrentLanguage.StartsWith("es", StringComparison.OrdinalIgnoreCase)) return en;
        return es;
    }

    /// <summary>
    /// Each resize asks the min-size guard to recompute its minimum.
    /// </summary>
    private void UnifiedApiSettingsWindow_SizeChanged(object sender, WindowSizeChangedEventArgs args) =>
        _minSizeGuard?.ScheduleUpdate("WindowSizeChanged");

    private void UnifiedApiSettingsWindow_Activated(object sender, WindowActivatedEventArgs args)
    {
        // Only the first activation refreshes texts, entitlement and address; later activations
        // return here.
        if (_postLoadLocalized) return;
        _postLoadLocalized = true;
        ApplyLocalizedStaticTexts();
        ApplyEntitlementState();
        UpdateAddressText();
    }

    /// <summary>
    /// Sets the static labels through LT, so these texts follow the language prefix rule and not
    /// the translation keys that L uses.
    /// </summary>
    private void ApplyLocalizedStaticTexts()
    {
        Title = LT("数据接口（Data API）", "Data API", "API de datos");
        UnifiedApiTitleText.Text = LT("数据接口（HTTP + JSON）", "Data API (HTTP + JSON)", "API de datos (HTTP + JSON)");
        ViewApiTutorialButton.Content = LT("查看接口教程", "View API Tutorial", "Ver tutorial de la API");
        UnifiedApiSwitch.Header = LT("启用数据接口", "Enable Data API", "Activar la API de datos");
        UnifiedApiSwitch.OnContent = LT("开启", "On", "Activado");
        UnifiedApiSwitch.OffContent = LT("关闭", "Off", "Desactivado");
        UnifiedApiPortLabelText.Text = LT("端口", "Port", "Puerto");
        UnifiedApiBindModeCombo.Header = LT("监听范围", "Listen Scope", "Ámbito de escucha");
        UnifiedApiBindLocalhostItem.Content = LT("仅本机（localhost）", "Localhost only", "Solo localhost");
        UnifiedApiBindLanItem.Content = LT("局域网（LAN）", "LAN", "LAN");
        UnifiedApiAuthSwitch.Header = LT("启用 Token 鉴权", "Enable Token Authentication", "Activar autenticación por token");
        UnifiedApiAuthSwitch.OnContent = LT("开启", "On", "Activado");
        UnifiedApiAuthSwitch.OffContent = LT("关闭", "Off", "Desactivado");
        UnifiedApiTokenBox.Header = LT("API Token", "API Token", "Token de API");
        UnifiedApiTokenBox.PlaceholderText = LT("留空表示未配置", "Leave empty for not configured", "Dejar vacío si no está configurado");
        FixLanUrlAclButton.Content = LT("一键修复网络连通性", "One-click Network Fix", "Reparar red con un clic");
        TestLanReachabilityButton.Content = LT("测试本机与局域网连接", "Test local and LAN access", "Probar acceso local y LAN");
        BuyVipButton.Content = LT("立即购买VIP", "Buy VIP Now", "Comprar VIP ahora");
        CloseButton.Content = LT("关闭", "Close", "Cerrar");
    }

    /// <summary>
    /// The root always gets the fallback brush. The card gets it only in a dark skin; otherwise its
    /// local background is cleared so the XAML or style value applies again.
    /// </summary>
    private void ApplyThemeVisuals(ThemeService.ThemeSkin displaySkin)
    {
        RootGrid.Background = WindowThemeHost.GetFallbackBrush();
        if (WindowThemeHost.IsDarkSkin(displaySkin))
        {
            ContentCard.Background = WindowThemeHost.GetFallbackBrush();
            return;
        }
        ContentCard.ClearValue(Border.BackgroundProperty);
    }

    private void RestoreUnifiedApiWindowState()
    {
        if (_appWindow is null) return;
        // Both dimensions must be saved. If only the width is saved, hasSavedSize is false and
        // both fall back to 680 x 652; a saved zero or negative value also falls back.
        var hasSavedSize = AppSettings.UnifiedApiSettingsWindowWidth.HasValue && AppSettings.UnifiedApiSettingsWindowHeight.HasValue;
        var width = hasSavedSize ? AppSettings.UnifiedApiSettingsWindowWidth!.Value : 680;
        var height = hasSavedSize ? AppSettings.UnifiedApiSettingsWindowHeight!.Value : 652;
        if (width <= 0) width = 680;
        if (height <= 0) height = 652;
        // Clamping before Resize keeps a small saved size from being applied below the minimum.
        _minSizeGuard?.ClampToMinSize(ref width, ref height);
        // A failed resize is logged and the window keeps its current size.
        try
        {
            _appWindow.Resize(new SizeInt32(width, height));
        }
        catch (Exception ex)
        {
            Logger.Error("[UnifiedApiSettingsWindow] 恢复窗口大小失败: " + ex.Message);
        }
    }

    private void OnVipStateChanged()
    {
        // Queues the work onto the window's dispatcher so the control updates and the device
        // refresh run on its UI thread.
        DispatcherQueue.TryEnqueue(() =>
        {
            ApplyEntitlementState();
            UpdateAddressText();
            QueueOutputDevicesRefresh();
        });
    }

    private void ApplyEntitlementState()
    {
        var isVip = AuthService.IsVip;
        // Every setting control is enabled for all users; only the token box follows the auth
        // switch, and only the Buy button follows VIP state.
        UnifiedApiSwitch.IsEnabled = true;
        UnifiedApiPortBox.IsEnabled = true;
        UnifiedApiBindModeCombo.IsEnabled = true;
        UnifiedApiAuthSwitch.IsEnabled = true;
        UnifiedApiTokenBox.IsEnabled = UnifiedApiAuthSwitch.IsOn;
        BuyVipButton.Visibility = isVip ? Visibility.Collapsed : Visibility.Visible;
        VipHintText.Text = isVip
            ? LT("VIP已激活，可自选多台或自动输出全部可见设备；2.4G 扩展包的电量权限仍独立生效。",
                "VIP is active. Select multiple devices or automatically export all visible devices. The 2.4G add-on battery permissions still apply independently.",
                "VIP está activo. Selecciona varios dispositivos o exporta automáticamente todos los visibles. Los permisos de batería del paquete 2.4G siguen aplicándose de forma independiente.")
            : LT("免费版可自选 1 台设备，自动模式输出主界面第 1 台；升级 VIP 可自选多台或输出全部可见设备。",
                "Free users can choose one device; automatic mode exports the first visible device. Upgrade to VIP to select multiple devices or export all visible devices.",
                "La versión gratuita permite elegir un dispositivo; el modo automático exporta el primero visible. Actualiza a VIP para seleccionar varios o exportar todos los visibles.");
    }

    private void UpdateAddressText()
    {
        var host = string.Equals(AppSettings.UnifiedApiBindMode, "lan", StringComparison.OrdinalIgnoreCase) ? "+" : "127.0.0.1";
        UnifiedApiAddressText.Text = string.Format(LT("地址：{0}", "Address: {0}", "Dirección: {0}"),
            ApiUrl(host, AppSettings.UnifiedApiPort));
    }

    /// <summary>
    /// The address UnifiedApiServer answers.
    /// </summary>
    internal static string ApiUrl(string host, int port) => $"http://{host}:{port}/api/v1";

    private void ApplyServiceSettings()
    {
        try
        {
            // GetService returns null for an unregistered service, which ?. skips. Any exception
            // is logged, so a settings handler does not throw into the UI.
            App.Current.Services.GetService<UnifiedApiServer>()?.ApplyConfiguration();
            App.Current.Services.GetService<OsdStatusMonitor>()?.Start();
            App.Current.Services.GetService<SnapshotPoller>()?.Start();
        }
        catch (Exception ex)
        {
            Logger.Error("[UnifiedApiSettingsWindow] 应用统一API设置失败: " + ex.Message);
        }
    }

    private void UnifiedApiSwitch_Toggled(object sender, RoutedEventArgs e)
    {
        if (_isInitializing || _suppressHandlers) return;
        AppSettings.UnifiedApiEnabled = UnifiedApiSwitch.IsOn;
        // Turning the API off also clears three dependent export settings and refreshes the app's
        // export switches before the services reapply.
        if (!UnifiedApiSwitch.IsOn)
        {
            AppSettings.RtssOsdEnabled = false;
            AppSettings.RtssOverlayEditorExportEnabled = false;
            AppSettings.Aida64ImportValuesExportEnabled = false;
            App.Current.RefreshExportSwitches();
        }
        ApplyServiceSettings();
        ApplyLocalizedStaticTexts();
        UpdateAddressText();
    }

    private void UnifiedApiPortBox_ValueChanged(NumberBox sender, NumberBoxValueChangedEventArgs args)
    {
        if (_isInitializing || _suppressHandlers) return;
        // NumberBox reports NaN when cleared; the saved port is then left as it was.
        if (double.IsNaN(sender.Value)) return;
        // Rounds to the nearest integer, e.g. 8080.6 becomes 8081, before saving and reapplying.
        var port = (int)Math.Round(sender.Value);
        AppSettings.UnifiedApiPort = port;
        UpdateAddressText();
        ApplyServiceSettings();
    }

    private void UnifiedApiBindModeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isInitializing || _suppressHandlers) return;
        if (UnifiedApiBindModeCombo.SelectedItem is ComboBoxItem item)
        {
            // The item's Tag holds the saved mode string; a missing Tag falls back to "localhost".
            AppSettings.UnifiedApiBindMode = item.Tag?.ToString() ?? "localhost";
            ApplyLocalizedStaticTexts();
            UpdateAddressText();
            ApplyServiceSettings();
        }
    }

    private void UnifiedApiAuthSwitch_Toggled(object sender, RoutedEventArgs e)
    {
        if (_isInitializing || _suppressHandlers) return;
        AppSettings.UnifiedApiAuthEnabled = UnifiedApiAuthSwitch.IsOn;
        // Keeps the token box's enabled state in step with the switch, as ApplyEntitlementState
        // does.
        UnifiedApiTokenBox.IsEnabled = UnifiedApiAuthSwitch.IsOn;
        ApplyLocalizedStaticTexts();
        ApplyServiceSettings();
    }

    private void UnifiedApiTokenBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_isInitializing || _suppressHandlers) return;
        // The token is trimmed before saving. Services reapply only while auth is on; with auth
        // off the new token is saved but not pushed.
        AppSettings.UnifiedApiToken = UnifiedApiTokenBox.Text?.Trim() ?? string.Empty;
        if (UnifiedApiAuthSwitch.IsOn) ApplyServiceSettings();
    }

    private void BuyVipButton_Click(object sender, RoutedEventArgs e) => App.Current.OpenPurchaseDefault();

    private async void FixLanUrlAclButton_Click(object sender, RoutedEventArgs e)
    {
        // The port is read once, so the commands, the rule name and the dialogs all use the same
        // value.
        var port = AppSettings.UnifiedApiPort;
        var lanPrefix = $"http://+:{port}/";
        var loopbackPrefix = $"http://127.0.0.1:{port}/";
        var localhostPrefix = $"http://localhost:{port}/";
        string[] removeCommands =
        [
            "netsh http delete urlacl url=" + lanPrefix,
            "netsh http delete urlacl url=" + loopbackPrefix,
            "netsh http delete urlacl url=" + localhostPrefix
        ];
        string[] addCommands =
        [
            "netsh http add urlacl url=" + lanPrefix + " user=Everyone",
            "netsh http add urlacl url=" + loopbackPrefix + " user=Everyone",
            "netsh http add urlacl url=" + localhostPrefix + " user=Everyone"
        ];
        var ruleName = $"EasyBluetooth LAN {port}";
        var firewallCommand = $"netsh advfirewall firewall add rule name=\"{ruleName}\" dir=in action=allow protocol=TCP localport={port} profile=any";
        var commandScript = $"{string.Join(" & ", removeCommands.Select(c => c + " >nul 2>&1"))} & {string.Join(" & ", addCommands)} & {firewallCommand}";

        // The confirmation lists the exact commands; any answer but the primary button returns
        // before elevation is requested.
        var confirmDialog = new ContentDialog
        {
            Title = L("UnifiedApiSettingsWindow.FixLanConfirmDialog.Title"),
            Content = LF("UnifiedApiSettingsWindow.FixLanConfirmDialog.Content",
                string.Join("\n", removeCommands), string.Join("\n", addCommands), firewallCommand),
            PrimaryButtonText = L("UnifiedApiSettingsWindow.FixLanConfirmDialog.PrimaryButton"),
            CloseButtonText = L("Common.Cancel"),
            XamlRoot = Content.XamlRoot
        };
        if (await DialogGate.ShowConfirmAsync(confirmDialog, -1) != ContentDialogResult.Primary) return;

        try
        {
            // The runas verb with UseShellExecute asks Windows for elevation; cmd /c runs the
            // chain and exits.
            var startInfo = new ProcessStartInfo
            {
                FileName = "cmd.exe",
                Arguments = "/c " + commandScript,
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden
            };
            using var process = Process.Start(startInfo);
            if (process is null) throw new InvalidOperationException("无法启动修复命令进程。");
            // Waits synchronously for the elevated process; with & chaining, cmd reports the exit
            // code of the last command in the chain.
            process.WaitForExit();
            if (process.ExitCode != 0) throw new InvalidOperationException($"修复命令执行失败，退出码：{process.ExitCode}");
            var completedDialog = new ContentDialog
            {
                Title = L("UnifiedApiSettingsWindow.FixCompletedDialog.Title"),
                Content = L("UnifiedApiSettingsWindow.FixCompletedDialog.Content"),
                CloseButtonText = L("Common.OK"),
                XamlRoot = Content.XamlRoot
            };
            await DialogGate.ShowConfirmAsync(completedDialog, -1);
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            // A Win32Exception with native code 1223 gets the cancelled dialog instead of the
            // failure dialog.
            var cancelledDialog = new ContentDialog
            {
                Title = L("Common.Cancelled"),
                Content = L("UnifiedApiSettingsWindow.FixCancelledDialog.Content"),
                CloseButtonText = L("Common.OK"),
                XamlRoot = Content.XamlRoot
            };
            await DialogGate.ShowConfirmAsync(cancelledDialog, -1);
        }
        catch (Exception ex)
        {
            // Any other exception is logged and shown with its message and the full command lists.
            Logger.Error("[UnifiedApiSettingsWindow] URLACL修复失败: " + ex.Message);
            var failedDialog = new ContentDialog
            {
                Title = L("UnifiedApiSettingsWindow.FixFailedDialog.Title"),
                Content = LF("UnifiedApiSettingsWindow.FixFailedDialog.Content",
                    ex.Message, string.Join("\n", removeCommands), string.Join("\n", addCommands), firewallCommand),
                CloseButtonText = L("Common.OK"),
                XamlRoot = Content.XamlRoot
            };
            await DialogGate.ShowConfirmAsync(failedDialog, -1);
        }
    }

    private async void TestLanReachabilityButton_Click(object sender, RoutedEventArgs e)
    {
        var port = AppSettings.UnifiedApiPort;
        var localhostUrl = ApiUrl("127.0.0.1", port);
        var dnsLocalhostUrl = ApiUrl("localhost", port);
        var lanAddress = GetFirstLanIPv4();
        // With no usable IPv4 address, lanUrl stays null and the LAN probe is replaced by a
        // localized no-address text.
        var lanUrl = string.IsNullOrWhiteSpace(lanAddress) ? null : ApiUrl(lanAddress, port);
        using var httpClient = CreateProbeClient();
        var loopbackResult = await ProbeUrlAsync(httpClient, localhostUrl);
        var localhostNameResult = await ProbeUrlAsync(httpClient, dnsLocalhostUrl);
        var lanResult = lanUrl is null
            ? L("UnifiedApiSettingsWindow.LanResult.NoAddress")
            : await ProbeUrlAsync(httpClient, lanUrl);
        string suggestion;
        if (!loopbackResult.Contains("HTTP 200", StringComparison.OrdinalIgnoreCase)
            && !localhostNameResult.Contains("HTTP 200", StringComparison.OrdinalIgnoreCase))
            suggestion = L("UnifiedApiSettingsWindow.LanSuggestion.LoopbackFailed");
        else if (lanUrl is not null && !lanResult.Contains("HTTP 200", StringComparison.OrdinalIgnoreCase))
            suggestion = L("UnifiedApiSettingsWindow.LanSuggestion.LanFailed");
        else
            suggestion = L("UnifiedApiSettingsWindow.LanSuggestion.Passed");

        // Template arguments in order: two loopback URLs with their results, the LAN URL or a
        // label, the LAN result, and the suggestion.
        var resultDialog = new ContentDialog
        {
            Title = L("UnifiedApiSettingsWindow.LanTestResultDialog.Title"),
            Content = LF("UnifiedApiSettingsWindow.LanTestResultDialog.Content",
                localhostUrl, loopbackResult, dnsLocalhostUrl, localhostNameResult,
                lanUrl ?? L("UnifiedApiSettingsWindow.LanAddressLabel"), lanResult, suggestion),
            CloseButtonText = L("Common.OK"),
            XamlRoot = Content.XamlRoot
        };
        await DialogGate.ShowConfirmAsync(resultDialog, -1);
    }

    /// <summary>
    /// Each probe fails after 5 seconds, so an unreachable address cannot hang the dialog for long.
    /// The token header is added only when auth is on and the token is not blank. Otherwise the
    /// probes go out without it.
    /// </summary>
    internal static HttpClient CreateProbeClient()
    {
        var httpClient = HttpClientFactory.CreateHttpClient(TimeSpan.FromSeconds(5));
        if (AppSettings.UnifiedApiAuthEnabled)
        {
            var token = (AppSettings.UnifiedApiToken ?? string.Empty).Trim();
            if (!string.IsNullOrWhiteSpace(token))
            {
                // The server compares the whole Authorization header with the token, so it goes
                // out unparsed. Remove before Add keeps a single header value.
                httpClient.DefaultRequestHeaders.Remove("Authorization");
                httpClient.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", token);
            }
        }
        return httpClient;
    }

    private static async Task<string> ProbeUrlAsync(HttpClient client, string url)
    {
        // Never throws: any exception, including the 5 second client timeout, becomes a localized
        // failure line.
        try
        {
            using var response = await client.GetAsync(url);
            var server = response.Headers.Server?.ToString() ?? "-";
            var contentType = response.Content.Headers.ContentType?.ToString() ?? "-";
            var bodyHint = string.Empty;
            // The body is read only for 4xx and 5xx answers. A 200-character error body becomes
            // its first 120 characters plus "...", with line breaks turned into spaces so the
            // result stays on one line.
            if ((int)response.StatusCode >= 400)
            {
                var body = await response.Content.ReadAsStringAsync();
                if (!string.IsNullOrWhiteSpace(body))
                {
                    body = body.Trim();
                    if (body.Length > 120) body = body[..120] + "...";
                    bodyHint = "; Body=" + body.Replace("\r", " ").Replace("\n", " ");
                }
            }
            // A success reads like "HTTP 200 OK; Server=-; Content-Type=application/json", which
            // starts with the "HTTP 200" text the caller searches for.
            return $"HTTP {(int)response.StatusCode} {response.ReasonPhrase}; Server={server}; Content-Type={contentType}{bodyHint}";
        }
        catch (Exception ex)
        {
            return LF("UnifiedApiSettingsWindow.ProbeRequestFailed", ex.Message);
        }
    }

    /// <summary>
    /// Walks interfaces in the order the OS returns them and takes the first IPv4, non-loopback
    /// unicast address on an up, non-loopback interface; it returns null when there is none.
    /// </summary>
    private static string? GetFirstLanIPv4() =>
        NetworkInterface.GetAllNetworkInterfaces()
            .Where(nic => nic.OperationalStatus == OperationalStatus.Up)
            .Where(nic => nic.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .SelectMany(nic => nic.GetIPProperties().UnicastAddresses)
            .Select(addr => addr.Address)
            .FirstOrDefault(ip => ip.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(ip))
            ?.ToString();

    private async void ViewApiTutorialButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // A Chinese UI opens the Chinese tutorial; every other language, Spanish included,
            // opens the English one.
            var url = Localizer.CurrentLanguage.StartsWith("zh", StringComparison.OrdinalIgnoreCase)
                ? ApiTutorialZhUrl
                : ApiTutorialEnUrl;
            // A false result from the launcher shows the URL in a dialog; an exception shows its
            // message instead.
            if (!await Windows.System.Launcher.LaunchUriAsync(new Uri(url)))
            {
                var browserDialog = new ContentDialog
                {
                    Title = L("UnifiedApiSettingsWindow.OpenFailedDialog.Title"),
                    Content = LF("UnifiedApiSettingsWindow.OpenFailedDialog.BrowserContent", url),
                    CloseButtonText = L("Common.OK"),
                    XamlRoot = Content.XamlRoot
                };
                await DialogGate.ShowConfirmAsync(browserDialog, -1);
            }
        }
        catch (Exception ex)
        {
            var errorDialog = new ContentDialog
            {
                Title = L("UnifiedApiSettingsWindow.OpenFailedDialog.Title"),
                Content = LF("UnifiedApiSettingsWindow.OpenFailedDialog.ExceptionContent", ex.Message),
                CloseButtonText = L("Common.OK"),
                XamlRoot = Content.XamlRoot
            };
            await DialogGate.ShowConfirmAsync(errorDialog, -1);
        }
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

    private void Window_Closed(object sender, WindowEventArgs args)
    {
        // Output teardown runs first, so _outputDevicesClosed is set before anything else and
        // queued refreshes then do nothing.
        DisposeOutputDevices();
        Closed -= Window_Closed;
        _windowStateManager?.Stop();
        _windowStateManager = null;
        SizeChanged -= UnifiedApiSettingsWindow_SizeChanged;
        Activated -= UnifiedApiSettingsWindow_Activated;
        _themeHelper.Dispose();
        _minSizeGuard?.Dispose();
        _minSizeGuard = null;
        AuthService.VipStateChanged -= OnVipStateChanged;
        WindowDetacher.Detach(this);
    }

    private void InitializeMinSizeGuard()
    {
        // 560 x 420 are passed as the base minimum alongside the dynamic size callback.
        _minSizeGuard = new WindowMinSizeTracker("UnifiedApiSettingsWindow", _windowHandle, GetDynamicMinWindowSizeLogical, 560, 420);
    }

    private (double Width, double Height) GetDynamicMinWindowSizeLogical()
    {
        // The width fits the longest address text, measured at size 12 with the highest port, plus
        // 20. A measured 480 gives 500, max(520, 500) is 520, and plus 40 gives 560; a measured
        // 600 gives 660. The height stays 420.
        var addressWidth = WindowMinSizeTracker.MeasureTextWidth("地址：http://127.0.0.1:65535/api/v1/status", 12) + 20;
        var width = Math.Max(560, 40 + Math.Max(520, addressWidth));
        double height = 420;
        return (width, height);
    }

    private void InitializeOutputDevices()
    {
        // GetRequiredService throws if either service is unregistered, and that exception leaves
        // the constructor.
        _outputViewModel = App.Current.Services.GetRequiredService<MainWindowViewModel>();
        _outputSnapshotProvider = App.Current.Services.GetRequiredService<UnifiedApiSnapshotBuilder>();
        _outputViewModel.Devices.CollectionChanged += OutputDevices_CollectionChanged;
        _outputViewModel.ExportPolicyChanged += QueueOutputDevicesRefresh;
        // The initial refresh follows the three subscriptions on the same line, so the list is
        // filled without waiting for an event.
        ExportSelectionStore.Changed += QueueOutputDevicesRefresh; RefreshOutputDevices();
    }

    /// <summary>
    /// Builds a new List from the builder's order on every call; the order is the export order.
    /// </summary>
    private List<DeviceModel> GetOutputCandidates() =>
        _outputSnapshotProvider!.GetOrderedDevices().ToList();

    /// <summary>
    /// The key is the device's order key; the name falls back from DisplayName to Name to empty.
    /// </summary>
    private static ExportDeviceChoice ToOutputChoice(DeviceModel device) => new(
            DeviceOrderService.GetOrderKey(device),
            device.DisplayName ?? device.Name ?? string.Empty);
    private void OutputDevices_CollectionChanged(object? sender,
        System.Collections.Specialized.NotifyCollectionChangedEventArgs e) =>
        QueueOutputDevicesRefresh();

    private void OutputDevice_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only the listed properties queue a refresh; other property changes are ignored, so they
        // never rebuild rows.
        if (e.PropertyName is nameof(DeviceModel.Name) or
            nameof(DeviceModel.CustomName) or nameof(DeviceModel.DisplayName) or
            nameof(DeviceModel.ConnectionStatus) or nameof(DeviceModel.UserConfigKey) or
            nameof(DeviceModel.IsPlaceholder) or nameof(DeviceModel.DeviceId) or
            nameof(DeviceModel.Source))
            QueueOutputDevicesRefresh();
    }

    private void QueueOutputDevicesRefresh()
    {
        // Returns if the window is closed or a refresh is already pending, so many events in one
        // dispatcher turn cause a single refresh.
        if (_outputDevicesClosed || _outputRefreshQueued) return;
        _outputRefreshQueued = true;
        // If TryEnqueue fails, the flag is cleared so a later call can try again.
        if (!DispatcherQueue.TryEnqueue(() =>
        {
            _outputRefreshQueued = false;
            if (!_outputDevicesClosed) RefreshOutputDevices();
        })) _outputRefreshQueued = false;
    }

    private void RefreshOutputDevices()
    {
        if (_outputViewModel is null || _outputDevicesClosed) return;
        // Diffs the observed set against Devices: stale devices are unhooked and removed and new
        // ones hooked, so each observed device has one handler.
        var current = _outputViewModel.Devices.ToHashSet();
        // ToArray copies the stale devices first because the loop removes from the set it reads.
        foreach (var stale in _outputObservedDevices.Except(current).ToArray())
        {
            stale.PropertyChanged -= OutputDevice_PropertyChanged;
            _outputObservedDevices.Remove(stale);
        }
        foreach (var added in current.Except(_outputObservedDevices))
        {
            added.PropertyChanged += OutputDevice_PropertyChanged;
            _outputObservedDevices.Add(added);
        }
        var isVip = AuthService.IsVip;
        var policy = ExportSelectionStore.Load();
        var devices = GetOutputCandidates();
        // The snapshot holds what the rendered list depends on: policy, VIP state, language, each
        // device's choice, status and source, and the saved order.
        var snapshot = new OutputSnapshot(
            policy, isVip, Localizer.CurrentLanguage,
            devices.Select(device => new DeviceSnapshotItem2(
                ToOutputChoice(device), device.ConnectionStatus, device.Source)),
            DeviceOrderService.LoadOrder());
        // A match means nothing shown has changed, so the controls are left alone.
        if (snapshot.Matches(_outputSnapshot)) return;
        // Setting IsChecked below raises Checked events; this flag makes those handlers return
        // instead of saving.
        _updatingOutputDevices = true;
        try
        {
            // selected is what would be exported now under the policy; profile is the saved custom
            // list, which can hold devices that are hidden or absent.
            var selected = policy.Filter(devices, DeviceOrderService.GetOrderKey, isVip);
            var profile = policy.GetProfile(isVip);
            var modeText = policy.Custom ? LT("自定义", "Custom", "Personalizado") : LT("自动", "Automatic", "Automático");
            OutputDevicesExpander.Header = string.Format(
                LT("输出设备 · {0} · 当前输出 {1} 台", "Output devices · {0} · Exporting {1}", "Dispositivos de salida · {0} · Exportando {1}"),
                modeText, selected.Count);
            OutputDevicesScopeText.Text = LT("同时应用于 HTTP API、Game Bar、RTSS 和 AIDA64。输出顺序跟随主界面，隐藏设备不导出。",
                "Applies to HTTP API, Game Bar, RTSS and AIDA64. Output follows the main window order; hidden devices are excluded.",
                "Se aplica a HTTP API, Game Bar, RTSS y AIDA64. La salida sigue el orden de la ventana principal; se excluyen los dispositivos ocultos.");
            OutputAutomaticRadio.Content = LT("自动选择", "Automatic", "Automático");
            OutputCustomRadio.Content = LT("自定义选择", "Custom selection", "Selección personalizada");
            OutputAutomaticRadio.IsChecked = !policy.Custom;
            OutputCustomRadio.IsChecked = policy.Custom;
            OutputCustomPanel.Visibility = policy.Custom ? Visibility.Visible : Visibility.Collapsed;
            OutputDevicesModeHint.Text = policy.Custom
                ? LT("仅输出所选设备；新设备不会自动加入。设备隐藏或消失后保留选择，恢复可见后恢复输出。",
                    "Only selected devices are exported; new devices are not added automatically. Selections are retained while hidden or absent and resume when visible again.",
                    "Solo se exportan los dispositivos seleccionados; los nuevos no se añaden automáticamente. La selección se conserva mientras estén ocultos o ausentes y se reanuda cuando vuelven a estar visibles.")
                : LT("免费版输出主界面第一台设备，VIP 输出全部可见设备（包括以后新增的设备）。",
                    "Free users export the first device in the main window. VIP exports all visible devices, including newly added devices.",
                    "La versión gratuita exporta el primer dispositivo de la ventana principal. VIP exporta todos los visibles, incluidos los nuevos.");
            OutputSelectAllButton.Content = LT("全选当前可见设备", "Select all visible", "Seleccionar todos los visibles");
            OutputSelectAllButton.Visibility = isVip ? Visibility.Visible : Visibility.Collapsed;
            OutputClearButton.Content = LT("清空选择", "Clear selection", "Borrar selección");
            OutputDevicesCountText.Text = string.Format(
                LT("当前列表已选择 {0} 台，当前可输出 {1} 台。修改后立即保存。",
                    "Selected in the current list: {0}. Currently exportable: {1}. Changes are saved immediately.",
                    "Seleccionados en la lista actual: {0}. Exportables ahora: {1}. Los cambios se guardan inmediatamente."),
                selected.Count, selected.Count);
            OutputDevicesEmptyText.Visibility = selected.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            // The empty text gives one of three reasons: automatic mode with nothing visible,
            // custom mode with an empty saved list, or a saved list whose devices are not among
            // the candidates.
            OutputDevicesEmptyText.Text = !policy.Custom
                ? LT("当前没有可输出的可见设备。",
                    "No visible devices are currently available to export.",
                    "No hay dispositivos visibles disponibles para exportar.")
                : profile.Count == 0
                    ? LT("尚未选择设备，当前输出为空；不会自动选择其他设备。",
                        "No devices selected. Output is empty; other devices will not be selected automatically.",
                        "No hay dispositivos seleccionados. La salida está vacía; no se seleccionarán otros automáticamente.")
                    : LT("所选设备当前已隐藏或不在设备列表中，输出为空；恢复可见后自动恢复输出。",
                        "Selected devices are hidden or absent. Output is empty and resumes when they are visible again.",
                        "Los dispositivos seleccionados están ocultos o ausentes. La salida está vacía y se reanudará cuando vuelvan a estar visibles.");
            // Automatic mode draws no per-device rows, so it records the snapshot and stops here;
            // the finally still clears the update flag.
            if (!policy.Custom) { _outputSnapshot = snapshot; return; }
            var rows = new List<OutputRow>();
            // Keys compare case-insensitively, so "abc" in the profile selects a device keyed
            // "ABC".
            var selectedKeys = profile.Select(choice => choice.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Names shared by two or more devices, ignoring case, get extra detail. For example,
            // two devices both named Headset get " · Source · last 12 key characters" after their
            // status so the rows can be told apart.
            var duplicateNames = devices.GroupBy(device => ToOutputChoice(device).Name, StringComparer.OrdinalIgnoreCase)
                .Where(group => group.Count() > 1).Select(group => group.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var device in devices)
            {
                var choice = ToOutputChoice(device);
                var detail = device.ConnectionStatus ?? string.Empty;
                if (duplicateNames.Contains(choice.Name)) detail += $" · {device.Source} · {ShortOutputIdentity(choice.Key)}";
                rows.Add(new OutputRow(choice, detail, selectedKeys.Contains(choice.Key)));
            }
            RenderOutputDeviceRows(rows, isVip);
            _outputSnapshot = snapshot;
        }
        finally { _updatingOutputDevices = false; }
    }

    /// <summary>
    /// Keeps the last 12 characters, e.g. "0123456789ABCDEF" becomes "456789ABCDEF"; keys of 12
    /// characters or fewer stay whole.
    /// </summary>
    private static string ShortOutputIdentity(string key) =>
        key.Length <= 12 ? key : key[^12..];

    private void RenderOutputDeviceRows(List<OutputRow> rows, bool isVip)
    {
        var snapshotRows = rows.Select(row => (row.Choice, row.Detail)).ToArray();
        // With the same entitlement and the same row identities, only IsChecked is updated in
        // place by index, which keeps focus and scroll. The ToggleButton cast covers both CheckBox
        // and RadioButton rows.
        if (_outputRowsSnapshot is { } previous
            && previous.Custom == isVip && previous.Rows.SequenceEqual(snapshotRows))
        {
            for (var i = 0; i < rows.Count; i++)
                ((ToggleButton)OutputDeviceList.Children[i]).IsChecked = rows[i].Selected;
            return;
        }
        // Before a rebuild, the scroll offset and the Tag (choice key) of the focused element are
        // saved.
        var offset = OutputDeviceScrollViewer.VerticalOffset;
        var focusedKey = Content.XamlRoot is { } root
            ? (FocusManager.GetFocusedElement(root) as FrameworkElement)?.Tag as string
            : null;
        OutputDeviceList.Children.Clear();
        foreach (var row in rows)
        {
            AddOutputDeviceRow(row.Choice, row.Detail, row.Selected, isVip);
        }
        _outputRowsSnapshot = (isVip, snapshotRows);
        // Focus returns to the new control with the same key, if one exists.
        if (focusedKey is not null)
            OutputDeviceList.Children.OfType<Control>()
                .FirstOrDefault(control => Equals(control.Tag, focusedKey))?.Focus(FocusState.Programmatic);
        // The scroll restore is deferred to a later dispatcher pass, after the new children are
        // added, and skipped if the window has closed.
        DispatcherQueue.TryEnqueue(() =>
        {
            if (!_outputDevicesClosed)
                OutputDeviceScrollViewer.ChangeView(null, offset, null, disableAnimation: true);
        });
    }

    private void AddOutputDeviceRow(ExportDeviceChoice choice, string detail, bool selected, bool isVip)
    {
        // The label falls back to the short key when the name is blank; the second line shows the
        // detail at a smaller size and lower opacity.
        var text = new StackPanel { Spacing = 2 };
        text.Children.Add(new TextBlock
        {
            Text = string.IsNullOrWhiteSpace(choice.Name) ? ShortOutputIdentity(choice.Key) : choice.Name,
            TextWrapping = TextWrapping.Wrap
        });
        text.Children.Add(new TextBlock
        {
            Text = detail,
            FontSize = 12,
            Opacity = 0.7,
            TextWrapping = TextWrapping.Wrap
        });
        // VIP rows are CheckBoxes with both Checked and Unchecked wired, so any number can be
        // selected.
        if (isVip)
        {
            var check = new CheckBox
            {
                Content = text,
                Tag = choice.Key,
                IsChecked = selected,
                HorizontalAlignment = HorizontalAlignment.Stretch
            };
            check.Checked += (_, _) => ChangeOutputChoice(choice, true);
            check.Unchecked += (_, _) => ChangeOutputChoice(choice, false);
            OutputDeviceList.Children.Add(check);
            return;
        }

        // Free rows share one radio group, so only Checked is wired. Choosing another row replaces
        // the selection in ChangeOutputChoice, not through an Unchecked event.
        var radio = new RadioButton
        {
            Content = text,
            Tag = choice.Key,
            GroupName = "OutputDevice",
            IsChecked = selected,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        radio.Checked += (_, _) => ChangeOutputChoice(choice, true);
        OutputDeviceList.Children.Add(radio);
    }

    private void ChangeOutputChoice(ExportDeviceChoice choice, bool selected)
    {
        // Returns during a refresh so programmatic checks are not saved, and after the window
        // closes.
        if (_updatingOutputDevices || _outputDevicesClosed) return;
        // Selecting a device that is no longer a candidate saves nothing and queues a re-render
        // instead.
        if (selected && !GetOutputCandidates().Any(device => ExportDeviceSelectionState.SameKey(
                DeviceOrderService.GetOrderKey(device), choice.Key)))
        { QueueOutputDevicesRefresh(); return; }
        // Starts from the saved list without this key. With VIP and [A,B], unchecking B gives [A]
        // and checking C gives [A,C]; a free user with [A] who selects B gets the list cleared
        // first and then [B].
        var profile = ExportSelectionStore.Load().GetProfile(AuthService.IsVip)
            .Where(item => !ExportDeviceSelectionState.SameKey(item.Key, choice.Key))
            .ToList();
        if (selected) { if (!AuthService.IsVip) profile.Clear(); profile.Add(choice); }
        ExportSelectionStore.SetCustomDevices(profile);
    }

    private void OutputMode_Checked(object sender, RoutedEventArgs e)
    {
        // Both mode radios share this handler; the sender decides between custom and automatic.
        if (_isInitializing || _updatingOutputDevices || _outputViewModel is null) return;
        var currentPolicy = ExportSelectionStore.Load();
        // The saved list becomes what the current policy exports, so switching to custom starts
        // from the devices automatic mode was exporting, e.g. a free user's first device.
        var profile = currentPolicy.Filter(GetOutputCandidates(),
            DeviceOrderService.GetOrderKey,
            AuthService.IsVip)
            .Select(ToOutputChoice).ToList();
        ExportSelectionStore.Save(sender == OutputCustomRadio, profile);
    }

    private void OutputSelectAllButton_Click(object sender, RoutedEventArgs e)
    {
        // Ignored for non-VIP users; the button is also collapsed for them.
        if (!AuthService.IsVip) return;
        // Keeps the saved entries, including hidden or absent ones, and appends every current
        // candidate.
        var all = ExportSelectionStore.Load().GetProfile(true)
            .Concat(GetOutputCandidates().Select(ToOutputChoice));
        ExportSelectionStore.SetCustomDevices(all);
    }
    /// <summary>
    /// Saves an empty custom list; in custom mode the output then becomes empty and no device is
    /// chosen automatically.
    /// </summary>
    private void OutputClearButton_Click(object sender, RoutedEventArgs e) =>
        ExportSelectionStore.SetCustomDevices(Array.Empty<ExportDeviceChoice>());

    private void DisposeOutputDevices()
    {
        // Set before unsubscribing so any refresh or scroll restore already queued sees it and
        // stops.
        _outputDevicesClosed = true;
        ExportSelectionStore.Changed -= QueueOutputDevicesRefresh;
        if (_outputViewModel is not null)
        {
            _outputViewModel.Devices.CollectionChanged -= OutputDevices_CollectionChanged;
            _outputViewModel.ExportPolicyChanged -= QueueOutputDevicesRefresh;
        }
        foreach (var device in _outputObservedDevices) device.PropertyChanged -= OutputDevice_PropertyChanged;
        _outputObservedDevices.Clear();
    }

    /// <summary>
    /// One rendered row: the device choice, its status line, and whether the device is in the saved
    /// list.
    /// </summary>
    private sealed record OutputRow(ExportDeviceChoice Choice, string Detail, bool Selected);
}
