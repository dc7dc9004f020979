/*
 * Holds the per-physical-key device records and the injectable clock and log sink used by every
 * part of this partial class.
 */
using System;
using System.Collections.Concurrent;

namespace Devices
{
    internal sealed partial class BatterySyncService
    {
        /// <summary>
        /// The dictionary comes from the caller, so records persist beyond this instance and across
        /// sync passes.
        /// </summary>
        private ConcurrentDictionary<string, DeviceRecord> _states;
        private readonly Func<DateTimeOffset> _utcNow;
        private readonly Action<string> _log;

        public BatterySyncService(
            ConcurrentDictionary<string, DeviceRecord> states,
            Func<DateTimeOffset>? utcNow = null,
            Action<string>? log = null)
        {
            _states = states;
            // Missing delegates fall back to the system UTC clock and a sink that discards
            // messages, so neither field is null after construction.
            _utcNow = utcNow ?? (static () => DateTimeOffset.UtcNow);
            _log = log ?? (static _ => { });
        }
    }
}
