/*
 * Wraps a raw advertisement byte array, keeping the same reference rather than a copy, and reads a
 * fixed layout from it: byte 1 as status, byte 2 as flags, byte 3 split into two nibbles, and byte
 * 4 onward as the body. Every accessor except the indexer checks for null and short arrays, and
 * returns a fixed fallback value instead of throwing.
 */
using System;

namespace App.Devices
{
    /// <summary>
    /// Read-only view over a raw advertisement payload.
    /// </summary>
    public readonly struct AdvertisementPayload
    {
        private readonly byte[] bytes;

        public AdvertisementPayload(byte[] data) { bytes = data; }

        public static explicit operator byte[](AdvertisementPayload frame) => frame.bytes;

        public static implicit operator AdvertisementPayload(byte[] value) => new AdvertisementPayload(value);

        public byte this[int i] => bytes[i];

        public int Length => bytes?.Length ?? 0;

        public bool IsEmpty => bytes == null || bytes.Length == 0;

        public byte GetStatusByte() =>
            (bytes == null || bytes.Length <= 1) ? (byte)0xFF : bytes[1];
        public byte GetFlagsByte() =>
            (bytes == null || bytes.Length <= 2) ? (byte)0xFF : bytes[2];

        /// <summary>
        /// For 0xA7 at index 3, GetHighNibble returns 0x0A and GetLowNibble returns 0x07. Both
        /// return 0x0F when byte 3 is missing.
        /// </summary>
        public byte GetHighNibble() =>
            (bytes == null || bytes.Length <= 3)
                ? (byte)0x0F
                : (byte)((bytes[3] & 0xF0u) >> 4);

        public byte GetLowNibble() =>
            (bytes == null || bytes.Length <= 3)
                ? (byte)0x0F
                : (byte)(bytes[3] & 0x0Fu);

        /// <summary>
        /// Returns a span over the same array from index 4, so writes through it change the wrapped
        /// bytes. A payload of four or fewer bytes gives an empty span.
        /// </summary>
        public Span<byte> GetBody()
        {
            var data = bytes;
            if (data == null || data.Length <= 4) return Span<byte>.Empty;
            return data.AsSpan(4);
        }

        /// <summary>
        /// Offset i counts from the start of the body, so i = 0 reads index 4. A missing byte reads
        /// as 0x00, unlike the 0xFF and 0x0F fallbacks above.
        /// </summary>
        public byte GetByteAtOffset(int i)
        {
            int absIdx = 4 + i;
            var data = bytes;
            return (data == null || data.Length <= absIdx) ? (byte)0x00 : data[absIdx];
        }
    }
}
