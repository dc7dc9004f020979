/*
 * Places one status text into an external on-screen-display process's named shared memory, or
 * removes it, by editing a slot in the entry array that the header describes. Both public methods
 * open the map under one of two names, validate the header and find a slot. They then write or
 * zero that slot, clear the array lock where the version has one, bump the frame counter and
 * flush. A slot is claimed by writing an owner string into its owner field, and later calls find
 * it again by that string. Nothing is kept between calls.
 */
using System.IO.MemoryMappedFiles;
using System.Text;

namespace App.Taskbar;

/// <summary>
/// Writes short status texts into RivaTuner Statistics Server's OSD shared memory.
/// This is intentionally file based: no direct RTSS SDK or DLL dependency is required.
/// </summary>
internal sealed class RtssSharedMemory
{
    private const string LocalMappedFileName = "RTSSSharedMemoryV2";
    private const string GlobalMappedFileName = "Global\\RTSSSharedMemoryV2";
    private const int Signature = 0x52545353; // RTSS
    private const int SignatureOffset = 0;
    private const int VersionOffset = 4;
    /// <summary>
    /// Header fields are 32-bit integers at fixed offsets from the start of the map; the lock field
    /// exists only from MinVersionForOsdArrayLock on.
    /// </summary>
    private const int OsdArrayLockOffset = 36;
    private const int EntrySizeOffset = 20;
    private const int ArrayOffsetOffset = 24;
    private const int ArraySizeOffset = 28;
    private const int OsdFrameCounterOffset = 32;
    /// <summary>
    /// Within an entry there is a 256-byte text field at 0, a 256-byte owner field at 256 and a
    /// 4096-byte text field at 512, so the second text field needs MinEntrySize = 512 + 4096 = 4608
    /// bytes.
    /// </summary>
    private const int OsdOffset = 0;
    private const int OsdOwnerOffset = 256;
    private const int OsdSize = 256;
    private const int OsdOwnerSize = 256;
    private const int OsdData2Offset = 512;
    private const int OsdData2Size = 4096;
    private const int MinEntrySize = OsdData2Offset + OsdData2Size;
    private const int OsdBufferSize = 262144;
    /// <summary>
    /// The third text field follows a 262144-byte buffer placed after the 4096-byte field: 512 +
    /// 4096 + 262144 = 266752, so it fits only in entries of at least 266752 + 32768 = 299520
    /// bytes.
    /// </summary>
    private const int OsdEx2Offset = 266752;
    private const int OsdEx2Size = 32768;
    private const int MinSupportedVersion = 0x00020000;
    private const int MinVersionForOsdData2 = 0x00020007;
    private const int MinVersionForOsdArrayLock = 0x0002000E;
    private const int MinVersionForOsdEx2 = 0x00020014;
    private const string OsdOwner = "EasyBluetooth.RTSS";
    // The system's ANSI code page (code page 0), which the overlay reads; not the UI culture's.
    private static readonly Encoding AnsiEncoding = CodePagesEncodingProvider.Instance.GetEncoding(0) ?? Encoding.Default;

    /// <summary>
    /// Returns false with a status message when the map is missing, the header is rejected or no
    /// slot is free; on success the text sits in the widest field that both the version and the
    /// entry size allow.
    /// </summary>
    public bool PublishOverlayText(string text, out string statusMessage)
    {
        statusMessage = string.Empty;
        string safeText = SanitizeOsdText(text);

        if (!TryOpenMap(out MemoryMappedFile? map, out statusMessage) || map is null)
        {
            return false;
        }

        using MemoryMappedFile sharedMap = map;
        using MemoryMappedViewAccessor accessor = sharedMap.CreateViewAccessor(0, 0, MemoryMappedFileAccess.ReadWrite);

        if (!TryReadHeader(accessor, out SharedMemoryHeader header, out statusMessage))
        {
            return false;
        }

        if (!TryFindOrAllocateEntry(accessor, header, out long entryOffset, out int entryIndex))
        {
            statusMessage = Localization.StringTable.Yl();
            return false;
        }

        // Every text field that fits the entry is zeroed first, so text left in a different field
        // by an earlier write does not remain beside the new text.
        ClearOsdEntry(accessor, header, entryOffset);
        WriteFixedAnsiString(accessor, entryOffset + OsdOwnerOffset, OsdOwnerSize, Localization.StringTable.YM());
        // Example: a version of at least MinVersionForOsdEx2 with a 299520-byte entry takes the
        // 32768-byte field; a 4608-byte entry drops to the 4096-byte field even on that version,
        // and smaller entries use the 256-byte field at offset 0.
        if (header.Version >= MinVersionForOsdEx2 && header.EntrySize >= OsdEx2Offset + OsdEx2Size)
        {
            WriteFixedAnsiString(accessor, entryOffset + OsdEx2Offset, OsdEx2Size, safeText);
        }
        else if (header.Version >= MinVersionForOsdData2 && header.EntrySize >= MinEntrySize)
        {
            WriteFixedAnsiString(accessor, entryOffset + OsdData2Offset, OsdData2Size, safeText);
        }
        else
        {
            WriteFixedAnsiString(accessor, entryOffset, OsdSize, safeText);
        }
        // Lock release, frame bump and flush come only after all text is written, so the counter
        // changes once the entry is complete.
        UnlockOsdArray(accessor, header);
        IncrementOsdFrame(accessor);
        accessor.Flush();

        statusMessage = Localization.StringTable.Ym();
        return true;
    }

