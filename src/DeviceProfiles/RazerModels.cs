using Localization;

namespace DeviceProfiles;

/// <summary>Model values under which the dock (0x1532/0x00A4) is registered and shown.</summary>
internal static class RazerModels
{
    private const ushort DockProductId = 0x00A4;

    public const string ControllerModelKey = "razer-mouse-dock-pro";

    public static string ControllerModelName => ProductCatalog.TransactionTable[DockProductId].Name;

    public static string ChargingStatus => StringTable.ChargingStatus();
}

/// <summary>The plugin that creates the dock's battery provider.</summary>
internal static class EmbeddedResource
{
    public static string PluginId => Plugins3.MousePlugin.PluginInfo.Id;
}
