/*
 * Caches one device identity per account key and lets readers hold leases tied to the cache's
 * current version. FetchIdentityAsync runs one fetch at a time under operationGate. It does the
 * slow fetch outside gate and stores the result only if no invalidation bumped version in the
 * meantime. Every invalidation replaces the generation token source, clears the identity and
 * report, and increments version, which cancels the tokens given to existing leases.
 * AcquireLeaseAsync grants leases only while all outstanding ones share the current version, so
 * after an invalidation new leases wait until the old ones are disposed.
 */
namespace BatteryProtocol;

/// <summary>
/// Identity cache shared by every holder of the same key.  Fetches are serialized.
/// </summary>
internal sealed class IdentitySession
{
    private readonly object gate = new();
    private readonly System.Threading.SemaphoreSlim operationGate = new(1, 1);
    /// <summary>
    /// Replaced and cancelled on each invalidation; each lease carries the token of the source
    /// current when it was issued.
    /// </summary>
    private System.Threading.CancellationTokenSource generationCancellation = new();
    private string accountEmail = string.Empty;
    private DeviceProbing identity = DeviceProbing.None;
    private byte[] identityReport;
    /// <summary>
    /// Incremented by every invalidation; fetches and leases compare against it to detect a stale
    /// view.
    /// </summary>
    private long version;
    /// <summary>
    /// Version at which the outstanding leases were issued; only consulted while leaseCount is
    /// above zero.
    /// </summary>
    private long observedVersion;
    private int leaseCount;
    /// <summary>
    /// Completed when leaseCount drops to zero; it starts completed because no lease is held yet.
    /// </summary>
    private System.Threading.Tasks.TaskCompletionSource<bool> idleCompletion = CompletedIdleSignal();
    private System.DateTimeOffset lastProbe;

    public DeviceProbing Identity { get { lock (gate) return identity; } }
    public long Version { get { lock (gate) return version; } }
    /// <summary>
    /// Returns a clone, so callers cannot change the cached bytes.
    /// </summary>
    public byte[] IdentityReport { get { lock (gate) return identityReport == null ? null : (byte[])identityReport.Clone(); } }

