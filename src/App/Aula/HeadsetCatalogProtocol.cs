using System;
using System.Collections.Generic;
using Localization;

namespace App.Aula;

/// <summary>
/// The catalogued headset with an EQ control (the Headphones entry 0x3329/0x4B28) and the HID
/// interface its EQ presets are written to.
/// </summary>
internal static class HeadsetCatalogProtocol
{
    private const int VendorId = 0x3329;
    private const int ProductId = 0x4B28;

    /// <summary>
    /// One entry per preset, in preset order (preset n is entry n-1); the presets carry no names, so
    /// each shows its number.
    /// </summary>
    public static IReadOnlyList<string> PresetNames { get; } = ["1", "2", "3", "4", "5", "6"];

    public static bool IsSupported(int vid, int pid) => vid == VendorId && pid == ProductId;

    /// <summary>
    /// The EQ interface is one interface of the composite device that both takes output reports
    /// (the preset write) and sends input reports (the confirmation).
    /// </summary>
    public static bool HasDeviceInterfaceMarker(string? path, int inputLength, int outputLength)
    {
        return !string.IsNullOrEmpty(path)
            && path.Contains(StringTable.InterfaceMarker(), StringComparison.OrdinalIgnoreCase)
            && inputLength > 0
            && outputLength > 0;
    }
}
