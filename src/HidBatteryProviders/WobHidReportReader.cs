/*
 * Answers two questions about a HID interface for the WOB keyboards. MatchesDescriptor applies a
 * caller's test to the descriptor HidSharp parses and turns any failure into false.
 * ReadValueReports goes through hid.dll instead. It opens the path without access rights, takes
 * the preparsed data and its capabilities, then adds up data bits per report id for input and
 * output value caps that belong to one link collection. The result is a ReportLayout, or null when
 * nothing matches. Preparsed data is freed, and the handle disposed, on every path once they
 * exist.
 */
using System.Runtime.InteropServices;
using HidSharp;
using HidSharp.Reports;
using Microsoft.Win32.SafeHandles;

namespace DeviceProtocol
{
    /// <summary>
    /// Descriptor checks for the WOB keyboards: the HidSharp-parsed descriptor, or, when that
    /// fails, the raw value reports that hid.dll gives for one vendor collection.
    /// </summary>
    internal static class HidReportReader
    {
        /// <summary>
        /// Buffer lengths (with the report id byte) and, per report id, the data bits the vendor
        /// collection's value reports carry.
        /// </summary>
        internal sealed record ReportLayout(
            int InputBufferLength,
            int OutputBufferLength,
            IReadOnlyDictionary<byte, int> InputBits,
            IReadOnlyDictionary<byte, int> OutputBits);

        /// <summary>False when the descriptor cannot be read or parsed.</summary>
        internal static bool MatchesDescriptor(HidDevice device, Func<ReportDescriptor, bool> predicate)
        {
            try
            {
                // Exceptions thrown by the predicate itself are caught too, so a faulty test also
                // reads as "no match".
                return predicate(device.GetReportDescriptor());
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Reads the value capabilities of the collection whose usage (page in the high word) is
        /// collectionUsage; null when the interface cannot be opened or carries no such values.
        /// </summary>
        internal static ReportLayout? ReadValueReports(string devicePath, uint collectionUsage)
        {
            // Access 0 with shared read and write (3) and OPEN_EXISTING (3). Preparsed data needs
            // no read or write rights, so interfaces that Windows holds exclusively can still be
            // inspected.
            using var handle = CreateFileW(devicePath, 0, 3, 0, 3, 0, 0);
            // Returns before the try block, so HidD_FreePreparsedData is only called for preparsed
            // data that was actually obtained.
            if (handle.IsInvalid || !HidD_GetPreparsedData(handle, out var preparsed))
            {
                return null;
            }

            try
            {
                // Any status other than HIDP_STATUS_SUCCESS gives null, and the finally block
                // still frees the preparsed data.
                if (HidP_GetCaps(preparsed, out var caps) != HidpStatusSuccess)
                {
                    return null;
                }

                // Report type 0 is HidP_Input and 1 is HidP_Output. Each uses its own value-cap
                // count from the capabilities.
                var input = SumValueBits(preparsed, 0, caps.NumberInputValueCaps, collectionUsage);
                var output = SumValueBits(preparsed, 1, caps.NumberOutputValueCaps, collectionUsage);
                // Null only when neither direction has a matching value cap. The buffer lengths
                // are the HIDP_CAPS byte lengths, which include the report id byte.
                return input.Count == 0 && output.Count == 0
                    ? null
                    : new ReportLayout(caps.InputReportByteLength, caps.OutputReportByteLength, input, output);
            }
            finally
            {
                HidD_FreePreparsedData(preparsed);
            }
        }

        /// <summary>
        /// Returns report id mapped to total bits. The dictionary is empty, not null, when there
        /// are no caps or the native call fails.
        /// </summary>
        private static Dictionary<byte, int> SumValueBits(nint preparsed, int reportType, ushort count, uint collectionUsage)
        {
            var bits = new Dictionary<byte, int>();
            // A zero count skips the native call, which has no array to fill.
            if (count == 0)
            {
                return bits;
            }

            var valueCaps = new HidpValueCaps[count];
            // Passed by reference: on return it holds the number of caps actually written, and
            // only that many entries of valueCaps are read.
            var length = count;
            if (HidP_GetValueCaps(reportType, valueCaps, ref length, preparsed) != HidpStatusSuccess)
            {
                return bits;
            }

            foreach (var cap in valueCaps.AsSpan(0, length))
            {
                // collectionUsage packs the usage page in its high 16 bits and the usage in its
                // low 16. For example, 0xFF000001 matches LinkUsagePage 0xFF00 with LinkUsage
                // 0x0001.
                if (cap.LinkUsagePage == collectionUsage >> 16 && cap.LinkUsage == (collectionUsage & 0xFFFF))
                {
                    // Caps that share a report id are added together. Two caps on report 5, one of
                    // 8 bits by 32 and one of 8 bits by 31, total 256 + 248 = 504 bits.
                    bits[cap.ReportID] = bits.GetValueOrDefault(cap.ReportID) + cap.BitSize * cap.ReportCount;
                }
            }

            return bits;
        }

        /// <summary>
        /// HIDP_STATUS_SUCCESS, the status HidP_GetCaps and HidP_GetValueCaps return on success.
        /// </summary>
        internal const int HidpStatusSuccess = 0x00110000;

        /// <summary>
        /// Mirrors HIDP_CAPS: five ushorts, 17 reserved ushorts, then ten counts, 64 bytes in all,
        /// so the field order must not change.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct HidpCaps
        {
            public ushort Usage, UsagePage, InputReportByteLength, OutputReportByteLength, FeatureReportByteLength;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 17)]
            public ushort[] Reserved;
            public ushort NumberLinkCollectionNodes, NumberInputButtonCaps, NumberInputValueCaps, NumberInputDataIndices,
                NumberOutputButtonCaps, NumberOutputValueCaps, NumberOutputDataIndices,
                NumberFeatureButtonCaps, NumberFeatureValueCaps, NumberFeatureDataIndices;
        }

        /// <summary>HIDP_VALUE_CAPS (72 bytes); only the fields read here are named.</summary>
        [StructLayout(LayoutKind.Explicit, Size = 72)]
        internal struct HidpValueCaps
        {
            /// <summary>
            /// Offsets follow HIDP_VALUE_CAPS. The usage page at offset 0 and the other fields are
            /// not read, and the explicit 72-byte size keeps the array stride right for
            /// HidP_GetValueCaps.
            /// </summary>
            [FieldOffset(2)] public byte ReportID;
            [FieldOffset(6)] public ushort LinkCollection;
            [FieldOffset(8)] public ushort LinkUsage;
            [FieldOffset(10)] public ushort LinkUsagePage;
            [FieldOffset(18)] public ushort BitSize;
            [FieldOffset(20)] public ushort ReportCount;
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern SafeFileHandle CreateFileW(string path, uint access, uint share, nint security, uint mode, uint flags, nint template);

        [DllImport("hid.dll", SetLastError = true)]
        internal static extern bool HidD_GetPreparsedData(SafeFileHandle handle, out nint preparsed);

        [DllImport("hid.dll")]
        internal static extern bool HidD_FreePreparsedData(nint preparsed);

        [DllImport("hid.dll")]
        internal static extern int HidP_GetCaps(nint preparsed, out HidpCaps caps);

        /// <summary>
        /// [In, Out] makes the marshaller copy the native results back into the managed array after
        /// the call.
        /// </summary>
        [DllImport("hid.dll")]
        internal static extern int HidP_GetValueCaps(int reportType, [In, Out] HidpValueCaps[] valueCaps, ref ushort length, nint preparsed);
    }
}
