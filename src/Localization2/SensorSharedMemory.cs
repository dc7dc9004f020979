/*
 * Publishes a text summary of sensor devices through a named 256 KiB shared-memory mapping that
 * other processes can open. The mapping is created lazily on the first write, and a write after
 * Clear or Dispose creates it again.
 */
using App.Controls;
using Core;
using Localization;
using System;
using System.Collections.Generic;
using System.IO.MemoryMappedFiles;
using System.Text;

#pragma warning disable IDISP004, IDISP002, IDISP001, IDISP006, CS8618, CS8603, CS1998, CA2208, CA1416, CA1806, CA1860, CA1860, CA1873, CA5394

namespace Localization2
{
    internal sealed class SensorSharedMemory : IDisposable
    {
        private const int MappingSize = 0x40000;

        public const string MappingName = "AIDA64_SensorValues";

        private MemoryMappedFile? _mapping;

        private MemoryMappedViewAccessor? _accessor;

        public void WriteSensors(IReadOnlyList<BluetoothDeviceInfo> sensors)
        {
            EnsureMapping();
            // The value 10 is passed to DeviceReport.BuildDeviceSummary along with the sensors.
            string value = DeviceReport.BuildDeviceSummary(sensors, 10);
            WriteString(value);
        }

        public void Clear()
        {
            if (_accessor != null) {
                // Zeroes the whole block before releasing, so readers see empty text rather than
                // the last summary.
                WriteString(string.Empty);
            }
            ReleaseMapping();
        }

        public void Dispose()
        {
            Clear();
        }

        private void EnsureMapping()
        {
            if (_mapping != null && _accessor != null)
            {
                return;
            }
            // If either handle is missing, both are rebuilt; CreateOrOpen attaches to an existing
            // mapping of that name if one exists.
            ReleaseMapping();
            _mapping = MemoryMappedFile.CreateOrOpen(StringTable.vL(), MappingSize, MemoryMappedFileAccess.ReadWrite);
            _accessor = _mapping.CreateViewAccessor(0L, MappingSize, MemoryMappedFileAccess.Write);
        }

        private void WriteString(string text)
        {
            if (_accessor == null)
            {
                return;
            }
            // The full zeroed block is written each time, so a shorter text leaves no leftover
            // bytes from a longer one.
            byte[] block = new byte[MappingSize];
            byte[] bytes = Encoding.Default.GetBytes(text);
            // Capped one byte below MappingSize so the last byte stays zero as a terminator: a
            // 300000-byte text keeps 262143 bytes.
            int length = Math.Min(bytes.Length, 262143);
            Array.Copy(bytes, block, length);
            _accessor.WriteArray(0L, block, 0, block.Length);
            _accessor.Flush();
        }

        private void ReleaseMapping()
        {
            _accessor?.Dispose();
            _accessor = null;
            _mapping?.Dispose();
            _mapping = null;
        }
    }
}
