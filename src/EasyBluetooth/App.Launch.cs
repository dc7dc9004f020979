/*
 * Handles the app's launch: it keeps a single running instance, starts background services and
 * startup work, and wires up the login session, the changelog and the tray. OnLaunched registers
 * this process under a fixed instance key; a second process hands its activation to the first one
 * and exits. FinishStartupAsync subscribes the session and auth handlers, then either waits for a
 * session or starts one, depending on whether the app is packaged. RefreshChangelogAsync and
 * ApplySessionAsync use the launch fields, mainAppWindow and purchaseViewModel, which the rest of
 * the class sets.
 */
#pragma warning disable 1591

namespace EasyBluetooth
{
    using global::System;
    using global::System.Threading.Tasks;
    using global::Microsoft.Extensions.DependencyInjection;
    using global::Microsoft.UI.Xaml;
    using global::Microsoft.Windows.AppLifecycle;
    using global::EasyBluetooth.Services;
    using global::EasyBluetooth.Services.Updates;

    /// <summary>
    /// 提供特定于应用程序的行为，以补充默认的应用程序类。
    /// </summary>
    public partial class App : global::Microsoft.UI.Xaml.Application, global::Microsoft.UI.Xaml.Markup.IXamlMetadataProvider
    {
        private async System.Threading.Tasks.Task FinishStartupAsync()
        {
            global::EasyBluetooth.Services.Logger.Info(global::Localization.StringTable.bHH(), global::Localization.StringTable.bHh(), global::Localization.StringTable.StringAt602(), 289);

            // Failures while resolving the backend client or subscribing are swallowed, so the
            // session step below still runs.
            try
            {
                var backendClient = global::Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetService<global::App.Controls.BackendClient>(this.Services);
                if (backendClient != null)
                {
                    // Removing the handler before adding it means repeated calls leave one
                    // subscription instead of stacking duplicates; the same holds for
                    // AuthStateChanged below.
                    backendClient.SessionInvalidated -= this.HandleReferralBindMessage;
                    backendClient.SessionInvalidated += this.HandleReferralBindMessage;
                }

                global::App.Controls.AuthService.AuthStateChanged -= this.CheckLoginState;
                global::App.Controls.AuthService.AuthStateChanged += this.CheckLoginState;
            }
            catch
            {
            }

            // A packaged app waits for a session start time, while an unpackaged one starts the
            // session itself.
            if (global::Localization2.PackageDetector.IsPackaged())
            {
                await global::App.Controls.AuthService.WaitForSessionStartTimeUtcMsAsync(global::Localization.StringTable.bHI(), null);
            }
            else
            {
                await global::App.Controls.AuthService.StartSessionAsync();
            }
        }

        private async System.Threading.Tasks.Task RefreshChangelogAsync()
        {
            // This stays null if refreshing and loading the cache both fail or throw, and Apply
            // below then receives null.
            global::EasyBluetooth.Services.Updates.ChangelogRoot? root = null;
            try
            {
                var changelogService = this.Services.GetRequiredService<global::EasyBluetooth.Services.Updates.CloudChangelogService>();
                root = await changelogService.TryRefreshCacheAsync(default(System.Threading.CancellationToken)).ConfigureAwait(true);
                // A null result from the refresh falls back to the locally cached changelog.
                if (root == null)
                {
                    root = await changelogService.TryLoadCachedAsync(default(System.Threading.CancellationToken)).ConfigureAwait(true);
                }
            }
            catch (System.Exception ex)
            {
                global::EasyBluetooth.Services.Logger.Warning(global::Localization.StringTable.bHi() + ex.Message, global::Localization.StringTable.bHJ(), global::Localization.StringTable.StringAt602(), 669);
            }

            // Apply runs on every path, including after a logged exception.
            this.Services.GetRequiredService<global::EasyBluetooth.Services.Updates.UpdateNotesStateService>().Apply(root);

            if (global::App.Controls.AppSettings.EnableAutoUpdate)
            {
                await this.OfferUpdateAsync(false).ConfigureAwait(true);
            }
        }

