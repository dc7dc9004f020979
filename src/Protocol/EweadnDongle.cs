/*
 * Builds device keys and registrations and applies them to a battery provider context. Confirm
 * writes a registration as a confirmed registry entry. Register rebinds existing entries to the
 * registration and can remove the candidate device.
 */
using System;
using System.Collections.Generic;
using App.Codecs;
using BatteryProtocol;
using EasyBluetooth.Services.Providers;
using Localization;

namespace Protocol;

internal static class EweadnDongle
{
	internal const string PluginId = "eweadn-2.4g-plugin";

	/// <summary>
	/// Modern-protocol devices are keyed by the physical key alone. Others get a key built from the
	/// physical key plus vendor and product IDs.
	/// </summary>
	internal static string BuildDeviceKey(string physicalKey,int vendorId,int productId)
	{
		if (!PacketFormat.ModernProtocol.IsModernDevice(vendorId,productId))
		{
			return DeviceBatteryRefresher.BuildKeyFromIds(physicalKey,vendorId,productId);
		}
		return physicalKey;
	}

	internal static bool IsTracked(string physicalKey,int vendorId,int productId,IReadOnlySet<string> trackedKeys)
	{
		// Only primary legacy-protocol devices can count as tracked, whatever keys the set holds.
		return PacketFormat.LegacyProtocol.IsPrimaryDevice(vendorId,productId)&&trackedKeys.Contains(BuildDeviceKey(physicalKey,vendorId,productId));
	}

	internal static DeviceRegistration CreateRegistration(string physicalKey,int vendorId,int productId,string deviceId,string displayName)
	{
		// The model key depends only on the primary legacy check, and the IDs are narrowed to
		// ushort.
		return new DeviceRegistration
		{
			PluginId=StringTable.aea(),
			Source=EasyBluetooth.Models.DeviceSource.Eweadn,
			PhysicalKey=physicalKey,
			VendorId=(ushort)vendorId,
			ProductId=(ushort)productId,
			ModelKey=PacketFormat.LegacyProtocol.IsPrimaryDevice(vendorId,productId)?StringTable.BHn():StringTable.BHN(),
			CandidateDeviceId=deviceId,
			CandidateDisplayName=displayName,
			AllowVidPidFallback=false,
			PromoteHistoricalIdentity=false
		};
	}

	internal static void Confirm(IBatteryProviderContext context,DeviceRegistration registration)
	{
		context.ApplyRegistry(new BatteryUpdate
		{
			PluginId=registration.PluginId,
			Source=registration.Source,
			PhysicalKey=registration.PhysicalKey,
			VendorId=registration.VendorId,
			ProductId=registration.ProductId,
			ModelKey=registration.ModelKey,
			DisplayName=registration.CandidateDisplayName,
			ConfirmedDeviceId=registration.CandidateDeviceId,
			PromoteHistoricalIdentity=registration.PromoteHistoricalIdentity
		});
	}

	internal static void Register(IBatteryProviderContext context,DeviceRegistration registration,bool force)
	{
		string deviceId=registration.CandidateDeviceId;
		// Both lookups run, by physical key and by candidate ID. If either one rebinds, or force
		// is set, the candidate device is removed.
		bool physicalRebound=Rebind(context,registration,deviceId,registration.PhysicalKey);
		bool candidateRebound=Rebind(context,registration,deviceId,deviceId);
		if (force|physicalRebound|candidateRebound)
		{
			context.RemoveDevice(deviceId);
		}
	}

	private static bool Rebind(IBatteryProviderContext context,DeviceRegistration registration,string deviceId,string key)
	{
		// Rebinds only when the key resolves, under the role key, to the same device ID ignoring
		// case. The copy carries that key and invalidates the historical identity.
		if (!context.TryResolveDevice(StringTable.aea(),key,registration.EffectiveRoleKey,out string resolvedId,out _)||!deviceId.Equals(resolvedId,StringComparison.OrdinalIgnoreCase))
		{
			return false;
		}
		DeviceRegistration rebound=registration with
		{
			PhysicalKey=key,
			InvalidateHistoricalIdentity=true
		};
		context.RegisterDevice(rebound);
		return true;
	}
}
