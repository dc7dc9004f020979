/*
 * Holds a user's token pair with a revision counter, deriving login state from the access token's
 * expiry and recoverability from the refresh token.
 */
using Localization;

namespace Localization2
{
    public sealed record AuthTokens(string UserId, string? AccessToken, string? RefreshToken, long Revision)
    {
        /// <summary>
        /// Redeclared with a setter, so the access token can be replaced in place.
        /// </summary>
        public string? AccessToken { get; set; } = AccessToken;

        public long Revision { get; set; } = Revision;

        public bool IsLoggedIn => JwtTokens.HasLiveExpiry(AccessToken);

        public bool IsRecoverable
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(UserId))
                {
                    return JwtTokens.IsValidToken(RefreshToken);
                }
                return false;
            }
        }

        public override string ToString()
        {
            return $"{StringTable.bFE()}{Revision}{StringTable.bFe()}";
        }
    }
}
