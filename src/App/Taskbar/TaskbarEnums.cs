namespace App.Taskbar
{
    internal enum GuidePrompt
    {
        None = 0,
        Shown = 1,
        Dismissed = 2,
    }
    public enum PriceTier
    {
        Standard = 0,
        Premium = 1,
        MicrosoftStore = 2,
        // The tiers ResolveTier returns: A for the direct download, a for the Store package.
        A = Standard,
        a = MicrosoftStore,
    }
    public enum DeviceMode
    {
        Default = 0,
        Alternate = 1,
        // The taskbar display's device choice: every device, or the user's list.
        All = Default,
        Custom = Alternate,
    }
    public enum LabelKind
    {
        None = 0,
        Percentage = 1,
        Name = 2,
        // DeviceTrayOverlay.TryRender results: Shown is a render with nothing to report.
        Shown = None,
        Failed = 3,
        NoRoom = 4,
        Low = 5,
        High = 6,
    }
    /// <summary>
    /// Unknown is distinct from Free, meaning the entitlement has not been determined yet.
    /// </summary>
    public enum EntitlementState
    {
        Unknown = 0,
        Free = 1,
        Premium = 2,
        // The referral reward actions EntitlementChecker.ResolveEntitlement returns.
        A = Unknown,
        a = Free,
        B = Premium,
        Hidden = A,
        Redeem = B,
    }
    internal enum ReadReason
    {
        Startup = 0,
        Scheduled = 1,
        Manual = 2,
        // Taskbar window events, by severity: A moved or shown, B rebuilt (the window changed).
        A = 1,
        B = 2,
        WindowChanged = B,
    }
}