    public async System.Threading.Tasks.Task<DeviceProbing> FetchIdentityAsync(
        string cacheKey,
        System.Func<System.Threading.CancellationToken, System.Threading.Tasks.Task<DeviceProbing>> fetch,
        System.Threading.CancellationToken token,
        System.Func<byte[]> acceptedReport = null)
    {
        ProbeRunner.ThrowIfStopped(token);
        await operationGate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            ProbeRunner.ThrowIfStopped(token);
            long startVersion;
            lock (gate)
            {
                // A different key, compared ignoring case, discards the cached identity so one
                // account's result is not returned for another.
                if (!string.Equals(accountEmail, cacheKey, System.StringComparison.OrdinalIgnoreCase))
                {
                    InvalidateLocked();
                    accountEmail = cacheKey;
                }

                if (identity != DeviceProbing.None)
                {
                    return identity;
                }

                // Within 250 ms of a fetch that found nothing, None is returned again without
                // calling fetch; invalidation resets lastProbe to default, so a new key probes at
                // once.
                if (System.DateTimeOffset.UtcNow - lastProbe < System.TimeSpan.FromMilliseconds(250d))
                {
                    return identity;
                }

                // Captured so the result can be discarded if an invalidation happened while fetch
                // ran unlocked.
                startVersion = version;
            }

            DeviceProbing result = await fetch(token).ConfigureAwait(false);
            token.ThrowIfCancellationRequested();
            lock (gate)
            {
                // An Invalidate during the fetch means the result belongs to an old generation, so
                // the current, already cleared identity is returned instead.
                if (startVersion != version)
                {
                    return identity;
                }

                if (result != DeviceProbing.None)
                {
                    // Storing a new identity also invalidates, so leases issued for the earlier
                    // None state are cancelled and the version moves on.
                    InvalidateLocked();
                    identity = result;
                    byte[] report = acceptedReport?.Invoke();
                    identityReport = report != null ? (byte[])report.Clone() : null;
                }
                else
                {
                    lastProbe = System.DateTimeOffset.UtcNow;
                }

                return identity;
            }
        }
        finally
        {
            operationGate.Release();
        }
    }

    public void Invalidate()
    {
        lock (gate) InvalidateLocked();
    }

    // Caller must hold gate.
    private void InvalidateLocked()
    {
        // The new source is installed before the old one is cancelled and disposed, so any lease
        // created afterwards gets a live token.
        System.Threading.CancellationTokenSource previous = generationCancellation;
        generationCancellation = new System.Threading.CancellationTokenSource();
        identity = DeviceProbing.None;
        identityReport = null;
        lastProbe = default;
        version++;
        previous.Cancel();
        previous.Dispose();
    }

    /// <summary>
    /// Shared leases are valid only while the identity is Shared; every other owner is valid for
    /// any other identity, including None.
    /// </summary>
    private bool IsCurrent(LeaseOwner owner) =>
        owner == LeaseOwner.Shared
            ? identity == DeviceProbing.Shared
            : identity != DeviceProbing.Shared;

    public async System.Threading.Tasks.Task<SessionLease> AcquireLeaseAsync(
        LeaseOwner owner,
        System.Threading.CancellationToken token)
    {
        while (true)
        {
            ProbeRunner.ThrowIfStopped(token);
            System.Threading.Tasks.Task idle;
            lock (gate)
            {
                if (!IsCurrent(owner))
                {
                    return null;
                }

                // Example: leases taken at version 3, then an invalidation makes it 4; a new
                // caller then waits on idle until all version-3 leases are disposed and retries,
                // and since leaseCount is then zero the lease is granted at version 4.
                if (leaseCount == 0 || observedVersion == version)
                {
                    // The first lease replaces the completed idle signal with a pending one.
                    if (leaseCount++ == 0)
                    {
                        idleCompletion = new System.Threading.Tasks.TaskCompletionSource<bool>(
                            System.Threading.Tasks.TaskCreationOptions.RunContinuationsAsynchronously);
                    }

                    observedVersion = version;
                    return new SessionLease(this, owner, version, generationCancellation.Token);
                }

                idle = idleCompletion.Task;
            }

            // Cancelling token ends the wait with an exception; otherwise the loop rechecks
            // ownership and version from the top.
            await idle.WaitAsync(token).ConfigureAwait(false);
        }
    }

    private static System.Threading.Tasks.TaskCompletionSource<bool> CompletedIdleSignal()
    {
        var completion = new System.Threading.Tasks.TaskCompletionSource<bool>(
            System.Threading.Tasks.TaskCreationOptions.RunContinuationsAsynchronously);
        completion.SetResult(true);
        return completion;
    }

    public sealed class SessionLease : System.IDisposable
    {
        private readonly IdentitySession session;
        private readonly LeaseOwner owner;
        private readonly long version;
        private bool disposed;
        private readonly System.Threading.CancellationToken token;

        internal SessionLease(
            IdentitySession session,
            LeaseOwner owner,
            long version,
            System.Threading.CancellationToken token)
        {
            this.session = session;
            this.owner = owner;
            this.version = version;
            this.token = token;
        }

        public System.Threading.CancellationToken Token => token;

        public bool TryRead(System.Action<DeviceProbing> use)
        {
            lock (session.gate)
            {
                // A read fails once the lease is disposed, the session has been invalidated since
                // the lease was issued, or the owner no longer matches the identity.
                if (disposed || version != session.version || Token.IsCancellationRequested
                    || !session.IsCurrent(owner))
                {
                    return false;
                }

                // use runs while gate is held, so the identity cannot change during it.
                use(session.identity);
                return true;
            }
        }

        public void Dispose()
        {
            lock (session.gate)
            {
                // Repeated Dispose calls decrement the count only once.
                if (disposed) return;
                disposed = true;
                // The last release completes the idle signal, waking callers waiting in
                // AcquireLeaseAsync.
                if (--session.leaseCount == 0)
                {
                    session.idleCompletion.TrySetResult(true);
                }
            }
        }
    }
}
