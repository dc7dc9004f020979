using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using EasyBluetooth.Models;

namespace Core
{
    /// <summary>
    /// Asks whether to trim a file over the duration or size limit. Returning false lets the
    /// caller stop the operation.
    /// </summary>
    public delegate Task<bool> BatteryProbeDelegate(string reason, double duration, double maxDuration, long size, long maxSize);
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
        Task<HotkeyActionEventArgs?> ExecuteAsync(DeviceHotkeyBinding binding, CancellationToken cancellationToken);
    }
    public interface IDeviceControlProvider
    {
        Task<DpiControlResult> SetFeatureAsync(DeviceModel model, DeviceModelCatalogEntry entry, DeviceControlFeatureId featureId, CancellationToken cancellationToken);
    }
    internal enum GuideStep
    {
        Idle = 0,
        Invitation = 1,
        Search = 2,
        Return = 3,
        ThemeGuide = 4,
        ThemeSettings = 5,
        ThemeConfirmation = 6,
    }
    /// <summary>
    /// The stored answer to the plugin guide invitation; 0 means none is stored yet.
    /// </summary>
    internal enum PluginGuideInvitationState
    {
        Pending = 1,
        Handled = 2,
    }
}
