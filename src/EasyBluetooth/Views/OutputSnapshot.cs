using EasyBluetooth.Models;
using EasyBluetooth.Services;

namespace EasyBluetooth.Views;

/// <summary>
/// One output-device row as the Unified API settings window renders it.
/// </summary>
internal sealed record DeviceSnapshotItem2(ExportDeviceChoice Choice, string? ConnectionStatus, DeviceSource Source);

/// <summary>
/// What the Unified API settings window last rendered its output devices from: the selection
/// policy (mode and the tier's profile), the VIP tier, the language, the device rows and the
/// main-window order.
/// </summary>
internal sealed class OutputSnapshot
{
    private readonly bool _custom;
    private readonly ExportDeviceChoice[] _profile;
    private readonly bool _isVip;
    private readonly string _language;
    private readonly DeviceSnapshotItem2[] _devices;
    private readonly string[] _order;

    public OutputSnapshot(ExportDeviceSelectionState policy, bool isVip, string language, IEnumerable<DeviceSnapshotItem2> devices, IEnumerable<string> order)
    {
        _custom = policy.Custom;
        _profile = policy.GetProfile(isVip).ToArray();
        _isVip = isVip;
        _language = language;
        _devices = devices.ToArray();
        _order = order.ToArray();
    }

    public bool Matches(OutputSnapshot? other) => other != null
        && other._custom == _custom
        && other._isVip == _isVip
        && other._language == _language
        && other._profile.SequenceEqual(_profile)
        && other._devices.SequenceEqual(_devices)
        && other._order.SequenceEqual(_order);
}
