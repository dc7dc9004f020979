/*
 * Provides a plugin described by one static manifest that is flagged with Is24GPlugin, needs no
 * authorization and lists 32 supported-device entries. Metadata returns that same manifest object
 * each time, IsEnabled is a plain flag that starts true, and CreateBatteryProvider builds a new
 * provider on every call.
 */
using System;
using BatteryPlugins;
using EasyBluetooth.Services.Providers;
using Localization;
using UsbCapture;

namespace Plugins2
{
	public sealed class Plugin : PluginBase
	{
		public static readonly PluginManifest pluginInfo = new PluginManifest
		{
			Id = StringTable.aEp(),
			BrandName = StringTable.bzQ(),
			Version = new Version(1, 0, 0),
			Is24GPlugin = true,
			RequiresAuthorization = false,
			Description = StringTable.bzq(),
			DescriptionEn = StringTable.bzR(),
			SupportedDevices = new string[32]
			{
				StringTable.awh(), StringTable.bzr(), StringTable.bzS(), StringTable.bzs(), StringTable.bzT(), StringTable.bzt(), StringTable.bzU(), StringTable.bzu(), StringTable.bzV(), StringTable.bzv(),
				StringTable.bzW(), StringTable.bzw(), StringTable.bzX(), StringTable.bzx(), StringTable.bzY(), StringTable.bzy(), StringTable.awR(), StringTable.bzZ(), StringTable.bzz(), StringTable.CAA(),
				StringTable.CAa(), StringTable.CAB(), StringTable.awY(), StringTable.awZ(), StringTable.awS(), StringTable.awV(), StringTable.aXA(), StringTable.awT(), StringTable.awU(), StringTable.aWx(),
				StringTable.awW(), StringTable.awX()
			}
		};

		private bool isEnabled = true;

		PluginManifest PluginBase.Metadata => pluginInfo;

		public bool IsEnabled
		{
			get
			{
				return isEnabled;
			}
			set
			{
				isEnabled = value;
			}
		}

		/// <summary>
		/// A new provider is returned on each call, and the plugin keeps no reference to it.
		/// </summary>
		public IBatteryProvider CreateBatteryProvider()
		{
			return new LogitechBatteryProvider();
		}
	}
}
