/*
 * Recognizes supported devices by vendor and product ID and by HID report layout, then reads model
 * and battery through 17-byte reports. ReadPresence opens the device and sends a model request
 * through Exchange. MapKnownLayout maps the reply's type, family and mode bytes to a model, and
 * then the battery level is requested. Every step checks cancellation, the pause gate and an
 * absolute deadline on the clock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using App.Codecs;
using Core;
using Devices;
using EasyBluetooth.Services;
using HidSharp.Reports;
using Localization;

namespace Protocol;

internal static class Eweadn
{
	internal const string A8WbUltra = "EWEADN A8 WB Ultra";

	internal const string S9Max = "EWEADN S9 Max";

	internal const string S9V2Turbo = "EWEADN S9 V2 Turbo";

	internal const string X23Zhuoyue = "EWEADN X23 Zhuoyue";

	internal const string S9Ultimate = "EWEADN S9 Ultimate";

	internal const string ExxAlpha6 = "EXX Alpha6";

	internal const string X23Max = "EWEADN X23 Max";

	/// <summary>
	/// Only the one vendor ID matches, and the product must be one of the listed IDs.
	/// </summary>
	internal static bool IsSupported(int vendorId, int productId)
	{
		if (vendorId != 13652)
		{
			return false;
		}
		switch (productId)
		{
		case 62741:
		case 62879:
		case 62880:
		case 62898:
		case 62899:
		case 62901:
		case 64309:
		case 64310:
		case 64325:
		case 64327:
		case 64328:
		case 64350:
		case 64351:
			return true;
		default:
			return false;
		}
	}

	internal static IEnumerable<DeviceRecord2> EnumerateReportSignatures(ReportDescriptor reportDescriptor)
	{
		return Enumerable.Select(Enumerable.Where(reportDescriptor.DeviceItems,delegate(DeviceItem item)
		{
			// The upper 16 bits of a usage are its HID usage page, and 0xFF00 or higher is the
			// vendor-defined range. The item also needs both an input and an output report with ID
			// 8 and length 17.
			if (Enumerable.Any(item.Usages.GetAllValues(),usage => usage>>16>=65280u)&&Enumerable.Any(item.InputReports,report => report.ReportID==8&&report.Length==17))
			{
				return Enumerable.Any(item.OutputReports,report => report.ReportID==8&&report.Length==17);
			}
			return false;
		}),(DeviceItem item) => new DeviceRecord2(DeviceKind.B,8,17));
	}

	/// <summary>
	/// Returns null unless type is 41. For product 62741 in mode 3 the button code lookup decides,
	/// and if it finds nothing the switch has no 62741 case, so the result is null. Elsewhere
	/// product, family and mode must match together: 64310 with family 15 and mode 3 gives a model,
	/// but the same family with mode 5 gives null.
	/// </summary>
	internal static BatteryProtocol2.PowerModel MapKnownLayout(int productId,byte type,byte family,byte mode)
	{
		if (type!=41)
		{
			return null;
		}
		if (productId==62741&&mode==3)
		{
			ButtonCode code=SupportedDevices.FindButtonCode(type,family);
			if (code!=default(ButtonCode))
			{
				return new BatteryProtocol2.PowerModel(SupportedDevices.ButtonModelKey(code),SupportedDevices.ButtonModelName(code));
			}
		}
		return (productId, family, mode) switch
		{
			(64309, 19 or 20, 5) or (64310, 19 or 20, 3) =>
				new BatteryProtocol2.PowerModel(StringTable.BHE(),StringTable.BHe()),
			(64309, 15, 5) or (64310, 15, 3) =>
				new BatteryProtocol2.PowerModel(StringTable.BHF(),StringTable.BHf()),
			(64309, 23, 5) or (64310, 23, 3) =>
				new BatteryProtocol2.PowerModel(StringTable.BHG(),StringTable.BHg()),
			(64309, 13, 5) or (64310, 13, 3) =>
				new BatteryProtocol2.PowerModel(StringTable.BHH(),StringTable.BHh()),
			(64325, 3, 0) or (64328, 3, 5) or (64327, 3, 3) =>
				new BatteryProtocol2.PowerModel(StringTable.BHI(),StringTable.BHi()),
			(64351, 24, 5) or (64350, 24, 3) =>
				new BatteryProtocol2.PowerModel(StringTable.BHJ(),StringTable.BHj()),
			(62879 or 62898 or 62901, 4, 5) or (62880 or 62899, 4, 3) =>
				new BatteryProtocol2.PowerModel(StringTable.BHK(),StringTable.BHk()),
			_ => null,
		};
	}

	internal static BatteryProtocol2.BatteryStatus2 ReadPresence(PhysicalDevice device,ITimeSource clock,long budgetMilliseconds,CancellationToken cancellationToken)
	{
		cancellationToken.ThrowIfCancellationRequested();
		PauseGate.ThrowIfDisallowed();
		// budgetMilliseconds is a point on the clock, not a duration.
		if (clock.Milliseconds>=budgetMilliseconds)
		{
			return default;
		}
		device.Open();
		byte[] statusReply=Exchange(SupportedDevices.BuildModelRequest(),device,clock,budgetMilliseconds,cancellationToken);
		if (statusReply==null)
		{
			return default;
		}
		BatteryProtocol2.PowerModel model=MapKnownLayout(device.ProductId,statusReply[10],statusReply[11],statusReply[12]);
		if (model==null)
		{
			// An unrecognized model gives a status with no model and its last flag set, which
			// RunProbe returns at once.
			return new BatteryProtocol2.BatteryStatus2(null,null,false,true);
		}
		// Failures inside this block keep the known model, while errors from Open or the model
		// exchange above propagate.
		try
		{
			// In modes 0 and 5 the battery is queried only when request 3 is answered with byte 6
			// equal to 1.
			if (statusReply[12]==0||statusReply[12]==5)
			{
				byte[] chargingReply=Exchange(SupportedDevices.BuildRequest(3,null),device,clock,budgetMilliseconds,cancellationToken);
				if (chargingReply==null||chargingReply[6]!=1)
				{
					return new BatteryProtocol2.BatteryStatus2(model,null,false,false);
				}
			}
			byte[] batteryReply=Exchange(SupportedDevices.BuildBatteryRequest(),device,clock,budgetMilliseconds,cancellationToken);
			if (batteryReply!=null&&SupportedDevices.TryParseBattery(batteryReply,out int percent,out bool charging,out _))
			{
				return new BatteryProtocol2.BatteryStatus2(model,percent,charging,false);
			}
			return new BatteryProtocol2.BatteryStatus2(model,null,false,false);
		}
		catch (Exception ex) when (!(ex is OperationCanceledException))
		{
			Logger.Warn($"{StringTable.BHL()}{device.Path}{StringTable.Bbz()}{ex.HResult.ToString(StringTable.StringAt653())}{StringTable.RI()}{ex.Message}",StringTable.ayW(),StringTable.BHl(),79);
			return new BatteryProtocol2.BatteryStatus2(model,null,false,false);
		}
	}

	private static byte[] Exchange(byte[] request,PhysicalDevice device,ITimeSource clock,long budgetMilliseconds,CancellationToken cancellationToken)
	{
		cancellationToken.ThrowIfCancellationRequested();
		PauseGate.ThrowIfDisallowed();
		if (clock.Milliseconds>=budgetMilliseconds)
		{
			return null;
		}
		Logger.Info($"{StringTable.BHM()}{device.PhysicalKey}{StringTable.Wt()}{device.Path}{StringTable.BCj()}{Convert.ToHexString(request)}",StringTable.ayW(),StringTable.BHl(),88);
		device.WriteReport(request);
		while (clock.Milliseconds<budgetMilliseconds)
		{
			cancellationToken.ThrowIfCancellationRequested();
			byte[] reply=new byte[17];
			// Each read waits at most 100 ms or the time left. Only full 17-byte reads are
			// examined, and other replies are skipped until the deadline. A reply that IsReply
			// matches with 10 ends the exchange with null.
			int read=device.ReadReport(reply,(int)Math.Min(100L,budgetMilliseconds-clock.Milliseconds));
			if (read==17)
			{
				if (SupportedDevices.IsReply(reply,10))
				{
					return null;
				}
				if (SupportedDevices.IsAcceptedReply(reply,request[1]))
				{
					Logger.Info(StringTable.BHm()+device.Path+StringTable.BCj()+Convert.ToHexString(reply),StringTable.ayW(),StringTable.BHl(),102);
					return reply;
				}
			}
		}
		return null;
	}
}
