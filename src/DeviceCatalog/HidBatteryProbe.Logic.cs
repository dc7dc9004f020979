/*
 * Reads battery level and charge state from HID devices through one of several device-specific
 * request and response exchanges. ReadStatus picks a strategy by device kind. Each strategy sends
 * a request, either through a separate Win32 handle, as a feature report, or as a write on the
 * HidSharp stream, and then reads input reports a bounded number of times until one parses.
 * Results are (level, flag, false) tuples, where null means no usable answer and the flag means
 * charging or ready depending on the strategy. Strategies that call NextReadTimeout honour the
 * deadline and cancellation set by ProbeWithDeadline.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Threading;
using HidSharp;
using EasyBluetooth.Services;
using Localization;

namespace DeviceCatalog
{
    public sealed partial class HidBatteryProbe
    {
        /// <summary>
        /// Adds the first 16 bytes to a seed of 8 and subtracts the low byte of the sum from 0x55,
        /// wrapping. For the output-report payload 04 00 ... 00, the sum is 12 (0x0C) and the
        /// checksum is 0x49. Byte 15 is part of the sum, so the caller computes the checksum before
        /// writing it into that byte.
        /// </summary>
        private static byte ComputeChecksum(byte[] payload)
        {
            if (payload.Length < 16)
            {
                throw new ArgumentException($"{StringTable.Brr()}{16}{StringTable.adX()}", StringTable.BrS());
            }

            uint sum = 8;
            for (int index = 0; index < 16; index++)
            {
                sum += payload[index];
            }

            return (byte)((0x55 - (sum & 0xFF)) & 0xFF);
        }

        /// <summary>
        /// Sends the report the preferred way. If that fails, it logs the error code and tries the
        /// other HID call once, and the result is that of the second attempt. Each error code is
        /// read right after its call, because later calls can overwrite it.
        /// </summary>
        private static bool SendReport(nint handle, byte[] report, bool useFeature)
        {
            bool sent = useFeature
                ? HidSetFeature(handle, report, (uint)report.Length)
                : HidSetOutputReport(handle, report, (uint)report.Length);

            if (sent)
            {
                return true;
            }

            // The first error code is only logged before the fallback call.
            int firstError = Marshal.GetLastWin32Error();
            Logger.Info($"{StringTable.Brs()}{firstError}{StringTable.BrT()}", StringTable.Brt(), StringTable.BrP(), 228);

            sent = useFeature
                ? HidSetOutputReport(handle, report, (uint)report.Length)
                : HidSetFeature(handle, report, (uint)report.Length);

            if (!sent)
            {
                int secondError = Marshal.GetLastWin32Error();
                Logger.Info($"{StringTable.BrU()}{secondError}", StringTable.Brt(), StringTable.BrP(), 237);
            }

            return sent;
        }

        /// <summary>
        /// Returns the run of letters and digits after the first case-insensitive occurrence of
        /// marker. For a path containing the marker followed by "1a2b#", it returns "1a2b". An
        /// empty path, a missing marker, or no letter or digit after the marker all give the
        /// StringTable.Bru() value.
        /// </summary>
        private static string ExtractToken(string path, string marker)
        {
            if (string.IsNullOrEmpty(path))
            {
                return StringTable.Bru();
            }

            int start = path.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
            if (start < 0)
            {
                return StringTable.Bru();
            }

            start += marker.Length;
            int end = start;
            // Stops at the first character that is not a letter or digit, or at the end of the
            // path.
            while (end < path.Length && char.IsLetterOrDigit(path[end]))
            {
                end++;
            }

            if (end <= start)
            {
                return StringTable.Bru();
            }

            return path.Substring(start, end - start);
        }

        /// <summary>
        /// Compares prefix against buffer starting at offset, bounded by length (the byte count
        /// read) rather than the buffer size. With length 5, offset 1 and a 4-byte prefix, 5 &gt;=
        /// 1 + 4, so the bytes are compared. With length 4 it returns false.
        /// </summary>
        private static bool MatchesAt(byte[] buffer, int length, int offset, byte[] prefix)
        {
            if (offset < 0 || length < offset + prefix.Length)
            {
                return false;
            }

            for (int index = 0; index < prefix.Length; index++)
            {
                if (buffer[offset + index] != prefix[index])
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Count is clamped to 0..buffer.Length, so a larger or negative count never makes
        /// BitConverter throw.
        /// </summary>
        private static string ToHex(byte[] buffer, int count)
        {
            var length = Math.Max(0, Math.Min(buffer.Length, count));
            return BitConverter.ToString(buffer, 0, length).Replace(StringTable.uw(), StringTable.StringAt610());
        }

        /// <summary>
        /// Tries each known prefix at offset 0 and then at offset 1, in the order long, short,
        /// extended. The battery byte sits at index 8 after a match at 0 and at index 9 after a
        /// match at 1. The first match wins even if its index lies past length. In that case all
        /// outputs are reset and it returns false: a 9-byte read with the prefix at offset 1 needs
        /// index 9 and fails.
        /// </summary>
        private static bool TryLocateBatteryByte(byte[] buffer, int length, out int batteryIndex, out string layout, out byte batteryByte)
        {
            batteryIndex = -1;
            layout = string.Empty;
            batteryByte = 0;

            if (MatchesAt(buffer, length, 0, LongBatteryPrefix))
            {
                batteryIndex = 8;
                layout = StringTable.BrV();
            }
            else if (MatchesAt(buffer, length, 1, LongBatteryPrefix))
            {
                batteryIndex = 9;
                layout = StringTable.Brv();
            }
            else if (MatchesAt(buffer, length, 0, ShortBatteryPrefix))
            {
                batteryIndex = 8;
                layout = StringTable.BrW();
            }
            else if (MatchesAt(buffer, length, 1, ShortBatteryPrefix))
            {
                batteryIndex = 9;
                layout = StringTable.Brw();
            }
            else if (MatchesAt(buffer, length, 0, ExtendedBatteryPrefix))
            {
                batteryIndex = 8;
                layout = StringTable.BrX();
            }
            else if (MatchesAt(buffer, length, 1, ExtendedBatteryPrefix))
            {
                batteryIndex = 9;
                layout = StringTable.Brx();
            }

            if (batteryIndex < 0 || length <= batteryIndex)
            {
                batteryIndex = -1;
                layout = string.Empty;
                return false;
            }

            batteryByte = buffer[batteryIndex];
            return true;
        }

        /// <summary>
        /// Looks for StatusPrefix at offset 0 and then 1, needing at least offset + 5 bytes. The
        /// level follows the prefix and the ready byte follows the level, so 02 96 24 4B 01 yields
        /// 75, ready, offset 0. The first prefix match decides the result: a level above 100 or a
        /// ready byte other than 0 or 1 fails with an error without trying offset 1. With no match,
        /// the error carries up to 12 bytes as hex.
        /// </summary>
        private static bool TryParseStatusReport(byte[] buffer, int length, out int percentage, out bool ready, out int matchedOffset, out string error)
        {
            percentage = 0;
            ready = false;
            matchedOffset = -1;
            error = string.Empty;

            foreach (int offset in new[] { 0, 1 })
            {
                if (length > offset + 4 && MatchesAt(buffer, length, offset, StatusPrefix))
                {
                    int level = buffer[offset + 3];
                    if (level is < 0 or > 100)
                    {
                        error = $"{StringTable.aFc()}{level}{StringTable.aFA()}{offset}";
                        return false;
                    }

                    byte readyByte = buffer[offset + 4];
                    if (readyByte is not (0 or 1))
                    {
                        error = $"{StringTable.BrY()}{readyByte.ToString(StringTable.aBN())}{StringTable.aFA()}{offset}";
                        return false;
                    }

                    percentage = level;
                    ready = readyByte == 1;
                    matchedOffset = offset;
                    return true;
                }
            }

            error = StringTable.Bry() + ToHex(buffer, Math.Min(length, 12));
            return false;
        }

        /// <summary>
        /// Builds a 17-byte output report, made of ID 0x08 and a 16-byte payload whose last byte is
        /// the checksum. It writes the report through a short-lived Win32 handle, then reads
        /// replies from the HidSharp stream. attempts defaults to 3.
        /// </summary>
        private (int, bool, bool)? ReadViaOutputReport(int? attempts = null)
        {
            // A deadline that has already passed throws here, outside any try, so the
            // TimeoutException reaches ReadStatus and is logged there.
            NextReadTimeout(true);

            if (_device == null || _stream == null || string.IsNullOrEmpty(_devicePath))
            {
                Logger.Warn(StringTable.BrZ(), StringTable.Brz(), StringTable.BrP(), 404);
                return default;
            }

            byte[] payload = new byte[16];
            payload[0] = 0x04;
            payload[1] = 0x00;
            payload[2] = 0x00;
            byte checksum = ComputeChecksum(payload);
            payload[15] = checksum;

            byte[] report = new byte[17];
            // Byte 0 of the report is the report ID, so the payload is copied in from index 1.
            report[0] = 0x08;
            System.Array.Copy(payload, 0, report, 1, 16);

            // The write goes through HidD_SetOutputReport, which needs its own Win32 handle. The
            // finally below closes that handle right after the write, before any read from the
            // stream.
            var handle = CreateFile(_devicePath, GenericWrite | GenericRead, FileShareRead | FileShareWrite, 0, OpenExisting, 0, 0);
            if (handle == InvalidHandleValue || handle.ToInt32() == -1)
            {
                var openError = Marshal.GetLastWin32Error();
                Logger.Warn($"{StringTable.BSA()}{_displayName}{StringTable.BSa()}{openError}", StringTable.Brz(), StringTable.BrP(), 438);
                return default;
            }
            try
            {
                bool written;
                try
                {
                    // An expired deadline here is caught by the outer handler after the finally
                    // has closed the handle.
                    NextReadTimeout(true);
                    written = HidSetOutputReport(handle, report, (uint)report.Length);
                }
                finally
                {
                    CloseHandle(handle);
                }

                if (!written)
                {
                    var writeError = Marshal.GetLastWin32Error();
                    Logger.Warn($"{StringTable.BSB()}{_displayName}{StringTable.BSa()}{writeError}", StringTable.Brz(), StringTable.BrP(), 458);
                    return default;
                }

                int attemptCount = attempts ?? 3;
                for (int attempt = 0; attempt < attemptCount; attempt++)
                {
                    byte[] buffer = new byte[17];
                    try
                    {
                        // NextReadTimeout sits inside the try, so once the deadline passes, its
                        // TimeoutException is caught like a read timeout. The remaining attempts
                        // end the same way, which leads to the failure log and null.
                        _stream.ReadTimeout = NextReadTimeout();
                        int read = _stream.Read(buffer);
                        // A reply counts only if it has at least 9 bytes and the header bytes 08
                        // 04. The level is byte 6, and charging means byte 7 equals 1. Any other
                        // reply uses up an attempt.
                        if (read >= 9 && buffer[0] == 0x08 && buffer[1] == 0x04)
                        {
                            int level = buffer[6];
                            bool charging = buffer[7] == 0x01;
                            return (level, charging, false);
                        }
                    }
                    catch (TimeoutException)
                    {
                        continue;
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        Logger.Warn($"{StringTable.BSb()}{ex.Message}", StringTable.Brz(), StringTable.BrP(), 502);
                        break;
                    }
                }

                Logger.Warn($"{StringTable.BSC()}{attemptCount}{StringTable.BSc()}{_displayName}", StringTable.Brz(), StringTable.BrP(), 507);
                return default;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                Logger.Warn($"{StringTable.BSD()}{_displayName}{StringTable.VY()}{ex.Message}", StringTable.Brz(), StringTable.BrP(), 512);
                return default;
            }
        }

        /// <summary>
        /// Runs two TryQuery exchanges, level first and then charging. Both must succeed, and each
        /// opens its own handle for its request.
        /// </summary>
        private (int, bool, bool)? ReadViaFeatureQueries()
        {
            if (_device == null || _stream == null || string.IsNullOrEmpty(_devicePath))
            {
                return default;
            }

            if (!TryQuery<int>(ProductFilter.A(), ProductFilter.A, out int level))
            {
                return default;
            }

            if (!TryQuery<bool>(ProductFilter.a(), ProductFilter.A, out bool charging))
            {
                return default;
            }

            Logger.Info($"{StringTable.BSd()}{level}{StringTable.BSE()}{charging}", StringTable.BSe(), StringTable.BrP(), 537);
            return (level, charging, false);
        }

        /// <summary>
        /// Sends request as an output report over a short-lived Win32 handle, then reads up to
        /// three input reports from the stream. Each buffer and its byte count go to reader, and
        /// the first report reader accepts gives the result. The handle is closed before reading,
        /// and a deadline that expires before the write propagates out rather than returning false.
        /// </summary>
        private bool TryQuery<T>(byte[] request, ReportReader<T> reader, out T value)
        {
            value = default;
            NextReadTimeout(true);

            var handle = CreateFile(_devicePath, GenericWrite | GenericRead, FileShareRead | FileShareWrite, 0, OpenExisting, 0, 0);
            if (handle == InvalidHandleValue || handle.ToInt64() == -1)
            {
                Logger.Warn($"{StringTable.BSF()}{Marshal.GetLastWin32Error()}", StringTable.BSf(), StringTable.BrP(), 558);
                return false;
            }

            try
            {
                NextReadTimeout(true);

                if (!HidSetOutputReport(handle, request, (uint)request.Length))
                {
                    Logger.Warn($"{StringTable.BSG()}{Marshal.GetLastWin32Error()}{StringTable.BSg()}{ToHex(request, 8)}", StringTable.BSf(), StringTable.BrP(), 567);
                    return false;
                }
            }
            finally
            {
                CloseHandle(handle);
            }

            // Buffers are at least 64 bytes even when the device reports a smaller input length.
            int bufferSize = Math.Max(_device.GetMaxInputReportLength(), 64);
            for (int attempt = 0; attempt < 3; attempt++)
            {
                byte[] buffer = new byte[bufferSize];
                try
                {
                    _stream.ReadTimeout = NextReadTimeout();
                    int read = _stream.Read(buffer, 0, buffer.Length);
                    // If every attempt fails, value keeps whatever the last reader call left in
                    // it.
                    if (reader(buffer, read, out value))
                    {
                        return true;
                    }
                }
                catch (TimeoutException)
                {
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    Logger.Warn($"{StringTable.BSH()}{ex.Message}", StringTable.BSf(), StringTable.BrP(), 593);
                    break;
                }
            }

            return false;
        }

        /// <summary>
        /// Sends an 8-byte command as a feature report with report ID 0, logs path tokens and
        /// report sizes, then reads input reports and decodes a battery byte. attempts defaults to
        /// 3.
        /// </summary>
        private (int, bool, bool)? ReadViaFeatureReport(int? attempts = null)
        {
            NextReadTimeout(true);

            if (_device == null || _stream == null || string.IsNullOrEmpty(_devicePath))
            {
                Logger.Warn(StringTable.BSh(), StringTable.BSI(), StringTable.BrP(), 606);
                return default;
            }

            byte[] command = new byte[] { 0x82, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
            // The report holds the ID byte plus the command, so it is at least 9 bytes even when
            // the device reports a shorter feature length. The remaining bytes stay zero.
            int reportLength = Math.Max(_device.GetMaxFeatureReportLength(), command.Length + 1);
            byte[] report = new byte[reportLength];
            // Byte 0 is report ID 0, and the command starts at index 1.
            report[0] = 0x00;
            Array.Copy(command, 0, report, 1, command.Length);

            // The extracted tokens and the marker check feed only the log lines below.
            string firstToken = ExtractToken(_devicePath, StringTable.apQ());
            string secondToken = ExtractToken(_devicePath, StringTable.BSi());
            bool hasMarker = _devicePath.Contains(StringTable.BSJ(), StringComparison.OrdinalIgnoreCase);
            Logger.Info($"{StringTable.BSj()}{_displayName}{StringTable.BSK()}{_vendorId.ToString(StringTable.hW())}{StringTable.BIm()}{_productId.ToString(StringTable.hW())}", StringTable.BSI(), StringTable.BrP(), 623);
            Logger.Info($"{StringTable.BSk()}{firstToken}{StringTable.BSL()}{secondToken}{StringTable.BSl()}{(hasMarker ? StringTable.BSM() : StringTable.acq())}", StringTable.BSI(), StringTable.BrP(), 624);
            Logger.Info($"{StringTable.BSm()}{_device.GetMaxInputReportLength()}{StringTable.BSN()}{_device.GetMaxOutputReportLength()}{StringTable.BSn()}{_device.GetMaxFeatureReportLength()}", StringTable.BSI(), StringTable.BrP(), 625);
            Logger.Info(StringTable.BSO() + BitConverter.ToString(command).Replace(StringTable.uw(), StringTable.StringAt610()), StringTable.BSI(), StringTable.BrP(), 626);

            // The stream's SetFeature is tried first. If it throws, the same report is sent
            // through a Win32 handle with SendReport, which tries HidD_SetFeature and then
            // HidD_SetOutputReport.
            bool sent = false;
            try
            {
                // If the deadline has passed, this TimeoutException is caught below like a failed
                // send. The next check, before the handle is opened, then throws it out of the
                // method.
                NextReadTimeout(true);
                _stream.SetFeature(report);
                sent = true;
                Logger.Info(StringTable.BSo(), StringTable.BSI(), StringTable.BrP(), 635);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                Logger.Info(StringTable.BSP() + ex.Message, StringTable.BSI(), StringTable.BrP(), 639);
            }

            if (!sent)
            {
                NextReadTimeout(true);
                var handle = CreateFile(_devicePath, GenericWrite | GenericRead, FileShareRead | FileShareWrite, 0, OpenExisting, 0, 0);
                if (handle == InvalidHandleValue || handle.ToInt32() == -1)
                {
                    int openError = Marshal.GetLastWin32Error();
                    Logger.Info($"{StringTable.BSp()}{openError}", StringTable.BSI(), StringTable.BrP(), 657);
                    return default;
                }

                try
                {
                    NextReadTimeout(true);
                    sent = SendReport(handle, report, true);
                }
                finally
                {
                    CloseHandle(handle);
                }

                if (sent)
                {
                    Logger.Info(StringTable.BSQ(), StringTable.BSI(), StringTable.BrP(), 673);
                }
            }

            if (!sent)
            {
                Logger.Info(StringTable.BSq(), StringTable.BSI(), StringTable.BrP(), 679);
                return default;
            }

            // Buffers are at least 64 bytes regardless of the reported input length.
            int bufferSize = Math.Max(_device.GetMaxInputReportLength(), 64);
            int attemptCount = attempts ?? 3;
            for (int attempt = 0; attempt < attemptCount; attempt++)
            {
                byte[] buffer = new byte[bufferSize];
                try
                {
                    _stream.ReadTimeout = NextReadTimeout();
                    int read = _stream.Read(buffer);
                    // Reads of 8 bytes or fewer cannot reach the battery byte at index 8, so they
                    // are skipped.
                    if (read <= 8)
                    {
                        continue;
                    }

                    if (TryLocateBatteryByte(buffer, read, out int batteryIndex, out string layout, out byte batteryByte))
                    {
                        // Bit 7 is the charging flag and bits 0-6 are the level. For example, 0xC5
                        // gives 69% and charging, while 0x7F decodes to 127, which is rejected so
                        // the next read is tried.
                        bool charging = (batteryByte & 0x80) != 0;
                        int level = batteryByte & 0x7F;
                        if (level > 100)
                        {
                            Logger.Info($"{StringTable.BSR()}{batteryByte.ToString(StringTable.aBN())}{StringTable.afq()}{level}", StringTable.BSI(), StringTable.BrP(), 707);
                            continue;
                        }

                        string bits = Convert.ToString(batteryByte, 2).PadLeft(8, '0');
                        // The hex dump shows at most the first 20 bytes read.
                        string hex = BitConverter.ToString(buffer, 0, Math.Min(read, 20)).Replace(StringTable.uw(), StringTable.StringAt610());
                        Logger.Info($"{StringTable.BSr()}{layout}{StringTable.BSS()}{batteryIndex}{StringTable.BSs()}{batteryByte.ToString(StringTable.aBN())}{StringTable.aci()}{bits}{StringTable.BST()}{level}{StringTable.BSE()}{charging}", StringTable.BSI(), StringTable.BrP(), 713);
                        Logger.Info(StringTable.BSt() + hex + StringTable.pP(), StringTable.BSI(), StringTable.BrP(), 714);
                        return (level, charging, false);
                    }

                    string rawHex = BitConverter.ToString(buffer, 0, Math.Min(read, 20)).Replace(StringTable.uw(), StringTable.StringAt610());
                    Logger.Info($"{StringTable.BSU()}{read}{StringTable.aFs()}{rawHex}{StringTable.pP()}", StringTable.BSI(), StringTable.BrP(), 719);
                }
                catch (TimeoutException)
                {
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    Logger.Info(StringTable.BSu() + ex.Message, StringTable.BSI(), StringTable.BrP(), 727);
                    break;
                }
            }

            Logger.Info($"{StringTable.BSV()}{attemptCount}{StringTable.BSc()}{_displayName}", StringTable.BSI(), StringTable.BrP(), 732);
            return null;
        }

        /// <summary>
        /// Writes the request from ProductFilter.b() on the stream and reads up to three replies
        /// with a fixed 100 ms timeout, parsing each with TryParseStatusReport. The second result
        /// element is the ready flag. It does not call NextReadTimeout, so a deadline set by
        /// ProbeWithDeadline does not shorten it.
        /// </summary>
        private (int, bool, bool)? ReadViaRawReport()
        {
            if (_device == null || _stream == null)
            {
                Logger.Warn(StringTable.BSv(), StringTable.BSW(), StringTable.BrP(), 743);
                return default;
            }

            byte[] request = ProductFilter.b();
            var maxInput = _device.GetMaxInputReportLength();
            var maxOutput = _device.GetMaxOutputReportLength();
            var maxFeature = _device.GetMaxFeatureReportLength();
            Logger.Info($"{StringTable.BSw()}{_displayName}{StringTable.BSK()}{_vendorId.ToString(StringTable.hW())}{StringTable.BIm()}{_productId.ToString(StringTable.hW())}{StringTable.BSX()}{maxInput}{StringTable.BSN()}{maxOutput}{StringTable.BSn()}{maxFeature}{StringTable.BSx()}{_devicePath}", StringTable.BSW(), StringTable.BrP(), 752);
            Logger.Info($"{StringTable.BSY()}{request.Length}{StringTable.aFs()}{ToHex(request, request.Length)}", StringTable.BSW(), StringTable.BrP(), 753);

            try
            {
                _stream.Write(request);
                _stream.ReadTimeout = 100;
                int bufferSize = Math.Max(maxInput, 32);
                for (int attempt = 0; attempt < 3; attempt++)
                {
                    byte[] buffer = new byte[bufferSize];
                    try
                    {
                        int read = _stream.Read(buffer, 0, buffer.Length);
                        if (TryParseStatusReport(buffer, read, out int level, out bool ready, out int offset, out string error))
                        {
                            Logger.Info($"{StringTable.BSy()}{level}{StringTable.BSE()}{ready}{StringTable.aFA()}{offset}", StringTable.BSW(), StringTable.BrP(), 772);
                            return (level, ready, false);
                        }
                    }
                    catch (TimeoutException)
                    {
                        continue;
                    }
                }

                Logger.Warn($"{StringTable.BSZ()}{3}{StringTable.BSc()}{_displayName}", StringTable.BSW(), StringTable.BrP(), 784);
                return default;
            }
            catch (Exception ex)
            {
                Logger.Warn($"{StringTable.BSz()}{_displayName}{StringTable.VY()}{ex.Message}", StringTable.BSW(), StringTable.BrP(), 789);
                return default;
            }
        }

        /// <summary>
        /// Writes a 64-byte request beginning 04 00 00 1A. It accepts a reply of more than 8 bytes
        /// that starts with 04 and has 1A at index 3. The level is byte 8, and readings above 100
        /// are skipped.
        /// </summary>
        private (int, bool, bool)? ReadVendorReport()
        {
            if (_device == null || _stream == null)
            {
                Logger.Warn(StringTable.BsA(), StringTable.Bsa(), StringTable.BrP(), 801);
                return default;
            }

            byte[] request = new byte[64];
            request[0] = 0x04;
            request[1] = 0x00;
            request[2] = 0x00;
            request[3] = 0x1A;

            try
            {
                _stream.Write(request);
                _stream.ReadTimeout = 100;
                for (int attempt = 0; attempt < 3; attempt++)
                {
                    byte[] buffer = new byte[64];
                    try
                    {
                        int read = _stream.Read(buffer);
                        if (read > 8 && buffer[0] == 0x04 && buffer[3] == 0x1A)
                        {
                            int level = buffer[8];
                            if (level > 100)
                            {
                                continue;
                            }

                            // Only vendor 0x373B with product 0x1012 has its charging byte read,
                            // at index 9 and equal to 1. Every other device reports not charging.
                            bool reportsCharging = _vendorId == 0x373B && _productId == 0x1012;
                            bool charging = reportsCharging && read > 9 && buffer[9] == 0x01;
                            return (level, charging, false);
                        }
                    }
                    catch (TimeoutException)
                    {
                        continue;
                    }
                    catch (Exception ex)
                    {
                        Logger.Warn($"{StringTable.BsB()}{ex.Message}", StringTable.Bsa(), StringTable.BrP(), 861);
                        break;
                    }
                }

                Logger.Warn($"{StringTable.Bsb()}{3}{StringTable.BSc()}{_displayName}", StringTable.Bsa(), StringTable.BrP(), 866);
                return default;
            }
            catch (Exception ex)
            {
                Logger.Warn($"{StringTable.BsC()}{_displayName}{StringTable.VY()}{ex.Message}", StringTable.Bsa(), StringTable.BrP(), 871);
                return default;
            }
        }

        /// <summary>
        /// Writes the request from ProductFilter.B(). It takes level and charging from the first of
        /// up to three replies for which the ProductFilter.A overload returns true.
        /// </summary>
        private (int, bool, bool)? ReadLegacyReport()
        {
            if (_device == null || _stream == null)
            {
                Logger.Warn(StringTable.Bsc(), StringTable.BsD(), StringTable.BrP(), 883);
                return default;
            }

            byte[] request = ProductFilter.B();
            try
            {
                _stream.Write(request);
                _stream.ReadTimeout = 100;
                for (int attempt = 0; attempt < 3; attempt++)
                {
                    byte[] buffer = new byte[64];
                    try
                    {
                        int read = _stream.Read(buffer);
                        if (ProductFilter.A(buffer, read, out int level, out bool charging))
                        {
                            Logger.Info($"{StringTable.Bsd()}{_displayName}{StringTable.BsE()}{level}{StringTable.BSE()}{charging}{StringTable.Bse()}", StringTable.BsD(), StringTable.BrP(), 905);
                            return (level, charging, false);
                        }
                    }
                    catch (TimeoutException)
                    {
                        continue;
                    }
                }

                Logger.Warn($"{StringTable.BsF()}{3}{StringTable.Bsf()}{_displayName}", StringTable.BsD(), StringTable.BrP(), 915);
                return default;
            }
            catch (Exception ex)
            {
                Logger.Warn($"{StringTable.BsG()}{_displayName}{StringTable.VY()}{ex.Message}", StringTable.BsD(), StringTable.BrP(), 920);
                return default;
            }
        }

        /// <summary>
        /// Checks offsets 0 and 1 for bytes equal to 1 at offset + 4 and offset + 6, with the level
        /// at offset + 1. For example, 00 50 00 00 01 00 01 yields 80 at offset 0. Bounds use the
        /// whole buffer length, and the first offset whose marker bytes match decides success or
        /// failure.
        /// </summary>
        private static bool TryParseFeatureBlock(byte[] buffer, out int percentage, out int matchedOffset, out string error)
        {
            percentage = 0;
            matchedOffset = -1;
            error = string.Empty;

            foreach (int offset in new[] { 0, 1 })
            {
                if (buffer.Length > offset + 6 && buffer[offset + 4] == 0x01 && buffer[offset + 6] == 0x01)
                {
                    int level = buffer[offset + 1];
                    if (level is < 0 or > 100)
                    {
                        error = $"{StringTable.aFc()}{level}{StringTable.aFA()}{offset}";
                        return false;
                    }

                    percentage = level;
                    matchedOffset = offset;
                    return true;
                }
            }

            error = StringTable.Bsg() + ToHex(buffer, 8);
            return false;
        }

        /// <summary>
        /// Needs a feature report length of at least 64. It sends one request feature report, then
        /// polls GetFeature every 50 ms for up to 3 seconds until TryParseFeatureBlock accepts a
        /// response. The result never reports charging.
        /// </summary>
        private (int, bool, bool)? ReadFeaturePolling()
        {
            if (_device == null || _stream == null)
            {
                Logger.Warn(StringTable.BsH(), StringTable.Bsh(), StringTable.BrP(), 968);
                return default;
            }

            int featureLength = _device.GetMaxFeatureReportLength();
            if (featureLength < 64)
            {
                Logger.Warn($"{StringTable.BsI()}{featureLength}{StringTable.Wt()}{_devicePath}", StringTable.Bsh(), StringTable.BrP(), 975);
                return default;
            }

            try
            {
                _stream.ReadTimeout = 250;
                // The request and response buffers are sized to the device's feature report
                // length.
                byte[] request = ProductFilter.A(featureLength);
                _stream.SetFeature(request);

                var stopwatch = new System.Diagnostics.Stopwatch();
                stopwatch.Start();
                int attempt = 0;
                while (stopwatch.ElapsedMilliseconds < 3000)
                {
                    attempt++;
                    byte[] response = ProductFilter.a(featureLength);
                    _stream.GetFeature(response);
                    if (TryParseFeatureBlock(response, out int level, out _, out _))
                    {
                        return (level, false, false);
                    }

                    // The sleep is skipped once the 3-second window has closed, so the loop exits
                    // without an extra wait.
                    if (stopwatch.ElapsedMilliseconds < 3000)
                    {
                        Thread.Sleep(50);
                    }
                }

                Logger.Warn($"{StringTable.Bsi()}{3000}{StringTable.BsJ()}{_displayName}", StringTable.Bsh(), StringTable.BrP(), 1010);
                return default;
            }
            catch (Exception ex)
            {
                Logger.Warn($"{StringTable.Bsj()}{_displayName}{StringTable.VY()}{ex.Message}", StringTable.Bsh(), StringTable.BrP(), 1015);
                return default;
            }
        }

        /// <summary>
        /// Writes the DeviceProtocol4 query packet and keeps reading 20-byte reports for up to 600
        /// ms, with each read waiting at most 150 ms. A reply needs the header 13 4A. Byte 5 is the
        /// level, and byte 6 equal to 0x10 means charging. A level over 100 is ignored and reading
        /// continues.
        /// </summary>
        private (int, bool, bool)? ReadProtocol4()
        {
            if (_device == null || _stream == null)
            {
                Logger.Warn(StringTable.BsK(), StringTable.Bsk(), StringTable.BrP(), 1028);
                return default;
            }

            byte[] request = global::DeviceProtocol2.DeviceProtocol4.BuildQueryPacket();
            try
            {
                _stream.ReadTimeout = 150;
                _stream.Write(request);
                var stopwatch = new System.Diagnostics.Stopwatch();
                stopwatch.Start();
                int attempt = 0;
                while (stopwatch.ElapsedMilliseconds < 600)
                {
                    attempt++;
                    byte[] buffer = new byte[20];
                    try
                    {
                        int read = _stream.Read(buffer, 0, buffer.Length);
                        // Short reads are skipped, and the stopwatch still bounds the loop.
                        if (read < 20)
                        {
                            continue;
                        }

                        if (buffer[0] == 0x13 && buffer[1] == 0x4A)
                        {
                            int level = buffer[5];
                            byte state = buffer[6];
                            bool charging = state == 0x10;
                            if (level is >= 0 and <= 100)
                            {
                                return (level, charging, false);
                            }
                        }
                    }
                    catch (TimeoutException)
                    {
                        continue;
                    }
                    catch (Exception ex)
                    {
                        Logger.Warn($"{StringTable.BsL()}{ex.Message}", StringTable.Bsk(), StringTable.BrP(), 1084);
                        break;
                    }
                }

                Logger.Warn($"{StringTable.Bsl()}{600}{StringTable.BsJ()}{_displayName}", StringTable.Bsk(), StringTable.BrP(), 1089);
                return default;
            }
            catch (Exception ex)
            {
                Logger.Warn($"{StringTable.BsM()}{_displayName}{StringTable.VY()}{ex.Message}", StringTable.Bsk(), StringTable.BrP(), 1094);
                return default;
            }
        }

        /// <summary>
        /// Dispatches on the device kind to one read strategy and returns its result. It returns
        /// null for a disposed probe, for an unhandled kind (StandardAlt, Extra, ExtraAlt, Fourth,
        /// FourthAlt, Fifth), or for any exception other than cancellation, which is logged. A
        /// TimeoutException from an elapsed deadline can end up here as a logged failure.
        /// </summary>
        public (int, bool, bool)? ReadStatus()
        {
            if (_stream == null || _device == null)
            {
                return default;
            }

            try
            {
                switch (_kind)
                {
                    case DeviceKind.TertiaryAlt:
                        return ReadViaFeatureQueries();
                    case DeviceKind.Primary:
                        // Primary devices from vendor 0x373B try one output-report read, then two
                        // feature-report reads. Other primary devices use the output report with
                        // the default three attempts.
                        if (_vendorId == 0x373B)
                        {
                            Logger.Info(StringTable.Bsm() + _displayName + StringTable.BsN(), StringTable.aFq(), StringTable.BrP(), 1118);
                            var phaseOne = ReadViaOutputReport(1);
                            if (phaseOne.HasValue)
                            {
                                return phaseOne;
                            }

                            Logger.Info(StringTable.Bsn() + _displayName, StringTable.aFq(), StringTable.BrP(), 1126);
                            var phaseTwo = ReadViaFeatureReport(2);
                            if (phaseTwo.HasValue)
                            {
                                return phaseTwo;
                            }

                            return default;
                        }

                        return ReadViaOutputReport(null);
                    case DeviceKind.Standard:
                        return ReadLegacyReport();
                    case DeviceKind.PrimaryAlt:
                        return ReadVendorReport();
                    case DeviceKind.Secondary:
                        return ReadProtocol4();
                    case DeviceKind.SecondaryAlt:
                        return ReadFeaturePolling();
                    case DeviceKind.Tertiary:
                        return ReadViaRawReport();
                    default:
                        return default;
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                Logger.Warn(StringTable.BsO() + _displayName + StringTable.VY() + ex.Message, StringTable.aFq(), StringTable.BrP(), 1163);
                return default;
            }
        }

        /// <summary>
        /// Repeat calls return early. Clearing the stream and device makes ReadStatus return null
        /// afterwards, and the read strategies' null checks fail the same way.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _stream?.Close();
            _stream = null;
            _device = null;
            _disposed = true;
        }
    }
}
