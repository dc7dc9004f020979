/*
 * Tests entitlement handling. ExpirationParser.BuildEntitlement checks a reply's signature, user
 * and code against the fixed Now. EntitlementState turns entitlements into owned and verified
 * flags, and VerificationRetry.VerifyAsync handles a failed check. Real 2048-bit RSA keys sign and
 * verify through the Sign and VerifierFor helpers.
 */
using System.Security.Cryptography;
using System.Text;
using EasyBluetooth.Models;
using Localization2;
using Xunit;

namespace Program.Tests.AppServices;

public class MembershipTests
{
    private static readonly DateTimeOffset Now = new(2025, 6, 1, 0, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Signs the UTF-8 payload with SHA-256 and PKCS#1 v1.5 padding and returns Base64, the form
    /// VerifierFor decodes.
    /// </summary>
    private static string Sign(RSA key, string payload)
        => Convert.ToBase64String(key.SignData(Encoding.UTF8.GetBytes(payload), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));

    private static Func<string, string, bool> VerifierFor(RSA key)
        => (payload, sign) => key.VerifyData(Encoding.UTF8.GetBytes(payload), Convert.FromBase64String(sign), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);

    [Fact]
    public void ExpiryReplyWithAForeignSignatureIsRefusedAndTheServerKeyIsAccepted()
    {
        using RSA server = RSA.Create(2048);
        using RSA forger = RSA.Create(2048);
        const string expire = "2030-01-01T00:00:00+08:00";
        // The signed payload joins the reply's fourth, fifth and sixth fields with no separator.
        var forged = new ExpirationQueryResult(200, "ok", false, "1700000000", "u1", expire, Sign(forger, "1700000000u1" + expire));

        // The signature came from a different key, so building the entitlement throws.
        Assert.Throws<EntitlementException>(() => ExpirationParser.BuildEntitlement(forged, "u1", VerifierFor(server), Now));

        var genuine = forged with { Sign = Sign(server, "1700000000u1" + expire) };
        ProductEntitlement owned = ExpirationParser.BuildEntitlement(genuine, "u1", VerifierFor(server), Now);
        Assert.True(owned.ConfirmedOwned);
        Assert.True(owned.IsActive(Now));
        // The reply's expiry lies years ahead, yet IsActive is false 73 hours after Now.
        Assert.False(owned.IsActive(Now.AddHours(73)));
    }

    [Fact]
    public void ExpiryReplyForAnotherUserOrNotOkIsRefusedAndNoDataMeansNotOwned()
    {
        // Accepting every signature leaves only the user and code checks in play.
        Func<string, string, bool> acceptAll = (_, _) => true;
        var reply = new ExpirationQueryResult(200, "ok", false, "1", "other", "2030-01-01T00:00:00+08:00", "sig");
        Assert.Throws<EntitlementException>(() => ExpirationParser.BuildEntitlement(reply, "u1", acceptAll, Now));
        // Code 500 is refused even though the user now matches.
        Assert.Throws<EntitlementException>(() => ExpirationParser.BuildEntitlement(reply with { Code = 500, UserId = "u1" }, "u1", acceptAll, Now));

        // A reply with no data gives a not-owned entitlement instead of an exception.
        ProductEntitlement none = ExpirationParser.BuildEntitlement(reply with { DataIsNull = true }, "u1", acceptAll, Now);
        Assert.False(none.ConfirmedOwned);
        Assert.Equal(PowerState.Fast, none.Verification);
    }

    [Fact]
    public void NewEntitlementStateOwnsNothingAndAnExpiredSubscriptionStaysUnpaid()
    {
        EntitlementState state = EntitlementState.ForChannel(BatteryState.Full).WithVerificationAt(Now);
        Assert.False(state.VipOwned);
        Assert.False(state.Addon24GOwned);
        // A fresh state stays unverified even after WithVerificationAt.
        Assert.False(state.Verified);

        // Ownership is confirmed, but the expiry lies before Now.
        var expired = new ProductEntitlement { ConfirmedOwned = true, ExpireAtBeijing = new DateTime(2025, 5, 1), LastVerifiedAtUtc = Now, Verification = PowerState.Fast };
        EntitlementState withExpired = EntitlementState.ForChannel(BatteryState.Full) with { Vip = expired, Addon = expired };
        EntitlementState published = withExpired.WithVerificationAt(Now);
        Assert.False(published.VipOwned);
        Assert.False(published.Addon24GOwned);
        // Expired entitlements count as not owned, but the state still reads Verified.
        Assert.True(published.Verified);
    }

    [Fact]
    public void FailedVerificationKeepsEarlierResultButMarksItUnverified()
    {
        var vip = new ProductEntitlement { ConfirmedOwned = true, ExpireAtBeijing = new DateTime(2030, 1, 1), LastVerifiedAtUtc = Now, Verification = PowerState.Fast };
        EntitlementState start = EntitlementState.ForChannel(BatteryState.Full) with { Vip = vip };

        // The verifier throws EntitlementException, and GetAwaiter().GetResult() waits for the
        // task synchronously.
        EntitlementState result = VerificationRetry.VerifyAsync(
            start, false,
            (_, _) => throw new EntitlementException("bad signature"),
            () => true, _ => { }, (_, _, _) => { }, () => Now, CancellationToken.None).GetAwaiter().GetResult();

        Assert.Equal(PowerState.Slow, result.Vip.Verification);
        Assert.Equal("bad signature", result.Vip.FailureReason);
        Assert.False(result.Verified);
        // The start state keeps its Verification, so VerifyAsync returns a new state instead of
        // changing this one.
        Assert.Equal(PowerState.Fast, start.Vip.Verification);
    }
}
