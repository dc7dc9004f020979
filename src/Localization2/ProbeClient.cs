/*
 * Reads or changes one device setting through an IByteProcessor transport and wraps the outcome in
 * a ProbeResult. For SessionKind.Both the value is sent as a lighting report and confirmed by its
 * echo in the reply. For other kinds the current state is fetched and the chosen field is read.
 * When a new value differs, the modified state is written, and both the acknowledgement and a
 * fresh read must match it. Once a request has been sent, a failure yields an Unconfirmed result
 * rather than a plain error, because the write may have reached the device.
 */
using System;

namespace Localization2
{
/// <summary>Outcome of a status request or setting write: either a confirmed value, a refusal, or a timeout/error.</summary>
internal sealed record ProbeResult(bool Success, int? Value, bool Unconfirmed, string Message);
internal sealed class ProbeClient
{
    private IByteProcessor _transport;
    public ProbeClient(IByteProcessor transport)
    {
        _transport = transport;
    }

    /// <summary>
    /// The value must pass IsValidSettingValue for the kind, and Both requires a value. For other
    /// kinds, a call without a value only reports the current setting.
    /// </summary>
    public ProbeResult RequestStatus(SessionKind kind, int? value, System.Threading.CancellationToken cancellationToken)
    {
        if (value.HasValue && !DeviceProtocol4.IsValidSettingValue(kind, value.Value))
        {
            return new ProbeResult(false, default(int?), false, Localization.StringTable.Buo());
        }
        if (kind == SessionKind.Both && !value.HasValue)
        {
            return new ProbeResult(false, default(int?), false, Localization.StringTable.BuP());
        }
        // This is set just before each send, so the final catch can tell a failure before anything
        // was sent from one that may have left the device changed.
        bool sent = false;
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (kind == SessionKind.Both)
            {
                byte[] request = DeviceProtocol4.BuildLightingReport(value.Value);
                sent = true;
                byte[] reply = _transport.Transform(request, 33, cancellationToken);
                // Besides passing validation with ids on report 33, byte 10 of the reply must
                // equal the requested value.
                if (!DeviceProtocol4.TryValidateResponse(reply, true, (byte)33, out byte[] payload, out string error) || reply[10] != value.Value)
                {
                    return UnconfirmedResult();
                }
                return new ProbeResult(true, value, false, Localization.StringTable.Bup() + DeviceProtocol4.LightingNames[value.Value]);
            }
            byte[] state = _transport.Transform(DeviceProtocol4.BuildInitReport(), 14, cancellationToken);
            if (!DeviceProtocol4.TryParseState(state, out int first, out int second, out string parseError))
            {
                return new ProbeResult(false, default(int?), false, Localization.StringTable.BuQ() + parseError);
            }
            // Read maps to the first parsed field, and any other kind maps to the second.
            int current = ((kind == SessionKind.Read) ? first : second);
            if (!value.HasValue)
            {
                return new ProbeResult(true, current, false, ((kind == SessionKind.Read) ? $"{Localization.StringTable.Bur()}{current}" : $"{Localization.StringTable.Buq()}{current}{Localization.StringTable.BuR()}"));
            }
            byte[] updated = DeviceProtocol4.ApplySetting(state, kind, value.Value);
            // Bytes from index 5 onward are compared. If ApplySetting changed none of them, the
            // device already holds the value and nothing is written.
            if (state.AsSpan(5).SequenceEqual(updated.AsSpan(5)))
            {
                return new ProbeResult(true, current, false, ((kind == SessionKind.Read) ? $"{Localization.StringTable.Bur()}{current}" : $"{Localization.StringTable.Buq()}{current}{Localization.StringTable.BuR()}"));
            }
            cancellationToken.ThrowIfCancellationRequested();

            sent = true;
            byte[] ack = _transport.Transform(updated, 15, cancellationToken);
            if (!DeviceProtocol4.StatesMatch(ack, updated, kind))
            {
                return UnconfirmedResult();
            }
            // A second state read checks that the change is present on the device, not only that
            // the acknowledgement echoed it.
            byte[] confirmed = _transport.Transform(DeviceProtocol4.BuildInitReport(), 14, cancellationToken);
            if (!DeviceProtocol4.StatesMatch(confirmed, updated, kind))
            {
                return UnconfirmedResult();
            }
            return new ProbeResult(true, value, false, ((kind == SessionKind.Read) ? $"{Localization.StringTable.BuT()}{value}{Localization.StringTable.But()}{updated[12]}{Localization.StringTable.BuU()}" : $"{Localization.StringTable.BuS()}{value}{Localization.StringTable.Bus()}"));
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so callers see it instead of an error result.
            throw;
        }
        catch (Exception)
        {
            return sent ? UnconfirmedResult() : new ProbeResult(false, default(int?), false, Localization.StringTable.Buu());
        }
    }

    private static ProbeResult UnconfirmedResult()
    {
        return new ProbeResult(false, default(int?), true, Localization.StringTable.BuV());
    }
}
}
