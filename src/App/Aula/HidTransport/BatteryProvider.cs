/*
 * Finds wired USB keyboards with one fixed vendor and product id, reads each one's battery level
 * and charge state, and keeps a provider context's device list in step with what is plugged in.
 * Both public entry points go through RefreshAsync. RefreshAsync runs one pass at a time under a
 * semaphore, fetches a path-to-container map, and runs the blocking HID work on the thread pool.
 * Each pass groups HID interfaces by physical device key and registers each device. It queries the
 * device unless a poll can be served from cache, then drops devices that are gone. Per-device
 * state, including the interface paths that last answered, persists in _entries between passes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BatteryProtocol;
using Core;
using Devices2;
using EasyBluetooth.Models;
using EasyBluetooth.Services;
using EasyBluetooth.Services.Providers;
using HidSharp;
using Localization;
using UsbCapture;

namespace App.Aula.HidTransport;
using DeviceScanner = UsbCapture.DeviceScanner;

public sealed class BatteryProvider : IBatteryProvider
{
    /// <summary>
    /// Lets only one pass run at a time. _entries is a plain Dictionary read and changed by
    /// RefreshOnce, and scan and poll calls may arrive together.
    /// </summary>
    private readonly SemaphoreSlim _refreshLock = new(1, 1);

    /// <summary>
    /// Keyed by physical device key, case-insensitively to match the grouping in RefreshOnce. An
    /// entry lives until a pass no longer sees its key.
    /// </summary>
    private readonly Dictionary<string, DeviceState> _entries = new(StringComparer.OrdinalIgnoreCase);

    public string Name => StringTable.CoolerMasterUnique;

    public Task StartScanAsync(IBatteryProviderContext context, CancellationToken cancellationToken)
    {
        return RefreshAsync(context, null, cancellationToken);
    }

    public Task ReportValueAsync(IBatteryProviderContext context, int roundId, CancellationToken cancellationToken)
    {
        return RefreshAsync(context, roundId, cancellationToken);
    }

    /// <summary>
    /// Combines the token check with PauseGate's check, so each checkpoint below can end a pass for
    /// either reason.
    /// </summary>
    private static void ThrowIfCancellationRequested(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        PauseGate.ThrowIfDisallowed();
    }

    /// <summary>
    /// A null round id means a scan that always queries the hardware. A value means a poll, which
    /// may be answered from the context's cached level.
    /// </summary>
    private async Task RefreshAsync(IBatteryProviderContext context, int? roundId, CancellationToken cancellationToken)
    {
        ThrowIfCancellationRequested(cancellationToken);
        await _refreshLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Checked again after the wait, since a request can arrive while this call is queued
            // behind another pass.
            ThrowIfCancellationRequested(cancellationToken);
            // The map is fetched fresh each pass and handed to ResolveDeviceKey when interfaces
            // are grouped.
            Dictionary<string, Guid> containerByPath = await DeviceScanner.ScanGuidsAsync(cancellationToken).ConfigureAwait(false);
            // HID enumeration, writes and reads block, so the pass runs on the thread pool. The
            // lock stays held until the pass ends.
            await Task.Run(() => RefreshOnce(context, cancellationToken, containerByPath, roundId), cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _refreshLock.Release();
        }
    }

    private void RefreshOnce(
        IBatteryProviderContext context,
        CancellationToken cancellationToken,
        Dictionary<string, Guid> containerByPath,
        int? roundId)
    {
        ThrowIfCancellationRequested(cancellationToken);
        // Keeps USB interfaces with the keyboard's vendor and product id, then groups them by
        // physical key. A device exposing several HID interfaces therefore yields one group and
        // one registration.
        List<IGrouping<string, HidDevice>> accessoryGroups = DeviceList.Local.GetHidDevices()
            .Where(device =>
                Ck721Device.IsCkDevice(device.VendorID, device.ProductID) &&
                DeviceScanner.IsUsbDevice(device))
            .GroupBy(
                device => DeviceScanner.ResolveDeviceKey(device, containerByPath),
                StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Keys present in this pass. After the loop, any entry whose key is not in this set is
        // removed.
        HashSet<string> observedPhysicalKeys = accessoryGroups.Select(group => group.Key)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        foreach (IGrouping<string, HidDevice> accessoryGroup in accessoryGroups)
        {
            ThrowIfCancellationRequested(cancellationToken);
            // On first sighting, state is created whose Id joins a fixed prefix with the physical
            // key. That Id is how the context refers to the device from then on.
            if (!_entries.TryGetValue(accessoryGroup.Key, out DeviceState? entry))
            {
                _entries[accessoryGroup.Key] = entry = new DeviceState(DeviceScanner.CombineKey(StringTable.CoolerMasterKeyPrefix, accessoryGroup.Key));
            }

            // Registration happens every pass and before any query, so the context knows the
            // device even if it never answers.
            context.RegisterDevice(new DeviceRegistration
            {
                PluginId = CoolerMasterPlugin.Descriptor.Id,
                Source = DeviceSource.CoolerMaster,
                PhysicalKey = accessoryGroup.Key,
                VendorId = Ck721Device.VendorId,
                ProductId = Ck721Device.ProductId,
                RouteKey = "usb-hid-accessory",
                RoleKey = "peripheral",
                MatchType = MatchKind.SemanticRight,
                ModelKey = "CK721 Wireless Keyboard",
                CandidateDisplayName = StringTable.CK721,
                CandidateDeviceId = entry.Id,
            });

            // When the context can serve this round from its cached level, the hardware is left
            // alone. The rest of the iteration, including NotifyBatteryLevel, is skipped.
            if (roundId.HasValue && context.TryUpdateLevel(entry.Id, roundId.Value))
            {
                continue;
            }

            // All interfaces of the group are passed, so TryQueryBattery can choose which to read
            // from and which to write to.
            bool queried = TryQueryBattery(
                accessoryGroup.ToList(),
                entry,
                cancellationToken,
                out int batteryLevel,
                out bool isCharging);
            if (queried)
            {
                // Verified becomes true on the first successful answer and is not cleared while
                // the entry exists.
                entry.Verified = true;
                context.ApplyRegistry(new BatteryUpdate
                {
                    PluginId = CoolerMasterPlugin.Descriptor.Id,
                    Source = DeviceSource.CoolerMaster,
                    PhysicalKey = accessoryGroup.Key,
                    VendorId = Ck721Device.VendorId,
                    ProductId = Ck721Device.ProductId,
                    RouteKey = "usb-hid-accessory",
                    RoleKey = "peripheral",
                    ModelKey = "CK721 Wireless Keyboard",
                    DisplayName = StringTable.CK721,
                    ConfirmedDeviceId = entry.Id,
                });
                context.UpsertDevice(
                    StringTable.CK721,
                    entry.Id,
                    batteryLevel,
                    StringTable.WirelessKeyboardIconPath,
                    DeviceSource.CoolerMaster,
                    false,
                    false,
                    false,
                    isCharging,
                    false,
                    null);
            }
            else
            {
                ThrowIfCancellationRequested(cancellationToken);
                // A failed query produces a flagged update only for a device that has answered
                // before. A device that never answered stays registered with no level.
                if (entry.Verified)
                {
                    BatteryStatusPublisher.PublishBatteryUpdateFlagged(
                        context,
                        StringTable.CK721,
                        entry.Id,
                        DeviceSource.CoolerMaster,
                        StringTable.WirelessKeyboardIconPath);
                }
            }

            // Polls report the round back for every verified device, whether or not this pass's
            // query succeeded.
            if (roundId.HasValue && entry.Verified)
            {
                context.NotifyBatteryLevel(entry.Id, roundId.Value);
            }
        }

        ThrowIfCancellationRequested(cancellationToken);
        // Keys are copied with ToList because entries are removed inside the loop, and removing
        // while enumerating Keys would throw.
        foreach (string physicalKey in _entries.Keys
            .Where(physicalKey => !observedPhysicalKeys.Contains(physicalKey))
            .ToList())
        {
            context.RemoveDevice(_entries[physicalKey].Id);
            _entries.Remove(physicalKey);
        }
    }

    /// <summary>
    /// Per-device memory across passes. InputPath and OutputPath hold the interface paths that last
    /// produced an answer, and the next query tries those first.
    /// </summary>
    private sealed class DeviceState
    {
        public DeviceState(string id)
        {
            Id = id;
        }

        public string Id { get; }

        public bool Verified { get; set; }

        public string? InputPath { get; set; }

        public string? OutputPath { get; set; }
    }

    /// <summary>
    /// Opens every interface whose input reports are at least 32 bytes. It then tries each
    /// interface with output reports of at least 33 bytes in turn, writing the probe and polling
    /// all open inputs. It returns true at the first output that gets an answer, with level and
    /// charge flag set. It returns false if no input can be opened or no output gets an answer.
    /// </summary>
    private static bool TryQueryBattery(
        List<HidDevice> interfaces,
        DeviceState entry,
        CancellationToken cancellationToken,
        out int batteryLevel,
        out bool isCharging)
    {
        batteryLevel = -1;
        isCharging = false;

        // The first eight hex characters of a new GUID tag every log line of this one query, so
        // interleaved queries can be told apart.
        string queryCorrelation = Guid.NewGuid().ToString("N")[..8];
        List<(HidDevice Device, HidStream Stream, byte[] Buffer)> inputChannels = [];
        try
        {
            // Ordering by a bool puts the remembered input path first, because true sorts above
            // false in descending order.
            foreach (HidDevice inputDevice in interfaces.OrderByDescending(
                device => string.Equals(
                    device.DevicePath,
                    entry.InputPath,
                    StringComparison.OrdinalIgnoreCase)))
            {
                ThrowIfCancellationRequested(cancellationToken);
                int inputLength = inputDevice.GetMaxInputReportLength();
                int outputLength = inputDevice.GetMaxOutputReportLength();
                Logger.Info(
                    $"[{queryCorrelation}] Cooler Master accessory input candidate " +
                    $"{inputDevice.DevicePath}; input={inputLength}, output={outputLength}, " +
                    $"feature={inputDevice.GetMaxFeatureReportLength()}",
                    "CoolerMasterBatteryProvider",
                    nameof(TryQueryBattery));
                if (inputLength < 32)
                {
                    continue;
                }

                // An interface that fails to open is logged and skipped, and the rest stay usable.
                // Cancellation is not caught and still propagates.
                try
                {
                    HidStream inputStream = inputDevice.Open();
                    inputChannels.Add((inputDevice, inputStream, new byte[inputLength]));
                    inputStream.WriteTimeout = 1000;
                }
                catch (Exception exception) when (exception is not OperationCanceledException)
                {
                    Logger.Info(
                        $"[{queryCorrelation}] Cooler Master input open failed on " +
                        $"{inputDevice.DevicePath}: 0x{exception.HResult:X8}; {exception.Message}",
                        "CoolerMasterBatteryProvider",
                        nameof(TryQueryBattery));
                }
            }

            // With no open input there is nowhere to read an answer, so no probe is written.
            if (inputChannels.Count == 0)
            {
                return false;
            }

            // The 33-byte minimum matches the probe packet length. The remembered output path is
            // ordered first, the same way as the inputs.
            IEnumerable<HidDevice> outputDevices = interfaces
                .Where(device => device.GetMaxOutputReportLength() >= 33)
                .OrderByDescending(device => string.Equals(
                    device.DevicePath,
                    entry.OutputPath,
                    StringComparison.OrdinalIgnoreCase));
            foreach (HidDevice outputDevice in outputDevices)
            {
                ThrowIfCancellationRequested(cancellationToken);
                HidStream? ownedOutputStream = null;
                try
                {
                    // If this path was already opened for input, that stream is reused. With no
                    // match, FirstOrDefault gives the default tuple, whose Stream is null. Only a
                    // stream opened here is owned and disposed in the inner finally.
                    HidStream outputStream = inputChannels
                        .FirstOrDefault(channel => string.Equals(
                            channel.Device.DevicePath,
                            outputDevice.DevicePath,
                            StringComparison.OrdinalIgnoreCase))
                        .Stream;
                    if (outputStream is null)
                    {
                        outputStream = ownedOutputStream = outputDevice.Open();
                    }

                    outputStream.WriteTimeout = 1000;
                    ThrowIfCancellationRequested(cancellationToken);

                    byte[] query = Ck721Device.BuildProbePacket();
                    Logger.Info(
                        $"[{queryCorrelation}] Cooler Master battery query via " +
                        $"{outputDevice.DevicePath}; length={query.Length}, bytes={Convert.ToHexString(query)}",
                        "CoolerMasterBatteryProvider",
                        nameof(TryQueryBattery));
                    outputStream.Write(query);

                    Stopwatch querySpan = Stopwatch.StartNew();
                    // Each open input gets a reader that applies the poller's timeout and copies
                    // out only the bytes read, because its buffer is reused between reads. On
                    // success the poller reports which input answered, along with the level and
                    // charge flag.
                    if (SequentialPoller.TryPollUntilSuccess(
                            inputChannels.Select<(HidDevice Device, HidStream Stream, byte[] Buffer), Func<int, byte[]>>(
                                input => timeout =>
                                {
                                    input.Stream.ReadTimeout = timeout;
                                    int bytesRead = input.Stream.Read(
                                        input.Buffer,
                                        0,
                                        input.Buffer.Length);

                                    return input.Buffer.AsSpan(0, bytesRead).ToArray();
                                }).ToList(),
                            () => querySpan.ElapsedMilliseconds,
                            cancellationToken,
                            (inputIndex, response, count, responsive, elapsedMs) =>
                            {
                                // The preamble test (bytes 1, 134, 129 at the start, or after one
                                // leading zero byte) only decides whether raw bytes are logged.
                                // Other responses are logged as a placeholder string.
                                bool preamble = (response.Length >= 3 &&
                                                 response[0] == 1 &&
                                                 response[1] == 134 &&
                                                 response[2] == 129) ||
                                                (response.Length >= 4 &&
                                                 response[0] == 0 &&
                                                 response[1] == 1 &&
                                                 response[2] == 134 &&
                                                 response[3] == 129);
                                string responseBytes = preamble
                                    ? Convert.ToHexString(response)
                                    : StringTable.HiddenResponse;
                                Logger.Info(
                                    $"[{queryCorrelation}] Cooler Master response {inputChannels[inputIndex].Device.DevicePath}; " +
                                    $"length={response.Length}, bytes={responseBytes}, elapsed={elapsedMs}ms, " +
                                    $"count={count}, responsive={responsive}",
                                    "CoolerMasterBatteryProvider",
                                    nameof(TryQueryBattery));
                            },
                            (inputIndex, exception) =>
                            {
                                Logger.Info(
                                    $"[{queryCorrelation}] Cooler Master input read failed on " +
                                    $"{inputChannels[inputIndex].Device.DevicePath}: 0x{exception.HResult:X8}; {exception.Message}",
                                    "CoolerMasterBatteryProvider",
                                    nameof(TryQueryBattery));
                            },
                        out int channelIndex,
                        out batteryLevel,
                        out isCharging))
                    {
                        // Storing both paths makes the next query try this pair first.
                        entry.InputPath = inputChannels[channelIndex].Device.DevicePath;
                        entry.OutputPath = outputDevice.DevicePath;
                        return true;
                    }

                    // A timeout moves on to the next output interface, and the same input streams
                    // stay open for it.
                    Logger.Info(
                        $"[{queryCorrelation}] Cooler Master battery query timed out after " +
                        $"{querySpan.ElapsedMilliseconds}ms via {outputDevice.DevicePath}",
                        "CoolerMasterBatteryProvider",
                        nameof(TryQueryBattery));
                }
                catch (Exception exception) when (exception is not OperationCanceledException)
                {
                    Logger.Info(
                        $"[{queryCorrelation}] Cooler Master battery query failed on " +
                        $"{outputDevice.DevicePath}: 0x{exception.HResult:X8}; {exception.Message}",
                        "CoolerMasterBatteryProvider",
                        nameof(TryQueryBattery));
                }
                finally
                {
                    ownedOutputStream?.Dispose();
                }
            }

            // Every output interface was tried and none got an answer.
            return false;
        }
        finally
        {
            // Disposes every opened input stream, including any that were lent out as an output
            // stream above.
            foreach ((HidDevice _, HidStream stream, byte[] _) in inputChannels)
            {
                stream.Dispose();
            }
        }
    }
}
