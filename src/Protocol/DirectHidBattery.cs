using System;
using System.Threading;
using BatteryProtocol;
using EasyBluetooth.Models;
using EasyBluetooth.Services.Providers;
using Localization;
using Microsoft.Win32.SafeHandles;
using Protocol;

namespace BatteryProviders2;

/// <summary>
/// What one probe of an interface gave: whether the model request was answered, the model name
/// when the button-code table names it, and the battery reply's percent and charging flag.
/// </summary>
internal readonly record struct BatteryReading2(bool HasModelResponse, string? Model, int? Percent, bool? Charging);

/// <summary>
/// The report-8 exchange of the direct-HID provider (SupportedDevices): the model request, then
/// the battery request. Each request waits for its reply within the caller's budget.
/// </summary>
internal static class ReportProbe
{
    internal static BatteryReading2 Probe(
        Action<byte[]> write,
        Func<int, byte[]?> read,
        Func<int> budget,
        Action checkpoint,
        CancellationToken cancellationToken)
    {
        byte[]? modelReply = Exchange(SupportedDevices.BuildModelRequest(), write, read, budget, checkpoint, cancellationToken);
        if (modelReply == null)
        {
            return default;
        }

        // Bytes 10 and 11 are the type and family; as in Eweadn.MapKnownLayout only type 41 is
        // looked up.
        string? model = null;
        if (modelReply[10] == 41)
        {
            ButtonCode code = SupportedDevices.FindButtonCode(modelReply[10], modelReply[11]);
            if (code != default)
            {
                model = SupportedDevices.ButtonModelName(code);
            }
        }

        byte[]? batteryReply = Exchange(SupportedDevices.BuildBatteryRequest(), write, read, budget, checkpoint, cancellationToken);
        if (batteryReply != null && SupportedDevices.TryParseBattery(batteryReply, out int percent, out bool charging, out _))
        {
            return new BatteryReading2(true, model, percent, charging);
        }
        return new BatteryReading2(true, model, null, null);
    }

    /// <summary>
    /// Reads until the reply to the request comes or the budget runs out; a refusal (code 10) or
    /// the end of the budget gives null, other reports are skipped.
    /// </summary>
    private static byte[]? Exchange(byte[] request, Action<byte[]> write, Func<int, byte[]?> read, Func<int> budget, Action checkpoint, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        checkpoint();
        if (budget() <= 0)
        {
            return null;
        }
        write(request);
        while (budget() > 0)
        {
            cancellationToken.ThrowIfCancellationRequested();
            checkpoint();
            byte[]? reply = read(Math.Min(100, budget()));
            if (reply == null || reply.Length != SupportedDevices.ReportLength)
            {
                continue;
            }
            if (SupportedDevices.IsReply(reply, 10))
            {
                return null;
            }
            if (SupportedDevices.IsAcceptedReply(reply, request[1]))
            {
                return reply;
            }
        }
        return null;
    }
}

/// <summary>
/// The state the direct-HID provider keeps for one device group across scans.
/// </summary>
internal sealed class BatteryDevice(string physicalKey, string deviceId)
{
    public string PhysicalKey { get; } = physicalKey;

    public string DeviceId { get; } = deviceId;

    public string? Model { get; private set; }

    public string? PreferredDevicePath { get; set; }

    /// <summary>
    /// Announces the group to the host as a candidate of this plugin.
    /// </summary>
    public void Attach(IBatteryProviderContext context)
    {
        context.RegisterDevice(new DeviceRegistration
        {
            PluginId = HidBatteryPlugin.PluginInfo.Id,
            Source = DeviceSource.Eweadn,
            PhysicalKey = PhysicalKey,
            CandidateDeviceId = DeviceId,
            CandidateDisplayName = Model,
            MatchType = MatchKind.Candidate
        });
    }

    /// <summary>
    /// A named model is kept for later scans; a reading with a percent is reported under the
    /// model's name, or the provider's name while none is known.
    /// </summary>
    public void ApplyReading(IBatteryProviderContext context, BatteryReading2 reading)
    {
        if (reading.Model != null)
        {
            Model = reading.Model;
        }
        if (reading.Percent is not int percent)
        {
            return;
        }
        bool charging = reading.Charging == true;
        context.UpsertDevice(
            Model ?? EasyBluetooth.Properties.Strings.EasySSBLEBatteryProviderName,
            DeviceId,
            percent,
            charging ? StringTable.ChargingStatus() : StringTable.ConnectedStatus(),
            DeviceSource.Eweadn,
            false, false, false, charging, false, null);
    }
}

/// <summary>
/// Output reports written straight to the interface's file handle (DeviceFileIo).
/// </summary>
internal static class DeviceFile
{
    internal static SafeFileHandle Open(string devicePath) => DeviceProfiles.DeviceFileIo.Open(devicePath, false);

    internal static void Write(SafeFileHandle handle, byte[] report) => DeviceProfiles.DeviceFileIo.Write(handle, report, false);
}
