/*
 * Mirrors the entitlement manager's current snapshot into read-only purchase, expiry and error
 * properties. The constructor subscribes to StateCommitted and then applies the current snapshot,
 * so the properties are filled before any commit arrives. ApplySnapshot may replace the snapshot
 * for the Full channel, works out the error flag, and raises StateChanged on the UI thread only
 * when purchase, expiry or error state actually moved. RefreshAsync asks the manager to refresh
 * and then applies the result again.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Core;
using Localization2;
using Localization;

namespace App.Controls;

public sealed class AddonEntitlementService
{
    public const int RetryLimit = 2;

    private readonly EntitlementManager entitlementManager;

    /// <summary>
    /// Backing delegate list for StateChanged; RaiseStateChanged reads it at the moment it fires.
    /// </summary>
    private Action stateChanged;

    public bool IsPurchased { get; private set; }

    public DateTime? PurchasedExpireAtBeijing { get; private set; }

    public bool HasNetworkError { get; private set; }

    public int LastErrorCode { get; private set; }

    public string LastErrorMessage { get; private set; } = string.Empty;

    public bool CanUseAddonPlugins => IsPurchased;

    /// <summary>
    /// The compare-and-swap loops let subscribers add or remove handlers from several threads at
    /// once without losing one another's changes.
    /// </summary>
    public event Action StateChanged
    {
        add
        {
            Action action = stateChanged;
            Action action2;
            do
            {
                action2 = action;
                Action value2 = (Action)Delegate.Combine(action2, value);
                // The swap only happens if the field still holds action2; otherwise the newer list
                // is returned and the loop retries with it.
                action = System.Threading.Interlocked.CompareExchange(ref stateChanged, value2, action2);
            }
            while (action != action2);
        }
        remove
        {
            Action action = stateChanged;
            Action action2;
            do
            {
                action2 = action;
                Action value2 = (Action)Delegate.Remove(action2, value);
                action = System.Threading.Interlocked.CompareExchange(ref stateChanged, value2, action2);
            }
            while (action != action2);
        }
    }

    public AddonEntitlementService(BackendClient api, EntitlementManager entitlementService)
    {
        entitlementManager = entitlementService;
        entitlementManager.StateCommitted += ApplySnapshot;
        ApplySnapshot(entitlementManager.CurrentSnapshot);
    }

    public void ApplySnapshot(EntitlementState snapshot)
    {
        // For the Full channel, a snapshot belonging to another user, or one with no usable
        // session, is swapped for a fresh ForChannel snapshot so ownership is not shown for the
        // wrong account.
        if (snapshot.Channel == BatteryState.Full)
        {
            if (snapshot.UserId != AuthService.UserId || (!AuthService.IsLoggedIn && !AuthService.IsSessionRecoverable))
            {
                snapshot = EntitlementState.ForChannel(BatteryState.Full);
            }

            snapshot = snapshot.WithVerificationAt(System.DateTimeOffset.UtcNow);
        }

        // Example: Full channel, not owned, UserId "u1", verification not Fast gives true; the
        // same snapshot with ownership gives false.
        bool hasError = snapshot.Channel == BatteryState.Full && !snapshot.Addon24GOwned && !string.IsNullOrWhiteSpace(snapshot.UserId) && !(snapshot.Addon.Verification == PowerState.Fast);
        // Compared before the properties are overwritten; the error code and message are left out
        // because they follow from hasError.
        bool changed = IsPurchased != snapshot.Addon24GOwned || PurchasedExpireAtBeijing != snapshot.Addon24GExpireAtBeijing || HasNetworkError != hasError;
        IsPurchased = snapshot.Addon24GOwned;
        PurchasedExpireAtBeijing = snapshot.Addon24GExpireAtBeijing;
        HasNetworkError = hasError;
        LastErrorCode = (hasError ? (-1) : 0);
        LastErrorMessage = (hasError ? StringTable.pk() : string.Empty);
        EasyBluetooth.Services.Logger.Info(IsPurchased.ToString());
        if (changed)
        {
            UiThread.RunOnUiThread(StringTable.pL(), RaiseStateChanged);
        }
    }

    public async Task RefreshAsync(CancellationToken cancellationToken = default(CancellationToken))
    {
        // ConfigureAwait(false) means ApplySnapshot can run off the UI thread, which is why it
        // raises the event through UiThread. If the manager also commits this refresh, the second
        // apply finds no change and raises nothing.
        await entitlementManager.RefreshAsync(cancellationToken, false).ConfigureAwait(continueOnCapturedContext: false);
        ApplySnapshot(entitlementManager.CurrentSnapshot);
    }

    public string GetPurchaseLabel()
    {
        if (!IsPurchased)
        {
            return StringTable.pl();
        }

        return StringTable.pM();
    }

    private void RaiseStateChanged()
    {
        UiThread.InvokeAll(stateChanged, StringTable.pm());
    }
}
