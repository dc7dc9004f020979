/*
 * Reads a battery level, and where the device reports one an on/off mode flag, from a connected
 * HID device. The device family selects the request/reply exchange. Each exchange sends a packet
 * built by ReportLocator or ReaderProtocol through DeviceConnection and keeps only a reply that
 * matches a predicate on fixed byte positions, which usually also caps the level at 100. Some
 * families first check a receiver link or the device's identity. Most failed exchanges return
 * default, while an identity or name mismatch returns a status whose fourth argument is true. All
 * results go through the Result overloads, one of which splits a raw byte into a 7-bit level and a
 * top-bit flag.
 */
namespace DeviceCatalog;

using System;
using System.Buffers.Binary;
using Localization;

internal static class DeviceIdentifier
{
    /// <summary>
    /// Dispatches on device.Family. The branch-local Exchange helper reads the input report id and
    /// length from the connection's layout. Families not listed fall to default.
    /// </summary>
    internal static DeviceBatteryStatus Identify(DeviceSpec device, DeviceConnection hid)
    {
        var hidLayout = hid.Layout;

        // Shared by the inline branches; the 550 ms default applies unless a branch passes
        // timeoutMs. The helper-method branches bypass it with their own report ids and timeouts.
        byte[] Exchange(byte[] command, Func<byte[], bool> isReply, int timeoutMs = 550) =>
            hid.WriteAndAwaitReply(command, hidLayout.InputId, hidLayout.InputLength, isReply, timeoutMs);

        switch (device.Family)
        {
            case DeviceFamily.Legacy:
                return ProbeSony(device, hid);

            case DeviceFamily.Classic2:
                return ProbeSonyWh(device, hid);

            case DeviceFamily.Extended:
                {
                    // The level is accepted from byte 8 only when bytes 1–3 echo the expected
                    // header; byte 9 then feeds PresetToMode.
                    var reply = Exchange(ReportLocator.BuildPacket(hidLayout.OutputLength, new byte[] { 4, 0, 0, 26, 6 }), data => data[1] == 0x00 && data[2] == 0x00 && data[3] == 0x1A && data[8] <= 100);
                    if (reply != null)
                    {
                        return Result(device.Name, reply[8], PresetToMode(reply[9]));
                    }
                    return default;
                }

            case DeviceFamily.Compact:
                {
                    var command = ReportLocator.BuildPacket(20, new byte[] { 0x13, 0x4A, 0x01 });
                    // Overwrites the final byte of the 20-byte packet after BuildPacket has filled
                    // it, so this value wins over whatever the builder placed there.
                    command[^1] = 0x5E;
                    var reply = Exchange(command, data => data[1] == 0x4A && data[5] <= 100);
                    if (reply != null)
                    {
                        // Only the upper nibble of byte 6 selects the mode: 0x10 gives true, 0x00
                        // gives false and 0x20 gives null.
                        return Result(device.Name, reply[5], PresetToMode(reply[6] >> 4));
                    }
                    return default;
                }

            case DeviceFamily.Modern:
                return ProbeModern(device, hid);

            case DeviceFamily.Basic:
            case DeviceFamily.Advanced2:
                return ProbeBasic(device, hid);

            case DeviceFamily.Secure:
                {
                    var battery = Exchange(
                        ReportLocator.BuildPacket(33, new byte[] { 0xA0, 0x02, 0x25 }),
                        data => data[1] == 0x02 && data[2] == 0x25 && data[3] <= 100,
                        timeoutMs: 550);

                    // Without a battery reply the mode query is never sent.
                    if (battery == null)
                        return default;

                    // Uses a shorter 300 ms timeout. If it fails, the battery level is still
                    // returned with a null mode, so the mode read is optional.
                    var ancStatusReply = Exchange(
                        ReportLocator.BuildPacket(33, new byte[] { 0xA0, 0x02, 0xB4 }),
                        data => data[1] == 0x02 && data[2] == 0xB4 && data[3] <= 1,
                        timeoutMs: 300);

                    var displayName = device.Name;
                    var battery1 = battery[3];
                    // The predicate allows only 0 or 1 in byte 3, so when a reply exists
                    // PresetToMode never yields null here.
                    bool? mode = ancStatusReply != null ? PresetToMode(ancStatusReply[3]) : null;
                    return Result(displayName, battery1, mode);
                }

            case DeviceFamily.Online:
                {
                    // The link query runs only for receivers whose layout defines both online
                    // report lengths; otherwise the battery request is sent directly.
                    if (device.Receiver && hidLayout.OnlineOutputLength != 0 && hidLayout.OnlineInputLength != 0)
                    {
                        var online = hid.WriteAndAwaitReply(
                            ReportLocator.BuildPacket(hidLayout.OnlineOutputLength, new byte[] { 0xB5, 0x03 }),
                            0xB6,
                            hidLayout.OnlineInputLength,
                            data => data[1] == 0x03 && data[7] <= 1,
                            300);

                        // Only an explicit 0 in byte 7 stops the probe. A missing link reply
                        // (null) falls through to the battery request.
                        if (online != null && online[7] == 0)
                            return default;
                    }

                    // The predicate masks off the top bit before the range check, so a raw 0xE4
                    // (100 with the flag set) passes.
                    var reply = Exchange(ReportLocator.BuildPacket(64, new byte[] { 0xB3, 0x06 }), data => data[1] == 0x06 && (data[20] & 0x7F) <= 100, timeoutMs: 550);
                    if (reply != null)
                    {
                        // With two arguments this binds to the Result(string, int) overload, which
                        // splits byte 20 into level and flag: 0xB2 gives level 50 and mode true.
                        return Result(device.Name, reply[20]);
                    }
                    return default;
                }

            case DeviceFamily.Portable:
                return ProbeSonyWidBattery(device, hid);

            case DeviceFamily.Pro:
                {
                    var reply = Exchange(ReportLocator.BuildPacket(64, new byte[] { 0x20, 0x11, 0x00, 0x28, 0x01, 0x00, 0x01, 0x00, 0x08 }), data => data[8] == 8 && data[17] <= 100, timeoutMs: 550);
                    if (reply != null)
                    {
                        return Result(device.Name, reply[17], null);
                    }
                    return default;
                }

            case DeviceFamily.Plus:
                {
                    var reply = Exchange(ReportLocator.BuildPacket(64, new byte[] { 0xF0, 0x30, 0x02, 0x00, 0x02 }), data => IsSpecialPayload(data, device.Shared), timeoutMs: 550);
                    if (reply != null)
                    {
                        return Result(device.Name, reply[8], PresetToMode(reply[9]));
                    }
                    return default;
                }

            case DeviceFamily.Edge:
                {
                    var reply = Exchange(ReportLocator.BuildPacket(64, new byte[] { 0x55, 0x65, 0x01 }), data => data[1] == 0x65 && data[2] <= 100, timeoutMs: 550);
                    if (reply != null)
                    {
                        return Result(device.Name, reply[2], null);
                    }
                    return default;
                }

            case DeviceFamily.Lite:
                {
                    var reply = Exchange(ReportLocator.BuildPacket(64, new byte[] { 0x02, 0x0B, 0x01 }), data => data[1] == 0x0B && data[2] == 0x01 && data[4] <= 9, timeoutMs: 550);
                    if (reply != null)
                    {
                        // The predicate limits byte 4 to 0–9, which maps to levels in steps of
                        // ten: 0 gives 10 and 4 gives 50.
                        return Result(device.Name, (reply[4] + 1) * 10, null);
                    }
                    return default;
                }

            default:
                return default;
        }
    }

