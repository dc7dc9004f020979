/*
 * Holds a static catalog of known devices and receiver profiles and answers lookups against it by
 * product ID and vendor ID. FindDevice and FindProfile scan their arrays in order and return the
 * first match or null, and IsKnown, HasProfile, GetFamily and IsAllowedProduct are built on those
 * two lookups. IsAllowedProduct joins the tables: a receiver profile lists the products it
 * accepts, and the device table supplies the family, which must be Standard. Names and FormatKey
 * turn entries into display names and composite keys. Every vendorId parameter defaults to 6940,
 * the same value as K100Protocol.VendorId.
 */
namespace Devices2
{
    /// <summary>
    /// The only state is the two readonly arrays, and none of this class's methods write to them,
    /// so repeated calls with the same arguments return the same results as long as nothing else
    /// changes the arrays.
    /// </summary>
    internal static class DeviceCatalog2
    {
        /// <summary>
        /// Constant key text; FormatKey takes its plugin key as a parameter and does not read this
        /// constant itself.
        /// </summary>
        internal const string PluginKey = "corsair-2.4g-plugin";

        /// <summary>
        /// Returns the first entry of Devices whose ProductId and VendorId both equal the
        /// arguments, or null when none does. Product IDs in Devices are unique, so at most one
        /// entry can match a given product ID and vendor ID. Example: FindDevice(2650) returns the
        /// Standard entry that reuses the 2625 model name and key.
        /// </summary>
        internal static DeviceDefinition FindDevice(int productId, int vendorId = 6940)
        {
            // Linear scan from the start; an unknown product ID walks all 81 entries before
            // returning null.
            return System.Linq.Enumerable.FirstOrDefault(Devices, delegate (DeviceDefinition device)
            {
                // Both IDs must match, so a listed product ID paired with a different vendorId
                // finds nothing.
                return device.ProductId == productId && device.VendorId == vendorId;
            });
        }

        /// <summary>
        /// Same first-match scan over Profiles, keyed by the receiver's product ID and vendor ID;
        /// null means the ID is not a receiver in this catalog. The 44 profile IDs are unique as
        /// well, so the first match is the only one.
        /// </summary>
        internal static ReceiverProfile FindProfile(int productId, int vendorId = 6940)
        {
            return System.Linq.Enumerable.FirstOrDefault(Profiles, delegate (ReceiverProfile profile)
            {
                return profile.ProductId == productId && profile.VendorId == vendorId;
            });
        }

        /// <summary>
        /// True when the ID appears in either table, so device IDs and receiver IDs both count. For
        /// example 7083, K100Protocol.WirelessProductId, is found in Devices, and 7132,
        /// K100Protocol.WiredProductId, only in Profiles; both give true. Profiles are searched
        /// only when the device lookup fails.
        /// </summary>
        internal static bool IsKnown(int productId, int vendorId = 6940)
        {
            return FindDevice(productId, vendorId) != null || FindProfile(productId, vendorId) != null;
        }

        /// <summary>
        /// Narrower than IsKnown: only receiver IDs count, so IsKnown(2621) is true but
        /// HasProfile(2621) is false, while HasProfile(2622) is true.
        /// </summary>
        internal static bool HasProfile(int productId, int vendorId = 6940)
        {
            return FindProfile(productId, vendorId) != null;
        }

        /// <summary>
        /// Unlisted IDs fall back to Standard through the null-coalescing step, so the result alone
        /// does not show whether the product was listed. Examples: 2580 gives Legacy, 6965 gives
        /// Alternate, and 2622, a receiver absent from Devices, gives Standard.
        /// </summary>
        internal static DeviceFamilies GetFamily(int productId, int vendorId = 6940)
        {
            return FindDevice(productId, vendorId)?.Family ?? DeviceFamilies.Standard;
        }

