/*
 * Describes a 2.4G battery plugin through a shared manifest and creates a new provider on each
 * request.
 */
using System;
using EasyBluetooth.Services.Providers;
using UsbCapture;

namespace BatteryProviders2
{
	public sealed class BatteryPlugin : PluginBase
	{
		/// <summary>
		/// The localized strings are read once, when the type is first initialized.
		/// </summary>
		public static readonly PluginManifest DefaultMetadata = new PluginManifest
		{
			Id = Localization.StringTable.GetPluginId(),
			BrandName = Localization.StringTable.GetBrandName(),
			Version = new Version(1, 0, 0),
			Is24GPlugin = true,
			RequiresAuthorization = false,
			Description = Localization.StringTable.GetDescription(),
			DescriptionEn = Localization.StringTable.GetDescriptionEn(),
			SupportedDevices = new[] { Localization.StringTable.GetSupportedDevice() }
		};

		/// <summary>
		/// An explicit implementation, so it is reachable only through a PluginBase reference.
		/// </summary>
		PluginManifest PluginBase.Metadata => DefaultMetadata;

		public IBatteryProvider CreateBatteryProvider()
		{
			// Each call returns a separate instance.
			return new FractalBatteryProvider();
		}

		/// <summary>
		/// Starts as true.
		/// </summary>
		public bool IsEnabled { get; set; } = true;
	}
}
