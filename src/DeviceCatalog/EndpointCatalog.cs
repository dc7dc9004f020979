/*
 * Keeps a fixed table of device specs keyed by Vid and Pid and answers lookups against it. A
 * dictionary built from the table gives direct matching. A Vid 12815 keyboard pair is not in the
 * table: IsSupported and FindEndpoint handle it separately, and FindEndpoint builds its spec on
 * demand from the product name. CatalogEndpoints expands rows without a name into one row per
 * model name they could report, and GetEndpointName later picks one of those names from the
 * series, model and state bytes its caller passes. All fields are static readonly and are set
 * during type initialisation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Interop;
using EasyBluetooth.Models;
using Localization;

namespace DeviceCatalog;

internal static class EndpointCatalog
{
    /// <summary>
    /// Rows mostly come in pairs that share family, type and name but differ in Pid and in the
    /// boolean argument. A few Modern and Advanced2 rows carry a nonzero final ulong, and every
    /// other row passes 0UL.
    /// </summary>
    private static readonly IReadOnlyList<DeviceSpec> AllEndpoints = new ReadOnlyArrayWrapper<DeviceSpec>(new DeviceSpec[]
    {
        new(39297, 24578, DeviceFamily.Pro, DeviceType.Mouse, StringTable.BtS(), false, StringTable.Bts(), 0UL),
        new(39297, 28674, DeviceFamily.Pro, DeviceType.Mouse, StringTable.BtS(), true, StringTable.Bts(), 0UL),
        new(14126, 4268, DeviceFamily.Pro, DeviceType.Mouse, StringTable.BtS(), false, StringTable.Bts(), 0UL),
        new(14126, 4269, DeviceFamily.Pro, DeviceType.Mouse, StringTable.BtS(), true, StringTable.Bts(), 0UL),
        new(13652, 62737, DeviceFamily.Legacy, DeviceType.Mouse, StringTable.Bte(), false, StringTable.BtT(), 0UL),
        new(13652, 64337, DeviceFamily.Legacy, DeviceType.Mouse, StringTable.Bte(), false, StringTable.BtT(), 0UL),
        new(13652, 64336, DeviceFamily.Legacy, DeviceType.Mouse, StringTable.hx(), true, StringTable.BtT(), 0UL),
        new(13652, 64317, DeviceFamily.Legacy, DeviceType.Mouse, StringTable.BtC(), false, StringTable.BtT(), 0UL),
        new(13652, 64318, DeviceFamily.Legacy, DeviceType.Mouse, StringTable.hx(), true, StringTable.BtT(), 0UL),
        new(13652, 64329, DeviceFamily.Legacy, DeviceType.Mouse, StringTable.hx(), true, StringTable.BtT(), 0UL),
        new(13652, 64339, DeviceFamily.Legacy, DeviceType.Mouse, StringTable.BtF(), false, StringTable.BtT(), 0UL),
        new(13652, 64338, DeviceFamily.Legacy, DeviceType.Mouse, StringTable.hx(), true, StringTable.BtT(), 0UL),
        new(13652, 64341, DeviceFamily.Legacy, DeviceType.Mouse, StringTable.BtG(), false, StringTable.BtT(), 0UL),
        new(13652, 64340, DeviceFamily.Legacy, DeviceType.Mouse, StringTable.hx(), true, StringTable.BtT(), 0UL),
        new(13652, 64343, DeviceFamily.Legacy, DeviceType.Mouse, StringTable.Btg(), false, StringTable.BtT(), 0UL),
        new(13652, 64342, DeviceFamily.Legacy, DeviceType.Mouse, StringTable.hx(), true, StringTable.BtT(), 0UL),
        new(13652, 62731, DeviceFamily.Legacy, DeviceType.Mouse, StringTable.hx(), true, StringTable.BtT(), 0UL),
        new(14139, 4136, DeviceFamily.Extended, DeviceType.Keyboard, StringTable.Btt(), false, StringTable.BTy(), 0UL),
        new(14139, 4137, DeviceFamily.Extended, DeviceType.Keyboard, StringTable.Btt(), true, StringTable.BTy(), 0UL),
        new(9610, 639, DeviceFamily.Compact, DeviceType.Keyboard, StringTable.BqT(), true, StringTable.BTy(), 0UL),
        new(12625, 20527, DeviceFamily.Advanced2, DeviceType.Keyboard, StringTable.hx(), true, StringTable.BTy(), 2905UL),
        new(9610, 635, DeviceFamily.Compact, DeviceType.Keyboard, StringTable.BtU(), true, StringTable.BTy(), 0UL),
        new(14621, 4097, DeviceFamily.Classic2, DeviceType.Mouse, StringTable.Btu(), false, StringTable.agC(), 0UL),
        new(14621, 4099, DeviceFamily.Classic2, DeviceType.Mouse, StringTable.BtV(), false, StringTable.agC(), 0UL),
        new(14621, 6659, DeviceFamily.Classic2, DeviceType.Mouse, StringTable.Btv(), true, StringTable.agC(), 0UL),
        new(14621, 6660, DeviceFamily.Basic, DeviceType.Mouse, StringTable.BtW(), true, StringTable.BTy(), 0UL),
        new(13652, 64345, DeviceFamily.Legacy, DeviceType.Mouse, StringTable.BrB(), false, StringTable.BtT(), 0UL),
        new(13652, 64344, DeviceFamily.Legacy, DeviceType.Mouse, StringTable.hx(), true, StringTable.BtT(), 0UL),
        new(14621, 4101, DeviceFamily.Legacy, DeviceType.Mouse, StringTable.BrB(), false, StringTable.BtT(), 0UL),
        new(14621, 6664, DeviceFamily.Basic, DeviceType.Mouse, StringTable.Btw(), true, StringTable.BTy(), 0UL),
        new(14621, 10753, DeviceFamily.Compact, DeviceType.Keyboard, StringTable.BtX(), true, StringTable.BTy(), 0UL),
        new(14621, 10754, DeviceFamily.Compact, DeviceType.Keyboard, StringTable.Btx(), true, StringTable.BTy(), 0UL),
        new(14621, 4106, DeviceFamily.Classic2, DeviceType.Mouse, StringTable.BtY(), false, StringTable.agC(), 0UL),
        new(14621, 6665, DeviceFamily.Classic2, DeviceType.Mouse, StringTable.BtY(), true, StringTable.agC(), 0UL),
        new(14621, 4107, DeviceFamily.Classic2, DeviceType.Mouse, StringTable.Bty(), false, StringTable.agC(), 0UL),
        new(14621, 6666, DeviceFamily.Classic2, DeviceType.Mouse, StringTable.Bty(), true, StringTable.agC(), 0UL),
        new(14621, 4119, DeviceFamily.Classic2, DeviceType.Mouse, StringTable.BtZ(), false, StringTable.agC(), 0UL),
        new(14621, 6676, DeviceFamily.Classic2, DeviceType.Mouse, StringTable.BtZ(), true, StringTable.agC(), 0UL),
        new(14621, 4121, DeviceFamily.Classic2, DeviceType.Mouse, StringTable.Btz(), false, StringTable.agC(), 0UL),
        new(14621, 6678, DeviceFamily.Classic2, DeviceType.Mouse, StringTable.Btz(), true, StringTable.agC(), 0UL),
        new(14621, 4120, DeviceFamily.Classic2, DeviceType.Mouse, StringTable.BUA(), false, StringTable.agC(), 0UL),
        new(14621, 6677, DeviceFamily.Classic2, DeviceType.Mouse, StringTable.BUA(), true, StringTable.agC(), 0UL),
        new(14621, 4123, DeviceFamily.Secure, DeviceType.Mouse, StringTable.BUa(), false, StringTable.BTy(), 0UL),
        new(14621, 6680, DeviceFamily.Secure, DeviceType.Mouse, StringTable.BUa(), true, StringTable.BTy(), 0UL),
        new(14621, 4142, DeviceFamily.Secure, DeviceType.Mouse, StringTable.BUB(), false, StringTable.BTy(), 0UL),
        new(14621, 6698, DeviceFamily.Secure, DeviceType.Mouse, StringTable.BUB(), true, StringTable.BTy(), 0UL),
        new(14621, 4151, DeviceFamily.Secure, DeviceType.Mouse, StringTable.BUb(), false, StringTable.BTy(), 0UL),
        new(14621, 6697, DeviceFamily.Secure, DeviceType.Mouse, StringTable.BUb(), true, StringTable.BTy(), 0UL),
        new(14621, 4125, DeviceFamily.Legacy, DeviceType.Mouse, StringTable.BUC(), false, StringTable.BtT(), 0UL),
        new(14621, 6682, DeviceFamily.Legacy, DeviceType.Mouse, StringTable.BUC(), true, StringTable.BtT(), 0UL),
        new(14621, 8203, DeviceFamily.Modern, DeviceType.Keyboard, StringTable.BqS(), false, StringTable.BUc(), 23089744183297UL),
        new(14621, 8220, DeviceFamily.Modern, DeviceType.Keyboard, StringTable.BUD(), false, StringTable.BUc(), 23089744183349UL),
        new(14621, 10762, DeviceFamily.Modern, DeviceType.Keyboard, StringTable.BUD(), true, StringTable.BUd(), 23089744183349UL),
        new(14621, 8204, DeviceFamily.Modern, DeviceType.Keyboard, StringTable.BUE(), false, StringTable.Bts(), 24189255811073UL),
        new(14621, 10756, DeviceFamily.Modern, DeviceType.Keyboard, StringTable.BUE(), true, StringTable.BUe(), 24189255811073UL),
        new(14621, 4148, DeviceFamily.Legacy, DeviceType.Mouse, StringTable.BUF(), false, StringTable.BtT(), 0UL),
        new(14621, 6703, DeviceFamily.Legacy, DeviceType.Mouse, StringTable.BUF(), true, StringTable.BtT(), 0UL),
        new(14621, 4146, DeviceFamily.Legacy, DeviceType.Mouse, StringTable.BUf(), false, StringTable.BtT(), 0UL),
        new(14621, 4141, DeviceFamily.Legacy, DeviceType.Mouse, StringTable.BUf(), true, StringTable.BtT(), 0UL),
        new(14621, 10757, DeviceFamily.Advanced2, DeviceType.Keyboard, StringTable.BUG(), true, StringTable.BTy(), 3885UL),
        new(14621, 6693, DeviceFamily.Basic, DeviceType.Mouse, StringTable.BUg(), true, StringTable.BTy(), 0UL),
        new(14621, 6699, DeviceFamily.Basic, DeviceType.Mouse, StringTable.BUH(), true, StringTable.BTy(), 0UL),
        new(14621, 4133, DeviceFamily.Online, DeviceType.Mouse, StringTable.BUh(), false, StringTable.agC(), 0UL),
        new(14621, 6690, DeviceFamily.Online, DeviceType.Mouse, StringTable.BUh(), true, StringTable.aiM(), 0UL),
        new(14621, 4134, DeviceFamily.Online, DeviceType.Mouse, StringTable.BUI(), false, StringTable.agC(), 0UL),
        new(14621, 4152, DeviceFamily.Legacy, DeviceType.Mouse, StringTable.BUi(), false, StringTable.BtT(), 0UL),
        new(14621, 6706, DeviceFamily.Legacy, DeviceType.Mouse, StringTable.BUi(), true, StringTable.BtT(), 0UL),
        new(14621, 4150, DeviceFamily.Legacy, DeviceType.Mouse, StringTable.BUJ(), false, StringTable.BtT(), 0UL),
        new(14621, 6705, DeviceFamily.Legacy, DeviceType.Mouse, StringTable.BUJ(), true, StringTable.BtT(), 0UL),
        new(14621, 4149, DeviceFamily.Legacy, DeviceType.Mouse, StringTable.BUj(), false, StringTable.BtT(), 0UL),
        new(14621, 6704, DeviceFamily.Legacy, DeviceType.Mouse, StringTable.BUj(), true, StringTable.BtT(), 0UL),
        new(14621, 10759, DeviceFamily.Advanced2, DeviceType.Keyboard, StringTable.BUK(), true, StringTable.BTy(), 0UL),
        new(14621, 4147, DeviceFamily.Portable, DeviceType.Mouse, StringTable.BUi(), false, StringTable.BTy(), 0UL),
        new(14621, 6702, DeviceFamily.Portable, DeviceType.Mouse, StringTable.BUi(), true, StringTable.BTy(), 0UL),
        new(14621, 4158, DeviceFamily.Portable, DeviceType.Mouse, StringTable.BUk(), false, StringTable.BTy(), 0UL),
        new(14621, 4153, DeviceFamily.Legacy, DeviceType.Mouse, StringTable.BUL(), false, StringTable.BtT(), 0UL),
        new(14621, 6711, DeviceFamily.Portable, DeviceType.Mouse, StringTable.BUk(), true, StringTable.BTy(), 0UL),
        new(14621, 6707, DeviceFamily.Legacy, DeviceType.Mouse, StringTable.BUL(), true, StringTable.BtT(), 0UL),
        new(14621, 4156, DeviceFamily.Online, DeviceType.Mouse, StringTable.BUl(), false, StringTable.agC(), 0UL),
        new(14621, 6709, DeviceFamily.Online, DeviceType.Mouse, StringTable.BUl(), true, StringTable.aiM(), 0UL),
        new(14621, 4157, DeviceFamily.Online, DeviceType.Mouse, StringTable.BUM(), false, StringTable.agC(), 0UL),
        new(14621, 6710, DeviceFamily.Online, DeviceType.Mouse, StringTable.BUM(), true, StringTable.aiM(), 0UL),
        new(14621, 4131, DeviceFamily.Online, DeviceType.Mouse, StringTable.BUm(), false, StringTable.agC(), 0UL),
        new(14621, 6688, DeviceFamily.Online, DeviceType.Mouse, StringTable.BUm(), true, StringTable.aiM(), 0UL),
        new(14621, 4132, DeviceFamily.Online, DeviceType.Mouse, StringTable.BUN(), false, StringTable.agC(), 0UL),
        new(14621, 6689, DeviceFamily.Online, DeviceType.Mouse, StringTable.BUN(), true, StringTable.aiM(), 0UL),
        new(43172, 9045, DeviceFamily.Plus, DeviceType.Keyboard, StringTable.BTZ(), false, StringTable.BUn(), 0UL),
        new(43173, 8789, DeviceFamily.Plus, DeviceType.Keyboard, StringTable.BTZ(), true, StringTable.BUn(), 0UL),
        new(14621, 8213, DeviceFamily.Modern, DeviceType.Keyboard, StringTable.BUO(), false, StringTable.BUc(), 23089744183336UL),
        new(14621, 10758, DeviceFamily.Modern, DeviceType.Keyboard, StringTable.BUO(), true, StringTable.BUd(), 23089744183336UL),
        new(14621, 4179, DeviceFamily.Portable, DeviceType.Mouse, StringTable.BUo(), false, StringTable.BTy(), 0UL),
        new(14621, 6724, DeviceFamily.Portable, DeviceType.Mouse, StringTable.BUo(), true, StringTable.BTy(), 0UL),
        new(14621, 6675, DeviceFamily.Basic, DeviceType.Mouse, StringTable.BUP(), true, StringTable.BTy(), 0UL),
        new(14621, 8216, DeviceFamily.Modern, DeviceType.Keyboard, StringTable.BUp(), false, StringTable.BUc(), 23089744183345UL),
        new(14621, 10760, DeviceFamily.Modern, DeviceType.Keyboard, StringTable.BUp(), true, StringTable.BUd(), 23089744183345UL),
        new(14621, 6721, DeviceFamily.Basic, DeviceType.Mouse, StringTable.BUQ(), true, StringTable.BTy(), 0UL),
        new(14126, 4283, DeviceFamily.Edge, DeviceType.Headphones, StringTable.BUq(), true, StringTable.BUc(), 0UL),
        new(14621, 3, DeviceFamily.Lite, DeviceType.Headphones, StringTable.BUR(), true, StringTable.BUc(), 0UL),
        new(14621, 16, DeviceFamily.Lite, DeviceType.Headphones, StringTable.BUR(), true, StringTable.BUc(), 0UL)
    });

    /// <summary>
    /// Static field initialisers run in textual order, so this line must stay below AllEndpoints,
    /// or Endpoints would still be null here. ToDictionary throws on a repeated (Vid, Pid) pair, so
    /// a duplicate row would make the whole type fail to initialise on first use. Keys are cast to
    /// int so callers can pass plain ints.
    /// </summary>
    private static readonly IReadOnlyDictionary<ValueTuple<int, int>, DeviceSpec> EndpointsByKey =
        Endpoints.ToDictionary(e => ((int)e.Vid, (int)e.Pid));

    /// <summary>
    /// These are the same eight names that MatchKeyboardModel can return, so every spec that
    /// FindEndpoint builds for Vid 12815 carries a name that CatalogEndpoints also lists.
    /// </summary>
    private static readonly string[] KeyboardModelNames =
    [
        StringTable.Btp(), StringTable.BtQ(), StringTable.BqR(), StringTable.BqV(),
        StringTable.Btq(), StringTable.BtP(), StringTable.BtR(), StringTable.Btr()
    ];

    /// <summary>
    /// These are exactly the sixteen names that the series 2 and series 118 switches in
    /// GetEndpointName can return, so an unnamed Legacy row expands to every name it could later
    /// report.
    /// </summary>
    private static readonly string[] MouseModelNames =
    [
        StringTable.Btb(), StringTable.BtC(), StringTable.Btc(), StringTable.BtD(),
        StringTable.Btd(), StringTable.BtE(), StringTable.Bte(), StringTable.BtF(),
        StringTable.Btf(), StringTable.BtG(), StringTable.Btg(), StringTable.BtH(),
        StringTable.BTz(), StringTable.BtA(), StringTable.Bta(), StringTable.BtB()
    ];

    internal static IReadOnlyList<DeviceSpec> Endpoints => AllEndpoints;

    /// <summary>
    /// Rows with a non-empty Name are yielded unchanged. Unnamed rows expand into named copies, and
    /// then the synthetic Vid 12815 keyboard rows follow. The sequence is lazy and is rebuilt on
    /// each enumeration, so each pass creates fresh copies.
    /// </summary>
    internal static IEnumerable<DeviceSpec> CatalogEndpoints
    {
        get
        {
            foreach (DeviceSpec endpoint in Endpoints)
            {
                // A named row needs no expansion, and continue skips the family and Pid checks
                // below.
                if (endpoint.Name.Length != 0)
                {
                    yield return endpoint;
                    continue;
                }

                // An unnamed row is only expanded when it is Legacy or has Pid 20527. Unnamed rows
                // of any other family and Pid produce nothing here.
                if (endpoint.Family == DeviceFamily.Legacy)
                {
                    // Pid 64344 can only report the two names chosen by its own branch in
                    // GetEndpointName. Every other unnamed Legacy row can report any of the
                    // sixteen mouse names.
                    string[] names = endpoint.Pid != 64344
                        ? MouseModelNames
                        : new[] { StringTable.BrB(), StringTable.BTY() };

                    foreach (string name in names)
                    {
                        // The name is set on the copy made by with. The catalogue row itself
                        // is never assigned a Name here.
                        DeviceSpec copy = endpoint with { Name = name };
                        yield return copy;
                    }
                }
                else if (endpoint.Pid == 20527)
                {
                    // For the Pid 20527 row, the two names are fixed, so the row yields exactly
                    // two copies.
                    DeviceSpec first = endpoint with { Name = StringTable.BqV() };
                    yield return first;

                    DeviceSpec second = endpoint with { Name = StringTable.BTx() };
                    yield return second;
                }
            }

            // Each keyboard model yields two rows, one per Pid, with the boolean argument false
            // for 20565 and true for 20616. The eight names therefore add sixteen rows at the end.
            foreach (string model in KeyboardModelNames)
            {
                yield return new DeviceSpec(12815, 20565, DeviceFamily.Extended, DeviceType.Keyboard, model, false, StringTable.BTy(), 0UL);
                yield return new DeviceSpec(12815, 20616, DeviceFamily.Extended, DeviceType.Keyboard, model, true, StringTable.BTy(), 0UL);
            }
        }
    }

    /// <summary>
    /// Builds the union of non-empty table names, both model name lists and the two expansion-only
    /// names BTx and BTY. Distinct compares ignoring case, so two entries differing only in case
    /// collapse into whichever appears first in this chain.
    /// </summary>
    internal static IEnumerable<string> SupportedNames => Enumerable.Distinct(
        Enumerable.Append(
        Enumerable.Append(
        Enumerable.Concat(
        Enumerable.Concat(
        Enumerable.Where(
        Enumerable.Select(Endpoints, x => x.Name),
        x => x.Length != 0),
        KeyboardModelNames),
        MouseModelNames),
        StringTable.BTx()),
        StringTable.BTY()),
        StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Vid 12815 with Pid 20565 or 20616 counts as supported even though no table row has that Vid.
    /// </summary>
    internal static bool IsSupported(int vid, int pid)
        => EndpointsByKey.ContainsKey((vid, pid)) || (vid == 12815 && pid is 20565 or 20616);

    /// <summary>
    /// Returns the table row only when it exists and its feature flag tested here is true. A
    /// missing row and a row with the flag false both give null.
    /// </summary>
    internal static DeviceSpec? FindUsableEndpoint(int vid, int pid)
        => EndpointsByKey.TryGetValue((vid, pid), out DeviceSpec? spec) && spec.UsesRongyuanFeature ? spec : null;

    /// <summary>
    /// This is not the negation of IsSupported. For (12815, 20565), both methods return true,
    /// because any Vid 12815 counts as unsupported here whatever the Pid.
    /// </summary>
    internal static bool IsUnsupported(int vid, int pid) => vid == 12815 || !IsSupported(vid, pid);

    /// <summary>
    /// Matches a device by Vid and Pid, then also requires its path, and for some devices its
    /// product name, to agree before returning a spec. Any mismatch returns null rather than
    /// throwing.
    /// </summary>
    internal static DeviceSpec? FindEndpoint(int vid, int pid, string path, string? productName)
    {
        // The Vid 12815 pair is tested before the dictionary lookup because the table has no row
        // for it.
        if (vid == 12815 && (pid is 20565 or 20616))
        {
            // A null or unrecognised product name gives a null model, and that rejects the device
            // before the path is checked.
            string? model = MatchKeyboardModel(productName);

            // A new spec is built on every call, with the boolean argument true only for Pid
            // 20616. Two calls for the same device therefore return separate objects with equal
            // contents.
            return model == null || !path.Contains(StringTable.BTy(), StringComparison.OrdinalIgnoreCase)
                ? null
                : new(12815, (ushort)pid, DeviceFamily.Extended, DeviceType.Keyboard, model, pid == 20616, StringTable.BTy(), 0UL);
        }

        // The device path must contain the row's Path, ignoring case. A row found by Vid and Pid
        // is still rejected when the path does not match.
        if (!EndpointsByKey.TryGetValue((vid, pid), out DeviceSpec? spec) || !path.Contains(spec.Path, StringComparison.OrdinalIgnoreCase)) return null;
        // For this one pair, the trimmed product name must also equal BTZ(), ignoring case. A null
        // productName becomes null through ?. and never equals it, so the device is rejected.
        if (vid == 43173 && pid == 8789 && !string.Equals(productName?.Trim(), StringTable.BTZ(), StringComparison.OrdinalIgnoreCase)) return null;

        return spec;
    }

    /// <summary>
    /// The bytes are validated before any name is chosen. So even a spec with a fixed name returns
    /// null when series, model or state is out of range.
    /// </summary>
    internal static string? GetEndpointName(DeviceSpec spec, byte series, byte model, byte state)
    {
        // Series and model must be nonzero, and state must be 0 through 5. States 2 and 3 are
        // accepted only for a Receiver spec, and the other states only for a non-Receiver spec.
        // For example, state 4 on a Receiver spec gives false != true, so the method returns null.
        if (series == 0 || model == 0 || state > 5 || (state is >= 2 and <= 3) != spec.Receiver)
        {
            return null;
        }
        // A spec that already has a name returns it whatever the series and model values are.
        if (spec.Name.Length != 0) return spec.Name;
        // Pid 64344 ignores the series byte. Model 44 gives BrB() and model 41 gives BTY(), and
        // any other model gives null.
        if (spec.Pid == 64344)
        {
            return model switch
            {
                43 or 44 or 45 or 47 => StringTable.BrB(),
                40 or 41 or 42 or 48 => StringTable.BTY(),
                _ => null
            };
        }
        // Only series 2 and series 118 are recognised. For example, series 118 with model 55 falls
        // in the BtF() arm, while series 2 with model 55 matches no arm and returns null.
        return series switch
        {
            2 => model switch
            {
                1 or 2 or 23 or 24 => StringTable.BTz(),
                3 or 4 or 25 or 26 or 48 or 52 => StringTable.BtA(),
                5 or 6 or 33 => StringTable.Bta(),
                19 or 20 or 21 or 22 => StringTable.BtB(),
                _ => null
            },
            118 => model switch
            {
                1 or 6 or 7 or 8 => StringTable.Btb(),
                2 => StringTable.BtC(),
                3 => StringTable.Btc(),
                4 => StringTable.BtD(),
                5 => StringTable.Btd(),
                9 or 10 or 11 or 12 => StringTable.BtE(),
                13 or 14 or 15 or 16 => StringTable.Bte(),
                17 or 18 or 19 or 20 or 55 => StringTable.BtF(),
                21 or 22 or 23 or 24 or 56 => StringTable.Btf(),
                25 or 26 or 27 => StringTable.BtG(),
                28 or 29 or 30 or 31 or 36 or 37 => StringTable.Btg(),
                32 or 33 or 34 or 35 or 38 or 39 or 46 => StringTable.BtH(),
                _ => null
            },
            _ => null
        };
    }

    /// <summary>
    /// Lower-cases with the invariant culture and turns each space into a hyphen. For example, "Ab
    /// Cd" becomes "ab-cd".
    /// </summary>
    internal static string NormalizeName(string name) => name.ToLowerInvariant().Replace(' ', '-');

    /// <summary>
    /// Reduces a product name to a comparison key and maps that key to one of the eight keyboard
    /// model names. It returns null when nothing matches, which makes FindEndpoint reject the
    /// device.
    /// </summary>
    private static string? MatchKeyboardModel(string? productName)
    {
        // A null product name is replaced by hx() before trimming, so the string steps below never
        // see null.
        string v = (productName ?? StringTable.hx()).Trim();

        // The slice counts 4 here and 7 on the next line are fixed rather than taken from the
        // prefix strings, so each count has to stay equal to its prefix's length. The two prefix
        // tests run in this order, so both are removed when the second prefix directly follows the
        // first.
        if (v.StartsWith(StringTable.Bth(), StringComparison.OrdinalIgnoreCase)) v = v[4..];
        if (v.StartsWith(StringTable.BtI(), StringComparison.OrdinalIgnoreCase)) v = v[7..];

        // Each suffix is tested once, in array order. Removing an earlier suffix can expose a
        // later one, which is then removed too, but a suffix earlier in the array is not tested
        // again.
        foreach (string suffix in new[] { StringTable.Bti(), StringTable.BtJ(), StringTable.Btj(), StringTable.BtK() })
        {
            // The suffix is cut from the end, and any whitespace left before it is trimmed so the
            // key does not end in spaces.
            if (v.EndsWith(suffix, StringComparison.OrdinalIgnoreCase)) v = v[..^suffix.Length].TrimEnd();
        }

        // Every ordinal occurrence of StringAt610() is replaced with hx(), and the result is
        // upper-cased with the invariant culture. A key constant containing lowercase letters
        // could therefore never match.
        string key = v.Replace(StringTable.StringAt610(), StringTable.hx(), StringComparison.Ordinal).ToUpperInvariant();

        // The keys are compared in order with ordinal ==, and the first match wins.
        if (key == StringTable.Btk()) return StringTable.Btp();
        if (key == StringTable.BtL()) return StringTable.Btr();
        if (key == StringTable.Btm()) return StringTable.BqV();
        if (key == StringTable.BtN()) return StringTable.BtR();
        if (key == StringTable.BtM()) return StringTable.BqR();
        if (key == StringTable.Btl()) return StringTable.BtQ();
        // Two different keys both map to Btq().
        if (key == StringTable.Btn() || key == StringTable.BtO()) return StringTable.Btq();
        // The BtP() key maps to itself, and Bto() maps to the same name.
        if (key == StringTable.Bto() || key == StringTable.BtP()) return StringTable.BtP();

        // Any key not listed above gives null, including the key built from a null product name.
        return null;
    }
}
