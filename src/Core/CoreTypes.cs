using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using EasyBluetooth.Models;

namespace Core
{
    /// <summary>
    /// Progress callback. Returning false lets the caller stop the operation.
    /// </summary>
    public delegate Task<bool> BatteryProbeDelegate(string stage, double progress, double duration, long processedBytes, long totalBytes);
    public interface IPortReader
    {
        /// <summary>
        /// Try pattern: count is valid only when true is returned.
        /// </summary>
        bool TryReadCount(out uint count);
    }
    public interface DeviceControlBase
    {
        bool IsSupportedMouse(DeviceModelCatalogEntry entry);
        IReadOnlyList<DeviceControlFeatureState> GetFeatureStates(DeviceModel model, DeviceModelCatalogEntry entry);
        /// <summary>
        /// Applies one feature value. The value is boxed, so its type must match the feature's
        /// input kind.
        /// </summary>
        Task<DpiControlResult> ApplyFeatureAsync(DeviceModel model, DeviceModelCatalogEntry entry, DeviceControlFeatureId featureId, object value, CancellationToken cancellationToken);
    }
    public interface HotkeyActionBase
    {
        string ActionKey { get; }
        string ActionDisplayName { get; }
        string DefaultHotkey { get; }
        Task<HotkeyActionEventArgs> ExecuteAsync(DeviceHotkeyBinding binding, CancellationToken cancellationToken);
    }
    public interface IDeviceControlProvider
    {
        Task<DpiControlResult> SetFeatureAsync(DeviceModel model, DeviceModelCatalogEntry entry, DeviceControlFeatureId featureId, CancellationToken cancellationToken);
    }
    internal enum GuideStep
    {
        Welcome = 0,
        SelectDevice = 1,
        SelectPlugin = 2,
        Theme = 3,
        Confirm = 4,
        Finished = 5,
    }
}
