/*
 * Tracks one wireless controller's battery for the battery provider. It publishes a registration
 * claim, can adopt a stored device id by model name before any reading arrives, and then applies
 * parsed readings. When the controller's identity or key changes, it moves or drops the provider
 * entry. In each cycle, BindByName clears Fresh and registers, ApplyReading updates identity and
 * battery, and ReportLastKnown republishes the last value. RetainTrackers prunes trackers whose
 * route was not seen, and Id, Identity and LastBattery are the state every step reads and
 * rewrites.
 */
using System;
using System.Linq;

#nullable enable

namespace Devices
{
	sealed class DeviceBatteryTracker
	{
		string physical; ushort pid; string id; DeviceIdentity2? identity; int lastBattery; bool fresh;

		string? inputPath, outputPath;

		const string PluginName = "flydigi-2.4g-plugin";

		/// <summary>
		/// Id starts as a provisional key built from the physical key. LastBattery -1 means no
		/// battery reading has been applied yet.
		/// </summary>
		public DeviceBatteryTracker(string physical, ushort pid) { this.physical = physical; this.pid = pid; id = Localization.StringTable.BfG() + this.physical; lastBattery = -1; }

		public string Id
		{
			get => id;
			private set => id = value;
		}

		public DeviceIdentity2? Identity
		{
			get => identity;
			private set => identity = value;
		}

		public int LastBattery
		{
			get => lastBattery;
			private set => lastBattery = value;
		}

		public bool Fresh
		{
			get => fresh;
			private set => fresh = value;
		}

		public string? InputPath
		{
			get => inputPath;
			set => inputPath = value;
		}

		public string? OutputPath
		{
			get => outputPath;
			set => outputPath = value;
		}

		string Route => Localization.StringTable.Bfg() + pid.ToString(Localization.StringTable.hW()) + Localization.StringTable.hv() + physical;

		/// <summary>
		/// Null until ApplyReading has set an identity.
		/// </summary>
		public DeviceStatus? Observation => Identity != null ? new(Identity, Id, Fresh, LastBattery, false) : null;

		/// <summary>
		/// Rebuilt on every read from current state, so after Id, Identity or candidateName change
		/// the claim must be registered again to carry them. CandidateDeviceId stays null until
		/// either an identity or a candidate name is known.
		/// </summary>
		BatteryProtocol.DeviceRegistration Claim
		{
			get => new()
			{
				PluginId = Localization.StringTable.aek(),
				Source = EasyBluetooth.Models.DeviceSource.Flydigi,
				PhysicalKey = physical,
				VendorId = 0x37D7,
				ProductId = pid,
				RouteKey = Route,
				RoleKey = Localization.StringTable.PZ(),
				MatchType = BatteryProtocol.MatchKind.ByIdentity,
				ModelKey = Identity?.Model.Key,
				CandidateDeviceId = Identity != null || candidateName != null ? Id : null,
				CandidateDisplayName = Identity?.Model.Name ?? candidateName
			};
		}

		string? candidateName;

		/// <summary>
		/// Resolution is tried only while no reading has supplied an identity. The resolved id is
		/// adopted only if its name equals a known model name; any other name leaves Id unchanged.
		/// </summary>
		public void BindByName(EasyBluetooth.Services.Providers.IBatteryProviderContext context)
		{
			Fresh = false;
			context.RegisterDevice(Claim);

			if (Identity == null && context.TryResolveDevice(Localization.StringTable.aek(),
				physical, Localization.StringTable.PZ(), out var identityKey, out var Via)
				&& DeviceModels2.Models.Any(model => model.Name == Via))
			{
				Id = identityKey;
				candidateName = Via;
				// Registers again so the provider sees the adopted id and candidate name.
				context.RegisterDevice(Claim);
			}
		}

		/// <summary>
		/// resolveId takes precedence over the key derived from the identity. It is skipped when
		/// the identity is unchanged, so Id stays stable across readings from the same controller.
		/// </summary>
		public void ApplyReading(EasyBluetooth.Services.Providers.IBatteryProviderContext context,
			BatteryReading value, Func<DeviceIdentity2, string?> resolveId)
		{
			var sameIdentity = Identity?.MatchesIdentity(value.Identity) == true;
			var identityKey = sameIdentity
				? Id
				: resolveId(value.Identity) ?? value.Identity.ToKey().Replace(Localization.StringTable.TP(), Localization.StringTable.BfG());
			// A different controller now reports on this route. The old entry is removed unless it
			// maps to the same key, and the old battery value is dropped so it is never reported
			// for the new device.
			if (!sameIdentity && Identity != null)
			{
				if (Id != identityKey)
					context.RemoveDevice(Id);
				LastBattery = -1;
			}
			else if (Identity == null && candidateName != null && Id != identityKey)
			{
				// For a name-resolved candidate, a first reading of the same model moves the
				// provider entry to the new key, while a different model drops the entry.
				if (candidateName == value.Identity.Model.Name)
					context.UpdateDeviceStatus(Id, identityKey, EasyBluetooth.Models.DeviceSource.Flydigi,
						value.Identity.Model.Name);
				else
					context.RemoveDevice(Id);
			}

			Identity = value.Identity;
			Id = identityKey;
			context.RegisterDevice(Claim);
			// A negative percent still updates identity and claim. It confirms no registry entry
			// and leaves LastBattery and Fresh unchanged.
			if (value.Percent < 0)
				return;
			// Confirms the route under the resolved id before the reading is upserted.
			context.ApplyRegistry(new()
			{
				PluginId = Localization.StringTable.aek(), Source = EasyBluetooth.Models.DeviceSource.Flydigi, PhysicalKey = physical,
				VendorId = 0x37D7, ProductId = pid, RouteKey = Route, RoleKey = Localization.StringTable.PZ(),
				ModelKey = value.Identity.Model.Key, DisplayName = value.Identity.Model.Name, ConfirmedDeviceId = Id
			});
			LastBattery = value.Percent;
			Fresh = true;
			context.UpsertDevice(value.Identity.Model.Name, Id, LastBattery, Localization.StringTable.Qz(),
				EasyBluetooth.Models.DeviceSource.Flydigi, false, false, false, false, false, null);
		}

		/// <summary>
		/// Republishes the last battery with different flags from ApplyReading. Nothing is sent
		/// until both an identity and a non-negative reading exist.
		/// </summary>
		public void ReportLastKnown(EasyBluetooth.Services.Providers.IBatteryProviderContext context)
		{
			Fresh = false;
			if (Identity != null && LastBattery >= 0)
				context.UpsertDevice(Identity.Model.Name, Id, LastBattery, Localization.StringTable.Qz(),
					EasyBluetooth.Models.DeviceSource.Flydigi, false, true, false, false, true, null);
		}

		public static void RetainTrackers(System.Collections.Generic.Dictionary<string, DeviceBatteryTracker> targets,
			System.Collections.Generic.IReadOnlySet<string> seen, bool confirmWhenIdle,
			EasyBluetooth.Services.Providers.IBatteryProviderContext context, System.Collections.Generic.ISet<string> active)
		{
			// Iterates a snapshot so entries can be removed during the loop. With confirmWhenIdle
			// false every tracker is kept; otherwise unseen routes are removed from both the
			// provider and the dictionary.
			foreach (var (route, target) in targets.ToArray())
				if (seen.Contains(route) || !confirmWhenIdle)
					active.Add(target.Id);
				else
				{
					context.RemoveDevice(target.Id);
					targets.Remove(route);
				}
		}
	}
}
