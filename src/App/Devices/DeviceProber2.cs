/*
 * Finds which known device sits behind a set of HID interfaces and reads its battery. ProbeDevices
 * shares one time budget across the interfaces and sends each to a probe chosen by its wire kind.
 * Each probe first settles on a candidate model, either the one known from the pid or one read
 * from the device, and then asks for battery status. When the model was read from the device, a
 * second model query follows the battery reply, and Combine keeps the battery only if both answers
 * agree.
 */
using EasyBluetooth.Services;
using HidSharp;
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Threading;
using UsbCapture;

namespace App.Devices {

	internal static partial class DeviceProber2 {

		private const int ProbeBudgetMs = 2800;

		/// <summary>
		/// Interfaces are tried in order. A result with a battery or a reject flag ends the search
		/// at once. A result with only a model is kept as a fallback, and a later one replaces an
		/// earlier one.
		/// </summary>
		internal static DeviceState ProbeDevices(List<InterfaceInfo> interfaces, ushort pid, Func<long> clock, CancellationToken cancellationToken) {
			long deadline = clock() + ProbeBudgetMs;
			DeviceState best = default;
			DeviceModel2 known = KnownDevices.IsSpecialKeyPid(pid) ? null : KnownDevices.FindModel(pid);
			int index;
			for (index = 0; index < interfaces.Count; index++) {
				HidTransport2.CheckCancellation(cancellationToken);
				long remaining = deadline - clock();
				if (remaining <= 0L)
					break;

				// Since deadline - remaining is now, each interface gets an equal share of the
				// time left. With 3 interfaces and 2800 ms left at index 0, the slot ends 933 ms
				// from now, and unused time carries over to the next one.
				long slotDeadline = deadline - remaining + remaining / (interfaces.Count - index);
				InterfaceInfo info = interfaces[index];
				try {
					using HidStream stream = info.Device.Open();
					HidTransport2 transport = new HidTransport2(info, stream, clock, slotDeadline, cancellationToken);
					DeviceState result;
					switch (info.Wire) {
					case WireKind.b:
						result = ProbeShortReport(transport, known);
						break;
					case WireKind.A:
						result = ProbeSlotWire(transport, info.SlotOutputLength, known);
						break;
					case WireKind.B:
						result = ProbeLongReport(transport, known);
						break;
					case WireKind.a:
						result = ProbeFeatureReport(transport, known);
						break;
					default:
						result = default;
						break;
					}
					DeviceState state = result;
					HidTransport2.CheckCancellation(cancellationToken);

					if (state.RejectHistory || state.Battery != null)
						return state;
					if (state.Model != null)
						best = state;
				} catch (Exception ex) when (!(ex is OperationCanceledException)) {
					Logger.Warn(info.Device.DevicePath + " - " + ex.Message);
				}
			}
			return best;
		}

		private static DeviceState ProbeFeatureReport(HidTransport2 transport, DeviceModel2 direct) {
			byte[] reply = transport.RequestFeatureReport();
			if (reply == null)
				return default;
			DeviceModel2 model = ReadUInt16(reply, 4) == 13364 ? KnownDevices.FindNonTrackball(ReadUInt16(reply, 6)) : null;
			// With no model known in advance, an unrecognised reply marks a reject. A mismatch
			// against a known model returns an empty state instead.
			if (model == null || direct != null && model != direct) {
				bool reject = direct == null;
				return new DeviceState(null, null, reject);
			}
			// The level comes from byte 11. The device counts as charging only when the low two
			// bits of byte 12 equal 1.
			return new DeviceState(model, CreateBattery((int)reply[11], (reply[12] & 3) == 1), false);
		}

