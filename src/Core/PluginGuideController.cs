/*
 * Drives the plugin guide across the main window, the plugin marketplace window and the settings
 * window, with GuideSession holding the step, the session id and the expected plugin ids. A 250 ms
 * dispatcher timer polls: while a session is active it re-renders the guide text, otherwise it
 * offers the invitation dialog once the main window is foreground and the stored invitation state
 * is Pending. Guide card events from each window route to the same handlers, which advance the
 * session and then call UpdateGuideText to present the matching card. AttachWindow must run first,
 * since most entry points return early without a main window, and HideAllGuides is the common
 * teardown that resets the session and hides every card.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using App.Controls;
using App.Interop;
using App.Taskbar;
using EasyBluetooth.Services;
using EasyBluetooth.ViewModels;
using EasyBluetooth.Views;
using Localization;
using Localization2;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using WinRT.Interop;

namespace Core
{
    internal sealed class PluginGuideController
    {
        private readonly EasyBluetooth.App appHost;
        private MainWindow2 watchedMainWindow;
        private PluginMarketplaceWindow watchedMarketplaceWindow;
        private SettingsWindow watchedSettingsWindow;
        private readonly GuideSession service = new GuideSession();
        /// <summary>
        /// Started by StartPollingIfNeeded; stopped by HideAllGuides unless the invitation is still
        /// Pending, by Shutdown, and after a declined dialog whose state is already Handled.
        /// </summary>
        private readonly Microsoft.UI.Xaml.DispatcherTimer retryTimer = new Microsoft.UI.Xaml.DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(250)
        };
        /// <summary>
        /// True while the invitation dialog is up, so the timer does not stack a second dialog.
        /// </summary>
        private bool invitationOpened;
        /// <summary>
        /// The tick handler is async void and can await a dialog while the timer keeps ticking;
        /// this flag makes overlapping ticks return at once.
        /// </summary>
        private bool evaluationScheduled;
        /// <summary>
        /// Set when the marketplace opens during Invitation; UpdateGuideText consumes it once the
        /// marketplace reports GuideIsReady, advancing to Search and focusing the search box.
        /// </summary>
        private bool suppressSearchCompletion;
        /// <summary>
        /// Message shown before the marketplace guide text after a failed toggle; cleared on
        /// success, detach, notice reset and hide.
        /// </summary>
        private string guideSearchStatus;

        [DllImport("user32.dll")]
        private static extern nint GetForegroundWindow();

        /// <summary>
        /// Callers tag plugin toggle requests with this id so TryRecordPluginToggle can drop
        /// results from an earlier session.
        /// </summary>
        internal long SessionId => service.SessionId;

        /// <summary>
        /// Only subscribes the tick handler; the timer itself is started later by
        /// StartPollingIfNeeded.
        /// </summary>
        public PluginGuideController(EasyBluetooth.App app)
        {
            appHost = app;
            retryTimer.Tick += OnRetryTimerTick;
        }

        internal static string Localize(string key) =>
            Localizer.Translate(StringTable.GuideKeyPrefix() + key);

        internal void AttachWindow(MainWindow2 window)
        {
            watchedMainWindow = window;
            AttachGuideCard(window.GuideCard);
            // Skip is wired only on the main window's card, not on the marketplace or settings
            // cards.
            window.GuideCard.SkipRequested += HandleGuideSkipRequested;
        }

        private void AttachGuideCard(PluginGuideCard guideCard)
        {
            guideCard.NextRequested += HandleGuidePrimaryRequested;
            guideCard.ExitRequested += HideAllGuides;
            guideCard.SupportRequested += HandleGuideSupportRequested;
        }

        private void DetachGuideCard(PluginGuideCard guideCard)
        {
            guideCard.NextRequested -= HandleGuidePrimaryRequested;
            guideCard.ExitRequested -= HideAllGuides;
            guideCard.SupportRequested -= HandleGuideSupportRequested;
        }

        /// <summary>
        /// Normalizes the stored invitation state and writes it back, then starts polling if that
        /// state is Pending.
        /// </summary>
        internal void UpdateInvitationState()
        {
            AppSettings.PluginGuideInvitationState =
                (int)GuideSession.ResolveSelection(
                    AppSettings.PluginGuideInvitationState,
                    AppSettings.HasAcknowledgedUserNotice);
            StartPollingIfNeeded();
        }

        internal void StartPollingIfNeeded()
        {
            // Without a main window there is nothing to invite into or render on, so the timer
            // stays off.
            if (watchedMainWindow == null) return;

            bool shouldObserveState = service.IsActive ||
                AppSettings.PluginGuideInvitationState ==
                (int)PluginGuideInvitationState.Pending;
            if (shouldObserveState) retryTimer.Start();
        }

        internal void StartInvitation(string suggestion)
        {
            if (watchedMainWindow == null || service.IsActive || invitationOpened) return;

            service.BeginSession();
            // Marking Handled as soon as a session begins stops the timer from offering the
            // invitation again.
            AppSettings.PluginGuideInvitationState =
                (int)PluginGuideInvitationState.Handled;
            Logger.Info(StringTable.InvitationStartedLogPrefix() + suggestion,
                StringTable.GuideLogCategory(), "CASHLService.cs", 78);
            StartPollingIfNeeded();
            // With the session now in Invitation this presents the invitation card on the main
            // window.
            UpdateGuideText();
        }

        internal void AttachMarketplace(PluginMarketplaceWindow window)
        {
            // Handlers are attached once per window instance, so reattaching the same window does
            // not subscribe twice.
            if (watchedMarketplaceWindow != window)
            {
                watchedMarketplaceWindow = window;
                AttachGuideCard(window.GuideCard);
            }

            // Only true while still in Invitation; the move to Search then waits until the
            // marketplace is ready.
            suppressSearchCompletion = service.Step == GuideStep.Invitation;
            StartPollingIfNeeded();
        }

        internal void DetachMarketplace(PluginMarketplaceWindow window)
        {
            if (watchedMarketplaceWindow != window) return;

            // Looked up before the field is cleared, because FindExpectedPlugin reads
            // watchedMarketplaceWindow.
            PluginMarketplaceItemViewModel expectedPlugin = FindExpectedPlugin();
            DetachGuideCard(window.GuideCard);
            watchedMarketplaceWindow = null;
            suppressSearchCompletion = false;
            guideSearchStatus = null;
            if (service.Step != GuideStep.Search) return;

            // A missing or unrecorded plugin makes TrySelectPlugin reset the session, so every
            // guide is hidden; success moves the session to Return.
            if (!service.TrySelectPlugin(expectedPlugin?.PluginId))
            {
                HideAllGuides();
                return;
            }

            var mainWindow = watchedMainWindow;
            if (mainWindow == null) return;

            UpdateGuideText();
            // Placement is refreshed later on the UI queue, and only if the same main window is
            // still watched and the step is still Return.
            mainWindow.DispatcherQueue.TryEnqueue(() =>
            {
                if (watchedMainWindow == mainWindow && service.Step == GuideStep.Return)
                {
                    mainWindow.RefreshPlacement();
                }
            });
        }

        internal void Shutdown()
        {
            HideAllGuides();
            retryTimer.Stop();
            if (watchedMainWindow != null)
            {
                DetachGuideCard(watchedMainWindow.GuideCard);
                watchedMainWindow.GuideCard.SkipRequested -= HandleGuideSkipRequested;
            }
            watchedMainWindow = null;
        }

        internal void HideIfIdle()
        {
            // Search and ThemeConfirmation sessions survive this call; only the other active steps
            // are torn down.
            if (service.Step is GuideStep.Invitation or GuideStep.Return or GuideStep.ThemeGuide)
            {
                HideAllGuides();
            }
        }

        internal void OnSettingsWindowClosed(SettingsWindow window)
        {
            if (watchedSettingsWindow != window) return;

            HideAllGuides();
        }

        internal bool TryRecordPluginToggle(long guideSessionId, string pluginId,
            bool requestedEnabled, bool succeeded, bool isEnabled, string detail)
        {
            // Returns false for a stale session id or a session no longer in Search, so callers
            // know the toggle was not recorded.
            if (!service.IsCurrentSession(guideSessionId)) return false;

            service.UpdatePluginId(
                guideSessionId, pluginId, requestedEnabled,
                succeeded, isEnabled);
            // Success clears the status; failure shows the localized status text, with the
            // non-blank detail appended after the separator.
            guideSearchStatus = succeeded
                ? null
                : string.IsNullOrWhiteSpace(detail)
                    ? Localize("GuideMarketplaceStatusAdded")
                    : Localize("GuideMarketplaceStatusAdded") + StringTable.StringAt610() + detail;
            UpdateGuideText();
            return true;
        }

        internal void ResetMarketplaceNotice(PluginMarketplaceWindow window)
        {
            // Ignored for a marketplace window other than the watched one, or outside Search.
            if (watchedMarketplaceWindow != window ||
                service.Step != GuideStep.Search)
            {
                return;
            }

            guideSearchStatus = null;
            UpdateGuideText();
        }

        /// <summary>
        /// Handles the primary button of any attached guide card, acting according to the current
        /// step.
        /// </summary>
        private void HandleGuidePrimaryRequested()
        {
            switch (service.Step)
            {
                case GuideStep.Invitation:
                    appHost.OpenMarketplace();
                    break;
                case GuideStep.Search:
                    var marketplaceWindow = watchedMarketplaceWindow;
                    // Comparing to false also skips this branch when no marketplace window is
                    // watched.
                    if (marketplaceWindow?.ViewModel.IsBusy == false)
                    {
                        // With no search results the primary action clears the search and keeps
                        // the session in Search.
                        if (marketplaceWindow.ViewModel.NoSearchResultsVisibility == Microsoft.UI.Xaml.Visibility.Visible)
                        {
                            marketplaceWindow.ClearGuideSearch();
                            break;
                        }

                        // A single enabled result of a non-blank search is added to the expected
                        // set before the check below.
                        var completedResult = FindCompletedUniqueSearchResult();
                        if (completedResult != null) service.RecordPluginId(completedResult.PluginId);

                        // The marketplace is closed only once an enabled plugin from the expected
                        // set is listed.
                        if (FindExpectedPlugin() != null)
                        {
                            marketplaceWindow.Close();
                        }
                    }
                    break;
                case GuideStep.Return:
                    HandleGuideSkipRequested();
                    break;
                case GuideStep.ThemeGuide:
                    if (watchedMainWindow != null)
                    {
                        // The settings window's theme card is attached to the same handlers, and
                        // the step moves to ThemeConfirmation before the guide is shown, so
                        // UpdateGuideText then hides the main window card.
                        var settingsWindow = appHost.EnsureSettingsWindow(watchedMainWindow.ViewModel);
                        watchedSettingsWindow = settingsWindow;
                        AttachGuideCard(settingsWindow.ThemeGuide);
                        service.AdvanceToThemeGuide();
                        settingsWindow.ShowThemeGuide();
                        UpdateGuideText();
                    }
                    break;
                case GuideStep.ThemeConfirmation:
                    CompleteThemeGuide();
                    break;
            }
        }

        private void HandleGuideSkipRequested()
        {
            // Moves Invitation or Return to ThemeGuide; any other step is left as is and only
            // re-rendered.
            service.AdvanceToConfirm();
            UpdateGuideText();
        }

        private void CompleteThemeGuide()
        {
            // Anything but ThemeConfirmation returns without marking the guide completed.
            if (!service.TryFinish()) return;

            AppSettings.PluginGuideCompleted = true;
            Logger.Info(StringTable.GuideCompletedLogMessage(),
                StringTable.GuideCompletedLogCategory(), "CASHLService.cs", 206);
            HideAllGuides();
        }

        internal void HideAllGuides()
        {
            // Resetting only when active avoids bumping SessionId for an idle session.
            if (service.IsActive)
            {
                service.Reset();
            }

            watchedMainWindow?.GuideCard.Hide();
            watchedMainWindow?.SetGuideVisibility(false, false);
            watchedMarketplaceWindow?.GuideCard.Hide();
            watchedMarketplaceWindow?.SetGuideHighlights(false);
            var settingsWindow = watchedSettingsWindow;
            if (settingsWindow != null)
            {
                // Cleared before detaching so OnSettingsWindowClosed no longer matches this
                // window.
                watchedSettingsWindow = null;
                DetachGuideCard(settingsWindow.ThemeGuide);
                settingsWindow.HideThemeGuide();
            }
            suppressSearchCompletion = false;
            guideSearchStatus = null;
            // A Pending invitation keeps the timer running so the invitation can still be offered.
            if (AppSettings.PluginGuideInvitationState != (int)PluginGuideInvitationState.Pending)
            {
                retryTimer.Stop();
            }
        }

        private void HandleGuideSupportRequested()
        {
            var mainWindow = watchedMainWindow;
            if (mainWindow == null) return;

            mainWindow.ViewModel.OpenSupportedDevicesCommand.Execute(null);
        }

        private async void OnRetryTimerTick(object sender, object eventArgs)
        {
            if (evaluationScheduled)
            {
                return;
            }
            evaluationScheduled = true;

            try
            {
                // An active session only needs its cards refreshed; the invitation checks apply
                // when idle.
                if (service.IsActive)
                {
                    UpdateGuideText();
                    return;
                }

                // The invitation needs no dialog already open, a main window that allows inviting,
                // the app allowing the guide, a Pending state, and the main window as the
                // foreground window.
                if (invitationOpened ||
                    watchedMainWindow?.GuideCanInvite != true ||
                    !appHost.CanOfferPluginGuide ||
                    AppSettings.PluginGuideInvitationState !=
                        (int)PluginGuideInvitationState.Pending ||
                    GetForegroundWindow() != WindowNative.GetWindowHandle(watchedMainWindow))
                {
                    return;
                }

                await ShowInvitationAsync();
            }
            catch (Exception exception)
            {
                Logger.Error(
                    StringTable.InvitationFailedLogPrefix() + exception.Message,
                    "Plugin",
                    "CASHLService.cs", 244);
                // Any failure while evaluating or showing the invitation is logged and ends all
                // guides.
                HideAllGuides();
            }
            finally
            {
                evaluationScheduled = false;
            }
        }

        private async Task ShowInvitationAsync()
        {
            // The dialog needs the main window's XamlRoot; without content it is skipped until a
            // later tick.
            if (watchedMainWindow?.Content.XamlRoot == null) return;

            invitationOpened = true;
            try
            {
                var dialog = new ContentDialog
                {
                    XamlRoot = watchedMainWindow.Content.XamlRoot,
                    Title = Localize("GuideInvitationTitle"),
                    Content = Localize("GuideInvitationMessage"),
                    PrimaryButtonText = Localize("Yes"),
                    CloseButtonText = Localize("No"),
                    DefaultButton = ContentDialogButton.Primary
                };
                // Marking Handled when the dialog actually opens counts the invitation as offered
                // even if it is dismissed.
                dialog.Opened += (_, _) =>
                {
                    AppSettings.PluginGuideInvitationState =
                        (int)PluginGuideInvitationState.Handled;
                };

                var result = await DialogGate.ShowConfirmAsync(dialog, 0);
                // Cleared before StartInvitation, which returns early while this flag is set.
                invitationOpened = false;

                if (result == ContentDialogResult.Primary)
                {
                    StartInvitation("accepted");
                }
                else if (AppSettings.PluginGuideInvitationState ==
                    (int)PluginGuideInvitationState.Handled)
                {
                    retryTimer.Stop();
                }
            }
            finally
            {
                invitationOpened = false;
            }
        }

        private PluginMarketplaceItemViewModel FindExpectedPlugin()
        {
            var window = watchedMarketplaceWindow;
            // The first listed plugin that is enabled and in the expected set; null when no
            // marketplace is watched.
            return window?.ViewModel.Plugins.FirstOrDefault(IsExpectedPlugin);
        }

        private PluginMarketplaceItemViewModel FindCompletedUniqueSearchResult()
        {
            var viewModel = watchedMarketplaceWindow?.ViewModel;
            // Only a non-blank search with exactly one filtered result counts, and that result
            // must be enabled.
            if (viewModel == null ||
                string.IsNullOrWhiteSpace(viewModel.SearchText) ||
                viewModel.FilteredPlugins.Count != 1)
            {
                return null;
            }

            var plugin = viewModel.FilteredPlugins[0];
            return plugin.IsEnabled ? plugin : null;
        }

        private void UpdateGuideText()
        {
            if (!service.IsActive || watchedMainWindow == null) return;

            // True only once after the marketplace opened during Invitation and has reported
            // ready.
            bool marketplaceReady = suppressSearchCompletion &&
                watchedMarketplaceWindow?.GuideIsReady == true;
            if (marketplaceReady)
            {
                service.AdvanceFromStart();
                suppressSearchCompletion = false;
            }

            // The Return step keeps the main window's current placement; the first argument shows
            // the guide visuals only in ThemeGuide.
            bool preservePlacement = service.Step == GuideStep.Return;
            watchedMainWindow.SetGuideVisibility(
                service.Step == GuideStep.ThemeGuide,
                preservePlacement);

            switch (service.Step)
            {
                case GuideStep.Invitation:
                    watchedMainWindow.GuideCard.Present(service.Step,
                        Localize("GuideInvitationTitle"),
                        Localize("GuideInvitationMessage"),
                        Localize("Yes"),
                        true, false, false);
                    break;
                // Search with no marketplace window falls to the default branch and renders
                // nothing.
                case GuideStep.Search when watchedMarketplaceWindow != null:
                    watchedMainWindow.GuideCard.Hide();
                    PresentMarketplaceGuide(watchedMarketplaceWindow);
                    if (marketplaceReady)
                    {
                        watchedMarketplaceWindow.FocusGuideSearch();
                    }
                    break;
                case GuideStep.Return:
                    watchedMainWindow.GuideCard.Present(service.Step,
                        Localize("GuideReturnTitle"),
                        Localize("GuideReturnMessage"),
                        Localize("GuideReturnButton"),
                        false, false, false);
                    break;
                case GuideStep.ThemeGuide:
                    // Picks the key by device count: 0 gives the none key, 1 the one key, 5 the
                    // many key.
                    var deviceCountMessage = watchedMainWindow.ViewModel.Devices.Count switch
                    {
                        0 => StringTable.PairedDevicesNoneKey(),
                        1 => StringTable.PairedDevicesOneKey(),
                        _ => StringTable.PairedDevicesManyKey(),
                    };
                    var pairedDeviceMessage = Localize(deviceCountMessage);
                    watchedMainWindow.GuideCard.Present(service.Step,
                        Localize("GuideThemeTitle"),
                        pairedDeviceMessage,
                        Localize("GuideThemeButton"),
                        false, false, false);
                    break;
                case GuideStep.ThemeConfirmation:
                    watchedMainWindow.GuideCard.Hide();
                    break;
                default:
                    return;
            }
        }

        /// <summary>
        /// Chooses the marketplace text in order: no results, then a unique enabled result or a
        /// listed expected plugin, then a single result that is not enabled, else the default text.
        /// </summary>
        private void PresentMarketplaceGuide(PluginMarketplaceWindow window)
        {
            var viewModel = window.ViewModel;
            var expectedPlugin = FindExpectedPlugin();
            var singleResult = FindCompletedUniqueSearchResult();
            var hasNoSearchResults = viewModel.NoSearchResultsVisibility == Microsoft.UI.Xaml.Visibility.Visible;
            var title = Localize("GuideMarketplaceTitle");
            var message = Localize("GuideMarketplaceMessage");
            string supplementaryMessage = null;
            if (hasNoSearchResults)
            {
                title = Localize("GuideMarketplaceEmptyTitle");
                message = Localize("GuideMarketplaceEmptyMessage");
                supplementaryMessage = Localize("GuideMarketplaceAddMoreFonts");
            }
            else if (singleResult != null || expectedPlugin != null)
            {
                // A unique search result takes precedence; the expected plugin is used when the
                // search does not yield one.
                var result = singleResult ?? expectedPlugin;
                title = string.Format(Localize("GuideMarketplaceResultTitle"), result.BrandName);
                message = Localize(singleResult != null
                    ? "GuideMarketplaceExpectedToggleMessage"
                    : "GuideMarketplaceSearchSatisfiedMessage");
                // An add-on plugin without a purchase gets the purchase note appended after the
                // separator.
                if (result.IsAddonRequired && !viewModel.IsPurchased)
                {
                    message += StringTable.MessageSeparator() + Localize("GuidePurchaseMessage");
                }
                supplementaryMessage = Localize("GuideMarketplaceOptional");
            }
            else if (!string.IsNullOrWhiteSpace(viewModel.SearchText) &&
                viewModel.FilteredPlugins.Count == 1)
            {
                var result = viewModel.FilteredPlugins[0];
                if (!result.IsToggleEnabled)
                {
                    // A non-blank hint from the plugin replaces the message; otherwise a default
                    // read-only message is used.
                    message = string.IsNullOrWhiteSpace(result.ToggleDisabledHint)
                        ? Localize("GuideMarketplaceSingleReadOnlyDefaultMessage")
                        : result.ToggleDisabledHint;
                }
                if (result.IsAddonRequired && !viewModel.IsPurchased)
                {
                    message += StringTable.MessageSeparator() + Localize("GuidePurchaseMessage");
                }
            }

            // A pending toggle failure status always leads the message.
            if (guideSearchStatus != null) message = guideSearchStatus + StringTable.MessageSeparator() + message;

            window.SetGuideHighlights(true);
            // The busy flag is passed through so the card reflects a running marketplace
            // operation.
            window.GuideCard.Present(GuideStep.Search, title, message,
                supplementaryMessage, false, true, viewModel.IsBusy);
        }

        /// <summary>
        /// A plugin counts only when it is enabled and its id is in the session's expected set.
        /// </summary>
        private bool IsExpectedPlugin(PluginMarketplaceItemViewModel result) =>
            result.IsEnabled && service.ContainsPluginId(result.PluginId);
    }
}
