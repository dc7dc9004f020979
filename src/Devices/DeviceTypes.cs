/*
 * Defines device and protocol kinds, a millisecond time source and PhysicalDevice, a disposable
 * device with feature-report, write and timed read calls. PhysicalDevice's default ClearCache uses
 * only the device's own Reports and ReadReport to empty pending input, so an implementer gets it
 * by supplying those two members.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Devices
{
    internal enum DeviceKind
    {
        Input = 0,
        Output = 1,
        Feature = 2,
        FeatureReport = 3,
        a = 4,
        B = 5,
    }
    internal interface ITimeSource
    {
        long Milliseconds { get; }
        void Delay(int milliseconds, CancellationToken cancellationToken);
    }
    internal interface PhysicalDevice : IDisposable
    {
        string Path { get; }
        string PhysicalKey { get; }
        int VendorId { get; }
        int ProductId { get; }
        IReadOnlyList<DeviceRecord2> Reports { get; }
        void Open();
        void SendFeatureReport(byte[] buffer);
        void GetFeatureReport(byte[] buffer);
        void WriteReport(byte[] buffer);
        int ReadReport(byte[] buffer, int timeoutMs);

        /// <summary>
        /// Drops up to 32 pending input frames (1 ms each), so an older reply is not read back. A
        /// device without input reports has nothing to drop.
        /// </summary>
        void ClearCache()
        {
            // Sizes the buffer to the longest Input report: input reports of 8 and 64 bytes give
            // 64; with none, DefaultIfEmpty(0) makes Max return 0 instead of throwing on an empty
            // sequence.
            int length = Reports.Where(static r => r.Kind == DeviceKind.Input).Select(static r => r.Length).DefaultIfEmpty(0).Max();
            byte[] buffer = new byte[length];
            // The && order checks length before ReadReport, so a zero-length buffer is never read;
            // otherwise the loop stops at the first read returning 0 or less, or after 32 reads.
            for (int index = 0; index < 32 && length > 0 && ReadReport(buffer, 1) > 0; index++)
            {
            }
        }
    }
    internal enum ProtocolKind
    {
        Standard = 0,
        Legacy = 1,
        Extended = 2,
        Alternate = 3,
        VendorHid = 4,
        Primary = 5,
        Secondary = 6,
        LenovoOriginal = 7,
        LenovoDuckyOneX = 8,
        LenovoF6Js = 9,
    }
}
