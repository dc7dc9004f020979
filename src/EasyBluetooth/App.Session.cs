/*
 * Checks whether the stored sign-in session still holds and hands an invalid one to
 * HandleRevisionAsync. ValidateSessionAsync passes a chain of early exits before asking
 * BackendClient to refresh. A failed refresh reaches revision handling only when the outcome marks
 * the session invalid, and launch checks first keep the session if an entitlement snapshot is
 * readable. It shares the deviceListLoaded and telemetryStarted flags with the rest of App.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using App.Controls;
using Localization;
using Localization2;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;

namespace EasyBluetooth
{
    public partial class App : Application
    {
        /// <summary>
        /// When ignoreSignedIn is true, the refresh runs even when signed in and skips the
        /// once-per-process launch guard. Exceptions in the refresh path are logged, not rethrown.
        /// </summary>
        private async Task ValidateSessionAsync(string source, bool isLaunchCheck, bool enabled, bool ignoreSignedIn, CancellationToken cancellationToken)
        {
            // trigger only labels log lines; a blank source falls back to one of two fixed labels
            // picked by isLaunchCheck.
            string trigger = string.IsNullOrWhiteSpace(source)
                ? (isLaunchCheck ? StringTable.bhO() : StringTable.bhn())
                : source;

            if (PackageDetector.IsPackaged() || !enabled)
                return;

            if (AuthService.IsLoggedIn && !ignoreSignedIn)
            {
                EasyBluetooth.Services.Logger.Info(StringTable.bho() + trigger + StringTable.bhP(), StringTable.bhp(), StringTable.StringAt602(), 1369);
                return;
            }

            // The persisted session must be recoverable (refresh token present and usable).
            if (!AuthService.IsSessionRecoverable)
            {
                EasyBluetooth.Services.Logger.Warn(StringTable.bho() + trigger + StringTable.bhQ() + AuthService.HasRefreshToken + StringTable.bhq() + AuthService.HasUsableRefreshToken, StringTable.bhp(), StringTable.StringAt602(), 1376);
                return;
            }

            // Launch checks run only once per process.
            if (isLaunchCheck && !ignoreSignedIn)
            {
                if (deviceListLoaded)
                {
                    EasyBluetooth.Services.Logger.Info(StringTable.bho() + trigger + StringTable.bhR(), StringTable.bhp(), StringTable.StringAt602(), 1385);
                    return;
                }
                // The flag is set before the refresh, so a launch check whose refresh fails or
                // throws is not retried by later launch checks.
                deviceListLoaded = true;
            }

            try
            {
                BackendClient client = Services.GetService<BackendClient>();
                if (client == null)
                {
                    EasyBluetooth.Services.Logger.Warn(StringTable.bhr(), StringTable.bhp(), StringTable.StringAt602(), 1397);
                    return;
                }

                EasyBluetooth.Services.Logger.Info(StringTable.bho() + trigger + StringTable.bhS() + ignoreSignedIn, StringTable.bhp(), StringTable.StringAt602(), 1401);

                // If cancellation raises an exception, the outer catch logs it like any other
                // failure.
                RefreshOutcome outcome = await client.RefreshSession(cancellationToken, null).ConfigureAwait(false);
                if (outcome.Success)
                {
                    if (isLaunchCheck)
                        telemetryStarted = true;

                    EasyBluetooth.Services.Logger.Info(StringTable.bhs() + trigger + StringTable.bhT(), StringTable.bhp(), StringTable.StringAt602(), 1410);
                }
                if (!outcome.Success)
                    EasyBluetooth.Services.Logger.Warn($"{StringTable.bht()}{outcome.SessionInvalid}{StringTable.pW()}{outcome.Message}", StringTable.bhp(), StringTable.StringAt602(), 1415);

                // For example, a failure with SessionInvalid false stops here and leaves the
                // session untouched; only Success false with SessionInvalid true goes on.
                if (outcome.Success || !outcome.SessionInvalid)
                    return;

                // Checks that are not launch checks pass the server message straight on, with no
                // entitlement fallback.
                if (!isLaunchCheck)
                {
                    await HandleRevisionAsync(outcome.Message, outcome.Revision, StringTable.StringAt650()).ConfigureAwait(false);
                    return;
                }

                // Keep the session while local entitlement data is still available.
                bool hasSnapshot = false;
                string reason = StringTable.bhU();

                // hasSnapshot stays false if the manager is absent or throws; on a throw, reason
                // carries the exception message for the log below.
                try
                {
                    EntitlementManager entitlements = Services.GetService<EntitlementManager>();
                    if (entitlements != null)
                        hasSnapshot = entitlements.TryGetSnapshot(out EntitlementState snapshot, out reason);
                }
                catch (Exception ex)
                {
                    reason = StringTable.bhu() + ex.Message;
                }

                if (hasSnapshot)
                {
                    EasyBluetooth.Services.Logger.Warn(StringTable.bhV() + outcome.Message, StringTable.bhp(), StringTable.StringAt602(), 1441);
                    return;
                }

                EasyBluetooth.Services.Logger.Warn(StringTable.bhv() + reason + StringTable.bhW() + outcome.Message, StringTable.bhp(), StringTable.StringAt602(), 1446);

                // Without a snapshot, fixed strings replace the server message, but the outcome's
                // Revision is still passed on.
                await HandleRevisionAsync(StringTable.bhw(), outcome.Revision, StringTable.bhX()).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                EasyBluetooth.Services.Logger.Warn(StringTable.bhx() + ex.Message, StringTable.bhp(), StringTable.StringAt602(), 1460);
            }
        }

        private static class TaskDelays
        {
            /// <summary>
            /// Settable delay function taking a duration and a cancellation token; it is null until
            /// assigned.
            /// </summary>
            public static Func<TimeSpan, CancellationToken, Task> Delay;
        }
    }
}
