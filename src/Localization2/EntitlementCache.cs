/*
 * Keeps an EntitlementState in AppSettings across runs. Save turns it into JSON, encrypts it with
 * Windows DPAPI for the current user, encodes it as Base64 and stores it behind the "dpapi:"
 * marker along with the save time in Unix seconds. Load reverses those steps. Every public method
 * catches its own failures, so callers get null or nothing instead of an exception.
 */
using System.Text;
using System.Text.Json;
using App.Controls;
using EasyBluetooth.Services;

namespace Localization2;

public sealed class EntitlementCache
{
    /// <summary>
    /// Marks a payload that Save wrote; Load clears any stored value that lacks it.
    /// </summary>
    private const string CachePrefix = "dpapi:";

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = false,
        PropertyNameCaseInsensitive = true
    };

    public DateTimeOffset? GetCacheUpdatedAt()
    {
        try
        {
            var unixSeconds = AppSettings.EntitlementCacheUpdatedAtUtcUnixSeconds;
            if (unixSeconds is null)
            {
                return null;
            }

            // FromUnixTimeSeconds throws for values out of range, and the catch turns that into
            // null.
            return DateTimeOffset.FromUnixTimeSeconds(unixSeconds.Value);
        }
        catch
        {
            return null;
        }
    }

    public EntitlementState? Load()
    {
        try
        {
            var payload = AppSettings.EntitlementCacheJson;
            if (string.IsNullOrWhiteSpace(payload))
            {
                return null;
            }

            if (!payload.StartsWith(CachePrefix, StringComparison.Ordinal))
            {
                // The unmarked value is dropped, so later loads return early on the empty string.
                Clear();
                return null;
            }

            var encoded = payload[CachePrefix.Length..];
            var json = Unprotect(encoded);
            return JsonSerializer.Deserialize<EntitlementState>(json, JsonOptions);
        }
        catch
        {
            // Bad Base64, a failed decryption such as data written by another Windows user, or
            // malformed JSON all return null here, but the stored value is kept.
            return null;
        }
    }

    public void Save(EntitlementState entitlement)
    {
        try
        {
            var json = JsonSerializer.Serialize(entitlement, JsonOptions);
            var encoded = Protect(json);
            AppSettings.EntitlementCacheJson = CachePrefix + encoded;
            // The timestamp is set only after the payload, so a failed payload write keeps the old
            // time.
            AppSettings.EntitlementCacheUpdatedAtUtcUnixSeconds = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        }
        catch (Exception ex)
        {
            Logger.Error("[App] SaveEntitlementCache.Failed: " + StatusFormatter.FormatException(ex), "SaveEntitlementCache");
        }
    }

    public void Clear()
    {
        try
        {
            AppSettings.EntitlementCacheJson = string.Empty;
            // Both values are cleared so that GetCacheUpdatedAt reports no time for a cache that
            // is gone.
            AppSettings.EntitlementCacheUpdatedAtUtcUnixSeconds = null;
        }
        catch
        {
        }
    }

    private static string Protect(string plaintext)
    {
        var data = Encoding.UTF8.GetBytes(plaintext);
        // Uses no extra entropy and CurrentUser scope, so only the same user account can decrypt
        // the bytes.
        var protectedBytes = System.Security.Cryptography.ProtectedData.Protect(
            data,
            null,
            System.Security.Cryptography.DataProtectionScope.CurrentUser);
        return Convert.ToBase64String(protectedBytes);
    }

    private static string Unprotect(string base64)
    {
        var bytes = Convert.FromBase64String(base64);
        var unprotected = System.Security.Cryptography.ProtectedData.Unprotect(
            bytes,
            null,
            System.Security.Cryptography.DataProtectionScope.CurrentUser);
        return Encoding.UTF8.GetString(unprotected);
    }
}
