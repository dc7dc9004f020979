namespace Localization2
{
    /// <summary>
    /// Copies of the records that callers change before publishing them, so the instance others
    /// hold stays as it was.
    /// </summary>
    public static class RecordCopies
    {
        public static AuthTokens Clone(this AuthTokens tokens) => tokens with { };

        public static EntitlementState Clone(this EntitlementState state) => state with { };

        public static ProductEntitlement Clone(this ProductEntitlement entitlement) => entitlement with { };
    }
}
