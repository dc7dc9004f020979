/*
 * Polls HID devices with the known vendor and product ids, groups them by a resolved physical key,
 * and keeps one DeviceRecord per key across refreshes. Both public entry points run RefreshAsync,
 * which a one-slot semaphore serialises, so only one refresh at a time touches the record
 * dictionary. For each group the refresh re-verifies the record, reads product names, settles on a
 * single model, and lets SampleFinder probe channels that OpenChannel builds. A successful probe
 * confirms the record, while a failed one either clears it quietly or reports it as unverified.
 * Records whose key no longer appears are removed at the end.
 */
using App.Devices;
using Core;
using Devices;
using EasyBluetooth.Services;
using EasyBluetooth.Services.Providers;
using HidSharp;
using Localization;
using System.Diagnostics;
using UsbCapture;

using DeviceRecord = App.Devices.DeviceRecord;
using DeviceScanner = UsbCapture.DeviceScanner;
using ProtocolFrames = Devices.ProtocolFrames;
namespace Plugins3;

public sealed class HidBatteryProvider2 : IBatteryProvider
{
    /// <summary>
    /// Allows one holder at a time, so overlapping scans and value reports queue up rather than
    /// interleave.
    /// </summary>
    private readonly SemaphoreSlim _refreshLock = new(1, 1);
    /// <summary>
    /// Case-insensitive to match the comparer used when grouping devices by key.
    /// </summary>
    private readonly Dictionary<string, DeviceRecord> _records = new(StringComparer.OrdinalIgnoreCase);

    public string Name => StringTable.LangtuProviderName();

    public Task StartScanAsync(IBatteryProviderContext context, CancellationToken token)
    {
        // A null level marks a plain scan: no shortcut update and no level notification.
        return RefreshAsync(context, default(int?), token);
    }

    public Task ReportValueAsync(IBatteryProviderContext context, int level, CancellationToken token)
    {
        return RefreshAsync(context, level, token);
    }

    private static void ThrowIfCancelled(CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // A disallowed pause gate aborts the work just like a cancelled token.
        PauseGate.ThrowIfDisallowed();
    }

    /// <summary>
    /// Read failures other than cancellation are logged with their HResult and produce an empty
    /// name rather than an exception.
    /// </summary>
    private static string ReadProductName(HidDevice device, CancellationToken token)
    {
        ThrowIfCancelled(token);
        try
        {
            string productName = device.GetProductName() ?? string.Empty;
            Logger.Log(StringTable.ProductNameLogPrefix() + device.DevicePath + StringTable.ProductNameLogSeparator() + productName, StringTable.ReadProductNameMember(), StringTable.LangtuProviderFilePath(), 34);
            return productName;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Logger.Log($"{StringTable.ProductNameErrorPrefix()}{device.DevicePath}{StringTable.HResultSeparator()}{ex.HResult.ToString(StringTable.StringAt653())}{StringTable.StringAt610()}{ex.Message}", StringTable.ReadProductNameMember(), StringTable.LangtuProviderFilePath(), 39);
            return string.Empty;
        }
    }

