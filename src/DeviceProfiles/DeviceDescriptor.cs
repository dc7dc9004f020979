/*
 * Positional record grouping a device's two pids, family, role, source identifiers, driver name
 * and endpoint array.
 */
using App.Battery.Protocol;

namespace DeviceProfiles;

internal sealed record DeviceDescriptor(
    ushort BodyPid,
    ushort ReceiverPid,
    DeviceFamily Family,
    DeviceRole2 Role,
    int SourceProductId,
    string? SourceSha256,
    string? OfficialDriver,
    EndpointDescriptor[] Endpoints);
