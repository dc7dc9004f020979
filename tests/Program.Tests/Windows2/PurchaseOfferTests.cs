/*
 * Checks the purchase offer view model's price states, which Store product each offer kind maps
 * to, the price tier for packaged and unpackaged builds, and when a comparison tier's action is
 * shown and enabled. A price moves from unloaded ("--") to loaded through a server quote, an order
 * snapshot or a Store-formatted string, and back through SetPriceUnavailable. A loaded quote still
 * leaves the offer unowned.
 */
using App.Taskbar;
using EasyBluetooth.Models;
using EasyBluetooth.ViewModels;
using Localization2;
using Microsoft.UI.Xaml;
using Xunit;

namespace Program.Tests.Windows2;

public class PurchaseOfferTests
{
    /// <summary>
    /// Both add-on kinds get the Addon24G product, and every other kind gets Vip.
    /// </summary>
    private static PurchaseOfferViewModel Offer(PurchaseOfferKind kind) =>
        new(kind is PurchaseOfferKind.ExeAddon24G or PurchaseOfferKind.StoreLegacyAddon24G ? PurchaseProduct.Addon24G() : PurchaseProduct.Vip(),
            "title", new[] { "feature" }, kind);

    [Fact]
    public void QuoteLoadsPriceButLeavesOfferUnpaid()
    {
        var offer = Offer(PurchaseOfferKind.ExeVip);
        Assert.False(offer.IsOwned);
        Assert.False(offer.PriceLoaded);
        Assert.Equal("--", offer.PriceText);

        // Payable 25 out of a list price of 30 with 5 off. PriceText shows the payable amount,
        // OriginalPriceText the list price, and the non-zero discount makes the discount visible.
        offer.SetQuote(new PriceQuoteDto { ServerType = 1, Duration = -1, ListPrice = 30m, DiscountAmount = 5m, PayableAmount = 25m });

        Assert.True(offer.PriceLoaded);
        Assert.Equal(25m, offer.PriceValue);
        Assert.Equal("￥25", offer.PriceText);
        Assert.Equal("￥30", offer.OriginalPriceText);
        Assert.Equal(Visibility.Visible, offer.DiscountVisibility);
        Assert.False(offer.IsOwned);
        Assert.Equal(1, offer.ServerType);
    }

    [Fact]
    public void UnavailablePriceClearsAnEarlierQuoteAndDiscount()
    {
        var offer = Offer(PurchaseOfferKind.ExeAddon24G);
        // A zero discount keeps the discount collapsed, yet the snapshot still counts as a loaded
        // price.
        offer.SetOrderSnapshot(new CreateOrderV2ResponseDto { ListPrice = 20m, DiscountAmount = 0m, PayableAmount = 20m });
        Assert.Equal(Visibility.Collapsed, offer.DiscountVisibility);
        Assert.True(offer.PriceLoaded);

        offer.SetPriceUnavailable();

        Assert.False(offer.PriceLoaded);
        Assert.Equal(0m, offer.PriceValue);
        Assert.Equal("--", offer.PriceText);
        // ServerType survives the clear and stays 2 for the add-on offer.
        Assert.Equal(2, offer.ServerType);
    }

    [Fact]
    public void StoreOffersMapToTheirStoreProductAndABlankStorePriceIsNotLoaded()
    {
        // The three Store kinds each map to a different report kind, and the exe VIP offer maps to
        // none.
        Assert.Equal(ReportKind.Input, Offer(PurchaseOfferKind.StoreLegacyVip).StoreProductKind);
        Assert.Equal(ReportKind.Output, Offer(PurchaseOfferKind.StoreLegacyAddon24G).StoreProductKind);
        Assert.Equal(ReportKind.Feature, Offer(PurchaseOfferKind.StorePro).StoreProductKind);
        Assert.Null(Offer(PurchaseOfferKind.ExeVip).StoreProductKind);

        var offer = Offer(PurchaseOfferKind.StorePro);
        // An empty Store price string leaves the price unloaded, while a non-empty one is shown as
        // given.
        offer.SetStoreFormattedPrice("");
        Assert.False(offer.PriceLoaded);
        offer.SetStoreFormattedPrice("$9.99");
        Assert.True(offer.PriceLoaded);
        Assert.Equal("$9.99", offer.PriceText);
    }

    [Fact]
    public void OnlyThePackagedBuildTakesTheStorePricePath()
    {
        // The Store tier comes back for true and not for false.
        Assert.Equal(PriceTier.MicrosoftStore, PriceCalculator.ResolveTier(true));
        Assert.NotEqual(PriceTier.MicrosoftStore, PriceCalculator.ResolveTier(false));
    }

    [Fact]
    public void ComparisonTierActionFollowsOfferKindAndOwnership()
    {
        // With no OfferKind, neither action nor price is shown and the action is disabled. An
        // owned offer shows its action but disables it, and an unowned offer with action text is
        // enabled.
        var free = new PurchaseComparisonTierViewModel { Title = "free", FeatureLines = new[] { "a" } };
        Assert.Equal(Visibility.Collapsed, free.ActionVisibility);
        Assert.Equal(Visibility.Collapsed, free.PriceVisibility);
        Assert.False(free.IsActionEnabled);

        var owned = new PurchaseComparisonTierViewModel { OfferKind = PurchaseOfferKind.ExeVip, ActionText = "owned", IsOwned = true, PriceText = "￥30" };
        Assert.Equal(Visibility.Visible, owned.ActionVisibility);
        Assert.False(owned.IsActionEnabled);

        var open = new PurchaseComparisonTierViewModel { OfferKind = PurchaseOfferKind.ExeAddon24G, ActionText = "buy" };
        Assert.True(open.IsActionEnabled);
    }
}
