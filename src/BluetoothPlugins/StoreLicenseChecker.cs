/*
 * Works out which Microsoft Store add-ons the current user owns and turns that into an entitlement
 * result. ConnectAsync first reads the app license and checks each of the three configured product
 * IDs for an active add-on license. Only when one is still missing does it also query the user's
 * collection. Both lookups match IDs exactly first, then by the part before any '/', ignoring
 * case. Pro ownership then grants both the VIP and the 24G add-on entitlements.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Windows.Services.Store;
using Localization;
using Localization2;

    namespace BluetoothPlugins;

    /// <summary>
    /// Store-backed entitlement source whose Channel is BatteryState.Low, the same value
    /// PackageDetector.GetChannel returns for a packaged process.
    /// </summary>
    public sealed class StoreLicenseChecker : IDeviceConnector
    {
        public BatteryState Channel => BatteryState.Low;

        /// <summary>
        /// Treats two IDs as the same product when their trimmed bases match, ignoring case; for
        /// example "abc/0001" and " ABC " match, while a null or blank side never matches.
        /// </summary>
        private static bool IdsMatch(string first, string second)
        {
            if (string.IsNullOrWhiteSpace(first) || string.IsNullOrWhiteSpace(second))
            {
                return false;
            }

            var firstBase = GetProductBase(first.Trim());
            var secondBase = GetProductBase(second.Trim());
            return string.Equals(firstBase, secondBase, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Tries an exact dictionary key first and falls back to a linear scan with IdsMatch,
        /// returning the first match in enumeration order; appLicense itself must be non-null.
        /// </summary>
        private static bool TryFindAddOnLicense(global::Windows.Services.Store.StoreAppLicense appLicense, string productId, out global::Windows.Services.Store.StoreLicense license)
        {
            license = null;
            if (appLicense.AddOnLicenses == null || string.IsNullOrWhiteSpace(productId))
            {
                return false;
            }

            if (appLicense.AddOnLicenses.TryGetValue(productId, out var found))
            {
                license = found;
                return true;
            }

            foreach (var entry in appLicense.AddOnLicenses)
            {
                if (IdsMatch(entry.Key, productId))
                {
                    license = entry.Value;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Same two-step lookup as TryFindAddOnLicense, but it only checks that a key is present
        /// and reads no license state.
        /// </summary>
        private static bool ContainsProduct(IReadOnlyDictionary<string, StoreProduct> products, string productId)
        {
            if (products == null || string.IsNullOrWhiteSpace(productId))
            {
                return false;
            }

            if (products.ContainsKey(productId))
            {
                return true;
            }

            foreach (var key in products.Keys)
            {
                if (IdsMatch(key, productId))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Builds a log-friendly list of add-on keys, capped at 600 characters plus a suffix; any
        /// exception while reading the licenses yields a fixed fallback string instead.
        /// </summary>
        private static string DescribeAddOns(global::Windows.Services.Store.StoreAppLicense appLicense)
        {
            try
            {
                if (appLicense.AddOnLicenses == null || appLicense.AddOnLicenses.Count == 0)
                {
                    return StringTable.COG();
                }

                var joined = string.Join(StringTable.StringAt649(), appLicense.AddOnLicenses.Keys);
                return joined.Length > 600 ? joined.Substring(0, 600) + StringTable.pP() : joined;
            }
            catch
            {
                return StringTable.COg();
            }
        }

        /// <summary>
        /// All three product IDs must be configured, otherwise this throws before contacting the
        /// Store.
        /// </summary>
        public async Task<EntitlementState> ConnectAsync(CancellationToken cancellationToken)
        {
            var vipProductId = StoreProducts.VipStoreProductId;
            var addonProductId = StoreProducts.Addon24GStoreProductId;
            var proProductId = StoreProducts.ProStoreProductId;
            if (string.IsNullOrWhiteSpace(vipProductId) || string.IsNullOrWhiteSpace(addonProductId) || string.IsNullOrWhiteSpace(proProductId))
            {
                throw new InvalidOperationException(StringTable.Czz());
            }

            var context = StoreContext.GetDefault();
            // Cancellation applies to this license request; an exception here propagates to the
            // caller.
            StoreAppLicense appLicense = await context.GetAppLicenseAsync().AsTask(cancellationToken).ConfigureAwait(false);
            global::EasyBluetooth.Services.Logger.Info(StringTable.cAA() + appLicense.IsActive + StringTable.cAa() + (appLicense.AddOnLicenses?.Count ?? 0) + StringTable.cAB() + DescribeAddOns(appLicense), StringTable.aiL(), StringTable.cAb(), 133);

            bool legacyVipOwned = false;
            bool legacyAddonOwned = false;
            bool proOwned = false;
            // A license counts only when it is found and IsActive; the three checks are
            // independent.
            if (TryFindAddOnLicense(appLicense, vipProductId, out var vipLicense))
            {
                legacyVipOwned = vipLicense != null && vipLicense.IsActive;
            }

            if (TryFindAddOnLicense(appLicense, addonProductId, out var addonLicense))
            {
                legacyAddonOwned = addonLicense != null && addonLicense.IsActive;
            }

            if (TryFindAddOnLicense(appLicense, proProductId, out var proLicense))
            {
                proOwned = proLicense != null && proLicense.IsActive;
            }

            // The collection query runs only if at least one of the three products is still
            // unowned after the license check.
            if (!(legacyVipOwned && legacyAddonOwned && proOwned))
            {
                try
                {
                    string[] productKinds = new string[2] { StringTable.cAC(), StringTable.cAc() };
                    StoreProductQueryResult queryResult = await context.GetUserCollectionAsync(productKinds).AsTask(cancellationToken).ConfigureAwait(false);
                    // A nonzero extended error is logged but not treated as failure, so any
                    // returned Products are still checked below.
                    if (queryResult.ExtendedError != null && queryResult.ExtendedError.HResult != 0)
                    {
                        global::EasyBluetooth.Services.Logger.Warn(StringTable.cAD() + queryResult.ExtendedError.HResult.ToString(StringTable.StringAt653()) + StringTable.StringAt654() + queryResult.ExtendedError.Message, StringTable.aiL(), StringTable.cAb(), 167);
                    }

                    // Only fills in products still false, so a license result is never downgraded
                    // by the collection query.
                    if (!legacyVipOwned)
                    {
                        legacyVipOwned = ContainsProduct(queryResult.Products, vipProductId);
                    }

                    if (!legacyAddonOwned)
                    {
                        legacyAddonOwned = ContainsProduct(queryResult.Products, addonProductId);
                    }

                    if (!proOwned)
                    {
                        proOwned = ContainsProduct(queryResult.Products, proProductId);
                    }

                    global::EasyBluetooth.Services.Logger.Info(StringTable.cAd() + legacyVipOwned + StringTable.cAE() + legacyAddonOwned + StringTable.cAe() + proOwned + StringTable.cAF() + (queryResult.Products?.Count ?? 0), StringTable.aiL(), StringTable.cAb(), 185);
                }
                catch (Exception ex)
                {
                    global::EasyBluetooth.Services.Logger.Warn(StringTable.cAf() + ex.GetType().Name + StringTable.StringAt652() + ex.HResult.ToString(StringTable.StringAt653()) + StringTable.StringAt654() + ex.Message, StringTable.aiL(), StringTable.cAb(), 190);
                }
            }

            // Pro implies both entitlements; for example, with only Pro owned, vipOwned and
            // addonOwned are both true and both get the fixed far-future expiry.
            bool vipOwned = legacyVipOwned | proOwned;
            bool addonOwned = legacyAddonOwned | proOwned;
            DateTime? expireAt = (vipOwned || addonOwned) ? new DateTime(2300, 1, 1, 0, 0, 0) : null;
            // Verified is always true here, and the legacy flags keep the per-product results
            // before the Pro merge.
            return new EntitlementState
            {
                TimestampUtc = DateTimeOffset.UtcNow,
                Channel = BatteryState.Low,
                VipOwned = vipOwned,
                VipExpireAtBeijing = vipOwned ? expireAt : null,
                Addon24GOwned = addonOwned,
                Addon24GExpireAtBeijing = addonOwned ? expireAt : null,
                StoreOwnershipSchemaVersion = 1,
                LegacyVipOwned = legacyVipOwned,
                LegacyAddon24GOwned = legacyAddonOwned,
                ProOwned = proOwned,
                Verified = true,
                VerificationMessage = null
            };
        }

        /// <summary>
        /// Returns the text before the first '/', for example "ABC/1" gives "ABC"; with no slash,
        /// or a slash at index 0 as in "/x", the ID is returned unchanged. Input must be non-null.
        /// </summary>
        internal static string GetProductBase(string productId)
        {
            int slashIndex = productId.IndexOf('/');
            if (slashIndex <= 0)
            {
                return productId;
            }

            return productId.Substring(0, slashIndex);
        }
    }