    public bool ClearOverlayText(out string statusMessage)
    {
        statusMessage = string.Empty;

        if (!TryOpenMap(out MemoryMappedFile? map, out statusMessage) || map is null)
        {
            return false;
        }

        using MemoryMappedFile sharedMap = map;
        using MemoryMappedViewAccessor accessor = sharedMap.CreateViewAccessor(0, 0, MemoryMappedFileAccess.ReadWrite);

        if (!TryReadHeader(accessor, out SharedMemoryHeader header, out statusMessage))
        {
            return false;
        }

        // Having no owned slot counts as success, since there is nothing of this app's to remove;
        // only the status text differs.
        if (!TryFindOwnedEntry(accessor, header, out long entryOffset, out _))
        {
            statusMessage = Localization.StringTable.YN();
            return true;
        }

        // Zeroing the whole entry also blanks the owner field, which makes the slot free again for
        // the second pass of TryFindOrAllocateEntry.
        ClearRange(accessor, entryOffset, header.EntrySize);
        UnlockOsdArray(accessor, header);
        IncrementOsdFrame(accessor);
        accessor.Flush();

        statusMessage = Localization.StringTable.Yn();
        return true;
    }

    private static bool TryOpenMap(out MemoryMappedFile? map, out string statusMessage)
    {
        map = null;
        statusMessage = string.Empty;

        // The names are tried in order and the first that opens wins; if both fail, the status
        // message describes the second failure, because each catch overwrites it.
        string[] names = [Localization.StringTable.YO(), Localization.StringTable.Yo()];
        foreach (string name in names)
        {
            try
            {
                map = MemoryMappedFile.OpenExisting(name, MemoryMappedFileRights.ReadWrite);
                return true;
            }
            catch (FileNotFoundException)
            {
                statusMessage = Localization.StringTable.YP();
            }
            catch (Exception exception)
            {
                statusMessage = Localization.StringTable.Yp() + exception.Message;
            }
        }

        return false;
    }

    /// <summary>
    /// Requiring an entrySize of at least 512 keeps the owner field (bytes 256 to 511) inside every
    /// entry, so later reads of it stay within the slot.
    /// </summary>
    private static bool TryReadHeader(MemoryMappedViewAccessor accessor, out SharedMemoryHeader header, out string statusMessage)
    {
        header = default;
        statusMessage = string.Empty;

        int signature = accessor.ReadInt32(SignatureOffset);
        if (signature != Signature)
        {
            statusMessage = Localization.StringTable.YQ() + signature.ToString(Localization.StringTable.StringAt653()) + Localization.StringTable.Lk();
            return false;
        }

        int version = accessor.ReadInt32(VersionOffset);
        if (version < MinSupportedVersion)
        {
            statusMessage = Localization.StringTable.Yq() + version.ToString(Localization.StringTable.StringAt653());
            return false;
        }

        int arrayOffset = accessor.ReadInt32(ArrayOffsetOffset);
        int entrySize = accessor.ReadInt32(EntrySizeOffset);
        int arraySize = accessor.ReadInt32(ArraySizeOffset);

        if (entrySize < OsdData2Offset || arrayOffset <= 0 || arraySize <= 0)
        {
            statusMessage = Localization.StringTable.YR() + entrySize + Localization.StringTable.Yr() + arrayOffset + Localization.StringTable.YS() + arraySize + Localization.StringTable.Lk();
            return false;
        }

        header = new SharedMemoryHeader(arrayOffset, arraySize, entrySize, version);
        return true;
    }

    /// <summary>
    /// Makes two passes in the same scan order: first a slot already holding the owner string, so
    /// repeated publishes reuse one slot, then the first slot whose owner reads as blank. Returns
    /// false when every slot has another non-blank owner.
    /// </summary>
    private static bool TryFindOrAllocateEntry(MemoryMappedViewAccessor accessor, SharedMemoryHeader header, out long entryOffset, out int entryIndex)
    {
        entryOffset = 0;
        entryIndex = -1;

        foreach (int index in GetEntryScanOrder(header.Count))
        {
            long candidateOffset = header.ArrayOffset + index * (long)header.EntrySize;
            string owner = ReadFixedAnsiString(accessor, candidateOffset + OsdOwnerOffset, OsdOwnerSize);
            if (string.Equals(owner, Localization.StringTable.YM(), StringComparison.Ordinal))
            {
                entryOffset = candidateOffset;
                entryIndex = index;
                return true;
            }
        }

        foreach (int index in GetEntryScanOrder(header.Count))
        {
            long candidateOffset = header.ArrayOffset + index * (long)header.EntrySize;
            string owner = ReadFixedAnsiString(accessor, candidateOffset + OsdOwnerOffset, OsdOwnerSize);
            if (string.IsNullOrWhiteSpace(owner))
            {
                entryOffset = candidateOffset;
                entryIndex = index;
                return true;
            }
        }

        return false;
    }

