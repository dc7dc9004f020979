/*
 * Records for a found device (key, path, profile, feature length, transform factory) and for a
 * status snapshot with named battery levels.
 */
using System;
using System.Collections.Generic;
using System.IO;
using App.Devices;

namespace App.Codecs;

internal sealed record DeviceDescriptor(
    string PhysicalKey,
    string Path,
    DeviceProfile2 Model,
    int FeatureLength,
    Func<IBlockTransform> Open);

internal sealed record DeviceStatus(
    bool? Connected,
    IReadOnlyDictionary<string, BatteryLevel> Batteries,
    TwsBattery? Tws = null);
