/*
 * A top-level status payload of device snapshots, whose Devices list starts as an empty array
 * rather than null.
 */
using System;
using System.Collections.Generic;

namespace EasyBluetooth.Models;

public sealed class UnifiedApiStatusPayload
{
    public int SchemaVersion { get; init; }
    public DateTimeOffset GeneratedAtUtc { get; init; }
    public string AppVersion { get; init; } = string.Empty;
    public IReadOnlyList<UnifiedApiDeviceSnapshot> Devices { get; init; } = Array.Empty<UnifiedApiDeviceSnapshot>();
}
