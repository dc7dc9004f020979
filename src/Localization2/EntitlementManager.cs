/*
 * Keeps one in-memory entitlement snapshot (CurrentSnapshot) backed by EntitlementCache, and
 * refreshes it from the store provider on non-Full channels or from the payment server through
 * VerificationRetry on the BatteryState.Full channel. Every new result goes through CommitState,
 * which stores it, pushes VIP status into AuthService and notifies listeners. Full-channel
 * refreshes run one at a time behind _refreshGate. They are cancelled through linked tokens when
 * Stop is called or when an auth change replaces _sessionSource. Results are committed only while
 * the account and credential captured at the start are still current.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using App.Controls;
using BluetoothPlugins;
using Core;
using EasyBluetooth.Services;
using Localization;

namespace Localization2;

/// <summary>
/// 刷新 exe 本机会员信息。
///
/// exe 启动不依赖网络；网络成功刷新会写缓存，离线失败继续使用自然过期结果。
/// </summary>
public sealed class EntitlementManager
{
    private readonly EntitlementCache _cache;
    private readonly IDeviceConnector _storeProvider;
    private readonly MembershipProvider _payServerProvider;
    private readonly IDeviceSession _storePurchase;
    /// <summary>
    /// Lets only one Full-channel refresh run at a time; a caller queued here may reuse the result
    /// of the refresh that ran before it.
    /// </summary>
    private readonly SemaphoreSlim _refreshGate = new(initialCount: 1, maxCount: 1);
    /// <summary>
    /// Cancelled by Stop and linked into every Full-channel refresh, so stopping aborts in-flight
    /// work and makes IsStillCurrent fail.
    /// </summary>
    private readonly CancellationTokenSource _disposalSource = new();
    /// <summary>
    /// Replaced under AuthService.SessionSyncRoot on each auth change; refreshes link to the token
    /// they read, so an auth change cancels only the refreshes already started.
    /// </summary>
    private CancellationTokenSource _sessionSource = new();
    /// <summary>
    /// Credential revision that the last still-current refresh verified; -1 until then, and reset
    /// to -1 by OnAuthStateChanged.
    /// </summary>
    private long _credentialRevision = -1;
    /// <summary>
    /// Bumped after each refresh that is still current at its end; a waiter compares it with the
    /// value it read before queuing.
    /// </summary>
    private long _refreshGeneration;
    private Action _refreshCompleted;
    private Action<EntitlementState> _snapshotChanged;
    private Action<EntitlementState> _stateCommitted;
    /// <summary>
    /// Maximum age of a cache entry that IsCacheUsable accepts, measured from the cache update time
    /// or the snapshot timestamp.
    /// </summary>
    private static readonly TimeSpan CacheGracePeriod = TimeSpan.FromHours(72);

    /// <summary>一次非强制刷新结束后触发。</summary>
    public event Action RefreshCompleted
    {
        // Lock-free subscribe: combine into a local copy and retry while another thread swapped
        // the delegate in between, so concurrent subscriptions are not lost.
        add { var snapshot = _refreshCompleted; Action updated; do { updated = snapshot; var current = (Action)Delegate.Combine(updated, value); snapshot = Interlocked.CompareExchange(ref _refreshCompleted, current, updated); } while (!ReferenceEquals(snapshot, updated)); }
        remove { var snapshot = _refreshCompleted; Action updated; do { updated = snapshot; var current = (Action)Delegate.Remove(updated, value); snapshot = Interlocked.CompareExchange(ref _refreshCompleted, current, updated); } while (!ReferenceEquals(snapshot, updated)); }
    }

    /// <summary>App process is stopping; abort pending membership refreshes.</summary>
    public void Stop() => _disposalSource.Cancel();

    /// <summary>
    /// True when the current exe snapshot still needs a verified refresh for
    /// the signed-in account.
    /// </summary>
    public bool NeedsRetry
    {
        get
        {
            // True only for the Full channel before Stop, with a user id and a live or recoverable
            // session, and when the snapshot belongs to another user, the credential was not
            // verified by a refresh, or either product's Verification is not PowerState.Fast.
            var snapshot = CurrentSnapshot;
            return snapshot.Channel == BatteryState.Full &&
                   !_disposalSource.IsCancellationRequested &&
                   !string.IsNullOrWhiteSpace(AuthService.UserId) &&
                   (AuthService.IsLoggedIn || AuthService.IsSessionRecoverable) &&
                   (!string.Equals(snapshot.UserId, AuthService.UserId, StringComparison.Ordinal) ||
                    _credentialRevision != AuthService.CredentialRevision ||
                    snapshot.Vip.Verification != PowerState.Fast ||
                    snapshot.Addon.Verification != PowerState.Fast);
        }
    }

    /// <summary>订阅当前账号本机会员状态变化。</summary>
    public event Action<EntitlementState> SnapshotChanged
    {
        add { var snapshot = _snapshotChanged; Action<EntitlementState> updated; do { updated = snapshot; var current = (Action<EntitlementState>)Delegate.Combine(updated, value); snapshot = Interlocked.CompareExchange(ref _snapshotChanged, current, updated); } while (!ReferenceEquals(snapshot, updated)); }
        remove { var snapshot = _snapshotChanged; Action<EntitlementState> updated; do { updated = snapshot; var current = (Action<EntitlementState>)Delegate.Remove(updated, value); snapshot = Interlocked.CompareExchange(ref _snapshotChanged, current, updated); } while (!ReferenceEquals(snapshot, updated)); }
    }

    /// <summary>
    /// Raised on every commit, even when the value did not change; SnapshotChanged fires only on a
    /// change.
    /// </summary>
    internal event Action<EntitlementState> StateCommitted
    {
        add { var snapshot = _stateCommitted; Action<EntitlementState> updated; do { updated = snapshot; var current = (Action<EntitlementState>)Delegate.Combine(updated, value); snapshot = Interlocked.CompareExchange(ref _stateCommitted, current, updated); } while (!ReferenceEquals(snapshot, updated)); }
        remove { var snapshot = _stateCommitted; Action<EntitlementState> updated; do { updated = snapshot; var current = (Action<EntitlementState>)Delegate.Remove(updated, value); snapshot = Interlocked.CompareExchange(ref _stateCommitted, current, updated); } while (!ReferenceEquals(snapshot, updated)); }
    }

    /// <summary>
    /// Assigned only by the constructor and by CommitState.
    /// </summary>
    public EntitlementState CurrentSnapshot { get; private set; }

    public EntitlementManager(
        EntitlementCache cache,
        StoreLicenseChecker storeProvider,
        MembershipProvider payServerProvider,
        StorePurchaseService storePurchase)
    {
        _cache = cache;
        _storeProvider = storeProvider;
        _payServerProvider = payServerProvider;
        _storePurchase = storePurchase;

        var channel = PackageDetector.GetChannel();
        // The failure argument is null, so the cancellation rule in IsCacheUsable cannot reject
        // the cache here.
        if (!TryLoadCacheForViewing(channel, null, out var loaded, out _))
        {
            // No usable cache: start from the channel default, stamped now and unverified, with a
            // message chosen by channel.
            CurrentSnapshot = EntitlementState.ForChannel(channel).Clone();
            CurrentSnapshot.TimestampUtc = DateTimeOffset.UtcNow;
            CurrentSnapshot.Verified = false;
            CurrentSnapshot.VerificationMessage = channel == BatteryState.Full
                ? StringTable.GetString8581()
                : StringTable.GetString8580();
        }
        else
        {
            CurrentSnapshot = loaded;
        }

        if (channel == BatteryState.Full)
        {
            // Display the last committed account result immediately, marked
            // unverified until the startup refresh has checked the credential.
            CurrentSnapshot = CurrentExeSnapshot();
            // Vip and Addon are cloned and edited to PowerState.Normal, then attached to a cloned
            // snapshot.
            var displaySnapshot = CurrentSnapshot.Clone();
            var displayVip = CurrentSnapshot.Vip.Clone();
            displayVip.Verification = PowerState.Normal;
            displaySnapshot.Vip = displayVip;
            var displayAddon = CurrentSnapshot.Addon.Clone();
            displayAddon.Verification = PowerState.Normal;
            displaySnapshot.Addon = displayAddon;
            CurrentSnapshot = displaySnapshot.WithVerificationAt(DateTimeOffset.UtcNow);
            AuthService.AuthStateChanged += OnAuthStateChanged;
        }

        // Pushes VIP status directly instead of through CommitState, so no listener is notified
        // during construction.
        PublishVipStatus(CurrentSnapshot);
    }

    /// <summary>刷新当前账号的本机会员状态。</summary>
    public async Task<EntitlementState> RefreshAsync(CancellationToken cancellationToken = default, bool forceRefresh = false)
    {
        var channel = PackageDetector.GetChannel();
        if (channel == BatteryState.Full)
        {
            return await RefreshExeAsync(cancellationToken, forceRefresh).ConfigureAwait(false);
        }

        // Store channel: read ownership from the store; on failure fall back
        // to a still usable cache, marked unverified.
        var storeProvider = _storeProvider;
        EntitlementState snapshot;
        try
        {
            // A successful store read is written to the cache before it is committed.
            snapshot = await storeProvider.ConnectAsync(cancellationToken).ConfigureAwait(false);
            _cache.Save(snapshot);
        }
        catch (Exception ex)
        {
            // Passing the exception lets IsCacheUsable reject the cache on the Low channel when
            // the failure looks like a cancellation.
            if (TryLoadCacheForViewing(channel, ex, out var fallback, out _))
            {
                // The cached state is copied, so the cached instance keeps its own timestamp and
                // Verified flag.
                var stale = fallback.Clone();
                stale.TimestampUtc = DateTimeOffset.UtcNow;
                stale.Verified = false;
                stale.VerificationMessage = StringTable.GetString12278() + ex.Message;
                snapshot = stale;
            }
            else
            {
                // The first lookup discarded its message, so the lookup is repeated only to obtain
                // the reason the cache was refused.
                TryLoadCacheForViewing(channel, ex, out _, out var cacheMessage);
                var empty = EntitlementState.ForChannel(channel).Clone();
                empty.TimestampUtc = DateTimeOffset.UtcNow;
                empty.Verified = false;
                empty.VerificationMessage = string.Concat(StringTable.GetString12279(), cacheMessage, StringTable.GetString12280(), ex.Message);
                snapshot = empty;
            }
        }

        CommitState(snapshot);
        return snapshot;
    }

    private EntitlementState CurrentExeSnapshot()
    {
        var userId = AuthService.UserId;
        var now = DateTimeOffset.UtcNow;
        // With no user id, or with neither a live nor a recoverable session, returns an anonymous
        // Full-channel default at ExeCacheSchemaVersion 1.
        if (string.IsNullOrWhiteSpace(userId) ||
            (!AuthService.IsLoggedIn && !AuthService.IsSessionRecoverable))
        {
            var anonymous = EntitlementState.ForChannel(BatteryState.Full).Clone();
            anonymous.ExeCacheSchemaVersion = 1;
            return anonymous;
        }

        // The in-memory snapshot is preferred; the cache is read only when there is none, it
        // belongs to another user, or its ExeCacheSchemaVersion is 0.
        var cached = CurrentSnapshot;
        if (cached == null ||
            cached.UserId != userId ||
            cached.ExeCacheSchemaVersion == 0)
        {
            cached = _cache.Load();
        }

        // A cache entry from another channel or another user is replaced by an empty state for the
        // signed-in user; for example, signed-in "b" with a cache for "a" yields an empty snapshot
        // owned by "b".
        if (cached?.Channel != BatteryState.Full || cached.UserId != userId)
        {
            var empty = EntitlementState.ForChannel(BatteryState.Full).Clone();
            empty.UserId = userId;
            empty.ExeCacheSchemaVersion = 1;
            cached = empty;
        }

        // Attaches the cache's update time as the verification time, then stamps the current check
        // time.
        return cached
            .WithVerifiedAt(_cache.GetCacheUpdatedAt(), now)
            .WithVerificationAt(now);
    }

    /// <summary>
    /// Exe channel refresh against the payment server. Refreshes are
    /// serialized; one that waited behind a completed refresh for the same
    /// credential reuses that result. Results are committed only while the
    /// account and credential are still the ones the refresh started with.
    /// </summary>
    private async Task<EntitlementState> RefreshExeAsync(CancellationToken cancellationToken, bool forceRefresh)
    {
        // Read before waiting on the gate, so a later mismatch shows that another refresh finished
        // while this one was queued.
        var generation = Interlocked.Read(ref _refreshGeneration);
        CancellationToken sessionToken;
        // Same lock OnAuthStateChanged takes when it replaces _sessionSource, so the token read
        // here is never from a disposed source.
        lock (AuthService.SessionSyncRoot)
        {
            sessionToken = _sessionSource.Token;
        }

        // Links the caller's token, Stop and the current auth session, so any of them cancels both
        // the wait and the verification.
        using var linkedSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _disposalSource.Token, sessionToken);
        cancellationToken = linkedSource.Token;
        // Awaited outside the try, so a cancelled wait neither releases a gate it never took nor
        // raises RefreshCompleted.
        await _refreshGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Account and credential are captured after the gate is taken, so they describe the
            // state this refresh actually checks.
            var userId = AuthService.UserId;
            var credentialRevision = AuthService.CredentialRevision;

            bool IsStillCurrent()
            {
                return AuthService.UserId == userId &&
                       AuthService.CredentialRevision == credentialRevision &&
                       !_disposalSource.IsCancellationRequested;
            }

            // Reuse: refreshes A and B both read generation 5; A runs and bumps it to 6; B then
            // sees 5 ≠ 6 and, if credential and user still match, returns A's result without
            // contacting the server.
            if (generation != Interlocked.Read(ref _refreshGeneration) &&
                _credentialRevision == credentialRevision &&
                CurrentSnapshot.UserId == userId)
            {
                return CurrentSnapshot;
            }

            var snapshot = CurrentExeSnapshot();
            // Nobody signed in: the anonymous snapshot is committed with no server call.
            if (string.IsNullOrWhiteSpace(snapshot.UserId))
            {
                CommitState(snapshot);
                return snapshot;
            }

            await VerificationRetry.VerifyAsync(
                snapshot,
                forceRefresh && _credentialRevision == credentialRevision,
                (attempt, token) => _payServerProvider.FetchExpirationAsync(attempt, userId, token),
                IsStillCurrent,
                refreshed =>
                {
                    // Rechecks under the lock that OnAuthStateChanged holds, so a result for a
                    // replaced account or credential is never saved or committed after the switch.
                    lock (AuthService.SessionSyncRoot)
                    {
                        if (!IsStillCurrent())
                        {
                            return;
                        }
                        _cache.Save(refreshed);
                        CommitState(refreshed);
                    }
                },
                (attempt, reason, ex) => Logger.Warn(
                    $"{StringTable.GetString12272()}{attempt}{StringTable.GetString12273()}{reason}{StringTable.GetString2232()}{(ex == null ? StringTable.GetString827() : StatusFormatter.FormatException(ex))}"),
                () => DateTimeOffset.UtcNow,
                cancellationToken).ConfigureAwait(false);

            // Recording the revision and bumping the generation only while still current keeps
            // waiters from reusing a result that belongs to an old credential.
            if (IsStillCurrent())
            {
                _credentialRevision = credentialRevision;
                Interlocked.Increment(ref _refreshGeneration);
                Logger.Info(string.Concat(StringTable.GetString12281(), StatusFormatter.FormatVerification(CurrentSnapshot.Vip, DateTimeOffset.UtcNow)));
                Logger.Info(string.Concat(StringTable.GetString12282(), StatusFormatter.FormatVerification(CurrentSnapshot.Addon, DateTimeOffset.UtcNow)));
            }

            // Returns whatever is committed now, which may be an older value if the verifier
            // committed nothing.
            return CurrentSnapshot;
        }
        finally
        {
            _refreshGate.Release();
            // In a finally block, so a non-forced refresh raises RefreshCompleted on the UI thread
            // even when it failed or was cancelled after taking the gate.
            if (!forceRefresh)
            {
                UiThread.RunOnUiThread(StringTable.GetString12283(), RaiseRefreshCompleted);
            }
        }
    }

    /// <summary>
    /// Purchase through the store, then refresh until the new ownership is
    /// visible or the follow-up attempts are used up.
    /// </summary>
    public async Task<(bool Success, string Message)> TryPurchaseAsync(
        ReportKind category,
        CancellationToken cancellationToken = default)
    {
        // Purchasing is offered only on the BatteryState.Low channel; any other channel gets a
        // translated refusal.
        if (PackageDetector.GetChannel() != BatteryState.Low)
        {
            return (false, TranslateOrFallback(StringTable.GetString12276(), StringTable.GetString12277()));
        }

        // ConfigureAwait(true) keeps the following steps on the captured context, which the
        // purchase flow and the commits may rely on.
        var storeSnapshot = await _storeProvider.ConnectAsync(cancellationToken).ConfigureAwait(true);
        // A refused purchase still commits the fresh store snapshot and saves it, so the displayed
        // state matches what was checked.
        if (!CanPurchase(storeSnapshot, category, out var blockedMessage))
        {
            _cache.Save(storeSnapshot);
            CommitState(storeSnapshot);
            return (false, blockedMessage);
        }

        (bool Success, string Message) result = await _storePurchase.PollStatusAsync(category, cancellationToken).ConfigureAwait(true);
        // A failed purchase is returned unchanged, without a refresh.
        if (!result.Success)
        {
            return result;
        }

        // Up to three refreshes: one right away, one after 2 s, one after 5 s, each only while
        // ownership is not yet shown; the last result is not checked, and the purchase result is
        // returned either way.
        var refreshed = await RefreshAsync(cancellationToken, false).ConfigureAwait(true);
        if (!IsOwnerVerified(refreshed, category))
        {
            await Task.Delay(TimeSpan.FromSeconds(2), cancellationToken).ConfigureAwait(true);
            refreshed = await RefreshAsync(cancellationToken, false).ConfigureAwait(true);
        }

        if (!IsOwnerVerified(refreshed, category))
        {
            await Task.Delay(TimeSpan.FromSeconds(5), cancellationToken).ConfigureAwait(true);
            await RefreshAsync(cancellationToken, false).ConfigureAwait(true);
        }

        return result;
    }

    private static bool CanPurchase(EntitlementState snapshot, ReportKind category, out string message)
    {
        // Refuses when the snapshot is unverified or predates StoreOwnershipSchemaVersion 1,
        // before the tier rules are consulted.
        if (!snapshot.Verified || snapshot.StoreOwnershipSchemaVersion < 1)
        {
            message = TranslateOrFallback(StringTable.GetString8582(), StringTable.GetString8583());
            return false;
        }

        var allowed = LicenseRules.MatchesTier(
            snapshot.Verified,
            snapshot.StoreOwnershipSchemaVersion,
            snapshot.LegacyVipOwned,
            snapshot.LegacyAddon24GOwned,
            snapshot.ProOwned,
            category);
        // The message is empty only when the tier rules allow the purchase.
        message = allowed
            ? string.Empty
            : TranslateOrFallback(StringTable.GetString8584(), StringTable.GetString8585());
        return allowed;
    }

    private static bool IsOwnerVerified(EntitlementState snapshot, ReportKind category)
    {
        // Looks only at the ownership flags for the category; the Verified flag is not consulted.
        return LicenseRules.SelectByTier(snapshot.LegacyVipOwned, snapshot.LegacyAddon24GOwned, snapshot.ProOwned, category);
    }

    private void CommitState(EntitlementState snapshot)
    {
        // Compared before assignment with the static Equals, which also copes with a null
        // CurrentSnapshot.
        var changed = !Equals(CurrentSnapshot, snapshot);
        CurrentSnapshot = snapshot;
        PublishVipStatus(snapshot);
        if (_stateCommitted != null)
        {
            foreach (Action<EntitlementState> listener in _stateCommitted.GetInvocationList())
            {
                // Each listener is invoked as its own call and reads CurrentSnapshot when it runs,
                // so it may see a later commit than this one.
                UiThread.InvokeSafely(StringTable.GetString8586(), () => listener(CurrentSnapshot));
            }
        }

        if (changed)
        {
            // Queued on the UI thread only when the value changed.
            UiThread.RunOnUiThread(StringTable.GetString8587(), NotifySnapshotChanged);
        }
    }

    private static void PublishVipStatus(EntitlementState snapshot)
    {
        // Owning VIP sends its expiry; otherwise the status is cleared with a null expiry.
        if (snapshot.VipOwned)
        {
            AuthService.SetVipStatus(true, snapshot.VipExpireAtBeijing);
            return;
        }

        AuthService.SetVipStatus(false, null);
    }

    /// <summary>Load the cached snapshot for the current channel, if it may be displayed.</summary>
    internal bool TryGetSnapshot(out EntitlementState snapshot, out string message)
    {
        var channel = PackageDetector.GetChannel();
        return TryLoadCacheForViewing(channel, null, out snapshot, out message);
    }

    private bool TryLoadCacheForViewing(
        BatteryState channel,
        Exception failure,
        out EntitlementState snapshot,
        out string message)
    {
        var cached = _cache.Load();
        if (cached == null)
        {
            // Every refusal still returns a channel-default snapshot, so callers never get null.
            snapshot = EntitlementState.ForChannel(channel);
            message = StringTable.GetString8588();
            return false;
        }
        if (cached.Channel != channel)
        {
            snapshot = EntitlementState.ForChannel(channel);
            message = StringTable.GetString8589();
            return false;
        }
        // The Full channel is decided here and never reaches IsCacheUsable; its out snapshot is
        // the cache-derived one even when it is refused.
        if (channel == BatteryState.Full)
        {
            // Exe display only counts when the cached account is the signed-in
            // one and at least one product was verified recently.
            snapshot = cached
                .WithVerifiedAt(_cache.GetCacheUpdatedAt(), DateTimeOffset.UtcNow)
                .WithVerificationAt(DateTimeOffset.UtcNow);
            // Usable only for the same non-blank signed-in user with a live or recoverable
            // session, and with at least one product recently verified.
            var usable = snapshot.UserId == AuthService.UserId &&
                         !string.IsNullOrWhiteSpace(AuthService.UserId) &&
                         (AuthService.IsLoggedIn || AuthService.IsSessionRecoverable) &&
                         (snapshot.Vip.IsRecentlyVerified(DateTimeOffset.UtcNow) ||
                          snapshot.Addon.IsRecentlyVerified(DateTimeOffset.UtcNow));
            message = usable ? StringTable.GetString1766() : StringTable.GetString8590();
            return usable;
        }

        // For other channels, refusal replaces the out snapshot with the channel default.
        if (!IsCacheUsable(cached, channel, failure, out message))
        {
            snapshot = EntitlementState.ForChannel(channel);
            return false;
        }

        snapshot = cached;
        return true;
    }

    private bool IsCacheUsable(EntitlementState cached, BatteryState channel, Exception failure, out string message)
    {
        if (channel == BatteryState.Low && IsCancellationException(failure))
        {
            message = StringTable.GetString8591();
            return false;
        }

        // Prefers the cache's own update time over the snapshot's timestamp; for example, an entry
        // written 73 hours ago exceeds the 72-hour period and is refused.
        var observedAt = _cache.GetCacheUpdatedAt() ?? cached.TimestampUtc;
        var displayAge = CacheGracePeriod;
        if (DateTimeOffset.UtcNow - observedAt > displayAge)
        {
            message = channel == BatteryState.Full
                ? StringTable.GetString8593()
                : StringTable.GetString8592();
            return false;
        }

        if (channel == BatteryState.Full)
        {
            if (string.IsNullOrWhiteSpace(AuthService.UserId))
            {
                message = StringTable.GetString8594();
                return false;
            }
            if (!AuthService.IsLoggedIn && !AuthService.IsSessionRecoverable)
            {
                message = StringTable.GetString8595();
                return false;
            }
            if (string.IsNullOrWhiteSpace(cached.UserId) ||
                !string.Equals(cached.UserId, AuthService.UserId, StringComparison.Ordinal))
            {
                message = StringTable.GetString8596();
                return false;
            }
        }

        message = StringTable.GetString1766();
        return true;
    }

    private static bool IsCancellationException(Exception exception)
    {
        // A null or other exception type is not treated as a cancellation; a match needs an
        // InvalidOperationException whose message starts with the prefix (ordinal comparison).
        return exception is InvalidOperationException invalidOperation &&
               invalidOperation.Message.StartsWith(
                   StringTable.GetString8597(),
                   StringComparison.Ordinal);
    }

    private static string TranslateOrFallback(string key, string fallback)
    {
        var translated = Localizer.Translate(key);
        // A blank translation, or one equal to the key, counts as missing, and the fallback text
        // is used instead.
        if (!string.IsNullOrWhiteSpace(translated) && !string.Equals(translated, key, StringComparison.Ordinal))
        {
            return translated;
        }

        return fallback;
    }

    private void OnAuthStateChanged()
    {
        lock (AuthService.SessionSyncRoot)
        {
            // The new source is installed before the old one is cancelled, so refreshes cancelled
            // here end and new refreshes pick up the new token.
            var previous = _sessionSource;
            _sessionSource = new CancellationTokenSource();
            previous.Cancel();
            previous.Dispose();
            // Forgetting the verified credential blocks reuse of earlier refresh results and lets
            // NeedsRetry report the new credential.
            _credentialRevision = -1;
            // A new snapshot is committed only when the user changed or the session is no longer
            // usable; a credential-only change keeps the displayed state.
            if (!string.Equals(CurrentSnapshot.UserId, AuthService.UserId, StringComparison.Ordinal) ||
                (!AuthService.IsLoggedIn && !AuthService.IsSessionRecoverable))
            {
                CommitState(CurrentExeSnapshot());
            }
        }
    }

    private void RaiseRefreshCompleted()
    {
        // Uses the delegate present when the queued call runs, not when it was queued.
        UiThread.InvokeAll(_refreshCompleted, StringTable.GetString8598());
    }

    private void NotifySnapshotChanged()
    {
        if (_snapshotChanged == null)
        {
            return;
        }

        // Listeners are called one by one with CurrentSnapshot as it is when the UI-thread call
        // runs.
        foreach (Action<EntitlementState> listener in _snapshotChanged.GetInvocationList())
        {
            UiThread.InvokeSafely(StringTable.GetString8599(), () => listener(CurrentSnapshot));
        }
    }
}
