using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using EasyBluetooth.Services;
using HidSharp;
using Localization2;

namespace BluetoothPlugins;

/// <summary>
/// The receiver transport MouseFeatureProvider hands to ProbeClient for one command session: it
/// writes each 64-byte request and returns the reply to that command, without report id. The
/// collection that answered first is kept open for the rest of the session.
/// </summary>
internal sealed class HidTransport2(IReadOnlyList<HidDevice> devices, string deviceKey, CancellationToken sessionToken) : IByteProcessor, IDisposable
{
    private HidStream? stream;
    private HidDevice? device;

    /// <summary>
    /// Returns the first input report that DeviceProtocol4 accepts as the reply to the command, or
    /// null when no collection answered within the response timeout.
    /// </summary>
    public byte[]? Transform(byte[] data, byte command, CancellationToken cancellationToken)
    {
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(sessionToken, cancellationToken);
        var candidates = device != null
            ? [device]
            : devices.Where(item => item.GetMaxOutputReportLength() >= DeviceProtocol4.ReportLength
                && item.GetMaxInputReportLength() >= DeviceProtocol4.ReportLength).ToList();
        foreach (var candidate in candidates)
        {
            linked.Token.ThrowIfCancellationRequested();
            try
            {
                var reply = Exchange(candidate, data, command, linked.Token);
                if (reply != null)
                {
                    device = candidate;
                    return reply;
                }
            }
            catch (Exception ex) when (ex is IOException or TimeoutException or UnauthorizedAccessException)
            {
                Logger.Debug($"[HidTransport2] {deviceKey}: {candidate.DevicePath}: {ex.Message}");
            }
            Close();
            device = null;
        }
        return null;
    }

    private byte[]? Exchange(HidDevice candidate, byte[] data, byte command, CancellationToken token)
    {
        stream ??= candidate.Open();
        // A 64-byte report length means the device numbers its reports itself; otherwise report
        // id 0 is prepended.
        var usesIds = candidate.GetMaxOutputReportLength() == DeviceProtocol4.ReportLength;
        stream.Write(DeviceProtocol4.PadReport(data, usesIds));
        var buffer = new byte[candidate.GetMaxInputReportLength()];
        var deadline = Environment.TickCount64 + DeviceProtocol4.ResponseTimeoutMs;
        while (Environment.TickCount64 < deadline)
        {
            token.ThrowIfCancellationRequested();
            stream.ReadTimeout = (int)Math.Max(1, deadline - Environment.TickCount64);
            var read = stream.Read(buffer, 0, buffer.Length);
            if (DeviceProtocol4.TryValidateResponse(buffer.AsSpan(0, read), usesIds, command, out var reply, out _))
            {
                return reply;
            }
        }
        return null;
    }

    private void Close()
    {
        stream?.Dispose();
        stream = null;
    }

    public void Dispose() => Close();
}