		private static DeviceState ProbeSlotWire(HidTransport2 transport, int outputLength, DeviceModel2 direct) {
			DeviceCandidate candidate = direct != null ? new DeviceCandidate(direct, 0, 0, false) : QuerySlots(transport, outputLength);

			if (candidate.Model == null)
				return candidate.ToResult();
			BatteryStatus2? battery = null;
			transport.Exchange(HidPacket.CreateCommand(), reply => {
				if (!HidPacket.TryParseStatus(reply, out int level, out bool charging))
					return false;
				battery = new BatteryStatus2(level, charging);
				return true;
			});
			if (battery == null)
				return candidate.ToResult();
			// Without a known model, the slot table is read again after the battery reply, and the
			// battery is kept only if the second read matches the first.
			if (!(direct != null))
				return Combine(candidate, QuerySlots(transport, outputLength), battery.Value);
			return new DeviceState(candidate.Model, battery, false);
		}

		private static DeviceCandidate QuerySlots(HidTransport2 transport, int outputLength) {
			// The reply must be at least 18 bytes, which covers the 3-byte header plus three
			// 5-byte slot entries read by ParseSlotTable.
			return ParseSlotTable(transport.ExchangeCommand(181, outputLength, 3, 0, reply => reply.Length >= 18 && reply[1] == 3 && reply[2] <= 3), false);
		}

		private static DeviceState ProbeShortReport(HidTransport2 transport, DeviceModel2 direct) {
			DeviceCandidate candidate = direct != null ? new DeviceCandidate(direct, 0, 0, false) : QueryShortReportModel(transport);

			if (candidate.Model == null)
				return candidate.ToResult();

			byte[] bytes = transport.ExchangeCommand(0, 33, 167, 49, reply => reply[1] == 167 && reply[2] == 49);
			if (bytes == null)
				return candidate.ToResult();
			// A status byte above 1 yields no battery, and no battery means no confirming model
			// query.
			BatteryStatus2? battery = ((bytes[4] <= 1) ? CreateBattery(bytes[3], bytes[4] == 1) : ((BatteryStatus2?)null));
			if (!(direct != null) && battery != null)
				return Combine(candidate, QueryShortReportModel(transport), battery.Value);
			return new DeviceState(candidate.Model, battery, false);
		}

		private static DeviceCandidate QueryShortReportModel(HidTransport2 transport) {
			return ParseSlotTable(transport.ExchangeCommand(0, 33, 178, 0, reply => reply[1] == 178), true);
		}

		private static DeviceState ProbeLongReport(HidTransport2 transport, DeviceModel2 direct) {
			byte[] info = QueryLongReport(transport, 1, 1);
			if (info == null)
				return default;
			ushort vendor = ReadUInt16(info, 7);
			// Vendor values 13364 and 13869 mark receiver-style replies, as does a known model
			// with pid 53367. These change which offsets ParseBattery reads.
			bool receiver = direct?.Pid == 53367 || vendor == 13364 || vendor == 13869;

			if (direct != null) {
				if (vendor == 13364 && ReadUInt16(info, 9) != direct.Pid)
					return default;
				if (vendor == 13869 && direct.Pid != 53367)
					return default;
				byte[] report = QueryLongReport(transport, 65, 1);
				return new DeviceState(direct, report != null ? ParseBattery(report, receiver) : null, false);
			}
			DeviceCandidate candidate = (receiver ? ParseReceiverInfo(info) : QueryDirectModel(transport));
			if (candidate.Model == null)
				return candidate.ToResult();
			byte[] reply = QueryLongReport(transport, 65, 1);
			if (reply == null)
				return candidate.ToResult();
			BatteryStatus2? battery = ParseBattery(reply, receiver);
			if (battery == null)
				return candidate.ToResult();
			// The confirming query repeats the same path that produced the first candidate, so
			// Combine compares like with like.
			DeviceCandidate secondaryQuery = (receiver ? ParseReceiverInfo(QueryLongReport(transport, 1, 1)) : QueryDirectModel(transport));
			return Combine(candidate, secondaryQuery, battery.Value);
		}

		private static byte[] QueryLongReport(HidTransport2 transport, byte reportId, byte expectedStatus) {
			return transport.ExchangeCommand(0, 65, reportId, expectedStatus, reply => reply[1] == reportId && reply[4] == expectedStatus);
		}

