/*
 * Finds attached keyboards of this model, registers each physical unit with the host context, and
 * updates its battery state. Both public entry points go through RunScanAsync, which serialises
 * scans and collects device GUIDs. It then runs ScanDevices on a worker thread over the local USB
 * HID devices. ScanDevices groups interfaces by physical key, keeps those matching the protocol,
 * and probes through BatteryReader only when a reported value calls for it. Finally it refreshes
 * the source with the ids registered in this pass.
 */
namespace HidBatteryProviders
{
    using BatteryProtocol;
    using Core;
    using DeviceProtocol;
    using BatteryReport2 = DeviceProtocol.BatteryReport2;
    using EasyBluetooth.Models;
    using EasyBluetooth.Services;
    using EasyBluetooth.Services.Providers;
    using HidSharp;
    using Localization;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using UsbCapture;

    public sealed class WobBatteryProvider : IBatteryProvider
    {
        /// <summary>
        /// Allows one scan at a time per provider; an overlapping call waits here or is cancelled.
        /// </summary>
        private readonly SemaphoreSlim scanLock = new SemaphoreSlim(1, 1);
        private readonly Func<long> tickSource;
        private readonly Func<string, uint, HidReportReader.ReportLayout>? valueReportReader;
        public WobBatteryProvider()
            : this(() => Environment.TickCount64, readValueReports: null)
        {
        }

        /// <summary>
        /// A null reader falls back to HidReportReader.ReadValueReports, so valueReportReader is
        /// never null after construction.
        /// </summary>
        internal WobBatteryProvider(Func<long> clock, Func<string, uint, HidReportReader.ReportLayout>? readValueReports = null)
        {
            tickSource = clock;
            valueReportReader = readValueReports ?? HidReportReader.ReadValueReports;
        }

        public string Name => StringTable.WobProviderName();

        /// <summary>
        /// With no reported value, ScanDevices registers devices but never probes them.
        /// </summary>
        public Task StartScanAsync(IBatteryProviderContext context, CancellationToken cancellationToken) => RunScanAsync(context, null, cancellationToken);

        public Task ReportValueAsync(IBatteryProviderContext context, int reportedValue, CancellationToken cancellationToken) => RunScanAsync(context, reportedValue, cancellationToken);

        private async Task RunScanAsync(IBatteryProviderContext context, int? reportedValue, CancellationToken cancellationToken)
        {
            BatteryReader.CheckCancelAndYield(cancellationToken);
            await scanLock.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                BatteryReader.CheckCancelAndYield(cancellationToken);
                Dictionary<string, Guid> guids = await DeviceScanner.ScanGuidsAsync(cancellationToken)
                    .ConfigureAwait(false);
                // Task.Run unwraps the Task that ScanDevices returns, so the lock stays held until
                // RefreshSourceAsync completes.
                await Task.Run(() => ScanDevices(
                    context,
                    DeviceList.Local.GetHidDevices().Where(DeviceScanner.IsUsbDevice),
                    device => DeviceScanner.ResolveDeviceKey(device, guids),
                    reportedValue,
                    cancellationToken), cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                scanLock.Release();
            }
        }

