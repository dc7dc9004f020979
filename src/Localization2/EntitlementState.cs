/*
 * Holds a cached entitlement record in two shapes: nested ProductEntitlement values for Vip and
 * Addon, and flat ownership flags with expiry times. WithVerificationAt recomputes the flat fields
 * from the nested ones. WithVerifiedAt first converts a schema-0 Full-channel record into nested
 * form and then does the same. ForChannel gives an all-default starting point that callers extend
 * with a with-expression.
 */
using System;

namespace Localization2;

public sealed record EntitlementState
{
	public int ExeCacheSchemaVersion { get; set; }

	public ProductEntitlement Vip { get; set; } = new ProductEntitlement();

	public ProductEntitlement Addon { get; set; } = new ProductEntitlement();

	public EntitlementState WithVerificationAt(DateTimeOffset now)
	{
		// Each flag is computed at now, so it is true only if the record is confirmed, was
		// verified within 72 hours and has not expired. Verified and the message depend on the Vip
		// record alone.
		return this with
		{
			VipOwned = Vip.IsActive(now),
			VipExpireAtBeijing = Vip.ExpireAtBeijing,
			Addon24GOwned = Addon.IsActive(now),
			Addon24GExpireAtBeijing = Addon.ExpireAtBeijing,
			Verified = Vip.Verification == PowerState.Fast,
			VerificationMessage = ((Vip.Verification == PowerState.Fast) ? null : Localization.StringTable.pk())
		};
	}

	public EntitlementState WithVerifiedAt(DateTimeOffset? verifiedAt, DateTimeOffset now)
	{
		// Only schema-0 records on the Full channel are migrated; every other record comes back as
		// is.
		if (Channel != BatteryState.Full || ExeCacheSchemaVersion >= 1)
		{
			return this;
		}
		// The old timestamp carries over only if it is not in the future and is at most 72 hours
		// old. A value 80 hours old gives null, which leaves both products inactive until a fresh
		// check.
		bool recentlyVerified = Verified && verifiedAt.HasValue && verifiedAt.GetValueOrDefault() <= now && now - verifiedAt.GetValueOrDefault() <= TimeSpan.FromHours(72.0);
		EntitlementState migrated = this with
		{
			ExeCacheSchemaVersion = 1,
			Vip = new ProductEntitlement
			{
				ConfirmedOwned = VipOwned,
				ExpireAtBeijing = VipExpireAtBeijing,
				LastVerifiedAtUtc = recentlyVerified ? verifiedAt : null
			},
			Addon = new ProductEntitlement
			{
				ConfirmedOwned = Addon24GOwned,
				ExpireAtBeijing = Addon24GExpireAtBeijing,
				LastVerifiedAtUtc = recentlyVerified ? verifiedAt : null
			}
		};
		return migrated.WithVerificationAt(now);
	}

	public DateTimeOffset TimestampUtc { get; set; } = DateTimeOffset.UtcNow;

	public string UserId { get; set; }

	public bool VipOwned { get; set; }

	public DateTime? VipExpireAtBeijing { get; set; }

	public bool Addon24GOwned { get; set; }

	public DateTime? Addon24GExpireAtBeijing { get; set; }

	public int StoreOwnershipSchemaVersion { get; set; }

	public bool LegacyVipOwned { get; set; }

	public bool LegacyAddon24GOwned { get; set; }

	public bool ProOwned { get; set; }

	public bool Verified { get; set; }

	public string VerificationMessage { get; set; }

	public BatteryState Channel { get; set; }

	public static EntitlementState ForChannel(BatteryState channel)
	{
		return new EntitlementState
		{
			Channel = channel,
			UserId = null,
			VipOwned = false,
			VipExpireAtBeijing = null,
			Addon24GOwned = false,
			Addon24GExpireAtBeijing = null,
			StoreOwnershipSchemaVersion = 0,
			LegacyVipOwned = false,
			LegacyAddon24GOwned = false,
			ProOwned = false,
			Verified = false,
			VerificationMessage = null
		};
	}
}