        /// <summary>
        /// Builds a new array on every read from each device's Name in table order, dropping
        /// repeats. Several entries share a name method, such as the three built from
        /// ModelName2580, so the array is shorter than the 81 devices whenever those methods return
        /// equal text.
        /// </summary>
        internal static string[] Names
        {
            get
            {
                // Distinct compares ordinally, so names that differ only in letter case remain
                // separate entries.
                return System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Distinct(System.Linq.Enumerable.Select(Devices, delegate (DeviceDefinition device)
                {
                    return device.Name;
                }), System.StringComparer.Ordinal));
            }
        }

        /// <summary>
        /// Decides whether the device with productId may be used behind the receiver with
        /// receiverProductId. All three must hold: the receiver has a profile, the device is listed
        /// with family Standard, and both vendor IDs are equal. Then an empty AllowedProducts list
        /// accepts any such device, while a non-empty list accepts only the IDs it names. Every
        /// other case returns false, including an unknown receiver, an unknown device, and a Legacy
        /// or Alternate device.
        /// </summary>
        internal static bool IsAllowedProduct(int receiverProductId, int productId, int receiverVendorId = 6940, int vendorId = 6940)
        {
            // When the profile is null the && chain stops before the device lookup runs.
            ReceiverProfile profile = FindProfile(receiverProductId, receiverVendorId);
            // For an unlisted device the ?. gives a null family, and null compared with Standard
            // is false, so unlisted products are rejected here, unlike GetFamily, which reports
            // them as Standard.
            if (profile != null && FindDevice(productId, vendorId)?.Family == DeviceFamilies.Standard && receiverVendorId == vendorId)
            {
                // Worked cases: receiver 2622 with product 2621 gives true and with 2623 false;
                // receivers 2622 and 2630 both list 2621, so one product can pass behind several
                // receivers. Receiver 3329 has an empty list, so 2621 passes but 2580 fails
                // because it is Legacy; receiver 7132 with product 7083 passes through its empty
                // list.
                return profile.AllowedProducts.Length == 0 || System.Linq.Enumerable.Contains(profile.AllowedProducts, productId);
            }
            return false;
        }

        /// <summary>
        /// Builds prefix + pluginKey + separator + vendorKey + separator + device.Key using texts
        /// from the string table. The parts are joined unchanged, and device must not be null
        /// because its Key is read.
        /// </summary>
        internal static string FormatKey(string pluginKey, string vendorKey, DeviceDefinition device)
        {
            return Localization.StringTable.KeyPrefix() + pluginKey + Localization.StringTable.KeySeparator() + vendorKey + Localization.StringTable.KeySeparator() + device.Key;
        }

