/*
 * Holds the table of supported controller models and the byte rules for two battery report
 * formats. TryGetModel maps a vendor and product id to a model through a dictionary built from
 * both id columns of the table. TryParseBatteryLevel decodes a coarse level from input report 4.
 * CreateBatteryQuery and TryReadBatteryByte build a query and check its reply, which must repeat
 * the query's header bytes.
 */
using Localization;

namespace App.Aula;

internal static class BatteryProtocol2
{
    /// <summary>
    /// Several names appear twice with different product ids. A 0 in the second id column is
    /// dropped from the lookup by the Where in ModelsByProductId.
    /// </summary>
    public static readonly ControllerModel[] SupportedModels =
    [
        new(StringTable.BLZ(), 20774, 20776, false, false, false, 6),
        new(StringTable.BLz(), 20824, 20825, false, false, false, 6),
        new(StringTable.BlA(), 20847, 20848, false, false, false, 6),
        new(StringTable.Bla(), 20880, 20881, false, false, false, 6),
        new(StringTable.BlB(), 20773, 20775, false, false, false, 6),
        new(StringTable.Blb(), 20805, 20806, false, false, false, 6),
        new(StringTable.BlC(), 20820, 20821, false, false, false, 6),
        new(StringTable.Blc(), 20829, 20830, false, false, false, 6),
        new(StringTable.BlD(), 20841, 20842, false, false, false, 6),
        new(StringTable.Bld(), 20827, 20828, false, false, false, 6),
        new(StringTable.BlE(), 20837, 20838, false, false, false, 6),
        new(StringTable.Ble(), 20835, 20836, false, false, false, 6),
        new(StringTable.BlF(), 20809, 20810, false, false, false, 6),
        new(StringTable.Blf(), 20816, 20817, false, false, false, 6),
        new(StringTable.BlG(), 20818, 20819, false, false, false, 6),
        new(StringTable.Blg(), 20787, 20788, false, false, false, 6),
        new(StringTable.BlH(), 20845, 20846, false, false, false, 6),
        new(StringTable.Blh(), 20831, 20832, false, false, false, 6),
        new(StringTable.BlI(), 20851, 20852, false, false, false, 6),
        new(StringTable.Bli(), 20874, 20875, false, false, false, 6),
        new(StringTable.BlJ(), 20876, 20877, false, false, false, 6),
        new(StringTable.Blj(), 20833, 20834, false, false, false, 6),
        new(StringTable.BlK(), 20598, 20599, true, true, false, 6),
        new(StringTable.BlK(), 20595, 20596, true, true, false, 6),
        new(StringTable.Blk(), 20612, 20613, true, false, false, 6),
        new(StringTable.BlL(), 20740, 20741, true, true, false, 6),
        new(StringTable.BlL(), 20742, 20743, true, true, false, 6),
        new(StringTable.Bll(), 20491, 20527, true, false, false, 6),
        new(StringTable.Ui(), 20606, 0, false, false, true, 6),
        new(StringTable.BlM(), 20579, 0, false, false, true, 6),
        new(StringTable.Blm(), 20539, 0, false, false, true, 7),
        new(StringTable.BlN(), 20556, 20571, false, false, true, 7),
        new(StringTable.Bln(), 20572, 0, false, false, true, 6),
        new(StringTable.BlO(), 20763, 20764, false, false, true, 6),
        new(StringTable.Blo(), 1817, 0, false, false, true, 6),
        new(StringTable.BlP(), 20580, 20582, false, false, true, 7),
        new(StringTable.Blp(), 20588, 0, false, false, true, 7),
        new(StringTable.BlQ(), 20507, 0, false, false, true, 7)
    ];

    public static bool TryGetModel(int vendorId, int productId, out ControllerModel model)
    {
        ControllerModel expected;
        // The range check makes the ushort cast lossless. A product id matches whether it is a
        // model's DevicePid or its ReceiverPid.
        if (vendorId == 8380 && productId is >= 0 and <= 65535 && ModelsByProductId.TryGetValue((ushort)productId, out expected))
        {
            model = expected;
            return true;
        }

        model = null;
        return false;
    }

    public static bool TryParseBatteryLevel(ReadOnlySpan<byte> bufferSpan, bool excludePanel, out int batteryLevel)
    {
        batteryLevel = -1;
        // Needs at least 24 bytes with 4 in byte 0. When excludePanel is set, a frame with bit
        // 0x80 of byte 23 set is rejected.
        if (bufferSpan.Length < 24 || bufferSpan[0] != 4 || (excludePanel && (bufferSpan[23] & 0x80) != 0))
        {
            return false;
        }

        // The level index is the low three bits of byte 1, and values 5 to 7 are rejected.
        int levelIndex = bufferSpan[1] & 7;
        if (levelIndex > 4)
        {
            return false;
        }

        // Indexes 0 to 4 map to 0, 50, 80, 100 and 100. For example, byte 1 = 0x0A gives 0x0A & 7
        // = 2, so the level is 80.
        batteryLevel = new[] { 0, 50, 80, 100, 100 }[levelIndex];
        return true;
    }

    /// <summary>
    /// Builds the 64-byte vendor battery query output report.
    /// </summary>
    public static byte[] CreateBatteryQuery()
    {
        byte[] query = new byte[64];
        // Only bytes 0 and 3 are set, and TryReadBatteryByte expects the reply to carry the same
        // two values.
        query[0] = 2;
        query[3] = 16;
        return query;
    }

    public static bool TryReadBatteryByte(ReadOnlySpan<byte> bufferSpan, int batteryIndex, out int batteryLevel)
    {
        batteryLevel = -1;
        // Rejects an index below 4, which would point into the header bytes. Also rejects a buffer
        // too short for the index, a reply without 2 at [0] and 16 at [3], and a value over 100.
        // With index 6 and a reply of 2,0,0,16,0,0,73 the result is 73.
        if (batteryIndex < 4 || bufferSpan.Length <= batteryIndex || bufferSpan[0] != 2 || bufferSpan[3] != 16 || bufferSpan[batteryIndex] > 100)
        {
            return false;
        }

        batteryLevel = bufferSpan[batteryIndex];
        return true;
    }

    /// <summary>
    /// Declared after SupportedModels, and static initializers run in text order, so the table is
    /// filled first. ToDictionary throws on a repeated key, so each nonzero product id must be
    /// unique across both columns.
    /// </summary>
    private static readonly Dictionary<ushort, ControllerModel> ModelsByProductId =
        SupportedModels.SelectMany(
                static model => new[]
                {
                    (Pid: model.DevicePid, Model: model),
                    (Pid: model.ReceiverPid, Model: model)
                })
            .Where(static entry => entry.Pid != 0)
            .ToDictionary(static entry => entry.Pid, static entry => entry.Model);
}
