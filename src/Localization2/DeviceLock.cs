/*
 * Keeps a shared table of reference-counted one-slot semaphores, keyed case-insensitively.
 * AcquireLockAsync counts the caller in under the table lock and then waits outside it. Disposing
 * the returned handle frees the slot and counts the caller out.
 */
namespace Localization2;

/// <summary>Serializes commands per device key; entries are dropped when no caller holds or waits for them.</summary>
internal static class DeviceLock
{
    private static readonly Dictionary<string, LockEntry> entries = new(StringComparer.OrdinalIgnoreCase);

    public static async Task<IDisposable> AcquireLockAsync(string key, CancellationToken cancellationToken)
    {
        LockEntry? entry;
        lock (entries)
        {
            if (!entries.TryGetValue(key, out entry))
            {
                entries.Add(key, entry = new LockEntry());
            }
            // The count is raised before waiting, so a holder that releases meanwhile cannot
            // remove or dispose the semaphore this caller is about to wait on.
            entry.referenceCount++;
        }
        try
        {
            await entry.gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // A cancelled or failed wait only lowers the count, because this caller never held the
            // slot.
            Release(key, entry, false);
            throw;
        }
        return new LockHandle(key, entry);
    }

    private static void Release(string key, LockEntry entry, bool releaseGate)
    {
        lock (entries)
        {
            // The slot is released and the count lowered under one lock, so the entry is removed
            // and disposed only when no holder or waiter remains.
            if (releaseGate)
            {
                entry.gate.Release();
            }
            entry.referenceCount--;
            if (entry.referenceCount == 0)
            {
                entries.Remove(key);
                entry.gate.Dispose();
            }
        }
    }

    private sealed class LockEntry
    {
        public int referenceCount;
        public readonly SemaphoreSlim gate = new(1, 1);
    }

    private sealed class LockHandle : IDisposable
    {
        private readonly string key;
        private readonly LockEntry entry;
        private int disposed;

        public LockHandle(string key, LockEntry entry)
        {
            this.key = key;
            this.entry = entry;
        }

        public void Dispose()
        {
            // A second Dispose does nothing, which prevents the slot from being released twice.
            if (Interlocked.Exchange(ref disposed, 1) == 0)
            {
                Release(key, entry, true);
            }
        }
    }
}
