/*
 * Tracks the battery of the 0x2502 receiver on one physical key. VerifyWithProvider registers a
 * claim matched by physical key and may swap the starting id for a stable one the provider
 * resolves. ApplyConfirmedBattery publishes a parsed reading and marks the tracker verified; after
 * that, ReportStatus and MarkSleeping republish the stored values. RetainReceivers decides in each
 * cycle which receivers stay active, go to sleep or are removed.
 */
using System;

#nullable enable

namespace Devices
{
	sealed class ReceiverBatteryTracker(string physicalKey, string id)
	{
		/// <summary>
		/// Starting device id, replaced once the provider resolves a stable one.
		/// </summary>
		string id = id;
		bool verified;
		int lastBattery = -1;
		bool lastCharging, sleeping;

		public string Id
		{
			get => id;
			private set => id = value;
		}

		public bool Verified
		{
			get => verified;
			private set => verified = value;
		}

		public int LastBattery
		{
			get => lastBattery;
			private set => lastBattery = value;
		}

		public bool LastCharging
		{
			get => lastCharging;
			private set => lastCharging = value;
		}

		public bool IsSleeping
		{
			get => sleeping;
			private set => sleeping = value;
		}

		public string? InputPath { get; set; }
		public string? OutputPath { get; set; }

		string ReceiverRoute => Localization.StringTable.BfL() + physicalKey;

		/// <summary>
		/// Returns false for a null level without calling the provider. Otherwise it is true only
		/// when the provider's TryUpdateLevel for Id returns false.
		/// </summary>
		public bool IsBatteryChanged(EasyBluetooth.Services.Providers.IBatteryProviderContext context, int? level)
			=> level != null && !context.TryUpdateLevel(Id, level.Value);

		BatteryProtocol.DeviceRegistration Claim => new()
		{
			PluginId = Localization.StringTable.aek(),
			Source = EasyBluetooth.Models.DeviceSource.Flydigi,
			PhysicalKey = physicalKey,
			VendorId = 0x37D7,
			ProductId = 0x2502,
			RouteKey = ReceiverRoute,
			RoleKey = Localization.StringTable.PZ(),
			MatchType = BatteryProtocol.MatchKind.ByPhysicalKey,
			ModelKey = Localization.StringTable.Bfl(),
			CandidateDisplayName = Localization.StringTable.To(),
			CandidateDeviceId = Id,
		};

		/// <summary>
		/// Adoption happens only before the first confirmed battery, and only for a non-blank
		/// resolved id whose name equals the receiver's display name. The claim is then registered
		/// again to carry the new id.
		/// </summary>
		public void VerifyWithProvider(EasyBluetooth.Services.Providers.IBatteryProviderContext context)
		{
			context.RegisterDevice(Claim);
			if (!Verified && context.TryResolveDevice(Localization.StringTable.aek(), physicalKey, Localization.StringTable.PZ(),
				out var stable, out var via) && !string.IsNullOrWhiteSpace(stable) && via == Localization.StringTable.To())
			{ Id = stable; context.RegisterDevice(Claim); }
		}

		public void ApplyConfirmedBattery(EasyBluetooth.Services.Providers.IBatteryProviderContext context, int percent, bool charging)
		{
			context.ApplyRegistry(new()
			{
				PluginId = Localization.StringTable.aek(), Source = EasyBluetooth.Models.DeviceSource.Flydigi, PhysicalKey = physicalKey,
				VendorId = 0x37D7, ProductId = 0x2502, RouteKey = ReceiverRoute, RoleKey = Localization.StringTable.PZ(),
				ModelKey = Localization.StringTable.Bfl(), DisplayName = Localization.StringTable.To(), ConfirmedDeviceId = Id
			});
			context.UpsertDevice(Localization.StringTable.To(), Id, percent, Localization.StringTable.Qz(),
				EasyBluetooth.Models.DeviceSource.Flydigi, false, false, false, charging, false, null);
			// A confirmed reading also clears the sleeping state, so a receiver that wakes up
			// reports as active again.
			Verified = true; LastBattery = percent; LastCharging = charging; IsSleeping = false;
		}

		public void MarkSleeping(EasyBluetooth.Services.Providers.IBatteryProviderContext context)
		{
			// Drops the stored device paths and clears charging but keeps LastBattery, so the last
			// level stays visible in the sleeping report.
			InputPath = OutputPath = null; IsSleeping = true; LastCharging = false; ReportStatus(context);
		}

		public void ReportStatus(EasyBluetooth.Services.Providers.IBatteryProviderContext context)
		{
			// Nothing is reported until ApplyConfirmedBattery has run, so an unconfirmed receiver
			// never appears with the initial -1 level.
			if (Verified) context.UpsertDevice(Localization.StringTable.To(), Id, LastBattery, Localization.StringTable.Qz(),
				EasyBluetooth.Models.DeviceSource.Flydigi, false, IsSleeping, false, LastCharging, true, null);
		}

		public static void RetainReceivers(System.Collections.Generic.Dictionary<string, ReceiverBatteryTracker> targets,
			System.Collections.Generic.IReadOnlySet<string> seen, System.Collections.Generic.IReadOnlySet<string> present, bool confirmWhenIdle,
			bool queryInFlight, EasyBluetooth.Services.Providers.IBatteryProviderContext context,
			System.Collections.Generic.ISet<string> active)
		{
			// Copies the keys first so routes can be removed while looping, and routes seen this
			// cycle are only marked active. An unseen route is kept when it is present, when
			// confirmWhenIdle is false, when a query is in flight, or when it starts with
			// StringTable.VP() and any route is present (&& binds tighter than ||). Kept routes
			// are re-verified, then slept under confirmWhenIdle or reported as before. For
			// example, with confirmWhenIdle true, no query in flight and an empty present set, an
			// unseen route is removed.
			foreach (var route in new System.Collections.Generic.List<string>(targets.Keys))
			{
				var target = targets[route];
				if (seen.Contains(route)) active.Add(target.Id);
				else if ((present.Contains(route) || !confirmWhenIdle) || queryInFlight || route.StartsWith(Localization.StringTable.VP(), StringComparison.OrdinalIgnoreCase) && present.Count > 0)
				{ target.VerifyWithProvider(context); if (confirmWhenIdle) target.MarkSleeping(context); else target.ReportStatus(context); active.Add(target.Id); }
				else
				{ context.RemoveDevice(target.Id); targets.Remove(route); }
			}
		}
	}
}
