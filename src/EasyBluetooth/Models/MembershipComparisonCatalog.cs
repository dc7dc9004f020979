/*
 * Holds the fixed, ordered list of benefits for the membership comparison, grouped into free, VIP
 * and 2.4G add-on rows.
 */
using System.Collections.Generic;

namespace EasyBluetooth.Models;

public static class MembershipComparisonCatalog
{
    /// <summary>
    /// Each row is true for exactly one tier, so a benefit shows only under the tier that first
    /// brings it. The VIP rows begin with AllFreeFeatures instead of repeating the nine free rows,
    /// and the add-on has two rows of its own.
    /// </summary>
    public static IReadOnlyList<MembershipComparisonBenefit> Benefits { get; } =
    [
        new("Realtime", true, false, false),
        new("TrayBattery", true, false, false),
        new("LowBatteryToast", true, false, false),
        new("ClassicTheme", true, false, false),
        new("Startup", true, false, false),
        new("BasicHistory", true, false, false),
        new("BasicVoice", true, false, false),
        new("FirstDeviceApi", true, false, false),
        new("FirstDeviceIntegrations", true, false, false),

        new("AllFreeFeatures", false, true, false),
        new("Widget", false, true, false),
        new("PremiumThemes", false, true, false),
        new("PremiumSkinCharging", false, true, false),
        new("AllVisibleApi", false, true, false),
        new("AllVisibleIntegrations", false, true, false),
        new("TrayCustomization", false, true, false),
        new("AdvancedVoice", false, true, false),
        new("AdvancedHistory", false, true, false),
        new("CustomUiFont", false, true, false),
        new("PrioritySupport", false, true, false),

        new("SupportedBrands", false, false, true),
        new("MultiDeviceAndPluginMemory", false, false, true)
    ];
}