    /// <summary>
    /// Runs with fixed input report id 8 and length 17, independent of the connection layout. The
    /// order is an optional receiver link check, then a handshake, then a name lookup, then the
    /// battery read.
    /// </summary>
    private static DeviceBatteryStatus ProbeSony(DeviceSpec device, DeviceConnection hid)
    {
        byte[] Exchange(byte[] command, Func<byte[], bool> isReply) =>
            hid.WriteAndAwaitReply(command, 8, 17, isReply, 500);

        if (device.Receiver)
        {
            var framing = Exchange(
                ReportLocator.BuildChecksummedPacket(17, 0x55, new byte[] { 0x08, 0x03 }),
                data => data[1] == 3 && data[2] == 0 && data[6] <= 1);

            // A missing reply and a reply with 0 in byte 6 are treated alike, and the device is
            // skipped.
            if (framing == null || framing[6] == 0)
                return default;
        }

        // A fresh 4-byte random value goes into each handshake; the reply predicate does not check
        // it.
        byte[] randomNonce = new byte[4];
        Random.Shared.NextBytes(randomNonce);
        byte[] handshakeReply = Exchange(
            ReportLocator.BuildChecksummedPacket(
                17,
                0x55,
                new byte[] { 0x08, 0x01, 0x00, 0x00, 0x00, 0x08, randomNonce[0], randomNonce[1], randomNonce[2], randomNonce[3] }),
            data => data[1] == 1 && data[2] == 0 && data[10] != 0 && data[11] != 0);

        if (handshakeReply == null)
            return default;

        var name = EndpointCatalog.GetEndpointName(device, handshakeReply[10], handshakeReply[11], handshakeReply[12]);
        // An unknown endpoint yields a nameless status with the fourth argument true, the same
        // shape ProbeModern returns on an identity mismatch.
        if (name == null)
            return new DeviceBatteryStatus(null, null, null, true);

        var batteryReply = Exchange(
            ReportLocator.BuildChecksummedPacket(17, 0x55, new byte[] { 0x08, 0x04 }),
            data => data[1] == 4 && data[2] == 0 && data[6] <= 100);

        if (batteryReply != null)
        {
            return Result(name, batteryReply[6], PresetToMode(batteryReply[7]));
        }

        // Once the name is known, a failed battery read still reports the name with null level and
        // mode.
        return new DeviceBatteryStatus(name, null, null, false);
    }

