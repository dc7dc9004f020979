/*
 * Maps a ReportKind to the store product id read from AppSettings. Input maps to the Vip id,
 * Output to the add-on id and Feature to the Pro id; any other value gives an empty string.
 */
using App.Controls;

namespace Localization2;

public static class StoreProducts
{
	public const int CurrentSchemaVersion = 1;

	public const int LegacySchemaVersion = 2;

	public static string VipStoreProductId => AppSettings.StoreVipProductId;

	public static string Addon24GStoreProductId => AppSettings.StoreAddon24GProductId;

	public static string ProStoreProductId => AppSettings.StoreProProductId;

	public static string GetStoreProductId(ReportKind kind)
	{
		return kind switch
		{
			ReportKind.Input => VipStoreProductId, 
			ReportKind.Output => Addon24GStoreProductId, 
			ReportKind.Feature => ProStoreProductId, 
			_ => string.Empty, 
		};
	}
}
