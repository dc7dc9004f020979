/*
 * Drops records for devices that are no longer present, and tells the host to forget the ones it
 * had confirmed.
 */
using EasyBluetooth.Services.Providers;
using System.Collections.Generic;

namespace Devices
{
    internal sealed partial class BatterySyncService
    {
        public void PruneMissing(IReadOnlySet<string> currentPhysicalKeys, IBatteryProviderContext? context = null)
        {
            foreach (var entry in _states)
            {
                // A ConcurrentDictionary can be enumerated while entries are removed; a failed
                // TryRemove means another caller already took the entry, so it is skipped.
                if (currentPhysicalKeys.Contains(entry.Key) || !_states.TryRemove(entry.Key, out var state)) continue;

                state.ClearPath();

                // Only verified records with a non-blank id are removed from the host; with no
                // context the record is dropped locally only.
                if (state.IsVerified && !string.IsNullOrWhiteSpace(state.DeviceId) && context is not null)
                {
                    context.RemoveDevice(state.DeviceId);
                }
            }
        }
    }
}
