/*
 * Turns passive Bluetooth LE advertisements carrying one manufacturer company ID into battery
 * observations, and separately lists paired Bluetooth devices whose addresses are in a given set.
 * The constructor registers the company-ID filter and both event handlers, Run starts the watcher,
 * and Dispose detaches the handlers before stopping it. Each received frame is copied out of its
 * buffer, parsed, and forwarded through the supplied callback together with its address and
 * timestamp. The two counters act as once-only flags so that first-success and first-failure
 * messages are logged once per instance.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Devices.Enumeration;
using Windows.Storage.Streams;
using App.Codecs;
using Core;
using EasyBluetooth.Services;

namespace Battery.Plugins
{
    internal sealed class BleAdvertisementScanner : ITransformWorker, IDisposable
    {
        private const string BluetoothAddressKey = "System.Devices.Aep.DeviceAddress";
        private const ushort AdvertisementCompanyId = 52242;
        private const uint MinimumPayloadLength = 12;

        /// <summary>
        /// Extra properties requested from each association endpoint; FindDevicesAsync needs the
        /// address entry to match devices.
        /// </summary>
        private static readonly string[] DiscoveryAqsProperties =
        [
            BluetoothAddressKey,
            "System.ItemNameDisplay",
        ];

        private readonly Action<BatteryObservation> _receive;

        private readonly BluetoothLEAdvertisementWatcher _watcher = new()
        {
            ScanningMode = BluetoothLEScanningMode.Passive,
        };

        /// <summary>
        /// Holds 0 or 1; swapped to 1 on the first parsed frame so the first-frame log is written
        /// once per instance.
        /// </summary>
        private int _receiveCount;
        private int _parseFailureCount;

        public BleAdvertisementScanner(Action<BatteryObservation> receive)
        {
            _receive = receive;
            // The OS-side filter drops advertisements lacking this company ID before Received
            // fires; the handler still rechecks each entry because one advertisement can carry
            // several manufacturer sections.
            _watcher.AdvertisementFilter.Advertisement.ManufacturerData.Add(new BluetoothLEManufacturerData
            {
                CompanyId = AdvertisementCompanyId
            });
            _watcher.Received += Watcher_Received;
            _watcher.Stopped += Watcher_Stopped;
        }

        public bool IsRunning => _watcher.Status == BluetoothLEAdvertisementWatcherStatus.Started;

        public void Run() => _watcher.Start();

        private void Watcher_Received(
            BluetoothLEAdvertisementWatcher sender,
            BluetoothLEAdvertisementReceivedEventArgs args)
        {
            try
            {
                foreach (var manufacturerData in args.Advertisement.ManufacturerData)
                {
                    if (manufacturerData.CompanyId != AdvertisementCompanyId)
                    {
                        continue;
                    }

                    // Payloads under 12 bytes are counted as failures without calling the parser.
                    if (manufacturerData.Data.Length < MinimumPayloadLength)
                    {
                        RecordParseFailure();
                        continue;
                    }

                    using var reader = DataReader.FromBuffer(manufacturerData.Data);
                    var payload = new byte[(int)reader.UnconsumedBufferLength];
                    reader.ReadBytes(payload);

                    if (AdvertisementParser.TryParseAdvertisement(
                        manufacturerData.CompanyId,
                        payload,
                        out var parsedInput))
                    {
                        // True only on Windows 10 build 19041 or later and when the sender uses a
                        // public address; random addresses always give false.
                        var investigationAddress = OperatingSystem.IsWindowsVersionAtLeast(
                                                       10, 0, 19041, 0) &&
                                                   args.BluetoothAddressType == BluetoothAddressType.Public;
                        if (Interlocked.Exchange(ref _receiveCount, 1) == 0)
                        {
                            Logger.Information(
                                $"{nameof(BleAdvertisementScanner)}: 首次收到微软广告，低电量={parsedInput.Battery}%，充电位={parsedInput.ChargingBit}。");
                        }
                        _receive(new BatteryObservation(
                            parsedInput,
                            args.BluetoothAddress,
                            investigationAddress,
                            args.Timestamp));
                        // Stops after the first section that parses, so each advertisement yields
                        // at most one observation.
                        return;
                    }

                    RecordParseFailure();
                }
            }
            catch (Exception exception)
            {
                Logger.Debug($"{nameof(BleAdvertisementScanner)}: 解析并联手柄广告时发生{exception.GetType().Name}。");
            }
        }

        private void RecordParseFailure()
        {
            // Same once-only swap as _receiveCount: the warning appears for the first rejected
            // frame only, however many follow.
            if (Interlocked.Exchange(ref _parseFailureCount, 1) == 0)
            {
                Logger.Warning($"{nameof(BleAdvertisementScanner)}: 收到微软广告，但不是当前过渡模式支持的并联状态帧。");
            }
        }

        private static void Watcher_Stopped(
            BluetoothLEAdvertisementWatcher sender,
            BluetoothLEAdvertisementWatcherStoppedEventArgs args)
        {
            if (args.Error != BluetoothError.Success)
            {
                Logger.Debug($"{nameof(BleAdvertisementScanner)}: 广告监听停止，BluetoothError={args.Error}。");
            }
        }

        public void Dispose()
        {
            // Handlers are removed before stopping, so frames arriving during shutdown no longer
            // reach the callback.
            _watcher.Received -= Watcher_Received;
            _watcher.Stopped -= Watcher_Stopped;
            if (IsRunning)
            {
                _watcher.Stop();
            }
        }

        public static async Task<IReadOnlyList<DeviceIdentity2>> FindDevicesAsync(
            IReadOnlySet<ulong> preferredAddresses,
            CancellationToken cancellationToken)
        {
            // Links the caller's token with a 3-second cap, so discovery ends at whichever comes
            // first.
            using var discoveryCancellation =
                CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            discoveryCancellation.CancelAfter(TimeSpan.FromSeconds(3));

            var controllers = new List<DeviceIdentity2>();
            string[] selectors =
            [
                BluetoothDevice.GetDeviceSelectorFromPairingState(true),
                BluetoothLEDevice.GetDeviceSelectorFromPairingState(true)
            ];

            foreach (var selector in selectors)
            {
                discoveryCancellation.Token.ThrowIfCancellationRequested();
                // Checked before each of the two queries, so a pause between them aborts the rest.
                PauseGate.ThrowIfDisallowed();
                var devices = await DeviceInformation
                    .FindAllAsync(selector, DiscoveryAqsProperties, DeviceInformationKind.AssociationEndpoint)
                    .AsTask(discoveryCancellation.Token);
                foreach (var device in devices)
                {
                    // Skips unpaired endpoints and any that do not report an address property.
                    if (!device.Pairing.IsPaired ||
                        !device.Properties.TryGetValue(BluetoothAddressKey, out var addressValue))
                    {
                        continue;
                    }

                    // Strips ':' and '-' and parses the rest as hex; e.g. "AA:BB:CC:DD:EE:FF"
                    // becomes 0xAABBCCDDEEFF. Unparsable text or an address not in
                    // preferredAddresses is skipped.
                    if (addressValue is not string addressText ||
                        !ulong.TryParse(addressText
                            .Replace(":", string.Empty)
                            .Replace("-", string.Empty),
                            System.Globalization.NumberStyles.AllowHexSpecifier,
                            System.Globalization.CultureInfo.InvariantCulture,
                            out var address) ||
                        !preferredAddresses.Contains(address))
                    {
                        continue;
                    }

                    // Results from both selectors go into one list, in query order.
                    controllers.Add(new DeviceIdentity2(address, device.Id, DeviceIdentity.From(device)));
                }
            }

            return controllers;
        }
    }
}
