/*
 * Runs a Microsoft Store purchase of an add-on chosen by a ReportKind value, and turns the Store's
 * outcome into a success flag and a localized message. PollStatusAsync maps the value to a Store
 * ID and binds a StoreContext to a window. It then runs catalog and license lookups for
 * diagnostics, calls RequestPurchaseAsync, repeats the license lookups and maps the purchase
 * status. The lookup helpers share one matching rule: an exact dictionary key first, then a
 * case-insensitive comparison with any text from the first slash onward removed. Lookup failures
 * are logged rather than stopping the purchase.
 */
using App.Taskbar;
using EasyBluetooth.Services;
using Localization2;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Windows.Services.Store;

namespace BluetoothPlugins;

/// <summary>
/// Holds no fields: every helper is static and PollStatusAsync works only on local values.
/// </summary>
public sealed class StorePurchaseService : IDeviceSession
{
    /// <summary>
    /// Constant value for the IDeviceSession member; nothing in this class reads it.
    /// </summary>
    public BatteryState Channel => BatteryState.Low;

    /// <summary>
    /// Wraps WindowTracker.DescribeState so the purchase log lines all append the same window
    /// description.
    /// </summary>
    private static string GetStoreSignal()
    {
        return WindowTracker.DescribeState();
    }

    /// <summary>
    /// Produces the type name, the HRESULT as eight uppercase hex digits, and the message. A
    /// negative HResult prints in two's-complement form, so -5 gives 0xFFFFFFFB. Null gives a fixed
    /// placeholder, which the result log line relies on when ExtendedError is absent.
    /// </summary>
    private static string FormatStoreError(Exception? ex)
    {
        if (ex == null)
        {
            return "Unknown error";
        }

        return $"{ex.GetType().Name} (HRESULT: 0x{ex.HResult:X8}): {ex.Message}";
    }

