/*
 * Builds registrations for supported vendor/product pairs and reads and writes the fixed-size
 * reports exchanged with a receiver. BuildReport shifts its fields by one byte for buffers of 65
 * bytes or more, and AsPayloadSpan drops that same leading byte on input, so TryParseStatus and
 * TryFindKnownDevice read their payloads at the same offsets for either size. ReceiverStatus then
 * answers, for the keyboard or the mouse role, whether that device is usable and which battery
 * byte belongs to it.
 */
namespace DeviceProtocol;

using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using BatteryProtocol;
using EasyBluetooth.Models;

internal static class DeviceMapping
{
    /// <summary>
    /// The casts keep only the low 16 bits, while RouteKey formats the full ints as at least four
    /// uppercase hex digits. So vendorId 0x3151 with productId 0x4011 gives "3151-4011", but
    /// 0x12345 gives VendorId 0x2345 and a RouteKey containing "12345". Empty id or name strings
    /// are stored as null. A modelId of 42 becomes "model-42".
    /// </summary>
    internal static DeviceRegistration CreateBinding(
        string physicalKey,
        int vendorId,
        int productId,
        string roleKey,
        string id = null,
        string name = null,
        uint? modelId = default)
    {
        return new DeviceRegistration
        {
            PluginId = "logitech-ghub",
            Source = DeviceSource.Valkyrie,
            PhysicalKey = physicalKey,
            VendorId = unchecked((ushort)vendorId),
            ProductId = unchecked((ushort)productId),
            RouteKey = $"{vendorId:X4}-{productId:X4}",
            RoleKey = roleKey,
            MatchType = MatchKind.Exact,
            CandidateDeviceId = string.IsNullOrEmpty(id) ? null : id,
            CandidateDisplayName = string.IsNullOrEmpty(name) ? null : name,
            ModelKey = modelId.HasValue ? string.Concat("model-", modelId.Value.ToString()) : null,
            AllowVidPidFallback = false
        };
    }

    internal static bool IsSupportedDevice(int vendorId, int productId)
    {
        // Vendor 0x374A is taken only for the listed products; vendor 0x3151 is taken for
        // every product that FrameCodec2 does not accept as an acknowledge code.
        return vendorId == 0x374A && DjkKeyboardProducts.Contains(productId) ||
               vendorId == 0x3151 && !FrameCodec2.IsAcknowledgeCode(productId);
    }

    /// <summary>
    /// Sizes below 64 are rejected. For a size of 64, the opcode and value go in bytes 0 and 1. For
    /// 65 or more, byte 0 stays zero and everything moves up by one. For example, size 65 with
    /// opcode 0x8F gives packet[1]=0x8F, packet[2]=value and packet[8]=0x70.
    /// </summary>
    internal static byte[] BuildReport(int reportSize, byte opcode, byte value = 0)
    {
        if (reportSize < 64)
        {
            throw new ArgumentOutOfRangeException(nameof(reportSize));
        }

        var packet = new byte[reportSize];
        int offset = reportSize >= 65 ? 1 : 0;
        packet[offset] = opcode;
        packet[offset + 1] = value;
        // 0x8F is also the marker that TryFindKnownDevice expects in payload[0] of a reply.
        if (opcode == 0x8F)
        {
            packet[offset + 7] = 0x70;
        }

        return packet;
    }

    /// <summary>
    /// This mirrors the offset rule in BuildReport. A 64-byte buffer is used whole, while a 65-byte
    /// buffer skips byte 0 and yields 64 bytes.
    /// </summary>
    internal static ReadOnlySpan<byte> AsPayloadSpan(byte[] buffer)
    {
        return buffer.Length >= 65 ? buffer.AsSpan(1) : buffer.AsSpan();
    }

    internal static bool TryParseStatus(
        ReadOnlySpan<byte> payload,
        out ReceiverStatus reconciliation)
    {
        reconciliation = default;
        // At least 9 bytes are needed because byte 8 is read. Byte 6 must be 1, 2 or 3, which are
        // the role values that AppliesTo understands. Otherwise the result is false and the status
        // stays default.
        if (payload.Length < 9 || payload[6] is not (1 or 2 or 3))
        {
            return false;
        }

        // Byte 7 is not read.
        reconciliation = new ReceiverStatus(
            KeyboardBattery: payload[1],
            MouseBattery: payload[2],
            KeyboardOffline: payload[3],
            MouseOffline: payload[4],
            Roles: payload[6],
            CanRead: payload[0] == 1,
            CanSend: payload[5] == 1,
            Boot: payload[8] == 1);
        return true;
    }

    internal static bool TryFindKnownDevice(
        ReadOnlySpan<byte> payload,
        bool keyboard,
        out KnownDevice model)
    {
        model = null!;
        if (payload.Length < 5 || payload[0] != 0x8F)
        {
            return false;
        }

        // Bytes 1 to 4 are little-endian, so 48 05 00 00 gives 0x0548 = 1352.
        uint id = BinaryPrimitives.ReadUInt32LittleEndian(payload.Slice(1, 4));
        // If the id is known but its Keyboard flag differs from the one requested, the method
        // returns false while model still holds the found entry.
        return KnownDevices.TryGetValue(id, out model!) && model.Keyboard == keyboard;
    }

