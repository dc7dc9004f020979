/*
 * Serializes work per device key: callers take a disposable handle from AcquireLock and dispose it
 * when done. A shared, case-insensitive dictionary maps each key to a one-slot semaphore plus a
 * reference count that covers both holders and waiters. An entry therefore lives only while
 * someone uses it, and it is removed and disposed when the count returns to zero.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace BatteryProtocol
{
    /// <summary>
    /// 按设备键的并发访问隔离。
    /// 同一键（不区分大小写）共享一个信号量，确保对同一设备的访问串行进行。
    /// </summary>
    internal static class DeviceLockManager
    {
        private static readonly Dictionary<string, LockEntry> s_entries =
            new Dictionary<string, LockEntry>(StringComparer.OrdinalIgnoreCase);

        internal static IDisposable AcquireLock(string key, CancellationToken cancellationToken)
        {
            LockEntry entry;
            lock (s_entries)
            {
                if (!s_entries.TryGetValue(key, out entry))
                {
                    s_entries[key] = entry = new LockEntry();
                }
                // The count is raised under the dictionary lock before waiting, so a concurrent
                // release cannot remove and dispose this semaphore while this caller still waits
                // on it.
                entry.refCount++;
            }

            bool acquired = false;
            try
            {
                entry.gate.Wait(cancellationToken);
                acquired = true;
                cancellationToken.ThrowIfCancellationRequested();
                global::Core.PauseGate.ThrowIfDisallowed();
                return new LockReleaser(key, entry);
            }
            catch
            {
                // If the wait itself was cancelled, only the count is dropped. If the gate was
                // taken but the cancellation or pause check then threw, the gate is released as
                // well.
                Release(key, entry, acquired);
                throw;
            }
        }

        private static void Release(string key, LockEntry entry, bool acquired)
        {
            if (acquired)
            {
                entry.gate.Release();
            }

            lock (s_entries)
            {
                entry.refCount--;
                if (entry.refCount == 0)
                {
                    s_entries.Remove(key);
                    entry.gate.Dispose();
                }
            }
        }

        private sealed class LockEntry
        {
            internal int refCount;
            internal readonly SemaphoreSlim gate = new SemaphoreSlim(1, 1);
        }

        private sealed class LockReleaser : IDisposable
        {
            private readonly string _key;
            private readonly LockEntry _entry;
            private int _disposed;

            public LockReleaser(string key, LockEntry entry)
            {
                _key = key;
                _entry = entry;
            }

            public void Dispose()
            {
                // The exchange makes repeated Dispose calls release only once, which keeps the
                // count from falling below the real number of users.
                if (Interlocked.Exchange(ref _disposed, 1) == 0)
                {
                    Release(_key, _entry, true);
                }
            }
        }
    }
}
