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
    }
    public enum DeviceMode
    {
        Default = 0,
        Alternate = 1,
    }
    public enum LabelKind
    {
        None = 0,
        Percentage = 1,
        Name = 2,
    }
    /// <summary>
    /// Unknown is distinct from Free, meaning the entitlement has not been determined yet.
    /// </summary>
    public enum EntitlementState
    {
        Unknown = 0,
        Free = 1,
        Premium = 2,
    }
    internal enum ReadReason
    {
        Startup = 0,
        Scheduled = 1,
        Manual = 2,
    }
}
