/*
 * Value record per endpoint; compatibility and interface number default to null.
 */
namespace DeviceProfiles;

internal readonly record struct EndpointDescriptor(
    ushort Pid,
    bool Wired,
    byte? TransactionDomain,
    string? Compatibility = null,
    int? InterfaceNumber = null);
