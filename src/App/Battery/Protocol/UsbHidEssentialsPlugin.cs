/*
 * Implements a device wire protocol in three parts. DeviceProtocol4 builds fixed request frames
 * and pads them to packet size. FrameAssembler rebuilds JSON objects from chunked byte reads,
 * returning at most one complete object per TryAppend or TryContinue call. TryParseReport turns
 * that text into a BatteryReport2, first with a lenient string scanner and then, for every product
 * but SH, with JsonDocument as a fallback. Product IDs decide the display name, the default
 * charging flag and which command bytes count as stop bytes.
 */
using System.Buffers.Binary;
using System.Text;
using System.Text.Json;
using Localization;

namespace App.Battery.Protocol;

/// <summary>
/// One write in the request sequence. Payload is the frame body before padding, and DelayAfterMs
/// travels with it; BuildSteps sets it to 20 ms or 1000 ms.
/// </summary>
internal readonly record struct ProtocolStep(string Name, byte[] Payload, int DelayAfterMs)
    : IEquatable<ProtocolStep>
{
    public string Name { get; init; } = Name;

    public byte[] Payload { get; init; } = Payload;

    public int DelayAfterMs { get; init; } = DelayAfterMs;
}

/// <summary>
/// Result of one parsed status frame. Percent is within 0–100 when produced by TryParseReport,
/// IsCharging comes from field C or the model default, and DeviceName has already been through
/// ResolveDeviceName.
/// </summary>
internal readonly record struct BatteryReport2(
    int Percent,
    bool IsCharging,
    ushort ProductId,
    string DeviceName)
    : IEquatable<BatteryReport2>
{
    public int Percent { get; init; } = Percent;

    public bool IsCharging { get; init; } = IsCharging;

    public ushort ProductId { get; init; } = ProductId;

    public string DeviceName { get; init; } = DeviceName;
}

internal readonly record struct OutputSelector(StatusLoopStateMachine Output, byte Selector);

internal static class DeviceProtocol4
{
    public const int PrimaryProductId = 0x1915;
    /// <summary>
    /// Sa and Mh share one display name and normalize to Mh. Pro has an ID here, but every mapping
    /// below treats it as unknown.
    /// </summary>
    public const ushort ProductIdMh = 0x2336;
    public const ushort ProductIdSa = 0x232C;
    public const ushort ProductIdSh = 0x232A;
    public const ushort ProductIdPro = 0x2332;
    public const string DeviceNameMh = "仁魔 SA-MH01";
    public const string DeviceNameSh = "RAWM SA-SH01Pro";
    public const string DeviceNameGeneric = "仁魔 2.4G Device";
    public const int ShortFrameLength = 15;
    public const int LongFrameLength = 11;
    public const int ShortDelayMs = 20;
    public const int LongDelayMs = 1000;
    public const int DefaultMaxLength = 4096;
    /// <summary>
    /// Bytes kept ahead of the last delimiter when FrameAssembler trims an oversized buffer.
    /// </summary>
    private const int MaxDelimiterSearchBacktrack = 512;

    public static readonly byte[] InitSequenceA = [0x8C, 0x03, 0x0C, 0x24, 0x5D, 0x74, 0x06, 0x07, 0x4C, 0x01, 0x00, 0x00];
    public static readonly byte[] InitSequenceB = [0x8C, 0x03, 0x0C, 0x24, 0x41, 0xCD, 0x06, 0x07, 0x42, 0x00, 0x00, 0x00];
    public static readonly byte[] InitSequenceC = [0xC0, 0x8D, 0x0E, 0x0D, 0x00, 0x53, 0x59, 0x4E, 0x43, 0x21, 0x40, 0x23, 0x24, 0x25, 0x5E];

    private static readonly byte[] InterruptSlotEsports = [0x87, 0x06, 0x07, 0x4C, 0x01, 0x00, 0x00, 0x00];
    private static readonly byte[] InterruptSlotModernMice = [0x87, 0x06, 0x07, 0x42, 0x00, 0x00, 0x00, 0x00];


    /// <summary>
    /// Summarize looks for the same text in decoded strings; here it is matched as raw bytes when
    /// trimming the pending buffer.
    /// </summary>
    private static readonly byte[] FrameDelimiter = Encoding.UTF8.GetBytes("SYNC!");

