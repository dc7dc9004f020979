/*
 * Immutable value records for battery readings, their timestamped observations from an address,
 * and device identities.
 */
using System;

namespace App.Codecs;

/// <summary>
/// ClassicAddress is optional and may be null.
/// </summary>
internal readonly record struct BatteryReport2(
    int Battery,
    bool ChargingBit,
    ulong? ClassicAddress
);

internal readonly record struct BatteryObservation(
    BatteryReport2 Report,
    ulong Address,
    bool IsPublicAddress,
    DateTimeOffset Timestamp
);

internal readonly record struct DeviceIdentity2(
    ulong Address,
    string DeviceId,
    string? ContainerId
);
