/*
 * Probes candidate report channels for a battery reply within one shared time budget. Each
 * candidate is opened, sent its request, and its matching input reports are parsed. The first
 * reply with a percent or the foreign flag wins, while a model-only reply is kept as the fallback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using HidSharp.Reports;
using Localization;

namespace Protocol;

internal static class BatteryReports
{
	/// <summary>
	/// The candidate on the preferred path goes first. Failures other than cancellation are logged,
	/// and the next candidate still runs. Returns default if nothing usable arrives.
	/// </summary>
	internal static DeviceReport RunProbe(IReadOnlyList<BatteryStatus2> candidates,string preferredPath,int budgetMilliseconds,Func<long> clock,Action checkpoint,CancellationToken cancellationToken,Action<string> log)
	{
		void Checkpoint()
		{
			cancellationToken.ThrowIfCancellationRequested();
			checkpoint();
		}

		long deadline=clock()+budgetMilliseconds;
		DeviceReport fallback=default;
		// Ordering by a bool puts true first, and the stable sort keeps the rest in input order.
		BatteryStatus2[] ordered=candidates.OrderByDescending(candidate => candidate.Path==preferredPath).ToArray();
		for (int index=0;index<ordered.Length&&clock()<deadline;index++)
		{
			Checkpoint();
			BatteryStatus2 candidate=ordered[index];
			BatteryProtocol2.OutputRequest layout=candidate.Layout;
			long now=clock();
			// Each candidate gets an equal share of the time still left. With 900 ms left and 3
			// candidates to go, the slot is 300 ms, and time a slot leaves unused goes to later
			// slots.
			long slotDeadline=now+(deadline-now)/(ordered.Length-index);
			try
			{
				using (IReportChannel channel=candidate.Open())
				{
					Checkpoint();
					int remaining=(int)(slotDeadline-clock());
					if (remaining<=0)
					{
						continue;
					}
					byte[] request=candidate.Request;
					log($"{StringTable.BHb()}{candidate.Path}{StringTable.Bes()}{layout.OutputId.ToString(StringTable.aBN())}{StringTable.afp()}{request.Length}{StringTable.BCj()}{Convert.ToHexString(request)}");
					channel.Write(request,Math.Min(remaining,250));
					byte[] buffer=new byte[layout.Inputs.Max(report => report.Length)];
					while ((remaining=(int)(slotDeadline-clock()))>0)
					{
						cancellationToken.ThrowIfCancellationRequested();
						int read=channel.Read(buffer,Math.Min(remaining,250));
						// Late reads and reads under 2 bytes are ignored. Byte 0 is the report ID,
						// and the payload is cut to that report's length, so a 17-byte read of a
						// 17-byte report gives 16 bytes.
						if (clock()<slotDeadline&&read>=2)
						{
							Report report=layout.Inputs.FirstOrDefault(input => input.ReportID==buffer[0]);
							if (report!=null)
							{
								BatteryProtocol2.BatteryStatus2 reply=candidate.Parse(buffer.AsSpan(1,Math.Min(read,report.Length)-1));
								if (reply.Model==null&&!reply.Foreign)
								{
									log($"{StringTable.BHC()}{candidate.Path}{StringTable.Bes()}{buffer[0].ToString(StringTable.aBN())}{StringTable.afp()}{read}");
								}
								else
								{
									log($"{StringTable.BHc()}{candidate.Path}{StringTable.Bes()}{buffer[0].ToString(StringTable.aBN())}{StringTable.afp()}{read}{StringTable.Kp()}{reply.Model?.Key}{StringTable.awe()}{reply.Percent}{StringTable.aGD()}{reply.Charging}{StringTable.BHD()}{reply.Foreign}");
									if (reply.Percent.HasValue||reply.Foreign)
									{
										return new DeviceReport(reply,candidate.Path);
									}
									fallback=new DeviceReport(reply,candidate.Path);
									// A later model-only reply replaces an earlier fallback, and
									// the probe moves on to the next candidate.
									break;
								}
							}
						}
					}
				}
			}
			catch (Exception ex) when (!(ex is OperationCanceledException))
			{
				log($"{StringTable.BHd()}{candidate.Path}{StringTable.Bbz()}{ex.HResult.ToString(StringTable.StringAt653())}{StringTable.RI()}{ex.Message}");
			}
		}
		return fallback;
	}

	internal sealed record BatteryStatus2(string Path,byte[] Request,BatteryProtocol2.OutputRequest Layout,ReplyParser Parse,Func<IReportChannel> Open);

	internal readonly record struct DeviceReport(BatteryProtocol2.BatteryStatus2 Reply,string Path);

	internal interface IReportChannel : IDisposable
	{
		void Write(byte[] request,int timeoutMilliseconds);

		int Read(byte[] buffer,int timeoutMilliseconds);
	}

	internal delegate BatteryProtocol2.BatteryStatus2 ReplyParser(ReadOnlySpan<byte> payload);
}