    public static ReportKind GetDeviceKind(ushort productId)
    {
        return productId switch
        {
            ProductIdSh => ReportKind.Sh,
            ProductIdSa => ReportKind.Sa,
            ProductIdMh => ReportKind.Mh,
            _ => ReportKind.Unknown
        };
    }

    /// <summary>
    /// Returns five steps in send order: a 15-byte frame carrying the DID property, the two slot
    /// arrays, InitSequenceC, and an 11-byte frame carrying the SID property. The static arrays are
    /// copied with the spread syntax, so a caller that changes a step's Payload cannot alter them.
    /// </summary>
    public static IReadOnlyList<ProtocolStep> BuildSteps(long didPropertyId, long sidPropertyId)
    {
        return
        [
            new ProtocolStep("Interrupt slot selector", BuildPairingFrame(didPropertyId), ShortDelayMs),
            new ProtocolStep("Interrupt request", [.. InterruptSlotEsports], LongDelayMs),
            new ProtocolStep("SYNC probe", [.. InterruptSlotModernMice], ShortDelayMs),
            new ProtocolStep("Battery register", [.. InitSequenceC], ShortDelayMs),
            new ProtocolStep("SID selector", BuildWakeFrame(sidPropertyId), ShortDelayMs)
        ];
    }

    /// <summary>
    /// Builds a 15-byte frame with fixed bytes at 0, 1, 2 and 5, the low 32 bits of propertyId
    /// little-endian at 6–9, and zeros elsewhere. For 0x1234, bytes 6–9 are 34 12 00 00; the uint
    /// cast drops any higher bits.
    /// </summary>
    public static byte[] BuildPairingFrame(long propertyId)
    {
        Span<byte> payload = stackalloc byte[15];
        payload.Clear();
        payload[0] = 0x8F;
        payload[1] = 0x01;
        payload[2] = 0x0F;
        payload[5] = 0x01;
        BinaryPrimitives.WriteUInt32LittleEndian(payload.Slice(6, 4), (uint)propertyId);
        return payload.ToArray();
    }

    /// <summary>
    /// Puts one extra leading byte before the first ten bytes of the BuildPairingFrame layout and
    /// drops that layout's trailing zeros. The result is 11 bytes, with slotIndex little-endian at
    /// 7–10.
    /// </summary>
    public static byte[] BuildWakeFrame(long slotIndex)
    {
        Span<byte> payload = stackalloc byte[11];
        payload.Clear();
        payload[0] = 0xC0;
        payload[1] = 0x8F;
        payload[2] = 0x01;
        payload[3] = 0x0F;
        payload[6] = 0x01;
        BinaryPrimitives.WriteUInt32LittleEndian(payload.Slice(7, 4), (uint)slotIndex);
        return payload.ToArray();
    }

    /// <summary>
    /// Copies payload into a new zeroed packet starting at index 1, leaving byte 0 zero. Fails with
    /// an empty, non-null packet when packetLength is not positive or payload plus that leading
    /// byte does not fit: with packetLength 16, a 15-byte payload fits and a 16-byte one does not.
    /// </summary>
    public static bool TryPadPayload(
        int packetLength,
        byte[] payload,
        out byte[] packet)
    {
        packet = [];

        if (packetLength <= 0 || payload.Length + 1 > packetLength)
        {
            return false;
        }

        packet = new byte[packetLength];
        Buffer.BlockCopy(payload, 0, packet, 1, payload.Length);
        return true;
    }

    /// <summary>
    /// Five command bytes are stop bytes for every product; 0x9E is one only for the SH product ID.
    /// </summary>
    public static bool IsStopByte(ushort productId, byte command)
    {
        return command == 0xBE
            || command == 0xA6
            || command == 0x9C
            || command == 0xAC
            || command == 0xAD
            || (productId == ProductIdSh && command == 0x9E);
    }

    public static bool IsSpecialModel(ushort productId)
    {
        return productId == ProductIdSa;
    }

    public static bool IsKnownProductId(int didValue)
    {
        return didValue == ProductIdMh
            || didValue == ProductIdSa
            || didValue == ProductIdSh;
    }

    /// <summary>
    /// Folds Sa into Mh, matching TryGetDeviceName, which gives both the same name. Any ID other
    /// than Mh, Sa or Sh, Pro included, yields 0.
    /// </summary>
    public static ushort NormalizeProductId(ushort productId)
    {
        return productId switch
        {
            ProductIdSa or ProductIdMh => ProductIdMh,
            ProductIdSh => ProductIdSh,
            _ => 0
        };
    }

