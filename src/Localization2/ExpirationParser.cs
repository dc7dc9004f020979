/*
 * Turns a backend expiration reply into a ProductEntitlement. It throws EntitlementException on a
 * non-200 code, missing fields, a user mismatch, a failed signature or an unparsable expiry.
 */
using System;
using System.Globalization;
using EasyBluetooth.Models;

namespace Localization2;

public sealed class EntitlementException : InvalidOperationException
{
	private readonly string _reason;

	public string Reason => _reason;

	public EntitlementException(string reason)
		: base(reason)
	{
		_reason = reason;
	}
}
public static class ExpirationParser
{
	public static ProductEntitlement BuildEntitlement(ExpirationQueryResult queryResult, string userId, Func<string, string, bool> verifySignature, DateTimeOffset now)
	{
		if (queryResult.Code != 200)
		{
			throw new EntitlementException(Localization.StringTable.bes());
		}
		if (queryResult.DataIsNull)
		{
			// A reply without data counts as a verified answer of "not owned", since
			// ConfirmedOwned keeps its default of false.
			return new ProductEntitlement
			{
				Verification = PowerState.Fast,
				LastVerifiedAtUtc = now
			};
		}
		if (string.IsNullOrWhiteSpace(queryResult.Timestamp) || string.IsNullOrWhiteSpace(queryResult.ExpireTime) || string.IsNullOrWhiteSpace(queryResult.Sign) || queryResult.UserId != userId)
		{
			throw new EntitlementException(Localization.StringTable.beT());
		}
		// The signed text is Timestamp, UserId and ExpireTime joined with no separator.
		if (!verifySignature(queryResult.Timestamp + queryResult.UserId + queryResult.ExpireTime, queryResult.Sign))
		{
			throw new EntitlementException(Localization.StringTable.bet());
		}
		if (!DateTime.TryParseExact(queryResult.ExpireTime, Localization.StringTable.beU(), CultureInfo.InvariantCulture, DateTimeStyles.None, out var result))
		{
			if (!DateTimeOffset.TryParse(queryResult.ExpireTime, CultureInfo.InvariantCulture, DateTimeStyles.None, out var result2))
			{
				throw new EntitlementException(Localization.StringTable.beu());
			}
			// An expiry carrying its own offset is moved to UTC+8 wall-clock time. For example,
			// 16:00 UTC becomes 00:00 on the following day.
			result = result2.ToOffset(TimeSpan.FromHours(8.0)).DateTime;
		}
		else
		{
			// The Unspecified kind lets the DateTimeOffset below accept the +8 offset. A Utc or
			// Local kind with a differing offset would make that constructor throw.
			result = DateTime.SpecifyKind(result, DateTimeKind.Unspecified);
		}
		return new ProductEntitlement
		{
			ConfirmedOwned = new DateTimeOffset(result, TimeSpan.FromHours(8.0)) > now,
			ExpireAtBeijing = result,
			LastVerifiedAtUtc = now,
			Verification = PowerState.Fast
		};
	}
}
