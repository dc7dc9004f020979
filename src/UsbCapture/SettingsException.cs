/*
 * Exception that pairs a SettingsBackupError code with its message, so handlers can branch on
 * Error rather than on message text.
 */
using System;

namespace UsbCapture
{
    internal sealed class SettingsException : Exception
    {
        public SettingsException(SettingsBackupError error, string message, Exception? innerException = null)
            : base(message, innerException)
        {
            Error = error;
        }

        public SettingsBackupError Error { get; }
    }
}