		private static DeviceCandidate QueryDirectModel(HidTransport2 transport) {
			byte[] reply = QueryLongReport(transport, 64, 0);
			if (reply != null)
				return CreateCandidate(KnownDevices.ResolveModel(ReadUInt16(reply, 5)), ReadUInt16(reply, 5), reply[7]);
			return default;
		}

		private static DeviceCandidate ParseReceiverInfo(byte[] data) {
			if (data != null)
				return CreateCandidate(ReadUInt16(data, 7) == 13364 ? KnownDevices.FindNonTrackball(ReadUInt16(data, 9)) : null, ReadUInt16(data, 9), data[5]);
			return default;
		}

		/// <summary>
		/// Receiver replies carry status and level at bytes 11 and 12, other replies at bytes 6 and
		/// 7. Any status above 3 means no battery.
		/// </summary>
		private static BatteryStatus2? ParseBattery(byte[] data, bool receiver) {
			int status = (receiver ? data[11] : data[6]);
			int level = (receiver ? data[12] : data[7]);
			if (status > 3)
				return null;
			return CreateBattery(level, receiver ? (status == 1) : (status != 0));
		}

		/// <summary>
		/// A present pid that no model matches becomes a rejecting candidate rather than an empty
		/// one.
		/// </summary>
		private static DeviceCandidate CreateCandidate(DeviceModel2 model, ushort pid, byte status) {
			if (status != 1 || pid == 0)
				return default;
			return new DeviceCandidate(model, pid, 0, model == null);
		}

		/// <summary>
		/// Entry n starts at offset 3 + 5n and holds vendor, pid and an active flag. For example,
		/// slot 1 spans bytes 8 to 12. More than one usable active entry, or an active entry whose
		/// model can't be resolved, yields a rejecting candidate.
		/// </summary>
		private static DeviceCandidate ParseSlotTable(byte[] data, bool trackballOnly) {
			if (data == null)
				return default;
			if (!trackballOnly && data[2] == 0)
				return default;

			DeviceCandidate found = default;
			for (int slot = 0; slot < 3; slot++) {
				int offset = 3 + slot * 5;
				if (data[offset + 4] == 1) {
					ushort vendor = ReadUInt16(data, offset);
					ushort pid = ReadUInt16(data, offset + 2);
					DeviceModel2 model = vendor == 13364 ? KnownDevices.FindModel(pid) : null;
					if (trackballOnly) {
						if (model == null || !model.Trackball)
							continue;
					} else {
						// In the non-trackball table, trackball entries are skipped, as are pids
						// whose high byte differs from that of 53248.
						if (model != null && model.Trackball || (pid & 0xFF00) != 53248)
							continue;
						model = vendor == 13364 ? KnownDevices.FindNonTrackball(pid) : null;
					}
					if (model == null || found.Model != null)
						return new DeviceCandidate(null, 0, 0, true);
					found = new DeviceCandidate(model, pid, slot, false);
				}
			}
			return found;
		}

		private static DeviceState Combine(DeviceCandidate first, DeviceCandidate confirm, BatteryStatus2 battery) {
			// Record equality compares model, pid, slot and reject flag, so the battery survives
			// only on an exact repeat.
			if (first == confirm)
				return new DeviceState(first.Model, battery, false);
			// A changed answer reports the newer model flagged as rejected and drops the battery.
			if (confirm.RejectHistory || confirm.Model != null)
				return new DeviceState(confirm.Model, null, true);
			return first.ToResult();
		}

		private static ushort ReadUInt16(byte[] data, int offset) {
			// Reads little-endian and throws when fewer than two bytes remain at the offset.
			return BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(offset));
		}

		private static BatteryStatus2? CreateBattery(int level, bool charging) {
			// Levels above 100 give no battery; values below 0 are not checked here.
			if (level > 100)
				return null;
			return new BatteryStatus2(level, charging);
		}
	}
}
