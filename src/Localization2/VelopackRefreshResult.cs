/*
 * Holds helpers for entitlement status text, package detection and small rule tables.
 * StatusFormatter builds diagnostic strings from dates, exceptions and product entitlements.
 * PackageDetector probes once, through a native call, whether the process runs with a package
 * identity and maps that to a channel value. LicenseRules maps flag combinations to connection
 * kinds and report-kind selections.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Localization;

namespace Localization2
{
    public static class StatusFormatter
    {
        /// <summary>
        /// Null and years past 2200 each get their own fixed text instead of a formatted date;
        /// other dates use the invariant culture.
        /// </summary>
        public static string FormatNullableDate(DateTime? value)
        {
            if (value.HasValue && value.Value.Year <= 2200)
            {
                return value.Value.ToString(StringTable.beU(), global::System.Globalization.CultureInfo.InvariantCulture);
            }

            return value.HasValue ? StringTable.beY() : StringTable.bey();
        }

    /// <summary>
    /// Produces the type name, the formatted HResult and the stack as declaring-type/method pairs;
    /// when no frames are available the stack part is empty.
    /// </summary>
    public static string FormatException(System.Exception exception)
    {
        return StringTable.Zp() + exception.GetType().Name + StringTable.LH() + exception.HResult.ToString(StringTable.StringAt653()) + StringTable.beZ() + string.Join(StringTable.bez(), new global::System.Diagnostics.StackTrace(exception, false).GetFrames()?.Select((global::System.Diagnostics.StackFrame frame) => frame.GetMethod()?.DeclaringType?.Name + StringTable.Lk() + frame.GetMethod()?.Name) ?? global::System.Linq.Enumerable.Empty<string>());
    }

    /// <summary>
    /// The elapsed-hours part is now minus LastVerifiedAtUtc, and a fixed placeholder is used when
    /// there is no verification time.
    /// </summary>
    public static string FormatVerification(ProductEntitlement entitlement, DateTimeOffset now)
        {
            return StringTable.bFA() + entitlement.Verification + StringTable.bFa() + entitlement.IsActive(now) + StringTable.bFB() + FormatNullableDate(entitlement.ExpireAtBeijing) + StringTable.VY() + StringTable.bFb() + (entitlement.LastVerifiedAtUtc?.ToUniversalTime().ToString(StringTable.WH()) ?? StringTable.bey()) + StringTable.VY() + StringTable.bFC() + (((TimeSpan?)(entitlement.LastVerifiedAtUtc != null ? now - entitlement.LastVerifiedAtUtc.Value : null))?.TotalHours.ToString(StringTable.mH(), global::System.Globalization.CultureInfo.InvariantCulture) ?? StringTable.bey()) + StringTable.mC() + (entitlement.FailureReason ?? StringTable.Lb());
        }
    }

    public static class PackageDetector
    {
        /// <summary>
        /// Unpackaged processes get Full and packaged ones get Low.
        /// </summary>
        public static BatteryState GetChannel()
        {
            if (!IsPackaged())
            {
                return BatteryState.Full;
            }

            return BatteryState.Low;
        }

        public static bool IsPackaged()
        {
            // Detection runs at most once per process through the Lazy; later calls return the
            // cached result.
            return isPackaged.Value;
        }

        [DllImport("kernel32.dll", EntryPoint = "GetCurrentPackageFullName", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int GetCurrentPackageFullName(ref int packageFullNameLength, StringBuilder packageFullName);

        /// <summary>
        /// Calling with a zero length and no buffer is enough to learn whether any package name
        /// exists.
        /// </summary>
        private static bool DetectPackaged()
        {
            try
            {
                var length = 0;
                var result = GetCurrentPackageFullName(ref length, null);
                if (result == AppModelErrorNoPackage)
                {
                    return false;
                }

                // Insufficient buffer means a package name exists but did not fit, so the process
                // is packaged.
                if (result == ErrorInsufficientBuffer || result == 0)
                {
                    return true;
                }

                // For any other result, reading Package.Current decides: it returning means
                // packaged, and an exception falls to the catch and counts as unpackaged.
                _ = global::Windows.ApplicationModel.Package.Current;
                return true;
            }
            catch
            {
                return false;
            }
        }

        private static readonly Lazy<bool> isPackaged = new Lazy<bool>(DetectPackaged);

        private const int AppModelErrorNoPackage = 15700;

        private const int ErrorInsufficientBuffer = 122;
    }

    public static class LicenseRules
    {
        /// <summary>
        /// Checked in order: a count below 1 always gives Alpha; otherwise the override flag or
        /// both flags being false give Beta. For example, count 2, firstFlag true, no override
        /// gives Gamma.
        /// </summary>
        public static ConnectionKind ResolveState(int count, bool firstFlag, bool secondFlag, bool overrideFlag)
        {
            if (count < 1)
            {
                return ConnectionKind.Alpha;
            }

            if (overrideFlag)
            {
                return ConnectionKind.Beta;
            }

            if (!firstFlag && !secondFlag)
            {
                return ConnectionKind.Beta;
            }

            return ConnectionKind.Gamma;
        }

        /// <summary>
        /// Requires enabled and a positive count. Feature needs all three flags clear, Input needs
        /// only inputFlag set, and Output needs only outputFlag set; any other kind is false.
        /// </summary>
        public static bool MatchesTier(bool enabled, int count, bool outputFlag, bool inputFlag, bool extraFlag, ReportKind kind)
        {
            if (!enabled || count < 1)
            {
                return false;
            }

            return kind switch
            {
                ReportKind.Feature => !outputFlag && !inputFlag && !extraFlag,
                ReportKind.Input => !extraFlag && !outputFlag && inputFlag,
                ReportKind.Output => !extraFlag && outputFlag && !inputFlag,
                _ => false,
            };
        }

        /// <summary>
        /// Returns the value paired with the given kind; an unlisted kind yields false.
        /// </summary>
        public static bool SelectByTier(bool inputValue, bool outputValue, bool featureValue, ReportKind kind)
        {
            return kind switch
            {
                ReportKind.Input => inputValue,
                ReportKind.Output => outputValue,
                ReportKind.Feature => featureValue,
                _ => false,
            };
        }
    }
}