    private static bool TryFindOwnedEntry(MemoryMappedViewAccessor accessor, SharedMemoryHeader header, out long entryOffset, out int entryIndex)
    {
        entryOffset = 0;
        entryIndex = -1;

        foreach (int index in GetEntryScanOrder(header.Count))
        {
            long candidateOffset = header.ArrayOffset + index * (long)header.EntrySize;
            string owner = ReadFixedAnsiString(accessor, candidateOffset + OsdOwnerOffset, OsdOwnerSize);
            if (string.Equals(owner, Localization.StringTable.YM(), StringComparison.Ordinal))
            {
                entryOffset = candidateOffset;
                entryIndex = index;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Slots 1 to count - 1 come first and slot 0 last: count 4 gives [1, 2, 3, 0], count 1 gives
    /// [0], and zero or negative counts give no slots.
    /// </summary>
    private static int[] GetEntryScanOrder(int count)
    {
        if (count <= 0)
        {
            return Array.Empty<int>();
        }

        if (count == 1)
        {
            return [0];
        }

        int[] scanOrder = new int[count];
        for (int index = 1; index < count; index++)
        {
            scanOrder[index - 1] = index;
        }
        scanOrder[count - 1] = 0;
        return scanOrder;
    }

    private static void UnlockOsdArray(MemoryMappedViewAccessor accessor, SharedMemoryHeader header)
    {
        if (header.Version >= MinVersionForOsdArrayLock)
        {
            accessor.Write(OsdArrayLockOffset, 0);
        }
    }

    /// <summary>
    /// Reads the counter and rewrites it as frame + 1; in an unchecked context int.MaxValue wraps
    /// to int.MinValue.
    /// </summary>
    private static void IncrementOsdFrame(MemoryMappedViewAccessor accessor)
    {
        int frame = accessor.ReadInt32(OsdFrameCounterOffset);
        accessor.Write(OsdFrameCounterOffset, frame + 1);
    }

    private static void ClearRange(MemoryMappedViewAccessor accessor, long offset, int length)
    {
        byte[] buffer = new byte[length];
        accessor.WriteArray(offset, buffer, 0, buffer.Length);
    }

    /// <summary>
    /// The 256-byte field is always cleared, because TryReadHeader guarantees at least 512 bytes
    /// per entry; the wider fields are cleared only in entries of at least 4608 and 299520 bytes.
    /// The owner field is left as it is.
    /// </summary>
    private static void ClearOsdEntry(MemoryMappedViewAccessor accessor, SharedMemoryHeader header, long entryOffset)
    {
        WriteFixedAnsiString(accessor, entryOffset + OsdOffset, OsdSize, string.Empty);
        if (header.EntrySize >= MinEntrySize)
        {
            WriteFixedAnsiString(accessor, entryOffset + OsdData2Offset, OsdData2Size, string.Empty);
        }
        if (header.EntrySize >= OsdEx2Offset + OsdEx2Size)
        {
            WriteFixedAnsiString(accessor, entryOffset + OsdEx2Offset, OsdEx2Size, string.Empty);
        }
    }

    /// <summary>
    /// Reads up to the first zero byte, or the whole field if there is none, then trims, so a field
    /// holding only spaces reads as empty and counts as a free slot.
    /// </summary>
    private static string ReadFixedAnsiString(MemoryMappedViewAccessor accessor, long offset, int length)
    {
        byte[] buffer = new byte[length];
        accessor.ReadArray(offset, buffer, 0, buffer.Length);

        int nullIndex = Array.IndexOf(buffer, (byte)0);
        int count = nullIndex >= 0 ? nullIndex : buffer.Length;
        return count == 0
            ? string.Empty
            : AnsiEncoding.GetString(buffer, 0, count).Trim();
    }

    private static void WriteFixedAnsiString(MemoryMappedViewAccessor accessor, long offset, int length, string text)
    {
        // The buffer fills the whole field, so unused bytes are zeroed; encoding into at most
        // length - 1 bytes always leaves a trailing zero terminator, and stops before a character
        // that no longer fits whole.
        byte[] buffer = new byte[length];
        if (!string.IsNullOrEmpty(text))
        {
            AnsiEncoding.GetEncoder().Convert(text, buffer.AsSpan(0, length - 1), true, out _, out _, out _);
        }

        accessor.WriteArray(offset, buffer, 0, buffer.Length);
    }

    /// <summary>
    /// Null or empty input gives an empty string; otherwise one string-table replacement runs
    /// first, and then each carriage return becomes a line feed.
    /// </summary>
    private static string SanitizeOsdText(string? text)
    {
        return string.IsNullOrEmpty(text)
            ? string.Empty
            : text.Replace(Localization.StringTable.Ys(), Localization.StringTable.PS())
                .Replace('\r', '\n');
    }

    private readonly record struct SharedMemoryHeader(int ArrayOffset, int Count, int EntrySize, int Version);
}
