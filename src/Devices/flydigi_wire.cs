/*
 * Builds requests for, and parses replies from, vendor 0x37D7 controllers that use report ids. A
 * battery reply becomes a BatteryReading with model, uid and percent, and a uid reply becomes a
 * lowercase hex string.
 */
using System;
using Localization;

#nullable enable

namespace Devices
{
	readonly record struct BatteryReading(DeviceIdentity2 Identity, int Percent, byte Raw)
	{
		public DeviceIdentity2 Identity { get; init; } = Identity;
		public int Percent { get; init; } = Percent;
		public byte Raw { get; init; } = Raw;
	}

	static class ReportParser
	{
		public const int ReportLength = 32, ReadTimeoutMs = 3000;

		/// <summary>
		/// 14295 is 0x37D7. Products 0x2000 to 0x2FFF pass except 0x28xx, so 0x2503 is supported
		/// and 0x2810 is not; IsEligibleDevice also drops 0x2501 and 0x2502.
		/// </summary>
		public static bool IsSupportedDevice(int vendor, int product)
			=> vendor == 14295 && product >> 12 == 0x2 && (product & 0xff00) != 0x2800;

		public static bool IsEligibleDevice(int vendor, int product)
			=> IsSupportedDevice(vendor, product) && product is not (0x2501 or 0x2502);

		public static bool IsValidReport(bool usesIds, int token, int length) => usesIds && token > 0 && token <= 255 && length == ReportLength;

		public static byte[] BuildReport(byte token, bool rightHand = false)
		{
			var request = new byte[ReportLength];
			// Byte 3 holds command 1, or 4 with rightHand, the same values TryParseBattery and
			// TryParseUid require at reply byte 3.
			request[0] = token; request[1] = 90; request[2] = 165; request[3] = rightHand ? (byte)4 : (byte)1; request[4] = 2; request[5] = rightHand ? (byte)6 : (byte)3;
			return request;
		}

		public static bool HasReportHeader(System.ReadOnlySpan<byte> report, byte token, byte command)
			=> report.Length == ReportLength && report[0] == token && report[1] == 90 && report[2] == 165 && report[3] == command;

		public static bool TryParseBattery(System.ReadOnlySpan<byte> report, byte token, out BatteryReading value, out string error)
		{
			value = default; error = StringTable.BfI();
			if (!HasReportHeader(report, token, 1))
				return false;
			var payload = report.Slice(1);
			// When payload byte 4 is below byte 3, the fields shift one byte later and byte 4 must
			// be zero. The uid is then read from four bytes in reverse order.
			bool offset = payload[4] < payload[3];
			if (offset && payload[4] != 0)
			{ error = StringTable.Bfi(); return false; }
			int status = offset ? 5 : 4;
			var model = DeviceModels2.Find(payload[status], null);
			if (model == null)
			{ error = StringTable.BfJ(); return false; }
			if (payload[status + 1] != 2)
			{ error = StringTable.Bfj(); return false; }
			var uid = Convert.ToHexString(new[] { payload[status + 5], payload[status + 4], payload[status + 3], payload[status + 2] });
			var identity = new DeviceIdentity2(model, StringTable.hx(), uid);
			if (identity.ToKey() == null)
			{ error = StringTable.BfK(); return false; }
			var battery = payload[status + 6];
			// A high nibble of 1 forces level 6, outside 0 to 5, so percent is -1. Otherwise
			// percent is the low nibble times 20, e.g. 0x04 gives 80, but only for models with Hid
			// set and RequiresCodeEvidence clear. A -1 reading still returns true, with an error
			// text set.
			int level = battery >> 4 == 1 ? 6 : battery & 0xf;
			int percent = model.Hid && !model.RequiresCodeEvidence && level is >= 0 and <= 5 ? level * 20 : -1;
			value = new(identity, percent, battery);
			error = percent < 0 ? StringTable.Bfk() : StringTable.hx();
			return true;
		}

		public static bool TryParseUid(System.ReadOnlySpan<byte> report, byte token, out string uid)
		{
			uid = StringTable.hx();
			if (!HasReportHeader(report, token, 4) || report[4] == 0 || report[5] != 0)
				return false;
			// Takes the 13 bytes after the header as 26 lowercase hex characters, and rejects an
			// all-zero or all-0xFF uid.
			uid = Convert.ToHexString(report.Slice(6, 13)).ToLowerInvariant();
			if (uid.All('0') || uid.All('f')) { uid = StringTable.hx(); return false; }
			return true;
		}

		static bool All(this string value, char character)
		{ foreach (var test in value) if (test != character) return false; return true; }
	}
}
