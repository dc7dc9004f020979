/*
 * Serializes probing per physical key with a registry of reference-counted monitor gates. An
 * optional async-local scope caches probe results and timeouts per key for code running inside it.
 * BeginScope installs a new scope and restores the previous one on dispose; without a scope, every
 * probe runs and each timeout is recomputed.
 */
using Core;
using System;
using System.Collections.Generic;
using System.Threading;

namespace App.Devices
{
    internal static class ProbeCache
    {
        /// <summary>
        /// Flows with the async context, so awaited and nested calls see a scope begun by their
        /// caller.
        /// </summary>
        private static readonly System.Threading.AsyncLocal<ProbeScope> currentScope = new System.Threading.AsyncLocal<ProbeScope>();
        private static readonly object registryLock = new object();
        private static readonly Dictionary<string, KeyLock> keyLocks = new Dictionary<string, KeyLock>(StringComparer.OrdinalIgnoreCase);
        private sealed class ProbeScope
        {
            public readonly System.Collections.Concurrent.ConcurrentDictionary<string, Lazy<UsbDeviceId>> Probes = new System.Collections.Concurrent.ConcurrentDictionary<string, Lazy<UsbDeviceId>>(StringComparer.OrdinalIgnoreCase);
            public readonly System.Collections.Concurrent.ConcurrentDictionary<string, long> Timeouts = new System.Collections.Concurrent.ConcurrentDictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        }
        private sealed class KeyLock { public int RefCount; public readonly object Gate = new object(); }
        private sealed class Releaser : System.IDisposable
        { private System.Action action; public Releaser(System.Action action) { this.action = action; } public void Dispose() => Interlocked.Exchange(ref action, null)?.Invoke(); }

        internal static IDisposable BeginScope()
        {
            var saved = currentScope.Value; currentScope.Value = new ProbeScope();
            return new Releaser(() => currentScope.Value = saved);
        }
        internal static long GetTimeoutMs(string key, long baseTimeout) => currentScope.Value?.Timeouts.GetOrAdd(key, _ => baseTimeout + 3000) ?? baseTimeout + 3000;
        internal static IDisposable LockKey(string key, System.Threading.CancellationToken token)
        {
            KeyLock keyLock;
            // The count keeps the gate registered while any caller waits on it or holds it; the
            // last release removes the entry, so old keys do not pile up.
            lock (registryLock) { if (!keyLocks.TryGetValue(key, out keyLock)) keyLocks.Add(key, keyLock = new KeyLock()); keyLock.RefCount++; }
            // Waits in 25 ms slices so cancellation and PauseGate are noticed; a throw undoes this
            // caller's reference.
            try { while (!Monitor.TryEnter(keyLock.Gate, 25)) { token.ThrowIfCancellationRequested(); PauseGate.ThrowIfDisallowed(); } }
            catch { DecrementRef(); throw; }
            return new Releaser(() => { Monitor.Exit(keyLock.Gate); DecrementRef(); });
            void DecrementRef()
            {
                lock (registryLock) { var remaining = --keyLock.RefCount; if (remaining == 0) keyLocks.Remove(key); }
            }
        }
        internal static UsbDeviceId GetOrProbe(string key, System.Func<UsbDeviceId> probe, System.Threading.CancellationToken token)
        {
            token.ThrowIfCancellationRequested(); PauseGate.ThrowIfDisallowed();
            using (LockKey(key, token))
            {
                token.ThrowIfCancellationRequested(); PauseGate.ThrowIfDisallowed();
                var scope = currentScope.Value;
                // Lazy inside GetOrAdd runs a key's probe at most once per scope; later callers
                // get the same result.
                return scope == null ? probe() : scope.Probes.GetOrAdd(key, _ => new Lazy<UsbDeviceId>(probe)).Value;
            }
        }
    }
}