    /// <summary>
    /// Each key equals its entry's Id. Some names appear under two ids, so the id is what separates
    /// entries, not the name.
    /// </summary>
    internal static readonly IReadOnlyDictionary<uint, KnownDevice> KnownDevices =
        new Dictionary<uint, KnownDevice>
        {
            [1352] = new(1352, "Lightspeed Wireless Receiver", false),
            [2914] = new(2914, "Unifying Receiver", false),
            [3090] = new(3090, "G700s Gaming Mouse", false),
            [3395] = new(3395, "G603 Gaming Mouse", false),
            [3572] = new(3572, "G603 Gaming Mouse", false),
            [3551] = new(3551, "G403 Hero Gaming Mouse", false),
            [3855] = new(3855, "G502 Hero Gaming Mouse", false),
            [3857] = new(3857, "G703 Lightspeed Gaming Mouse", false),
            [4118] = new(4118, "G102 Lightsync Gaming Mouse", false),
            [4099] = new(4099, "M185 Wireless Mouse", false),
            [3941] = new(3941, "M187 Wireless Mini Mouse", false),
            [4155] = new(4155, "G303 Gaming Mouse", false),
            [4160] = new(4160, "G903 Gaming Mouse", false),
            [2700] = new(2700, "UX Wireless Keyboard", true),
            [2227] = new(2227, "MX Keys Keyboard", true),
            [2234] = new(2234, "MX Keys Mini Keyboard", true),
            [2246] = new(2246, "Craft Wireless Keyboard & Creative Input Dial", true),
            [2320] = new(2320, "K800 Illuminated Keyboard", true),
            [2410] = new(2410, "K750 Wireless Solar Keyboard", true),
            [2560] = new(2560, "Ergo K860 Split Keyboard", true),
            [2398] = new(2398, "K270 Wireless Keyboard", true),
            [2757] = new(2757, "MK850 Performance Wireless Keyboard", true),
            [2831] = new(2831, "K375s Multi-Device Keyboard", true),
            [3111] = new(3111, "POP Keys Wireless Mechanical Keyboard", true),
            [3194] = new(3194, "K380 Multi-device Wireless Keyboard", true),
            [3250] = new(3250, "G613 Wireless Mechanical Keyboard", true),
            [3289] = new(3289, "MX Keys S Keyboard", true),
            [3390] = new(3390, "K750 Wireless Solar Keyboard", true),
            [3749] = new(3749, "MX Keys Mini S Keyboard", true),
            [2963] = new(2963, "Signature K650 Comfort Keyboard", true),
            [3116] = new(3116, "Bluetooth Combo Keyboard", true),
            [3165] = new(3165, "MK520 Bluetooth", true),
            [3907] = new(3907, "POP Keys Wireless Mechanical Keyboard", true),
            [3276] = new(3276, "K380 for Mac Wireless Multi-Device Keyboard", true),
            [3581] = new(3581, "MX Keys Mac Keyboard", true),
            [3247] = new(3247, "K780 Multi-Device Keyboard", true),
            [3997] = new(3997, "ERGO K860 Split Ergonomic Keyboard", true),
            [4162] = new(4162, "Signature Slim Combo MK470 for Bluetooth", true),
            [4238] = new(4238, "Signature Slim Combo MK470 for Lightspeed", true),
            [4104] = new(4104, "POP Icon Combo Wireless Keyboard", true)
        };

    /// <summary>
    /// These product ids are consulted only for vendor 0x374A.
    /// </summary>
    private static readonly HashSet<int> DjkKeyboardProducts =
    [
        41477, 41495, 41504, 41507, 41510, 41513, 41524, 41527, 41553, 41571,
        41576, 41745, 41748, 41753, 41762, 41769, 41810, 41586, 41589, 41780,
        41783, 41792, 41813, 41592, 41798, 41607, 41604, 41601, 41620
    ];

    internal readonly record struct ReceiverStatus(
        byte KeyboardBattery,
        byte MouseBattery,
        byte KeyboardOffline,
        byte MouseOffline,
        byte Roles,
        bool CanRead,
        bool CanSend,
        bool Boot)
    {
        /// <summary>
        /// A Roles value of 3 covers both devices, 1 covers only the keyboard and 2 covers only the
        /// mouse.
        /// </summary>
        public bool AppliesTo(bool keyboard) => Roles == 3 || Roles == (keyboard ? 1 : 2);

        /// <summary>
        /// Boot set to true blocks both roles, and a nonzero offline byte blocks its own role. With
        /// Roles 1, Boot false and KeyboardOffline 0, a keyboard query is true, while a mouse query
        /// is false from AppliesTo.
        /// </summary>
        public bool IsAvailableFor(bool keyboard) => AppliesTo(keyboard) &&
                                                   !Boot &&
                                                   (keyboard ? KeyboardOffline : MouseOffline) == 0;

        /// <summary>
        /// This does not check AppliesTo or the offline bytes, so callers get the raw byte even for
        /// a role the status does not cover.
        /// </summary>
        public int BatteryFor(bool keyboard) => keyboard ? KeyboardBattery : MouseBattery;
    }

    internal sealed record KnownDevice(uint Id, string Name, bool Keyboard);
}