        /// <summary>
        /// The 81 device entries, ordered by ascending product ID with no repeats. Each gives the
        /// product ID, a name, a category, a key and a family from Legacy, Standard and Alternate.
        /// Several IDs reuse another ID's name and key, such as 2582 and 2586 with the 2580 model,
        /// and 6947 and 6951 with the 2603 model. Every product ID named in an AllowedProducts list
        /// below appears here with family Standard, the family IsAllowedProduct requires. The last
        /// two entries pass one more argument, 11925.
        /// </summary>
        internal static readonly DeviceDefinition[] Devices = new DeviceDefinition[81]
        {
        new DeviceDefinition(2580, Localization.StringTable.ModelName2580(), Localization.StringTable.DeviceCategory1(), Localization.StringTable.ModelKey2580(), DeviceFamilies.Legacy),
        new DeviceDefinition(2582, Localization.StringTable.ModelName2580(), Localization.StringTable.DeviceCategory1(), Localization.StringTable.ModelKey2580(), DeviceFamilies.Legacy),
        new DeviceDefinition(2586, Localization.StringTable.ModelName2580(), Localization.StringTable.DeviceCategory1(), Localization.StringTable.ModelKey2580(), DeviceFamilies.Legacy),
        new DeviceDefinition(2603, Localization.StringTable.ModelName2603(), Localization.StringTable.DeviceCategory1(), Localization.StringTable.ModelKey2603(), DeviceFamilies.Legacy),
        new DeviceDefinition(2616, Localization.StringTable.ModelName2616(), Localization.StringTable.DeviceCategory1(), Localization.StringTable.ModelKey2616(), DeviceFamilies.Legacy),
        new DeviceDefinition(2621, Localization.StringTable.ModelName2621(), Localization.StringTable.DeviceCategory1(), Localization.StringTable.ModelKey2621(), DeviceFamilies.Standard),
        new DeviceDefinition(2623, Localization.StringTable.ModelName2621(), Localization.StringTable.DeviceCategory1(), Localization.StringTable.ModelKey2621(), DeviceFamilies.Standard),
        new DeviceDefinition(2625, Localization.StringTable.ModelName2625(), Localization.StringTable.DeviceCategory1(), Localization.StringTable.ModelKey2625(), DeviceFamilies.Standard),
        new DeviceDefinition(2627, Localization.StringTable.ModelName2625(), Localization.StringTable.DeviceCategory1(), Localization.StringTable.ModelKey2625(), DeviceFamilies.Standard),
        new DeviceDefinition(2639, Localization.StringTable.ModelName2639(), Localization.StringTable.DeviceCategory1(), Localization.StringTable.ModelKey2639(), DeviceFamilies.Legacy),
        new DeviceDefinition(2641, Localization.StringTable.ModelName2641(), Localization.StringTable.DeviceCategory1(), Localization.StringTable.ModelKey2641(), DeviceFamilies.Legacy),
        new DeviceDefinition(2645, Localization.StringTable.ModelName2641(), Localization.StringTable.DeviceCategory1(), Localization.StringTable.ModelKey2641(), DeviceFamilies.Legacy),
        new DeviceDefinition(2650, Localization.StringTable.ModelName2625(), Localization.StringTable.DeviceCategory1(), Localization.StringTable.ModelKey2625(), DeviceFamilies.Standard),
        new DeviceDefinition(2658, Localization.StringTable.ModelName2658(), Localization.StringTable.DeviceCategory1(), Localization.StringTable.ModelKey2658(), DeviceFamilies.Standard),
        new DeviceDefinition(2665, Localization.StringTable.ModelName2665(), Localization.StringTable.DeviceCategory1(), Localization.StringTable.ModelKey2665(), DeviceFamilies.Standard),
        new DeviceDefinition(2673, Localization.StringTable.ModelName2665(), Localization.StringTable.DeviceCategory1(), Localization.StringTable.ModelKey2665(), DeviceFamilies.Standard),
        new DeviceDefinition(2677, Localization.StringTable.ModelName2641(), Localization.StringTable.DeviceCategory1(), Localization.StringTable.ModelKey2641(), DeviceFamilies.Legacy),
        new DeviceDefinition(2678, Localization.StringTable.ModelName2658(), Localization.StringTable.DeviceCategory1(), Localization.StringTable.ModelKey2658(), DeviceFamilies.Standard),
        new DeviceDefinition(2702, Localization.StringTable.ModelName2702(), Localization.StringTable.DeviceCategory1(), Localization.StringTable.ModelKey2702(), DeviceFamilies.Standard),
        new DeviceDefinition(2705, Localization.StringTable.ModelName2705(), Localization.StringTable.DeviceCategory1(), Localization.StringTable.ModelKey2705(), DeviceFamilies.Standard),
        new DeviceDefinition(2708, Localization.StringTable.ModelName2708(), Localization.StringTable.DeviceCategory1(), Localization.StringTable.ModelKey2708(), DeviceFamilies.Standard),
        new DeviceDefinition(2710, Localization.StringTable.ModelName2710(), Localization.StringTable.DeviceCategory1(), Localization.StringTable.ModelKey2710(), DeviceFamilies.Standard),
        new DeviceDefinition(6947, Localization.StringTable.ModelName2603(), Localization.StringTable.DeviceCategory1(), Localization.StringTable.ModelKey2603(), DeviceFamilies.Legacy),
        new DeviceDefinition(6951, Localization.StringTable.ModelName2603(), Localization.StringTable.DeviceCategory1(), Localization.StringTable.ModelKey2603(), DeviceFamilies.Legacy),
        new DeviceDefinition(6965, Localization.StringTable.ModelName6965(), Localization.StringTable.DeviceCategory2(), Localization.StringTable.ModelKey6965(), DeviceFamilies.Alternate),
        new DeviceDefinition(6978, Localization.StringTable.ModelName6978(), Localization.StringTable.DeviceCategory3(), Localization.StringTable.ModelKey6978(), DeviceFamilies.Alternate),
        new DeviceDefinition(6981, Localization.StringTable.ModelName6981(), Localization.StringTable.DeviceCategory3(), Localization.StringTable.ModelKey6981(), DeviceFamilies.Alternate),
        new DeviceDefinition(6987, Localization.StringTable.ModelName6987(), Localization.StringTable.DeviceCategory2(), Localization.StringTable.ModelKey6987(), DeviceFamilies.Alternate),
        new DeviceDefinition(6988, Localization.StringTable.ModelName6988(), Localization.StringTable.DeviceCategory2(), Localization.StringTable.ModelKey6988(), DeviceFamilies.Standard),
        new DeviceDefinition(6992, Localization.StringTable.ModelName6981(), Localization.StringTable.DeviceCategory3(), Localization.StringTable.ModelKey6981(), DeviceFamilies.Alternate),
        new DeviceDefinition(6993, Localization.StringTable.ModelName6987(), Localization.StringTable.DeviceCategory2(), Localization.StringTable.ModelKey6987(), DeviceFamilies.Alternate),
        new DeviceDefinition(7006, Localization.StringTable.ModelName7006(), Localization.StringTable.DeviceCategory2(), Localization.StringTable.ModelKey7006(), DeviceFamilies.Standard),
        new DeviceDefinition(7012, Localization.StringTable.ModelName6965(), Localization.StringTable.DeviceCategory2(), Localization.StringTable.ModelKey6965(), DeviceFamilies.Alternate),
        new DeviceDefinition(7021, Localization.StringTable.ModelName6978(), Localization.StringTable.DeviceCategory3(), Localization.StringTable.ModelKey6978(), DeviceFamilies.Alternate),
        new DeviceDefinition(7022, Localization.StringTable.ModelName7022(), Localization.StringTable.DeviceCategory3(), Localization.StringTable.ModelKey7022(), DeviceFamilies.Standard),
        new DeviceDefinition(7038, Localization.StringTable.ModelName7038(), Localization.StringTable.DeviceCategory2(), Localization.StringTable.ModelKey7038(), DeviceFamilies.Standard),
        new DeviceDefinition(7040, Localization.StringTable.ModelName7040(), Localization.StringTable.DeviceCategory2(), Localization.StringTable.ModelKey7040(), DeviceFamilies.Standard),
        new DeviceDefinition(7052, Localization.StringTable.ModelName6981(), Localization.StringTable.DeviceCategory3(), Localization.StringTable.ModelKey6981(), DeviceFamilies.Alternate),
        new DeviceDefinition(7055, Localization.StringTable.ModelName6981(), Localization.StringTable.DeviceCategory3(), Localization.StringTable.ModelKey6981(), DeviceFamilies.Alternate),
        new DeviceDefinition(7064, Localization.StringTable.ModelName7064(), Localization.StringTable.DeviceCategory2(), Localization.StringTable.ModelKey7064(), DeviceFamilies.Standard),
        new DeviceDefinition(7083, Localization.StringTable.ModelName7083(), Localization.StringTable.DeviceCategory3(), Localization.StringTable.ModelKey7083(), DeviceFamilies.Standard),
        new DeviceDefinition(7086, Localization.StringTable.ModelName7086(), Localization.StringTable.DeviceCategory2(), Localization.StringTable.ModelKey7086(), DeviceFamilies.Standard),
        new DeviceDefinition(7090, Localization.StringTable.ModelName7090(), Localization.StringTable.DeviceCategory2(), Localization.StringTable.ModelKey7090(), DeviceFamilies.Standard),
        new DeviceDefinition(7093, Localization.StringTable.ModelName7093(), Localization.StringTable.DeviceCategory2(), Localization.StringTable.ModelKey7093(), DeviceFamilies.Standard),
        new DeviceDefinition(7094, Localization.StringTable.ModelName7094(), Localization.StringTable.DeviceCategory3(), Localization.StringTable.ModelKey7094(), DeviceFamilies.Standard),
        new DeviceDefinition(7096, Localization.StringTable.ModelName7096(), Localization.StringTable.DeviceCategory2(), Localization.StringTable.ModelKey7096(), DeviceFamilies.Standard),
        new DeviceDefinition(7098, Localization.StringTable.ModelName7098(), Localization.StringTable.DeviceCategory2(), Localization.StringTable.ModelKey7098(), DeviceFamilies.Standard),
        new DeviceDefinition(7123, Localization.StringTable.ModelName7094(), Localization.StringTable.DeviceCategory3(), Localization.StringTable.ModelKey7094(), DeviceFamilies.Standard),
        new DeviceDefinition(7126, Localization.StringTable.ModelName7093(), Localization.StringTable.DeviceCategory2(), Localization.StringTable.ModelKey7093(), DeviceFamilies.Standard),
        new DeviceDefinition(7131, Localization.StringTable.ModelName7131(), Localization.StringTable.DeviceCategory2(), Localization.StringTable.ModelKey7131(), DeviceFamilies.Standard),
        new DeviceDefinition(7153, Localization.StringTable.ModelName7153(), Localization.StringTable.DeviceCategory2(), Localization.StringTable.ModelKey7153(), DeviceFamilies.Standard),
        new DeviceDefinition(7154, Localization.StringTable.ModelName7154(), Localization.StringTable.DeviceCategory2(), Localization.StringTable.ModelKey7154(), DeviceFamilies.Standard),
        new DeviceDefinition(7163, Localization.StringTable.ModelName7163(), Localization.StringTable.DeviceCategory2(), Localization.StringTable.ModelKey7163(), DeviceFamilies.Standard),
        new DeviceDefinition(10752, Localization.StringTable.ModelName10752(), Localization.StringTable.DeviceCategory1(), Localization.StringTable.ModelKey10752(), DeviceFamilies.Standard),
        new DeviceDefinition(10753, Localization.StringTable.ModelName10753(), Localization.StringTable.DeviceCategory1(), Localization.StringTable.ModelKey10753(), DeviceFamilies.Standard),
        new DeviceDefinition(10759, Localization.StringTable.ModelName10759(), Localization.StringTable.DeviceCategory1(), Localization.StringTable.ModelKey10759(), DeviceFamilies.Standard),
        new DeviceDefinition(10761, Localization.StringTable.ModelName10761(), Localization.StringTable.DeviceCategory1(), Localization.StringTable.ModelKey10761(), DeviceFamilies.Standard),
        new DeviceDefinition(10763, Localization.StringTable.ModelName10763(), Localization.StringTable.DeviceCategory1(), Localization.StringTable.ModelKey10763(), DeviceFamilies.Standard),
        new DeviceDefinition(10766, Localization.StringTable.ModelName2710(), Localization.StringTable.DeviceCategory1(), Localization.StringTable.ModelKey2710(), DeviceFamilies.Standard),
        new DeviceDefinition(10768, Localization.StringTable.ModelName10768(), Localization.StringTable.DeviceCategory1(), Localization.StringTable.ModelKey10768(), DeviceFamilies.Standard),
        new DeviceDefinition(10779, Localization.StringTable.ModelName10779(), Localization.StringTable.DeviceCategory1(), Localization.StringTable.ModelKey10779(), DeviceFamilies.Standard),
        new DeviceDefinition(11010, Localization.StringTable.ModelName11010(), Localization.StringTable.DeviceCategory3(), Localization.StringTable.ModelKey11010(), DeviceFamilies.Standard),
        new DeviceDefinition(11012, Localization.StringTable.ModelName11012(), Localization.StringTable.DeviceCategory3(), Localization.StringTable.ModelKey11012(), DeviceFamilies.Standard),
        new DeviceDefinition(11016, Localization.StringTable.ModelName7153(), Localization.StringTable.DeviceCategory2(), Localization.StringTable.ModelKey7153(), DeviceFamilies.Standard),
        new DeviceDefinition(11023, Localization.StringTable.ModelName11023(), Localization.StringTable.DeviceCategory3(), Localization.StringTable.ModelKey11023(), DeviceFamilies.Standard),
        new DeviceDefinition(11024, Localization.StringTable.ModelName11024(), Localization.StringTable.DeviceCategory3(), Localization.StringTable.ModelKey11024(), DeviceFamilies.Standard),
        new DeviceDefinition(11025, Localization.StringTable.ModelName11024(), Localization.StringTable.DeviceCategory3(), Localization.StringTable.ModelKey11024(), DeviceFamilies.Standard),
        new DeviceDefinition(11026, Localization.StringTable.ModelName11024(), Localization.StringTable.DeviceCategory3(), Localization.StringTable.ModelKey11024(), DeviceFamilies.Standard),
        new DeviceDefinition(11034, Localization.StringTable.ModelName11034(), Localization.StringTable.DeviceCategory3(), Localization.StringTable.ModelKey11034(), DeviceFamilies.Standard),
        new DeviceDefinition(11038, Localization.StringTable.ModelName7163(), Localization.StringTable.DeviceCategory2(), Localization.StringTable.ModelKey7163(), DeviceFamilies.Standard),
        new DeviceDefinition(11041, Localization.StringTable.ModelName11041(), Localization.StringTable.DeviceCategory3(), Localization.StringTable.ModelKey11041(), DeviceFamilies.Standard),
        new DeviceDefinition(11042, Localization.StringTable.ModelName11042(), Localization.StringTable.DeviceCategory2(), Localization.StringTable.ModelKey11042(), DeviceFamilies.Standard),
        new DeviceDefinition(11043, Localization.StringTable.ModelName11024(), Localization.StringTable.DeviceCategory3(), Localization.StringTable.ModelKey11024(), DeviceFamilies.Standard),
        new DeviceDefinition(11058, Localization.StringTable.ModelName11058(), Localization.StringTable.DeviceCategory2(), Localization.StringTable.ModelKey11058(), DeviceFamilies.Standard),
        new DeviceDefinition(11062, Localization.StringTable.ModelName11024(), Localization.StringTable.DeviceCategory3(), Localization.StringTable.ModelKey11024(), DeviceFamilies.Standard),
        new DeviceDefinition(11063, Localization.StringTable.ModelName11024(), Localization.StringTable.DeviceCategory3(), Localization.StringTable.ModelKey11024(), DeviceFamilies.Standard),
        new DeviceDefinition(11099, Localization.StringTable.ModelName11034(), Localization.StringTable.DeviceCategory3(), Localization.StringTable.ModelKey11034(), DeviceFamilies.Standard),
        new DeviceDefinition(14853, Localization.StringTable.ModelName14853(), Localization.StringTable.DeviceCategory4(), Localization.StringTable.ModelKey14853(), DeviceFamilies.Standard),
        new DeviceDefinition(14854, Localization.StringTable.ModelName14853(), Localization.StringTable.DeviceCategory4(), Localization.StringTable.ModelKey14853(), DeviceFamilies.Standard),
        new DeviceDefinition(17228, Localization.StringTable.ModelName17228(), Localization.StringTable.DeviceCategory4(), Localization.StringTable.ModelKey17228(), DeviceFamilies.Standard, 11925),
        new DeviceDefinition(17229, Localization.StringTable.ModelName17228(), Localization.StringTable.DeviceCategory4(), Localization.StringTable.ModelKey17228(), DeviceFamilies.Standard, 11925)
        };