    private static DeviceBatteryStatus ProbeSonyWh(DeviceSpec device, DeviceConnection hid)
    {
        var hidLayout = hid.Layout;
        // When the layout's output id is 0, every field sits one byte later. Commands gain a
        // leading 0x00 and replies are read from packetId + offset: level at index 9 and mode at
        // 10 instead of 8 and 9.
        int packetId = hidLayout.OutputId == 0 ? 1 : 0;

        if (device.Receiver)
        {
            var framing = hid.WriteAndAwaitReply(
                ReportLocator.BuildPacket(hidLayout.OutputLength, packetId == 0 ? new byte[] { 0x55, 0xED } : new byte[] { 0x00, 0x55, 0xED }),
                hidLayout.InputId,
                hidLayout.InputLength,
                data => data[packetId] == 0xAA && data[packetId + 1] == 0xED,
                250);

            // A receiver reply with 0 or 1 at that offset ends the probe, while a missing reply
            // lets the battery read go ahead.
            if (framing != null && framing[packetId + 8] <= 1)
            {
                return default;
            }
        }

        var reply = hid.WriteAndAwaitReply(
            ReaderProtocol.BuildPacket(packetId == 0),
            hidLayout.InputId,
            hidLayout.InputLength,
            data => ReaderProtocol.HasValidPrefix(data, packetId == 0) && data[packetId + 8] <= 100 && data[packetId + 9] <= 1,
            650);

        if (reply != null)
        {
            // The predicate has already limited the mode byte to 0 or 1, so the comparison never
            // discards a third state.
            return Result(device.Name, reply[packetId + 8], reply[packetId + 9] == 1);
        }

        return default;
    }