    /// <summary>
    /// Names come from StringTable, not from the DeviceNameMh and DeviceNameSh constants.
    /// deviceName is empty when this returns false.
    /// </summary>
    public static bool TryGetDeviceName(ushort productId, out string deviceName)
    {
        switch (productId)
        {
            case ProductIdSa:
            case ProductIdMh:
                deviceName = StringTable.MhDisplayName();
                return true;
            case ProductIdSh:
                deviceName = StringTable.ShDisplayName();
                return true;
            default:
                deviceName = string.Empty;
                return false;
        }
    }

    /// <summary>
    /// A known product ID always wins over the name the device reported. Otherwise the trimmed raw
    /// name is used, with the prefix that DeviceNameGeneric starts with added unless the name
    /// already contains either marker checked below (case-insensitive). So " Mouse " becomes the
    /// prefix plus "Mouse". Null, empty or whitespace names give DeviceNameGeneric.
    /// </summary>
    public static string ResolveDeviceName(string? rawName, ushort productId)
    {
        if (TryGetDeviceName(productId, out var fixedName))
        {
            return fixedName;
        }

        var trimmedName = rawName?.Trim() ?? string.Empty;
        if (!string.IsNullOrWhiteSpace(trimmedName))
        {
            return trimmedName.IndexOf("仁魔", StringComparison.OrdinalIgnoreCase) >= 0
                || trimmedName.IndexOf("RAWM", StringComparison.OrdinalIgnoreCase) >= 0
                ? trimmedName
                : "仁魔 " + trimmedName;
        }

        return DeviceNameGeneric;
    }

