/*
 * Defines result records for authentication errors, token refreshes and revision notices, plus
 * static helpers that inspect JWT-shaped tokens. The token helpers share one private reader that
 * pulls the expiry claim out of the token's payload, and the public checks and description build
 * on it. A token with no readable expiry counts as not live, yet it can still pass the validity
 * check.
 */
using System;
using System.Text;

namespace Localization2
{
    public sealed record AuthError(int HttpStatus, int Code, string Message, string? UserId = null, string? AccessToken = null, string? RefreshToken = null)
    {
        /// <summary>
        /// Only HttpStatus and Code appear in the text; Message, UserId and both tokens are left
        /// out.
        /// </summary>
        public override string ToString()
            => $"{Localization.StringTable.AuthErrorPrefix()}{HttpStatus}{Localization.StringTable.CodeLabel()}{Code}{Localization.StringTable.AuthErrorSuffix()}";
    }

    public sealed record RefreshOutcome(bool Success, string Message, bool SessionInvalid, long Revision, bool AccessPersisted = false, bool RefreshPersisted = false, bool Discarded = false, long? AppliedRevision = null);

    public sealed record RevisionNotice(string Message, long Revision);

    public static class JwtTokens
    {
        public static string ShortHash(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return Localization.StringTable.MissingValueText();
            }
            // Hashes the UTF-8 bytes with SHA-256; a blank value returns table text instead of a
            // hash.
            var bytes = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(value));
            // The 64 lowercase hex characters are cut to the first 16, which covers 8 of the 32
            // hash bytes.
            return Convert.ToHexString(bytes).ToLowerInvariant()[..16];
        }

        /// <summary>
        /// Any failure yields null: fewer or more than three parts, bad base64, bad JSON, a missing
        /// claim, or a claim that is not an integer.
        /// </summary>
        private static DateTimeOffset? GetExpiration(string token)
        {
            try
            {
                var parts = token?.Trim().Split('.');
                if (parts is not { Length: 3 })
                {
                    return null;
                }
                var payload = parts[1].Replace('-', '+').Replace('_', '/');
                // Restores base64 padding after the base64url characters are mapped back; a
                // 22-character payload gets (4 - 2) % 4 = 2 '=' signs, a 24-character one gets
                // none.
                payload = payload.PadRight(payload.Length + ((4 - payload.Length % 4) % 4), '=');
                using var payloadJson = System.Text.Json.JsonDocument.Parse(Convert.FromBase64String(payload));
                // The claim is read as Unix seconds.
                return payloadJson.RootElement.TryGetProperty(Localization.StringTable.ExpiryClaimName(), out var expirationElement)
                    && expirationElement.TryGetInt64(out var expirationSeconds)
                    ? DateTimeOffset.FromUnixTimeSeconds(expirationSeconds)
                    : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// True only for a token with a readable expiry after now; a token without one is not
        /// live.
        /// </summary>
        public static bool HasLiveExpiry(string token) => GetExpiration(token) is { } exp && exp > DateTimeOffset.UtcNow;

        /// <summary>
        /// A blank token is not valid; any other token is valid when it has exactly three
        /// dot-separated parts and has not passed a readable expiry.
        /// </summary>
        public static bool IsValidToken(string token)
            => !string.IsNullOrWhiteSpace(token)
            && token.Trim().Split('.').Length == 3 && !(GetExpiration(token) is { } exp && exp <= DateTimeOffset.UtcNow);

        public static string DescribeExpiry(string token)
        {
            if (string.IsNullOrWhiteSpace(token))
            {
                return Localization.StringTable.MissingTokenText();
            }
            // A readable expiry is reported as valid or expired against now, with its UTC month,
            // day and time; a non-blank token without one gets the non-JWT text.
            return GetExpiration(token) is { } exp
                ? $"{(exp > DateTimeOffset.UtcNow ? Localization.StringTable.ValidStateText() : Localization.StringTable.ExpiredStateText())}{Localization.StringTable.ExpirySeparator()}{exp.UtcDateTime:MM-dd HH:mm:ss}{Localization.StringTable.StringAt687()}"
                : Localization.StringTable.NonJwtText();
        }
    }
}
