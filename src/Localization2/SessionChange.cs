/*
 * Pairs the tokens before and after a session change.
 */
namespace Localization2
{
    public sealed record SessionChange(AuthTokens Previous, AuthTokens Current);
}
