/*
 * Tests session handling. AuthTokens decides from unsigned JWTs whether a session is live or
 * recoverable. SessionManager stores sessions in an in-memory IDeviceCommands vault and guards
 * changes with a revision number. A sign-in, logout or server notice that names an outdated
 * revision is refused, so a stale notice cannot sign out a newer session. A second manager over
 * the same vault shows that a stored session can be read back.
 */
using System.Text;
using Localization2;
using Xunit;

namespace Program.Tests.AppServices;

public class SessionTests
{
    /// <summary>
    /// Dictionary-backed vault keyed by (scope, name); ListNames filters the keys by scope.
    /// </summary>
    private sealed class MemoryVault : IDeviceCommands
    {
        public readonly Dictionary<(string, string), string> Values = new();
        public IReadOnlyList<string> ListNames(string scope) => Values.Keys.Where(k => k.Item1 == scope).Select(k => k.Item2).ToList();
        public string? ReadValue(string scope, string name) => Values[(scope, name)];
        public void WriteValue(string scope, string name, string value) => Values[(scope, name)] = value;
        public void DeleteValue(string scope, string name) => Values.Remove((scope, name));
    }

    /// <summary>
    /// Produces a token with an "alg":"none" header, a payload holding only the expiry claim (named
    /// by StringTable) as Unix seconds, and a dummy signature. Each part is base64url: base64 with
    /// the '=' padding removed and '+' and '/' replaced by '-' and '_'.
    /// </summary>
    private static string Jwt(DateTimeOffset expiry)
    {
        static string Part(string json) => Convert.ToBase64String(Encoding.UTF8.GetBytes(json)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        return Part("{\"alg\":\"none\"}") + "." + Part($"{{\"{Localization.StringTable.ExpiryClaimName()}\":{expiry.ToUnixTimeSeconds()}}}") + ".sig";
    }

    [Fact]
    public void LiveAccessTokenIsLoggedInAndOnlyAValidRefreshTokenMakesASessionRecoverable()
    {
        string live = Jwt(DateTimeOffset.UtcNow.AddHours(1));
        string expired = Jwt(DateTimeOffset.UtcNow.AddHours(-1));

        // Logged in needs an access token that parses as a JWT and has not expired. An expired,
        // opaque or missing token all count as signed out.
        Assert.True(new AuthTokens("u1", live, null, 1).IsLoggedIn);
        Assert.False(new AuthTokens("u1", expired, null, 1).IsLoggedIn);
        Assert.False(new AuthTokens("u1", "opaque", null, 1).IsLoggedIn);
        Assert.False(new AuthTokens("u1", null, null, 1).IsLoggedIn);

        // Recoverable needs a user id and a live refresh token; the access token's state does not
        // matter here.
        Assert.True(new AuthTokens("u1", expired, live, 1).IsRecoverable);
        Assert.False(new AuthTokens("u1", expired, expired, 1).IsRecoverable);
        Assert.False(new AuthTokens("u1", expired, null, 1).IsRecoverable);
        Assert.False(new AuthTokens(null!, expired, live, 1).IsRecoverable);
    }

    [Fact]
    public void SignInStoresALiveSessionAndRefusesAnExpiredOne()
    {
        var vault = new MemoryVault();
        // The vault factory hands every manager the same MemoryVault; the other two callbacks are
        // ignored here.
        var manager = new SessionManager(() => vault, _ => { }, _ => { });
        int changes = 0;
        manager.Changed += _ => changes++;

        // An expired access token is a soft refusal that leaves no user behind. It also raises no
        // Changed event, which is why the count below is 1.
        PersistenceResult refused = manager.SignIn("u1", Jwt(DateTimeOffset.UtcNow.AddHours(-1)), null);
        Assert.Equal(ErrorKind.Soft, refused.Status);
        Assert.Null(manager.Snapshot.UserId);

        PersistenceResult stored = manager.SignIn("u1", Jwt(DateTimeOffset.UtcNow.AddHours(1)), Jwt(DateTimeOffset.UtcNow.AddDays(30)));
        Assert.True(stored.Applied);
        Assert.True(stored.FullyPersisted);
        Assert.True(manager.Snapshot.IsLoggedIn);
        Assert.Equal(1, changes);

        // A fresh manager reads the stored session back from the vault through RefreshSession.
        var reloaded = new SessionManager(() => vault, _ => { }, _ => { });
        AuthTokens loaded = reloaded.RefreshSession("device");
        Assert.Equal("u1", loaded.UserId);
        Assert.True(loaded.IsLoggedIn);
    }

    [Fact]
    public void StaleExpectationIsAHardErrorAndClearingSignsOut()
    {
        var vault = new MemoryVault();
        var manager = new SessionManager(() => vault, _ => { }, _ => { });
        manager.SignIn("u1", Jwt(DateTimeOffset.UtcNow.AddHours(1)), null);
        // Copies the current snapshot but with a revision the manager never issued.
        AuthTokens stale = manager.Snapshot with { Revision = 99 };

        // Signing in against that outdated expectation is a hard error, not a soft one.
        Assert.Equal(ErrorKind.Hard, manager.SignIn("u2", Jwt(DateTimeOffset.UtcNow.AddHours(1)), null, expected: stale).Status);

        // Committing the current revision under "logout" clears the user and every vault entry.
        // The revision it reports is the one the manager now holds.
        Assert.True(manager.TryCommitRevision("logout", manager.Snapshot.Revision, out long revision));
        Assert.Null(manager.Snapshot.UserId);
        Assert.True(manager.IsRevisionUnchanged(revision));
        Assert.Empty(vault.Values);
    }

    [Fact]
    public async Task InvalidSessionNoticeSignsOutItsRevisionButNoNewerSession()
    {
        // App.HandleRevisionAsync -> ApplySessionAsync -> AuthService.LogoutAsync(source, revision)
        // on a manager with the credential lock, as AuthService builds it.
        string lockPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".lock");
        var vault = new MemoryVault();
        var manager = new SessionManager(() => vault, _ => { }, _ => { }, new MarkerFileLock(lockPath));
        manager.SignIn("u1", Jwt(DateTimeOffset.UtcNow.AddHours(1)), Jwt(DateTimeOffset.UtcNow.AddDays(30)));
        // Revision of the session the server notice refers to.
        long noticed = manager.Snapshot.Revision;

        // Signing in again moves the revision on, so the notice for the old revision is ignored
        // (null) and the user stays signed in.
        manager.SignIn("u1", Jwt(DateTimeOffset.UtcNow.AddHours(2)), Jwt(DateTimeOffset.UtcNow.AddDays(30)));
        Assert.Null(await manager.ApplyRevisionAsync("server", noticed));
        Assert.True(manager.Snapshot.IsLoggedIn);

        // Another process replaced the stored session since this one last read it.
        var accessEntry = vault.Values.Keys.Single(k => vault.Values[k] == manager.Snapshot.AccessToken);
        long current = manager.Snapshot.Revision;
        vault.Values[accessEntry] = Jwt(DateTimeOffset.UtcNow.AddHours(3));
        // Even with the current revision, a vault that no longer matches what this manager read is
        // not signed out; the user stays u1.
        Assert.Null(await manager.ApplyRevisionAsync("server", current));
        Assert.Equal("u1", manager.Snapshot.UserId);

        // With the revision read from the snapshot now, the notice applies: it returns the new
        // revision and empties the vault.
        long? signedOut = await manager.ApplyRevisionAsync("server", manager.Snapshot.Revision);
        Assert.NotNull(signedOut);
        Assert.Empty(vault.Values);
        Assert.True(manager.IsRevisionUnchanged(signedOut!.Value));
        File.Delete(lockPath);
    }
}
