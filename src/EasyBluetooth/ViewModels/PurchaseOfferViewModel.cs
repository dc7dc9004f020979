using App.Taskbar;
using CommunityToolkit.Mvvm.ComponentModel;
using EasyBluetooth.Models;
using Localization2;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;

namespace EasyBluetooth.ViewModels
{
    /// <summary>
    /// One purchasable offer (an exe product or a Store product). It starts unpaid and without a
    /// price; only the purchase view model sets ownership, from a verified entitlement snapshot.
    /// </summary>
    public partial class PurchaseOfferViewModel : ObservableObject
    {
        private const string NoPrice = "--";

        public PurchaseOfferViewModel(PurchaseProduct product, string title, IReadOnlyList<string> featureLines, PurchaseOfferKind offerKind)
        {
            Product = product;
            Title = title;
            FeatureLines = featureLines;
            OfferKind = offerKind;
        }

        public PurchaseProduct Product { get; }
        public string Title { get; }
        public IReadOnlyList<string> FeatureLines { get; }
        public PurchaseOfferKind OfferKind { get; }
        public int ServerType => Product.ServerType;

        /// <summary>
        /// The Store add-on behind the offer; exe offers have none.
        /// </summary>
        public ReportKind? StoreProductKind => OfferKind switch
        {
            PurchaseOfferKind.StoreLegacyVip => ReportKind.Input,
            PurchaseOfferKind.StoreLegacyAddon24G => ReportKind.Output,
            PurchaseOfferKind.StorePro => ReportKind.Feature,
            _ => null
        };

        public string TitleIcon => OfferKind switch
        {
            PurchaseOfferKind.ExeAddon24G or PurchaseOfferKind.StoreLegacyAddon24G => "\uE88E",
            PurchaseOfferKind.StorePro => "\uE734",
            _ => "\uE735"
        };

        public FontFamily TitleIconFontFamily => new("Segoe Fluent Icons,Segoe MDL2 Assets");

        [ObservableProperty]
        private bool _isOwned;

        [ObservableProperty]
        private string _ownershipText = string.Empty;

        [ObservableProperty]
        private bool _priceLoaded;

        [ObservableProperty]
        private decimal _priceValue;

        [ObservableProperty]
        private string _priceText = NoPrice;

        [ObservableProperty]
        private string _originalPriceText = string.Empty;

        [ObservableProperty]
        private string _discountText = string.Empty;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(DiscountVisibility))]
        private bool _hasDiscount;

        [ObservableProperty]
        private string _unitPriceDesc = string.Empty;

        public Visibility DiscountVisibility => HasDiscount ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>
        /// A server quote: list price, discount and payable amount.
        /// </summary>
        public void SetQuote(PriceQuoteDto quote) =>
            SetAmounts(quote.ListPrice, quote.DiscountAmount, quote.PayableAmount);

        /// <summary>
        /// The order the server created fixes the amounts that are actually charged.
        /// </summary>
        public void SetOrderSnapshot(CreateOrderV2ResponseDto order) =>
            SetAmounts(order.ListPrice, order.DiscountAmount, order.PayableAmount);

        /// <summary>
        /// The Store formats its own price in the user's culture; the value is read back from that
        /// text where it parses, and there is no discount.
        /// </summary>
        public void SetStoreFormattedPrice(string formattedPrice)
        {
            PriceValue = decimal.TryParse(formattedPrice, System.Globalization.NumberStyles.Currency, System.Globalization.CultureInfo.CurrentCulture, out var value) ? value : 0m;
            PriceText = string.IsNullOrWhiteSpace(formattedPrice) ? NoPrice : formattedPrice;
            PriceLoaded = PriceText != NoPrice;
            OriginalPriceText = string.Empty;
            DiscountText = string.Empty;
            HasDiscount = false;
        }

        public void SetPriceUnavailable()
        {
            PriceLoaded = false;
            PriceValue = 0m;
            PriceText = NoPrice;
            OriginalPriceText = string.Empty;
            DiscountText = string.Empty;
            HasDiscount = false;
        }

        private void SetAmounts(decimal listPrice, decimal discount, decimal payable)
        {
            var display = PriceCalculator.FormatPrices(listPrice, discount, payable);
            PriceValue = payable;
            PriceText = display.PayableText;
            OriginalPriceText = display.ListPriceText;
            DiscountText = display.DiscountText;
            HasDiscount = display.HasDiscount;
            PriceLoaded = true;
        }
    }

    /// <summary>
    /// One column of the membership comparison page. The free column has no offer kind and so no
    /// action.
    /// </summary>
    public sealed class PurchaseComparisonTierViewModel
    {
        public string Title { get; init; } = string.Empty;
        public string Subtitle { get; init; } = string.Empty;
        public string PriceText { get; init; } = string.Empty;
        public string OwnershipText { get; init; } = string.Empty;
        public IReadOnlyList<string> FeatureLines { get; init; } = Array.Empty<string>();
        public int? ServerType { get; init; }
        public PurchaseOfferKind? OfferKind { get; init; }
        public bool IsOwned { get; init; }
        public string ActionText { get; init; } = string.Empty;

        public Visibility PriceVisibility => string.IsNullOrEmpty(PriceText) ? Visibility.Collapsed : Visibility.Visible;
        public Visibility OwnershipVisibility => string.IsNullOrEmpty(OwnershipText) ? Visibility.Collapsed : Visibility.Visible;
        public Visibility ActionVisibility => OfferKind.HasValue && !string.IsNullOrEmpty(ActionText) ? Visibility.Visible : Visibility.Collapsed;
        public bool IsActionEnabled => OfferKind.HasValue && !IsOwned;
    }
}
