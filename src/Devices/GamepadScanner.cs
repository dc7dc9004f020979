/*
 * Lists the raw game controllers that Windows.Gaming.Input reports, keeps those whose vendor and
 * product IDs ProtocolHelper accepts as candidates, and wraps each one that also yields a Gamepad
 * in a GamepadInfo. Failures are turned into text notes returned through diagnostics rather than
 * thrown. Results are de-duplicated and sorted by PhysicalKey. PulseGamepad takes a scanned
 * GamepadInfo and plays ProtocolHelper's handshake sequence on its motors, reporting a device
 * failure as false plus detail and letting cancellation propagate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using Localization;
using UsbCapture;
using Windows.Gaming.Input;

namespace Devices;

internal static class GamepadScanner
{
    /// <summary>
    /// Diagnostics is assigned even when enumeration itself throws; in that case the returned list
    /// holds whatever devices were collected before the failure.
    /// </summary>
    public static IReadOnlyList<GamepadInfo> ScanGamepads(out IReadOnlyList<string> diagnostics)
    {
        List<GamepadInfo> devices = [];
        List<string> notes = [];

        try
        {
            // The snapshot gives the count note and the loop the same set of controllers.
            IReadOnlyList<RawGameController> rawControllers = RawGameController.RawGameControllers.ToList();
            notes.Add($"{StringTable.BeR()}{rawControllers.Count}");

            foreach (RawGameController raw in rawControllers)
            {
                ushort vendorId;
                ushort productId;
                string nonRoamableId;
                string displayName;

                // Reading hardware properties can throw for a single controller; that controller
                // is noted and skipped while the scan continues, and null IDs or names become
                // empty strings.
                try
                {
                    vendorId = raw.HardwareVendorId;
                    productId = raw.HardwareProductId;
                    nonRoamableId = raw.NonRoamableId ?? string.Empty;
                    displayName = raw.DisplayName ?? string.Empty;
                }
                catch (Exception ex)
                {
                    notes.Add(StringTable.Ber() + FormatException(ex));
                    continue;
                }

                // Non-candidate controllers are skipped without a note.
                if (!ProtocolHelper.IsCandidateDevice(vendorId, productId))
                {
                    continue;
                }

                try
                {
                    var gamepad = Gamepad.FromGameController(raw);
                    // A controller that cannot be viewed as a Gamepad is noted but not added.
                    if (gamepad is null)
                    {
                        notes.Add($"{StringTable.BeS()}{vendorId.ToString(StringTable.hW())}{StringTable.aWE()}{productId.ToString(StringTable.hW())}{StringTable.Bes()}{nonRoamableId}");
                        continue;
                    }

                    var device = new GamepadInfo(raw, gamepad, vendorId, productId, nonRoamableId, displayName);
                    devices.Add(device);

                    notes.Add(StringTable.BeT() + device.Summarize());
                }
                catch (Exception ex)
                {
                    // Because the device is added before Summarize runs, a failure inside
                    // Summarize leaves the device in the list alongside this error note.
                    notes.Add($"{StringTable.Bet()}{vendorId.ToString(StringTable.hW())}{StringTable.aWE()}{productId.ToString(StringTable.hW())}{StringTable.Bes()}{nonRoamableId}{StringTable.RI()}{FormatException(ex)}");
                }
            }
        }
        catch (Exception ex)
        {
            notes.Add(StringTable.BeU() + FormatException(ex));
        }

        diagnostics = notes;

        // Entries whose keys differ only in letter case collapse to the first one in enumeration
        // order; the survivors are then sorted case-insensitively.
        return devices
            .GroupBy(static device => device.PhysicalKey, StringComparer.OrdinalIgnoreCase)
            .Select(static group => group.First())
            .OrderBy(static device => device.PhysicalKey, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Returns true once every step has been applied, and also when the sequence is empty because
    /// the loop never runs.
    /// </summary>
    public static bool PulseGamepad(GamepadInfo device, CancellationToken cancellationToken, out string detail)
    {
        detail = string.Empty;

        try
        {
            IReadOnlyList<(byte Left, byte Right)> steps = ProtocolHelper.GetHandshakeSequence();
            for (var index = 0; index < steps.Count; index++)
            {
                cancellationToken.ThrowIfCancellationRequested();

                (byte left, byte right) = steps[index];
                // Each byte intensity is scaled to the 0.0–1.0 range, so 255 gives 1.0 and 128
                // gives about 0.502; trigger motors are held at zero.
                device.Gamepad.Vibration = new GamepadVibration
                {
                    LeftMotor = left / 255.0,
                    RightMotor = right / 255.0,
                    LeftTrigger = 0.0,
                    RightTrigger = 0.0,
                };

                // Pauses 15 ms between steps but not after the last; WaitOne returns true when
                // cancellation is signalled during the pause, which aborts the sequence
                // immediately.
                if (index + 1 < steps.Count && cancellationToken.WaitHandle.WaitOne(15))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                }
            }

            return true;
        }
        catch (OperationCanceledException)
        {
            // Rethrown so callers can tell cancellation apart from a device failure, which the
            // next handler reports as false.
            throw;
        }
        catch (Exception ex)
        {
            detail = FormatException(ex);
            return false;
        }
    }

    /// <summary>
    /// Joins the exception's type name and message with a separator from StringTable.
    /// </summary>
    private static string FormatException(Exception ex)
    {
        return ex.GetType().Name + StringTable.Pz() + ex.Message;
    }

    internal readonly record struct GamepadInfo
    {
        public GamepadInfo(
            RawGameController RawController,
            Gamepad Gamepad,
            ushort VendorId,
            ushort ProductId,
            string? NonRoamableId,
            string? NativeDisplayName)
        {
            this.RawController = RawController;
            this.Gamepad = Gamepad;
            this.VendorId = VendorId;
            this.ProductId = ProductId;
            this.NonRoamableId = NonRoamableId;
            this.NativeDisplayName = NativeDisplayName;
        }

        public RawGameController RawController { get; init; }

        public Gamepad Gamepad { get; init; }

        public ushort VendorId { get; init; }

        public ushort ProductId { get; init; }

        public string? NonRoamableId { get; init; }

        public string? NativeDisplayName { get; init; }

        /// <summary>
        /// Prefers NonRoamableId; when it is null or whitespace, hex vendor ID, hex product ID and
        /// the native name are joined instead, so two identical controllers with the same name and
        /// no ID share a key and the scan keeps only one.
        /// </summary>
        public string PhysicalKey
        {
            get
            {
                string? keySource = string.IsNullOrWhiteSpace(NonRoamableId)
                    ? $"{VendorId.ToString(StringTable.hW())}{StringTable.VO()}{ProductId.ToString(StringTable.hW())}{StringTable.VO()}{NativeDisplayName}"
                    : NonRoamableId;
                // Lower-casing keeps the key consistent with the case-insensitive grouping and
                // ordering in ScanGamepads.
                return (StringTable.Cfb() + keySource).ToLowerInvariant();
            }
        }

        /// <summary>
        /// Depends only on VendorId and a fixed argument, not on ProductId or the controller's own
        /// IDs.
        /// </summary>
        public string DeviceId => BatteryTextFormatter.FormatDeviceStatus(StringTable.CFw(), VendorId, 4264);

        /// <summary>
        /// Always returns the same StringTable text, regardless of NativeDisplayName.
        /// </summary>
        public string DisplayName => StringTable.TQ();

        public string Summarize() =>
            $"{StringTable.CFX()}{VendorId.ToString(StringTable.hW())}{StringTable.aWE()}{ProductId.ToString(StringTable.hW())}{StringTable.Bes()}{NonRoamableId}{StringTable.CfC()}{NativeDisplayName}{StringTable.BIN()}{PhysicalKey}{StringTable.HK()}{DeviceId}";

        /// <summary>
        /// Output is a prefix, the member list, a space and a closing brace.
        /// </summary>
        public override string ToString()
        {
            var builder = new System.Text.StringBuilder();
            builder.Append(StringTable.Cfc());
            builder.Append(StringTable.RE());
            if (PrintMembers(builder))
            {
                builder.Append(' ');
            }

            builder.Append('}');
            return builder.ToString();
        }

        /// <summary>
        /// Always returns true, so ToString always appends the space before the brace.
        /// </summary>
        private bool PrintMembers(System.Text.StringBuilder builder)
        {
            builder.Append(StringTable.CfD());
            builder.Append(RawController);
            builder.Append(StringTable.Cfd());
            builder.Append(Gamepad);
            builder.Append(StringTable.afg());
            builder.Append(VendorId.ToString());
            builder.Append(StringTable.aEI());
            builder.Append(ProductId.ToString());
            builder.Append(StringTable.CfE());
            builder.Append(NonRoamableId);
            builder.Append(StringTable.Cfe());
            builder.Append(NativeDisplayName);
            builder.Append(StringTable.aKs());
            builder.Append(PhysicalKey);
            builder.Append(StringTable.akD());
            builder.Append(DeviceId);
            builder.Append(StringTable.afE());
            builder.Append(DisplayName);
            return true;
        }

        /// <summary>
        /// Yields only the six constructor values in constructor order; derived properties such as
        /// PhysicalKey are not included.
        /// </summary>
        public void Deconstruct(out RawGameController RawController, out Gamepad Gamepad, out ushort VendorId, out ushort ProductId, out string? NonRoamableId, out string? NativeDisplayName)
        {
            RawController = this.RawController;
            Gamepad = this.Gamepad;
            VendorId = this.VendorId;
            ProductId = this.ProductId;
            NonRoamableId = this.NonRoamableId;
            NativeDisplayName = this.NativeDisplayName;
        }
    }
}
