/*
 * Describes one product's entitlement and decides whether it is active at a given moment. Being
 * active needs confirmed ownership, a verification within the last 72 hours, and an expiry still
 * in the future at UTC+8.
 */
using System;

namespace Localization2;

public sealed record ProductEntitlement
{
	public bool ConfirmedOwned { get; set; }

	public DateTime? ExpireAtBeijing { get; set; }

	public DateTimeOffset? LastVerifiedAtUtc { get; set; }

	public PowerState Verification { get; set; }

	public string? FailureReason { get; set; }

	public bool IsRecentlyVerified(DateTimeOffset now)
	{
		DateTimeOffset? lastVerifiedAtUtc = LastVerifiedAtUtc;
		// A verification time later than now is rejected, while one exactly 72 hours old still
		// counts.
		if (lastVerifiedAtUtc.HasValue && now >= lastVerifiedAtUtc.GetValueOrDefault() && now - lastVerifiedAtUtc.GetValueOrDefault() <= TimeSpan.FromHours(72.0))
		{
			return true;
		}
		return false;
	}

	public bool IsActive(DateTimeOffset now)
	{
		if (ConfirmedOwned && IsRecentlyVerified(now))
		{
			DateTime? expireAtBeijing = ExpireAtBeijing;
			if (expireAtBeijing.HasValue)
			{
				DateTime valueOrDefault = expireAtBeijing.GetValueOrDefault();
				return new DateTimeOffset(DateTime.SpecifyKind(valueOrDefault, DateTimeKind.Unspecified), TimeSpan.FromHours(8.0)) > now;
			}
		}
		return false;
	}

	/// <summary>
	/// Keeps ownership and expiry as they are, but marks the verification as Slow and records the
	/// reason.
	/// </summary>
	public ProductEntitlement WithFailure(string? reason)
	{
		return this with
		{
			Verification = PowerState.Slow,
			FailureReason = reason
		};
	}
}
