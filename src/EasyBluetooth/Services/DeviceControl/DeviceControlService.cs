using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BluetoothPlugins;
using Core;
using EasyBluetooth.Models;

namespace EasyBluetooth.Services;

/// <summary>
/// Recognizes a device's model, lists the control features that model offers and reads or applies
/// them through the DeviceControlBase implementation that supports the model.
/// </summary>
public sealed class DeviceControlService
{
    /// <summary>
    /// The features each device type can have; a model whose controls are not implemented lists
    /// them as not adapted, so the user can contribute a capture.
    /// </summary>
    private static readonly Dictionary<DeviceType, (DeviceControlFeatureId Id, string Name)[]> TypeFeatures = new()
    {
        [DeviceType.Mouse] = [(DeviceControlFeatureId.DpiStage, "DPI 档位"), (DeviceControlFeatureId.PollingRate, "回报率"), (DeviceControlFeatureId.LightingMode, "灯效模式"), (DeviceControlFeatureId.SleepTimeout, "休眠时间")],
        [DeviceType.Keyboard] = [(DeviceControlFeatureId.KeyboardGameMode, "游戏模式"), (DeviceControlFeatureId.LightingMode, "灯效模式"), (DeviceControlFeatureId.SleepTimeout, "休眠时间")],
        [DeviceType.Headphones] = [(DeviceControlFeatureId.HeadsetEqPreset, "EQ 预设"), (DeviceControlFeatureId.Sidetone, "侧音")],
    };

    private readonly DeviceModelCatalog _catalog;
    private readonly DeviceConfigManager _configManager;
    private readonly IReadOnlyList<DeviceControlBase> _controls;

    // The Audeze EQ control (App/Audeze/AudezeEqPresetProvider.cs) is not in the build: its headset
    // EQ commands (OnboardMode) are not in the source tree (README).
    public DeviceControlService(DeviceModelCatalog catalog, DeviceConfigManager configManager)
        : this(catalog, configManager, [new MouseFeatureProvider()])
    {
    }

    internal DeviceControlService(DeviceModelCatalog catalog, DeviceConfigManager configManager, IReadOnlyList<DeviceControlBase> controls)
    {
        _catalog = catalog;
        _configManager = configManager;
        _controls = controls;
    }

    public DeviceControlSnapshot GetSnapshot(DeviceModel device)
    {
        var recognition = Recognize(device);
        var entry = recognition.SelectedEntry;
        var deviceType = entry?.DeviceType ?? DeviceModelCatalog.GetDeviceType(device);
        IReadOnlyList<DeviceControlFeatureState> features = entry == null
            ? []
            : _controls.Where(control => control.IsSupportedMouse(entry))
                .SelectMany(control => control.GetFeatureStates(device, entry))
                .ToList();
        if (features.Count == 0 && TypeFeatures.TryGetValue(deviceType, out var typeFeatures))
        {
            string model = entry?.DisplayName ?? "该型号";
            features = typeFeatures.Select(feature => new DeviceControlFeatureState
            {
                Definition = new DeviceControlFeatureDefinition { FeatureId = feature.Id, Name = feature.Name, DeviceType = deviceType },
                Status = DeviceControlSupportStatus.NotAdapted,
                StatusText = "未适配",
                DetailText = $"{model} 的“{feature.Name}”命令暂未接入。"
            }).ToList();
        }

        return new DeviceControlSnapshot
        {
            DeviceType = deviceType,
            Device = device,
            Recognition = recognition,
            Features = features
        };
    }

    /// <summary>
    /// Stores the user's model choice for the device; null goes back to automatic recognition.
    /// </summary>
    public void SetSelectedModel(DeviceModel device, DeviceModelCatalogEntry? entry)
    {
        _configManager.SaveCatalogEntry(device, entry);
    }

    /// <summary>
    /// The catalog entries the model picker offers: the device's candidates first, then the
    /// currently selected model, then (with showAll) every other entry without a match.
    /// </summary>
    public IReadOnlyList<(DeviceModelCatalogEntry Entry, DeviceModelMatch? Match)> SearchModels(DeviceModel device, string? selectedModelId, bool showAll)
    {
        var result = _catalog.FindMatches(device, includeFallback: true)
            .Select(match => (match.Entry, (DeviceModelMatch?)match))
            .ToList();
        var listed = new HashSet<string>(result.Select(item => item.Entry.ModelId), StringComparer.OrdinalIgnoreCase);
        var selected = _catalog.FindByModelId(selectedModelId);
        if (selected != null && listed.Add(selected.ModelId))
        {
            result.Add((selected, null));
        }

        if (showAll)
        {
            result.AddRange(_catalog.Entries.Where(entry => listed.Add(entry.ModelId)).Select(entry => (entry, (DeviceModelMatch?)null)));
        }

        return result;
    }

    /// <summary>
    /// Reads the feature's current value from the device, without writing.
    /// </summary>
    public async Task<DpiControlResult> ReadFeatureAsync(DeviceModel device, DeviceControlFeatureId featureId, CancellationToken cancellationToken = default)
    {
        var entry = Recognize(device).SelectedEntry;
        if (entry == null)
        {
            return DpiControlResult.CreateFailure("真实写入前必须绑定唯一设备型号。");
        }

        return FindControl(device, entry, featureId) is IDeviceControlProvider provider
            ? await provider.SetFeatureAsync(device, entry, featureId, cancellationToken).ConfigureAwait(false)
            : NotConnected(entry, featureId);
    }

    /// <summary>
    /// Writes a value. A manual model choice that contradicts the device's VID/PID is written to
    /// only when the caller confirmed it.
    /// </summary>
    public async Task<DpiControlResult> ApplyFeatureAsync(DeviceModel device, DeviceControlFeatureId featureId, object? value, bool allowMismatch, CancellationToken cancellationToken = default)
    {
        var recognition = Recognize(device);
        var entry = recognition.SelectedEntry;
        if (entry == null)
        {
            return DpiControlResult.CreateFailure("真实写入前必须绑定唯一设备型号。");
        }

        if (recognition.ManualSelectionVidPidMismatch && !allowMismatch)
        {
            return DpiControlResult.CreateFailure("手动选择型号与当前设备 VID/PID 证据不一致，请确认后再写入。");
        }

        var control = FindControl(device, entry, featureId);
        return control == null
            ? NotConnected(entry, featureId)
            : await control.ApplyFeatureAsync(device, entry, featureId, value!, cancellationToken).ConfigureAwait(false);
    }

    private DeviceModelRecognitionResult Recognize(DeviceModel device)
    {
        return _catalog.RecognizeDevice(device, _configManager.GetOrderedIds(device));
    }

    private DeviceControlBase? FindControl(DeviceModel device, DeviceModelCatalogEntry entry, DeviceControlFeatureId featureId)
    {
        return _controls.FirstOrDefault(control => control.IsSupportedMouse(entry)
            && control.GetFeatureStates(device, entry).Any(state => state.Definition.FeatureId == featureId
                && state.Status == DeviceControlSupportStatus.Supported));
    }

    private static DpiControlResult NotConnected(DeviceModelCatalogEntry entry, DeviceControlFeatureId featureId)
    {
        return DpiControlResult.CreateFailure($"{entry.DisplayName} 的“{featureId}”命令暂未接入。");
    }
}