    /// <summary>
    /// The lenient scanner runs first and also accepts text that is not valid JSON. Strict JSON
    /// parsing runs only when that scan fails and the product is not SH. On failure status is
    /// default and note says why.
    /// </summary>
    public static bool TryParseReport(
        string jsonFrame,
        ushort productId,
        out BatteryReport2 status,
        out string note)
    {
        status = default;
        note = string.Empty;

        if (TryParseLegacyStatusFrame(jsonFrame, productId, out status, out note))
        {
            return true;
        }

        // SH frames must pass the lenient path, which demands field C for SH. The strict parser
        // never sees them, and note keeps the lenient failure reason.
        if (productId == ProductIdSh)
        {
            return false;
        }

        try
        {
            using var document = JsonDocument.Parse(jsonFrame);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                note = "Response frame is not a JSON object.";
                return false;
            }

            // B may be a JSON number or a numeric string; 85.5 or "abc" fail here.
            if (!TryReadInt(root, "B", out var batteryValue))
            {
                note = "Response frame is missing battery field B. Raw: " + ReadString(root, "D");
                return false;
            }

            if (batteryValue is < 0 or > 100)
            {
                note = $"Response battery value is out of range: {batteryValue}";
                return false;
            }

            // Charging defaults to true only for the SA model, and C overrides it only when it is
            // exactly 0 or 1. C=2 or a non-numeric C keeps the default.
            var hasChargeField = IsSpecialModel(productId);
            if (TryReadInt(root, "C", out var chargeField) && chargeField is 0 or 1)
            {
                hasChargeField = chargeField == 1;
            }

            var rawName = ReadString(root, "D");
            var deviceName = ResolveDeviceName(rawName, productId);
            status = new BatteryReport2(batteryValue, hasChargeField, productId, deviceName);
            note = $"Battery response parsed: B={batteryValue}, C={hasChargeField}, Device={deviceName} Raw={Summarize(jsonFrame)}";
            return true;
        }
        catch (Exception ex)
        {
            // Malformed JSON throws from JsonDocument.Parse. The note carries the exception
            // message and at most the first 120 characters of the frame.
            note = "Battery response parse failed: " + ex.Message + " Raw=" + CleanFrame(jsonFrame);
            return false;
        }
    }

    /// <summary>
    /// Scans the text for B, C and D without requiring valid JSON, so a frame with trailing noise
    /// or a broken unrelated field can still yield a report.
    /// </summary>
    private static bool TryParseLegacyStatusFrame(
        string frame,
        ushort productId,
        out BatteryReport2 status,
        out string note)
    {
        status = default;
        note = string.Empty;
        // When B cannot be read, the note describes the last rejected B occurrence, or says B was
        // never found.
        if (!TryReadLooseInt(frame, "B", out var percent, out _, out var parseNote))
        {
            note = parseNote + " Raw=" + Summarize(frame);
            return false;
        }

        if (percent is < 0 or > 100)
        {
            note = $"Response battery value is out of range: {percent} Raw={Summarize(frame)}";
            return false;
        }

        // hasChargeField is true only when C was read with value 0 or 1. chargeFound tells a
        // missing C apart from one that is present but unusable, for the SH error note.
        var hasChargeField = TryReadLooseInt(frame, "C", out var charging, out var chargeFound, out var chargeNote)
            && charging is 0 or 1;
        if (productId == ProductIdSh && !hasChargeField)
        {
            note = chargeFound
                ? "Charging field C is invalid: " + chargeNote + " Raw=" + Summarize(frame)
                : "Battery frame is missing charging field C. Raw: " + Summarize(frame);
            return false;
        }

        // Without a usable C, non-SH products get the model default, which is true only for SA.
        var charged = hasChargeField ? charging == 1 : IsSpecialModel(productId);
        // D is optional; a missing or unreadable D leaves the name to ResolveDeviceName's
        // fallbacks.
        var productName = TryReadLooseString(frame, "D", out var looseName) ? looseName : string.Empty;
        var deviceName = ResolveDeviceName(productName, productId);
        status = new BatteryReport2(percent, charged, productId, deviceName);
        note = $"Battery response parsed: B={percent}, C={charged}, Device={deviceName} Raw={Summarize(frame)}";
        return true;
    }

    /// <summary>
    /// Finds the first occurrence of the quoted key (case-insensitive, so "d" also matches) that is
    /// followed by a colon and a string value ending at a terminator character. A failed match,
    /// such as the key text appearing as a value with no colon after it, resumes the search just
    /// past that occurrence. A string that closes at the very end of the text is not accepted,
    /// because IsJsonTokenTerminator is false past the end.
    /// </summary>
    private static bool TryReadLooseString(string frame, string fieldName, out string value)
    {
        value = string.Empty;
        var quotedKeyPattern = $"\"{fieldName}\"";
        var searchFrom = 0;
        while (searchFrom < frame.Length)
        {
            var keyIndex = frame.IndexOf(quotedKeyPattern, searchFrom, StringComparison.OrdinalIgnoreCase);
            if (keyIndex < 0 ||
                !TrySkipJsonColon(frame, keyIndex + quotedKeyPattern.Length, out var valueIndex) ||
                frame[valueIndex] != '"' ||
                !TryReadJsonStringToken(frame, valueIndex, out value, out var end))
            {
                if (keyIndex < 0)
                {
                    return false;
                }

                searchFrom = keyIndex + quotedKeyPattern.Length;
                continue;
            }

            if (IsJsonTokenTerminator(frame, end))
            {
                value = value.Replace(@"\""", "\"", StringComparison.Ordinal).Replace(@"\\", "\\", StringComparison.Ordinal);
                return true;
            }

            // The string closed but no terminator followed, as in "D":"ab"x, so scanning resumes
            // after it.
            searchFrom = end;
        }

        return false;
    }

    /// <summary>
    /// Returns true only when a colon, with optional whitespace around it, follows index and at
    /// least one character comes after it. colonIndex then points at that first value character,
    /// not at the colon.
    /// </summary>
    private static bool TrySkipJsonColon(string value, int index, out int colonIndex)
    {
        colonIndex = -1;
        var i = index;
        while (i < value.Length && char.IsWhiteSpace(value[i]))
        {
            i++;
        }

        if (i >= value.Length || value[i] != ':')
        {
            return false;
        }

        i++;
        while (i < value.Length && char.IsWhiteSpace(value[i]))
        {
            i++;
        }

        colonIndex = i;
        return colonIndex >= 0 && colonIndex < value.Length;
    }

    /// <summary>
    /// Reads a quoted string at startIndex and returns its body with each backslash dropped and the
    /// next character kept literally, so \n becomes n rather than a newline. endIndex is one past
    /// the closing quote; an unterminated string returns false.
    /// </summary>
    private static bool TryReadJsonStringToken(string value, int startIndex, out string token, out int endIndex)
    {
        token = string.Empty;
        endIndex = startIndex;
        if (startIndex >= value.Length || value[startIndex] != '"')
        {
            return false;
        }

        var builder = new StringBuilder();
        var escaped = false;
        for (var i = startIndex + 1; i < value.Length; i++)
        {
            var current = value[i];
            if (escaped)
            {
                builder.Append(current);
                escaped = false;
                continue;
            }

            if (current == '\\')
            {
                escaped = true;
                continue;
            }

            if (current == '"')
            {
                token = builder.ToString();
                endIndex = i + 1;
                return true;
            }

            builder.Append(current);
        }

        return false;
    }

    /// <summary>
    /// Accepts a comma, closing brace or bracket, NUL or whitespace. An index outside the string is
    /// never a terminator.
    /// </summary>
    private static bool IsJsonTokenTerminator(string value, int index)
    {
        if (index < 0 || index >= value.Length)
        {
            return false;
        }

        return value[index] is ',' or '}' or ']' or '\0' || char.IsWhiteSpace(value[index]);
    }

    /// <summary>
    /// Accepts a JSON number that fits in Int32 or a string that int.TryParse accepts. Any other
    /// kind, or a missing property, returns false.
    /// </summary>
    private static bool TryReadInt(JsonElement element, string propertyName, out int value)
    {
        value = default;
        if (!element.TryGetProperty(propertyName, out var property))
        {
            return false;
        }

        return property.ValueKind switch
        {
            JsonValueKind.String => int.TryParse(property.GetString(), out value),
            JsonValueKind.Number => property.TryGetInt32(out value),
            _ => false
        };
    }

    /// <summary>
    /// A missing or non-string property yields an empty string instead of throwing.
    /// </summary>
    private static string ReadString(JsonElement element, string propertyName)
    {
        return element.TryGetProperty(propertyName, out var property) && property.ValueKind == JsonValueKind.String
            ? property.GetString() ?? string.Empty
            : string.Empty;
    }

    /// <summary>
    /// Uses the same key search as TryReadLooseString. The value may be a quoted string or a bare
    /// optional '-' followed by digits, and it must end at a terminator before int.TryParse runs.
    /// hasField becomes true once the quoted key text is seen, even if no valid value follows. For
    /// {"B":"x","B":42} the first B fails int.TryParse and the scan goes on to return 42.
    /// </summary>
    private static bool TryReadLooseInt(string frame, string fieldName, out int value, out bool hasField, out string note)
    {
        value = 0;
        hasField = false;
        note = fieldName + " not found in malformed status frame.";
        var quotedKeyPattern = "\"" + fieldName + "\"";
        var searchFrom = 0;

        while (searchFrom < frame.Length)
        {
            var keyIndex = frame.IndexOf(quotedKeyPattern, searchFrom, StringComparison.OrdinalIgnoreCase);
            if (keyIndex < 0)
            {
                return false;
            }

            hasField = true;
            if (!TrySkipJsonColon(frame, keyIndex + quotedKeyPattern.Length, out var valueIndex))
            {
                note = fieldName + " field has no value.";
                searchFrom = keyIndex + quotedKeyPattern.Length;
                continue;
            }

            string tokenValue;
            // TrySkipJsonColon returned true, so valueIndex lies within frame here.
            if (frame[valueIndex] == '"')
            {
                if (!TryReadJsonStringToken(frame, valueIndex, out tokenValue, out var tokenEnd))
                {
                    note = fieldName + " field has no value.";
                    searchFrom = valueIndex + 1;
                    continue;
                }

                if (!IsJsonTokenTerminator(frame, tokenEnd))
                {
                    note = fieldName + " field is not a numeric value.";
                    searchFrom = keyIndex + quotedKeyPattern.Length;
                    continue;
                }
            }
            else
            {
                // Takes an optional minus and then a run of digits. For 8.5 the run stops at '.',
                // which is not a terminator, so the occurrence is rejected.
                var tokenRead = valueIndex;
                if (frame[tokenRead] == '-')
                {
                    tokenRead++;
                }

                var digitsStart = tokenRead;
                while (tokenRead < frame.Length && char.IsDigit(frame[tokenRead]))
                {
                    tokenRead++;
                }

                if (tokenRead == digitsStart)
                {
                    note = fieldName + " field is not a numeric value.";
                    searchFrom = keyIndex + quotedKeyPattern.Length;
                    continue;
                }

                if (!IsJsonTokenTerminator(frame, tokenRead))
                {
                    note = fieldName + " field has no value.";
                    searchFrom = keyIndex + quotedKeyPattern.Length;
                    continue;
                }

                // A digit run too long for int gets this far and then fails int.TryParse below, so
                // overflow is reported as not numeric.
                tokenValue = frame.Substring(valueIndex, tokenRead - valueIndex);
            }

            if (int.TryParse(tokenValue, out value))
            {
                return true;
            }

            note = fieldName + " field is not a numeric value.";
            searchFrom = keyIndex + quotedKeyPattern.Length;
        }

        return false;
    }

    /// <summary>
    /// Caps log text at 120 characters; null, empty or whitespace-only input gives an empty string.
    /// </summary>
    private static string CleanFrame(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        return value.Length <= 120 ? value : value[..120];
    }

    /// <summary>
    /// Anchors the log excerpt on the last delimiter: the window starts up to 80 characters before
    /// it, and CleanFrame keeps 120 of the at most 220 taken. With the delimiter at index 300, the
    /// result is characters 220–339, or fewer if the text ends sooner.
    /// </summary>
    private static string Summarize(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var delimiterIndex = value.LastIndexOf("SYNC!", StringComparison.OrdinalIgnoreCase);
        if (delimiterIndex < 0)
        {
            return CleanFrame(value);
        }

        var start = Math.Max(0, delimiterIndex - 80);
        var length = Math.Min(value.Length - start, 220);
        return CleanFrame(value.Substring(start, length));
    }

    /// <summary>
    /// Rebuilds complete JSON objects from byte chunks that may be split, resent with overlap or
    /// preceded by noise. Bytes build up in _pending, a leading overlap with what is already
    /// pending is skipped, and the buffer is trimmed to _maxLength. Then the first balanced object
    /// is cut out and returned. Instances keep state between calls and take no locks.
    /// </summary>
    internal sealed class FrameAssembler
    {
        /// <summary>
        /// Overlaps shorter than 8 bytes are never treated as repeats; such a chunk is appended
        /// whole.
        /// </summary>
        private const int MinOverlapLength = 8;
        private readonly int _maxLength;
        private readonly List<byte> _pending = [];

        public FrameAssembler(int maxLength = DefaultMaxLength)
        {
            _maxLength = maxLength;
        }

        public bool HasBufferedData => _pending.Count > 0;

        /// <summary>
        /// offset is the index in buffer where new data starts. Bytes
        /// before it are ignored. With nothing pending, everything before the first '{' is
        /// discarded. Returns false only when the offset leaves no data. completedJson is null when
        /// no object is complete yet.
        /// </summary>
        public bool TryAppend(byte[] buffer, int offset, out string completedJson)
        {
            completedJson = null!;

            if (offset >= buffer.Length)
            {
                return false;
            }

            var view = buffer.AsSpan(offset);
            if (_pending.Count == 0)
            {
                // Searching for '{' only when nothing is pending drops noise between objects but
                // keeps every byte of a partly received object.
                var openBrace = view.IndexOf((byte)'{');
                if (openBrace < 0)
                {
                    return true;
                }

                AppendPending(view[openBrace..]);
            }
            else
            {
                AppendPending(view);
            }

            PurgeBufferIfNeeded();
            completedJson = ExtractCompletedFrame();
            return true;
        }

        /// <summary>
        /// Unlike TryAppend, it appends from offset without looking for '{', and returns false when
        /// nothing is pending, so it only extends an object already started.
        /// </summary>
        public bool TryContinue(byte[] buffer, int offset, out string completedJson)
        {
            completedJson = null!;

            if (_pending.Count == 0 || offset >= buffer.Length)
            {
                return false;
            }

            var view = buffer.AsSpan(offset);
            AppendPending(view);
            PurgeBufferIfNeeded();
            completedJson = ExtractCompletedFrame();
            return true;
        }

        /// <summary>
        /// With nothing pending the overlap is 0 and the whole span is appended.
        /// </summary>
        private void AppendPending(ReadOnlySpan<byte> values)
        {
            var overlap = FindLongestPendingSuffixLength(values);
            for (var i = overlap; i < values.Length; i++)
            {
                _pending.Add(values[i]);
            }
        }

        /// <summary>
        /// Returns the longest length L, from the smaller of the two counts down to 8, where the
        /// last L pending bytes equal the first L chunk bytes, or 0 if there is none. If pending
        /// ends with ABCDEFGHIJ and the chunk is CDEFGHIJKL, L is 8 and only KL is appended.
        /// </summary>
        private int FindLongestPendingSuffixLength(ReadOnlySpan<byte> values)
        {
            var maxLength = Math.Min(_pending.Count, values.Length);
            for (var candidateLength = maxLength; candidateLength >= MinOverlapLength; candidateLength--)
            {
                var pendingStart = _pending.Count - candidateLength;
                var match = true;
                for (var i = 0; i < candidateLength; i++)
                {
                    if (_pending[pendingStart + i] != values[i])
                    {
                        match = false;
                        break;
                    }
                }

                if (match)
                {
                    return candidateLength;
                }
            }

            return 0;
        }

        /// <summary>
        /// Keeps at most _maxLength bytes by dropping from the front. With no delimiter, only the
        /// excess goes. With a delimiter, everything more than 512 bytes before its last occurrence
        /// goes, but never so little that the limit is still exceeded. With limit 4096, 5000 bytes
        /// and the delimiter at 4800, 4288 go and 712 stay; with it at 600, 88 would not be enough,
        /// so 904 go.
        /// </summary>
        private void PurgeBufferIfNeeded()
        {
            if (_pending.Count <= _maxLength)
            {
                return;
            }

            var removeCount = Math.Max(0, _pending.Count - _maxLength);
            var searchStart = IndexOfPendingBytes(_pending, FrameDelimiter);
            if (searchStart >= 0)
            {
                removeCount = Math.Max(0, searchStart - MaxDelimiterSearchBacktrack);
                if (_pending.Count - removeCount > _maxLength)
                {
                    removeCount = _pending.Count - _maxLength;
                }
            }

            if (removeCount > 0)
            {
                _pending.RemoveRange(0, removeCount);
            }
        }

        /// <summary>
        /// Scans backwards, so it returns the start of the last occurrence, or -1 when there is
        /// none or the pattern is longer than the list.
        /// </summary>
        private static int IndexOfPendingBytes(List<byte> pending, byte[] pattern)
        {
            for (var start = pending.Count - pattern.Length; start >= 0; start--)
            {
                var matched = true;
                for (var i = 0; i < pattern.Length; i++)
                {
                    if (pending[start + i] != pattern[i])
                    {
                        matched = false;
                        break;
                    }
                }

                if (matched)
                {
                    return start;
                }
            }

            return -1;
        }

        /// <summary>
        /// Returns the index of the '}' that closes the first '{', or -1 while that object is still
        /// open. Bytes before the first '{' are skipped, and braces inside strings or after escapes
        /// do not count. Raw bytes are enough because UTF-8 multi-byte sequences never contain
        /// these ASCII values.
        /// </summary>
        private static int FindCompleteJsonObject(List<byte> pending)
        {
            var started = false;
            var inString = false;
            var escaped = false;
            var depth = 0;

            for (var i = 0; i < pending.Count; i++)
            {
                var current = pending[i];
                if (!started)
                {
                    if (current == (byte)'{')
                    {
                        started = true;
                        depth = 1;
                    }

                    continue;
                }

                if (inString)
                {
                    if (escaped)
                    {
                        escaped = false;
                    }
                    else if (current == (byte)'\\')
                    {
                        escaped = true;
                    }
                    else if (current == (byte)'"')
                    {
                        inString = false;
                    }

                    continue;
                }

                if (current == (byte)'"')
                {
                    inString = true;
                    continue;
                }

                if (current == (byte)'{')
                {
                    depth++;
                    continue;
                }

                if (current == (byte)'}')
                {
                    depth--;
                    if (depth == 0)
                    {
                        return i;
                    }
                }
            }

            return -1;
        }

        /// <summary>
        /// Decodes the pending bytes through the closing brace as one UTF-8 string, including any
        /// bytes before its opening brace. What follows is kept only from its next '{', so
        /// separators between objects are dropped. Only one object is returned per call; another
        /// complete object stays pending until the next TryAppend or TryContinue.
        /// </summary>
        private string ExtractCompletedFrame()
        {
            var end = FindCompleteJsonObject(_pending);
            if (end < 0)
            {
                return null!;
            }

            var frame = Encoding.UTF8.GetString([.. _pending.Take(end + 1)]);
            var remaining = _pending.Skip(end + 1).ToArray();
            _pending.Clear();

            var nextOpenBrace = Array.IndexOf(remaining, (byte)'{');
            if (nextOpenBrace >= 0)
            {
                // Pending is empty here, so AppendPending finds no overlap and copies the
                // remainder as it is.
                AppendPending(remaining.AsSpan(nextOpenBrace));
                PurgeBufferIfNeeded();
            }

            return frame;
        }
    }
}
