/*
 * Builds and checks the fixed-length reports exchanged with the device. These are an init report,
 * a lighting status query, a lighting report, and settings reports made by copying a parsed state
 * and rewriting its polling byte or DPI slots. Replies are checked for length, an optional leading
 * zero byte, fixed header bytes and a checksum before any value is read from them. Where usesIds
 * is true, the body starts at offset 0; otherwise it follows a zero byte.
 */
using System;

namespace Localization2
{
	internal static class DeviceProtocol4
	{
		public const ushort VendorId = 43174;

		public const ushort ProductId = 13139;

		public const string PluginId = "acer-2.4g-plugin";

		public const string DeviceName = "Acer OKR239";

		public const string DeviceKey = "acer:okr239:a8a6:3353";

		public const string DeviceSlug = "acer-okr239";

		public const int ReportLength = 64;

		public const int ResponseTimeoutMs = 3000;

		public const int InitPacketLength = 8;

		public static ReadOnlySpan<int> DpiOptions => new int[9] { 200, 400, 800, 1200, 1600, 2000, 2400, 3200, 4800 };

		public static ReadOnlySpan<string> LightingNames => lightingNames;

		/// <summary>
		/// Returns 64 bytes with a fixed eight-byte header and zeros after it, with no leading zero
		/// byte.
		/// </summary>
		public static byte[] BuildInitReport()
		{
			byte[] report = new byte[ReportLength];
			ReadOnlySpan<byte> header = new byte[InitPacketLength] { 85, 14, 1, 11, 48, 1, 1, 1 };
			header.CopyTo(report);
			return report;
		}

		/// <summary>
		/// SessionKind.Read accepts only DpiOptions values, Write only 125 or 250, and Both an
		/// index into LightingNames from 0 to 6. Any other kind is rejected.
		/// </summary>
		public static bool IsValidSettingValue(SessionKind setting, int percent)
		{
			return setting switch
			{
				SessionKind.Read => DpiOptions.Contains(percent), 
				SessionKind.Write => percent == 125 || percent == 250, 
				SessionKind.Both => percent >= 0 && percent < LightingNames.Length, 
				_ => false, 
			};
		}

		/// <summary>
		/// Throws unless the base report parses as a state and the setting is Read or Write with a
		/// valid value. The caller's array is cloned, not changed.
		/// </summary>
		public static byte[] ApplySetting(byte[] baseFeatureReport, SessionKind setting, int percent)
		{
			string error;
			byte[] result;
			ReadOnlySpan<byte> header;
			int currentDpi;
			int currentPollingRate;
			if (!TryParseState(baseFeatureReport, out currentDpi, out currentPollingRate, out error))
			{
				throw new ArgumentException(error, "baseFeatureReport");
			}
			if (setting is not (SessionKind.Read or SessionKind.Write) || !IsValidSettingValue(setting, percent))
			{
				throw new ArgumentOutOfRangeException("percent");
			}
			result = (byte[])baseFeatureReport.Clone();
			header = new byte[5] { 85, 15, 1, 10, 47 };
			header.CopyTo(result);
			if (setting == SessionKind.Write)
			{
				// Maps 125 to code 1 and 250 to code 2, the reverse of TryParseState.
				result[10] = (byte)((percent == 125) ? 1u : 2u);
			}
			else
			{
				// Six little-endian DPI slots start at byte 13, and byte 12 holds the 1-based
				// selected slot.
				ushort[] dpiSlots = new ushort[6];
				for (int i = 0; i < dpiSlots.Length; i++)
				{
					int offset = 13 + 2 * i;
					dpiSlots[i] = (ushort)(result[offset] | (result[offset + 1] << 8));
				}
				// The selected slot is replaced, the slots are sorted, and the selection follows
				// the new value. For example, slots 400, 800, 1600, 2000, 3200, 4800 with slot 2
				// selected and 2400 requested sort to 400, 1600, 2000, 2400, 3200, 4800, so byte
				// 12 becomes 4. If the value appears twice, IndexOf picks the first.
				dpiSlots[result[12] - 1] = (ushort)percent;
				Array.Sort(dpiSlots);
				result[12] = (byte)(Array.IndexOf(dpiSlots, (ushort)percent) + 1);
				for (int j = 0; j < dpiSlots.Length; j++)
				{
					int offset = 13 + 2 * j;
					result[offset] = (byte)dpiSlots[j];
					result[offset + 1] = (byte)(dpiSlots[j] >> 8);
				}
			}
			return result;
		}

