/*
 * Builds and unpacks length-prefixed frames for a local device service, and decodes the
 * protobuf-style payload into a list of DeviceInfo values. TryUnwrapFrame checks the magic prefix
 * and the exact length before handing the payload to TryParseDeviceList, which validates the reply
 * header and passes the nested list bytes to TryParseDeviceEntries, which passes each entry to
 * TryParseDevice. The three parsers share one ProtobufReader design that walks a span by position
 * and reports every failure as a false result plus an error string. The remaining helpers classify
 * a parsed DeviceInfo by category, type, code and connection state, using DeviceModels2 lookups.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using Devices;
using Localization;

namespace Protocol;

/// <summary>
/// Every Try method returns false with a non-empty error on failure; on success the error is empty.
/// </summary>
internal static class FrameCodec
{
    public const string SocketPath = "fcs.sock";
    public const string ProtocolSignature = "FDG_PROTOCOL\n";
    /// <summary>
    /// TryParseDeviceList rejects any reply whose field 1 does not equal this value.
    /// </summary>
    public const int ExpectedMessageType = 4097;
    /// <summary>
    /// Each classifier and descriptor helper below requires Category to equal this value.
    /// </summary>
    public const int DeviceCategory = 1;
    public const int LegacyKeyboardType = 84;
    public const int LegacyPadType = 102;
    public const int SecondaryPadType = 132;
    public const int ProtocolVersion = 1;
    /// <summary>
    /// Upper bound on the payload length declared in a frame header, 1,048,576 bytes, checked
    /// before any length arithmetic.
    /// </summary>
    public const int MaxFrameLength = 1024 * 1024;

    private static readonly byte[] FrameMagic = Encoding.ASCII.GetBytes(StringTable.Bfx());
    private static readonly byte[] HelloPayload = new byte[] { 8, 129, 32 };

    /// <summary>
    /// Lays out a frame as FrameMagic, then a 4-byte little-endian payload length, then
    /// HelloPayload. With the three-byte payload the length field is 03 00 00 00.
    /// </summary>
    public static byte[] WrapFrame()
    {
        byte[] frame = new byte[FrameMagic.Length + sizeof(int) + HelloPayload.Length];
        FrameMagic.CopyTo(frame, 0);
        BinaryPrimitives.WriteInt32LittleEndian(frame.AsSpan(FrameMagic.Length, sizeof(int)), HelloPayload.Length);
        HelloPayload.CopyTo(frame, FrameMagic.Length + sizeof(int));
        return frame;
    }

    /// <summary>
    /// Inverse of WrapFrame. Returns a copy of the payload only when the frame holds exactly one
    /// complete frame, with no missing or extra bytes.
    /// </summary>
    public static bool TryUnwrapFrame(
        ReadOnlySpan<byte> frame,
        out byte[] payload,
        out string error)
    {
        payload = Array.Empty<byte>();
        error = string.Empty;
        // Without this check, the slices of the magic and the length field below would go past the
        // end of a short frame.
        if (frame.Length < FrameMagic.Length + sizeof(int))
        {
            error = StringTable.BfU();
            return false;
        }
        if (!frame.Slice(0, FrameMagic.Length).SequenceEqual(FrameMagic))
        {
            error = StringTable.Bfu();
            return false;
        }

        // The declared length is read as a signed int, so a field of FF FF FF FF becomes -1 and
        // fails the range check.
        int length = BinaryPrimitives.ReadInt32LittleEndian(frame.Slice(FrameMagic.Length, sizeof(int)));
        if (length < 0 || length > MaxFrameLength)
        {
            error = $"{StringTable.BfV()}{length}";
            return false;
        }

        // For example, with a 3-byte payload the frame must be FrameMagic.Length + 4 + 3 bytes.
        // Both truncated and over-long input are rejected, and the error reports the declared and
        // the actual payload size.
        int expectedLength = FrameMagic.Length + sizeof(int) + length;
        if (frame.Length != expectedLength)
        {
            error = $"{StringTable.Bfv()}{length}{StringTable.apR()}{frame.Length - (FrameMagic.Length + sizeof(int))}";
            return false;
        }

        // expectedLength - length is the header size. ToArray copies the bytes so the payload
        // outlives the caller's span.
        payload = frame.Slice(expectedLength - length, length).ToArray();
        return true;
    }

    /// <summary>
    /// Decodes the top-level reply. The reply must carry message type 4097 and a success flag that
    /// is present and true, and may carry a nested device list in field 5. If a field repeats, the
    /// last value wins, and unknown fields are skipped.
    /// </summary>
    public static bool TryParseDeviceList(
        ReadOnlySpan<byte> payload,
        out IReadOnlyList<DeviceInfo> devices,
        out string error)
    {
        devices = Array.Empty<DeviceInfo>();
        error = string.Empty;
        ProtobufReader reader = new ProtobufReader(payload);
        int messageType = 0;
        bool success = false;
        bool hasSuccess = false;
        ReadOnlySpan<byte> deviceListBytes = ReadOnlySpan<byte>.Empty;

        // The loop also ends when TryReadTag fails. A clean end of data leaves error empty, while
        // a malformed tag sets it, so the check after the loop tells the two apart.
        while (reader.TryReadTag(out int fieldNumber, out int wireType, out error))
        {
            if (fieldNumber == 1 && wireType == 0)
            {
                if (!reader.TryReadInt32(out messageType, out error))
                {
                    return false;
                }
                continue;
            }

            if (fieldNumber == 2 && wireType == 0)
            {
                if (!reader.TryReadBool(out success, out error))
                {
                    return false;
                }
                hasSuccess = true;
                continue;
            }

            if (fieldNumber == 5 && wireType == 2)
            {
                if (!reader.TryReadBytes(out deviceListBytes, out error))
                {
                    return false;
                }
                continue;
            }

            // A known field number with an unexpected wire type also lands here and is skipped
            // instead of being decoded.
            if (!reader.TrySkipField(wireType, out error))
            {
                return false;
            }
        }

        if (!string.IsNullOrEmpty(error))
        {
            return false;
        }

        if (messageType != ExpectedMessageType)
        {
            error = $"{StringTable.BfW()}{messageType}";
            return false;
        }

        // A reply with no field 2 counts as a failure, even though a missing bool would otherwise
        // read as false.
        if (!hasSuccess || !success)
        {
            error = StringTable.Bfw();
            return false;
        }

        // A valid reply with no field 5 or an empty field 5 yields an empty list and true.
        if (deviceListBytes.IsEmpty)
        {
            devices = Array.Empty<DeviceInfo>();
            return true;
        }

        // deviceListBytes is a slice of the caller's payload, so the payload must stay alive until
        // this call returns.
        return TryParseDeviceEntries(deviceListBytes, out devices, out error);
    }

    /// <summary>
    /// All three Is* checks require category 1, a connected device, and a case-insensitive match of
    /// DeviceCode. They differ in the type number and the StringTable code compared.
    /// </summary>
    public static bool IsLegacyKeyboard(DeviceInfo device)
    {
        return device.Category == DeviceCategory &&
            device.DeviceType == LegacyKeyboardType &&
            string.Equals(device.DeviceCode, StringTable.BFl(), StringComparison.OrdinalIgnoreCase) &&
            device.IsConnected;
    }

    public static bool IsSecondaryPad(DeviceInfo device)
    {
        return device.Category == DeviceCategory &&
            device.DeviceType == SecondaryPadType &&
            string.Equals(device.DeviceCode, StringTable.BFT(), StringComparison.OrdinalIgnoreCase) &&
            device.IsConnected;
    }

    /// <summary>
    /// Uses the same StringTable code as IsLegacyKeyboard; only the type number, 102 against 84,
    /// tells the two apart.
    /// </summary>
    public static bool IsLegacyPad(DeviceInfo device)
    {
        return device.Category == DeviceCategory &&
            device.DeviceType == LegacyPadType &&
            string.Equals(device.DeviceCode, StringTable.BFl(), StringComparison.OrdinalIgnoreCase) &&
            device.IsConnected;
    }

    /// <summary>
    /// True for a connected category-1 device with a known model, when either the model uses the
    /// legacy service or ConnectType is 2. A device not found by DeviceModels2.Find is never
    /// supported.
    /// </summary>
    public static bool SupportsConnection(DeviceInfo device)
    {
        var model = DeviceModels2.Find(device.DeviceType, device.DeviceCode);
        return model != null &&
            device.Category == DeviceCategory &&
            device.IsConnected &&
            (model.LegacyService || device.ConnectType == 2);
    }

    /// <summary>
    /// Returns null both for other categories and for unknown type and code pairs.
    /// </summary>
    public static string? GetDeviceKey(DeviceInfo device)
    {
        return device.Category != DeviceCategory
            ? null
            : DeviceModels2.Find(device.DeviceType, device.DeviceCode)?.Key;
    }

    /// <summary>
    /// Prefers the device's own ProductName only for the one model key taken from StringTable, and
    /// only when that name is not blank. Otherwise it falls back to the model name, looked up by
    /// type and code without a category check. It throws ArgumentException when no model or name is
    /// found, so callers should check GetDeviceKey first.
    /// </summary>
    public static string GetDisplayName(DeviceInfo device)
    {
        return GetDeviceKey(device) == StringTable.BFm() && !string.IsNullOrWhiteSpace(device.ProductName)
            ? device.ProductName
            : (DeviceModels2.Find(device.DeviceType, device.DeviceCode)?.Name
                ?? throw new ArgumentException(StringTable.BfX(), StringTable.PZ()));
    }

    /// <summary>
    /// Maps levels 0 to 5 onto 0 to 100 percent in steps of 20, so 3 gives 60. Any value outside
    /// that range, for example 6 or -1, gives percent -1 and false.
    /// </summary>
    public static bool TryScaleLevel(int level, out int percent)
    {
        if (level is >= 0 and <= 5)
        {
            percent = level * 20;
            return true;
        }

        percent = -1;
        return false;
    }

    /// <summary>
    /// An unknown model reads as false through the null-coalescing default rather than throwing.
    /// </summary>
    public static bool IsLegacyServiceActive(DeviceInfo device)
    {
        return device.IsConnected &&
            device.ConnectType == 1 &&
            (DeviceModels2.Find(device.DeviceType, device.DeviceCode)?.LegacyService ?? false);
    }

    public static string? GetDeviceUid(DeviceInfo device)
    {
        return CreateDescriptor(device)?.ToKey();
    }

    /// <summary>
    /// Returns null for other categories and unknown models. Otherwise it builds the identity from
    /// the model plus the raw Uid and DeviceMac strings.
    /// </summary>
    public static DeviceIdentity2? CreateDescriptor(DeviceInfo device)
    {
        if (device.Category != DeviceCategory)
        {
            return null;
        }

        var model = DeviceModels2.Find(device.DeviceType, device.DeviceCode);
        
        return model is not null ? new DeviceIdentity2(model, device.Uid, device.DeviceMac) : null;
    }

    /// <summary>
    /// Keeps only letters and digits and lower-cases them invariantly, so "AB-12:cd" becomes
    /// "ab12cd" and null becomes "". The two delegates are created on first use and stored in
    /// DelegateCache.
    /// </summary>
    private static string NormalizeIdentifier(string value)
    {
        return new string((value ?? string.Empty)
            .Where(DelegateCache.IsLetterOrDigitPredicate ?? (DelegateCache.IsLetterOrDigitPredicate = new Func<char, bool>(char.IsLetterOrDigit)))
            .Select(DelegateCache.ToLowerConverter ?? (DelegateCache.ToLowerConverter = new Func<char, char>(char.ToLowerInvariant)))
            .ToArray());
    }

    /// <summary>
    /// Decodes the nested list, where every field-1 length-delimited value is one device entry. A
    /// single bad entry or a bad skip discards the whole list instead of returning a partial one.
    /// </summary>
    private static bool TryParseDeviceEntries(
        ReadOnlySpan<byte> payload,
        out IReadOnlyList<DeviceInfo> devices,
        out string error)
    {
        var list = new List<DeviceInfo>();
        ProtobufReader reader = new ProtobufReader(payload);
        error = string.Empty;
        while (reader.TryReadTag(out int fieldNumber, out int wireType, out error))
        {
            if (fieldNumber == 1 && wireType == 2)
            {
                if (!reader.TryReadBytes(out ReadOnlySpan<byte> entryBytes, out error) ||
                    !TryParseDevice(entryBytes, out DeviceInfo device, out error))
                {
                    devices = Array.Empty<DeviceInfo>();
                    return false;
                }
                list.Add(device);
                continue;
            }
            if (!reader.TrySkipField(wireType, out error))
            {
                devices = Array.Empty<DeviceInfo>();
                return false;
            }
        }

        // When the loop stopped because of a malformed tag, the collected list is still assigned,
        // but the method returns false.
        devices = list;
        return string.IsNullOrEmpty(error);
    }

    /// <summary>
    /// Fields that are absent keep their defaults: empty strings, 0 and false. A repeated field
    /// keeps its last value, and field 10 and any unlisted numbers are skipped.
    /// </summary>
    private static bool TryParseDevice(
        ReadOnlySpan<byte> data,
        out DeviceInfo device,
        out string error)
    {
        string productName = string.Empty;
        int category = 0;
        int connectType = 0;
        string deviceCode = string.Empty;
        int deviceType = 0;
        string deviceMac = string.Empty;
        string uid = string.Empty;
        bool isConnected = false;
        int battery = 0;
        int vendorId = 0;
        int productId = 0;
        ProtobufReader reader = new ProtobufReader(data);
        error = string.Empty;
        while (reader.TryReadTag(out int fieldNumber, out int wireType, out error))
        {
            bool ok;
            // Each case guard also checks the wire type. A matching number with the wrong wire
            // type falls to default and is skipped, leaving the field at its default.
            switch (fieldNumber)
            {
                case 1 when wireType == 2:
                    ok = reader.TryReadString(out productName, out error);
                    break;
                case 2 when wireType == 0:
                    ok = reader.TryReadInt32(out category, out error);
                    break;
                case 3 when wireType == 0:
                    ok = reader.TryReadInt32(out connectType, out error);
                    break;
                case 4 when wireType == 2:
                    ok = reader.TryReadString(out deviceCode, out error);
                    break;
                case 5 when wireType == 0:
                    ok = reader.TryReadInt32(out deviceType, out error);
                    break;
                case 6 when wireType == 2:
                    ok = reader.TryReadString(out deviceMac, out error);
                    break;
                case 7 when wireType == 2:
                    ok = reader.TryReadString(out uid, out error);
                    break;
                case 8 when wireType == 0:
                    ok = reader.TryReadBool(out isConnected, out error);
                    break;
                case 9 when wireType == 0:
                    ok = reader.TryReadInt32(out battery, out error);
                    break;
                case 11 when wireType == 0:
                    ok = reader.TryReadInt32(out vendorId, out error);
                    break;
                case 12 when wireType == 0:
                    ok = reader.TryReadInt32(out productId, out error);
                    break;
                default:
                    ok = reader.TrySkipField(wireType, out error);
                    break;
            }
            if (!ok)
            {
                // default(DeviceInfo) has null strings, even though the properties are declared as
                // non-nullable string.
                device = default;
                return false;
            }
        }

        // Reached either at the clean end of data or when a tag fails to read. The return value
        // below tells the two apart through error.
        device = new DeviceInfo(
            productName,
            category,
            connectType,
            deviceCode,
            deviceType,
            deviceMac,
            uid,
            isConnected,
            battery,
            vendorId,
            productId);
        return string.IsNullOrEmpty(error);
    }

    /// <summary>
    /// 受控二进制读取器。所有截断 / 长度前缀越界都映射到显式失败结果。
    /// </summary>
    private ref struct ProtobufReader
    {
        /// <summary>
        /// The span is held by reference, which is why the reader is a ref struct and cannot be
        /// stored on the heap.
        /// </summary>
        private readonly ReadOnlySpan<byte> _data;
        /// <summary>
        /// Only ever moves forward, and only after a bounds check, so it never goes past
        /// _data.Length.
        /// </summary>
        private int _position;

        public ProtobufReader(ReadOnlySpan<byte> data)
        {
            _data = data;
            _position = 0;
        }

        /// <summary>
        /// Returns false with an empty error at exactly the end of data. Callers treat that as
        /// normal completion.
        /// </summary>
        public bool TryReadTag(out int fieldNumber, out int wireType, out string error)
        {
            fieldNumber = 0;
            wireType = 0;
            error = string.Empty;
            if (_position == _data.Length)
            {
                return false;
            }

            if (!TryReadVarint(out ulong tag, out error))
            {
                return false;
            }
            // For example, tag 0x2A (42) gives field 5 and wire type 2. The checked cast throws
            // OverflowException instead of returning false when the field number is above
            // int.MaxValue.
            fieldNumber = checked((int)(tag >> 3));
            wireType = (int)(tag & 0x7);
            if (fieldNumber <= 0)
            {
                error = StringTable.CGj();
                return false;
            }
            return true;
        }

        /// <summary>
        /// Accepts raw values from 0 to uint.MaxValue. Values above int.MaxValue wrap negative in
        /// the unchecked cast, so 0xFFFFFFFF gives -1. A larger varint, such as a 10-byte
        /// sign-extended one, fails.
        /// </summary>
        public bool TryReadInt32(out int value, out string error)
        {
            if (!TryReadVarint(out ulong raw, out error) || raw > uint.MaxValue)
            {
                value = 0;
                if (string.IsNullOrEmpty(error))
                {
                    error = StringTable.CGK();
                }
                return false;
            }
            value = (int)raw;
            return true;
        }

        /// <summary>
        /// Only raw 0 and 1 are accepted; a varint of 2 fails instead of being read as true.
        /// </summary>
        public bool TryReadBool(out bool value, out string error)
        {
            if (!TryReadVarint(out ulong raw, out error) || raw > 1)
            {
                value = false;
                if (string.IsNullOrEmpty(error))
                {
                    error = StringTable.CGk();
                }
                return false;
            }
            value = raw == 1;
            return true;
        }

        /// <summary>
        /// Reads a varint length prefix and returns a slice of the underlying data without copying.
        /// The slice stays valid only as long as that data does.
        /// </summary>
        public bool TryReadBytes(out ReadOnlySpan<byte> value, out string error)
        {
            value = ReadOnlySpan<byte>.Empty;
            if (!TryReadVarint(out ulong rawLength, out error) || rawLength > int.MaxValue)
            {
                if (string.IsNullOrEmpty(error))
                {
                    error = StringTable.CGL();
                }
                return false;
            }
            int length = (int)rawLength;
            // Compared against the remaining count, so a huge declared length cannot overflow
            // _position + length.
            if (length > _data.Length - _position)
            {
                error = StringTable.CGl();
                return false;
            }
            value = _data.Slice(_position, length);
            _position += length;
            return true;
        }

        public bool TryReadString(out string value, out string error)
        {
            if (!TryReadBytes(out ReadOnlySpan<byte> bytes, out error))
            {
                value = string.Empty;
                return false;
            }
            // Encoding.UTF8 replaces invalid byte sequences with U+FFFD instead of throwing.
            value = Encoding.UTF8.GetString(bytes);
            return true;
        }

        /// <summary>
        /// Handles varint (0), 64-bit (1), length-delimited (2) and 32-bit (5) fields. Group wire
        /// types 3 and 4 and the values 6 and 7 fail, and the error includes the wire type.
        /// </summary>
        public bool TrySkipField(int wireType, out string error)
        {
            error = string.Empty;
            switch (wireType)
            {
            case 0:
                return TryReadVarint(out _, out error);
            case 1:
                return TrySkipBytes(8, out error);
            case 2:
                return TryReadBytes(out _, out error);
            case 5:
                return TrySkipBytes(4, out error);
            default:
                error = $"{StringTable.CGM()}{wireType}";
                return false;
            }
        }

        /// <summary>
        /// Decodes base-128 groups, low group first, with 0x80 as the continuation bit. For
        /// example, AC 02 gives 0x2C + (2 &lt;&lt; 7) = 300.
        /// </summary>
        private bool TryReadVarint(out ulong value, out string error)
        {
            value = 0;
            error = string.Empty;
            // The shift steps 0, 7, ..., 63 allow at most ten bytes. A tenth byte that still has
            // its continuation bit set falls through to the overflow error below.
            for (int shift = 0; shift < 64; shift += 7)
            {
                if (_position >= _data.Length)
                {
                    error = StringTable.CGm();
                    return false;
                }

                byte current = _data[_position++];
                // At shift 63 only the lowest bit of the group fits, and the higher bits are
                // dropped.
                value |= (ulong)(current & 0x7F) << shift;
                if ((current & 0x80) == 0)
                {
                    return true;
                }
            }
            error = StringTable.CGN();
            return false;
        }

        /// <summary>
        /// Used to skip fixed-width fields. The same remaining-count comparison keeps a truncated
        /// fixed field from moving past the end.
        /// </summary>
        private bool TrySkipBytes(int count, out string error)
        {
            if (count > _data.Length - _position)
            {
                error = StringTable.CGn();
                return false;
            }
            _position += count;
            error = string.Empty;
            return true;
        }
    }

    /// <summary>
    /// Static delegate slots that are filled lazily by NormalizeIdentifier, with no locking.
    /// </summary>
    private static class DelegateCache
    {
        public static Func<char, bool>? IsLetterOrDigitPredicate;
        public static Func<char, char>? ToLowerConverter;
    }
}

/// <summary>
/// An immutable value type with field-by-field value equality over all eleven members. Two values
/// are equal only if every string matches ordinally and every number and flag matches.
/// </summary>
internal readonly struct DeviceInfo : IEquatable<DeviceInfo>
{
    private readonly string _productName;
    private readonly int _category;
    private readonly int _connectType;

    private readonly string _deviceCode;

    private readonly int _deviceType;

    private readonly string _deviceMac;

    private readonly string _uid;

    private readonly bool _isConnected;

    private readonly int _battery;

    private readonly int _vendorId;

    private readonly int _productId;

    /// <summary>
    /// The parameter order matches the order in which TryParseDevice passes its values and the
    /// order of Deconstruct.
    /// </summary>
    public DeviceInfo(string ProductName, int Category, int ConnectType, string DeviceCode, int DeviceType, string DeviceMac, string Uid, bool IsConnected, int Battery, int VendorId, int ProductId)
    {
        _productName = ProductName;
        _category = Category;
        _connectType = ConnectType;
        _deviceCode = DeviceCode;
        _deviceType = DeviceType;
        _deviceMac = DeviceMac;
        _uid = Uid;
        _isConnected = IsConnected;
        _battery = Battery;
        _vendorId = VendorId;
        _productId = ProductId;
    }

    /// <summary>
    /// The init accessors allow copies with changed members through with-expressions, while keeping
    /// instances immutable after construction.
    /// </summary>
    public string ProductName { get => _productName; init => _productName = value; }
    public int Category { get => _category; init => _category = value; }
    public int ConnectType { get => _connectType; init => _connectType = value; }
    public string DeviceCode { get => _deviceCode; init => _deviceCode = value; }
    public int DeviceType { get => _deviceType; init => _deviceType = value; }
    public string DeviceMac { get => _deviceMac; init => _deviceMac = value; }
    public string Uid { get => _uid; init => _uid = value; }
    public bool IsConnected { get => _isConnected; init => _isConnected = value; }
    public int Battery { get => _battery; init => _battery = value; }
    public int VendorId { get => _vendorId; init => _vendorId = value; }
    public int ProductId { get => _productId; init => _productId = value; }

    /// <summary>
    /// Produces the prefix, then the member list, then " }". PrintMembers always returns true, so
    /// the space before the closing brace is always added.
    /// </summary>
    public override string ToString()
    {
        var stringBuilder = new StringBuilder();
        stringBuilder.Append(StringTable.BfY());
        stringBuilder.Append(StringTable.RE());
        if (PrintMembers(stringBuilder))
        {
            stringBuilder.Append(' ');
        }

        stringBuilder.Append('}');
        return stringBuilder.ToString();
    }

    private bool PrintMembers(StringBuilder builder)
    {
        builder.Append(StringTable.Bfy());
        builder.Append(ProductName);
        builder.Append(StringTable.BfZ());
        builder.Append(Category.ToString());
        builder.Append(StringTable.Bfz());
        builder.Append(ConnectType.ToString());
        builder.Append(StringTable.BGA());
        builder.Append(DeviceCode);
        builder.Append(StringTable.BGa());
        builder.Append(DeviceType.ToString());
        builder.Append(StringTable.BGB());
        builder.Append(DeviceMac);
        builder.Append(StringTable.Bfd());
        builder.Append(Uid);
        builder.Append(StringTable.BGb());
        builder.Append(IsConnected.ToString());
        builder.Append(StringTable.yI());
        builder.Append(Battery.ToString());
        builder.Append(StringTable.afg());
        builder.Append(VendorId.ToString());
        builder.Append(StringTable.aEI());
        builder.Append(ProductId.ToString());
        return true;
    }

    /// <summary>
    /// The out parameters are declared nullable because a default instance carries null strings.
    /// </summary>
    public void Deconstruct(out string?productName, out int category, out int connectType, out string?deviceCode, out int deviceType, out string?deviceMac, out string?uid, out bool isConnected, out int battery, out int vendorId, out int productId)
    {
        productName = ProductName;
        category = Category;
        connectType = ConnectType;
        deviceCode = DeviceCode;
        deviceType = DeviceType;
        deviceMac = DeviceMac;
        uid = Uid;
        isConnected = IsConnected;
        battery = Battery;
        vendorId = VendorId;
        productId = ProductId;
    }

    public static bool operator !=(DeviceInfo left, DeviceInfo right)
    {
        return !(left == right);
    }

    public static bool operator ==(DeviceInfo left, DeviceInfo right)
    {
        return left.Equals(right);
    }

    /// <summary>
    /// Combines each field hash with the multiplier -1521134295 in an unchecked context, so
    /// overflow wraps. EqualityComparer&lt;string&gt;.Default hashes a null string to 0, so a
    /// default instance hashes without throwing.
    /// </summary>
    public override int GetHashCode()
    {
        return (((((((((EqualityComparer<string>.Default.GetHashCode(_productName) * -1521134295 + EqualityComparer<int>.Default.GetHashCode(_category)) * -1521134295 + EqualityComparer<int>.Default.GetHashCode(_connectType)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(_deviceCode)) * -1521134295 + EqualityComparer<int>.Default.GetHashCode(_deviceType)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(_deviceMac)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(_uid)) * -1521134295 + EqualityComparer<bool>.Default.GetHashCode(_isConnected)) * -1521134295 + EqualityComparer<int>.Default.GetHashCode(_battery)) * -1521134295 + EqualityComparer<int>.Default.GetHashCode(_vendorId)) * -1521134295 + EqualityComparer<int>.Default.GetHashCode(_productId);
    }

    public override bool Equals(object?obj)
    {
        return obj is DeviceInfo && Equals((DeviceInfo)obj);
    }

    /// <summary>
    /// Must stay consistent with GetHashCode: any field added to one must also be added to the
    /// other.
    /// </summary>
    public bool Equals(DeviceInfo other)
    {
        return EqualityComparer<string>.Default.Equals(_productName, other._productName) && EqualityComparer<int>.Default.Equals(_category, other._category) && EqualityComparer<int>.Default.Equals(_connectType, other._connectType) && EqualityComparer<string>.Default.Equals(_deviceCode, other._deviceCode) && EqualityComparer<int>.Default.Equals(_deviceType, other._deviceType) && EqualityComparer<string>.Default.Equals(_deviceMac, other._deviceMac) && EqualityComparer<string>.Default.Equals(_uid, other._uid) && EqualityComparer<bool>.Default.Equals(_isConnected, other._isConnected) && EqualityComparer<int>.Default.Equals(_battery, other._battery) && EqualityComparer<int>.Default.Equals(_vendorId, other._vendorId) && EqualityComparer<int>.Default.Equals(_productId, other._productId);
    }
}
