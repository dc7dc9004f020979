/*
 * Bounds a probe's device I/O by a deadline and a cancellation token, and declares the Win32 calls
 * used for report writes. ProbeWithDeadline stores both in fields, runs ReadStatus and then resets
 * them. While they are set, NextReadTimeout turns an elapsed deadline into a TimeoutException and
 * caps each read at 100 ms.
 */
using System;
using System.Runtime.InteropServices;
using HidSharp;
using EasyBluetooth.Services;
using Localization;

namespace DeviceCatalog
{
    public sealed partial class HidBatteryProbe
    {
        #region P/Invoke declarations
        private const uint GenericWrite = 0x40000000; // GENERIC_WRITE
        private const uint GenericRead = 0x80000000; // GENERIC_READ
        private const uint FileShareRead = 1; // FILE_SHARE_READ
        private const uint FileShareWrite = 2; // FILE_SHARE_WRITE
        private const uint OpenExisting = 3; // OPEN_EXISTING
        private const nint InvalidHandleValue = -1;

        /// <summary>
        /// SetLastError lets callers read the failure code with Marshal.GetLastWin32Error after a
        /// false return.
        /// </summary>
        [DllImport("hid.dll", EntryPoint = "HidD_SetOutputReport", SetLastError = true)]
        private static extern bool HidSetOutputReport(nint handle, byte[] report, uint length);

        [DllImport("hid.dll", EntryPoint = "HidD_SetFeature", SetLastError = true)]
        private static extern bool HidSetFeature(nint handle, byte[] report, uint length);

        [DllImport("kernel32.dll", EntryPoint = "CreateFile", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern nint CreateFile(string fileName, uint desiredAccess, uint shareMode, nint securityAttributes, uint creationDisposition, uint flagsAndAttributes, nint templateFile);

        [DllImport("kernel32.dll", EntryPoint = "CloseHandle", SetLastError = true)]
        private static extern bool CloseHandle(nint handle);
        #endregion

        #region Helpers
        /// <summary>
        /// Without a deadline it returns 100 and checks nothing else. Otherwise it checks
        /// cancellation, optionally runs the pause gate check, and returns the time left capped at
        /// 100: 40 ms left gives 40, and no time left throws TimeoutException.
        /// </summary>
        private int NextReadTimeout(bool checkPause = false)
        {
            if (_deadline == long.MaxValue) return 100;

            _cancellationToken.ThrowIfCancellationRequested();
            if (checkPause)
            {
                global::Core.PauseGate.ThrowIfDisallowed();
            }

            long remaining = _deadline - Environment.TickCount64;
            if (remaining <= 0)
            {
                throw new TimeoutException(StringTable.Brn());
            }

            return (int)Math.Min(100, remaining);
        }

        internal (int, bool, bool)? ProbeWithDeadline(int timeoutMs, System.Threading.CancellationToken cancellationToken)
        {
            // A zero or negative timeout still gets a 1 ms deadline. The finally block restores
            // the no-deadline state, so later plain ReadStatus calls are not cut short by an
            // expired deadline.
            _deadline = Environment.TickCount64 + Math.Max(1, timeoutMs);
            _cancellationToken = cancellationToken;
            try
            {
                return ReadStatus();
            }
            finally
            {
                _deadline = long.MaxValue;
                _cancellationToken = default;
            }
        }
        #endregion
    }
}