        /// <summary>
        /// Builds a ConnectionLogger for the given key, but only runs it in an unpackaged app that
        /// gets a session start time for sessionId.
        /// </summary>
        private async System.Threading.Tasks.Task ApplySessionAsync(string key, string sessionId, long startTimeMs)
        {
            var connectionLogger = new ConnectionLogger();
            connectionLogger.Owner = this;
            connectionLogger.Key = key;

            if (global::Localization2.PackageDetector.IsPackaged())
            {
                return;
            }

            // ConfigureAwait(false) lets the code after this await run off the UI thread, which is
            // why Execute is queued onto the window's dispatcher below.
            connectionLogger.ConnectionId = await global::App.Controls.AuthService.WaitForSessionStartTimeUtcMsAsync(sessionId, startTimeMs).ConfigureAwait(false);
            if (!connectionLogger.ConnectionId.HasValue)
            {
                return;
            }

            this.SyncEntitlementTexts();
            // If mainAppWindow is null, nothing is queued and the logger never executes.
            this.mainAppWindow?.DispatcherQueue.TryEnqueue(connectionLogger.Execute);
        }

        /// <summary>
        /// 在最终用户正常启动应用程序时调用。
        /// 将在启动应用程序以打开特定文件等情况下使用其他入口点。
        /// </summary>
        protected override async void OnLaunched(global::Microsoft.UI.Xaml.LaunchActivatedEventArgs args)
        {
            global::Core.UiThread.FlushPending();
            global::EasyBluetooth.Services.Logger.Info(global::Localization.StringTable.bHj(), global::Localization.StringTable.bHK(), global::Localization.StringTable.StringAt602(), 251);
            global::EasyBluetooth.Services.Logger.Info(global::Localization.StringTable.bHk(), global::Localization.StringTable.bHK(), global::Localization.StringTable.StringAt602(), 252);

            try
            {
                var instanceKey = global::Localization.StringTable.bHL();
                // The first process to register the key becomes the owner, so IsCurrent is false
                // when another process already holds it.
                var instance = global::Microsoft.Windows.AppLifecycle.AppInstance.FindOrRegisterForKey(instanceKey);
                if (!instance.IsCurrent)
                {
                    // This launch's activation arguments are forwarded to the owning process
                    // before this one exits, so only one instance keeps running.
                    var activatedArgs = global::Microsoft.Windows.AppLifecycle.AppInstance.GetCurrent().GetActivatedEventArgs();
                    await instance.RedirectActivationToAsync(activatedArgs);
                    this.Exit();
                    return;
                }

                // Later launches that redirect here arrive through this Activated event.
                instance.Activated += this.OnAppActivated;
                (this.launchedMinimized, this.appIdentifier) = App.ResolveLaunchState();
                global::EasyBluetooth.Services.Logger.Info($"{(global::Localization.StringTable.bHl())}{this.launchedMinimized}{(global::Localization.StringTable.bgW())}{this.appIdentifier}", global::Localization.StringTable.bHK(), global::Localization.StringTable.StringAt602(), 267);

                if (!global::Localization2.PackageDetector.IsPackaged())
                {
                    global::App.Controls.StartupManager.RefreshRunEntry();
                }

                // Background services are fully awaited before the startup sequence begins.
                await this.StartBackgroundServicesAsync();
                await this.RunStartupAsync(null).ConfigureAwait(true);

                global::EasyBluetooth.Services.Logger.Info(global::Localization.StringTable.bHM(), global::Localization.StringTable.bHK(), global::Localization.StringTable.StringAt602(), 277);
            }
            catch (System.Exception ex)
            {
                // The error is logged and rethrown, and because the method is async void, the
                // exception surfaces on the UI synchronization context.
                global::EasyBluetooth.Services.Logger.LogError(global::Localization.StringTable.bHm(), ex, global::Localization.StringTable.bHK(), global::Localization.StringTable.StringAt602(), 281);
                throw;
            }
        }

        public async System.Threading.Tasks.Task UpdateTrayAsync(bool forceRefresh)
        {
            this.SyncEntitlementTexts();
            // With no purchase view model, only the entitlement texts are synced.
            if (this.purchaseViewModel != null)
            {
                // A forced refresh is passed on only when unpackaged; for example, forceRefresh
                // true in a packaged app still passes false.
                await this.purchaseViewModel.RefreshCommercialAsync(forceRefresh && !global::Localization2.PackageDetector.IsPackaged());
            }
        }

        private async System.Threading.Tasks.Task TryRefreshAsync()
        {
            try
            {
                // Any exception from RefreshAsync is swallowed, so callers can start this without
                // handling failures.
                await this.RefreshAsync(null, false, false, false, null, default(System.Threading.CancellationToken)).ConfigureAwait(false);
            }
            catch
            {
            }
        }
    }
}

#pragma warning restore 1591
