/*
 * Logging helpers that tag messages by protocol, plus two ways to record a failed probe that
 * differ in what they do to the record.
 */
using EasyBluetooth.Services.Providers;

namespace Devices
{
    internal sealed partial class BatterySyncService
    {
        private void LogExtended(string message) => _log("[GanssPlugin:Extended] " + message);
        private void LogLegacy(string message) => _log("[GanssPlugin:Legacy] " + message);
        private void Log(string message) => _log("[GanssPlugin] " + message);

        /// <summary>
        /// Logs the reason and hands the record to Persist with the context; the record's path is
        /// not cleared.
        /// </summary>
        private void MarkUnsupported(IBatteryProviderContext context, DeviceRecord state, string reason)
        {
            _log($"[GanssPlugin] Unsupported {state.PhysicalKey}({state.ModelKey}): {reason}");
            state.Persist(context);
        }

        /// <summary>
        /// Unlike MarkUnsupported, this overload also calls ClearPath; SyncDevices uses it when the
        /// model or firmware identity cannot be confirmed.
        /// </summary>
        private void Log(DeviceRecord state, string reason)
        {
            _log($"[GanssPlugin] {state.PhysicalKey}({state.ModelKey}): {reason}");
            state.ClearPath();
        }
    }
}