    private static DeviceBatteryStatus ProbeModern(DeviceSpec device, DeviceConnection hid)
    {
        var hidLayout = hid.Layout;

        // Besides matching the command echo, the predicate requires a length byte (data[6]) no
        // smaller than minLength and at most data.Length - 8, so the payload starting at index 7
        // fits inside the report. Only the 0x87 battery reply also caps byte 7 at 100.
        byte[] Exchange(byte[] command, byte expectedCommand, byte expectedSubcommand, int minLength) =>
            hid.WriteAndAwaitReply(
                command,
                hidLayout.InputId,
                hidLayout.InputLength,
                data => data[1] == expectedCommand
                    && data[2] == expectedSubcommand
                    && data[3] == 0
                    && data[4] == 1
                    && data[5] == 0
                    && data[6] >= minLength
                    && data[6] <= data.Length - 8
                    && (expectedCommand != 0x87 || data[7] <= 100),
                550);

        var identityReply = Exchange(
            ReportLocator.BuildChecksummedPacket(64, 0xFF, new byte[] { hidLayout.OutputId, 0x82, 0x01, 0x00, 0x01, 0x00, 0x06 }),
            0x82,
            0x01,
            6);

        if (identityReply == null)
            return default;

        ulong identity = 0;
        // Folds the payload bytes big-endian into one integer: payload 0x12, 0x34 gives 0x1234.
        foreach (var value in identityReply.AsSpan(7, identityReply[6]))
        {
            identity = identity << 8 | value;
        }

        // The length is checked to be exactly 6 before the identity is compared; a longer payload
        // would have shifted its leading bytes out of the 64-bit value.
        if (identityReply[6] != 6 || identity != device.ProductIdentity)
            return new DeviceBatteryStatus(null, null, null, true);

        var battery = Exchange(
            ReportLocator.BuildChecksummedPacket(64, 0xFF, new byte[] { hidLayout.OutputId, 0x87, 0x00, 0x00, 0x01 }),
            0x87,
            0x00,
            2);

        if (battery != null)
        {
            // The level is byte 7, and any nonzero upper nibble of byte 8 counts as mode true.
            return Result(device.Name, battery[7], (battery[8] >> 4) != 0);
        }

        return new DeviceBatteryStatus(device.Name, null, null, false);
    }

    /// <summary>
    /// Uses feature reports instead of awaited input reports. A device with ProductIdentity 0 stops
    /// after the first status read; otherwise the model number is queried and compared before the
    /// status is read again.
    /// </summary>
    private static DeviceBatteryStatus ProbeBasic(DeviceSpec device, DeviceConnection hid)
    {
        bool advanced = device.Family == DeviceFamily.Advanced2;
        string name = device.Name;

        var status = hid.SendFeatureReport(ReportLocator.BuildCommand(0xF7, 0x00));
        if (status == null || !ReportLocator.TryParseResponse(status, advanced, out int level, out bool? mode))
            return default;

        if (device.ProductIdentity == 0)
            return Result(name, level, mode);

        // Both setup commands must return a report before polling begins.
        if (hid.SendFeatureReport(ReportLocator.BuildCommand(0xF6, 0x0A)) == null || hid.SendFeatureReport(ReportLocator.BuildCommand(0x8F, 0x00)) == null)
            return default;

        byte[] modelReply = null;
        // Polls at most four times for byte 6 to become nonzero. If byte 4 reads 1, the probe
        // aborts. If four polls pass without a ready flag, modelReply stays null and the method
        // returns default.
        for (int attempt = 0; attempt < 4; attempt++)
        {
            var poll = hid.SendFeatureReport(ReportLocator.BuildCommand(0xF7, 0x00));
            if (poll == null || poll.Length < 7 || poll[4] == 1)
                return default;

            if (poll[6] != 0)
            {
                modelReply = hid.SendFeatureReport(ReportLocator.BuildCommand(0xFC, 0x00));
                break;
            }
        }

        if (modelReply == null || modelReply.Length < 4 || modelReply[1] != 0x8F)
            return default;

        // Reads bytes 2–3 little-endian: 0x2B, 0x0B gives 0x0B2B = 2859.
        int model = BinaryPrimitives.ReadUInt16LittleEndian(modelReply.AsSpan(2));
        // For this Pid the model number picks the display name. For every other Pid a model that
        // differs from ProductIdentity only swaps in the fallback name.
        if (device.Pid == 20527)
        {
            name = model switch
            {
                2859 => StringTable.GetFirstModelName(),
                2905 => StringTable.GetSecondModelName(),
                _ => StringTable.GetFallbackModelName(),
            };
        }
        else if (model != (long)device.ProductIdentity)
        {
            name = StringTable.GetFallbackModelName();
        }

        if (name.Length == 0)
            return new DeviceBatteryStatus(null, null, null, true);

        // The status is read again so the returned level reflects the state after the model
        // exchange; if that read fails, the name is still reported.
        var finalStatus = hid.SendFeatureReport(ReportLocator.BuildCommand(0xF7, 0x00));
        if (finalStatus == null || !ReportLocator.TryParseResponse(finalStatus, advanced, out level, out mode))
            return new DeviceBatteryStatus(name, null, null, false);

        return Result(name, level, mode);
    }

