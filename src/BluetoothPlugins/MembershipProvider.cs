/*
 * Builds the membership state for the Full channel. ConnectAsync resolves the signed-in user and
 * calls FetchExpirationAsync for product kind 1, which queries the backend and checks the reply
 * against the local license secret through ExpirationParser. The resulting entitlement is then put
 * into an EntitlementState, and its flat ownership fields are derived from it.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using App.Controls;
using App.Taskbar;
using EasyBluetooth.Models;
using Localization2;
using EntitlementState = Localization2.EntitlementState;

namespace BluetoothPlugins;

public sealed class MembershipProvider : IDeviceConnector
{
	private readonly BackendClient _api;

	public BatteryState Channel => BatteryState.Full;

	public MembershipProvider(BackendClient api)
	{
		_api = api;
	}

	public async Task<ProductEntitlement> FetchExpirationAsync(int productKind, string userId, CancellationToken cancellationToken)
	{
		string secret = null;
		ExpirationQueryResult expirationQueryResult = await _api.QueryExpiration(productKind, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
		// Cancellation is checked again after the await, so a cancelled call never goes on to read
		// the license file.
		cancellationToken.ThrowIfCancellationRequested();
		secret = LicenseVerifier.ReadLicenseFile();
		// A 200 reply that carries data must be signature-checked, so a blank secret stops here
		// instead of reaching the verify callback.
		if (!expirationQueryResult.DataIsNull && expirationQueryResult.Code == 200 && string.IsNullOrWhiteSpace(secret))
		{
			throw new EntitlementException(Localization.StringTable.CzZ());
		}
		// The lambda captures secret, so the parser verifies with the value just read; any
		// EntitlementException it throws propagates uncaught.
		return ExpirationParser.BuildEntitlement(expirationQueryResult, userId, (payload, sign) => LicenseVerifier.VerifySignature(payload, sign, secret), DateTimeOffset.UtcNow);
	}

	public async Task<EntitlementState> ConnectAsync(CancellationToken cancellationToken)
	{
		string userId = AuthService.UserId;
		if (userId == null)
		{
			userId = string.Empty;
		}
		ProductEntitlement vip = await FetchExpirationAsync(1, userId, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
		// ExeCacheSchemaVersion 1 marks the state as already in nested form, so WithVerifiedAt
		// returns it unchanged.
		return (EntitlementState.ForChannel(Channel) with
		{
			UserId = userId,
			ExeCacheSchemaVersion = 1,
			Vip = vip
		}).WithVerificationAt(DateTimeOffset.UtcNow);
	}
}
