/*
 * Maps where a purchase flow starts to the page it opens and the product it preselects, and picks
 * the header's upgrade prompt from what the user already owns.
 */
namespace EasyBluetooth.Models;

public readonly record struct PurchaseNavigationState(
    PurchasePage Page,
    int? SelectedServerType);

public static class PurchaseNavigation
{
    public const int VipServerType = 1;
    public const int Addon24GServerType = 2;

    public static PurchaseNavigationState Resolve(PurchaseEntryPoint entryPoint)
    {
        // Any entry point not listed here, including an undefined enum value, falls back to the
        // VIP offer, the same as VipFeature.
        return entryPoint switch
        {
            PurchaseEntryPoint.GeneralComparison => new PurchaseNavigationState(PurchasePage.Comparison, null),
            PurchaseEntryPoint.Addon24G => new PurchaseNavigationState(PurchasePage.Offers, Addon24GServerType),
            PurchaseEntryPoint.VipFeature => new PurchaseNavigationState(PurchasePage.Offers, VipServerType),
            _ => new PurchaseNavigationState(PurchasePage.Offers, VipServerType)
        };
    }

    public static HeaderUpgradeAction GetHeaderUpgradeAction(bool vipOwned, bool addon24GOwned)
    {
        // If VIP is owned without the add-on, this gives Addon24GOffer, and if both are owned it
        // gives Hidden. Without VIP, the add-on flag is ignored and the VIP comparison is shown.
        if (vipOwned)
        {
            return addon24GOwned ? HeaderUpgradeAction.Hidden : HeaderUpgradeAction.Addon24GOffer;
        }

        return HeaderUpgradeAction.VipComparison;
    }
}
