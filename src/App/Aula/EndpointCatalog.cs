/*
 * Holds the static list of supported endpoints, each with vendor and product ids, a usage value, a
 * channel family, a wireless flag, an optional model, a device type and an H5 flag. A dictionary
 * keyed by vendor and product ids gives FindEndpoint its lookup. ResolveModel uses that lookup to
 * turn the ids reported by a dongle into a model name, accepting only wired Unknown-family
 * entries.
 */
using EasyBluetooth.Models;
using Localization;

namespace App.Aula;

internal static class EndpointTable
{
    internal const string PluginId = "aula-2.4g-plugin";
    private const uint GameplayPage = 0xFFA80002;

    /// <summary>
    /// Every entry built here uses the Unknown family, the same usage value and the Mouse device
    /// type.
    /// </summary>
    private static DeviceIdentity2 Dongle(ushort vid, ushort pid, string? model, bool wireless = false, bool h5 = false) =>
        new(vid, pid, GameplayPage, ChannelKind.Unknown, wireless, model, DeviceType.Mouse, h5);

    internal static IReadOnlyList<DeviceIdentity2> Endpoints { get; } = Array.AsReadOnly<DeviceIdentity2>([
        Dongle(14502, 10489, null, true, false),
        Dongle(14502, 12058, null, true, false),
        Dongle(14412, 4696, StringTable.GetString6710(), true, false),
        Dongle(14502, 10493, StringTable.GetString6711(), true, false),
        Dongle(14502, 10473, StringTable.GetString6712(), true, false),
        Dongle(14412, 8802, StringTable.GetString6710(), false, false),
        Dongle(14502, 10487, StringTable.GetString6713(), false, true),
        Dongle(14502, 10491, StringTable.GetString6711(), false, false),
        Dongle(14502, 12000, StringTable.GetString6712(), false, false),
        Dongle(14502, 10495, StringTable.GetString6714(), false, true),
        Dongle(14502, 10471, StringTable.GetString6715(), false, true),
        Dongle(14502, 12020, StringTable.GetString6716(), false, true),
        Dongle(14502, 12030, StringTable.GetString6717(), false, true),
        Dongle(14502, 12022, StringTable.GetString6718(), false, true),
        Dongle(14502, 12056, StringTable.GetString6719(), false, true),
        Dongle(14502, 12014, StringTable.GetString6720(), false, true),
        Dongle(14502, 12018, StringTable.GetString6721(), false, true),
        Dongle(14502, 12052, StringTable.GetString6722(), false, true),
        Dongle(14502, 10472, StringTable.GetString6723(), false, true),
        Dongle(14502, 12040, StringTable.GetString6724(), false, true),
        Dongle(14502, 12044, StringTable.GetString6725(), false, true),
        Dongle(14502, 12048, StringTable.GetString6726(), false, true),
        new(7847, 18564, 0xFF600061, ChannelKind.Ready, false, StringTable.GetString6727(), DeviceType.Keyboard, false),
        new(28006, 34162, 0xFF600061, ChannelKind.Ready, true, StringTable.GetString6727(), DeviceType.Keyboard, false),
        new(46756, 16576, 0xFF010001, ChannelKind.Busy, false, StringTable.GetString6728(), DeviceType.Mouse, false),
        new(46756, 16577, 0xFF010001, ChannelKind.Busy, true, StringTable.GetString6728(), DeviceType.Mouse, false),
        new(14502, 29, 0xFF900001, ChannelKind.Error, true, StringTable.GetString6729(), DeviceType.Headphones, false),
    ]);

    /// <summary>
    /// Lists each non-null model once, since several id pairs share a model.
    /// </summary>
    internal static IEnumerable<string> Names => Endpoints.Select(e => e.Model).OfType<string>().Distinct();

    /// <summary>
    /// ToDictionary throws on a repeated pair, so each entry must keep a unique vendor and product
    /// pair or type initialization fails.
    /// </summary>
    private static readonly Dictionary<(int Vid, int Pid), DeviceIdentity2> ByHardware = Endpoints.ToDictionary(e => ((int)e.Vid, (int)e.Pid));

    internal static DeviceIdentity2? FindEndpoint(int vid, int pid) => ByHardware.GetValueOrDefault((vid, pid));

    internal static string? ResolveModel(DeviceIdentity2 endpoint, int vid, int pid)
    {
        var hardware = FindEndpoint(vid, pid);
        // A lookup that finds nothing also returns null, because a null Family is not Unknown.
        if (hardware?.Family is not ChannelKind.Unknown || hardware.Wireless) return null;

        // A dongle without a model, such as 14502/10489, accepts any wired entry flagged H5, like
        // 10487, but not 10491. A named dongle such as 10493 accepts only the wired entry with the
        // same model string, 10491.
        var match = endpoint.Model is null ? hardware.H5Target : endpoint.Model == hardware.Model;
        return match ? hardware.Model : null;
    }
}
