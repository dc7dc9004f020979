/*
 * Runs the app's one-time startup sequence, offers updates and handles referral and widget
 * outcomes on the App class. RunStartupAsync serializes callers through startupLock and uses
 * startupCompleted so the full sequence runs once, with later calls only possibly re-activating
 * the window. OfferUpdateAsync drives check, prompt, download and restart through
 * UpdateManagerService, while CheckForUpdatesAsync is its interactive entry point.
 * EnsureWidgetAsync waits briefly for the startup entitlement refresh before deciding whether the
 * widget may be shown.
 */
using System;
using System.Threading.Tasks;
using App.Controls;
using EasyBluetooth.Models;
using EasyBluetooth.Services;
using EasyBluetooth.Services.Updates;
using EasyBluetooth.ViewModels;
using Localization;
using Localization2;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Velopack;
using static Localization2.Localizer;

namespace EasyBluetooth;

/// <summary>
///     Provides application-specific behavior to supplement the default Application class.
/// </summary>
public partial class App : Application
{

    /// <summary>
    /// Does nothing without a main window or a registered update service, so it can be called
    /// before the UI exists; the flag only decides whether "no update" is reported to the user.
    /// </summary>
    private async Task OfferUpdateAsync(bool interactive)
    {
        if (mainAppWindow == null) return;
        UpdateManagerService? updateService = Services.GetService<UpdateManagerService>();
        if (updateService == null) return;
        UpdateInfo? update = await updateService.TryCheckForUpdatesAsync().ConfigureAwait(true);
        if (update == null)
        {
            // Silent checks stay quiet when nothing is found, so background checks never raise a
            // dialog.
            if (!interactive)
                return;
            await ShowDialogAsync(Localize(StringTable.BvY()), Localize(StringTable.BWD()), null, Localize(StringTable.BWx()), null).ConfigureAwait(true);
            return;
        }

        // The version shown falls back to a fixed table string when the release or its version is
        // missing.
        string str = update.TargetFullRelease?.Version?.ToString() ?? StringTable.hx();
        ContentDialogResult contentDialogResult = await ShowDialogAsync(LocalizeOrDefault(str), Translate(StringTable.bgs()), Translate(StringTable.bgT()), Translate(StringTable.bgt()), Translate(StringTable.bgU())).ConfigureAwait(true);
        // Secondary permanently turns off automatic updates through AppSettings; any result other
        // than Primary or Secondary, such as closing the dialog, just returns.
        if (contentDialogResult == ContentDialogResult.Secondary)
        {
            AppSettings.EnableAutoUpdate = false;
        }
        else
        {
            if (contentDialogResult != ContentDialogResult.Primary)
                return;
            // A failed download shows an error dialog and keeps the app running; only a successful
            // download reaches ApplyUpdatesAndRestart.
            if (!await updateService.TryDownloadUpdatesAsync(update).ConfigureAwait(true))
                await ShowDialogAsync(Localize(StringTable.BWA()), Localize(StringTable.BWF()), null, Localize(StringTable.BWx()), null).ConfigureAwait(true);
            else
                updateService.ApplyUpdatesAndRestart(update);
        }
    }
    /// <summary>
    /// User-triggered entry point, so the "no update" dialog is shown.
    /// </summary>
    public async Task CheckForUpdatesAsync()
    {
        await OfferUpdateAsync(true).ConfigureAwait(true);
    }
    /// <summary>
    /// All startup steps run while startupLock is held, so a second call waits until the first has
    /// finished and then takes the short path below.
    /// </summary>
    private async Task RunStartupAsync(bool? showOverride)
    {
        await startupLock.WaitAsync().ConfigureAwait(true);
        try
        {
            // A repeat call only logs, and activates the window only when the override is true;
            // null and false both leave the window as it is.
            if (startupCompleted)
            {
                Logger.Info(StringTable.bgu() + (showOverride.HasValue ? showOverride.Value.ToString() : StringTable.StringAt677()), StringTable.bgV(), StringTable.StringAt602(), 326);
                if (showOverride.GetValueOrDefault())
                    ActivateMainWindow();

                return;
            }

            string overrideText = showOverride.HasValue ? showOverride.Value.ToString() : StringTable.StringAt677();
            Logger.Info($"{StringTable.bgv()}{launchedMinimized}{StringTable.bgW()}{appIdentifier}{StringTable.bgw()}{overrideText}", StringTable.bgV(), StringTable.StringAt602(), 335);
            ShowMainWindow();
            await FinishStartupAsync().ConfigureAwait(true);
            PluginGuide.UpdateInvitationState();
            // The notice is shown once, and the flag is saved only after ShowUserNotice returns.
            if (!AppSettings.HasAcknowledgedUserNotice)
            {
                ShowUserNotice();
                AppSettings.HasAcknowledgedUserNotice = true;
            }

            Logger.Info($"{StringTable.bgX()}{shortDelay.TotalSeconds.ToString(StringTable.PX())}{StringTable.bgx()}", StringTable.bgV(), StringTable.StringAt602(), 353);
            await RunActivationAsync().ConfigureAwait(true);
            entitlementRefreshed = true;
            SyncEntitlementTexts();
            Logger.Info(StringTable.bgY(), StringTable.bgV(), StringTable.StringAt602(), 358);
            SubscribeToServiceEvents();
            SubscribeNotifications();
            bool isReady = await ShouldShowWindowAsync().ConfigureAwait(true);
            // The window is shown if ShouldShowWindowAsync says so; otherwise an explicit override
            // wins, and with no override the inverse of LaunchMinimized is used. Example: override
            // null, LaunchMinimized true, isReady false gives false, so the window stays hidden.
            bool flag = isReady || (showOverride ?? !AppSettings.LaunchMinimized);
            if (flag)
                ActivateMainWindow();

            StartServices();
            StartRefreshTimer();
            (mainAppWindow as MainWindow2)?.StartRefreshTimer();
            await RunDeferredStartupAsync().ConfigureAwait(true);
            await RefreshChangelogAsync().ConfigureAwait(true);
            // Set only after every earlier step succeeds, so an exception leaves it false and the
            // next call reruns the whole sequence.
            startupCompleted = true;
            PluginGuide.StartPollingIfNeeded();
            RefreshDevices();
            Logger.Info($"{StringTable.bgy()}{flag}{StringTable.bgZ()}{AppSettings.LaunchMinimized}{StringTable.bgz()}{isReady}", StringTable.bgV(), StringTable.StringAt602(), 380);
            Logger.Info(StringTable.bHA(), StringTable.bgV(), StringTable.StringAt602(), 382);
        }
        finally
        {
            // Released in finally so a failed startup cannot block later callers forever.
            startupLock.Release();
        }
    }
    /// <summary>
    /// A null referral or one not requested is ignored, which is why the later referral member
    /// accesses need no null check.
    /// </summary>
    internal async void OnReferralBound(ReferralBindOutcomeDto? referral)
    {
        if (referral?.Requested != true)
            return;

        MainWindowViewModel? viewModel = Services.GetService<MainWindowViewModel>();
        if (viewModel != null)
            await viewModel.RefreshReferralStatusAsync(true);

        // On success the tray is updated and no dialog is shown.
        if (referral.Success)
        {
            await UpdateTrayAsync(true);
            return;
        }

        string message = string.IsNullOrWhiteSpace(referral.Message) ? StringTable.bHa() : referral.Message;
        // The primary button text is passed only when the referral center is visible, so the
        // button that opens it is offered only then.
        bool canOpenPurchase = viewModel != null && viewModel.ReferralCenterVisibility == Visibility.Visible;
        ContentDialogResult result = await ShowShortDialogAsync(StringTable.bHB(), message, canOpenPurchase ? StringTable.bHb() : null, StringTable.BWx());
        if (result == ContentDialogResult.Primary)
            OpenReferralCenter(null);
    }
    private async Task EnsureWidgetAsync()
    {
        if (!AppSettings.WidgetEnabled)
        {
            Logger.Info(StringTable.bHC(), StringTable.bHc(), StringTable.StringAt602(), 606);
            return;
        }

        Logger.Info(StringTable.bHD(), StringTable.bHc(), StringTable.StringAt602(), 610);
        DateTime startTime = DateTime.UtcNow;
        MainWindowViewModel viewModel = Services.GetRequiredService<MainWindowViewModel>();
        if (AuthService.IsLoggedIn)
        {
            Logger.Info(StringTable.bHd(), StringTable.bHc(), StringTable.StringAt602(), 617);
            // Polls every 100 ms for at most 5 seconds, about 50 checks, waiting for the startup
            // entitlement refresh.
            while ((DateTime.UtcNow - startTime).TotalSeconds < 5d)
            {
                if (StartupEntitlementRefreshCompleted)
                {
                    Logger.Info($"{StringTable.bHE()}{AuthService.IsVip}{StringTable.bHe()}{StatusFormatter.FormatNullableDate(AuthService.VipExpirationTime)}", StringTable.bHc(), StringTable.StringAt602(), 622);
                    break;
                }

                await Task.Delay(100).ConfigureAwait(true);
            }

            // If the refresh has not finished in time, the widget is disabled in both the saved
            // setting and the view model so the UI toggle matches.
            if (!StartupEntitlementRefreshCompleted)
            {
                Logger.Warn(StringTable.bHF(), StringTable.bHc(), StringTable.StringAt602(), 630);
                AppSettings.WidgetEnabled = false;
                viewModel.IsWidgetEnabled = false;
                return;
            }
        }
        else
        {
            // Logged-out users skip the wait, and IsVip alone decides below.
            Logger.Info(StringTable.bHf(), StringTable.bHc(), StringTable.StringAt602(), 638);
        }

        if (AuthService.IsVip)
        {
            Logger.Info(StringTable.bHG(), StringTable.bHc(), StringTable.StringAt602(), 643);
            ShowWidget();
        }
        else
        {
            // Non-VIP users get the widget switched off in both places rather than just hidden.
            Logger.Warn($"{StringTable.bHg()}{AuthService.IsVip}{StringTable.Bmx()}", StringTable.bHc(), StringTable.StringAt602(), 648);
            AppSettings.WidgetEnabled = false;
            viewModel.IsWidgetEnabled = false;
        }
    }
}
