/*
 * Holds one captured USB packet as a record that is filled once through init accessors, and turns
 * it into text for detail views, filtering and hex views. GetDetailRows builds labelled rows for a
 * detail view. TryGetDisplayValue looks up a single field by key as a FieldValue. FormatFieldLine
 * first maps a key to its alias with GetKeyAlias, then FormatFieldValue renders the value, quoting
 * text through QuoteValue and falling back to TryGetDisplayValue for keys it has no case for.
 * Every key passes through NormalizeKey before matching, so case, underscores, hyphens and spaces
 * in a caller's key do not matter.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Localization;

namespace UsbCapture;

/// <summary>
/// Every field is a readonly backing field behind an init accessor, so values can only be supplied
/// in an object initializer and cannot be reassigned later.
/// </summary>
public sealed class UsbPacket
{
    private readonly int frameNumber;
    public int FrameNumber { get => frameNumber; init => frameNumber = value; }
    /// <summary>
    /// Display strings use the invariant culture, so numbers format the same whatever the machine's
    /// regional settings.
    /// </summary>
    public string NoDisplay => FrameNumber.ToString(CultureInfo.InvariantCulture);

    private readonly DateTimeOffset timestamp;
    public DateTimeOffset Timestamp { get => timestamp; init => timestamp = value; }

    private readonly double timeSeconds;
    public double TimeSeconds { get => timeSeconds; init => timeSeconds = value; }
    /// <summary>
    /// TimeSeconds is formatted with a format string taken from the string table, also independent
    /// of culture.
    /// </summary>
    public string TimeDisplay => TimeSeconds.ToString(StringTable.acO(), CultureInfo.InvariantCulture);

    /// <summary>
    /// Text fields start as empty strings and arrays as empty arrays, so an initializer that omits
    /// them still leaves non-null values.
    /// </summary>
    private readonly string source = string.Empty;
    public string Source { get => source; init => source = value; }

    private readonly string destination = string.Empty;
    public string Destination { get => destination; init => destination = value; }

    /// <summary>
    /// Protocol defaults to a table string rather than to empty text when no value is set.
    /// </summary>
    private readonly string protocol = StringTable.sq();
    public string Protocol { get => protocol; init => protocol = value; }

    private readonly int length;
    public int Length { get => length; init => length = value; }
    public string LengthDisplay => Length.ToString(CultureInfo.InvariantCulture);

    private readonly string info = string.Empty;
    public string Info { get => info; init => info = value; }

    private readonly ushort headerLength;
    public ushort HeaderLength { get => headerLength; init => headerLength = value; }

    private readonly ulong irpId;
    public ulong IrpId { get => irpId; init => irpId = value; }

    private readonly uint status;
    public uint Status { get => status; init => status = value; }

    private readonly ushort function;
    public ushort Function { get => function; init => function = value; }

    private readonly byte infoByte;
    public byte InfoByte { get => infoByte; init => infoByte = value; }

    private readonly ushort bus;
    public ushort Bus { get => bus; init => bus = value; }

    private readonly ushort device;
    public ushort Device { get => device; init => device = value; }

    private readonly byte endpointAddress;
    public byte EndpointAddress { get => endpointAddress; init => endpointAddress = value; }
    /// <summary>
    /// Keeps the low four bits of the endpoint address; for example 0x81 gives endpoint 1, dropping
    /// the high bit.
    /// </summary>
    public int EndpointNumber => EndpointAddress & 0x0F;

    private readonly byte transfer;
    public byte Transfer { get => transfer; init => transfer = value; }

    private readonly string transferName = string.Empty;
    public string TransferName { get => transferName; init => transferName = value; }

    private readonly string direction = string.Empty;
    public string Direction { get => direction; init => direction = value; }

    /// <summary>
    /// The control-request fields are nullable, and null means the field was not set; the row
    /// builder skips such fields and the lookups report them as absent.
    /// </summary>
    private readonly byte? controlStage;
    public byte? ControlStage { get => controlStage; init => controlStage = value; }

    private readonly string controlStageName = string.Empty;
    public string ControlStageName { get => controlStageName; init => controlStageName = value; }

    private readonly byte? bmRequestType;
    public byte? BmRequestType { get => bmRequestType; init => bmRequestType = value; }

    private readonly byte? bRequest;
    public byte? BRequest { get => bRequest; init => bRequest = value; }

    private readonly ushort? wValue;
    public ushort? WValue { get => wValue; init => wValue = value; }

    private readonly ushort? wIndex;
    public ushort? WIndex { get => wIndex; init => wIndex = value; }

    private readonly ushort? wLength;
    public ushort? WLength { get => wLength; init => wLength = value; }

    private readonly int capturedLength;
    public int CapturedLength { get => capturedLength; init => capturedLength = value; }

    private readonly int dataLength;
    public int DataLength { get => dataLength; init => dataLength = value; }

    /// <summary>
    /// PacketBytes feeds DumpPacketBytes, while TransferData and DataFragment feed the hex strings
    /// below.
    /// </summary>
    private readonly byte[] packetBytes = Array.Empty<byte>();
    public byte[] PacketBytes { get => packetBytes; init => packetBytes = value; }

    private readonly byte[] transferData = Array.Empty<byte>();
    public byte[] TransferData { get => transferData; init => transferData = value; }

    private readonly byte[] dataFragment = Array.Empty<byte>();
    public byte[] DataFragment { get => dataFragment; init => dataFragment = value; }
    /// <summary>
    /// Recomputed on every read from the array the property currently holds.
    /// </summary>
    public string TransferDataHex => ToHexString(TransferData);
    public string DataFragmentHex => ToHexString(DataFragment);

    /// <summary>
    /// Builds rows in a fixed order. Each row passes a label, the displayed text, a lookup key and
    /// a value string. Many keys are the same table strings TryGetDisplayValue matches, such as acq
    /// for the frame number.
    /// </summary>
    public IReadOnlyList<FilterOption> GetDetailRows()
    {
        List<FilterOption> rows = new();
        // The first row's text combines FrameNumber, Length and CapturedLength between table
        // strings, while its value column is just the frame number.
        rows.Add(new(StringTable.aco(), StringTable.acP() + FrameNumber + StringTable.VY() + Length + StringTable.acp() + CapturedLength + StringTable.acQ(), StringTable.acq(), FrameNumber.ToString(CultureInfo.InvariantCulture)));
        rows.Add(new(StringTable.acR(), TimeDisplay, StringTable.acr(), TimeDisplay));
        rows.Add(new(StringTable.GetString21(), Source, StringTable.acS(), Source));
        rows.Add(new(StringTable.acs(), Destination, StringTable.acT(), Destination));
        rows.Add(new(StringTable.act(), Protocol, StringTable.acU(), Protocol));
        rows.Add(new(StringTable.acu(), LengthDisplay, StringTable.acV(), LengthDisplay));
        rows.Add(new(StringTable.acv(), Info, StringTable.acW(), Info));
        rows.Add(new(StringTable.acw(), HeaderLength.ToString(CultureInfo.InvariantCulture), StringTable.acX(), HeaderLength.ToString(CultureInfo.InvariantCulture)));
        // The IRP id, status and function rows use a table prefix and a table format string, and
        // put the same text in both the displayed and the value columns.
        rows.Add(new(StringTable.acx(), StringTable.ZV() + IrpId.ToString(StringTable.NJ()), StringTable.acY(), StringTable.ZV() + IrpId.ToString(StringTable.NJ())));
        rows.Add(new(StringTable.acy(), StringTable.ZV() + Status.ToString(StringTable.StringAt653()), StringTable.acZ(), StringTable.ZV() + Status.ToString(StringTable.StringAt653())));
        rows.Add(new(StringTable.acz(), StringTable.ZV() + Function.ToString(StringTable.hW()), StringTable.aDA(), StringTable.ZV() + Function.ToString(StringTable.hW())));
        rows.Add(new(StringTable.aDa(), Bus.ToString(CultureInfo.InvariantCulture), StringTable.aDB(), Bus.ToString(CultureInfo.InvariantCulture)));
        rows.Add(new(StringTable.MN(), Device.ToString(CultureInfo.InvariantCulture), StringTable.PZ(), Device.ToString(CultureInfo.InvariantCulture)));
        rows.Add(new(StringTable.aDb(), EndpointNumber.ToString(CultureInfo.InvariantCulture), StringTable.aDC(), EndpointNumber.ToString(CultureInfo.InvariantCulture)));
        rows.Add(new(StringTable.aDc(), TransferName, StringTable.aDD(), TransferName));
        rows.Add(new(StringTable.aDd(), Direction, StringTable.aDE(), Direction));
        // Optional rows are added only when their value is present, so the number of rows varies
        // from packet to packet.
        if (ControlStage is not null)
        {
            // The stage row shows the stage name but carries the numeric stage as its value.
            rows.Add(new(StringTable.aDe(), ControlStageName, StringTable.aDF(), ControlStage.Value.ToString(CultureInfo.InvariantCulture)));
        }

        if (BmRequestType is not null)
        {
            rows.Add(new(StringTable.aDf(), StringTable.ZV() + BmRequestType.Value.ToString(StringTable.aBN()), StringTable.aDf(), StringTable.ZV() + BmRequestType.Value.ToString(StringTable.aBN())));
        }

        if (BRequest is not null)
        {
            rows.Add(new(StringTable.aDG(), BRequest.Value.ToString(CultureInfo.InvariantCulture), StringTable.aDG(), BRequest.Value.ToString(CultureInfo.InvariantCulture)));
        }

        if (WValue is not null)
        {
            rows.Add(new(StringTable.aDg(), StringTable.ZV() + WValue.Value.ToString(StringTable.hW()), StringTable.aDg(), StringTable.ZV() + WValue.Value.ToString(StringTable.hW())));
        }

        if (WIndex is not null)
        {
            rows.Add(new(StringTable.aDH(), WIndex.Value.ToString(CultureInfo.InvariantCulture), StringTable.aDH(), WIndex.Value.ToString(CultureInfo.InvariantCulture)));
        }

        if (WLength is not null)
        {
            rows.Add(new(StringTable.aDh(), WLength.Value.ToString(CultureInfo.InvariantCulture), StringTable.aDh(), WLength.Value.ToString(CultureInfo.InvariantCulture)));
        }

        // Both data rows show a byte count followed by a suffix, carry the full hex string as
        // their value, and share the key aDJ.
        rows.Add(new(StringTable.aDI(), TransferData.Length.ToString(CultureInfo.InvariantCulture) + StringTable.aDi(), StringTable.aDJ(), TransferDataHex));
        rows.Add(new(StringTable.aDj(), DataFragment.Length.ToString(CultureInfo.InvariantCulture) + StringTable.aDi(), StringTable.aDJ(), DataFragmentHex));
        return rows;
    }

    /// <summary>
    /// Produces a multi-line dump of the whole packet, or an empty string when PacketBytes is
    /// empty.
    /// </summary>
    public string DumpPacketBytes() => HexDump(PacketBytes);

    /// <summary>
    /// The case guards are tested in order and the first matching table string wins. Some fields
    /// accept two spellings, such as acS or aDL for Source.
    /// </summary>
    public bool TryGetDisplayValue(string key, out FieldValue value)
    {
        // The parameter is reassigned, so every guard below compares against the normalized form.
        key = NormalizeKey(key);
        switch (key)
        {
            case var _ when key == StringTable.acq():
                value = FieldValue.FromNumber(FrameNumber);
                return true;
            case var _ when key == StringTable.acr():
                value = FieldValue.FromNumber(TimeSeconds);
                return true;
            case var _ when key == StringTable.acS() || key == StringTable.aDL():
                value = FieldValue.FromText(Source);
                return true;
            case var _ when key == StringTable.acT() || key == StringTable.aDl():
                value = FieldValue.FromText(Destination);
                return true;
            case var _ when key == StringTable.acU():
                value = FieldValue.FromText(Protocol);
                return true;
            case var _ when key == StringTable.acV() || key == StringTable.aDM():
                value = FieldValue.FromNumber(Length);
                return true;
            case var _ when key == StringTable.acW():
                value = FieldValue.FromText(Info);
                return true;
            case var _ when key == StringTable.aDN():
                value = FieldValue.FromNumber(HeaderLength);
                return true;
            case var _ when key == StringTable.aDp():
                value = FieldValue.FromNumber(IrpId);
                return true;
            case var _ when key == StringTable.acZ():
                value = FieldValue.FromNumber(Status);
                return true;
            case var _ when key == StringTable.aDA():
                value = FieldValue.FromNumber(Function);
                return true;
            case var _ when key == StringTable.aDB():
                value = FieldValue.FromNumber(Bus);
                return true;
            case var _ when key == StringTable.PZ():
                value = FieldValue.FromNumber(Device);
                return true;
            case var _ when key == StringTable.aDC():
                value = FieldValue.FromNumber(EndpointNumber);
                return true;
            case var _ when key == StringTable.aDD():
                value = FieldValue.FromText(TransferName);
                return true;
            case var _ when key == StringTable.aDE():
                value = FieldValue.FromText(Direction);
                return true;
            // An unset nullable field returns false with a default value, the same result as an
            // unknown key.
            case var _ when key == StringTable.aDP():
                return TryFromNullable(ControlStage, out value);
            case var _ when key == StringTable.aDn():
                return TryFromNullable(BmRequestType, out value);
            case var _ when key == StringTable.aDm():
                return TryFromNullable(BRequest, out value);
            case var _ when key == StringTable.aDK():
                return TryFromNullable(WValue, out value);
            case var _ when key == StringTable.aDk():
                return TryFromNullable(WIndex, out value);
            case var _ when key == StringTable.aDO():
                return TryFromNullable(WLength, out value);
            case var _ when key == StringTable.aDJ():
                // When a data fragment exists, the value holds the transfer hex followed by a
                // separator and the fragment hex; otherwise it holds the transfer hex alone.
                // FormatFieldValue treats this key differently.
                value = FieldValue.FromText(string.IsNullOrWhiteSpace(DataFragmentHex) ? TransferDataHex : TransferDataHex + StringTable.StringAt610() + DataFragmentHex);
                return true;
            case var _ when key == StringTable.aDo():
                value = FieldValue.FromText(DataFragmentHex);
                return true;
            default:
                break;
        }

        // Reached only when no case matched.
        value = default;
        return false;
    }

    /// <summary>
    /// Produces the alias, a table separator and the rendered value. Because the alias comes from
    /// GetKeyAlias, two spellings of the same key give the same line.
    /// </summary>
    public string FormatFieldLine(string key, bool parenthesize = false)
    {
        string alias = GetKeyAlias(key);
        string fieldValue = FormatFieldValue(alias);
        string line = alias + StringTable.aDQ() + fieldValue;
        // When parenthesize is set, table strings are added before and after the whole line.
        return parenthesize ? StringTable.aDq() + line + StringTable.StringAt687() : line;
    }

    /// <summary>
    /// Text values are quoted through QuoteValue and numbers are left bare. An unset nullable field
    /// renders as a table placeholder string instead of failing.
    /// </summary>
    private string FormatFieldValue(string key)
    {
        string normalized = NormalizeKey(key);
        string text;
        switch (normalized)
        {
            case var _ when normalized == StringTable.acq():
                text = FrameNumber.ToString(CultureInfo.InvariantCulture);
                break;
            case var _ when normalized == StringTable.acr():
                text = TimeDisplay;
                break;
            case var _ when normalized == StringTable.acS() || normalized == StringTable.aDL():
                text = QuoteValue(Source);
                break;
            case var _ when normalized == StringTable.acT() || normalized == StringTable.aDl():
                text = QuoteValue(Destination);
                break;
            case var _ when normalized == StringTable.acU():
                text = QuoteValue(Protocol);
                break;
            case var _ when normalized == StringTable.acV() || normalized == StringTable.aDM():
                text = Length.ToString(CultureInfo.InvariantCulture);
                break;
            case var _ when normalized == StringTable.acW():
                text = QuoteValue(Info);
                break;
            case var _ when normalized == StringTable.aDB():
                text = Bus.ToString(CultureInfo.InvariantCulture);
                break;
            case var _ when normalized == StringTable.PZ():
                text = Device.ToString(CultureInfo.InvariantCulture);
                break;
            case var _ when normalized == StringTable.aDC():
                text = EndpointNumber.ToString(CultureInfo.InvariantCulture);
                break;
            case var _ when normalized == StringTable.aDD():
                text = QuoteValue(TransferName);
                break;
            case var _ when normalized == StringTable.aDE():
                text = QuoteValue(Direction);
                break;
            case var _ when normalized == StringTable.aDn():
                text = BmRequestType is null ? StringTable.PX() : StringTable.ZV() + BmRequestType.Value.ToString(StringTable.aBN());
                break;
            case var _ when normalized == StringTable.aDm():
                text = BRequest is null ? StringTable.PX() : BRequest.Value.ToString(CultureInfo.InvariantCulture);
                break;
            case var _ when normalized == StringTable.aDK():
                text = WValue is null ? StringTable.PX() : StringTable.ZV() + WValue.Value.ToString(StringTable.hW());
                break;
            case var _ when normalized == StringTable.aDk():
                text = WIndex is null ? StringTable.PX() : WIndex.Value.ToString(CultureInfo.InvariantCulture);
                break;
            case var _ when normalized == StringTable.aDO():
                text = WLength is null ? StringTable.PX() : WLength.Value.ToString(CultureInfo.InvariantCulture);
                break;
            case var _ when normalized == StringTable.aDJ():
                // Unlike TryGetDisplayValue, this key shows only the fragment hex when a fragment
                // exists, and shows the transfer hex only when the fragment is empty or blank.
                text = QuoteValue(string.IsNullOrWhiteSpace(DataFragmentHex) ? TransferDataHex : DataFragmentHex);
                break;
            default:
                // Keys without their own case go through TryGetDisplayValue and FieldValue.Format,
                // and the result is always quoted, so an unknown key yields a quoted empty string.
                text = QuoteValue(GetValueText(normalized));
                break;
        }

        return text;
    }

    /// <summary>
    /// Returns empty text for keys TryGetDisplayValue does not recognise and for fields that are
    /// unset.
    /// </summary>
    private string GetValueText(string key)
    {
        if (!TryGetDisplayValue(key, out FieldValue value))
        {
            return string.Empty;
        }

        return value.Format();
    }

    /// <summary>
    /// A null key becomes empty. Underscores, hyphens and whitespace are stripped first. Then every
    /// occurrence of a table string is removed by ordinal comparison before lowercasing, so that
    /// removal is case-sensitive. For example, "Frame_Number" and "frame number" both become
    /// "framenumber" unless they contain that table string.
    /// </summary>
    public static string NormalizeKey(string key) => new string((key ?? string.Empty).Where(ch => ch != '_' && ch != '-' && !char.IsWhiteSpace(ch)).ToArray()).Replace(StringTable.Lk(), string.Empty, StringComparison.Ordinal).ToLowerInvariant();

    /// <summary>
    /// Maps alternative keys to the names the display rows use. Any other key comes back in its
    /// normalized form, not as it was passed in.
    /// </summary>
    public static string GetKeyAlias(string key)
    {
        string normalized = NormalizeKey(key);
        string alias;
        switch (normalized)
        {
            case var _ when normalized == StringTable.aDM():
                alias = StringTable.acV();
                break;
            case var _ when normalized == StringTable.aDL():
                alias = StringTable.acS();
                break;
            case var _ when normalized == StringTable.aDl():
                alias = StringTable.acT();
                break;
            case var _ when normalized == StringTable.aDn():
                alias = StringTable.aDf();
                break;
            case var _ when normalized == StringTable.aDm():
                alias = StringTable.aDG();
                break;
            case var _ when normalized == StringTable.aDK():
                alias = StringTable.aDg();
                break;
            case var _ when normalized == StringTable.aDk():
                alias = StringTable.aDH();
                break;
            case var _ when normalized == StringTable.aDO():
                alias = StringTable.aDh();
                break;
            case var _ when normalized == StringTable.aDo():
                alias = StringTable.aDR();
                break;
            case var _ when normalized == StringTable.aDN():
                alias = StringTable.acX();
                break;
            case var _ when normalized == StringTable.aDp():
                alias = StringTable.acY();
                break;
            case var _ when normalized == StringTable.aDP():
                alias = StringTable.aDF();
                break;
            default:
                alias = normalized;
                break;
        }

        return alias;
    }

    public static string QuoteValue(string value)
    {
        // A null value becomes empty. The first replacement runs before the second, so text
        // inserted by the second is not touched by the first. The result is then enclosed in the
        // same table string that the second replacement targets.
        string escaped = (value ?? string.Empty).Replace(StringTable.aDr(), StringTable.aDS(), StringComparison.Ordinal).Replace(StringTable.lo(), StringTable.aDs(), StringComparison.Ordinal);
        return StringTable.lo() + escaped + StringTable.lo();
    }

    /// <summary>
    /// bytes must not be null. An empty array gives an empty string; otherwise each byte is
    /// formatted with a table format string and the parts are joined by a separator, with none at
    /// either end.
    /// </summary>
    public static string ToHexString(byte[] bytes)
    {
        if (bytes.Length == 0)
        {
            return string.Empty;
        }

        return string.Join(StringTable.StringAt610(), bytes.Select(b => b.ToString(StringTable.aBN(), CultureInfo.InvariantCulture)));
    }

    private static bool TryFromNullable<T>(T? source, out FieldValue value)
        where T : struct, IConvertible
    {
        if (source is null)
        {
            value = default;
            return false;
        }

        value = FieldValue.FromNumber(source.Value.ToDouble(CultureInfo.InvariantCulture));
        return true;
    }

    /// <summary>
    /// Writes one row per 16 bytes: the offset, a hex column and a character column. For example,
    /// 20 bytes give a first row covering offsets 0 to 15 and a second row starting at 16 that
    /// holds four bytes.
    /// </summary>
    private static string HexDump(byte[] bytes)
    {
        if (bytes.Length == 0)
        {
            return string.Empty;
        }

        StringBuilder builder = new();
        for (int offset = 0; offset < bytes.Length; offset += 16)
        {
            // The last row may be short; count is the number of real bytes it holds.
            int count = Math.Min(16, bytes.Length - offset);
            builder.Append(offset.ToString(StringTable.hW(), CultureInfo.InvariantCulture));
            builder.Append(StringTable.aDT());
            for (int column = 0; column < 16; column++)
            {
                if (column < count)
                {
                    builder.Append(bytes[offset + column].ToString(StringTable.aBN(), CultureInfo.InvariantCulture));
                }
                else
                {
                    // Each missing byte in a short row is replaced with padding, so the row still
                    // has sixteen column slots before its character column.
                    builder.Append(StringTable.aDT());
                }

                // A different string follows the eighth column, splitting the hex into two groups
                // of eight.
                builder.Append(column == 7 ? StringTable.aDT() : StringTable.StringAt610());
            }

            builder.Append(StringTable.StringAt610());
            for (int index = 0; index < count; index++)
            {
                byte current = bytes[offset + index];
                // Only printable ASCII from space to tilde is shown as a character; any other byte
                // prints as a dot.
                builder.Append(current is >= 32 and <= 126 ? (char)current : '.');
            }

            // Line breaks go only between rows, so the dump has no trailing newline.
            if (offset + 16 < bytes.Length)
            {
                builder.AppendLine();
            }
        }

        return builder.ToString();
    }
}
