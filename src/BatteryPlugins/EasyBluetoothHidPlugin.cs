/*
 * Reads battery levels from known USB HID devices that a Bluetooth adapter exposes, as a fallback
 * plugin. Each scan lists local HID interfaces and groups them by a resolved device key. For each
 * group it keeps a DeviceBinding profile across scans, then probes the group by writing a query
 * report and reading the replies. Scans are serialized by a semaphore, since the shared profile
 * dictionary is changed inside each scan. Profiles whose key was not seen in a scan are removed at
 * the end of that scan.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using HidSharp;
using EasyBluetooth.Services;
using EasyBluetooth.Services.Providers;
using Core;
using UsbCapture;
using DeviceProtocol2;

#pragma warning disable CA1416 // 平台兼容性警告

namespace BatteryPlugins
{
    /// <summary>
    /// Plugin entry point: it exposes a fixed manifest and creates the battery provider.
    /// </summary>
    public sealed class BatteryPlugin : PluginBase
    {
        /// <summary>
        /// Shared static manifest, so the Metadata getter returns the same instance on every call.
        /// </summary>
        public static readonly PluginManifest DefaultMetadata = new PluginManifest
        {
            Id = "EasyBluetooth.HidPlugin",
            BrandName = "EasyBluetooth HID Battery Plugin",
            Version = new Version(1, 0, 0), // 插件版本
            Is24GPlugin = true,
            RequiresAuthorization = false,
            Description = "作为支持 2.4G 设备通过蓝牙适配器连接的后备方案", // 简短描述
            DescriptionEn = "Serves as a fallback for 2.4G devices connected via Bluetooth adapters", // 英文描述
            SupportedDevices = new[]
            {
                "EasyBluetooth.Shared.HID",
                "EasyBluetooth.HID.Fallback"
            },
            Author = "Galdenia", // 作者
        };
        /// <summary>
        /// Explicit interface implementation, so Metadata is reachable only through a PluginBase
        /// reference.
        /// </summary>
        PluginManifest PluginBase.Metadata => DefaultMetadata;

        /// <summary>
        /// Each call builds a new provider with its own empty profile dictionary and its own scan
        /// lock.
        /// </summary>
        public IBatteryProvider CreateBatteryProvider()=>new HidBatteryProvider3();
        public bool IsEnabled 
        { 
            get => _isEnabled;
            set => _isEnabled = value; 
        }
        private bool _isEnabled = true; // 初始状态开启
    }
    /// <summary>
    /// Keeps per-device profiles between scans and serializes the scans that update them.
    /// </summary>
    public sealed class HidBatteryProvider3: IBatteryProvider
    {
        public string Name => "EasyBluetooth HID"; 
        private readonly SemaphoreSlim _scanLock = new SemaphoreSlim(1,1);
        /// <summary>
        /// Keys are device keys compared without regard to case, matching the grouping in the scan.
        /// </summary>
        private readonly Dictionary<string, DeviceBinding> _deviceProfiles = new Dictionary<string, DeviceBinding>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Passing default for the int? parameter gives null, so this path is a plain scan with no
        /// host notification.
        /// </summary>
        public Task StartScanAsync(IBatteryProviderContext context, CancellationToken cancellationToken)=>ScanAndFetchBatteryAsync(context, default, cancellationToken);
        public Task ReportValueAsync(IBatteryProviderContext context, int batteryRound, CancellationToken cancellationToken)=>ScanAndFetchBatteryAsync(context, batteryRound, cancellationToken);
        /// <summary>
        /// A null batteryRound means a plain scan. A value means a report request, and that value is
        /// passed to the host after each device that gets refreshed.
        /// </summary>
        private async Task ScanAndFetchBatteryAsync(IBatteryProviderContext context, int? batteryRound, CancellationToken cancellationToken)
        {
            // Checked before waiting on the lock, so a cancelled or paused call does not queue
            // behind a running scan.
            CancellationToken(cancellationToken);
            // Only one scan at a time may touch _deviceProfiles, because Dictionary is not
            // thread-safe.
            await _scanLock.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                CancellationToken(cancellationToken);
                // Resolved once per scan and captured by the worker below, so every device key in
                // this scan uses the same GUID list.
                var deviceGuids=await DeviceScanner.ScanGuidsAsync(cancellationToken).ConfigureAwait(false);
                await Task.Run(()=>
                {
                    CancellationToken(cancellationToken);
                    // Several HID interfaces of one physical device resolve to the same key, so
                    // each group is one device with several candidate paths.
                    var hidDevices=DeviceList.Local.GetHidDevices()
                        .Where(static device=>Rainbow2Protocol.IsKnownDevice(device.VendorID,device.ProductID))
                        .Where(DeviceScanner.IsUsbDevice)
                        .GroupBy(device=>DeviceScanner.ResolveDeviceKey(device,deviceGuids),StringComparer.OrdinalIgnoreCase).ToList();
                    // Holds every key seen in this scan, including keys skipped by ShouldRefresh,
                    // so skipped devices are not removed as missing.
                    var hidAddresses=hidDevices.Select(static group=>group.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);
                    Logger.Debug($"EasyBluetooth HID 可到达 HID 设备分组数量:{hidDevices.Count}");
                    foreach (var hidDeviceGroup in hidDevices)
                    {
                        CancellationToken(cancellationToken);
                        // A profile is created once per key and reused, so the preferred input and
                        // output paths found earlier carry over to later scans.
                        if (!_deviceProfiles.TryGetValue(hidDeviceGroup.Key,out var deviceProfile))
                        {
                            _deviceProfiles[hidDeviceGroup.Key]=deviceProfile=new DeviceBinding(
                                hidDeviceGroup.Key, 
                                DeviceScanner.CombineKey("HID", hidDeviceGroup.Key));
                        }
                        deviceProfile.RegisterCandidate(context);
                        if (!deviceProfile.ShouldRefresh(context, batteryRound)) 
                            continue;
                        CancellationToken(cancellationToken);
                        if (TryRefreshDevice(hidDeviceGroup.ToList(), deviceProfile, cancellationToken, out var measuredBattery))
                        {
                            deviceProfile.ConfirmVerified(context,measuredBattery);
                        }
                        else
                        {
                            CancellationToken(cancellationToken);
                            deviceProfile.MarkUnavailable(context);
                        }
                        // The round value is sent to the host after both outcomes, a confirmed
                        // reading or an unavailable device.
                        if (batteryRound.HasValue)
                        {
                            context.NotifyBatteryLevel(deviceProfile.Id,batteryRound.Value);
                        }
                    }
                    // Removal runs only after the loop ends, so a cancellation or pause thrown
                    // earlier leaves the stale profiles in place until a later scan.
                    CancellationToken(cancellationToken);

                    // 统一移除本轮不可达的 HID 设备
                    DeviceBinding.RemoveMissing(_deviceProfiles, hidAddresses, context);
                },cancellationToken).ConfigureAwait(false);
            }
            finally
            { 
                // Released in finally, so an exception or cancellation does not block all later
                // scans.
                _scanLock.Release();
            }
        }
        /// <summary>
        /// Probes one device group: it checks each interface's report descriptor, opens streams for
        /// usable inputs, and lets ProbeRunner send queries and read replies. On success it stores
        /// the working paths in the profile, and it returns true with the measured value.
        /// </summary>
        private static bool TryRefreshDevice(
            List<HidDevice> hidDevices, 
            DeviceBinding deviceProfile, 
            CancellationToken cancellationToken, 
            out int measuredBattery)
        {
            // Stays -1 unless ProbeRunner assigns a measurement.
            measuredBattery=-1;
            // First 8 hex characters of a new GUID, used to link every log line of one refresh.
            var logTag=Guid.NewGuid().ToString("N")[..8];
            var inputs=new List<(HidDevice device,HidStream stream,byte[] buffer,bool reportsUseID)>();
            var writers=new List<(HidDevice device,bool reportsUseID)>();
            try
            {
                // 预校验设备再开流：不满足 2.4G 厂商报告具体形态则跳过，不消耗设备句柄。
                foreach (var device in hidDevices)
                {
                    CancellationToken(cancellationToken);
                    try
                    {
                        var report=device.GetReportDescriptor();
                        var maxInputLength=device.GetMaxInputReportLength();
                        var maxOutputLength=device.GetMaxOutputReportLength();
                        // An input report must be at least this length, and an output report must
                        // be exactly this length.
                        var vendorReportLength=report.ReportsUseID ? 64 : 65;
                        var hasInputReport=report.InputReports.Any(r => Rainbow2Protocol.IsStatusHeader(report.ReportsUseID,r.ReportID,r.Length)) && maxInputLength>=vendorReportLength;
                        var hasOutputReport=report.OutputReports.Any(r => Rainbow2Protocol.IsStatusHeader(report.ReportsUseID,r.ReportID,r.Length)) && maxOutputLength==vendorReportLength;
                        Logger.Debug($"HID 设备[{logTag}]：设备={deviceProfile.Id}，DevicePath={device.DevicePath}，InputReportLength={maxInputLength}，OutputReportLength={maxOutputLength}，FeatureReportLength={device.GetMaxFeatureReportLength()}，ReportsUseID={report.ReportsUseID}，VendorReportLength={vendorReportLength}，HasVendorInput={hasInputReport}，HasVendorOutput={hasOutputReport}");
                        if (hasOutputReport)
                        {
                            // A writer is kept even without a usable input report on the same
                            // path, and in that case it opens its own stream when it sends.
                            writers.Add((device,report.ReportsUseID));
                        }
                        if (!hasInputReport) continue;
                        CancellationToken(cancellationToken);
                        // The opened stream goes into inputs, and the finally block at the end
                        // disposes it.
                        var stream=device.Open();
                        inputs.Add((device,stream,new byte[maxInputLength],report.ReportsUseID));
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        // The filter lets cancellation escape; any other failure is logged, and
                        // only this interface is skipped.
                        Logger.Error($"HID 设备[{logTag}]：报告描述符或流打开失败，DevicePath={device.DevicePath}， HResult=0x{ex.HResult:X8}，Message={ex.Message}");
                    }
                }
                // Sorting by a bool in descending order puts the path that worked last time first,
                // and the stable sort keeps the order of the rest.
                inputs=inputs.OrderByDescending(i => string.Equals(i.device.DevicePath,deviceProfile.InputPath,StringComparison.OrdinalIgnoreCase)).ToList();
                writers=writers.OrderByDescending(d => string.Equals(d.device.DevicePath,deviceProfile.OutputPath,StringComparison.OrdinalIgnoreCase)).ToList();
                // Each writer becomes a deferred send action, so ProbeRunner chooses when and
                // which sends happen.
                var sentWriters=writers.Select<(HidDevice device, bool reportsUseID),Action>(output=>()=>
                {
                    CancellationToken(cancellationToken);
                    // Reuses the open input stream for the same path; with no match,
                    // FirstOrDefault gives a default tuple whose stream is null.
                    var input=inputs.FirstOrDefault(i => string.Equals(i.device.DevicePath,output.device.DevicePath,StringComparison.OrdinalIgnoreCase)).stream;
                    HidStream? opened=null;
                    try
                    {
                        if (input is null)
                        {
                            CancellationToken(cancellationToken);
                            input=opened=output.device.Open();
                        }
                        input.WriteTimeout=1000;
                        CancellationToken(cancellationToken);
                        var command=Rainbow2Protocol.BuildQueryReport(output.reportsUseID);
                        Logger.Debug($"HID 设备[{logTag}]：最终选择输出设备为 {deviceProfile.Id}，请求报告的标志为{output.reportsUseID}，请求报告长度为{command.Length}，DevicePath={output.device.DevicePath}，正在发送请求报告{Convert.ToHexString(command)}");
                        input.Write(command,0,command.Length);
                    }
                    finally
                    { 
                        // Disposes only a stream opened by this action, never a shared input
                        // stream that readers still use.
                        opened?.Dispose(); 
                    }
                }).ToList();
                // Each read sets that call's timeout, then returns a copy of only the bytes read,
                // because the buffer is reused.
                var readers=inputs.Select(i=>new ProbeRunner.ProbeReader(i.reportsUseID,readTimeoutMs=>
                    {
                        i.stream.ReadTimeout=readTimeoutMs;
                        var bytesRead=i.stream.Read(i.buffer,0,i.buffer.Length);
                        return i.buffer.AsSpan(0,bytesRead).ToArray();
                    })).ToList();
                var stopwatch=Stopwatch.StartNew();
                var loopCount=0;
                bool hasMeasurement=ProbeRunner.ProbeDevices(sentWriters, readers, () => stopwatch.ElapsedMilliseconds, () => CancellationToken(cancellationToken), cancellationToken,
                    (isWriter, index, exception) =>
                        {
                        // A Win32Exception gives its native error code, and any other exception
                        // gives its HResult.
                        var errorCode=exception is Win32Exception win32Exception ? win32Exception.NativeErrorCode : exception.HResult;
                        Logger.Error($"HID 设备[{logTag}]：{(isWriter ? "写入" : "读取")}失败，设备={deviceProfile.Id}，DevicePath={(isWriter ? writers[index].device.DevicePath : inputs[index].device.DevicePath)}，ErrorCode={errorCode}，Message={exception.Message}");
                        },
                    (index, bytes, chargingStatusOffset, reportIdOffset, chargingStatusSource) =>
                        {
                        loopCount++;
                        var isVendor=Rainbow2Protocol.IsResponseHeader(bytes,inputs[index].reportsUseID);
                        var data=isVendor ? Convert.ToHexString(bytes):"非报告 Payload";
                        // The flag byte is logged only for a vendor reply long enough to hold it;
                        // with reportIdOffset 1, the length must be above 4.
                        var flag=isVendor && bytes.Length>reportIdOffset+3 ? bytes[reportIdOffset+3].ToString("X2"):"无";
                        Logger.Debug($"HID 设备[{logTag}]：设备={deviceProfile.Id}，第{loopCount}次采样，收到 {inputs[index].device.DevicePath} 响应，长度={bytes.Length}，数据={data}，FlagPos={reportIdOffset}，Flag={flag}，ChargingOffset={chargingStatusOffset}，ChargingSource={chargingStatusSource}");
                        }, out var sentIndex, out var readSentIndex, out measuredBattery);
                if (hasMeasurement)
                {
                    // The indices point into the reordered lists, so the next refresh tries these
                    // exact paths first.
                    deviceProfile.OutputPath=writers[sentIndex].device.DevicePath;
                    deviceProfile.InputPath=inputs[readSentIndex].device.DevicePath;
                }
                else
                {
                    // Success here only shows whether ProbeRunner set a non-negative send index.
                    Logger.Debug($"HID 设备[{logTag}]：读取失败，Success={sentIndex>=0} Count={loopCount} ElapsedMs={stopwatch.ElapsedMilliseconds}");
                }
                return hasMeasurement;
            }
            finally
            {
                // Runs on success, failure and cancellation, so no input handle stays open after
                // the refresh.
                foreach (var input in inputs)
                {
                    input.stream.Dispose();
                }
            }
        }
        /// <summary>
        /// Throws on cancellation or when PauseGate disallows work, so every call site stops for
        /// either reason.
        /// </summary>
        private static void CancellationToken(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            PauseGate.ThrowIfDisallowed();
        }
    }
}
#pragma warning restore CA1416
