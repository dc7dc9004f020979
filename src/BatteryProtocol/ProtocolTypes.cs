/*
 * Holds the battery protocol's value types: lease owners, report and payload kinds, device types,
 * report formats, match kinds, probe stages, mouse protocols, profile kinds and query kinds.
 * IProbe is the one contract with behaviour; it writes a feature report from a buffer, reads one
 * into a buffer and is disposable.
 */
using System;

namespace BatteryProtocol
{
    internal enum LeaseOwner
    {
        DeviceMatching = 0,
        BatteryPolling = 1,
        Shared = 2,
        a = 3,
    }
    /// <summary>
    /// The caller supplies and sizes both buffers; GetFeatureReport fills the given array in place
    /// and returns an int rather than a new array.
    /// </summary>
    internal interface IProbe : IDisposable
    {
        void SetFeatureReport(byte[] buffer);
        int GetFeatureReport(byte[] buffer);
    }
    internal enum ReportKind
    {
        Input = 0,
        Feature = 1,
        PayloadOffset0 = 2,
        ReportId00PayloadOffset1 = 3,
    }
    internal enum DeviceType2
    {
        Unknown = 0,
        Headset = 1,
        Earbuds = 2,
        Keyboard = 3,
        Mouse = 4,
        OmniCompartment = 5,
    }
    internal enum ReportFormat
    {
        Short = 0,
        Long = 1,
    }
    /// <summary>
    /// How a provider matched a physical device; carried by its DeviceRegistration.
    /// </summary>
    public enum MatchKind
    {
        /// <summary>
        /// Members run 0 to 38 with no gaps or aliases, so each number maps to exactly one name;
        /// inserting a member mid-list renumbers every one after it.
        /// </summary>
        None = 0,
        Partial = 1,
        Exact = 2,
        A = 3,
        a = 4,
        ByIdentity = 5,
        ByPhysicalKey = 6,
        Candidate = 7,
        Configured = 8,
        Confirmed = 9,
        Default = 10,
        Direct = 11,
        ExactProduct = 12,
        ExactProvider = 13,
        ExpectedIdentity = 14,
        Family = 15,
        HardwareModel = 16,
        Inferred = 17,
        Likely = 18,
        Missing = 19,
        Model = 20,
        ModelName = 21,
        Native = 22,
        PhysicalAddress = 23,
        PhysicalKey = 24,
        PhysicalOnly = 25,
        PhysicalRole = 26,
        Pid = 27,
        RequiresConfirmation = 28,
        Role = 29,
        RouteAndRole = 30,
        SemanticRight = 31,
        Shared = 32,
        VendorOnly = 33,
        VendorProduct = 34,
        VerifiedIdentity = 35,
        Weak = 36,
        cDevice = 37,
        cProduct = 38,
    }
    public enum DeviceKind
    {
        Unknown = 0,
        Mouse = 1,
        Earbuds = 2,
    }
    internal enum DeviceProbing
    {
        Idle = 0,
        Enumerating = 1,
        Opening = 2,
        Probing = 3,
        Writing = 4,
        Reading = 5,
        Parsing = 6,
        Retrying = 7,
        Succeeded = 8,
        Failed = 9,
        /// <summary>
        /// Because None is an alias for 0, Unknown is given 10 explicitly; an implicit value would
        /// follow the alias as 1 and collide with Enumerating.
        /// </summary>
        None = Idle,
        Unknown = 10,
        Type1 = 11,
        Type2 = 12,
        Type3 = 13,
        Type6 = 14,
        Type8 = 15,
        Type9 = 16,
        Type13 = 17,
        ExtendedType = 18,
        Shared = 19,
        Receiver = 20,
        A = 21,
        B = 22,
        C = 23,
        D = 24,
        E = 25,
        a = 26,
        b = 27,
        c = 28,
        d = 29,
        e = 30,
    }
    internal enum MouseProtocol
    {
        Legacy = 0,
        Current = 1,
        Default = 2,
        Standard = 3,
        Alternate = 4,
    }
    internal enum ProfileKind
    {
        Default = 0,
        Mouse = 1,
        Earbuds = 2,
        SingleBlock = 3,
        KeyboardLegacy = 4,
        // The headset protocol's profiles name the kinds that the reply parser reads as Mouse
        // (0xCC header, charging asked apart) and KeyboardLegacy (level offset 11 after report id 0).
        Compact = Mouse,
        /// <summary>
        /// MultiTag equals 4 and Compact equals 1, so a switch cannot list an alias and its target
        /// as separate cases.
        /// </summary>
        MultiTag = KeyboardLegacy,
    }
    internal enum QueryKind
    {
        Battery = 0,
        Charging = 1,
    }
}
