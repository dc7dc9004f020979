/*
 * The two methods share no state. TryReadDeviceId pulls a device ID out of a raw report.
 * PublishIdentity registers an exact-match device with the provider context and then drops the ID
 * passed as previousId.
 */
using System;
using System.Buffers.Binary;
using EasyBluetooth.Models;
using EasyBluetooth.Services.Providers;

namespace BatteryProtocol;

internal static class BatteryReportReader
{
    private const byte DeviceIdReportId = 0x8F;

    /// <summary>
    /// 从 0x8F 报文中读取小端序的设备 ID；0 与全 FF 视为无效
    /// </summary>
    internal static bool TryReadDeviceId(ReadOnlySpan<byte> report, out uint deviceId)
    {
        deviceId = 0u;
        // The report needs the report-ID byte followed by four ID bytes, e.g. the report ID
        // followed by 01 00 00 00 yields 1.
        if (report.Length < 5 || report[0] != DeviceIdReportId)
        {
            return false;
        }

        deviceId = BinaryPrimitives.ReadUInt32LittleEndian(report.Slice(1, 4));
        // On the rejected values 0 and uint.MaxValue the out parameter still holds the value that
        // was read, so callers must check the return value.
        return deviceId != 0u && deviceId != uint.MaxValue;
    }

    /// <summary>
    /// 登记设备身份，并移除旧的设备 ID
    /// </summary>
    internal static void PublishIdentity(
        IBatteryProviderContext context,
        string pluginId,
        DeviceSource source,
        string physicalKey,
        ushort vendorId,
        ushort productId,
        string routeKey,
        string roleKey,
        string previousId)
    {
        context.RegisterDevice(new DeviceRegistration
        {
            PluginId = pluginId,
            Source = source,
            PhysicalKey = physicalKey,
            VendorId = vendorId,
            ProductId = productId,
            RouteKey = routeKey,
            RoleKey = roleKey,
            MatchType = MatchKind.Exact,
            InvalidateHistoricalIdentity = true,
            AllowVidPidFallback = false
        });

        // Registration runs before removal, so the new identity exists before the old one is
        // dropped; a null or empty previousId skips removal.
        if (!string.IsNullOrEmpty(previousId))
        {
            context.RemoveDevice(previousId);
        }
    }
}