		public static byte[] BuildLightingReport(int percent)
		{
			if (!IsValidSettingValue(SessionKind.Both, percent))
			{
				throw new ArgumentOutOfRangeException("percent");
			}
			byte[] report = new byte[ReportLength];
			ReadOnlySpan<byte> header = new byte[5] { 85, 33, 1, 0, 3 };
			header.CopyTo(report);
			report[10] = (byte)percent;
			return report;
		}

		/// <summary>
		/// Rejects any length but 64. With report IDs, a clone is returned; otherwise a zero byte
		/// is prepended to make 65 bytes.
		/// </summary>
		public static byte[] PadReport(byte[] reportWithoutReportId, bool usesIds)
		{
			if (reportWithoutReportId.Length != ReportLength)
			{
				throw new ArgumentException("The device report must contain 64 bytes.", "reportWithoutReportId");
			}
			if (usesIds)
			{
				return (byte[])reportWithoutReportId.Clone();
			}
			byte[] padded = new byte[65];
			reportWithoutReportId.CopyTo(padded, 1);
			return padded;
		}

		/// <summary>
		/// Accepts 64 bytes with report IDs, or 65 bytes starting with zero. The body must start
		/// with 170 followed by the flow type, and byte 2 must be 0 for flow 250 and 1 for the
		/// others.
		/// </summary>
		public static bool TryValidateResponse(ReadOnlySpan<byte> report, bool usesIds, byte flowType, out byte[] reportWithoutReportId, out string error)
		{
			reportWithoutReportId = Array.Empty<byte>();
			int bodyOffset = (usesIds ? 0 : 1);
			if (report.Length != ReportLength + bodyOffset || (!usesIds && report[0] != 0))
			{
				error = "The response has an unexpected HID report shape.";
				return false;
			}
			ReadOnlySpan<byte> body = report.Slice(bodyOffset, ReportLength);
			if ((flowType != 14 && flowType != 15 && flowType != 33 && flowType != 250) || body[0] != 170 || body[1] != flowType || body[4] != 56 || body[2] != ((flowType != 250) ? 1 : 0))
			{
				error = "The response header or flow type is wrong.";
				return false;
			}
			// Bytes 5 to 7 must all be 1 for flows 14 and 15, and 0 for flows 33 and 250.
			byte padding = (byte)((flowType == 14 || flowType == 15) ? 1 : 0);
			if (body[5] != padding || body[6] != padding || body[7] != padding)
			{
				error = "The response has non-zero padding bytes.";
				return false;
			}
			// Byte 3 must equal the low byte of the sum of bytes 4 to 63; for example, a sum of
			// 0x1A3 requires 0xA3.
			int sum = 0;
			for (int i = 4; i < ReportLength; i++)
			{
				sum += body[i];
			}
			if (body[3] != (sum & 0xFF))
			{
				error = "The response checksum failed.";
				return false;
			}
			reportWithoutReportId = body.ToArray();
			error = string.Empty;
			return true;
		}

		public static bool TryParseState(byte[] reportWithoutReportId, out int dpi, out int pollingRate, out string error)
		{
			dpi = (pollingRate = -1);
			// The flow type comes from byte 1 and must be 14 or 15. Any validation error is
			// replaced by one generic message.
			if (reportWithoutReportId.Length != ReportLength || (reportWithoutReportId[1] != 14 && reportWithoutReportId[1] != 15) || !TryValidateResponse(reportWithoutReportId, usesIds: true, reportWithoutReportId[1], out var _, out error))
			{
				error = "The response is not a valid DPI read.";
				return false;
			}
			// Byte 11 must be 6, matching the six slots, byte 12 must name a slot from 1 to 6, and
			// byte 10 must be a polling code of 1 or 2.
			if (reportWithoutReportId[11] != 6 || reportWithoutReportId[12] < 1 || reportWithoutReportId[12] > 6 || reportWithoutReportId[10] < 1 || reportWithoutReportId[10] > 2)
			{
				error = "The response contains invalid DPI metadata.";
				return false;
			}
			// Slot 3 gives offset 17, and bytes 0x40, 0x06 there read as 1600.
			int slotOffset = 13 + 2 * (reportWithoutReportId[12] - 1);
			dpi = reportWithoutReportId[slotOffset] | (reportWithoutReportId[slotOffset + 1] << 8);
			pollingRate = (reportWithoutReportId[10] == 1) ? 125 : 250;
			if (dpi == 0)
			{
				error = "The response contains an invalid DPI value.";
				return false;
			}
			error = string.Empty;
			return true;
		}