        internal Task ScanDevices(
            IBatteryProviderContext context,
            IEnumerable<HidDevice> devices,
            Func<HidDevice, string> deviceKeySelector,
            int? reportedValue,
            CancellationToken cancellationToken)
        {
            BatteryReader.CheckCancelAndYield(cancellationToken);
            // Interfaces of one keyboard share a key built from product ID and the resolved device
            // key, compared case-insensitively. A unit that exposes several HID interfaces is
            // therefore handled once.
            List<IGrouping<string, HidDevice>> groups = devices.Where(device => WobProtocolHelpers.IsSupportedProduct(device.VendorID, device.ProductID))
                .GroupBy(
                    device => BuildPhysicalKey(device.ProductID, deviceKeySelector(device)),
                    StringComparer.OrdinalIgnoreCase)
                .ToList();
            var seenDeviceIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (IGrouping<string, HidDevice> group in groups)
            {
                BatteryReader.CheckCancelAndYield(cancellationToken);
                ushort productId = (ushort)group.First().ProductID;
                string deviceId = DeviceScanner.CombineKey(StringTable.WobDeviceIdPrefix(), group.Key);
                List<HidDevice> supportedDevices = FilterSupportedDevices(group, cancellationToken);
                // A device is known when the context already maps this physical key to the same
                // device ID. Known devices stay registered even if no interface passes the filter
                // now.
                bool isKnown = context.TryResolveDevice(StringTable.WobPluginId(), group.Key, StringTable.KeyboardCategory(), out string? resolvedId, out _) &&
                    string.Equals(deviceId, resolvedId, StringComparison.OrdinalIgnoreCase);
                if (supportedDevices.Count == 0 && !isKnown)
                {
                    continue;
                }

                seenDeviceIds.Add(deviceId);
                context.RegisterDevice(new DeviceRegistration
                {
                    PluginId = StringTable.WobPluginId(),
                    Source = DeviceSource.Wob,
                    PhysicalKey = group.Key,
                    VendorId = 0x36B0,
                    ProductId = productId,
                    MatchType = MatchKind.Exact,
                    ModelKey = StringTable.WobModelKey(),
                    CandidateDeviceId = deviceId,
                    CandidateDisplayName = StringTable.WobDisplayName(),
                    AllowVidPidFallback = false
                });

                // With no reported value, processing of the group stops after registration. With a
                // value, a successful TryUpdateLevel also skips the probe, so hardware is read
                // only when the context rejects the value.
                if (reportedValue is not int value || context.TryUpdateLevel(deviceId, value))
                {
                    continue;
                }

                // The flag is true only for the primary product ID.
                BatteryReport2? report = BatteryReader.ProbeDevices(
                    supportedDevices,
                    productId == 0x3071,
                    deviceId,
                    tickSource,
                    cancellationToken);
                // Cancellation is checked again after the blocking probe, so a cancelled scan
                // applies no update.
                cancellationToken.ThrowIfCancellationRequested();
                if (report is { } result)
                {
                    // A parsed reply confirms the registry entry, and the device is then upserted
                    // with the reply's value and charging flag.
                    context.ApplyRegistry(new BatteryUpdate
                    {
                        PluginId = StringTable.WobPluginId(),
                        Source = DeviceSource.Wob,
                        PhysicalKey = group.Key,
                        VendorId = 0x36B0,
                        ProductId = productId,
                        ModelKey = StringTable.WobModelKey(),
                        DisplayName = StringTable.WobDisplayName(),
                        ConfirmedDeviceId = deviceId
                    });
                    context.UpsertDevice(
                        StringTable.WobDisplayName(),
                        deviceId,
                        result.Value,
                        StringTable.KeyboardDeviceType(),
                        DeviceSource.Wob,
                        false,
                        false,
                        false,
                        result.IsCharging,
                        false,
                        null);
                }
                else
                {
                    BatteryReader.CheckCancelAndYield(cancellationToken);
                    // Without a reply, only devices the context already knows get a flagged status
                    // publish.
                    if (isKnown)
                    {
                        BatteryStatusPublisher.PublishBatteryUpdateFlagged(
                            context,
                            StringTable.WobDisplayName(),
                            deviceId,
                            DeviceSource.Wob,
                            StringTable.KeyboardDeviceType());
                    }
                }

                // Runs on both branches and forwards the caller's reported value, not the probed
                // one.
                context.NotifyBatteryLevel(deviceId, value);
            }

            BatteryReader.CheckCancelAndYield(cancellationToken);
            // The set includes every device registered in this pass, including those that were not
            // probed.
            return context.RefreshSourceAsync(DeviceSource.Wob, seenDeviceIds);
        }

        /// <summary>
        /// The vendor part is fixed at 0x36B0 rather than read from the device; both numbers use
        /// the table's hex-word format.
        /// </summary>
        private static string BuildPhysicalKey(int productId, string deviceKey) => $"{StringTable.WobPhysicalKeyPrefix()}{((ushort)0x36B0).ToString(StringTable.HexWordFormat())}{StringTable.PhysicalKeyProductSeparator()}{productId.ToString(StringTable.HexWordFormat())}{StringTable.PhysicalKeyPathSeparator()}{deviceKey}";

        private List<HidDevice> FilterSupportedDevices(
            IEnumerable<HidDevice> devices,
            CancellationToken cancellationToken)
        {
            var supportedDevices = new List<HidDevice>();
            foreach (HidDevice device in devices)
            {
                BatteryReader.CheckCancelAndYield(cancellationToken);
                bool matched;
                try
                {
                    // A device qualifies if its descriptor matches and both maximum report lengths
                    // are 257. Otherwise it qualifies if the raw layout read for the vendor usage
                    // passes IsSupportedStream.
                    matched = HidReportReader.MatchesDescriptor(device, descriptor => WobProtocolHelpers.IsSupportedDescriptor(descriptor) &&
                        device.GetMaxInputReportLength() == WobProtocolHelpers.ReportLength &&
                        device.GetMaxOutputReportLength() == WobProtocolHelpers.ReportLength) || ((valueReportReader?.Invoke(device.DevicePath, 0xFF600061)) is { } layout && WobProtocolHelpers.IsSupportedStream(layout));
                    Logger.Info($"{StringTable.WobDescriptorLogPrefix()}{device.DevicePath}{StringTable.WobDescriptorLogMatch()}{matched}", StringTable.WobCollectMemberName(), StringTable.WobProviderSourceFile(), 121);
                    if (matched)
                    {
                        supportedDevices.Add(device);
                    }
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // Any failure other than cancellation is logged and leaves only that device
                    // out; cancellation still propagates.
                    Logger.Warning($"{StringTable.WobDescriptorErrorPrefix()}{device.DevicePath}{StringTable.HResultSeparator()}{ex.HResult.ToString(StringTable.StringAt653())}{StringTable.MessageSeparator()}{ex.Message}", StringTable.WobCollectMemberName(), StringTable.WobProviderSourceFile(), 126);
                }
            }

            return supportedDevices;
        }
    }
}
