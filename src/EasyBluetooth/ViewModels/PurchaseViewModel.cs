/*
 * Runs the state behind the purchase window, with one path for each way the app is distributed.
 * When PackageDetector reports a packaged app, offers come from Microsoft Store ownership
 * snapshots and payment goes through the entitlement manager's Store purchase. Otherwise there are
 * two fixed offers: their prices and ownership come from the backend, an order is paid by scanning
 * a QR code, and the user then confirms it by hand. After Initialize, LoadAsync refreshes
 * entitlements and then prices, and the many derived properties are re-raised by explicit
 * OnPropertyChanged calls. In the unpackaged path, each auth change bumps a session generation,
 * and each async step checks the generation, user and a per-kind request counter before applying
 * results, so late replies from an older session or call are dropped.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EasyBluetooth.Models;
using EasyBluetooth.Services;
using Localization2;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Windows.Services.Store;
using WinRT.Interop;
using App.Controls;
using App.Taskbar;
using EntitlementState = Localization2.EntitlementState;

namespace EasyBluetooth.ViewModels
{
    public partial class PurchaseViewModel : ObservableObject, IDisposable
    {
        private readonly BackendClient _apiService;
        private readonly EntitlementManager _entitlementService;
        private readonly AddonEntitlementService _addonEntitlement;
        /// <summary>
        /// Captured on the thread that constructs the view model. OnAuthStateChanged queues its
        /// reset work on this queue, so that work runs here whichever thread raised the auth event.
        /// </summary>
        private readonly DispatcherQueue _dispatcher = DispatcherQueue.GetForCurrentThread();
        /// <summary>
        /// Shared token source for the unpackaged backend calls and the referral query.
        /// OnAuthStateChanged cancels it and replaces it with a new one, and Dispose cancels it, so
        /// calls still in flight from the old session end in OperationCanceledException, which the
        /// filtered catch clauses swallow silently.
        /// </summary>
        private CancellationTokenSource _requests = new();
        /// <summary>
        /// Incremented once per auth change. Async methods copy it before awaiting and compare the
        /// copy through IsCurrentSession afterwards, so a result that arrives after a sign-in or
        /// sign-out is discarded.
        /// </summary>
        private int _sessionGeneration;
        /// <summary>
        /// Each kind of request has its own counter. A call increments it and keeps its number, and
        /// only the call holding the latest number may apply results or clear loading flags. For
        /// example, if LoadExePricesAsync starts twice, the first call later sees _priceRequest
        /// equal to 2 rather than 1 and returns without touching state.
        /// </summary>
        private int _loadRequest;
        private int _priceRequest;
        private int _entitlementRequest;
        private int _referralRequest;
        /// <summary>
        /// True while the unpackaged LoadAsync is running. It counts as busy for IsPayButtonEnabled
        /// and CreateOrderAsync, and it hides the retry hint until the load finishes.
        /// </summary>
        private bool _refreshing;
        private bool _referralVisible;
        private bool _referralPaused;
        private bool _openReferralAfterLogin;
        private bool _disposed;
        /// <summary>
        /// The generation in which the last unpackaged ownership refresh succeeded. It starts at -1
        /// so that it cannot equal the initial generation 0, which keeps payment gated until a
        /// refresh has verified something.
        /// </summary>
        private int _verifiedGeneration = -1;
        private string? _currentOrderId;
        private PurchaseEntryPoint _entryPoint;
        /// <summary>
        /// Server types (1 or 2) whose ownership verification returned PowerState.Fast in the
        /// latest refresh. It is cleared when a refresh starts and when offers reset to anonymous,
        /// and it is checked both by the pay button and by CreateOrderAsync.
        /// </summary>
        private readonly HashSet<int> _verifiedProducts = new();
        private EntitlementState? _lastEntitlementSnapshot;
        /// <summary>
        /// Packaged path only. It becomes true when a snapshot is Verified with
        /// StoreOwnershipSchemaVersion of at least 1, and BuildStoreOffers forces it back to false
        /// for the ConnectionKind.Alpha scenario. Without it, Store prices are not queried and the
        /// pay button stays disabled.
        /// </summary>
        private bool _storeOwnershipReady;

        /// <summary>
        /// Raised after a Store purchase reports success (even when ownership has not synced yet)
        /// and after a backend order is confirmed paid. Dispose sets it to null.
        /// </summary>
        public event Action? OnPurchaseSuccess;

        /// <summary>
        /// Set by Initialize from the resolved entry point. Requested server type 2 gives the 2.4G
        /// add-on product, and anything else gives VIP.
        /// </summary>
        public EasyBluetooth.Models.PurchaseProduct Product { get; private set; } = EasyBluetooth.Models.PurchaseProduct.Vip();

        /// <summary>
        /// Together with IsQrCodeVisible, this picks which panel is shown. A visible QR code hides
        /// both the comparison page and the offers page, whatever CurrentPage holds.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(Step1Visibility))]
        [NotifyPropertyChangedFor(nameof(ComparisonVisibility))]
        private PurchasePage _currentPage;

        [ObservableProperty]
        private ObservableCollection<PurchaseOfferViewModel> _offers = new();

        [ObservableProperty]
        private ObservableCollection<PurchaseComparisonTierViewModel> _comparisonTiers = new();

        /// <summary>
        /// The toolkit-generated setter calls OnSelectedOfferChanged, which recomputes TotalPrice
        /// and re-raises the comparison and button state. Assigning the same reference again does
        /// not trigger it.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(SelectedProductTitle))]
        [NotifyPropertyChangedFor(nameof(IsPayButtonEnabled))]
        [NotifyPropertyChangedFor(nameof(PayButtonText))]
        [NotifyPropertyChangedFor(nameof(FormattedTotalPrice))]
        private PurchaseOfferViewModel? _selectedOffer;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(FormattedTotalPrice))]
        private decimal _totalPrice;

        [ObservableProperty]
        private string _qrUrl = "";

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(Step1Visibility))]
        [NotifyPropertyChangedFor(nameof(ComparisonVisibility))]
        [NotifyPropertyChangedFor(nameof(Step2Visibility))]
        private bool _isQrCodeVisible;

        /// <summary>
        /// Starts with the price-loading text. Initialize replaces it, and a blank value hides the
        /// status bar through HasStatusMessage.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HasStatusMessage))]
        [NotifyPropertyChangedFor(nameof(PurchaseStatusVisibility))]
        [NotifyPropertyChangedFor(nameof(PurchaseStatusSeverity))]
        private string _statusMessage = L("PurchaseWindow.Status.LoadingPrices", "正在获取价格...");

        /// <summary>
        /// Besides the properties listed here, the pay button also counts _refreshing as busy in
        /// the unpackaged path. Several methods set and clear this flag in try/finally blocks.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(LoadingBarVisibility))]
        [NotifyPropertyChangedFor(nameof(PayButtonVisibility))]
        [NotifyPropertyChangedFor(nameof(IsPayButtonEnabled))]
        [NotifyPropertyChangedFor(nameof(ExeRetryVisibility))]
        [NotifyPropertyChangedFor(nameof(PurchaseStatusSeverity))]
        private bool _isLoading;

        /// <summary>
        /// Subscribes to the static AuthService.AuthStateChanged event. The static event keeps this
        /// instance reachable until Dispose unsubscribes.
        /// </summary>
        public PurchaseViewModel(BackendClient apiService, EntitlementManager entitlementService, AddonEntitlementService addonEntitlement)
        {
            _apiService = apiService;
            _entitlementService = entitlementService;
            _addonEntitlement = addonEntitlement;
            AuthService.AuthStateChanged += OnAuthStateChanged;
        }

        /// <summary>
        /// Visible only on the comparison page while no QR code is shown. Step1Visibility applies
        /// the same rule to the offers page.
        /// </summary>
        public Visibility ComparisonVisibility =>
            IsQrCodeVisible || CurrentPage != PurchasePage.Comparison
                ? Visibility.Collapsed
                : Visibility.Visible;

        public Visibility Step1Visibility =>
            IsQrCodeVisible || CurrentPage != PurchasePage.Offers
                ? Visibility.Collapsed
                : Visibility.Visible;

        public Visibility Step2Visibility =>
            IsQrCodeVisible
                ? Visibility.Visible
                : Visibility.Collapsed;

        public Visibility LoadingBarVisibility =>
            IsLoading
                ? Visibility.Visible
                : Visibility.Collapsed;

        /// <summary>
        /// The rule differs by path. Packaged: the view model must be idle, the selected offer must
        /// have a loaded price and a Store product kind, Store ownership must be ready, and the
        /// offer must not be owned. Unpackaged: PriceCalculator.ShouldShowUpsell decides from the
        /// login state, the combined busy flag and the state of the selection.
        /// </summary>
        public bool IsPayButtonEnabled
        {
            get
            {
                if (PackageDetector.IsPackaged())
                {
                    return !IsLoading &&
                        SelectedOffer != null &&
                        SelectedOffer.PriceLoaded &&
                        (!PackageDetector.IsPackaged() || (_storeOwnershipReady && SelectedOffer.StoreProductKind.HasValue)) &&
                        !SelectedOffer.IsOwned;
                }
                // The last argument is true only when the latest entitlement refresh ran in the
                // current session generation and verified the selected offer's server type.
                return PriceCalculator.ShouldShowUpsell(
                    AuthService.IsLoggedIn,
                    IsLoading || _refreshing,
                    SelectedOffer != null,
                    SelectedOffer?.PriceLoaded ?? false,
                    SelectedOffer?.IsOwned ?? false,
                    SelectedOffer != null && _verifiedGeneration == _sessionGeneration && _verifiedProducts.Contains(SelectedOffer.ServerType));
            }
        }

        public Visibility PayButtonVisibility =>
            Visibility.Visible;

        public Visibility StoreRestoreVisibility =>
            PackageDetector.IsPackaged()
                ? Visibility.Visible
                : Visibility.Collapsed;

        /// <summary>
        /// Shows TotalPrice with two decimals, for example 29.9 as "¥ 29.90". It shows "--" while
        /// no offer is selected or the selected price is not loaded.
        /// </summary>
        public string FormattedTotalPrice =>
            SelectedOffer?.PriceLoaded == true
                ? $"¥ {TotalPrice:F2}"
                : "--";

        public Visibility AnonymousHintVisibility =>
            PackageDetector.IsPackaged() || AuthService.IsLoggedIn
                ? Visibility.Collapsed
                : Visibility.Visible;

        /// <summary>
        /// Shown only in the unpackaged path while idle, and only when some offer lacks a price, or
        /// when a logged-in user's selected offer is not yet among the verified products.
        /// </summary>
        public Visibility ExeRetryVisibility =>
            PackageDetector.IsPackaged() || IsLoading || _refreshing ||
            (!Offers.Any(offer => !offer.PriceLoaded) &&
             (!AuthService.IsLoggedIn || SelectedOffer == null || _verifiedProducts.Contains(SelectedOffer.ServerType)))
                ? Visibility.Collapsed
                : Visibility.Visible;

        public Visibility ReferralVisibility =>
            _referralVisible ? Visibility.Visible : Visibility.Collapsed;

        public bool HasStatusMessage =>
            !string.IsNullOrWhiteSpace(StatusMessage);

        public Visibility PurchaseStatusVisibility =>
            HasStatusMessage ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>
        /// The status bar turns to Warning whenever the retry hint is visible, so it depends on
        /// every input of ExeRetryVisibility.
        /// </summary>
        public InfoBarSeverity PurchaseStatusSeverity =>
            ExeRetryVisibility == Visibility.Visible ? InfoBarSeverity.Warning : InfoBarSeverity.Informational;

        public string ReferralDescription =>
            _referralPaused
                ? L("PurchaseWindow.Referral.Paused", "邀请活动已暂停，可查看历史记录与进度")
                : L("PurchaseWindow.Referral.Description", "符合条件的账号绑定好友邀请码可享首单优惠；邀请好友完成首次有效付费，达到活动条件可分别兑换 VIP 和 2.4G 扩展包。");

        public string SelectedProductTitle =>
            SelectedOffer?.Title ?? string.Empty;

        public IReadOnlyList<string> FreeComparisonBenefits =>
            GetComparisonBenefits(x => x.IncludedInFree);

        public IReadOnlyList<string> VipComparisonBenefits =>
            GetComparisonBenefits(x => x.IncludedInVip);

        public IReadOnlyList<string> Addon24GComparisonBenefits =>
            GetComparisonBenefits(x => x.IncludedInAddon24G);

        /// <summary>
        /// The comparison texts look offers up by server type, 1 for VIP and 2 for the 2.4G add-on.
        /// When no offer has that type they fall back to "--" or an empty string.
        /// </summary>
        public string VipComparisonPriceText => GetOffer(1)?.PriceText ?? "--";
        public string Addon24GComparisonPriceText => GetOffer(2)?.PriceText ?? "--";
        public string VipComparisonOwnershipText => GetOffer(1)?.OwnershipText ?? string.Empty;
        public string Addon24GComparisonOwnershipText => GetOffer(2)?.OwnershipText ?? string.Empty;
        public Visibility VipComparisonActionVisibility => GetOffer(1)?.IsOwned == true ? Visibility.Collapsed : Visibility.Visible;
        public Visibility Addon24GComparisonActionVisibility => GetOffer(2)?.IsOwned == true ? Visibility.Collapsed : Visibility.Visible;

        /// <summary>
        /// A packaged app or a logged-in user sees either the purchased label or pay-now, depending
        /// on the selection. An anonymous unpackaged user sees the login-and-buy label.
        /// </summary>
        public string PayButtonText
        {
            get
            {
                if (PackageDetector.IsPackaged() || AuthService.IsLoggedIn)
                {
                    return SelectedOffer?.IsOwned == true
                        ? L("PurchaseWindow.PayButton.Purchased", "已购买")
                        : L("PurchaseWindow.PayButton.PayNow", "立即支付");
                }

                return L("PurchaseWindow.PayButton.Login", "登录并购买");
            }
        }

        /// <summary>
        /// Sets up the window synchronously and fetches nothing; LoadAsync does the network work.
        /// The entry point resolves through PurchaseNavigation into a starting page and a requested
        /// server type. Offers are built before the comparison tiers and the selection because both
        /// read Offers. Any earlier order id and QR panel are cleared.
        /// </summary>
        public void Initialize(PurchaseEntryPoint entryPoint)
        {
            _entryPoint = entryPoint;
            var state = PurchaseNavigation.Resolve(entryPoint);
            Product = state.SelectedServerType == 2
                ? EasyBluetooth.Models.PurchaseProduct.Addon24G()
                : EasyBluetooth.Models.PurchaseProduct.Vip();
            // The packaged path builds offers from the entitlement manager's current snapshot, so
            // the list reflects the last known ownership before LoadAsync refreshes it.
            if (PackageDetector.IsPackaged())
                BuildStoreOffers(_entitlementService.CurrentSnapshot);
            else
                EnsureOffersInitialized();
            RefreshComparisonTiers();
            _currentOrderId = null;
            IsQrCodeVisible = false;
            CurrentPage = state.Page;
            // Selection is resolved last so that ResolveInitialSelection sees the offers just
            // built. Setting it also recomputes TotalPrice through OnSelectedOfferChanged.
            SelectedOffer = ResolveInitialSelection(state.SelectedServerType);
            StatusMessage = L("PurchaseWindow.Status.Loading", "正在加载...");
        }

        public void Initialize(EasyBluetooth.Models.PurchaseProduct product)
        {
            // A null product or any server type other than 2 maps to the VIP entry point.
            Initialize(product?.ServerType == 2
                ? PurchaseEntryPoint.Addon24G
                : PurchaseEntryPoint.Vip);
        }

        [RelayCommand]
        public async Task LoadAsync()
        {
            if (_disposed)
            {
                return;
            }
            if (!PackageDetector.IsPackaged())
            {
                // Request number, generation, user id and login state are captured before any
                // await. IsCurrentSession and the request comparison use them afterwards to spot a
                // superseded load.
                var loadRequest = ++_loadRequest;
                var loadGeneration = _sessionGeneration;
                var loadUserId = AuthService.UserId;
                var wasLoggedIn = AuthService.IsLoggedIn;
                EnsureOffersInitialized();
                // The busy flag is raised and announced before the first await, so the pay button
                // disables immediately.
                _refreshing = true;
                OnPropertyChanged(nameof(IsPayButtonEnabled));
                OnPropertyChanged(nameof(ExeRetryVisibility));
                // The referral status is fetched without awaiting, alongside the load. It has its
                // own request counter and handles its own errors.
                _ = RefreshReferralStatusAsync();
                try
                {
                    // Logged-in users are verified first, so the price status written by
                    // LoadExePricesAsync can use the fresh _verifiedProducts. Anonymous users have
                    // ownership cleared instead.
                    if (wasLoggedIn) await RefreshEntitlementsAsync();
                    else ResetAnonymousOffers();
                    // If the session or the load request changed during the ownership refresh,
                    // this call skips the price load and leaves it to the newer call.
                    if (!IsCurrentSession(loadGeneration, loadUserId, wasLoggedIn) || loadRequest != _loadRequest) return;
                    await LoadPricesAsync();
                }
                finally
                {
                    // Only the latest load in the current session clears _refreshing. A superseded
                    // load leaves it alone; on an auth change OnAuthStateChanged has already reset
                    // it and started a new load.
                    if (IsCurrentSession(loadGeneration, loadUserId, wasLoggedIn) && loadRequest == _loadRequest)
                    {
                        _refreshing = false;
                        OnPropertyChanged(nameof(IsPayButtonEnabled));
                        OnPropertyChanged(nameof(ExeRetryVisibility));
                        OnPropertyChanged(nameof(PurchaseStatusSeverity));
                    }
                }
                return;
            }

            // In the packaged path this returns at once; the Store offers are built by
            // BuildStoreOffers inside RefreshEntitlementsAsync.
            EnsureOffersInitialized();
            Logger.Log($"[PurchaseVM] LoadAsync start, packaged={PackageDetector.IsPackaged()}, offers={Offers.Count}");
            await RefreshEntitlementsAsync();
            await LoadPricesAsync();
            Logger.Log("[PurchaseVM] LoadAsync done");
        }

        /// <summary>
        /// Selects by server type. If no offer has that type, it falls back to the Store Pro offer,
        /// then to the first unowned offer, and otherwise to null.
        /// </summary>
        public void SelectOffer(int serverType)
        {
            EnsureOffersInitialized();

            var offer = GetOffer(serverType);
            if (offer == null)
            {
                // Fallback for stale selection after product list changes.
                offer = Offers.FirstOrDefault(o => o.OfferKind == PurchaseOfferKind.StorePro) ??
                    Offers.FirstOrDefault(o => !o.IsOwned);
            }
            SelectedOffer = offer;
        }

        /// <summary>
        /// Selects by offer kind, with no fallback: a kind that is not in the list leaves nothing
        /// selected before the offers page opens.
        /// </summary>
        public void SelectOfferAndOpenOffers(EasyBluetooth.Models.PurchaseOfferKind offerKind)
        {
            SelectedOffer = Offers.FirstOrDefault(o => o.OfferKind == offerKind);
            OpenOffers();
        }

        [RelayCommand]
        public void OpenComparison()
        {
            IsQrCodeVisible = false;
            CurrentPage = PurchasePage.Comparison;
        }

        [RelayCommand]
        public void OpenOffers()
        {
            IsQrCodeVisible = false;
            CurrentPage = PurchasePage.Offers;
        }

        public void SelectOfferAndOpenOffers(int serverType)
        {
            SelectOffer(serverType);
            OpenOffers();
        }

        [RelayCommand]
        public async Task LoadPricesAsync()
        {
            if (_disposed)
            {
                return;
            }
            if (!PackageDetector.IsPackaged())
            {
                await LoadExePricesAsync();
                return;
            }
            IsLoading = true;
            try
            {
                StatusMessage = L("PurchaseWindow.Status.LoadingPrices", "正在获取价格...");
                Logger.Log($"[PurchaseVM] LoadPricesAsync start, packaged={PackageDetector.IsPackaged()}");

                // Only the MicrosoftStore tier runs the Store query. For any other tier the method
                // only runs its finally block.
                if (PriceCalculator.ResolveTier(PackageDetector.IsPackaged()) == PriceTier.MicrosoftStore)
                {
                    StatusMessage = L("PurchaseWindow.Status.LoadingStorePrices", "正在从 Microsoft Store 获取价格...");
                    // Offers without a Store product kind are left out of the query. The ids are
                    // trimmed of blanks and deduplicated without regard to case.
                    var storeOffers = Offers.Where(o => o.StoreProductKind.HasValue).ToArray();
                    var storeIds = storeOffers
                        .Select(o => StoreProducts.GetStoreProductId(o.StoreProductKind!.Value))
                        .Where(id => !string.IsNullOrWhiteSpace(id))
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .ToList();

                    // Without verified Store ownership, or with no Store offers, every offer is
                    // marked unpriced, so nothing can be bought until ownership is refreshed.
                    if (!_storeOwnershipReady || storeOffers.Length == 0)
                    {
                        foreach (var offer in Offers) offer.SetPriceUnavailable();
                        StatusMessage = L("PurchaseWindow.Status.StoreOwnershipRequired", "请联网刷新 Microsoft Store 授权后再购买");
                        return;
                    }

                    // Dev-only fallback: if product IDs are not configured, skip Store query.
                    if (storeIds.Count != storeOffers.Length)
                    {
                        // This branch runs whenever the id count and the offer count differ. A
                        // blank id is filtered out, and two offers sharing one id collapse into
                        // one entry; for example, two offers with one configured id give 1 ids for
                        // 2 offers.
                        Logger.LogError("[PurchaseVM] Store price query skipped: StoreProductId 未配置");
                        foreach (var o in storeOffers)
                            o.SetPriceUnavailable();
                        StatusMessage = L("PurchaseWindow.Status.StoreProductIdMissing", "未配置 Microsoft Store 商品ID");
                        return;
                    }

                    try
                    {
                        // The default Store context for the current user. It is tied to the main
                        // window's handle when one is available.
                        var ctx = StoreContext.GetDefault();
                        // Required when running WinUI3 desktop with Microsoft Store.
                        try
                        {
                            var window = App.MainWindow;
                            if (window != null)
                            {
                                var hwnd = WindowNative.GetWindowHandle(window);
                                if (hwnd != IntPtr.Zero)
                                {
                                    // Associates the Store context with the main window's HWND, so
                                    // Store UI raised through it has an owner window.
                                    InitializeWithWindow.Initialize(ctx, hwnd);
                                }
                            }
                        }
                        catch
                        {
                            // Window may not be ready; continue without initialize.
                        }
                        // Only the "Durable" product kind is requested. The ids come from the
                        // configured Store product ids.
                        var kindStrings = new[] { "Durable" };
                        // ConfigureAwait(true) resumes on the captured context, so the offer and
                        // status updates that follow happen where the bindings expect them.
                        var result = await ctx.GetStoreProductsAsync(kindStrings, storeIds).AsTask().ConfigureAwait(true);

                        // An ExtendedError is only logged. Whatever products the result holds are
                        // still matched below.
                        if (result.ExtendedError != null && result.ExtendedError.HResult != 0)
                        {
                            Logger.LogError($"[PurchaseVM] Store price query ExtendedError: hr=0x{result.ExtendedError.HResult:X8}, msg={result.ExtendedError.Message}");
                        }

                        var any = false;
                        foreach (var offer in storeOffers)
                        {
                            var productId = StoreProducts.GetStoreProductId(offer.StoreProductKind!.Value);
                            // Matching ignores case, surrounding whitespace and anything after a
                            // first slash, so a returned key with a suffix still finds its offer.
                            if (TryGetStoreProduct(result.Products, productId, out var p) && p != null)
                            {
                                offer.SetStoreFormattedPrice(p.Price?.FormattedPrice ?? "--");
                                Logger.Log($"[PurchaseVM] Store price: kind={offer.StoreProductKind}, price={offer.PriceText}");
                                any = true;
                            }
                            else
                            {
                                offer.SetPriceUnavailable();
                            }
                        }

                        // When no offer matched, the whole query counts as failed. When at least
                        // one matched, the status is cleared even if other offers stayed unpriced.
                        if (!any)
                        {
                            Logger.LogError("[PurchaseVM] Store price query returned no products");
                            foreach (var o in storeOffers)
                                o.SetPriceUnavailable();
                            StatusMessage = L("PurchaseWindow.Status.StorePriceUnavailable", "未能从 Microsoft Store 获取价格");
                            return;
                        }
                        StatusMessage = string.Empty;
                        return;
                    }
                    catch (Exception ex)
                    {
                        Logger.LogError($"[PurchaseVM] Store price query exception: type={ex.GetType().Name}, hr=0x{ex.HResult:X8}, msg={ex.Message}");
                        foreach (var o in storeOffers)
                            o.SetPriceUnavailable();
                        StatusMessage = L("PurchaseWindow.Status.StorePriceFailed", "商店价格获取失败，请检查网络或 Microsoft Store 登录状态");
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                // This outer handler catches failures outside the inner Store try, such as those
                // raised while building the id list.
                Logger.LogError("[PurchaseVM] LoadPricesAsync failed: " + ex.Message);
                StatusMessage = L("PurchaseWindow.Status.PriceLoadFailed", "价格加载失败，请检查网络或联系客服");
            }
            finally
            {
                // Always runs, including after the early returns above. It drops the busy flag and
                // syncs TotalPrice and the comparison tiers with whatever prices the offers now
                // hold.
                IsLoading = false;
                UpdateTotalPriceFromSelection();
                OnPropertyChanged(nameof(IsPayButtonEnabled));
                OnPropertyChanged(nameof(PayButtonText));
                OnPropertyChanged(nameof(FormattedTotalPrice));
                NotifyComparisonStateChanged();
            }
        }

        /// <summary>
        /// The unpackaged path goes to RefreshExeEntitlementsAsync. The packaged path refreshes the
        /// Store snapshot, records it, pushes it to the add-on entitlement service and rebuilds the
        /// offers. Only _disposed is checked after the await.
        /// </summary>
        public async Task RefreshEntitlementsAsync()
        {
            if (_disposed)
            {
                return;
            }
            if (!PackageDetector.IsPackaged())
            {
                await RefreshExeEntitlementsAsync();
                return;
            }
            try
            {
                StatusMessage = L("PurchaseWindow.Status.VerifyingEntitlements", "正在验证购买状态...");
                var snapshot = await _entitlementService.RefreshAsync(default, false);
                if (_disposed)
                {
                    return;
                }
                _lastEntitlementSnapshot = snapshot;
                // Set before BuildStoreOffers, which can force it back to false for the
                // ConnectionKind.Alpha scenario. The status line below reads the final value.
                _storeOwnershipReady = snapshot.Verified &&
                                      snapshot.StoreOwnershipSchemaVersion >= 1;
                _addonEntitlement.ApplySnapshot(snapshot);
                BuildStoreOffers(snapshot);
                StatusMessage = _storeOwnershipReady ? string.Empty : L("PurchaseWindow.Status.StoreOwnershipRequired", "请联网刷新 Microsoft Store 授权后再购买");
            }
            catch (Exception ex)
            {
                if (_disposed)
                {
                    return;
                }
                // On failure the previously built offers stay, but ownership is marked not ready,
                // which disables Store payment and price loading.
                _storeOwnershipReady = false;
                Logger.LogError("[PurchaseVM] Store ownership refresh failed: " + ex.GetType().Name);
                StatusMessage = L("PurchaseWindow.Status.StoreOwnershipRequired", "请联网刷新 Microsoft Store 授权后再购买");
            }
            finally
            {
                if (!_disposed)
                {
                    OnPropertyChanged(nameof(IsPayButtonEnabled));
                    OnPropertyChanged(nameof(PayButtonText));
                    NotifyComparisonStateChanged();
                }
            }
        }

        private PurchaseOfferViewModel? GetOffer(int serverType)
        {
            return Offers.FirstOrDefault(o => o.ServerType == serverType);
        }

        /// <summary>
        /// Unpackaged: returns the offer for the requested server type, or null when none was
        /// requested. Packaged: a Pro offer wins when present, and if Pro is owned the result is
        /// null with no fallback. Otherwise the requested legacy offer is used if unowned, then the
        /// first unowned offer. For example, requesting 2 with the add-on owned and VIP unowned
        /// selects VIP.
        /// </summary>
        private PurchaseOfferViewModel? ResolveInitialSelection(int? requestedServerType)
        {
            if (!PackageDetector.IsPackaged())
                return requestedServerType.HasValue ? GetOffer(requestedServerType.Value) : null;

            // Pre-selection follows internal Store identity, never the displayed channel.
            var proOffer = Offers.FirstOrDefault(o => o.OfferKind == PurchaseOfferKind.StorePro);
            if (proOffer != null) return proOffer.IsOwned ? null : proOffer;
            if (requestedServerType == 2)
            {
                var addonOffer = Offers.FirstOrDefault(o => o.OfferKind == PurchaseOfferKind.StoreLegacyAddon24G);
                if (addonOffer?.IsOwned == false) return addonOffer;
            }
            if (requestedServerType == 1)
            {
                var vipOffer = Offers.FirstOrDefault(o => o.OfferKind == PurchaseOfferKind.StoreLegacyVip);
                if (vipOffer?.IsOwned == false) return vipOffer;
            }
            return Offers.FirstOrDefault(o => !o.IsOwned);
        }

        /// <summary>
        /// Filters the shared benefit catalog and localizes each entry under
        /// "PurchaseWindow.Comparison." plus its key, using GetComparisonFallback when no
        /// translation exists.
        /// </summary>
        private static IReadOnlyList<string> GetComparisonBenefits(Func<EasyBluetooth.Models.MembershipComparisonBenefit, bool> filter) =>
            EasyBluetooth.Models.MembershipComparisonCatalog.Benefits
                .Where(filter)
                .Select(benefit => L("PurchaseWindow.Comparison." + benefit.Key, GetComparisonFallback(benefit.Key)))
                .ToArray();

        /// <summary>
        /// Default text for each known benefit key. An unknown key is shown as the key itself.
        /// </summary>
        private static string GetComparisonFallback(string key) => key switch
        {
            "Realtime" => "实时电量监控（耳机/鼠标/键盘）",
            "TrayBattery" => "托盘图标电量显示",
            "LowBatteryToast" => "低电量提醒（系统 Toast）",
            "ClassicTheme" => "经典默认主题",
            "Startup" => "开机自启动",
            "BasicHistory" => "历史电量统计（基础版）",
            "BasicVoice" => "自定义语音包提醒（基础版）",
            "FirstDeviceApi" => "统一标准数据接口（导出主界面第1台设备）",
            "FirstDeviceIntegrations" => "RTSS / AIDA64 / Xbox Game Bar（显示第1台可见设备）",
            "AllFreeFeatures" => "免费版全部功能",
            "Widget" => "桌面 Widget 悬浮窗",
            "PremiumThemes" => "高级主题皮肤包含赛博朋克、梦幻极光以及后续所有高级皮肤",
            "PremiumSkinCharging" => "高级皮肤专属充电状态显示及充电动画",
            "AllVisibleApi" => "Data API（导出全部可见设备）",
            "AllVisibleIntegrations" => "RTSS / AIDA64 / Xbox Game Bar（显示全部可见设备）",
            "TrayCustomization" => "自定义托盘风格和设备图标",
            "AdvancedVoice" => "自定义语音包提醒（多设备独立语音配置、多段阈值分级提醒、多语音轮播模式）",
            "AdvancedHistory" => "高级电量统计与分析（更长跨度以及自定义的时间范围、电量续航预测等）",
            "CustomUiFont" => "自定义界面字体（HarmonyOS Sans SC）",
            "PrioritySupport" => "优先技术支持，后续新功能优先体验",
            "SupportedBrands" => "包含所有当前支持的 2.4G 品牌设备识别",
            "MultiDeviceAndPluginMemory" => "解除同品牌多设备限制并记忆插件启用状态",
            _ => key
        };

        /// <summary>
        /// Rebuilds the comparison tiers from the current offers and re-raises the per-tier price,
        /// ownership and action-visibility properties, which are computed on read.
        /// </summary>
        private void NotifyComparisonStateChanged()
        {
            RefreshComparisonTiers();
            OnPropertyChanged(nameof(VipComparisonPriceText));
            OnPropertyChanged(nameof(Addon24GComparisonPriceText));
            OnPropertyChanged(nameof(VipComparisonOwnershipText));
            OnPropertyChanged(nameof(Addon24GComparisonOwnershipText));
            OnPropertyChanged(nameof(VipComparisonActionVisibility));
            OnPropertyChanged(nameof(Addon24GComparisonActionVisibility));
        }

        /// <summary>
        /// Log-only description of an offer's fields; a null offer prints "(none)".
        /// </summary>
        private static string DescribeOffer(PurchaseOfferViewModel? offer)
        {
            if (offer == null)
            {
                return "(none)";
            }
            return $"title={offer.Title}, offerKind={offer.OfferKind}, serverType={offer.ServerType}, storeKind={offer.StoreProductKind}, owned={offer.IsOwned}, priceLoaded={offer.PriceLoaded}, priceText={offer.PriceText}, priceValue={offer.PriceValue:F2}";
        }

        /// <summary>
        /// Called by the generated setter only when the reference changes. It keeps TotalPrice and
        /// every selection-dependent binding in step.
        /// </summary>
        partial void OnSelectedOfferChanged(PurchaseOfferViewModel? value)
        {
            OnPropertyChanged(nameof(ExeRetryVisibility));
            Logger.Log("[PurchaseVM] SelectedOffer changed: " + DescribeOffer(value));
            UpdateTotalPriceFromSelection();
            OnPropertyChanged(nameof(IsPayButtonEnabled));
            OnPropertyChanged(nameof(PayButtonText));
            OnPropertyChanged(nameof(FormattedTotalPrice));
            NotifyComparisonStateChanged();
        }

        /// <summary>
        /// TotalPrice is 0 when nothing is selected or the selected price has not loaded, and
        /// FormattedTotalPrice then shows "--".
        /// </summary>
        private void UpdateTotalPriceFromSelection()
        {
            if (SelectedOffer == null)
            {
                TotalPrice = 0m;
                return;
            }

            TotalPrice = SelectedOffer.PriceLoaded ? SelectedOffer.PriceValue : 0m;
        }

        /// <summary>
        /// Unpackaged only. It adds the VIP and 2.4G offers once, and later calls see a non-empty
        /// list and return, so the offer objects, and the price and ownership state on them, stay
        /// the same across reloads.
        /// </summary>
        private void EnsureOffersInitialized()
        {
            if (PackageDetector.IsPackaged())
                return; // Store path initializes offers from ownership/products.

            if (Offers.Count > 0)
                return;

            Offers.Add(new PurchaseOfferViewModel(
                EasyBluetooth.Models.PurchaseProduct.Vip(),
                L("PurchaseWindow.Offer.Vip.Title", "VIP"),
                new[]
                {
                    L("PurchaseWindow.Offer.Vip.Feature1", "解锁全部精美主题与皮肤"),
                    L("PurchaseWindow.Offer.Vip.Feature2", "解锁自定义语音和历史电量高级功能"),
                    L("PurchaseWindow.Offer.Vip.Feature3", "解锁高级托盘图标定制")
                },
                PurchaseOfferKind.ExeVip));

            Offers.Add(new PurchaseOfferViewModel(
                EasyBluetooth.Models.PurchaseProduct.Addon24G(),
                L("PurchaseWindow.Offer.Addon24G.Title", "2.4G 扩展包"),
                new[]
                {
                    L("PurchaseWindow.Offer.Addon24G.Feature1", "解除设备数量限制（无限连接）"),
                    L("PurchaseWindow.Offer.Addon24G.Feature2", "解除插件启用状态记忆限制"),
                    L("PurchaseWindow.Offer.Addon24G.Feature3", "解除历史电量数据限制")
                },
                PurchaseOfferKind.ExeAddon24G));
        }

        /// <summary>
        /// Replaces the whole packaged offer list from a snapshot. LicenseRules decides the
        /// scenario: ConnectionKind.Alpha gives no offers and ownership not ready,
        /// ConnectionKind.Beta gives a single Pro offer, and any other scenario gives the two
        /// legacy offers. The previous selection is carried over by kind when possible.
        /// </summary>
        private void BuildStoreOffers(EntitlementState snapshot)
        {
            if (!PackageDetector.IsPackaged())
                return;

            // The previous kind is read before Clear, because afterwards the selected object is no
            // longer in the list and a match must be found among the new objects.
            var previousKind = SelectedOffer?.OfferKind;
            Offers.Clear();
            var scenario = LicenseRules.ResolveState(
                snapshot.StoreOwnershipSchemaVersion,
                snapshot.LegacyVipOwned,
                snapshot.LegacyAddon24GOwned,
                snapshot.ProOwned);
            // Stale, lagging, or malformed snapshots reveal no Store offer.
            if (scenario == ConnectionKind.Alpha)
            {
                SelectedOffer = null;
                _storeOwnershipReady = false;
                RefreshComparisonTiers();
                return;
            }
            if (scenario == ConnectionKind.Beta)
            {
                var offer = new PurchaseOfferViewModel(
                    EasyBluetooth.Models.PurchaseProduct.Pro(),
                    L("PurchaseWindow.Offer.Pro.Title", "EasyBluetooth Pro"),
                    new[]
                    {
                        L("PurchaseWindow.Offer.Pro.Feature1", "一次购买，永久解锁 VIP 全部功能"),
                        L("PurchaseWindow.Offer.Pro.Feature2", "永久解锁 2.4G 扩展包"),
                        L("PurchaseWindow.Offer.Pro.Feature3", "包含后续的 Pro 权益更新")
                    },
                    PurchaseOfferKind.StorePro)
                {
                    IsOwned = snapshot.ProOwned,
                    OwnershipText = snapshot.ProOwned
                        ? L("PurchaseWindow.Ownership.ProPurchased", "已购买，已永久解锁 VIP 与 2.4G")
                        : L("PurchaseWindow.Ownership.NotPurchased", "未购买")
                };
                Offers.Add(offer);
            }
            else
            {
                Offers.Add(CreateLegacyStoreOffer(
                    PurchaseOfferKind.StoreLegacyVip,
                    EasyBluetooth.Models.PurchaseProduct.Vip(),
                    snapshot.LegacyVipOwned));
                Offers.Add(CreateLegacyStoreOffer(
                    PurchaseOfferKind.StoreLegacyAddon24G,
                    EasyBluetooth.Models.PurchaseProduct.Addon24G(),
                    snapshot.LegacyAddon24GOwned));
            }

            // For example, a selected StoreLegacyVip that is still unowned selects the new VIP
            // object. If it is now owned, or nothing was selected before, the entry point's
            // default selection applies.
            SelectedOffer = previousKind == null
                ? null
                : Offers.FirstOrDefault(o => o.OfferKind == previousKind.Value && !o.IsOwned);
            SelectedOffer ??= ResolveInitialSelection(PurchaseNavigation.Resolve(_entryPoint).SelectedServerType);
            RefreshComparisonTiers();
        }

        /// <summary>
        /// Builds one legacy Store offer. StoreLegacyVip gets the VIP texts, and any other kind
        /// gets the 2.4G texts. The ownership text shows purchased, or a top-up hint for legacy
        /// users.
        /// </summary>
        private PurchaseOfferViewModel CreateLegacyStoreOffer(PurchaseOfferKind offerKind, EasyBluetooth.Models.PurchaseProduct product, bool owned)
        {
            var isVip = offerKind == PurchaseOfferKind.StoreLegacyVip;
            return new PurchaseOfferViewModel(
                product,
                isVip
                    ? L("PurchaseWindow.Offer.Vip.Title", "VIP")
                    : L("PurchaseWindow.Offer.Addon24G.Title", "2.4G 扩展包"),
                isVip
                    ? new[]
                    {
                        L("PurchaseWindow.Offer.Vip.Feature1", "解锁全部精美主题与皮肤"),
                        L("PurchaseWindow.Offer.Vip.Feature2", "解锁自定义语音和历史电量高级功能"),
                        L("PurchaseWindow.Offer.Vip.Feature3", "解锁高级托盘图标定制")
                    }
                    : new[]
                    {
                        L("PurchaseWindow.Offer.Addon24G.Feature1", "解除设备数量限制（无限连接）"),
                        L("PurchaseWindow.Offer.Addon24G.Feature2", "解除插件启用状态记忆限制"),
                        L("PurchaseWindow.Offer.Addon24G.Feature3", "解除历史电量数据限制")
                    },
                offerKind)
            {
                IsOwned = owned,
                OwnershipText = owned
                    ? L("PurchaseWindow.Ownership.Purchased", "已购买")
                    : L("PurchaseWindow.Ownership.LegacyTopUp", "旧版用户可补购该项权益")
            };
        }

        /// <summary>
        /// Rebuilds the tier collection from scratch on every call. The free tier always comes
        /// first. A packaged app with no offers stops there. With a Pro offer, a single tier lists
        /// the combined VIP and add-on benefits with duplicates removed. Otherwise separate VIP and
        /// add-on tiers are built, with offer kinds chosen by packaging.
        /// </summary>
        private void RefreshComparisonTiers()
        {
            var proOffer = Offers.FirstOrDefault(o => o.OfferKind == PurchaseOfferKind.StorePro);
            var vipOffer = GetOffer(1);
            var addonOffer = GetOffer(2);
            ComparisonTiers.Clear();
            ComparisonTiers.Add(new PurchaseComparisonTierViewModel
            {
                Title = L("PurchaseWindow.Comparison.FreeTitle", "免费版"),
                Subtitle = L("PurchaseWindow.Comparison.FreeSubtitle", "核心功能永久免费"),
                FeatureLines = FreeComparisonBenefits
            });

            if (PackageDetector.IsPackaged() && Offers.Count == 0)
                return;

            if (proOffer != null)
            {
                ComparisonTiers.Add(new PurchaseComparisonTierViewModel
                {
                    Title = L("PurchaseWindow.Offer.Pro.Title", "EasyBluetooth Pro"),
                    Subtitle = L("PurchaseWindow.Comparison.ProSubtitle", "一次购买，永久解锁 VIP 与 2.4G 扩展包"),
                    PriceText = proOffer.PriceText,
                    OwnershipText = proOffer.OwnershipText,
                    FeatureLines = VipComparisonBenefits.Concat(Addon24GComparisonBenefits).Distinct().ToArray(),
                    OfferKind = PurchaseOfferKind.StorePro,
                    IsOwned = proOffer.IsOwned,
                    ActionText = proOffer.IsOwned
                        ? L("PurchaseWindow.PayButton.Purchased", "已购买")
                        : L("PurchaseWindow.Comparison.SelectPro", "购买 EasyBluetooth Pro")
                });
            }
            else
            {
                // The legacy tiers carry the Store legacy kinds when packaged and the EXE kinds
                // otherwise, so an action on a tier can find the matching offer by kind.
                var vipKind = PackageDetector.IsPackaged()
                    ? PurchaseOfferKind.StoreLegacyVip
                    : PurchaseOfferKind.ExeVip;
                ComparisonTiers.Add(new PurchaseComparisonTierViewModel
                {
                    Title = L("PurchaseWindow.Comparison.VipTitle", "会员版"),
                    Subtitle = L("PurchaseWindow.Comparison.VipSubtitle", "解锁更多高级功能"),
                    PriceText = vipOffer?.PriceText ?? "--",
                    OwnershipText = vipOffer?.OwnershipText ?? string.Empty,
                    FeatureLines = VipComparisonBenefits,
                    ServerType = 1,
                    OfferKind = vipKind,
                    IsOwned = vipOffer?.IsOwned == true,
                    ActionText = vipOffer?.IsOwned == true
                        ? L("PurchaseWindow.PayButton.Purchased", "已购买")
                        : L("PurchaseWindow.Comparison.SelectVip", "购买会员版")
                });

                var addonKind = PackageDetector.IsPackaged()
                    ? PurchaseOfferKind.StoreLegacyAddon24G
                    : PurchaseOfferKind.ExeAddon24G;
                ComparisonTiers.Add(new PurchaseComparisonTierViewModel
                {
                    Title = L("PurchaseWindow.Comparison.AddonTitle", "2.4G 扩展包"),
                    Subtitle = L("PurchaseWindow.Comparison.AddonSubtitle", "解锁 2.4G 多设备支持"),
                    PriceText = addonOffer?.PriceText ?? "--",
                    OwnershipText = addonOffer?.OwnershipText ?? string.Empty,
                    FeatureLines = Addon24GComparisonBenefits,
                    ServerType = 2,
                    OfferKind = addonKind,
                    IsOwned = addonOffer?.IsOwned == true,
                    ActionText = addonOffer?.IsOwned == true
                        ? L("PurchaseWindow.PayButton.Purchased", "已购买")
                        : L("PurchaseWindow.Comparison.SelectAddon", "购买 2.4G 扩展包")
                });
            }
        }

        /// <summary>
        /// A blank translation, or one equal to the key itself, counts as missing and returns the
        /// fallback.
        /// </summary>
        private static string L(string key, string fallback)
        {
            var value = Localizer.Translate(key);
            return !string.IsNullOrWhiteSpace(value) && !string.Equals(value, key, StringComparison.Ordinal)
                ? value
                : fallback;
        }

        /// <summary>
        /// Linear scan over the Store result. Keys and the wanted id are trimmed and cut at their
        /// first slash before a case-insensitive comparison. For example, "ABC/0010" becomes "ABC",
        /// while "/x" stays whole because the slash is at index 0. The first match wins.
        /// </summary>
        private static bool TryGetStoreProduct(
            IReadOnlyDictionary<string, StoreProduct> products,
            string productId,
            out StoreProduct? product)
        {
            static string Normalize(string value)
            {
                var slash = value.IndexOf('/');
                return slash <= 0 ? value : value[..slash];
            }

            product = null;
            if (products == null || string.IsNullOrWhiteSpace(productId))
                return false;

            foreach (var kvp in products)
            {
                if (string.Equals(Normalize(kvp.Key.Trim()), Normalize(productId.Trim()), StringComparison.OrdinalIgnoreCase))
                {
                    product = kvp.Value;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Maps a Store product kind to the snapshot ownership flag: ReportKind.Input to legacy
        /// VIP, ReportKind.Output to legacy 2.4G, ReportKind.Feature to Pro. Any other kind counts
        /// as not owned.
        /// </summary>
        private static bool SnapshotOwnsStoreProduct(EntitlementState snapshot, ReportKind productKind) =>
            productKind switch
            {
                ReportKind.Input => snapshot.LegacyVipOwned,
                ReportKind.Output => snapshot.LegacyAddon24GOwned,
                ReportKind.Feature => snapshot.ProOwned,
                _ => false
            };

        /// <summary>
        /// A null expiry is not permanent. An expiry dated 2201-01-01 is, while 2200-12-31 is not,
        /// since only the year is compared.
        /// </summary>
        private static bool IsPermanentEntitlement(DateTime? expireAtBeijing) =>
            expireAtBeijing.HasValue && expireAtBeijing.Value.Year > 2200;

        [RelayCommand]
        public async Task CreateOrderAsync()
        {
            if (_disposed)
            {
                return;
            }
            if (SelectedOffer == null)
            {
                StatusMessage = L("PurchaseWindow.Status.SelectItem", "请选择购买项目");
                return;
            }
            if (SelectedOffer.IsOwned)
            {
                StatusMessage = L("PurchaseWindow.Status.AlreadyPurchasedNoRepeat", "已购买，无需重复支付");
                return;
            }

            if (PriceCalculator.ResolveTier(PackageDetector.IsPackaged()) == PriceTier.MicrosoftStore)
            {
                IsLoading = true;
                StatusMessage = L("PurchaseWindow.Status.OpeningStorePayment", "正在打开 Microsoft Store 支付...");

                try
                {
                    if (!SelectedOffer.StoreProductKind.HasValue)
                    {
                        StatusMessage = L("PurchaseWindow.Status.StoreProductUnavailable", "当前 Microsoft Store 商品不可用");
                        return;
                    }
                    var productKind = SelectedOffer.StoreProductKind.Value;
                    var productId = StoreProducts.GetStoreProductId(productKind);
                    Logger.Log($"[PurchaseVM] Store purchase start, productKind={productKind}, productId={productId}, offer={DescribeOffer(SelectedOffer)}, isPayButtonEnabled={IsPayButtonEnabled}, status={StatusMessage}");

                    // The Store purchase gets five minutes before its token cancels. The source is
                    // disposed when the try block ends.
                    using var cts = new CancellationTokenSource(TimeSpan.FromMinutes(5));
                    var (success, message) = await _entitlementService
                        .TryPurchaseAsync(productKind, cts.Token)
                        .ConfigureAwait(true);
                    Logger.Log($"[PurchaseVM] Store purchase result, success={success}, message={message}");

                    // The returned message is shown first and may be replaced below once ownership
                    // has been rechecked.
                    StatusMessage = LocalizeExternalMessage(message, "PurchaseWindow.Status.PurchaseResultFallback", "购买请求已结束，正在刷新购买状态...");
                    if (success)
                    {
                        await RefreshEntitlementsAsync().ConfigureAwait(true);
                        // A successful purchase is checked against a freshly refreshed snapshot.
                        // If the product is not yet reported as owned, that offer is marked
                        // unpriced and the user is told to refresh later; otherwise prices reload.
                        if (_lastEntitlementSnapshot == null || !SnapshotOwnsStoreProduct(_lastEntitlementSnapshot, productKind))
                        {
                            var offer = Offers.FirstOrDefault(o => o.StoreProductKind == productKind);
                            offer?.SetPriceUnavailable();
                            StatusMessage = L("PurchaseWindow.Status.StorePurchasePendingSync", "购买已完成，Microsoft Store 授权可能需要一点时间同步，请稍后刷新授权");
                        }
                        else
                        {
                            await LoadPricesAsync().ConfigureAwait(true);
                            StatusMessage = L("StorePurchase.Message.PurchaseSucceeded", "购买成功");
                        }
                        OnPropertyChanged(nameof(IsPayButtonEnabled));
                        OnPropertyChanged(nameof(PayButtonText));
                        // Raised on every successful Store result, whether or not ownership has
                        // synced yet.
                        OnPurchaseSuccess?.Invoke();
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogError("[PurchaseVM] Store purchase exception", ex);
                    StatusMessage = L("PurchaseWindow.Status.PurchaseFailedPrefix", "购买失败：") + LocalizeExternalMessage(ex.Message, "PurchaseWindow.Status.TryAgainLater", "请稍后再试");
                }
                finally
                {
                    IsLoading = false;
                }
                return;
            }

            // An anonymous unpackaged user is sent to log in, and any referral opening queued
            // earlier is dropped. The auth change that follows triggers a reload through
            // OnAuthStateChanged.
            if (!AuthService.IsLoggedIn)
            {
                CancelPendingLogin();
                StatusMessage = L("PurchaseWindow.Status.LoginRequiredToPay", "请先登录后继续支付");
                App.Current.ShowLoginWindow(null);
                return;
            }
            // Repeats the pay gate: the price must be loaded, ownership verified in this
            // generation for this server type, and no refresh or load running.
            if (!SelectedOffer.PriceLoaded || _verifiedGeneration != _sessionGeneration || !_verifiedProducts.Contains(SelectedOffer.ServerType) || _refreshing || IsLoading)
            {
                StatusMessage = L("PurchaseWindow.Status.PriceNotLoaded", "价格未加载成功，请稍后重试");
                return;
            }

            IsLoading = true;
            StatusMessage = L("PurchaseWindow.Status.CreatingOrder", "正在创建订单...");

            int tierId = -1;
            int serverType = SelectedOffer.ServerType;
            // The offer, session and load request are captured before the await. If auth or
            // LoadAsync changes meanwhile, the reply is ignored and the newer flow owns IsLoading.
            var orderOffer = SelectedOffer;
            var generation = _sessionGeneration;
            var userId = AuthService.UserId;
            var token = _requests.Token;
            var loadRequest = _loadRequest;

            Logger.Log($"[PurchaseVM] CreateOrderAsync start, uid={AuthService.UserId}, serverType={serverType}, total={TotalPrice:F2}");
            try
            {
                var result = await _apiService.CreateOrderV2(serverType, tierId, token);
                if (!IsCurrentSession(generation, userId, true) || loadRequest != _loadRequest)
                {
                    return;
                }
                if (result.Success && result.Data != null)
                {
                    // Either URL is enough to show the code. QrcodeUrl is preferred, and CodeUrl
                    // is used when it is blank.
                    if (!string.IsNullOrEmpty(result.Data.QrcodeUrl) || !string.IsNullOrEmpty(result.Data.CodeUrl))
                    {
                        _currentOrderId = result.Data.OrderId;
                        // The selection is set back to the offer the order was made for, and its
                        // price data is replaced by the order snapshot before the total is
                        // recomputed.
                        SelectedOffer = orderOffer;
                        orderOffer.SetOrderSnapshot(result.Data);
                        UpdateTotalPriceFromSelection();
                        QrUrl = string.IsNullOrWhiteSpace(result.Data.QrcodeUrl)
                            ? (result.Data.CodeUrl ?? string.Empty)
                            : result.Data.QrcodeUrl;
                        IsQrCodeVisible = true;
                        StatusMessage = L("PurchaseWindow.Status.ScanWithWeChat", "请使用微信扫码支付");
                    }
                    else
                    {
                        StatusMessage = LocalizeExternalMessage(result.Message, "PurchaseWindow.Status.CreateOrderFailed", "创建订单失败，请稍后再试");
                    }
                }
                else
                {
                    StatusMessage = LocalizeExternalMessage(result.Message, "PurchaseWindow.Status.CreateOrderFailed", "创建订单失败，请稍后再试");
                }
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { }
            catch (Exception ex)
            {
                // A failure from a superseded session or load is dropped silently, so it cannot
                // overwrite the newer status.
                if (!IsCurrentSession(generation, userId, true) || loadRequest != _loadRequest) return;
                Logger.LogError("[PurchaseVM] CreateOrderAsync exception", ex);
                StatusMessage = L("PurchaseWindow.Status.CreateOrderFailed", "创建订单失败，请稍后再试");
            }
            finally
            {
                if (IsCurrentSession(generation, userId, true) && loadRequest == _loadRequest)
                    IsLoading = false;
            }
        }

        [RelayCommand]
        public async Task RestoreStorePurchasesAsync()
        {
            // Packaged only, and ignored while another load is running.
            if (!PackageDetector.IsPackaged() || IsLoading)
                return;

            IsLoading = true;
            StatusMessage = L("PurchaseWindow.Status.RestoringStorePurchases", "正在刷新 Microsoft Store 授权...");
            try
            {
                // Refreshes ownership, then prices. LoadPricesAsync clears IsLoading and writes
                // its own status on the way, and both are set again here and in finally.
                await RefreshEntitlementsAsync().ConfigureAwait(true);
                await LoadPricesAsync().ConfigureAwait(true);
                StatusMessage = _storeOwnershipReady
                    ? L("PurchaseWindow.Status.StorePurchasesRestored", "Microsoft Store 授权已刷新")
                    : L("PurchaseWindow.Status.StoreOwnershipRequired", "请检查 Microsoft Store 登录状态与网络后重试");
            }
            catch (Exception ex)
            {
                Logger.LogError("[PurchaseVM] Restore Store purchases failed: " + ex.Message);
                StatusMessage = L("PurchaseWindow.Status.StoreRestoreFailed", "授权刷新失败，请检查 Microsoft Store 登录状态与网络");
            }
            finally
            {
                IsLoading = false;
            }
        }

        [RelayCommand]
        public async Task ManualCheckFinishAsync()
        {
            if (_disposed || !AuthService.IsLoggedIn)
            {
                return;
            }

            var generation = _sessionGeneration;
            var userId = AuthService.UserId;
            var token = _requests.Token;
            var orderOffer = SelectedOffer;
            var loadRequest = _loadRequest;
            StatusMessage = L("PurchaseWindow.Status.VerifyingPayment", "正在验证支付状态...");
            // IsLoading is raised before the early checks, so the finally block must also cover
            // those early returns.
            IsLoading = true;
            Logger.Log($"[PurchaseVM] ManualCheckFinishAsync start, packaged={PackageDetector.IsPackaged()}, orderId={_currentOrderId}");

            try
            {
                if (SelectedOffer == null)
                {
                    StatusMessage = L("PurchaseWindow.Status.ItemNotFound", "未找到购买项目");
                    return;
                }

                if (string.IsNullOrWhiteSpace(_currentOrderId))
                {
                    StatusMessage = L("PurchaseWindow.Status.PaymentNotDetected", "未检测到支付，请确认支付已完成或稍后再试");
                    return;
                }

                var result = await _apiService.GetPaymentOrderStatus(_currentOrderId, token);
                if (!IsCurrentSession(generation, userId, true) || loadRequest != _loadRequest)
                {
                    return;
                }
                Logger.Log($"[PurchaseVM] Payment order refresh completed, orderId={_currentOrderId}, success={result.Success}, paid={result.Data?.Paid}, status={result.Data?.Status}");
                if (!result.Success || result.Data == null)
                {
                    var errLabel = LocalizeExternalMessage(result.Message, "PurchaseWindow.Status.RequestFailed", "请求失败");
                    // The code shown is 401 when the session is invalid and 500 for any other
                    // failure, rather than the actual HTTP status.
                    StatusMessage = string.Format(L("PurchaseWindow.Status.NetworkErrorFormat", "网络错误：{0} (code={1})"), errLabel, result.SessionInvalid ? 401 : 500);
                }
                else
                {
                    if (!result.Data.Paid)
                    {
                        StatusMessage = L("PurchaseWindow.Status.PaymentNotDetected", "未检测到支付，请确认支付已完成或稍后再试");
                        return;
                    }
                    // Ownership is refreshed before the captured offer is marked owned locally.
                    // The local mark is applied when the session is still current, whatever the
                    // refresh reported.
                    await RefreshEntitlementsAsync().ConfigureAwait(true);
                    if (!IsCurrentSession(generation, userId, true) || loadRequest != _loadRequest || orderOffer == null)
                        return;
                    orderOffer.IsOwned = true;
                    orderOffer.OwnershipText = L("PurchaseWindow.Ownership.Purchased", "已购买");
                    OnPropertyChanged(nameof(IsPayButtonEnabled));
                    OnPropertyChanged(nameof(PayButtonText));
                    if (ThemePreviewManager.IsPreviewing) ThemePreviewManager.ExpirePreview();
                    StatusMessage = L("PurchaseWindow.Status.PaymentSuccess", "支付成功！");
                    OnPurchaseSuccess?.Invoke();
                }
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { }
            catch (Exception ex)
            {
                if (!IsCurrentSession(generation, userId, true) || loadRequest != _loadRequest) return;
                Logger.LogError("[PurchaseVM] ManualCheckFinishAsync exception", ex);
                StatusMessage = L("PurchaseWindow.Status.PaymentVerifyFailedPrefix", "验证失败: ") + LocalizeExternalMessage(ex.Message, "PurchaseWindow.Status.TryAgainLater", "请稍后再试");
            }
            finally
            {
                if (IsCurrentSession(generation, userId, true) && loadRequest == _loadRequest) IsLoading = false;
            }
        }

        /// <summary>
        /// Localizes a message from an external source. A blank result uses the fallback. Under the
        /// fallback language, or when the text has no CJK ideographs, the message is kept.
        /// Otherwise the localized fallback replaces it. For example, an English server message is
        /// kept, while one containing U+4E00 under another language becomes the fallback.
        /// </summary>
        private static string LocalizeExternalMessage(string? message, string fallbackKey, string fallback)
        {
            var value = Localizer.Localize(message);
            if (string.IsNullOrWhiteSpace(value))
            {
                return L(fallbackKey, fallback);
            }

            if (Localizer.IsFallbackLanguageActive() || !ContainsCjk(value))
            {
                return value;
            }

            return L(fallbackKey, fallback);
        }

        /// <summary>
        /// Checks only the basic CJK Unified Ideographs block, U+4E00 to U+9FFF. Characters from
        /// extension blocks, kana or Hangul are not detected.
        /// </summary>
        private static bool ContainsCjk(string value)
        {
            foreach (var ch in value)
            {
                if (ch >= '\u4E00' && ch <= '\u9FFF')
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Idempotent. After it runs, every async entry point returns at its _disposed check. The
        /// token source is cancelled and disposed, and the auth subscription and purchase-success
        /// handlers are released.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            CancelPendingLogin();
            _requests.Cancel();
            _requests.Dispose();
            OnPurchaseSuccess = null;
            AuthService.AuthStateChanged -= OnAuthStateChanged;
        }

        /// <summary>
        /// Packaged apps ignore auth changes. The generation is bumped atomically on the raising
        /// thread, and the queued work checks it, so if several changes arrive quickly only the
        /// last queued reset runs.
        /// </summary>
        private void OnAuthStateChanged()
        {
            if (_disposed || PackageDetector.IsPackaged())
                return;
            // Revoke in-memory ownership as soon as the sign-out event is observed.
            var generation = Interlocked.Increment(ref _sessionGeneration);
            _dispatcher.TryEnqueue(() =>
            {
                if (_disposed || generation != _sessionGeneration)
                {
                    return;
                }
                // Cancels the previous session's backend calls and installs a fresh source for the
                // calls that follow.
                _requests.Cancel();
                _requests.Dispose();
                _requests = new CancellationTokenSource();
                _currentOrderId = null;
                QrUrl = string.Empty;
                IsQrCodeVisible = false;
                IsLoading = false;
                _refreshing = false;
                // A pending referral opening survives a sign-in, so RefreshAfterAuthChangeAsync
                // can open the referral center, but it is dropped on sign-out.
                if (!AuthService.IsLoggedIn) CancelPendingLogin();
                ResetAnonymousOffers();
                // The reload runs without being awaited; its own session checks stop it if auth
                // changes again.
                _ = RefreshAfterAuthChangeAsync();
            });
        }

        /// <summary>
        /// All four values must match. For example, the same generation with a different user id,
        /// or a login state that flipped, counts as stale.
        /// </summary>
        private bool IsCurrentSession(int generation, string userId, bool loggedIn) =>
            !_disposed && generation == _sessionGeneration && userId == AuthService.UserId && loggedIn == AuthService.IsLoggedIn;

        /// <summary>
        /// Drops all ownership knowledge: the stored snapshot, the verified products, the owned
        /// flags and the prices. The ownership text asks for online verification when logged in, or
        /// for a login when anonymous.
        /// </summary>
        private void ResetAnonymousOffers()
        {
            _lastEntitlementSnapshot = null;
            _verifiedProducts.Clear();
            foreach (var offer in Offers)
            {
                offer.IsOwned = false;
                offer.SetPriceUnavailable();
                offer.OwnershipText = AuthService.IsLoggedIn
                    ? L("PurchaseWindow.Ownership.PendingOnlineVerification", "待联网验证")
                    : L("PurchaseWindow.Ownership.LoginToView", "登录后查看购买状态");
            }
            NotifyExePresentation();
        }

        private void NotifyExePresentation()
        {
            UpdateTotalPriceFromSelection();
            OnPropertyChanged(nameof(IsPayButtonEnabled));
            OnPropertyChanged(nameof(PayButtonText));
            OnPropertyChanged(nameof(FormattedTotalPrice));
            OnPropertyChanged(nameof(AnonymousHintVisibility));
            OnPropertyChanged(nameof(ExeRetryVisibility));
            OnPropertyChanged(nameof(PurchaseStatusSeverity));
            NotifyComparisonStateChanged();
        }

        /// <summary>
        /// Fetches one quote per offer in parallel, an account quote when logged in and the public
        /// quote otherwise. A quote is accepted only if it matches the offer's server type, has
        /// Duration -1 and a positive payable amount; a public quote must also have no discount and
        /// a list price equal to the payable amount. For example, a public quote listing 39 but
        /// payable 29 is rejected.
        /// </summary>
        private async Task LoadExePricesAsync()
        {
            var request = ++_priceRequest;
            var generation = _sessionGeneration;
            var userId = AuthService.UserId;
            var loggedIn = AuthService.IsLoggedIn;
            var token = _requests.Token;
            IsLoading = true;
            StatusMessage = L("PurchaseWindow.Status.LoadingPrices", "正在获取价格...");
            // Prices are cleared before the request, so a failure or a superseded call leaves
            // offers unpriced rather than stale.
            foreach (var offer in Offers) offer.SetPriceUnavailable();
            NotifyExePresentation();
            try
            {
                var offers = Offers.ToArray();
                // If any quote call throws, WhenAll faults and the generic handler below sets the
                // status for the whole batch.
                var results = await Task.WhenAll(offers.Select(offer =>
                    loggedIn
                        ? _apiService.GetPriceQuote(offer.ServerType, -1, token)
                        : _apiService.GetPriceQuoteById(offer.ServerType, token)));
                if (request != _priceRequest || !IsCurrentSession(generation, userId, loggedIn)) return;
                var allValid = true; var hasAuthorizationFailure = false;
                for (var i = 0; i < offers.Length; i++)
                {
                    var data = results[i].Data;
                    if (results[i].Success && data != null && data.ServerType == offers[i].ServerType &&
                        data.Duration == -1 && data.PayableAmount > 0m &&
                        (loggedIn || (data.DiscountAmount == 0m && data.ListPrice == data.PayableAmount)))
                    {
                        offers[i].SetQuote(data);
                    }
                    else
                    {
                        offers[i].SetPriceUnavailable();
                        allValid = false;
                        // Only anonymous requests that fail with HTTP 401, 403 or 404 count as
                        // authorization failures, which selects the public-price hint.
                        hasAuthorizationFailure |= !loggedIn && results[i].HttpStatusCode is 401 or 403 or 404;
                        Logger.LogError($"[PurchaseVM][Price] source={(loggedIn ? "account" : "public")}, product={offers[i].ServerType}, http={results[i].HttpStatusCode?.ToString() ?? "unknown"}, code={results[i].ServerCode?.ToString() ?? "unknown"}, success={results[i].Success}, hasData={data != null}, validQuote=false");
                    }
                }
                // When every quote is valid, a logged-in user whose selected offer is unverified
                // is prompted to retry verification, and otherwise the status clears. Failed
                // quotes show either the public-price hint or the generic retry text.
                StatusMessage = allValid
                    ? (loggedIn && SelectedOffer != null && !_verifiedProducts.Contains(SelectedOffer.ServerType)
                        ? L("PurchaseWindow.Status.OwnershipRetry", "购买状态验证失败，请重试后再支付")
                        : string.Empty)
                    : hasAuthorizationFailure
                        ? L("PurchaseWindow.Status.PublicPriceUnavailable", "暂时无法获取标准价，你仍可登录查看账号价格。")
                        : L("PurchaseWindow.Status.PriceUnavailable", "价格暂不可用，请重试");
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { }
            catch (Exception ex)
            {
                if (request != _priceRequest || !IsCurrentSession(generation, userId, loggedIn)) return;
                Logger.LogError("[PurchaseVM] EXE price refresh failed: " + ex.GetType().Name);
                StatusMessage = L("PurchaseWindow.Status.PriceUnavailable", "价格暂不可用，请重试");
            }
            finally
            {
                if (request == _priceRequest && IsCurrentSession(generation, userId, loggedIn))
                {
                    IsLoading = false;
                    NotifyExePresentation();
                }
            }
        }

        private async Task RefreshExeEntitlementsAsync()
        {
            // An anonymous user cannot be verified, so offers are reset instead of queried.
            if (!AuthService.IsLoggedIn)
            {
                ResetAnonymousOffers();
                return;
            }
            var request = ++_entitlementRequest;
            var generation = _sessionGeneration;
            var userId = AuthService.UserId;
            var token = _requests.Token;
            // Clears the verified set before awaiting, so payment stays disabled until this
            // refresh verifies products again.
            _verifiedProducts.Clear();
            OnPropertyChanged(nameof(IsPayButtonEnabled));
            StatusMessage = L("PurchaseWindow.Status.VerifyingEntitlements", "正在验证购买状态...");
            try
            {
                var snapshot = await _entitlementService.RefreshAsync(token, false);
                // The snapshot is also dropped when it belongs to a different user than the one
                // captured at the start.
                if (request != _entitlementRequest || !IsCurrentSession(generation, userId, true) || snapshot.UserId != userId) return;
                _lastEntitlementSnapshot = snapshot;
                _verifiedGeneration = generation;
                _addonEntitlement.ApplySnapshot(snapshot);
                foreach (var offer in Offers)
                {
                    var vip = offer.ServerType == 1;
                    var product = vip ? snapshot.Vip : snapshot.Addon;
                    // A product counts as verified only when its verification state is
                    // PowerState.Fast.
                    var verified = product.Verification == PowerState.Fast;
                    if (verified) _verifiedProducts.Add(offer.ServerType);
                    var productOwned = vip ? snapshot.VipOwned : snapshot.Addon24GOwned;
                    // Add-on ownership counts as permanent. VIP counts only when its expiry passes
                    // IsPermanentEntitlement. For example, a VIP ending in 2030 is not treated as
                    // owned and, once verified, is offered as an upgrade.
                    var permanent = !vip || IsPermanentEntitlement(snapshot.VipExpireAtBeijing);
                    offer.IsOwned = productOwned && permanent;
                    // Owned offers show purchased, or purchased pending verification. Unowned
                    // offers show pending verification when unverified, an upgrade hint when a
                    // non-permanent VIP is active, and not purchased otherwise.
                    offer.OwnershipText = offer.IsOwned
                        ? verified ? L("PurchaseWindow.Ownership.Purchased", "已购买") : L("PurchaseWindow.Ownership.PurchasedPendingOnlineVerification", "已购买（待联网验证）")
                        : !verified ? L("PurchaseWindow.Ownership.PendingOnlineVerification", "待联网验证")
                        : productOwned ? L("PurchaseWindow.Ownership.ActivatedLifetimeUpgrade", "已开通，可升级永久") : L("PurchaseWindow.Ownership.NotPurchased", "未购买");
                }
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { }
            catch (Exception ex)
            {
                if (request != _entitlementRequest || !IsCurrentSession(generation, userId, true)) return;
                Logger.LogError("[PurchaseVM] EXE ownership refresh failed: " + ex.GetType().Name);
                StatusMessage = L("PurchaseWindow.Status.OwnershipRetry", "购买状态验证失败，请重试后再支付");
            }
            finally
            {
                if (request == _entitlementRequest && IsCurrentSession(generation, userId, true)) NotifyExePresentation();
            }
        }

        public async Task RefreshReferralStatusAsync()
        {
            // Unpackaged only. Only the latest request may update the flags, and a cancelled
            // request returns without notifying.
            if (_disposed || PackageDetector.IsPackaged()) return;
            var request = ++_referralRequest;
            var token = _requests.Token;
            try
            {
                var result = await _apiService.GetReferralPublicStatus(token).ConfigureAwait(true);
                if (_disposed || request != _referralRequest) return;
                _referralVisible = result.Success && result.Data?.Visible == true;
                // Visible only for a successful result whose Data.Visible is true. Paused is a
                // case-insensitive match on "PAUSED". A non-cancellation error hides the referral
                // but leaves the paused flag as it was.
                _referralPaused = string.Equals(result.Data?.CampaignStatus, "PAUSED", StringComparison.OrdinalIgnoreCase);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { return; }
            catch
            {
                if (_disposed || request != _referralRequest) return;
                _referralVisible = false;
            }
            OnPropertyChanged(nameof(ReferralVisibility));
            OnPropertyChanged(nameof(ReferralDescription));
        }

        [RelayCommand]
        private async Task OpenReferralAsync()
        {
            if (_disposed || PackageDetector.IsPackaged()) return;
            await RefreshReferralStatusAsync().ConfigureAwait(true);
            if (_disposed) return;
            if (!_referralVisible)
            {
                ShowReferralUnavailable();
                return;
            }
            if (!AuthService.IsLoggedIn)
            {
                _openReferralAfterLogin = true;
                App.Current.ShowLoginWindow(null);
                return;
            }
            App.Current.OpenReferralCenter(this);
        }

        public void ShowReferralUnavailable()
        {
            if (!_disposed)
                StatusMessage = L("PurchaseWindow.Referral.Unavailable", "邀请活动暂不可用，请稍后重试");
        }

        /// <summary>
        /// Clears the referral-after-login flag so that a later login does not open the referral
        /// center.
        /// </summary>
        public void CancelPendingLogin() { _openReferralAfterLogin = false; }
        public bool IsDisposed => _disposed;

        /// <summary>
        /// Drops any pending order and QR panel, then either runs the full load, which includes
        /// prices, or only refreshes entitlements.
        /// </summary>
        public async Task RefreshCommercialAsync(bool refreshPrices)
        {
            if (_disposed)
                return;
            _currentOrderId = null;
            QrUrl = string.Empty;
            IsQrCodeVisible = false;
            if (refreshPrices) await LoadAsync().ConfigureAwait(true);
            else await RefreshEntitlementsAsync().ConfigureAwait(true);
        }

        /// <summary>
        /// The session is captured before the load so that a further auth change during it stops
        /// the follow-up. After a successful login, the ready-to-pay prompt appears only if the pay
        /// button is enabled, and a referral request queued before login is opened.
        /// </summary>
        private async Task RefreshAfterAuthChangeAsync()
        {
            var generation = _sessionGeneration;
            var userId = AuthService.UserId;
            var loggedIn = AuthService.IsLoggedIn;
            await LoadAsync().ConfigureAwait(true);
            if (!IsCurrentSession(generation, userId, loggedIn) || !loggedIn) return;
            if (IsPayButtonEnabled) StatusMessage = L("PurchaseWindow.Status.LoginCompleteReadyToPay", "登录成功，已刷新购买状态，请再次确认支付");
            if (_openReferralAfterLogin)
            {
                _openReferralAfterLogin = false;
                App.Current.OpenReferralCenter(this);
            }
        }
    }
}
