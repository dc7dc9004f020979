/*
 * Exposes the battery plugin to the host. It holds a static manifest with brand text, the model
 * names from DeviceCatalog3.Supported and four search keywords, and creates a new LinkedProvider
 * on each call. Its enabled flag starts as true.
 */
using UsbCapture;
using EasyBluetooth.Services.Providers;
using global::EasyBluetooth.Models;
using App.Codecs;
using Devices;
using Localization;

namespace Battery.Plugins;

/// <summary>
/// Gravastar 电量插件
/// </summary>
public sealed class GravastarPlugin : PluginBase
{
	private bool enabled = true;

	public static readonly PluginManifest Manifest = new PluginManifest
	{
		Id = StringTable.BcT(),
		BrandName = StringTable.uE(),
		DeviceSource = DeviceSource.Gravastar,
		Version = new global::System.Version(1, 0, 0),
		Is24GPlugin = true,
		Description = StringTable.CeZ(),
		DescriptionEn = StringTable.Cez(),
		ImportantNotice = StringTable.CFA(),
		ImportantNoticeEn = StringTable.CFa(),
		SupportedDevices = DeviceCatalog3.Supported.Select((KeyBinding n) => n.Name).ToArray(),
		SearchKeywords = new string[4] { StringTable.CFB(), StringTable.Cew(), StringTable.CFb(), StringTable.CFC() },
		Author = StringTable.kq()
	};

	/// <summary>
	/// The explicit interface member returns the same static manifest for every instance.
	/// </summary>
	PluginManifest PluginBase.Metadata => Manifest;

	public IBatteryProvider CreateBatteryProvider()
	{
		return new LinkedProvider();
	}

	public bool IsEnabled
	{
		get
		{
			return enabled;
		}
		set
		{
			enabled = value;
		}
	}

}
