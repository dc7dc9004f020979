/*
 * Runs DeviceControlService over the real model catalog with one fake control that supports a
 * single polling-rate option for one model. A device is bound to a catalog entry with
 * SetSelectedModel, and GetSnapshot then reports the recognition and the features.
 * ReadFeatureAsync and ApplyFeatureAsync reach the control only when the device has a model and
 * the control offers the feature. A VID/PID conflict with the chosen model must also be allowed.
 * Stored model choices live in AppSettings, which each test instance resets and later restores.
 */
using App.Controls;
using Core;
using EasyBluetooth.Models;
using EasyBluetooth.Services;
using Xunit;

namespace Program.Tests.Windows;

/// <summary>
/// Shares a collection with other tests that change app-wide settings, so they do not run at the
/// same time.
/// </summary>
[Collection("App service state")]
public class DeviceControlServiceTests : IDisposable
{
    /// <summary>
    /// Captured per instance; xUnit builds one instance per test, so every test starts from "{}"
    /// and Dispose puts the old value back.
    /// </summary>
    private readonly string _savedSelections = AppSettings.DeviceModelSelectionsJson;

    // The stored model choices start as an empty map (the store's own default is a hidden string here).
    public DeviceControlServiceTests() => AppSettings.DeviceModelSelectionsJson = "{}";

    public void Dispose() => AppSettings.DeviceModelSelectionsJson = _savedSelections;

    /// <summary>A device control double: one supported option feature for one model; it records what it was asked.</summary>
    private sealed class FakeControl(string modelId) : DeviceControlBase, IDeviceControlProvider
    {
        public List<(DeviceControlFeatureId Feature, object? Value)> Applied { get; } = [];
        public List<DeviceControlFeatureId> Read { get; } = [];

        /// <summary>
        /// Supports only the model it was built for.
        /// </summary>
        public bool IsSupportedMouse(DeviceModelCatalogEntry entry) => entry.ModelId == modelId;

        /// <summary>
        /// Its one feature is polling rate, marked supported, with option input; any other model
        /// gets an empty list.
        /// </summary>
        public IReadOnlyList<DeviceControlFeatureState> GetFeatureStates(DeviceModel model, DeviceModelCatalogEntry entry) =>
            IsSupportedMouse(entry)
                ? [new DeviceControlFeatureState
                {
                    Definition = new DeviceControlFeatureDefinition { FeatureId = DeviceControlFeatureId.PollingRate, Name = "rate" },
                    Status = DeviceControlSupportStatus.Supported,
                    Input = new DeviceControlInputDefinition { Kind = DeviceControlInputKind.Option }
                }]
                : [];

        public Task<DpiControlResult> ApplyFeatureAsync(DeviceModel model, DeviceModelCatalogEntry entry, DeviceControlFeatureId featureId, object value, CancellationToken cancellationToken)
        {
            Applied.Add((featureId, value));
            // The confirmed value is the applied text read as a number, so "125" confirms 125.
            return Task.FromResult(new DpiControlResult { Success = true, ConfirmedValue = int.Parse((string)value), Message = "applied" });
        }

        /// <summary>
        /// The service's ReadFeatureAsync arrives here, as the Read list in the tests shows; it
        /// always confirms 250.
        /// </summary>
        public Task<DpiControlResult> SetFeatureAsync(DeviceModel model, DeviceModelCatalogEntry entry, DeviceControlFeatureId featureId, CancellationToken cancellationToken)
        {
            Read.Add(featureId);
            return Task.FromResult(new DpiControlResult { Success = true, ConfirmedValue = 250, Message = "read" });
        }
    }

    private static readonly DeviceModelCatalog Catalog = new();

    private static (DeviceControlService Service, FakeControl Control, DeviceModelCatalogEntry Entry) Create()
    {
        // Takes the first mouse entry that has both a VID and a PID, so that the mismatch test can
        // build a conflicting id.
        var entry = Catalog.Entries.First(e => e.VendorId != null && e.ProductId != null && e.DeviceType == DeviceType.Mouse);
        var control = new FakeControl(entry.ModelId);
        return (new DeviceControlService(Catalog, new DeviceConfigManager(Catalog), [control]), control, entry);
    }

    /// <summary>
    /// Each test passes a fresh GUID id, so model choices made in other tests never apply.
    /// </summary>
    private static DeviceModel NewDevice(string id) => new() { DeviceId = id, Name = "Test device " + id, Source = DeviceSource.Unknown };