        /// <summary>
        /// The 44 receiver profiles, each pairing a receiver product ID with the product IDs it
        /// accepts. Seven profiles, 3329, 7078, 7088, 7132, 11008, 11035 and 11068, have empty
        /// lists and so accept any Standard device with the same vendor ID. Lists overlap: 2622 and
        /// 2630 both name 2621, 2652 and 2663 both name 2650, and 14856 and 14857 both name 14853
        /// and 14854. 11015 alone lists six products. The last two profiles pass 11925 as a third
        /// argument.
        /// </summary>
        internal static readonly ReceiverProfile[] Profiles = new ReceiverProfile[44]
        {
        new ReceiverProfile(2622, new int[1]
        {
            2621
        }),
        new ReceiverProfile(2624, new int[1]
        {
            2623
        }),
        new ReceiverProfile(2626, new int[1]
        {
            2625
        }),
        new ReceiverProfile(2628, new int[1]
        {
            2627
        }),
        new ReceiverProfile(2630, new int[1]
        {
            2621
        }),
        new ReceiverProfile(2632, new int[1]
        {
            2623
        }),
        new ReceiverProfile(2634, new int[1]
        {
            2625
        }),
        new ReceiverProfile(2636, new int[1]
        {
            2627
        }),
        new ReceiverProfile(2652, new int[1]
        {
            2650
        }),
        new ReceiverProfile(2660, new int[1]
        {
            2658
        }),
        new ReceiverProfile(2663, new int[1]
        {
            2650
        }),
        new ReceiverProfile(2667, new int[1]
        {
            2665
        }),
        new ReceiverProfile(2675, new int[1]
        {
            2673
        }),
        new ReceiverProfile(2680, new int[1]
        {
            2678
        }),
        new ReceiverProfile(2703, new int[1]
        {
            2702
        }),
        new ReceiverProfile(2706, new int[1]
        {
            2705
        }),
        new ReceiverProfile(2709, new int[1]
        {
            2708
        }),
        new ReceiverProfile(2711, new int[1]
        {
            2710
        }),
        new ReceiverProfile(3329, System.Array.Empty<int>()),
        new ReceiverProfile(7010, new int[1]
        {
            7022
        }),
        new ReceiverProfile(7013, new int[1]
        {
            7006
        }),
        new ReceiverProfile(7014, new int[1]
        {
            6988
        }),
        new ReceiverProfile(7039, new int[1]
        {
            7038
        }),
        new ReceiverProfile(7041, new int[1]
        {
            7040
        }),
        new ReceiverProfile(7060, new int[1]
        {
            7086
        }),
        new ReceiverProfile(7078, System.Array.Empty<int>()),
        new ReceiverProfile(7088, System.Array.Empty<int>()),
        new ReceiverProfile(7132, System.Array.Empty<int>()),
        new ReceiverProfile(10754, new int[1]
        {
            10752
        }),
        new ReceiverProfile(10755, new int[1]
        {
            10753
        }),
        new ReceiverProfile(10757, new int[1]
        {
            10759
        }),
        new ReceiverProfile(10760, new int[1]
        {
            10761
        }),
        new ReceiverProfile(10764, new int[1]
        {
            10763
        }),
        new ReceiverProfile(10767, new int[1]
        {
            10766
        }),
        new ReceiverProfile(10770, new int[1]
        {
            10768
        }),
        new ReceiverProfile(10778, new int[1]
        {
            10779
        }),
        new ReceiverProfile(11008, System.Array.Empty<int>()),
        new ReceiverProfile(11015, new int[6]
        {
            11024, 11025, 11026, 11043, 11062, 11063
        }),
        new ReceiverProfile(11035, System.Array.Empty<int>()),
        new ReceiverProfile(11068, System.Array.Empty<int>()),
        new ReceiverProfile(14856, new int[2]
        {
            14853, 14854
        }),
        new ReceiverProfile(14857, new int[2]
        {
            14853, 14854
        }),
        new ReceiverProfile(17230, new int[2]
        {
            17228, 17229
        }, 11925),
        new ReceiverProfile(20550, new int[2]
        {
            17228, 17229
        }, 11925)
        };
    }
}
