/*
 * Finds the HID report IDs and lengths that a device family uses, and provides helpers to build
 * and read fixed-size packets. TryFindReport reads a parsed report descriptor. Basic and Advanced2
 * only need the unnumbered feature report. Other families need a collection whose usage matches,
 * an output report that passes IsOutputReportMatch, and an input report paired with it through
 * IsInputLengthMatch and an expected ID. The packet helpers return zero-padded buffers with check
 * bytes, and TryParseResponse reads a percent value and an optional charging flag from a reply.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HidSharp.Reports;

namespace DeviceCatalog
{
	/// <summary>
	/// FeatureLength is set only for Basic and Advanced2, and the two online lengths only for
	/// Online. Every other field stays zero in those cases.
	/// </summary>
	internal readonly record struct ReportLayout(byte OutputId, int OutputLength, byte InputId, int InputLength, int FeatureLength = 0, int OnlineOutputLength = 0, int OnlineInputLength = 0);
}
namespace DeviceCatalog
{
	internal static class ReportLocator
	{
		internal static bool TryFindReport(DeviceFamily family, ReportDescriptor descriptor, out ReportLayout layout)
		{
			layout = default(ReportLayout);
			if (family == DeviceFamily.Basic || family == DeviceFamily.Advanced2)
			{
				// Each device item gives its first feature report, and the first of these with ID
				// 0 is kept; items with no feature report give null, which the null-conditional
				// comparison passes over.
				Report featureReport = descriptor.DeviceItems
					.Select(item => item.Reports.FirstOrDefault(r => r.ReportType == ReportType.Feature))
					.FirstOrDefault(r => r?.ReportID == 0);
				if (featureReport == null)
				{
					return false;
				}
				layout = new ReportLayout(0, 0, 0, 0, featureReport.Length);
				return true;
			}
			// Families with no listed usage get 0, so the matcher below then accepts any usage
			// whose upper 16 bits are 0xFF00 or more, the HID vendor-defined page range; for
			// example 0xFF000001 >> 16 is 65280 and passes.
			uint requiredUsage = family switch
			{
				DeviceFamily.Classic2 => 4278255632u,
				DeviceFamily.Plus => 4278255632u,
				DeviceFamily.Modern => 4284481633u,
				DeviceFamily.Secure => 4288675842u,
				DeviceFamily.Online => 4290838529u,
				_ => 0u,
			};
			Func<uint, bool> usageMatcher = usage => requiredUsage != 0 ? usage == requiredUsage : usage >> 16 >= 65280;
			foreach (DeviceItem item in descriptor.DeviceItems.Where(i => i.Usages != null && i.Usages.GetAllValues().Any(usageMatcher)))
			{
				IEnumerable<Report> outputReports = item.Reports.Where(r => r.ReportType == ReportType.Output);
				IEnumerable<Report> inputReports = item.Reports.Where(r => r.ReportType == ReportType.Input);
				// Output reports are tried in descriptor order, and the first one that yields an
				// input report decides the layout.
				foreach (Report outputReport in outputReports)
				{
					if (!IsOutputReportMatch(family, outputReport.ReportID, outputReport.Length))
					{
						continue;
					}
					// Classic2 pairs a numbered output report with input ID 170 and an unnumbered
					// one with 0, Online always expects 180, and the other families expect the
					// output report's own ID.
					byte expectedInputId = family switch
					{
						DeviceFamily.Classic2 => (outputReport.ReportID != 0) ? (byte)170 : (byte)0,
						DeviceFamily.Online => (byte)180,
						_ => outputReport.ReportID,
					};
					Report[] candidates = inputReports
						.Where(r => IsInputLengthMatch(family, r.Length))
						.Where(r => (family != DeviceFamily.Edge && family != DeviceFamily.Lite) || r.ReportID != 0)
						.ToArray();
					Report inputReport = candidates.FirstOrDefault(r => r.ReportID == expectedInputId);
					// If no candidate has the expected ID, Pro, Edge and Lite fall back to the
					// only length-matching candidate; when there are two or more, this output
					// report is skipped.
					if (inputReport == null && (family == DeviceFamily.Pro || family == DeviceFamily.Edge || family == DeviceFamily.Lite) && candidates.Length == 1)
					{
						inputReport = candidates[0];
					}
					if (inputReport == null)
					{
						continue;
					}
					int onlineOutputLength = 0;
					int onlineInputLength = 0;
					if (family == DeviceFamily.Online)
					{
						// These extra reports are optional; when they are absent the lengths stay
						// 0 and the layout is still returned.
						onlineOutputLength = outputReports.FirstOrDefault(r => r.ReportID == 181 && r.Length == 64)?.Length ?? 0;
						onlineInputLength = inputReports.FirstOrDefault(r => r.ReportID == 182 && r.Length >= 8 && r.Length <= 64)?.Length ?? 0;
					}
					layout = new ReportLayout(outputReport.ReportID, outputReport.Length, inputReport.ReportID, inputReport.Length, 0, onlineOutputLength, onlineInputLength);
					return true;
				}
			}
			return false;
		}

		private static bool IsOutputReportMatch(DeviceFamily family, byte reportId, int length)
		{
			return family switch
			{
				DeviceFamily.Legacy => reportId == 8 && length == 17, 
				DeviceFamily.Classic2 => ReaderProtocol.IsValidHeader(reportId != 0, (int)reportId, length, true), 
				DeviceFamily.Extended => reportId == 4 && length >= 8 && length <= 64, 
				DeviceFamily.Compact => reportId == 19 && length == 20, 
				DeviceFamily.Modern => reportId != 0 && length == 64, 
				DeviceFamily.Secure => reportId == 0xA0 && length == 33, 
				DeviceFamily.Online => reportId == 0xB3 && length == 64, 
				DeviceFamily.Portable => reportId == 8 && length >= 15 && length <= 65, 
				DeviceFamily.Pro => reportId == 32 && length == 64, 
				DeviceFamily.Plus => reportId == 0xF0 && length == 64, 
				DeviceFamily.Edge => reportId == 85 && length == 64, 
				DeviceFamily.Lite => reportId == 2 && length == 64, 
				_ => false, 
			};
		}

		private static bool IsInputLengthMatch(DeviceFamily family, int length)
		{
			return family switch
			{
				DeviceFamily.Legacy => length == 17, 
				DeviceFamily.Classic2 => length == 64 || length == 65, 
				DeviceFamily.Extended => length >= 10 && length <= 64, 
				DeviceFamily.Compact => length == 20, 
				DeviceFamily.Modern => length == 64, 
				DeviceFamily.Online => length == 64, 
				DeviceFamily.Plus => length == 64, 
				DeviceFamily.Portable => length >= 14 && length <= 65, 
				DeviceFamily.Secure => length >= 4 && length <= 65, 
				DeviceFamily.Pro => length == 64, 
				DeviceFamily.Edge => length == 64, 
				DeviceFamily.Lite => length == 64, 
				_ => false, 
			};
		}

		/// <summary>
		/// Bytes after the prefix stay zero; a prefix longer than length makes CopyTo throw.
		/// </summary>
		internal static byte[] BuildPacket(int length, params byte[] prefix)
		{
			byte[] packet = new byte[length];
			prefix.CopyTo(packet, 0);
			return packet;
		}

		internal static byte[] BuildChecksummedPacket(int length, int checksumBase, params byte[] prefix)
		{
			byte[] packet = BuildPacket(length, prefix);
			// The last byte is checksumBase minus the prefix byte sum, truncated to a byte; base
			// 256 with prefix 1, 2 gives 253.
			packet[^1] = (byte)(checksumBase - SumBytes(prefix));
			return packet;
		}

		internal static int SumBytes(ReadOnlySpan<byte> data)
		{
			int sum = 0;
			foreach (byte b in data)
			{
				sum += b;
			}
			// Only the low eight bits are kept, so 255 + 2 gives 1.
			return sum & 0xFF;
		}

		internal static byte[] BuildCommand(byte command, byte argument = 0)
		{
			// The packet holds a leading zero, the command, the argument, five zeros, then 255
			// minus command and argument; command 16 with argument 1 gives 238.
			return BuildPacket(65, 0, command, argument, 0, 0, 0, 0, 0, (byte)(255 - command - argument));
		}

		internal static bool TryParseResponse(ReadOnlySpan<byte> data, bool extended, out int percent, out bool? charging)
		{
			percent = -1;
			charging = null;
			// Indexes below count from the second byte, so the 8- and 11-byte minimums cover
			// offsets 6 and 9.
			if (data.Length < ((!extended) ? 8 : 11) || data[0] != 0)
			{
				return false;
			}
			ReadOnlySpan<byte> span = data[1..];
			// Basic replies need 2 or 3 at offset 6 and must not have 1 at offset 4; extended
			// replies need 1 or 3 at offset 6 and must not have 1 at offset 3.
			if ((!extended) ? ((span[6] != 2 && span[6] != 3) || span[4] == 1) : ((span[6] != 1 && span[6] != 3) || span[3] == 1))
			{
				return false;
			}
			percent = span[extended ? 1 : 2];
			if (extended)
			{
				charging = span[9] != 0;
			}
			// A value above 100 is still stored in percent, but the call then returns false.
			return percent <= 100;
		}
	}
}
namespace DeviceCatalog
{
	internal readonly record struct DeviceBatteryStatus(string Model, int? Percent = null, bool? Charging = null, bool Foreign = false);
}