    [Fact]
    public async Task SelectedModelsFeaturesAreReadAndAppliedThroughItsControl()
    {
        var (service, control, entry) = Create();
        var device = NewDevice($"test-{Guid.NewGuid():N}");
        // Binding the model makes the control's one feature appear in the snapshot.
        service.SetSelectedModel(device, entry);

        var snapshot = service.GetSnapshot(device);
        Assert.Equal(entry.ModelId, snapshot.Recognition.SelectedEntry?.ModelId);
        Assert.Equal(DeviceControlFeatureId.PollingRate, Assert.Single(snapshot.Features).Definition.FeatureId);

        var read = await service.ReadFeatureAsync(device, DeviceControlFeatureId.PollingRate);
        var applied = await service.ApplyFeatureAsync(device, DeviceControlFeatureId.PollingRate, "125", allowMismatch: false);

        Assert.Equal(250, read.ConfirmedValue);
        Assert.Equal(125, applied.ConfirmedValue);
        Assert.Equal([DeviceControlFeatureId.PollingRate], control.Read);
        Assert.Equal((DeviceControlFeatureId.PollingRate, (object?)"125"), Assert.Single(control.Applied));
    }

    [Fact]
    public async Task NothingReachesTheDeviceWithoutABoundModelOrForAFeatureTheControlLacks()
    {
        var (service, control, entry) = Create();
        var unbound = NewDevice($"test-{Guid.NewGuid():N}");
        // With no bound model the apply fails, even when a mismatch is allowed.
        Assert.False((await service.ApplyFeatureAsync(unbound, DeviceControlFeatureId.PollingRate, "125", true)).Success);

        var bound = NewDevice($"test-{Guid.NewGuid():N}");
        service.SetSelectedModel(bound, entry);
        // DpiStage is not among the control's features, so read and apply both fail without
        // reaching the control.
        Assert.False((await service.ApplyFeatureAsync(bound, DeviceControlFeatureId.DpiStage, "800", true)).Success);
        Assert.False((await service.ReadFeatureAsync(bound, DeviceControlFeatureId.DpiStage)).Success);
        Assert.Empty(control.Applied);
        Assert.Empty(control.Read);
    }

    [Fact]
    public async Task ManualModelThatContradictsTheVidPidIsWrittenOnlyAfterConfirmation()
    {
        var (service, control, entry) = Create();
        // XOR with 0x1111 changes both bytes of the vendor id, giving a VID that cannot match the
        // entry while the PID still does.
        ushort otherVid = (ushort)(entry.VendorId!.Value ^ 0x1111);
        // The id follows the HID\VID_xxxx&PID_xxxx form that the mismatch flag is judged from.
        var device = NewDevice($"HID\\VID_{otherVid:X4}&PID_{entry.ProductId:X4}\\{Guid.NewGuid():N}");
        service.SetSelectedModel(device, entry);
        Assert.True(service.GetSnapshot(device).Recognition.ManualSelectionVidPidMismatch);

        // The conflicting manual choice blocks writes until allowMismatch is true.
        Assert.False((await service.ApplyFeatureAsync(device, DeviceControlFeatureId.PollingRate, "125", allowMismatch: false)).Success);
        Assert.Empty(control.Applied);
        Assert.True((await service.ApplyFeatureAsync(device, DeviceControlFeatureId.PollingRate, "125", allowMismatch: true)).Success);
        Assert.Single(control.Applied);
    }

    [Fact]
    public void ModelWithoutAControlListsItsTypesFeaturesAsNotAdapted()
    {
        var (service, _, entry) = Create();
        // The fake control does not support this second mouse model, so its mouse features are
        // listed as NotAdapted, with DpiStage among them.
        var other = Catalog.Entries.First(e => e.DeviceType == DeviceType.Mouse && e.ModelId != entry.ModelId);
        var device = NewDevice($"test-{Guid.NewGuid():N}");
        service.SetSelectedModel(device, other);

        var features = service.GetSnapshot(device).Features;
        Assert.NotEmpty(features);
        Assert.All(features, f => Assert.Equal(DeviceControlSupportStatus.NotAdapted, f.Status));
        Assert.Contains(features, f => f.Definition.FeatureId == DeviceControlFeatureId.DpiStage);
    }
}
