/*
 * Registers the plugin with the host by supplying fixed manifest metadata and a factory for the
 * battery provider.
 */
using System;
using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using Devices2;
using EasyBluetooth.Models;
using EasyBluetooth.Services;
using EasyBluetooth.Services.Providers;
using UsbCapture;

namespace HidBattery;

public sealed class DradetecPlugin : PluginBase
{
    /// <summary>
    /// Флаг включения/выключения плагина (по умолчанию true).
    /// </summary>
    public bool IsEnabled { get; set; } = true;

    PluginManifest PluginBase.Metadata => DefaultMetadata;

    /// <summary>
    /// One shared static manifest; the Metadata property returns this same instance each time.
    /// </summary>
    public static readonly PluginManifest DefaultMetadata = new()
    {
        Id = ReportProtocol.PluginKey,
        BrandName = ReportProtocol.DeviceDisplayName,
        DeviceSource = DeviceSource.Dradetec,
        Version = new Version(1, 0, 0),
        Is24GPlugin = true,
        RequiresAuthorization = false,
        Description = "Dradetec 2.4G wireless gaming keyboard battery support",
        DescriptionEn = "Dradetec 2.4G wireless gaming keyboard battery support",
        SupportedDevices =
        [
            "DRADETEC SHADOW FF00 9 70",
        ],
        SearchKeywords = ["Dradetec"],
        Author = "dalvaza"
    };

    /// <summary>
    /// Each call builds a new provider, so callers do not share provider state.
    /// </summary>
    public IBatteryProvider CreateBatteryProvider() => new DarmoSharkBatteryProvider();
}
