using System;
using System.Threading;

namespace EasyBluetooth.Services.Providers
{
    /// <summary>
    /// Holds off BatteryMonitor's refreshes and reads while a provider drives a device through a
    /// step that a concurrent read would disturb (e.g. waking a controller through its dongle).
    /// </summary>
    public static class SuppressionGate
    {
        private static int activeCount;

        /// <summary>
        /// Suppresses until the returned handle is disposed; handles nest.
        /// </summary>
        public static IDisposable BeginSuppression()
        {
            Interlocked.Increment(ref activeCount);
            return new Handle();
        }

        public static bool IsSuppressedFor(string pluginId) => Volatile.Read(ref activeCount) > 0;

        private sealed class Handle : IDisposable
        {
            private int disposed;

            public void Dispose()
            {
                if (Interlocked.Exchange(ref disposed, 1) == 0)
                    Interlocked.Decrement(ref activeCount);
            }
        }
    }
}