    /// <summary>
    /// A blank value on either side never matches. Otherwise both values are trimmed and cut at the
    /// first slash, so a key of " abc/0010 " matches an expected ID of "ABC".
    /// </summary>
    private static bool IsStoreProductMatch(string actualKey, string expectedProductId)
    {
        if (string.IsNullOrWhiteSpace(actualKey) || string.IsNullOrWhiteSpace(expectedProductId))
        {
            return false;
        }

        return string.Equals(StripSkuSuffix(actualKey.Trim()), StripSkuSuffix(expectedProductId.Trim()), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Keeps only the text before the first slash, so "ABC/0010" gives "ABC". With no slash (index
    /// -1) or a slash at position 0, the key is returned whole, so "/x" stays "/x" rather than
    /// becoming empty.
    /// </summary>
    internal static string StripSkuSuffix(string productKey)
    {
        int separatorIndex = productKey.IndexOf('/');
        if (separatorIndex <= 0)
        {
            return productKey;
        }

        return productKey[..separatorIndex];
    }

    /// <summary>
    /// Tries the exact key with the dictionary's own comparer first, and only then scans with
    /// IsStoreProductMatch. In a scan, the first matching entry in enumeration order wins. product
    /// is null whenever false is returned.
    /// </summary>
    private static bool TryGetMatchingStoreProduct(
        IReadOnlyDictionary<string, StoreProduct>? products,
        string expectedProductId,
        out StoreProduct? product)
    {
        product = null;
        if (products == null || string.IsNullOrWhiteSpace(expectedProductId))
        {
            return false;
        }

        if (products.TryGetValue(expectedProductId, out StoreProduct? exactMatch))
        {
            product = exactMatch;
            return true;
        }

        foreach (KeyValuePair<string, StoreProduct> candidate in products)
        {
            if (IsStoreProductMatch(candidate.Key, expectedProductId))
            {
                product = candidate.Value;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Joins all keys for log lines. A joined string longer than 600 characters is cut to its first
    /// 600 plus "...", so a 601-character join logs as 603 characters.
    /// </summary>
    private static string GetStoreProductKeysPreview(IReadOnlyDictionary<string, StoreProduct>? products)
    {
        if (products == null || products.Count == 0)
        {
            return "none";
        }

        var preview = string.Join(", ", products.Keys);

        return preview.Length > 600
            ? $"{preview[..600]}..."
            : preview;
    }

    /// <summary>
    /// Builds the same preview for the license's add-on keys, but any exception while reading them
    /// yields "unavailable", so logging cannot break the caller.
    /// </summary>
    private static string GetAppLicenseKeysPreview(Windows.Services.Store.StoreAppLicense appLicense)
    {
        try
        {
            if (appLicense?.AddOnLicenses == null || appLicense.AddOnLicenses.Count == 0)
            {
                return "none";
            }

            var preview = string.Join(", ", appLicense.AddOnLicenses.Keys);
            return preview.Length > 600
                ? $"{preview[..600]}..."
                : preview;
        }
        catch
        {
            return "unavailable";
        }
    }

    /// <summary>
    /// Mirrors TryGetMatchingStoreProduct for licenses and also reports which key matched. On an
    /// exact hit that is the expected ID; on a scan hit it is the stored key, which may still carry
    /// its slash suffix.
    /// </summary>
    private static bool TryGetMatchingAddOnLicense(
        Windows.Services.Store.StoreAppLicense appLicense,
        string expectedProductId,
        out string matchedKey,
        out Windows.Services.Store.StoreLicense? license)
    {
        matchedKey = string.Empty;
        license = null;
        if (appLicense?.AddOnLicenses == null || string.IsNullOrWhiteSpace(expectedProductId))
        {
            return false;
        }

        if (appLicense.AddOnLicenses.TryGetValue(expectedProductId, out Windows.Services.Store.StoreLicense? exactMatch))
        {
            matchedKey = expectedProductId;
            license = exactMatch;
            return true;
        }

        foreach (KeyValuePair<string, Windows.Services.Store.StoreLicense> candidate in appLicense.AddOnLicenses)
        {
            if (IsStoreProductMatch(candidate.Key, expectedProductId))
            {
                matchedKey = candidate.Key;
                license = candidate.Value;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Used for diagnostics only: fetches the app license and logs whether the add-on is present
    /// and active. Other errors are logged as warnings, but cancellation propagates, so a canceled
    /// token ends PollStatusAsync at this call.
    /// </summary>
    private static async Task LogAddOnLicenseStateAsync(
        Windows.Services.Store.StoreContext storeContext,
        string expectedProductId,
        string reason,
        CancellationToken cancellationToken)
    {
        try
        {
            Windows.Services.Store.StoreAppLicense appLicense = await storeContext
                .GetAppLicenseAsync()
                .AsTask(cancellationToken)
                .ConfigureAwait(true);
            bool matched = TryGetMatchingAddOnLicense(appLicense, expectedProductId, out string matchedKey, out Windows.Services.Store.StoreLicense? license);
            Logger.Info($"{reason} add-on license check: appLicenseIsActive: {appLicense.IsActive}, addOnMatch: {matched}, matchedKey: {GetDisplayValue(matchedKey)}, isActive: {license?.IsActive ?? false}, appLicenseAddOnCount: {appLicense.AddOnLicenses?.Count ?? 0}, appLicenseAddOnKeys: {GetAppLicenseKeysPreview(appLicense)}");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Logger.Warning($"{reason} add-on license check: error: {ex.GetType().Name} (HRESULT: 0x{ex.HResult:X8}): {ex.Message}");
        }
    }

    /// <summary>
    /// Queries the user's owned Durable and Consumable products and logs whether the expected ID is
    /// among them, with its title and price. An ExtendedError is logged, yet the returned products
    /// are still inspected. Only non-cancellation errors are swallowed.
    /// </summary>
    private static async Task LogUserCollectionStateAsync(
        Windows.Services.Store.StoreContext storeContext,
        string expectedProductId,
        string reason,
        CancellationToken cancellationToken)
    {
        try
        {
            string[] productKinds = new[] { "Durable", "Consumable" };
            Windows.Services.Store.StoreProductQueryResult result = await storeContext
                .GetUserCollectionAsync(productKinds)
                .AsTask(cancellationToken)
                .ConfigureAwait(true);
            // An error object with HResult 0 is not reported, so only non-zero results produce a
            // warning.
            if (result.ExtendedError != null && result.ExtendedError.HResult != 0)
            {
                Logger.Warning($"{reason} user collection check error: {FormatStoreError(result.ExtendedError)}");
            }

            bool matched = TryGetMatchingStoreProduct(result.Products, expectedProductId, out StoreProduct? product);
            Logger.Info($"{reason} user collection check: collectionMatch: {matched}, Title: {GetDisplayValue(product?.Title)}, PriceString: {GetDisplayValue(product?.Price?.FormattedPrice)}, collectionCount: {result.Products?.Count ?? 0}, productKeys: {GetStoreProductKeysPreview(result.Products)}");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Logger.Warning($"{reason} user collection check: error: {ex.GetType().Name} (HRESULT: 0x{ex.HResult:X8}): {ex.Message}");
        }
    }

    /// <summary>
    /// Null, empty or whitespace-only strings log as "none".
    /// </summary>
    private static string GetDisplayValue(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? "none" : value;
    }

    /// <summary>
    /// Logs one lookup result and reports whether the expected ID is among its products. An
    /// ExtendedError only adds a warning and does not force false, because products may still be
    /// present.
    /// </summary>
    private static bool TryGetMatchingStoreProductFromMedia(
        string lookupLabel,
        string expectedProductId,
        Windows.Services.Store.StoreProductQueryResult result)
    {
        if (result.ExtendedError != null && result.ExtendedError.HResult != 0)
        {
            Logger.Warning($"{lookupLabel}: media lookup error (HRESULT: 0x{result.ExtendedError.HResult:X8}): {result.ExtendedError.Message}");
        }

        if (TryGetMatchingStoreProduct(result.Products, expectedProductId, out StoreProduct? matchingProduct))
        {
            Logger.Info($"{lookupLabel}: media lookup matched storeId: {expectedProductId}, Title: {matchingProduct?.Title}, PriceString: {matchingProduct?.Price?.FormattedPrice}, productCount: {result.Products?.Count ?? 0}, productKeys: {GetStoreProductKeysPreview(result.Products)}");
            return true;
        }

        Logger.Warning($"{lookupLabel}: media lookup did not match storeId: {expectedProductId}, productCount: {result.Products?.Count ?? 0}, productKeys: {GetStoreProductKeysPreview(result.Products)}");
        return false;
    }

    /// <summary>
    /// Initializes StoreContext with the WinUI 3 window handle.
    /// Required for desktop apps before calling any Store APIs.
    /// </summary>
    private static void InitializeWithWindow(Windows.Services.Store.StoreContext storeContext)
    {
        // Any failure is logged and swallowed; the context then stays unbound, and the later Store
        // calls still run.
        try
        {
            // A window handle recorded by WindowTracker takes precedence over the main window.
            if (WindowTracker.TryGetTracked(out IntPtr trackedHwnd, out string? trackedSource))
            {
                WinRT.Interop.InitializeWithWindow.Initialize(storeContext, trackedHwnd);
                Logger.Info($"StoreContext initialized with active window handle: {trackedHwnd} (source: {trackedSource})");
                return;
            }

            // Get the current window handle from the app's main window
            var mainWindow = EasyBluetooth.App.MainWindow;
            // A missing window or a zero handle returns early, leaving the context unbound instead
            // of passing an invalid handle.
            if (mainWindow == null)
            {
                Logger.Warning("InitializeWithWindow: MainWindow is null");
                return;
            }

            var hwnd = WinRT.Interop.WindowNative.GetWindowHandle(mainWindow);
            if (hwnd == IntPtr.Zero)
            {
                Logger.Warning("InitializeWithWindow: Window handle is zero");
                return;
            }

            WinRT.Interop.InitializeWithWindow.Initialize(storeContext, hwnd);
            Logger.Info($"StoreContext initialized with window handle: {hwnd}");
        }
        catch (Exception ex)
        {
            Logger.Warning($"InitializeWithWindow failed: {ex.GetType().Name} (HRESULT: 0x{ex.HResult:X8}): {ex.Message}");
        }
    }

    /// <summary>
    /// Launches the Microsoft Store purchase flow for the given product.
    /// Returns the full purchase result with specific status details.
    /// </summary>
    public async Task<(bool Success, string Message)> PollStatusAsync(ReportKind product, CancellationToken cancellationToken)
    {
        // A blank ID returns before any window binding or Store call.
        string productId = StoreProducts.GetStoreProductId(product);
        if (string.IsNullOrWhiteSpace(productId))
        {
            return (false, Loc("StorePurchaseNoProductAvailable", "No product available. Please try again later."));
        }

        // Binding comes before the first Store call, since every later query and the purchase
        // itself use this same context.
        var storeContext = Windows.Services.Store.StoreContext.GetDefault();
        InitializeWithWindow(storeContext);

        Logger.Info($"StoreService: PurchaseDebug: button path: {product} -> productId: {productId}, thread: {Environment.CurrentManagedThreadId}, SyncContext: {SynchronizationContext.Current?.GetType().FullName ?? "none"}, IsPackaged: {PackageDetector.IsPackaged()}, {GetStoreSignal()}");

        // Preflight: two catalog lookups whose outcomes are only logged. Nothing here stops the
        // purchase except cancellation.
        try
        {
            string[] mainKind = new[] { "Durable" };
            bool mainParentMatched = false;
            bool mainWin32Matched = false;
            try
            {
                // The inner handlers exclude OperationCanceledException, so cancellation reaches
                // the outer handler below and returns the canceled message instead of moving on to
                // the purchase.
                var mainResult = await storeContext
                    .GetStoreProductsAsync(mainKind, new[] { productId })
                    .AsTask(cancellationToken)
                    .ConfigureAwait(true);

                mainParentMatched = TryGetMatchingStoreProductFromMedia("product lookup", productId, mainResult);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                Logger.Warning($"PurchaseDebug: preflight GetStoreProductsAsync error: {ex.GetType().Name} (HRESULT: 0x{ex.HResult:X8}): {ex.Message}");
            }

            try
            {
                var associatedResult = await storeContext
                    .GetAssociatedStoreProductsAsync(mainKind)
                    .AsTask(cancellationToken)
                    .ConfigureAwait(true);

                // Searches for the same ID among the Durable products that the Store associates
                // with this app.
                mainWin32Matched = TryGetMatchingStoreProductFromMedia("associated lookup", productId, associatedResult);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                Logger.Warning($"PurchaseDebug: preflight GetAssociatedStoreProductsAsync error: {ex.GetType().Name} (HRESULT: 0x{ex.HResult:X8}): {ex.Message}");
            }

            // Only the case where the direct lookup finds the ID and the associated lookup does
            // not gets an extra warning. The flow continues to the purchase either way.
            if (mainParentMatched && !mainWin32Matched)
            {
                Logger.Warning($"PurchaseDebug: catalog query for productKind=Win32App returned no entitlement. storeId={productId} did not resolve on the current parent product and the associated Win32 app. Treating this as catalog visibility for the current package/product association and attempting the native purchase flow so Microsoft Store can register the purchase properly.");
            }
        }
        catch (OperationCanceledException)
        {
            Logger.Warning("Purchase was cancelled by user.");
            return (false, Loc("StorePurchaseCanceled", "Purchase canceled."));
        }
        catch (Exception ex)
        {
            Logger.Warning($"PurchaseDebug: preflight failed: {ex.GetType().Name} (HRESULT: 0x{ex.HResult:X8}): {ex.Message}");
        }

        // License and collection states are logged before and after the purchase under reason
        // labels, so the two snapshots can be compared.
        await LogAddOnLicenseStateAsync(storeContext, productId, "pre-purchase-check", cancellationToken).ConfigureAwait(true);
        await LogUserCollectionStateAsync(storeContext, productId, "pre-purchase-check", cancellationToken).ConfigureAwait(true);

        Logger.Info($"StoreService: PurchaseDebug: invoking RequestPurchaseAsync: {productId}, thread: {Environment.CurrentManagedThreadId}, {GetStoreSignal()}");
        // Times only RequestPurchaseAsync. The elapsed value feeds the logs and the two-second
        // check below.
        Stopwatch purchaseStopwatch = Stopwatch.StartNew();

        Windows.Services.Store.StorePurchaseResult result;
        try
        {
            var purchaseTask = storeContext.RequestPurchaseAsync(productId).AsTask(cancellationToken);

            // Fire-and-forget watchdog that logs if the purchase is still incomplete after 5 s,
            // and again after 15 s in total. It never affects the result. Its empty catch absorbs
            // the cancellation raised when the token fires during a delay.
            _ = Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(TimeSpan.FromSeconds(5), cancellationToken).ConfigureAwait(false);
                    if (!purchaseTask.IsCompleted)
                    {
                        Logger.Warning("StoreService: PurchaseDebug: PurchaseTaskDelayed after 5s (RPC may be slow or storeD locked on device).");
                    }

                    await Task.Delay(TimeSpan.FromSeconds(10), cancellationToken).ConfigureAwait(false);
                    if (!purchaseTask.IsCompleted)
                    {
                        Logger.Warning("StoreService: PurchaseDebug: PurchaseTaskStillActive after 15s.");
                    }
                }
                catch
                {
                }
            }, cancellationToken);

            // Resumes on the captured context. Cancellation through the token surfaces here as
            // OperationCanceledException, which is reported as a cancel rather than a failure.
            result = await purchaseTask.ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            purchaseStopwatch.Stop();
            Logger.Warning($"PurchaseDebug: RequestPurchaseAsync canceled after {purchaseStopwatch.ElapsedMilliseconds}ms, {GetStoreSignal()}");
            return (false, Loc("StorePurchaseCanceled", "Purchase canceled."));
        }
        catch (Exception ex)
        {
            purchaseStopwatch.Stop();
            Logger.Warning($"PurchaseDebug: RequestPurchaseAsync failed after {purchaseStopwatch.ElapsedMilliseconds}ms: {ex.GetType().Name} (HRESULT: 0x{ex.HResult:X8}): {ex.Message}, {GetStoreSignal()}");
            return (false, Loc("StorePurchaseFailed", "Purchase failed"));
        }

        purchaseStopwatch.Stop();
        Logger.Info($"StoreService: PurchaseDebug: result callback: {result.Status}, elapsed: {purchaseStopwatch.ElapsedMilliseconds}ms, extendedError: {FormatStoreError(result.ExtendedError)}, thread: {Environment.CurrentManagedThreadId}, {GetStoreSignal()}");

        if (result.ExtendedError != null && result.ExtendedError.HResult != 0)
        {
            Logger.Warning($"Purchase Result ExtendedError: {FormatStoreError(result.ExtendedError)}");
        }

        await LogAddOnLicenseStateAsync(storeContext, productId, "post-purchase-check", cancellationToken).ConfigureAwait(true);
        await LogUserCollectionStateAsync(storeContext, productId, "post-purchase-check", cancellationToken).ConfigureAwait(true);

        // A NotPurchased result in under two seconds, such as 800 ms, gets an extra warning. The
        // status is still mapped below as a cancellation.
        if (result.Status == Windows.Services.Store.StorePurchaseStatus.NotPurchased && purchaseStopwatch.Elapsed < TimeSpan.FromSeconds(2))
        {
            Logger.Warning($"PurchaseDebug: purchase returned NotPurchased after only {purchaseStopwatch.ElapsedMilliseconds}ms; the Store dialog most likely closed without any user interaction.");
        }

        // Map the StorePurchaseStatus enum directly
        switch (result.Status)
        {
            // AlreadyPurchased returns true, like Succeeded, so callers treat an existing
            // entitlement the same as a new purchase.
            case Windows.Services.Store.StorePurchaseStatus.AlreadyPurchased:
                return (true, Loc(
                    "StorePurchaseAlreadyPurchased",
                    "Product was already purchased. Restart EasyBluetooth to load purchased features."));

            case Windows.Services.Store.StorePurchaseStatus.Succeeded:
                return (true, Loc(
                    "StorePurchaseSucceeded",
                    "Purchase succeeded. Thank you for supporting EasyBluetooth!"));

            // NotPurchased is reported to the user as a cancellation, not a failure.
            case Windows.Services.Store.StorePurchaseStatus.NotPurchased:
                return (false, Loc(
                    "StorePurchaseCanceled",
                    "Purchase canceled."));

            case Windows.Services.Store.StorePurchaseStatus.NetworkError:
                return (false, Loc(
                    "StorePurchaseNetworkUnavailable",
                    "Purchase failed: Network error. Please try again later."));

            case Windows.Services.Store.StorePurchaseStatus.ServerError:
                return (false, Loc(
                    "StorePurchaseStoreUnavailable",
                    "Purchase failed: Store is currently unavailable. Please try again later."));

            // Any status not listed above maps to a generic failure message.
            default:
                return (false, Loc(
                    "StorePurchaseUnableToComplete",
                    "Purchase failed: Unable to complete purchase. Please try again later."));
        }
    }

    /// <summary>
    /// A translation counts as missing when it is blank or equals the key itself, and then the
    /// English fallback is used. For example, if Translate("StorePurchaseFailed") returns
    /// "StorePurchaseFailed", the result is "Purchase failed".
    /// </summary>
    private static string Loc(string key, string fallback)
    {
        string translated = Localizer.Translate(key);
        if (!string.IsNullOrWhiteSpace(translated) && !string.Equals(translated, key, StringComparison.Ordinal))
        {
            return translated;
        }

        return fallback;
    }
}
