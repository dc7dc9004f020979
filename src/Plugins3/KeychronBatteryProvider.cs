/*
 * Polls the USB HID devices that carry KeychronVendorId for battery levels and reports them to an
 * IBatteryProviderContext. PollAsync lets one poll run at a time, lists the devices, maps each to
 * a physical key and runs ScanDevicesAsync on the thread pool. ScanDevicesAsync groups interfaces
 * by physical key and product ID, splits them into keyboard and trackball roles and hands each
 * role to UpdateGroup. UpdateGroup registers candidates, probes batteries only during a battery
 * round, and adds the device IDs it confirms to a shared set. That set is passed to
 * RefreshSourceAsync at the end of the pass.
 */
using App.Devices;
using BatteryProtocol;
using Core;
using DeviceProfiles;
using EasyBluetooth.Models;
using EasyBluetooth.Services;
using EasyBluetooth.Services.Providers;
using HidSharp;
using UsbCapture;

namespace Plugins3;

public sealed class KeychronBatteryProvider : IBatteryProvider
{
    private const int KeychronVendorId = 0x3434;
    /// <summary>
    /// Tick source handed to DeviceProber2; the public constructor uses Environment.TickCount64,
    /// and the internal one takes any other.
    /// </summary>
    private readonly Func<long> clock;
    private readonly Func<HidDevice, IEnumerable<InterfaceInfo>> selectInterfaces;
    /// <summary>
    /// Lets only one poll run at a time, so StartScanAsync and ReportValueAsync never list or probe
    /// devices at once on the same instance.
    /// </summary>
    private readonly SemaphoreSlim pollResourceLock = new(1, 1);

    public KeychronBatteryProvider()
        : this(static () => Environment.TickCount64)
    {
    }

    internal KeychronBatteryProvider(
        Func<long> clock,
        Func<HidDevice, IEnumerable<InterfaceInfo>>? selectInterfaces = null
    )
    {
        this.clock = clock;
        this.selectInterfaces = selectInterfaces ?? (static device => InterfaceInfo.ReadInterfaces(device));
    }

    public string Name => KeychronPlugin.Instance.Name;

    /// <summary>
    /// Without a battery round, UpdateGroup only publishes candidates and marks saved associations
    /// present; it never probes.
    /// </summary>
    public Task StartScanAsync(IBatteryProviderContext context, CancellationToken ct)
    {
        return PollAsync(context, batteryRound: null, ct);
    }

    /// <summary>
    /// With a round, groups whose saved device cannot be updated directly get probed.
    /// </summary>
    public Task ReportValueAsync(IBatteryProviderContext context, int batteryRound, CancellationToken ct)
    {
        return PollAsync(context, batteryRound, ct);
    }

