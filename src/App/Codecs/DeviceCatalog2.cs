/*
 * Recognises device ID pairs, builds fixed request frames and turns raw reports into battery
 * states or binding results. FindModel maps a product ID under one vendor ID to one of three
 * shared KeyBinding instances, and TryParseBinding calls it for each slot of a binding report.
 * Each parser returns false, leaving a default out value, when any length, header or range check
 * fails.
 */
using System;
using System.Collections.Generic;
using Devices;
using Localization;
using UsbCapture;

namespace App.Codecs;

internal static class DeviceCatalog2
{
    /// <summary>
    /// FindModel hands out these same three instances, not new ones on each call.
    /// </summary>
    internal static readonly KeyBinding PrimaryModel = new(StringTable.BCL(), StringTable.BCl(), false);
    internal static readonly KeyBinding SecondaryModel = new(StringTable.BCM(), StringTable.BCm(), false);
    internal static readonly KeyBinding TertiaryModel = new(StringTable.BCN(), StringTable.BCn(), false);

    /// <summary>
    /// The product IDs accepted here don't overlap those FindModel maps, so FindModel returns null
    /// for every pair that passes this check.
    /// </summary>
    internal static bool IsKnownDevice(int vendorId, int productId)
    {
        return (vendorId == 0x391D && productId == 0x1A23) ||
               (vendorId == 0x362D && productId is 0xFF1C or 0xFF1D);
    }

    internal static KeyBinding? FindModel(int vendorId, int productId)
    {
        if (vendorId != 0x362D)
        {
            return null;
        }

        // For example 0xFF1A gives SecondaryModel, while any product ID not listed gives null.
        return productId switch
        {
            0xFF08 or 0xFF1A => SecondaryModel,
            0xFF1B => TertiaryModel,
            0xFF1E => PrimaryModel,
            _ => null
        };
    }

    internal static byte[] GetInitFrame()
    {
        return HidPacket.CreateCommand();
    }

    internal static byte[] CreateProbeFrame()
    {
        // A 21-byte frame where only the first two bytes are set and the rest stay zero.
        return CreateFrame(0xB5, 0x03, 21);
    }

    internal static byte[] CreateQueryFrame()
    {
        return CreateFrame(0xB3, 0x04, 64);
    }

    /// <summary>
    /// The frame comes back zero-filled apart from the two header bytes. A length below 2 would
    /// throw on the index writes.
    /// </summary>
    private static byte[] CreateFrame(byte command, byte subCommand, int length)
    {
        byte[] frame = new byte[length];
        frame[0] = command;
        frame[1] = subCommand;
        return frame;
    }

    internal static bool TryParseStatus(ReadOnlySpan<byte> report, out BatteryState? state)
    {
        state = null;
        if (!HidPacket.TryParseStatus(report, out int level, out bool charging))
        {
            return false;
        }

        // Full is set only when the level is exactly 100.
        state = new BatteryState(level, charging, level == 100);
        return true;
    }

    internal static bool TryParseReport(ReadOnlySpan<byte> report, out BatteryState? state)
    {
        state = null;
        // Needs at least 9 bytes, a fixed two-byte header and each checked byte within its range.
        // Bytes 3 and 8 are not checked.
        if (report.Length < 9 ||
            report[0] != 0xB6 ||
            report[1] != 0xE2 ||
            report[2] > 2 ||
            report[4] > 3 ||
            report[5] > 100 ||
            report[6] > 7 ||
            report[7] > 6)
        {
            return false;
        }

        int level = report[5];
        byte chargeState = report[4];
        // Charge state 1 or 3 means charging and 2 means full. For example, byte 4 = 3 and byte 5
        // = 80 gives level 80, charging, not full.
        bool charging = chargeState is 1 or 3;
        state = new BatteryState(level, charging, chargeState == 2);
        return true;
    }

    internal static bool TryParseBinding(ReadOnlySpan<byte> report, out BindingResult binding)
    {
        // This default is what callers see when the method returns false.
        binding = new BindingResult(null, false, false, string.Empty);
        // Byte 2 may be 0 to 3. A value of 0 marks every slot as empty.
        if (report.Length < 18 || report[0] != 0xB6 || report[1] != 0x03 || report[2] > 3)
        {
            return false;
        }

        var active = new List<(int Slot, KeyBinding? Model)>();
        var all = new List<(int Slot, KeyBinding? Model)>();
        for (int slot = 0; slot < 3; slot++)
        {
            // There are three 5-byte slots at offsets 3, 8 and 13: little-endian vendor ID,
            // little-endian product ID, then an active flag.
            int offset = 3 + slot * 5;
            // Little-endian, so bytes 0x2D, 0x36 give 0x362D.
            int vendorId = report[offset] | report[offset + 1] << 8;
            int productId = report[offset + 2] | report[offset + 3] << 8;
            bool empty = report[2] == 0 ||
                         vendorId is 0 or 0xFFFF ||
                         productId is 0 or 0xFFFF;
            if (empty)
            {
                continue;
            }

            var entry = (slot, FindModel(vendorId, productId));
            all.Add(entry);
            if (report[offset + 4] != 0)
            {
                active.Add(entry);
            }
        }

        // Active slots win over merely present ones. A model is chosen only when exactly one
        // candidate remains. For example, one active slot with 0xFF1E gives PrimaryModel, while
        // two active slots give null with contradiction set. Contradiction also covers a single
        // candidate whose IDs map to no model.
        var chosen = active.Count > 0 ? active : all;
        KeyBinding? model = chosen.Count == 1 ? chosen[0].Model : null;
        bool contradiction = chosen.Count > 0 && model == null;
        binding = new BindingResult(
            model,
            active.Count == 1 && model != null,
            contradiction,
            Convert.ToHexString(report.Slice(2, 16)));
        return true;
    }
}
