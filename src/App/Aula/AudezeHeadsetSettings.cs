/*
 * Holds the PresetResult record and an async mutual exclusion keyed by device id, ignoring case.
 * DeviceLocks keeps one single-slot semaphore per id with a count of current holders and waiters.
 * An entry therefore exists only while it is in use. AcquireAsync returns an IDisposable, and
 * disposing it releases the slot.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace App.Aula
{
    internal sealed record PresetResult(
        bool Success,
        int? Preset,
        bool Unconfirmed,
        string Message);

    internal static class DeviceLocks
    {
        private static readonly Dictionary<string, LockEntry> WorkEntries =
            new(StringComparer.OrdinalIgnoreCase);

        public static async Task<IDisposable> AcquireAsync(string deviceId, CancellationToken ct)
        {
            LockEntry entry;
            // The count rises under the dictionary lock before the wait begins. This stops another
            // holder's Release from removing and disposing the entry while this caller is still
            // queued.
            lock (WorkEntries)
            {
                if (!WorkEntries.TryGetValue(deviceId, out entry!))
                {
                    WorkEntries.Add(deviceId, entry = new LockEntry());
                }

                entry.Count++;
            }

            try
            {
                await entry.Gate.WaitAsync(ct).ConfigureAwait(false);
            }
            catch
            {
                // The wait was cancelled or failed, so only the reference is dropped; the
                // semaphore was never taken and must not be released.
                Release(deviceId, entry, false);
                throw;
            }

            return new LockRelease(deviceId, entry);
        }

        private static void Release(
            string deviceId,
            LockEntry entry,
            bool ownsLock)
        {
            lock (WorkEntries)
            {
                if (ownsLock)
                {
                    entry.Gate.Release();
                }

                // Example: a holder and one waiter give Count 2, and the holder's release leaves
                // 1, so the entry stays. At 0 the entry is removed and its semaphore disposed, and
                // a later acquire creates a fresh one.
                if (--entry.Count == 0)
                {
                    WorkEntries.Remove(deviceId);
                    entry.Gate.Dispose();
                }
            }
        }

        private sealed class LockEntry
        {
            public readonly SemaphoreSlim Gate = new(1, 1);
            public int Count;
        }

        private sealed class LockRelease(
            string deviceId,
            LockEntry entry) : IDisposable
        {
            private int _released;

            public void Dispose()
            {
                // The exchange lets only the first Dispose release, so a repeated Dispose cannot
                // free a slot twice.
                if (Interlocked.Exchange(ref _released, 1) == 0)
                {
                    Release(deviceId, entry, true);
                }
            }
        }
    }
}