    private static DeviceBatteryStatus ProbeSonyWidBattery(DeviceSpec device, DeviceConnection hid)
    {
        var hidLayout = hid.Layout;

        // Uses input report id 8 with the layout's input length.
        byte[] Exchange(byte[] command, Func<byte[], bool> isReply) =>
            hid.WriteAndAwaitReply(command, 8, hidLayout.InputLength, isReply, 550);

        var reply = Exchange(
            ReportLocator.BuildPacket(hidLayout.OutputLength, new byte[] { 0x08, 0xFD, 0x00, 0xFA }),
            data => data[1] == 0xFD
                && data[2] == 0x00
                && data[12] >= 10
                && data[12] <= 64
                && data[13] == (byte)(255 - ReportLocator.SumBytes(data.AsSpan(0, 13))));

        // The length in byte 12 must also fit within the layout's output length minus one.
        if (reply == null || reply[12] > hidLayout.OutputLength - 1)
        {
            return default;
        }

        var battery = Exchange(
            ReportLocator.BuildPacket(hidLayout.OutputLength, new byte[] { 0x08, 0x02, 0x00, 0x00, 0x00, 0xF5 }),
            data => data[1] == 0x02 && data[2] == 0x00 && (data[3] & 0x10) == 0 && data[4] >= 4 && data[4] <= data.Length - 5 && (data[7] & 0x7F) <= 100);

        // For receivers the battery counts only when byte 6 equals 1. Otherwise the name is
        // returned with no level.
        if (battery != null && (!device.Receiver || battery[6] == 1))
        {
            return Result(device.Name, battery[7]);
        }

        return new DeviceBatteryStatus(device.Name, null, null, false);
    }

    private static bool IsSpecialPayload(byte[] data, bool headphoneGeneration)
    {
        // Fixed header bytes and a level of at most 100 in byte 8 are required in every case.
        if (data[1] != 0x30 || data[2] != 0x02 || data[5] != 0x00 || data[6] != 0x00 || data[8] > 100)
        {
            return false;
        }

        // A nonzero length byte must lie in 0x02–0x38, and byte 3 must equal the sum of the bytes
        // from index 4 onward. A zero length is accepted only when headphoneGeneration is false,
        // which here is device.Shared.
        if (data[4] != 0x00)
        {
            return data[4] is >= 0x02 and <= 0x38
                && data[3] == ReportLocator.SumBytes(data.AsSpan(4));
        }

        return !headphoneGeneration;
    }

    /// <summary>
    /// Any preset other than 0 or 1 maps to null: 2 gives null.
    /// </summary>
    private static bool? PresetToMode(int preset)
    {
        return preset switch
        {
            0 => false,
            1 => true,
            _ => null,
        };
    }

    /// <summary>
    /// Every successful read goes through here with the fourth argument false.
    /// </summary>
    private static DeviceBatteryStatus Result(string name, int value, bool? mode = null)
    {
        return new DeviceBatteryStatus(name, value, mode, false);
    }

    /// <summary>
    /// Calls with exactly two arguments bind here rather than to the optional-parameter overload.
    /// Bit 7 becomes the mode and bits 0–6 the level: 0x85 gives level 5 and mode true.
    /// </summary>
    private static DeviceBatteryStatus Result(string name, int rawBattery)
    {
        return Result(name, rawBattery & 0x7F, (rawBattery & 0x80) != 0);
    }
}
