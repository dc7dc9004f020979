/*
 * Finds attached USB HID interfaces whose vendor and product IDs pass
 * BarracudaConstants.IsBarracuda and groups them into one BarracudaDevice per resolved key. It
 * registers each device with the battery context and, when needed, probes its interfaces to read a
 * battery percentage. ScanAsync serializes scans with a semaphore and runs RunScan on the thread
 * pool. RunScan keeps a dictionary of devices across scans and removes any device whose key was
 * not seen in the current scan. TryProbeDevices opens the candidate streams, builds writer and
 * reader delegates, and hands them to SourceReader.TryReadFirst.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Core;
using EasyBluetooth.Services;
using EasyBluetooth.Services.Providers;
using HidSharp;
using Localization;
using Plugins;
using UsbCapture;

namespace App.Battery.Protocol;

internal sealed class BatteryScanner {
	/// <summary>
	/// Allows one scan at a time, because the devices dictionary below is not synchronized and
	/// RunScan both reads and changes it.
	/// </summary>
	private readonly SemaphoreSlim scanLock = new(initialCount: 1, maxCount: 1);
	/// <summary>
	/// Lives across scans and is keyed case-insensitively by the resolved device key, so a device
	/// keeps its remembered input and output paths between probes.
	/// </summary>
	private readonly Dictionary<string, BarracudaDevice> devices = new(StringComparer.OrdinalIgnoreCase);

	/// <summary>
	/// Runs the token check, PauseGate.ThrowIfDisallowed and HidAccessGate.WaitForAccess in that
	/// order, and is called before each step that touches a device.
	/// </summary>
	private static void ThrowIfCanceled(CancellationToken cancellationToken) {
		cancellationToken.ThrowIfCancellationRequested();
		PauseGate.ThrowIfDisallowed();
		HidAccessGate.WaitForAccess(cancellationToken);
	}

	public async Task ScanAsync(IBatteryProviderContext context, int? level, IReadOnlyDictionary<string, Guid> guidMap, CancellationToken cancellationToken) {
		ThrowIfCanceled(cancellationToken);
		// The check runs again after the wait, since the token or the gates may have changed while
		// another scan held the lock.
		await scanLock.WaitAsync(cancellationToken).ConfigureAwait(false);
		try {
			try {
				ThrowIfCanceled(cancellationToken);
				await Task.Run(() => RunScan(context, level, guidMap, cancellationToken), cancellationToken).ConfigureAwait(false);
			}
			catch (Exception ex) when (ex is not OperationCanceledException) {
				Logger.Log(StringTable.bVM() + ex.Message, ex, StringTable.buc(), StringTable.arK(), 68);
			}
		}
		finally {
			scanLock.Release();
		}
	}

	private void RunScan(IBatteryProviderContext context, int? level, IReadOnlyDictionary<string, Guid> guidMap, CancellationToken cancellationToken) {
		ThrowIfCanceled(cancellationToken);
		// Interfaces are grouped by DeviceScanner.ResolveDeviceKey, so the several HID interfaces
		// of one physical device are probed together as one group.
		var list = DeviceProfiles.RazerBatteryProvider.EnumerateHidDevices()
			.Where(device => BarracudaConstants.IsBarracuda(device.VendorID, device.ProductID))
			.Where(DeviceScanner.IsUsbDevice)
			.Where(device => !string.IsNullOrWhiteSpace(device.DevicePath))
			.GroupBy(device => DeviceScanner.ResolveDeviceKey(device, guidMap), StringComparer.OrdinalIgnoreCase)
			.ToList();
		// Keys seen in this scan; the loop after the main loop uses them to find devices that have
		// gone away.
		var activeKeys = list.Select(group => group.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);
		foreach (var item in list) {
			ThrowIfCanceled(cancellationToken);
			if (!devices.TryGetValue(item.Key, out var value)) {
				// A device object is created on its key's first sighting and reused on later
				// scans.
				devices[item.Key] = value = new BarracudaDevice(item.Key);
			}
			value.Register(context);
			// Probing happens only when a level was given and the context could not update it
			// directly; because of the &&, a null level skips TryUpdateLevel entirely.
			if (level.HasValue && !context.TryUpdateLevel(value.Id, level.Value)) {
				if (TryProbeDevices(item.ToList(), value, cancellationToken, out var percentage)) {
					value.Confirm(context, percentage);
				}
				else {
					// Cancellation is rechecked before unregistering, so a canceled probe throws
					// instead of dropping the device.
					ThrowIfCanceled(cancellationToken);
					value.Unregister(context);
				}
				// Runs after both the success and the failure branch, with the level passed in
				// rather than the probed percentage.
				context.NotifyBatteryLevel(value.Id, level.Value);
			}
		}
		ThrowIfCanceled(cancellationToken);
		// ToList takes a snapshot of the keys, because removing entries while enumerating the
		// dictionary's Keys would throw.
		foreach (string staleKey in devices.Keys.Where(key => !activeKeys.Contains(key)).ToList()) {
			context.RemoveDevice(devices[staleKey].Id);
			devices.Remove(staleKey);
		}
	}

	internal static bool TryProbeDevices(List<HidDevice> candidates, BarracudaDevice device, CancellationToken cancellationToken, out int percentage) {
		// A short tag from a fresh Guid prefixes every debug line of this probe, so interleaved
		// lines from different probes can be told apart.
		var tag = Guid.NewGuid().ToString(StringTable.iD()).Substring(0, 8);
		var inputs = new List<(HidDevice Device, HidStream Stream, byte[] ReportBuffer, bool UseReportId)>();
		var outputs = new List<(HidDevice Device, bool UseReportId)>();
		// Stays -1 unless TryReadFirst assigns a value.
		percentage = -1;

		void LogMessage(string message) {
			Logger.Debug(StringTable.bVH() + tag + StringTable.bVh() + device.Id + StringTable.aKD() + device.PhysicalKey + StringTable.bVI() + message, StringTable.arj(), StringTable.arK(), 77);
		}

		try {
			foreach (var item in candidates) {
				ThrowIfCanceled(cancellationToken);
				try {
					var reportDescriptor = item.GetReportDescriptor();
					var useReportID = reportDescriptor.ReportsUseID;
					var maxInputReportLength = item.GetMaxInputReportLength();
					var maxOutputReportLength = item.GetMaxOutputReportLength();
					// The report length is 64 when reports carry an ID and 65 otherwise; for
					// example, with IDs the input maximum must be at least 64 and the output
					// maximum exactly 64.
					var reportLength = useReportID ? 64 : 65;
					var canRead = maxInputReportLength >= reportLength && reportDescriptor.InputReports.Any((HidSharp.Reports.Report r) => BarracudaConstants.MatchesReport(useReportID, r.ReportID, r.Length));
					var canWrite = maxOutputReportLength == reportLength && reportDescriptor.OutputReports.Any((HidSharp.Reports.Report reportInfo) => BarracudaConstants.MatchesReport(useReportID, reportInfo.ReportID, reportInfo.Length));
					DefaultInterpolatedStringHandler defaultInterpolatedStringHandler = new DefaultInterpolatedStringHandler(103, 8);
					defaultInterpolatedStringHandler.AppendLiteral(StringTable.arE());
					defaultInterpolatedStringHandler.AppendFormatted(item.DevicePath);
					defaultInterpolatedStringHandler.AppendLiteral(StringTable.are());
					defaultInterpolatedStringHandler.AppendFormatted(maxInputReportLength);
					defaultInterpolatedStringHandler.AppendLiteral(StringTable.arF());
					defaultInterpolatedStringHandler.AppendFormatted(maxOutputReportLength);
					defaultInterpolatedStringHandler.AppendLiteral(StringTable.afN());
					defaultInterpolatedStringHandler.AppendFormatted(item.GetMaxFeatureReportLength());
					defaultInterpolatedStringHandler.AppendLiteral(StringTable.arf());
					defaultInterpolatedStringHandler.AppendFormatted(useReportID);
					defaultInterpolatedStringHandler.AppendLiteral(StringTable.arG());
					defaultInterpolatedStringHandler.AppendFormatted(reportLength);
					defaultInterpolatedStringHandler.AppendLiteral(StringTable.arg());
					defaultInterpolatedStringHandler.AppendFormatted(canRead);
					defaultInterpolatedStringHandler.AppendLiteral(StringTable.arH());
					defaultInterpolatedStringHandler.AppendFormatted(canWrite);
					LogMessage(defaultInterpolatedStringHandler.ToStringAndClear());
					// An interface can be a writer without being readable; only readable ones get
					// a stream opened below.
					if (canWrite) {
						outputs.Add((item, useReportID));
					}
					if (!canRead) {
						continue;
					}
					ThrowIfCanceled(cancellationToken);
					// The read buffer is sized to the interface's maximum input report length, and
					// the stream stays open until the finally at the end.
					inputs.Add((item, item.Open(), new byte[maxInputReportLength], useReportID));
				}
				catch (Exception ex) when (!(ex is OperationCanceledException)) {
					DefaultInterpolatedStringHandler defaultInterpolatedStringHandler = new DefaultInterpolatedStringHandler(56, 3);
					defaultInterpolatedStringHandler.AppendLiteral(StringTable.arh());
					defaultInterpolatedStringHandler.AppendFormatted(item.DevicePath);
					defaultInterpolatedStringHandler.AppendLiteral(StringTable.arI());
					defaultInterpolatedStringHandler.AppendFormatted(ex.HResult, StringTable.StringAt653());
					defaultInterpolatedStringHandler.AppendLiteral(StringTable.aFQ());
					defaultInterpolatedStringHandler.AppendFormatted(ex.Message);
					LogMessage(defaultInterpolatedStringHandler.ToStringAndClear());
				}
			}
			// OrderByDescending on a bool puts matches first, so the path that worked last time is
			// tried first; the stable sort keeps the rest in enumeration order.
			inputs = inputs.OrderByDescending(r => string.Equals(r.Device.DevicePath, device.InputPath, StringComparison.OrdinalIgnoreCase)).ToList();
			outputs = outputs.OrderByDescending(o => string.Equals(o.Device.DevicePath, device.OutputPath, StringComparison.OrdinalIgnoreCase)).ToList();
			var writers = outputs.Select(output => (Action)(() => {
				ThrowIfCanceled(cancellationToken);
				HidStream? opened = null;
				try {
					// With no matching input, FirstOrDefault yields a default tuple whose Stream
					// is null.
					var stream = inputs.FirstOrDefault(i => string.Equals(i.Device.DevicePath, output.Device.DevicePath, StringComparison.OrdinalIgnoreCase)).Stream;
					if (stream == null) {
						ThrowIfCanceled(cancellationToken);
						// Only a stream opened here is disposed by this writer; a borrowed input
						// stream is disposed by the outer finally.
						stream = opened = output.Device.Open();
					}
					stream.WriteTimeout = 1000;
					// Each buffer produced by ReadBothVariants for this report-ID mode is logged
					// in hex and then written with a one-second write timeout.
					SourceReader.ReadBothVariants(output.UseReportId, (reportBuffer, message) => {
						DefaultInterpolatedStringHandler defaultInterpolatedStringHandler = new DefaultInterpolatedStringHandler(82, 5);
						defaultInterpolatedStringHandler.AppendLiteral(StringTable.bVK());
						defaultInterpolatedStringHandler.AppendFormatted(message);
						defaultInterpolatedStringHandler.AppendLiteral(StringTable.bVk());
						defaultInterpolatedStringHandler.AppendFormatted(output.Device.DevicePath);
						defaultInterpolatedStringHandler.AppendLiteral(StringTable.arf());
						defaultInterpolatedStringHandler.AppendFormatted(output.UseReportId);
						defaultInterpolatedStringHandler.AppendLiteral(StringTable.bVL());
						defaultInterpolatedStringHandler.AppendFormatted(reportBuffer.Length);
						defaultInterpolatedStringHandler.AppendLiteral(StringTable.bVl());
						defaultInterpolatedStringHandler.AppendFormatted(Convert.ToHexString(reportBuffer));
						LogMessage(defaultInterpolatedStringHandler.ToStringAndClear());
						stream.Write(reportBuffer, 0, reportBuffer.Length);
					}, () => ThrowIfCanceled(cancellationToken));
				}
				finally {
					opened?.Dispose();
				}
			})).ToList();
			// Each reader applies the requested timeout and then copies only the bytes read, so
			// the returned array is not overwritten by the next read into the shared buffer.
			var readers = inputs.Select(reportInput => new SourceReader.ReadSource(reportInput.UseReportId, timeoutMilliseconds => {
				reportInput.Stream.ReadTimeout = timeoutMilliseconds;
				var bytesRead = reportInput.Stream.Read(reportInput.ReportBuffer, 0, reportInput.ReportBuffer.Length);
				return reportInput.ReportBuffer.AsSpan(0, bytesRead).ToArray();
			})).ToList();
			var stopwatch = Stopwatch.StartNew();
			var queryCount = 0;
			// The stopwatch's elapsed time serves as TryReadFirst's clock; the two callbacks
			// receive indexes into the reordered outputs and inputs lists.
			var succeeded = SourceReader.TryReadFirst(writers, readers, () => stopwatch.ElapsedMilliseconds, () => ThrowIfCanceled(cancellationToken), cancellationToken, (useOutputController, index, ex) => {
				var path = useOutputController ? outputs[index].Device.DevicePath : inputs[index].Device.DevicePath;
				// A Win32Exception's native error code is logged in preference to the HResult.
				var win32Exception = ex as Win32Exception;
				LogMessage((useOutputController ? StringTable.bVi() : StringTable.bfd()) + StringTable.BJK() + path + StringTable.aWG() + (win32Exception?.NativeErrorCode ?? ex.HResult) + StringTable.aFQ() + ex.Message);
			}, (index, response, timeoutMilliseconds) => {
				queryCount++;
				var hasHeader = BarracudaConstants.HasReportHeader(response, inputs[index].UseReportId);
				// Without report IDs the response starts one byte later, so the byte logged is
				// response[17] rather than response[16].
				var headerOffset = (!inputs[index].UseReportId) ? 1 : 0;
				var responseHex = hasHeader ? Convert.ToHexString(response) : StringTable.bVJ();
				var byte16Text = (hasHeader && response.Length > headerOffset + 16) ? response[headerOffset + 16].ToString(StringTable.aBN()) : StringTable.Pr();
				LogMessage(StringTable.BHc() + inputs[index].Device.DevicePath + StringTable.alW() + queryCount + StringTable.afp() + response.Length + StringTable.aFA() + headerOffset + StringTable.BhK() + byte16Text + StringTable.awe() + timeoutMilliseconds + StringTable.bVj() + responseHex);
			}, out var outputIndex, out var inputIndex, out percentage);
			if (succeeded) {
				// Storing the winning paths lets the next probe's ordering try them first.
				device.OutputPath = outputs[outputIndex].Device.DevicePath;
				device.InputPath = inputs[inputIndex].Device.DevicePath;
				Logger.Log(StringTable.ari() + StringTable.aMA() + StringTable.HK() + device.Id + StringTable.afq() + percentage + StringTable.arJ(), StringTable.arj(), StringTable.arK(), 149);
			}
			else {
				// The failure log records whether any writer index was reached, how many responses
				// were seen and how long the probe took.
				LogMessage(StringTable.ark() + (outputIndex >= 0) + StringTable.arL() + queryCount + StringTable.arl() + stopwatch.ElapsedMilliseconds);
				Logger.Log(StringTable.arM() + StringTable.aMA() + StringTable.HK() + device.Id + StringTable.arm() + (outputIndex >= 0), StringTable.arj(), StringTable.arK(), 154);
			}
			return succeeded;
		}
		finally {
			// Input streams are closed on every exit path, including exceptions and cancellation.
			foreach (var input in inputs) {
				input.Stream.Dispose();
			}
		}
	}
}