    private async Task RefreshAsync(IBatteryProviderContext context, int? level, CancellationToken token)
    {
        ThrowIfCancelled(token);
        await _refreshLock.WaitAsync(token).ConfigureAwait(false);
        try
        {
            // Checked again because cancellation or a pause may have arrived while waiting for the
            // lock.
            ThrowIfCancelled(token);
            // The saved ids feed ResolveDeviceKey, so the interfaces of one physical device end up
            // in the same group.
            var savedIds = await DeviceScanner.ScanGuidsAsync(token).ConfigureAwait(false);

            // HID enumeration, opening and blocking reads run on the thread pool instead of on the
            // caller's context.
            await Task.Run(delegate
            {
                ThrowIfCancelled(token);
                var groups = DeviceList.Local.GetHidDevices()
                    .Where(device => LangtuProtocol.IsKnownIds(device.VendorID, device.ProductID))
                    .Where(DeviceScanner.IsUsbDevice)
                    .GroupBy(device => DeviceScanner.ResolveDeviceKey(device, savedIds), StringComparer.OrdinalIgnoreCase)
                    .ToList();

                // Collected before the loop so that records missing from this enumeration can be
                // pruned afterwards.
                var seenKeys = groups.Select(group => group.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);

                foreach (var group in groups)
                {
                    ThrowIfCancelled(token);
                    if (!_records.TryGetValue(group.Key, out var record))
                    {
                        // The initial id uses the generic plugin prefix; a successful Confirm
                        // replaces it with the model's own prefix.
                        _records[group.Key] = record = new DeviceRecord(group.Key, DeviceScanner.CombineKey(StringTable.LangtuDeviceIdPrefix(), group.Key));
                    }

                    record.Verify(context);
                    // If the context accepts the level for the current id, the group is skipped
                    // with no probe and no NotifyBatteryLevel.
                    if (level.HasValue && context.TryUpdateLevel(record.DeviceId, level.Value))
                    {
                        continue;
                    }

                    var stopwatch = Stopwatch.StartNew();
                    var entries = group.Select(device => (Device: device, ProductName: ReadProductName(device, token))).ToList();

                    // Names that map to no profile drop out here, and Distinct collapses several
                    // interfaces of the same model.
                    var models = entries.Select(entry => LangtuProtocol.FindProfile(entry.ProductName)).OfType<DeviceProfile3>().Distinct().ToArray();

                    // Exactly one model is required; for example, names that map to both the
                    // primary and the secondary profile give two models, a null match and no
                    // candidates.
                    var matchedModel = models.Length == 1 ? models[0] : null;

                    // Only entries of the matched model become candidates, and each channel is
                    // opened lazily through its factory delegate.
                    var candidates = entries.Where(entry => matchedModel is not null && LangtuProtocol.FindProfile(entry.ProductName) == matchedModel)
                        .Select(entry => new DeviceSource2(entry.Device.DevicePath, () => OpenChannel(entry.Device, matchedModel, token)))
                        .ToArray();

                    // Eight hex characters of a new GUID tag every log line written by this
                    // group's probe.
                    var runId = Guid.NewGuid().ToString(StringTable.GuidFormatN()).Substring(0, 8);

                    void LogProbe(string message)
                    {
                        Logger.Log($"{StringTable.ProbeLogPrefix()}{runId}{StringTable.ProbeKeyLabel()}{group.Key}{StringTable.ProbeModelLabel()}{matchedModel?.ModelKey ?? StringTable.NoneText()}{StringTable.ProbeMessageSeparator()}{message}", StringTable.RefreshMember(), StringTable.LangtuProviderFilePath(), 75);
                    }

                    // The elapsed-time callback and the cancellation check are handed to the
                    // finder, so it can measure time and abort during the probe.
                    if (SampleFinder.FindSample(candidates, record.SuccessfulPath, () => stopwatch.ElapsedMilliseconds, () => ThrowIfCancelled(token), token, LogProbe, out var sample))
                    {
                        // matchedModel is non-null here because a sample can only come from a
                        // candidate, and candidates exist only when a model matched.
                        record.Confirm(context, sample, matchedModel, DeviceScanner.CombineKey(matchedModel.DeviceIdPrefix, group.Key));
                    }
                    else
                    {
                        ThrowIfCancelled(token);
                        LogProbe($"{StringTable.ProbeFailedPrefix()}{candidates.Length}{StringTable.ElapsedLabel()}{stopwatch.ElapsedMilliseconds}");
                        // The record is cleared quietly when the model is ambiguous, when it
                        // differs from the stored one, or when nothing was probeable even though a
                        // name looks like a known target; any other failure is reported as
                        // unverified.
                        bool flag = models.Length > 1
                            || (record.Model is not null && matchedModel is not null && record.Model != matchedModel)
                            || (candidates.Length == 0 && entries.Any(entry => ProtocolFrames.IsKnownModel(entry.ProductName) || FrameDecoder.IsTargetName(entry.ProductName)));
                        if (flag)
                        {
                            record.ClearVerification();
                        }
                        else
                        {
                            record.ReportUnverified(context);
                        }
                    }

                    // Notified only for verified records, using whatever DeviceId the record holds
                    // after this pass.
                    if (level.HasValue && record.IsVerified)
                    {
                        context.NotifyBatteryLevel(record.DeviceId, level.Value);
                    }
                }

                ThrowIfCancelled(token);
                // ToList snapshots the stale keys, so entries can be removed from the dictionary
                // while iterating.
                foreach (var key in _records.Keys.Where(key => !seenKeys.Contains(key)).ToList())
                {
                    // Only verified records ask the context to remove their device; the record
                    // itself is dropped either way.
                    if (_records[key].IsVerified)
                    {
                        context.RemoveDevice(_records[key].DeviceId);
                    }

                    _records.Remove(key);
                }
            }, token).ConfigureAwait(false);
        }
        finally
        {
            // Released in finally so that a cancellation or a probe exception does not leave later
            // refreshes blocked.
            _refreshLock.Release();
        }
    }

