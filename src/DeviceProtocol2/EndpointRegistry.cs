/*
 * Holds the static table of known device PIDs for one vendor and the helpers that read it.
 * BuildRegistry runs once during type initialization and expands each Pair call into up to two
 * EndpointInfo rows keyed by PID: one for the active PID and one for the USB PID. Both rows carry
 * the same label and family. Lookups and the enumeration used by the plugin manifest all read this
 * one dictionary, which nothing changes after it is built. BuildEndpointKey derives a per-device
 * string from the container GUID, or from a hash of the device path when that GUID is not
 * concrete.
 */
using System.Text;
using App.Battery.Protocol;
using Localization;

namespace DeviceProtocol2;

/// <summary>
/// One registry row. Pid is its dictionary key, and UsbPid is the USB PID of the pair it came from,
/// so both rows of a pair share it. IsUsb tells which of the two rows this is.
/// </summary>
internal sealed record EndpointInfo(
    ushort Pid,
    ushort UsbPid,
    string Model,
    ReadBatteryStateMachine Family,
    bool IsUsb)
{
    /// <summary>
    /// Rows of families E, a and b count as docks, and the plugin manifest leaves those rows out of
    /// SupportedDevices.
    /// </summary>
    public bool IsDock => Family is ReadBatteryStateMachine.E or ReadBatteryStateMachine.a or ReadBatteryStateMachine.b;

    public bool IsKeyboard => Family is ReadBatteryStateMachine.D or ReadBatteryStateMachine.F;

    /// <summary>
    /// Every dock also counts as active, as do families d and e. HidFeatureStream.Create tries its
    /// fallback layouts only for rows that are neither active nor keyboards.
    /// </summary>
    public bool IsActive => IsDock || Family is ReadBatteryStateMachine.d or ReadBatteryStateMachine.e;

    /// <summary>
    /// True only for the two rows of the pair registered as 5142/17942, because both carry UsbPid
    /// 17942.
    /// </summary>
    public bool HasLegacyFallback => UsbPid == 17942;
}

internal static class EndpointRegistry
{
    public const string PluginId = "rapoo-2.4g-plugin";
    public const ushort VendorId = 9390;

    /// <summary>
    /// PIDs that HidFeatureStream.Create rejects before any registry lookup, even when the vendor
    /// ID matches.
    /// </summary>
    private static readonly HashSet<int> IgnoredPids =
    [
        12309, 12352, 18458, 18459, 18474, 18482,
        25092, 29188, 44922,
    ];

    /// <summary>
    /// Built by the static initializer, so an exception thrown in BuildRegistry surfaces as a
    /// TypeInitializationException on first use of the class.
    /// </summary>
    private static readonly IReadOnlyDictionary<ushort, EndpointInfo> RegisteredEndpoints = BuildRegistry();

    public static IEnumerable<EndpointInfo> Endpoints => RegisteredEndpoints.Values;

    public static bool IsIgnored(int pid) => IgnoredPids.Contains(pid);

    /// <summary>
    /// The int PID is narrowed to ushort for the lookup. An unregistered PID gives null, which
    /// Create accepts as an endpoint it does not know.
    /// </summary>
    public static EndpointInfo? GetEndpoint(int pid) =>
        RegisteredEndpoints.GetValueOrDefault((ushort)pid);

    /// <summary>
    /// Both branches start with the same prefix and formatted PID, then use different separator
    /// strings before their suffix.
    /// </summary>
    public static string BuildEndpointKey(ushort pid, Guid containerId, string devicePath)
    {
        if (DeviceProfiles.DeviceMatcher.IsConcreteGuid(containerId))
        {
            return StringTable.aSn() + pid.ToString(StringTable.hW()) + StringTable.aSO() + containerId.ToString(StringTable.LN());
        }

        // The path is trimmed and lower-cased before hashing, so spacing or case differences give
        // the same key. Only the first 4 bytes of the SHA-1 digest are kept, which makes 8 hex
        // characters.
        var hash = System.Security.Cryptography.SHA1.HashData(
            Encoding.UTF8.GetBytes(devicePath.Trim().ToLowerInvariant()));
        return StringTable.aSn() + pid.ToString(StringTable.hW()) + StringTable.aSo() + Convert.ToHexString(hash.AsSpan(0, 4));
    }

