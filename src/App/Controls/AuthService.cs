using System;
using System.IO;
using System.Threading.Tasks;
using App.Taskbar;
using BluetoothPlugins;
using EasyBluetooth.Services;
using Localization2;

namespace App.Controls;

/// <summary>
/// The app-wide account state: the sign-in session that SessionManager keeps in the Windows
/// credential vault, and the membership (VIP) state that EntitlementManager publishes after its
/// verification. Nothing here grants membership: only SetVipStatus, fed by that verification,
/// changes it.
/// </summary>
public static class AuthService
{
    private static readonly object vipLock = new();
    private static readonly Lazy<SessionManager> session = new(CreateSession);
    private static bool isVip;
    private static DateTime? vipExpirationTime;

    /// <summary>Raised after every change of the session (sign-in, refresh, load, sign-out).</summary>
    public static event Action? AuthStateChanged;

    /// <summary>Raised when the VIP flag or its expiry changes.</summary>
    public static event Action? VipStateChanged;

    public static SessionManager Session => session.Value;

    public static object SessionSyncRoot => Session.SyncRoot;

    public static string? UserId => Session.Snapshot.UserId;

    public static string? Token => Session.Snapshot.AccessToken;

    public static long CredentialRevision => Session.Snapshot.Revision;

    public static bool CredentialsLoaded => Session.CredentialsLoaded;

    public static bool IsLoggedIn => Session.Snapshot.IsLoggedIn;

    /// <summary>The access token is not usable, but a refresh token can bring the session back.</summary>
    public static bool IsSessionRecoverable => Session.Snapshot.IsRecoverable;

    public static bool HasRefreshToken => !string.IsNullOrWhiteSpace(Session.Snapshot.RefreshToken);

    public static bool HasUsableRefreshToken => Session.Snapshot.IsRecoverable;

    public static string DeviceId => AppSettings.AuthDeviceId;

    public static bool IsVip
    {
        get { lock (vipLock) { return isVip; } }
    }

    public static DateTime? VipExpirationTime
    {
        get { lock (vipLock) { return vipExpirationTime; } }
    }

    public static void SetVipStatus(bool vip, DateTime? expiration)
    {
        lock (vipLock)
        {
            if (isVip == vip && vipExpirationTime == expiration)
            {
                return;
            }
            isVip = vip;
            vipExpirationTime = expiration;
        }
        VipStateChanged?.Invoke();
    }

    public static void SetVipState(bool vip, DateTime? expiration) => SetVipStatus(vip, expiration);

    /// <summary>Loads the stored session from the credential vault.</summary>
    public static Task StartSessionAsync() => Task.Run(() => Session.RefreshSession(DeviceId));

    /// <summary>
    /// Clears the session (all stored tokens). With an expected revision it clears only while the
    /// session is still at that revision. Returns the new revision, or null when nothing was
    /// cleared.
    /// </summary>
    public static Task<long?> WaitForSessionStartTimeUtcMsAsync(string reason, long? expectedRevision)
        => Session.ApplyRevisionAsync(reason, expectedRevision);

    public static Task<long?> LogoutAsync(string reason, long? expectedRevision)
        => WaitForSessionStartTimeUtcMsAsync(reason, expectedRevision);

    /// <summary>True while the session is still the signed-out one of that revision.</summary>
    public static bool IsActiveConnection(long revision) => Session.IsRevisionUnchanged(revision);

    private static SessionManager CreateSession()
    {
        string folder = AppDataPaths.GetAppDataDirectory();
        var manager = new SessionManager(
            () => new CredentialStore(),
            message => Logger.Info(message),
            message => Logger.Warn(message),
            new MarkerFileLock(Path.Combine(folder, "auth.lock")),
            new MigrationContext(new Lazy<string>(() => AppSettings.AuthDeviceId), Path.Combine(folder, "auth.migrated")));
        manager.Changed += _ => AuthStateChanged?.Invoke();
        return manager;
    }
}