		/// <summary>
		/// True only when the reply parses, bytes 10 to 24 equal the expected payload, and the
		/// setting is Read or Write, so Both never matches.
		/// </summary>
		public static bool StatesMatch(byte[] reportWithoutReportId, byte[] expectedPayloadWithoutReportId, SessionKind setting)
		{
			if (!TryParseState(reportWithoutReportId, out var _, out var _, out var _) || expectedPayloadWithoutReportId.Length != ReportLength)
			{
				return false;
			}
			return reportWithoutReportId[10] == expectedPayloadWithoutReportId[10] && reportWithoutReportId[11] == expectedPayloadWithoutReportId[11] && reportWithoutReportId[12] == expectedPayloadWithoutReportId[12] && reportWithoutReportId.AsSpan(13, 12).SequenceEqual(expectedPayloadWithoutReportId.AsSpan(13, 12)) && setting is SessionKind.Read or SessionKind.Write;
		}

		public static bool IsDeviceMatch(int vendorId, int productId)
		{
			return vendorId == VendorId && productId == ProductId;
		}

		/// <summary>
		/// Feature transport expects 64 bytes and a report ID chosen by reportHasId; other
		/// transport expects 65 bytes with report ID 0.
		/// </summary>
		public static bool IsValidAckReport(bool featureTransport, int reportId, int reportLengthWithId, bool reportHasId)
		{
			if (reportLengthWithId != ((!featureTransport) ? 65 : 64))
			{
				return false;
			}
			return reportId == (featureTransport ? (reportHasId ? 85 : 170) : 0);
		}

		public static byte[] BuildQueryReport(bool usesIds)
		{
			int bodyOffset = (usesIds ? 0 : 1);
			byte[] report = new byte[ReportLength + bodyOffset];
			ReadOnlySpan<byte> header = new byte[8] { 85, 48, 1, 11, 46, 1, 1, 1 };
			header.CopyTo(report.AsSpan(bodyOffset));
			return report;
		}

		public static bool HasReportHeader(ReadOnlySpan<byte> report, bool usesIds)
		{
			int bodyOffset = (usesIds ? 0 : 1);
			// Without report IDs, the first byte must be zero. The two body bytes after it must be
			// 170 and 48.
			if (report.Length >= bodyOffset + 2 && (usesIds || report[0] == 0) && report[bodyOffset] == 170)
			{
				return report[bodyOffset + 1] == 48;
			}
			return false;
		}

		public static bool TryParseStatus(ReadOnlySpan<byte> report, bool usesIds, out int percent, out int reportOffset, out string error)
		{
			percent = -1;
			reportOffset = (usesIds ? 0 : 1);
			if (report.Length != ReportLength + reportOffset)
			{
				error = $"A lighting response should contain {ReportLength + reportOffset} bytes, but the HID layer returned {report.Length}.";
				return false;
			}
			if (!HasReportHeader(report, usesIds))
			{
				error = "The response does not acknowledge the lighting read command.";
				return false;
			}
			ReadOnlySpan<byte> body = report.Slice(reportOffset, ReportLength);
			// Byte 2 must be 1, byte 4 must be 56, and bytes 5 to 7 must all be 1.
			if (body[2] != 1 || body[4] != 56 || body[5] != 1 || body[6] != 1 || body[7] != 1)
			{
				error = "The lighting response header or padding is not the expected read response.";
				return false;
			}
			int sum = 0;
			for (int i = 4; i < ReportLength; i++)
			{
				sum += body[i];
			}
			if (body[3] != (sum & 0xFF))
			{
				error = $"The lighting response checksum failed. Calculated 0x{sum & 0xFF:X2}, response was 0x{body[3]:X2}.";
				return false;
			}
			// Only 0 to 100 are accepted, and percent stays -1 on every failure path.
			if (body[8] > 100)
			{
				error = $"The device reported lighting brightness {body[8]}, which is out of range.";
				return false;
			}
			percent = body[8];
			error = string.Empty;
			return true;
		}

		private static readonly string[] lightingNames = new string[7] { "Off", "Always on", "Burst", "Pulse", "Cycle", "Wave", "Music" };
	}
}
