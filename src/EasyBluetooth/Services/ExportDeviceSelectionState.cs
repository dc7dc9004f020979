/*
 * Stores the device choices for export per tier (free and VIP) and picks which devices get
 * exported. A tier's list stays null until EnsureProfile or SetProfile fills it. Every write goes
 * through Normalize, and the free tier keeps at most one device. Filter uses the Custom flag and
 * the tier to choose devices, and Migrate renames legacy keys in both lists.
 */
namespace EasyBluetooth.Services;

public sealed class ExportDeviceSelectionState
{
    public bool Custom { get; set; }
    public List<ExportDeviceChoice>? FreeDevices { get; set; }
    public List<ExportDeviceChoice>? VipDevices { get; set; }

    /// <summary>
    /// An unfilled tier gives an empty profile, not null.
    /// </summary>
    public IReadOnlyList<ExportDeviceChoice> GetProfile(bool isVip)
        => (isVip ? VipDevices : FreeDevices) ?? [];

    public bool EnsureProfile(
        bool isVip,
        IEnumerable<string> deviceOrder,
        IEnumerable<ExportDeviceChoice>? initialOutput = null)
    {
        // The call only fills an unfilled tier, and it returns true only when it did so.
        if ((isVip ? VipDevices : FreeDevices) != null)
            return false;

        // The seed comes from initialOutput if given, else from the other tier's list, else from
        // an empty sequence.
        var source = initialOutput
            ?? (isVip ? FreeDevices : VipDevices)
            ?? Enumerable.Empty<ExportDeviceChoice>();
        var devices = Normalize(source);

        if (!isVip)
        {
            // The free tier keeps the single device whose key comes earliest in deviceOrder; keys
            // not found there rank last, and ties keep source order. Example: order [b, a] with
            // devices [a, c, b] ranks them 1, last, 0, so b is kept.
            var order = deviceOrder.ToList();
            devices = devices
                .Select((choice, index) => new
                {
                    Choice = choice,
                    Index = index,
                    Order = order.FindIndex(key => SameKey(key, choice.Key))
                })
                .OrderBy(item => item.Order >= 0 ? item.Order : int.MaxValue)
                .ThenBy(item => item.Index)
                .Select(item => item.Choice)
                .Take(1)
                .ToList();
        }

        if (isVip)
            VipDevices = devices;
        else
            FreeDevices = devices;

        return true;
    }

    /// <summary>
    /// The devices to export, in the order given: in automatic mode all of them, in custom mode
    /// those in the tier's profile; the free tier exports only the first.
    /// </summary>
    public IReadOnlyList<T> Filter<T>(IEnumerable<T> devices, Func<T, string?> keyOf, bool isVip)
    {
        var candidates = devices.Where(device => device != null);
        if (Custom)
        {
            var profile = GetProfile(isVip);
            // In custom mode an empty or unfilled profile lets no device through.
            candidates = candidates.Where(device => profile.Any(choice => SameKey(choice.Key, keyOf(device))));
        }

        return (isVip ? candidates : candidates.Take(1)).ToList();
    }

    public void SetProfile(bool isVip, IEnumerable<ExportDeviceChoice> choices)
    {
        var devices = Normalize(choices);

        if (isVip)
            VipDevices = devices;
        else
            FreeDevices = devices.Take(1).ToList();
    }

    public bool Migrate(string primaryKey, IEnumerable<string> legacyKeys)
    {
        var legacy = new HashSet<string>(legacyKeys, StringComparer.OrdinalIgnoreCase);
        bool migrated = false;
        List<ExportDeviceChoice>? Transform(List<ExportDeviceChoice>? choices)
        {
            if (choices == null)
                return null;

            // ToList in Normalize runs the projection at once, so migrated is set before it is
            // returned. Renamed entries that now share primaryKey collapse to the first one.
            return Normalize(choices.Select(choice =>
            {
                if (!legacy.Contains(choice.Key))
                    return choice;

                migrated = true;
                return choice with { Key = primaryKey };
            }));
        }

        // Null lists stay null, so migration never fills an unfilled tier.
        FreeDevices = Transform(FreeDevices);
        VipDevices = Transform(VipDevices);
        return migrated;
    }

    /// <summary>
    /// Two nulls compare equal.
    /// </summary>
    public static bool SameKey(string? left, string? right)
        => string.Equals(left, right, StringComparison.OrdinalIgnoreCase);

    public static List<ExportDeviceChoice> Normalize(IEnumerable<ExportDeviceChoice> choices)
    {
        // Keys are trimmed before the case-insensitive de-duplication, so " A" and "a" collapse to
        // the first one. A null name becomes empty.
        return choices
            .Where(choice => choice != null && !string.IsNullOrWhiteSpace(choice.Key))
            .Select(choice => choice with
            {
                Key = choice.Key.Trim(),
                Name = choice.Name ?? string.Empty
            })
            .DistinctBy(choice => choice.Key, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }
}