    private async Task PollAsync(
        IBatteryProviderContext context,
        int? batteryRound,
        CancellationToken ct
    )
    {
        HidTransport2.CheckCancellation(ct);
        await pollResourceLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Checked again after the wait, because acquiring the lock may take a while.
            HidTransport2.CheckCancellation(ct);
            var hidDevices = DeviceList.Local.GetHidDevices(KeychronVendorId).ToArray();
            // With no devices, the GUID scan is skipped and key resolution gets an empty
            // dictionary.
            var instanceIdentities = hidDevices.Length == 0
                ? new Dictionary<string, Guid>()
                : await DeviceScanner.ScanGuidsAsync(ct).ConfigureAwait(false);
            // Task.Run unwraps the Task that ScanDevicesAsync returns, so this await also covers
            // the final RefreshSourceAsync.
            await Task.Run(
                () => ScanDevicesAsync(
                    context,
                    hidDevices,
                    device => DeviceScanner.ResolveDeviceKey(device, instanceIdentities),
                    batteryRound,
                    ct
                ),
                ct
            ).ConfigureAwait(false);
        }
        finally
        {
            // Released in finally so a failed or cancelled poll does not block later polls; a
            // cancelled WaitAsync never enters the try, so it never releases.
            pollResourceLock.Release();
        }
    }

    internal Task ScanDevicesAsync(
        IBatteryProviderContext context,
        IEnumerable<HidDevice> devices,
        Func<HidDevice, string> physicalKeyFor,
        int? batteryRound,
        CancellationToken ct
    )
    {
        HidTransport2.CheckCancellation(ct);
        // Only known USB product IDs are kept; the key joins the physical key with the product ID
        // as four hex digits, so "abc" with 0x0321 becomes "abc:0321", compared
        // case-insensitively.
        var groups = devices
            .Where(static device =>
                KnownDevices.IsVendorPid(device.VendorID, device.ProductID) && DeviceScanner.IsUsbDevice(device)
            )
            .GroupBy(device => $"{physicalKeyFor(device)}:{device.ProductID:x4}", StringComparer.OrdinalIgnoreCase)
            .ToArray();
        var presentDeviceIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var group in groups)
        {
            var interfaces = new List<InterfaceInfo>();
            // Sorting by path keeps the interface order the same from one poll to the next.
            foreach (var hidDevice in group.OrderBy(static device => device.DevicePath, StringComparer.OrdinalIgnoreCase))
            {
                HidTransport2.CheckCancellation(ct);
                try
                {
                    interfaces.AddRange(selectInterfaces(hidDevice));
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    Logger.Log(
                        $"Keychron QMK enumeration failed for {hidDevice.DevicePath}: {ex.Message}",
                        Name
                    );
                }
            }

            // Every device in a group has the same product ID, since it is part of the group key.
            var productId = (ushort)group.First().ProductID;
            var model = KnownDevices.FindModel(productId);
            // The keyboard role covers unknown models too (FindModel returning null);
            // trackball-protocol interfaces are left out and the rest are sorted by Wire.
            if (model is not { Trackball: true })
            {
                var keyboardInterfaces = interfaces
                    .Where(static i => i.Wire != WireKind.TrackballLeProtocol)
                    .OrderBy(static i => i.Wire)
                    .ToList();
                UpdateGroup(
                    context,
                    group.Key,
                    productId,
                    DeviceRole.Keyboard,
                    keyboardInterfaces,
                    presentDeviceIds,
                    batteryRound,
                    ct
                );
            }

            // A product gets both roles when its model is not flagged as a trackball but
            // IsTrackballPid accepts it.
            if (KnownDevices.IsTrackballPid(productId))
            {
                var trackballInterfaces = interfaces
                    .Where(static i => i.Wire == WireKind.TrackballLeProtocol)
                    .ToList();
                UpdateGroup(
                    context,
                    group.Key,
                    productId,
                    DeviceRole.Trackball,
                    trackballInterfaces,
                    presentDeviceIds,
                    batteryRound,
                    ct
                );
            }
        }
        HidTransport2.CheckCancellation(ct);

        // Only IDs added to presentDeviceIds during this pass count as present.
        return context.RefreshSourceAsync(DeviceSource.Keychron, presentDeviceIds);
    }

    private void UpdateGroup(
        IBatteryProviderContext context,
        string physicalKey,
        ushort productId,
        string roleKey,
        List<InterfaceInfo> interfaces,
        HashSet<string> presentDeviceIds,
        int? batteryRound,
        CancellationToken ct
    )
    {
        HidTransport2.CheckCancellation(ct);
        // Only special-key product IDs match by hardware model, all others by vendor; the route
        // key for 0x0321 is "physical-hid:0321".
        var metadata = new DeviceRegistration
        {
            PluginId = Name,
            Source = DeviceSource.Keychron,
            PhysicalKey = physicalKey,
            VendorId = KeychronVendorId,
            ProductId = productId,
            RoleKey = roleKey,
            RouteKey = $"physical-hid:{productId:x4}",
            MatchType = KnownDevices.IsSpecialKeyPid(productId)
                ? MatchKind.HardwareModel
                : MatchKind.VendorOnly,
            AllowVidPidFallback = false,
            PromoteHistoricalIdentity = false
        };
        var hasSavedAssociation = context.TryResolveDevice(
            Name,
            physicalKey,
            roleKey,
            out var trustedCandidateId,
            out var legacyCandidateId
        );
        // With no interfaces and no saved association there is nothing to publish, and the role
        // stays out of presentDeviceIds.
        if (interfaces.Count == 0 && !hasSavedAssociation)
        {
            return;
        }
        CandidatePublisher.Publish(
            context,
            metadata,
            trustedCandidateId,
            legacyCandidateId
        );

        // During a scan, or when the saved device takes the round's level directly, the saved ID
        // is only marked present and no probe runs.
        if (batteryRound is not int round
            || (hasSavedAssociation
                && context.TryUpdateLevel(trustedCandidateId!, round))
        )
        {
            if (hasSavedAssociation)
            {
                presentDeviceIds.Add(trustedCandidateId!);
            }
            return;
        }

        var snapshot = DeviceProber2.ProbeDevices(
            interfaces,
            productId,
            clock,
            ct
        );
        HidTransport2.CheckCancellation(ct);
        var consequentialModel = snapshot.Model;
        // For physical key "abc", role "r" and model 0x0321 this gives "physical-hid:abc|r|0321",
        // and it is compared with the saved ID below.
        var currentModelKey = consequentialModel is null
            ? null
            : $"physical-hid:{physicalKey}|{roleKey}|{consequentialModel.Pid:x4}";

        if (hasSavedAssociation)
        {
            // If the probe rejects history or found a different model, the saved identity is
            // invalidated, removed and registered again; clearing hasSavedAssociation stops the
            // fallback at the end from marking the removed ID present.
            if (snapshot.RejectHistory
                || (currentModelKey is not null
                    && !StringComparer.OrdinalIgnoreCase.Equals(currentModelKey, trustedCandidateId))
            )
            {
                context.RegisterDevice(metadata with { InvalidateHistoricalIdentity = true });
                context.RemoveDevice(trustedCandidateId!);
                context.RegisterDevice(metadata);
                hasSavedAssociation = false;
            }
        }

        // A model and a battery reading are both needed. The candidate is registered, confirmed,
        // marked present and upserted with its percent and charging state, then the round is
        // reported.
        if (consequentialModel is not null && currentModelKey is not null && snapshot.Battery is { } battery)
        {
            // The model key is the model's product ID as four lowercase hex digits.
            var modelKey = consequentialModel.Pid.ToString("x4");
            context.RegisterDevice(metadata with
            {
                ModelKey = modelKey,
                CandidateDeviceId = currentModelKey,
                CandidateDisplayName = consequentialModel.Name
            });
            context.ApplyRegistry(new BatteryUpdate
            {
                PluginId = metadata.PluginId,
                Source = metadata.Source,
                PhysicalKey = physicalKey,
                RoleKey = roleKey,
                RouteKey = metadata.RouteKey,
                VendorId = metadata.VendorId,
                ProductId = productId,
                ModelKey = modelKey,
                DisplayName = consequentialModel.Name,
                ConfirmedDeviceId = currentModelKey,
                PromoteHistoricalIdentity = false
            });
            presentDeviceIds.Add(currentModelKey);

            context.UpsertDevice(
                consequentialModel.Name,
                currentModelKey,
                battery.Percent,
                DeviceInfo.FormatPhysicalName(roleKey),
                DeviceSource.Keychron,
                false,
                false,
                false,
                battery.Charging,
                false,
                null
            );
            context.NotifyBatteryLevel(currentModelKey, round);
            return;
        }

        // When the probe gave no usable reading, a surviving saved association stays present and
        // gets a flagged update; without one, nothing is marked present for this role.
        if (hasSavedAssociation)
        {
            presentDeviceIds.Add(trustedCandidateId!);
            BatteryStatusPublisher.PublishBatteryUpdateFlagged(
                context,
                legacyCandidateId!,
                trustedCandidateId!,
                DeviceSource.Keychron,
                DeviceInfo.FormatPhysicalName(roleKey)
            );
            context.NotifyBatteryLevel(trustedCandidateId!, round);
        }
    }
}
