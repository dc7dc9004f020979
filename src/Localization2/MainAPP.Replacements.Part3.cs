using Localization;

namespace Localization2
{
    /// <summary>
    /// Revision orders snapshots of the same session.
    /// </summary>
    public sealed record AuthTokens(string UserId, string? AccessToken, string? RefreshToken, long Revision)
    {
        public bool IsLoggedIn => JwtTokens.IsExpired(AccessToken);

        public bool IsRecoverable
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(UserId))
                {
                    return JwtTokens.IsInvalidToken(RefreshToken);
                }
                return false;
            }
        }

        /// <summary>
        /// Prints only the revision, leaving the user id and tokens out of the text.
        /// </summary>
        public override string ToString()
        {
            return $"{StringTable.bFE()}{Revision}{StringTable.bFe()}";
        }
    }
}