    private static DeviceChannel OpenChannel(HidDevice device, DeviceProfile3 model, CancellationToken token)
    {
        ThrowIfCancelled(token);
        // The name is read again, so a device whose product name now maps to another profile is
        // rejected before it is opened.
        if (LangtuProtocol.FindProfile(ReadProductName(device, token)) != model)
        {
            throw new InvalidOperationException(model.DeviceName + StringTable.ModelChangedMessage());
        }

        ThrowIfCancelled(token);
        var descriptor = device.GetReportDescriptor();
        bool noReportId = !descriptor.ReportsUseID;
        int inputLength = device.GetMaxInputReportLength();
        int outputLength = device.GetMaxOutputReportLength();
        // For example, when the descriptor does not use report ids, both maximum lengths must
        // equal 33; when it does, both must equal 32.
        int expectedLength = (noReportId ? 33 : 32);
        bool hasInput = descriptor.InputReports.Any(report => LangtuProtocol.IsValidFrameMarkers(descriptor.ReportsUseID, report.ReportID, report.Length));
        bool hasOutput = descriptor.OutputReports.Any(report => LangtuProtocol.IsValidFrameMarkers(descriptor.ReportsUseID, report.ReportID, report.Length));
        Logger.Log($"{StringTable.ReportLayoutLogPrefix()}{device.DevicePath}{StringTable.InputLengthLabel()}{inputLength}{StringTable.OutputLengthLabel()}{outputLength}{StringTable.FeatureLengthLabel()}{device.GetMaxFeatureReportLength()}{StringTable.ReportsUseIdLabel()}{descriptor.ReportsUseID}{StringTable.ExpectedLengthLabel()}{expectedLength}{StringTable.HasInputReportLabel()}{hasInput}{StringTable.HasOutputReportLabel()}{hasOutput}", StringTable.OpenChannelMember(), StringTable.LangtuProviderFilePath(), 117);
        // All four checks must pass, otherwise opening is refused with an exception naming the
        // model.
        if (!hasInput || !hasOutput || inputLength != expectedLength || outputLength != expectedLength)
        {
            throw new InvalidOperationException(StringTable.UnsupportedLayoutPrefix() + model.DeviceName + StringTable.UnsupportedLayoutSuffix());
        }

        OpenConfiguration openConfiguration = new OpenConfiguration();
        openConfiguration.SetOption(OpenOption.Interruptible, true);
        // Opened non-exclusively and marked as interruptible.
        openConfiguration.SetOption(OpenOption.Exclusive, false);
        openConfiguration.SetOption(OpenOption.Priority, 10);
        ThrowIfCancelled(token);
        HidStream stream = device.Open(openConfiguration);
        return new DeviceChannel(noReportId, delegate(byte[] buffer, int timeout)
        {
            ThrowIfCancelled(token);
            // The model check is repeated before every write, so a model change between writes
            // aborts the exchange.
            if (LangtuProtocol.FindProfile(ReadProductName(device, token)) != model)
            {
                throw new InvalidOperationException(model.DeviceName + StringTable.ModelChangedBeforeWrite());
            }

            ThrowIfCancelled(token);
            stream.WriteTimeout = timeout;
            stream.Write(buffer);
        }, delegate(int timeout)
        {
            stream.ReadTimeout = timeout;
            // The buffer is sized to the maximum input report length, and the result is trimmed to
            // the bytes actually read, giving an empty array when the count is zero or below.
            byte[] buffer = new byte[inputLength];
            int read = stream.Read(buffer, 0, buffer.Length);
            return buffer.AsSpan(0, Math.Max(0, read)).ToArray();
        }, stream.Dispose);
    }
}