    /// <summary>
    /// Each Pair call adds one or two rows. Call order does not affect lookups, since every row is
    /// keyed by its own PID.
    /// </summary>
    private static Dictionary<ushort, EndpointInfo> BuildRegistry()
    {
        var registry = new Dictionary<ushort, EndpointInfo>();

        // Example: this call adds key 5194 as (Pid 5194, UsbPid 17994, IsUsb false) and key 17994
        // as (Pid 17994, UsbPid 17994, IsUsb true). Both rows get the prefixed label and family a.
        Pair(StringTable.aSP(), ReadBatteryStateMachine.a, 5194, 17994);
        Pair(StringTable.aSp(), ReadBatteryStateMachine.a, 5152, 17952);
        Pair(StringTable.aSQ(), ReadBatteryStateMachine.a, 5136, 17936);
        Pair(StringTable.aSq(), ReadBatteryStateMachine.a, 5281, 18081);
        Pair(StringTable.aSR(), ReadBatteryStateMachine.a, 5188, 17988);
        Pair(StringTable.aSr(), ReadBatteryStateMachine.a, 5141, 17941);
        Pair(StringTable.aSS(), ReadBatteryStateMachine.a, 6922, 19210);
        Pair(StringTable.aSs(), ReadBatteryStateMachine.a, 5226, 18026);
        Pair(StringTable.aST(), ReadBatteryStateMachine.a, 5237, 18037);
        Pair(StringTable.aSt(), ReadBatteryStateMachine.a, 6921, 19209);
        Pair(StringTable.aSU(), ReadBatteryStateMachine.a, 5155, 17955);
        Pair(StringTable.aSu(), ReadBatteryStateMachine.a, 5224, 18024);
        Pair(StringTable.aSV(), ReadBatteryStateMachine.a, 5154, 17954);
        Pair(StringTable.aSv(), ReadBatteryStateMachine.a, 6930, 19218);
        Pair(StringTable.aSW(), ReadBatteryStateMachine.a, 5238, 18038);
        Pair(StringTable.aSw(), ReadBatteryStateMachine.a, 6916, 19204);
        Pair(StringTable.aSX(), ReadBatteryStateMachine.a, 5213, 18013);
        Pair(StringTable.aSx(), ReadBatteryStateMachine.a, 6931, 19219);
        Pair(StringTable.aSY(), ReadBatteryStateMachine.a, 5229, 18029);
        Pair(StringTable.aSy(), ReadBatteryStateMachine.a, 6918, 19206);
        Pair(StringTable.aSZ(), ReadBatteryStateMachine.a, 5143, 17943);
        Pair(StringTable.aSz(), ReadBatteryStateMachine.a, 5285, 18085);
        Pair(StringTable.asA(), ReadBatteryStateMachine.a, 5218, 18018);
        Pair(StringTable.asa(), ReadBatteryStateMachine.a, 5138, 17938);
        Pair(StringTable.asB(), ReadBatteryStateMachine.a, 6924, 19212);
        Pair(StringTable.asb(), ReadBatteryStateMachine.a, 5230, 18030);
        Pair(StringTable.asC(), ReadBatteryStateMachine.a, 5195, 17995);
        Pair(StringTable.asc(), ReadBatteryStateMachine.a, 6919, 19207);
        Pair(StringTable.asD(), ReadBatteryStateMachine.a, 5153, 17953);
        Pair(StringTable.asd(), ReadBatteryStateMachine.a, 5286, 18086);
        Pair(StringTable.asE(), ReadBatteryStateMachine.a, 5220, 18020);
        Pair(StringTable.ase(), ReadBatteryStateMachine.a, 5137, 17937);
        Pair(StringTable.asF(), ReadBatteryStateMachine.a, 6925, 19213);
        Pair(StringTable.asf(), ReadBatteryStateMachine.a, 5282, 18082);
        Pair(StringTable.asG(), ReadBatteryStateMachine.a, 5239, 18039);
        Pair(StringTable.asg(), ReadBatteryStateMachine.a, 6915, 19203);
        Pair(StringTable.asH(), ReadBatteryStateMachine.a, 5211, 18011);
        Pair(StringTable.ash(), ReadBatteryStateMachine.a, 6932, 19220);
        Pair(StringTable.asI(), ReadBatteryStateMachine.a, 5202, 18002);
        Pair(StringTable.asi(), ReadBatteryStateMachine.a, 5201, 18001);
        Pair(StringTable.asJ(), ReadBatteryStateMachine.a, 5232, 18032);
        Pair(StringTable.asj(), ReadBatteryStateMachine.a, 6917, 19205);
        Pair(StringTable.asK(), ReadBatteryStateMachine.a, 5142, 17942);
        Pair(StringTable.ask(), ReadBatteryStateMachine.a, 5287, 18087);
        Pair(StringTable.asL(), ReadBatteryStateMachine.a, 5216, 18016);
        Pair(StringTable.asl(), ReadBatteryStateMachine.a, 5139, 17939);
        Pair(StringTable.asM(), ReadBatteryStateMachine.a, 6926, 19214);
        Pair(StringTable.asm(), ReadBatteryStateMachine.a, 5233, 18033);
        Pair(StringTable.asN(), ReadBatteryStateMachine.a, 6914, 19202);
        Pair(StringTable.asn(), ReadBatteryStateMachine.a, 5288, 18088);
        Pair(StringTable.asO(), ReadBatteryStateMachine.a, 5209, 18009);
        Pair(StringTable.aso(), ReadBatteryStateMachine.a, 6927, 19215);
        Pair(StringTable.asP(), ReadBatteryStateMachine.a, 5240, 18040);
        Pair(StringTable.asp(), ReadBatteryStateMachine.a, 6923, 19211);
        Pair(StringTable.asQ(), ReadBatteryStateMachine.a, 5228, 18028);
        Pair(StringTable.asq(), ReadBatteryStateMachine.a, 6933, 19221);
        Pair(StringTable.asR(), ReadBatteryStateMachine.a, 5235, 18035);
        Pair(StringTable.asr(), ReadBatteryStateMachine.a, 6920, 19208);
        Pair(StringTable.asS(), ReadBatteryStateMachine.a, 5144, 17944);
        Pair(StringTable.ass(), ReadBatteryStateMachine.a, 5289, 18089);
        Pair(StringTable.asT(), ReadBatteryStateMachine.a, 5222, 18022);
        Pair(StringTable.ast(), ReadBatteryStateMachine.a, 5140, 17940);
        Pair(StringTable.asU(), ReadBatteryStateMachine.a, 6928, 19216);
        Pair(StringTable.asu(), ReadBatteryStateMachine.a, 5236, 18036);
        Pair(StringTable.asV(), ReadBatteryStateMachine.a, 6913, 19201);
        Pair(StringTable.asv(), ReadBatteryStateMachine.a, 5290, 18090);
        Pair(StringTable.asW(), ReadBatteryStateMachine.a, 5203, 18003);
        Pair(StringTable.asw(), ReadBatteryStateMachine.a, 6929, 19217);
        Pair(StringTable.asX(), ReadBatteryStateMachine.B, 6945, 19233);
        Pair(StringTable.asx(), ReadBatteryStateMachine.B, 6944, 19232);
        Pair(StringTable.asY(), ReadBatteryStateMachine.b, 6673, 18961);
        Pair(StringTable.asy(), ReadBatteryStateMachine.b, 6656, 18944);
        Pair(StringTable.asZ(), ReadBatteryStateMachine.C, 6260, 17670);
        Pair(StringTable.asz(), ReadBatteryStateMachine.C, 6258, 17668);
        Pair(StringTable.aTA(), ReadBatteryStateMachine.C, 6262, 17671);
        Pair(StringTable.aTa(), ReadBatteryStateMachine.C, 6252, 17696);
        Pair(StringTable.aTB(), ReadBatteryStateMachine.C, 6257, 17667);
        Pair(StringTable.aTb(), ReadBatteryStateMachine.C, 6256, 17664);
        Pair(StringTable.aTC(), ReadBatteryStateMachine.C, 7168, 19456);
        // A zero USB PID registers only the active row, so 6367 has no USB twin and its UsbPid
        // stays 0.
        Pair(StringTable.aTc(), ReadBatteryStateMachine.c, 6367, 0);
        Pair(StringTable.aTD(), ReadBatteryStateMachine.D, 6436, 18468);
        Pair(StringTable.aTd(), ReadBatteryStateMachine.D, 6407, 18439);
        Pair(StringTable.aTE(), ReadBatteryStateMachine.D, 6406, 18438);
        Pair(StringTable.aTe(), ReadBatteryStateMachine.D, 6405, 18437);
        Pair(StringTable.aTF(), ReadBatteryStateMachine.F, 6420, 18452);
        Pair(StringTable.aTf(), ReadBatteryStateMachine.a, 5284, 18084);
        Pair(StringTable.aTG(), ReadBatteryStateMachine.d, 5234, 18034);
        // Calls with a zero active PID, as in this run, create only the USB row, whose Pid equals
        // its UsbPid.
        Pair(StringTable.aTg(), ReadBatteryStateMachine.E, 0, 5210);
        Pair(StringTable.aTH(), ReadBatteryStateMachine.E, 0, 5197);
        Pair(StringTable.aTh(), ReadBatteryStateMachine.g, 0, 18471);
        Pair(StringTable.aTI(), ReadBatteryStateMachine.g, 0, 18469);
        Pair(StringTable.aTi(), ReadBatteryStateMachine.f, 0, 17930);
        Pair(StringTable.aTJ(), ReadBatteryStateMachine.f, 0, 17933);
        Pair(StringTable.aTj(), ReadBatteryStateMachine.f, 0, 17931);
        Pair(StringTable.aTK(), ReadBatteryStateMachine.f, 0, 17932);
        Pair(StringTable.aTk(), ReadBatteryStateMachine.f, 0, 17928);
        Pair(StringTable.aTL(), ReadBatteryStateMachine.f, 0, 17934);
        Pair(StringTable.aTl(), ReadBatteryStateMachine.f, 0, 17956);
        Pair(StringTable.aTM(), ReadBatteryStateMachine.f, 0, 17957);
        Pair(StringTable.aTm(), ReadBatteryStateMachine.f, 0, 17958);
        Pair(StringTable.aTN(), ReadBatteryStateMachine.f, 0, 17959);
        Pair(StringTable.aTn(), ReadBatteryStateMachine.f, 0, 17960);
        // aTi and aTl are used a second time here, so these USB PIDs share labels with earlier
        // rows. Labels may repeat; PIDs may not.
        Pair(StringTable.aTi(), ReadBatteryStateMachine.f, 0, 17989);
        Pair(StringTable.aTl(), ReadBatteryStateMachine.f, 0, 17734);
        Pair(StringTable.aTO(), ReadBatteryStateMachine.G, 0, 18049);
        Pair(StringTable.aTo(), ReadBatteryStateMachine.G, 0, 17975);
        Pair(StringTable.aTP(), ReadBatteryStateMachine.G, 0, 17976);
        Pair(StringTable.aTp(), ReadBatteryStateMachine.G, 0, 17977);
        Pair(StringTable.aTQ(), ReadBatteryStateMachine.G, 0, 17984);
        Pair(StringTable.aTq(), ReadBatteryStateMachine.G, 0, 17969);
        Pair(StringTable.aTR(), ReadBatteryStateMachine.G, 0, 17970);
        Pair(StringTable.aTr(), ReadBatteryStateMachine.G, 0, 17971);
        Pair(StringTable.aTS(), ReadBatteryStateMachine.G, 0, 17972);
        Pair(StringTable.aTs(), ReadBatteryStateMachine.G, 0, 17973);
        Pair(StringTable.aTT(), ReadBatteryStateMachine.G, 0, 17997);
        Pair(StringTable.aTt(), ReadBatteryStateMachine.H, 0, 5189);
        Pair(StringTable.aTU(), ReadBatteryStateMachine.H, 0, 5185);
        Pair(StringTable.aTu(), ReadBatteryStateMachine.H, 0, 5200);
        Pair(StringTable.aTV(), ReadBatteryStateMachine.H, 0, 5198);
        Pair(StringTable.aTv(), ReadBatteryStateMachine.H, 0, 5208);
        // Both PIDs are non-zero again, so two family e rows are added, and family e counts as
        // active.
        Pair(StringTable.aTW(), ReadBatteryStateMachine.e, 16507, 16506);

        return registry;

        // Writes into the dictionary being built. Add throws on a PID already present, so each
        // non-zero PID may appear only once across both columns of all calls.
        void Pair(string model, ReadBatteryStateMachine family, ushort activePid, ushort usbPid)
        {
            // Every label gets the same StringTable prefix. These prefixed labels are what the
            // plugin manifest lists and what Create uses as the model.
            var label = StringTable.aTw() + model;

            // Zero means that side has no PID. The active row keeps the USB PID as its UsbPid,
            // which links the pair.
            if (activePid != 0)
                registry.Add(activePid, new EndpointInfo(activePid, usbPid, label, family, false));

            if (usbPid != 0)
                registry.Add(usbPid, new EndpointInfo(usbPid, usbPid, label, family, true));
        }
    }
}
