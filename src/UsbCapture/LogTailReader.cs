/*
 * Reads the bytes appended to a log file since the previous call and decodes them into captured
 * packets. offset records how much of the file has been consumed, and the decoder field persists
 * between calls. Both are cleared together when the file becomes shorter than offset.
 */
using System.Collections.Generic;

namespace UsbCapture
{
    public sealed class LogTailReader
    {
        private readonly string path;
        private long offset;
        private readonly CaptureStreamParser decoder = new();

        public LogTailReader(string path)
        {
            this.path = path;
        }

        public IReadOnlyList<CapturedPacket> ReadNewEntries()
        {
            // A missing file returns nothing but keeps offset, so reading resumes at the same
            // point if the file reappears.
            if (string.IsNullOrWhiteSpace(path) || !System.IO.File.Exists(path))
                return Array.Empty<CapturedPacket>();

            // Shared read-write and delete access lets another process keep writing to, or remove,
            // the file while it is open here.
            using var stream = new System.IO.FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite | System.IO.FileShare.Delete);
            if (stream.Length < offset)
                Reset();

            if (stream.Length <= offset)
                return Array.Empty<CapturedPacket>();

            stream.Position = offset;
            List<CapturedPacket> packets = new();
            byte[] buffer = new byte[65536];
            int read;
            // offset advances by each chunk, up to 64 KiB, as it is read, so the same bytes are
            // not decoded again on a later call.
            while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
            {
                offset += read;
                packets.AddRange(decoder.ReadPackets(buffer.AsSpan(0, read)));
            }

            return packets;
        }

        private void Reset()
        {
            offset = 0;
            decoder.Reset();
        }
    }
}
