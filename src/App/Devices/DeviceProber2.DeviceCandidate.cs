/*
 * Holds one probe's guess at the connected model, with its pid, slot and reject flag; results
 * built from it never carry a battery.
 */
namespace App.Devices {

	internal static partial class DeviceProber2 {

		private readonly record struct DeviceCandidate(DeviceModel2 Model, ushort Pid = 0, int Slot = 0, bool RejectHistory = false) {

			internal DeviceState ToResult() => new DeviceState(Model, null, RejectHistory);
		}
	}
}
