namespace Devices;

/// <summary>Matched internal device profile.</summary>
internal sealed record DeviceModel2(
    int DeviceType,
    string Code,
    string Key,
    string Name,
    bool Hid = true,
    bool LegacyService = false,
    bool RequiresCodeEvidence = false);
