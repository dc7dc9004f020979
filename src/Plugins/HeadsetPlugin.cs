/*
 * Registers a plugin through a static manifest and a provider factory. Metadata hands the shared
 * Descriptor to PluginBase callers, and CreateBatteryProvider supplies BatteryProvider objects.
 * IsEnabled starts as true.
 */
using System;
using EasyBluetooth.Services.Providers;
using Localization;
using UsbCapture;

namespace Plugins;

public sealed class HeadsetPlugin : PluginBase
{
    /// <summary>
    /// An explicit implementation, so Metadata is reachable only through a PluginBase-typed
    /// reference.
    /// </summary>
    PluginManifest PluginBase.Metadata => Descriptor;

    public IBatteryProvider CreateBatteryProvider()
    {
        // A new provider is created on each call; nothing is cached or reused.
        return new BatteryProvider();
    }

    public bool IsEnabled { get; set; } = true;

    /// <summary>
    /// A single static instance, so every HeadsetPlugin returns this same object. Several
    /// SupportedDevices names are the same StringTable strings that PluginMatcher uses as device
    /// names.
    /// </summary>
    public static readonly PluginManifest Descriptor = new()
    {
        Id = StringTable.aEP(),
        BrandName = StringTable.bRy(),
        SearchKeywords = new[]
        {
            StringTable.sD(),
            StringTable.bRZ()
        },
        Version = new Version(1, 0, 0),
        Is24GPlugin = true,
        RequiresAuthorization = false,
        Description = StringTable.bRz(),
        DescriptionEn = StringTable.brA(),
        SupportedDevices = new[]
        {
            StringTable.aJJ(),
            StringTable.ajA(),
            StringTable.aJz(),
            StringTable.aja(),
            StringTable.aJW(),
            StringTable.aJu(),
            StringTable.bra(),
            StringTable.aJs(),
            StringTable.brB(),
            StringTable.aJy(),
            StringTable.aJH(),
            StringTable.aJV(),
            StringTable.aJL(),
            StringTable.aJl(),
            StringTable.aJq(),
            StringTable.aJr(),
            StringTable.aJo(),
            StringTable.aJK(),
            StringTable.aJg(),
            StringTable.aJG(),
            StringTable.aJn(),
            StringTable.aJm(),
            StringTable.ajB(),
            StringTable.ajb(),
            StringTable.aJZ(),
            StringTable.aJN(),
            StringTable.brb(),
            StringTable.brC(),
            StringTable.brc(),
            StringTable.brD(),
            StringTable.brd(),
            StringTable.brE(),
            StringTable.bre(),
            StringTable.brF(),
            StringTable.brf(),
            StringTable.ajc()
        }
    };
}
