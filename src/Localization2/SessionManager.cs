/*
 * Keeps the current sign-in tokens (user id, access token, refresh token, revision) in memory and
 * mirrors them to a device key store that a factory creates on demand. Signing in, reloading,
 * resyncing and clearing each run under the SyncRoot lock: they publish a new snapshot with the
 * next revision, write to or read from the store, and then raise Changed once the lock is
 * released. Every store call goes through TryRun, which can retry once and collects failures in a
 * per-call OperationScope; the scope emits one warning when flushed. When a marker-file lock is
 * supplied, lastApplied remembers what the store held after the last clean read, so outside
 * changes can be detected. When a migration scope is supplied, key names carry a device-id suffix
 * and a marker file records that migration happened.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Localization;

namespace Localization2
{
    public sealed class SessionManager
    {
        public const string AuthStoreKey = "EasyBluetooth_Auth";
        public const string RefreshStoreKey = "EasyBluetooth_Auth_Refresh";

        private readonly Func<IDeviceCommands> createStore;
        private readonly Action<string> info;
        private readonly Action<string> warning;
        /// <summary>
        /// Keys are built from operation, resource, exception type and HResult, and are shared by
        /// every OperationScope of this manager, so a stack trace is attached only the first time a
        /// given failure appears. Access is guarded by locking on the set itself.
        /// </summary>
        private readonly HashSet<string> reportedFailures = new(StringComparer.Ordinal);
        /// <summary>
        /// Optional. When it is null, AcquireLockAsync yields null, lastApplied is never
        /// maintained, and SyncLastApplied returns true without reading the store.
        /// </summary>
        private readonly MarkerFileLock credentialLock;
        /// <summary>
        /// Optional. When it is present, key names get the device id appended and the
        /// migration-marker logic runs.
        /// </summary>
        private readonly MigrationContext scope;
        /// <summary>
        /// Incremented atomically; the ids only tag the log lines that belong to one operation.
        /// </summary>
        private long operationCounter;
        /// <summary>
        /// Starts empty at revision 0. It is replaced as a whole with Volatile.Write, always inside
        /// syncRoot, and read lock-free through Snapshot. Published instances are never changed
        /// afterwards; edits go through Clone.
        /// </summary>
        private AuthTokens currentTokens = new(null, null, null, 0);
        /// <summary>
        /// The tokens as last read back from the store without failures. It is only assigned when
        /// credentialLock is set.
        /// </summary>
        private AuthTokens lastApplied;
        private volatile bool credentialsLoaded;
        private readonly object syncRoot = new();
        private readonly SemaphoreSlim refreshGate = new(1, 1);
        /// <summary>
        /// Delegate chain that the Changed accessors swap lock-free. RaiseChanged reads it once per
        /// notification.
        /// </summary>
        private Action<SessionChange> changedHandlers;

        public SessionManager(Func<IDeviceCommands> createStore, Action<string> info, Action<string> warning)
            : this(createStore, info, warning, null) { }

        /// <summary>
        /// Dependencies are stored without checks. info and warning are invoked directly, so they
        /// must be non-null. A null or throwing createStore shows up only as a recorded failure and
        /// a null store.
        /// </summary>
        internal SessionManager(
            Func<IDeviceCommands> createStore, Action<string> info, Action<string> warning,
            MarkerFileLock credentialLock, MigrationContext scope = null)
        {
            this.createStore = createStore;
            this.info = info;
            this.warning = warning;
            this.credentialLock = credentialLock;
            this.scope = scope;
        }

        /// <summary>
        /// Without a scope, this is the base pair of key names. With a scope, it is a different
        /// pair suffixed with scope.DeviceId.Value. LoadTokens can still fall back to the unscoped
        /// pair.
        /// </summary>
        private (string Access, string Refresh) Resources => scope == null
            ? (StringTable.bFN(), StringTable.bFn())
            : (StringTable.bFM() + scope.DeviceId.Value, StringTable.bFm() + scope.DeviceId.Value);

        /// <summary>
        /// Yields null when there is no lock, which a using statement accepts, so callers need no
        /// separate branch.
        /// </summary>
        internal async ValueTask<IDisposable> AcquireLockAsync(CancellationToken cancellationToken = default) =>
            credentialLock == null ? null : await credentialLock.AcquireAsync(cancellationToken).ConfigureAwait(false);

        public object SyncRoot => syncRoot;

        internal SemaphoreSlim RefreshGate => refreshGate;

        /// <summary>
        /// Lock-free read that pairs with the Volatile.Write calls made under syncRoot.
        /// </summary>
        public AuthTokens Snapshot => Volatile.Read(ref currentTokens);
        public bool CredentialsLoaded => credentialsLoaded;
        /// <summary>
        /// Custom accessors let handlers subscribe and unsubscribe without taking syncRoot, while
        /// concurrent edits to the chain are never lost.
        /// </summary>
        public event Action<SessionChange> Changed
        {
            add
            {
                Action<SessionChange> observers = changedHandlers;
                Action<SessionChange> observers2;
                do
                {
                    observers2 = observers;
                    Action<SessionChange> value2 = (Action<SessionChange>)Delegate.Combine(observers2, value);
                    // CompareExchange returns the chain that was actually present. If it differs
                    // from observers2, another thread changed the chain in between, so the combine
                    // is redone on the fresh value.
                    observers = Interlocked.CompareExchange(ref changedHandlers, value2, observers2);
                }
                while (observers != observers2);
            }
            remove
            {
                Action<SessionChange> observers = changedHandlers;
                Action<SessionChange> observers2;
                do
                {
                    observers2 = observers;
                    Action<SessionChange> value2 = (Action<SessionChange>)Delegate.Remove(observers2, value);
                    observers = Interlocked.CompareExchange(ref changedHandlers, value2, observers2);
                }
                while (observers != observers2);
            }
        }

        internal long NextOperationId() => Interlocked.Increment(ref operationCounter);

        internal void LogInfo(string message) => info(message);

        internal void LogWarning(string message) => warning(message);

        /// <summary>
        /// Revision, user id and refresh token must all match; the access token is not compared.
        /// Callers use this for optimistic checks against a snapshot they read earlier.
        /// </summary>
        public bool IsSnapshotCurrent(AuthTokens expected)
        {
            AuthTokens snapshot = Snapshot;

            return snapshot.Revision == expected.Revision
                && snapshot.UserId == expected.UserId
                && snapshot.RefreshToken == expected.RefreshToken;
        }

        /// <summary>
        /// True only when the revision still matches and the snapshot holds no user, that is,
        /// nothing has signed in since that revision.
        /// </summary>
        public bool IsRevisionUnchanged(long revision)
        {
            AuthTokens snapshot = Snapshot;

            return snapshot.Revision == revision && snapshot.UserId == null;
        }

        /// <summary>
        /// Publishes the new tokens in memory before persisting them, so the snapshot changes even
        /// if store writes fail. Returns Hard when expected is stale, Soft when the input is
        /// invalid, and otherwise None together with per-token persistence flags.
        /// </summary>
        public PersistenceResult SignIn(
            string userId, string accessToken, string refreshToken, string origin = "login",
            AuthTokens expected = null, long? operationId = null)
        {
            // Trimming keeps null as null, so the blank checks below cover null, empty and
            // whitespace alike.
            userId = userId?.Trim();
            accessToken = accessToken?.Trim();
            refreshToken = refreshToken?.Trim();
            long op = operationId ?? NextOperationId();
            AuthTokens previous;
            AuthTokens candidate;
            bool accessStored = false;
            bool refreshStored = false;

            lock (SyncRoot)
            {
                // Optimistic concurrency: a caller that passed the snapshot it acted on is refused
                // if any other write bumped the revision meanwhile.
                if (expected != null && !IsSnapshotCurrent(expected))
                {
                    return new PersistenceResult(ErrorKind.Hard, false, false, Snapshot.Revision);
                }

                // && binds tighter than ||, so the last clause rejects a refresh token only when
                // one is present and invalid. A blank refresh token is accepted and stored as
                // null.
                if (string.IsNullOrWhiteSpace(userId)
                    || !JwtTokens.HasLiveExpiry(accessToken)
                    || !string.IsNullOrWhiteSpace(refreshToken) && !JwtTokens.IsValidToken(refreshToken))
                {
                    warning(string.Concat(StringTable.bFO(), op, StringTable.bFo(), origin, StringTable.bFP()));

                    return new PersistenceResult(ErrorKind.Soft, false, false, Snapshot.Revision);
                }

                previous = Snapshot;
                // For example, a previous revision of 4 yields a candidate at revision 5, whatever
                // the store outcome turns out to be.
                candidate = new(userId, accessToken, string.IsNullOrWhiteSpace(refreshToken) ? null : refreshToken, previous.Revision + 1);
                Volatile.Write(ref currentTokens, candidate);
                credentialsLoaded = true;
                OperationScope operation = new(this, op, origin);
                // The result is ignored here: the sign-in proceeds even if the marker could not be
                // written, and the failure only appears in the flushed warning.
                TryMarkMigrated(operation);
                (string Access, string Refresh) current = Resources;
                string accessKey = current.Access;
                string refreshKey = current.Refresh;
                IDeviceCommands store = CreateStore(operation, true);

                if (store != null)
                {
                    // With no refresh token, keepUser is null, so every stored refresh entry is
                    // deleted rather than leaving an old one to pair with the new access token.
                    refreshStored = candidate.RefreshToken != null
                        ? TryRun(() => store.WriteValue(refreshKey, userId, candidate.RefreshToken), StringTable.bFp(), StringTable.bFQ(), operation, true)
                        : RemoveStaleKeys(store, refreshKey, null, operation);
                    accessStored = TryRun(() => store.WriteValue(accessKey, userId, accessToken), StringTable.bFp(), StringTable.bFq(), operation, true);

                    // Both writes have already run. Entries for other users are pruned only when
                    // the new pair was fully written, so a partial write never strips the older
                    // entries as well.
                    if (refreshStored & accessStored)
                    {
                        RemoveStaleKeys(store, refreshKey, userId, operation);
                        RemoveStaleKeys(store, accessKey, userId, operation);
                    }
                }

                // Flushing before RecordApplied keeps this call's warning separate, because
                // RecordApplied uses its own scope for the read-back.
                operation.Flush();
                // Reads back what the store now holds, which is what SyncLastApplied later
                // compares against.
                RecordApplied(store);

                info(string.Concat(StringTable.bFR(), op, StringTable.bFo(), origin, StringTable.alk(),
                                   candidate.Revision, StringTable.bFr(), accessStored, StringTable.bFS(),
                                   refreshStored, StringTable.bFs(),
                                   refreshStored && candidate.RefreshToken != null, StringTable.bFT(),
                                   JwtTokens.DescribeExpiry(accessToken), StringTable.bFt(), JwtTokens.DescribeExpiry(refreshToken), StringTable.bFU(),
                                   JwtTokens.ShortHash(userId), StringTable.bFu(), JwtTokens.ShortHash(candidate.RefreshToken)));
            }

            // Raised after the lock is released, so handlers run without syncRoot held and other
            // threads are not blocked by slow observers.
            RaiseChanged(new SessionChange(previous, candidate));

            // ErrorKind.None is returned even if storage writes failed; callers must inspect
            // accessStored and refreshStored.
            return new PersistenceResult(
                ErrorKind.None, accessStored, refreshStored, candidate.Revision);
        }

        /// <summary>
        /// Replaces the snapshot with whatever the store holds, at the next revision, regardless of
        /// the current in-memory tokens. deviceId only appears in the log, as a short hash.
        /// </summary>
        public AuthTokens RefreshSession(string deviceId)
        {
            AuthTokens snapshot;
            AuthTokens stored;

            lock (SyncRoot)
            {
                long op = NextOperationId();
                var operation = new OperationScope(this, op, StringTable.bFV());
                snapshot = Snapshot;
                IDeviceCommands store = CreateStore(operation, false);
                info(string.Concat(StringTable.bFv(), op, StringTable.bFW(), snapshot.Revision, StringTable.bFw(), store != null));
                // If the store cannot be created, the result is empty tokens, so a store failure
                // leaves the in-memory session signed out.
                stored = store == null
                    ? new AuthTokens(null, null, null, 0)
                    : LoadTokens(store, operation, op);
                // Only logged; the method itself never performs a refresh.
                bool needsRefresh = !stored.IsLoggedIn && stored.IsRecoverable;

                // A stored user whose tokens can neither be used nor recovered is treated as
                // signed out, and its entries are erased from the store.
                if (stored.UserId != null && !stored.IsLoggedIn && !stored.IsRecoverable)
                {
                    warning(StringTable.bFX());
                    // Short-circuit order matters. Deletion happens only if earlier steps had no
                    // failures and the migration marker was written, so keys are not wiped on a
                    // partial read.
                    if (store != null && !operation.HasFailures && TryMarkMigrated(operation))
                    {
                        (string Access, string Refresh) current = Resources;
                        string access = current.Access;
                        string refresh = current.Refresh;
                        RemoveStaleKeys(store, access, null, operation);
                        RemoveStaleKeys(store, refresh, null, operation);
                    }

                    stored = new(null, null, null, 0);
                }

                // lastApplied is taken only from a clean read, so SyncLastApplied never compares
                // against a half-loaded state.
                if (credentialLock != null && !operation.HasFailures)
                {
                    lastApplied = stored;
                }

                // Clone before setting the revision: stored may also be referenced by lastApplied,
                // and changing it in place would alter that baseline.
                AuthTokens replacement = stored.Clone();
                replacement.Revision = snapshot.Revision + 1;
                stored = replacement;
                Volatile.Write(ref currentTokens, stored);
                credentialsLoaded = true;
                operation.Flush();
                info(string.Concat(StringTable.bFx(), stored.Revision, StringTable.bFT(), JwtTokens.DescribeExpiry(stored.AccessToken), StringTable.bFt(),
                                   JwtTokens.DescribeExpiry(stored.RefreshToken), StringTable.bFY(), stored.IsRecoverable,
                                   StringTable.bFy(), needsRefresh, StringTable.bFu(), JwtTokens.ShortHash(stored.RefreshToken), StringTable.bFZ(),
                                   JwtTokens.ShortHash(deviceId), StringTable.bFz(), op, StringTable.bFU(), JwtTokens.ShortHash(stored.UserId)));
            }

            RaiseChanged(new SessionChange(snapshot, stored));

            return stored;
        }

        /// <summary>
        /// Returns false when the store cannot be read cleanly. When the store differs from
        /// lastApplied, it adopts the store contents into the snapshot if they differ from the
        /// current tokens, then raises Changed.
        /// </summary>
        internal bool SyncLastApplied()
        {
            if (credentialLock == null)
            {
                return true;
            }

            SessionChange changed = null;

            lock (SyncRoot)
            {
                long op = NextOperationId();
                var operation = new OperationScope(this, op, StringTable.bfA());
                IDeviceCommands store = CreateStore(operation, false);
                AuthTokens stored = store == null ? null : LoadTokens(store, operation, op);
                operation.Flush();

                if (stored == null || operation.HasFailures)
                {
                    return false;
                }

                // The store is unchanged since it was last applied, so there is nothing external
                // to pick up.
                if (stored == lastApplied)
                {
                    return true;
                }

                lastApplied = stored;
                AuthTokens snapshot = Snapshot;
                // Loaded tokens always carry revision 0, so zeroing the clone's revision compares
                // contents only. A snapshot at revision 7 holding the same tokens counts as equal,
                // and no event is raised.
                AuthTokens comparable = snapshot.Clone();
                comparable.Revision = 0L;

                if (stored != comparable)
                {
                    AuthTokens replacement = stored.Clone();
                    replacement.Revision = snapshot.Revision + 1;
                    Volatile.Write(ref currentTokens, replacement);
                    credentialsLoaded = true;
                    changed = new SessionChange(snapshot, replacement);
                }
            }

            if (changed != null)
            {
                RaiseChanged(changed);
            }

            return true;
        }

        /// <summary>
        /// Runs under the marker-file lock. If expectedRevision is set and the snapshot moved, or
        /// the store cannot be synced, it returns null; otherwise it clears the session. If
        /// SyncLastApplied adopts an outside change (revision 3 becomes 4), TryCommitRevision sees
        /// 4 rather than the expected 3 and fails, so the result is also null.
        /// </summary>
        internal async Task<long?> ApplyRevisionAsync(string userId,
            long? expectedRevision = null)
        {
            using (await AcquireLockAsync(CancellationToken.None).ConfigureAwait(false))
            {
                if (expectedRevision != null)
                {
                    if (Snapshot.Revision != expectedRevision.Value || !SyncLastApplied())
                    {
                        return null;
                    }
                }

                return TryCommitRevision(userId, expectedRevision, out long revision) ? revision : default(long?);
            }
        }

        /// <summary>
        /// Clears the session to empty at the next revision and deletes all stored entries. It
        /// fails before changing anything when the revision does not match or the migration marker
        /// cannot be ensured. revision is the unchanged value on failure and the new value on
        /// success.
        /// </summary>
        public bool TryCommitRevision(string userId, long? expectedRevision, out long revision)
        {
            AuthTokens previous;
            AuthTokens cleared;

            lock (SyncRoot)
            {
                previous = Snapshot;
                revision = previous.Revision;

                if (expectedRevision != null && previous.Revision != expectedRevision.Value)
                {
                    return false;
                }

                OperationScope operation = new(this, NextOperationId(), StringTable.bfa());

                // The marker is ensured first so that, on failure, neither the snapshot nor the
                // store has been touched.
                if (!TryMarkMigrated(operation))
                {
                    operation.Flush();
                    return false;
                }

                cleared = new(null, null, null, previous.Revision + 1);
                Volatile.Write(ref currentTokens, cleared);
                credentialsLoaded = true;
                revision = cleared.Revision;

                IDeviceCommands store = CreateStore(operation, false);
                bool removed = false;

                if (store != null)
                {
                    (string Access, string Refresh) resources = Resources;
                    bool accessRemoved = RemoveStaleKeys(store, resources.Access, null, operation);
                    bool refreshRemoved = RemoveStaleKeys(store, resources.Refresh, null, operation);
                    // Only logged; in-memory clearing stands even if some deletions failed.
                    removed = accessRemoved & refreshRemoved;
                }

                operation.Flush();
                RecordApplied(store);
                info(string.Concat(StringTable.bfB(), userId, StringTable.alk(), cleared.Revision, StringTable.bfb(), removed));
            }

            RaiseChanged(new SessionChange(previous, cleared));

            return true;
        }

        /// <summary>
        /// No-op without a lock or a store. lastApplied is updated only when the read-back had no
        /// failures, so a bad read keeps the previous baseline.
        /// </summary>
        private void RecordApplied(IDeviceCommands store)
        {
            if (credentialLock == null || store == null)
            {
                return;
            }
            long op = NextOperationId();
            var operation = new OperationScope(this, op, StringTable.bfC());
            AuthTokens stored = LoadTokens(store, operation, op);
            operation.Flush();

            if (!operation.HasFailures)
            {
                lastApplied = stored;
            }
        }

        /// <summary>
        /// Reads the current key pair. When scoped and no user was found cleanly, and the migration
        /// marker is absent, it tries the unscoped legacy pair. It adopts that result only when it
        /// is recoverable, and drops its access token so that only the refresh token carries over.
        /// </summary>
        private AuthTokens LoadTokens(IDeviceCommands store, OperationScope operation, long op)
        {
            AuthTokens stored = LoadTokensFrom(store, operation, op, Resources,
                                      scope == null ? StringTable.bfc() : StringTable.PZ());

            // IsMarkerAbsent runs last through short-circuiting. If it cannot decide, it records a
            // failure and reports the marker as present, so no fallback is attempted.
            if (scope == null || stored.UserId != null || operation.HasFailures
                || !IsMarkerAbsent(scope.MigrationMarkerPath, operation))
            {
                return stored;
            }

            AuthTokens fallback = LoadTokensFrom(store, operation, op, (StringTable.bFN(), StringTable.bFn()), StringTable.bfD());

            if (!fallback.IsRecoverable)
            {
                return stored;
            }

            AuthTokens legacyOnly = fallback.Clone();
            legacyOnly.AccessToken = null;

            return legacyOnly;
        }

        /// <summary>
        /// Entry names under each key are user ids, matching how SignIn writes them. The method
        /// picks the first access entry, then a refresh entry for the same user. Only when the
        /// access token is not live does it accept any refresh entry.
        /// </summary>
        private AuthTokens LoadTokensFrom(IDeviceCommands store,
            OperationScope operation, long op, (string Access, string Refresh) resources, string source)
        {
            IReadOnlyList<string> accessNames = ListStoredNames(store, resources.Access, operation);
            IReadOnlyList<string> refreshNames = ListStoredNames(store, resources.Refresh, operation);
            string accessKey = accessNames.FirstOrDefault();
            string accessToken = null;
            string refreshToken = null;

            // A failed read, including Trim on a null value, clears accessKey, so no user is
            // attributed to a token that was not read.
            if (accessKey != null && !TryRun(() => accessToken = store.ReadValue(resources.Access, accessKey).Trim(), StringTable.bfd(),
                                 StringTable.bFq(), operation))
            {
                accessKey = null;
            }

            string refreshKey = refreshNames.FirstOrDefault(name => name == accessKey);

            // For example, an expired access entry for user A plus a refresh entry only for user B
            // selects B's refresh entry.
            if (refreshKey == null && !JwtTokens.HasLiveExpiry(accessToken))
            {
                refreshKey = refreshNames.FirstOrDefault();
            }

            if (refreshKey != null && !TryRun(() => refreshToken = store.ReadValue(resources.Refresh, refreshKey).Trim(), StringTable.bfd(),
                                 StringTable.bFQ(), operation))
            {
                refreshKey = null;
            }

            info(string.Concat(StringTable.bfE(), op, StringTable.oE(), source, StringTable.bfe(), JwtTokens.ShortHash(accessKey),
                               StringTable.bfF(), JwtTokens.ShortHash(refreshKey), StringTable.bff(), accessKey != null && accessKey == refreshKey,
                               StringTable.bFT(), JwtTokens.DescribeExpiry(accessToken), StringTable.bFt(), JwtTokens.DescribeExpiry(refreshToken)));

            // When the access token is not live but the refresh token is valid, the result is
            // keyed by the refresh entry's user. In the example above, this yields B with no
            // access token and B's refresh token.
            bool preferRefresh =
                !JwtTokens.HasLiveExpiry(accessToken) && !string.IsNullOrWhiteSpace(refreshKey) && JwtTokens.IsValidToken(refreshToken);

            return preferRefresh
                ? new AuthTokens(refreshKey, accessKey == refreshKey ? accessToken : null, refreshToken, 0)
                : new AuthTokens(accessKey, accessToken, accessKey == refreshKey ? refreshToken : null, 0);
        }

        /// <summary>
        /// GetAttributes throws FileNotFound or DirectoryNotFound when the marker is missing. Any
        /// other error is recorded, and the marker is reported as present.
        /// </summary>
        private static bool IsMarkerAbsent(string path, OperationScope operation)
        {
            try
            {
                _ = File.GetAttributes(path);
            }
            catch (FileNotFoundException)
            {
                return true;
            }
            catch (DirectoryNotFoundException)
            {
                return true;
            }
            catch (Exception exception)
            {
                operation.RecordFailure(StringTable.bfd(), StringTable.bfG(), exception, false);
            }

            return false;
        }

        /// <summary>
        /// Without a scope there is no marker, so it always succeeds. Otherwise, creating the
        /// marker gets one retry.
        /// </summary>
        private bool TryMarkMigrated(OperationScope operation)
        {
            if (scope == null)
            {
                return true;
            }

            return TryRun(EnsureMigrationMarker, StringTable.bfg(), StringTable.bfG(), operation, retry: true);
        }

        /// <summary>
        /// Returns null both when the factory throws and when it returns null; callers only check
        /// for null.
        /// </summary>
        private IDeviceCommands CreateStore(OperationScope operation, bool retry)
        {
            IDeviceCommands created = null;

            TryRun(() => created = createStore(), StringTable.bfH(), StringTable.bfh(), operation, retry);

            return created;
        }

        /// <summary>
        /// A FileNotFoundException or either of two specific HResult values counts as not found.
        /// </summary>
        private static bool IsNotFound(Exception exception)
            => exception is FileNotFoundException
               || exception.HResult == -2147024894 || exception.HResult == -2147023728;

        /// <summary>
        /// Makes up to two attempts when retry is set. A success after an earlier failure records
        /// that first failure as recovered. A tolerated not-found counts as success and records
        /// nothing. Only the last failed attempt is recorded as unrecovered. Example: attempt 0
        /// throws and attempt 1 succeeds, so the call returns true with one recovered entry.
        /// </summary>
        private static bool TryRun(Action action, string operationName, string resource,
            OperationScope operation, bool retry = false, bool tolerateNotFound = false)
        {
            Exception firstFailure = null;

            for (int attempt = 0; attempt < (retry ? 2 : 1); attempt++)
            {
                try
                {
                    action.Invoke();

                    if (firstFailure != null)
                    {
                        operation.RecordFailure(operationName, resource, firstFailure, true);
                    }

                    return true;
                }
                catch (Exception exception) when (tolerateNotFound && IsNotFound(exception))
                {
                    return true;
                }
                catch (Exception exception)
                {
                    firstFailure ??= exception;

                    // An intermediate failure is held back so that a successful retry reports it
                    // as recovered instead of failed.
                    if (!retry || attempt == 1)
                    {
                        operation.RecordFailure(operationName, resource, exception, false);
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// A not-found listing returns an empty list, logged but not counted as a failure. Any
        /// other error is logged, recorded as a failure, and also returns an empty list.
        /// </summary>
        private static IReadOnlyList<string> ListStoredNames(IDeviceCommands store, string key, OperationScope operation)
        {
            IReadOnlyList<string> names = Array.Empty<string>();
            string label = ResourceLabel(key);

            try
            {
                names = store.ListNames(key);
                operation.LogEntry(label, StringTable.bfI(), names.Count, null);
            }
            catch (Exception exception) when (IsNotFound(exception))
            {
                operation.LogEntry(label, StringTable.bfi(), 0, exception);
            }
            catch (Exception exception)
            {
                operation.LogEntry(label, StringTable.bfJ(), 0, exception);
                operation.RecordFailure(StringTable.bfj(), label, exception, false);
            }

            return names;
        }

        /// <summary>
        /// Deletes every entry under the prefix except keepUser; with a null keepUser it deletes
        /// all of them. Returns true only if the listing and every delete succeeded, treating
        /// not-found as success. &amp;= evaluates each TryRun, so deletion continues after a failed
        /// delete.
        /// </summary>
        private static bool RemoveStaleKeys(IDeviceCommands store, string keyPrefix, string keepUser,
                                OperationScope operation)
        {
            IReadOnlyList<string> keys = Array.Empty<string>();

            bool removed = TryRun(() => keys = store.ListNames(keyPrefix), StringTable.bfj(), ResourceLabel(keyPrefix), operation,
                           retry: false, tolerateNotFound: true);

            foreach (string staleKey in keys.Where(name => name != keepUser))
            {
                removed &= TryRun(() => store.DeleteValue(keyPrefix, staleKey), StringTable.bfK(), ResourceLabel(keyPrefix), operation,
                           retry: false, tolerateNotFound: true);
            }

            return removed;
        }

        /// <summary>
        /// Classifies a key by its prefix into one of two resource labels, used only in logs and
        /// failure keys.
        /// </summary>
        private static string ResourceLabel(string key)
            => key.StartsWith(StringTable.bFn(), StringComparison.Ordinal) ? StringTable.bFQ() : StringTable.bFq();

        /// <summary>
        /// Invokes handlers one at a time, so a throwing handler is recorded and the remaining
        /// handlers still run. All such failures go out in one warning.
        /// </summary>
        private void RaiseChanged(SessionChange change)
        {
            Action<SessionChange> observers = changedHandlers;

            if (observers == null)
            {
                return;
            }

            OperationScope operation = new(this, NextOperationId(), StringTable.bfk());

            foreach (Action<SessionChange> observer in observers.GetInvocationList())
            {
                // Avoid publishing a stale snapshot after a rapid write.
                if (Snapshot.Revision != change.Current.Revision)
                {
                    // The remaining handlers are skipped. Every write that replaces the snapshot
                    // raises its own Changed after releasing the lock, so they receive the newer
                    // change instead.
                    break;
                }

                try
                {
                    observer.Invoke(change);
                }
                catch (Exception exception)
                {
                    operation.RecordFailure(StringTable.bfL(), StringTable.bfl(), exception, false);
                }
            }

            operation.Flush();
        }

        /// <summary>
        /// Creates an empty marker file if none exists. OpenOrCreate also succeeds if another
        /// process creates the file between the existence check and the open.
        /// </summary>
        private void EnsureMigrationMarker() { if (File.Exists(scope.MigrationMarkerPath)) return; using (new FileStream(scope.MigrationMarkerPath, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read)) { } }

        /// <summary>
        /// Collects failure texts for one logical call and writes them as a single warning on
        /// Flush. Its own list is not synchronized; only the shared reportedFailures set is locked.
        /// </summary>
        private sealed class OperationScope
        {
            private SessionManager owner;
            private long operationId;
            private string origin;
            private readonly List<string> failures;

            public OperationScope(SessionManager owner, long op, string origin)
            {
                this.owner = owner;
                operationId = op;
                this.origin = origin;
                failures = new List<string>();
            }

            public bool HasFailures => failures.Count > 0;

            /// <summary>
            /// Writes one info line per store listing, giving the resource, outcome and count, plus
            /// the exception type and HResult when present.
            /// </summary>
            public void LogEntry(string resource, string outcome, int count, Exception exception = null)
            {
                string detail = exception != null
                    ? string.Concat(StringTable.bIc(), exception.GetType().Name, StringTable.LH(), exception.HResult.ToString(StringTable.StringAt653()))
                    : StringTable.hx();
                owner.info(string.Concat(StringTable.COp(), operationId, StringTable.bFo(), origin, StringTable.COQ(), resource,
                                         StringTable.COq(), outcome, StringTable.gY(), count, detail));
            }

            /// <summary>
            /// The deduplication key ignores the recovered flag. Once any scope has recorded a key,
            /// later records of the same key omit the stack trace.
            /// </summary>
            public void RecordFailure(string operationName, string resource, Exception exception, bool recovered)
            {
                string key =
                    $"{operationName}{StringTable.VO()}{resource}{StringTable.VO()}{exception.GetType().FullName}{StringTable.VO()}{exception.HResult.ToString(StringTable.StringAt653())}";
                bool firstTime;
                lock (owner.reportedFailures)
                {
                    firstTime = owner.reportedFailures.Add(key);
                }

                string trace = firstTime
                    ? StringTable.beZ() + new StackTrace(exception,
                        false).ToString().Trim()
                              .Replace(Environment.NewLine, StringTable.pj())
                    : StringTable.hx();
                failures.Add(
                    string.Concat(StringTable.COR(), operationName, StringTable.COQ(), resource, StringTable.bIc(), exception.GetType().Name,
                                  StringTable.LH(), exception.HResult.ToString(StringTable.StringAt653()),
                                  StringTable.COr(), recovered, trace));
            }

            /// <summary>
            /// Writes nothing when there are no failures. Otherwise it emits one warning with
            /// duplicate texts removed.
            /// </summary>
            public void Flush()
            {
                if (failures.Count > 0)
                {
                    owner.warning(string.Concat(StringTable.COS(), operationId, StringTable.bFo(), origin, StringTable.VY(),
                                                string.Join(StringTable.WC(), failures.Distinct())));
                }
            }
        }
    }
}
