/*
 * Test doubles for the provider side. ProviderContextDouble implements IBatteryProviderContext by
 * recording upserts, removals and source refreshes in public lists that tests assert on. Every
 * other member does nothing or returns a fixed failure or empty value. ReportStreamDouble is a
 * non-seekable Stream that hands out one queued report per Read and keeps a copy of every write.
 */
using BatteryProtocol;
using EasyBluetooth.Models;
using EasyBluetooth.Services.Providers;

namespace Program.Tests.DevicesB;

/// <summary>Records what a provider reports to its host.</summary>
internal sealed class ProviderContextDouble : IBatteryProviderContext
{
    /// <summary>
    /// Only part of each UpsertDevice call is kept: isCached, isExplicit, isActive and observedAt
    /// are dropped.
    /// </summary>
    public readonly List<(string Name, string DeviceId, int Battery, string Status, DeviceSource Source, bool IsSuppressed, bool IsCharging)> Upserts = new();
    public readonly List<string> Removed = new();
    public readonly List<(DeviceSource Source, IReadOnlySet<string> DeviceIds)> Refreshed = new();

    /// <summary>
    /// Gives null rather than a service provider.
    /// </summary>
    public IServiceProvider Services => null!;

    public void UpsertDevice(string name, string deviceId, int battery, string connectionStatus, DeviceSource source, bool isCached = false, bool isSuppressed = false, bool isExplicit = false, bool isCharging = false, bool isActive = false, DateTimeOffset? observedAt = null)
        => Upserts.Add((name, deviceId, battery, connectionStatus, source, isSuppressed, isCharging));

    public void RemoveDevice(string deviceId) => Removed.Add(deviceId);
    public void NotifyBatteryLevel(string deviceId, int level) { }
    /// <summary>
    /// Level updates always report failure, and the state lookup always gives an empty set.
    /// </summary>
    public bool TryUpdateLevel(string deviceId, int level) => false;
    public IReadOnlySet<string> GetDeviceIdsByState(int level) => new HashSet<string>();
    public void RegisterDevice(DeviceRegistration registration) { }
    public void ApplyRegistry(BatteryUpdate update) { }
    /// <summary>
    /// Resolution always fails, with empty strings in both outputs.
    /// </summary>
    public bool TryResolveDevice(string pluginId, string physicalKey, string modelKey, out string confirmedDeviceId, out string displayName)
    {
        confirmedDeviceId = string.Empty;
        displayName = string.Empty;
        return false;
    }
    public void UpdateDeviceStatus(string oldDeviceId, string newDeviceId, DeviceSource source, string? displayName) { }
    /// <summary>
    /// Records the source and id set, then completes at once.
    /// </summary>
    public Task RefreshSourceAsync(DeviceSource source, IReadOnlySet<string> deviceIds)
    {
        Refreshed.Add((source, deviceIds));
        return Task.CompletedTask;
    }
    public Task RefreshDevicesAsync(IReadOnlySet<string> classicPresentIds) => Task.CompletedTask;
    public Task NotifyDevicesAsync(IReadOnlySet<string> bleIds) => Task.CompletedTask;
    public void ApplyBatteryReport(string name, string deviceId, DeviceSource source, int left, int right, int casePower, string connectionStatus, bool isCharging) { }
    public void ApplyLegacyReport(string name, string deviceId, int left, int right, int caseBat, string connectionStatus, bool isCharging) { }
}

/// <summary>A device stream: records writes and answers reads from a queue of reports.</summary>
internal sealed class ReportStreamDouble(params byte[][] reports) : Stream
{
    private readonly Queue<byte[]> _reports = new(reports);
    public readonly List<byte[]> Written = new();

    /// <summary>
    /// Each call consumes one whole report. A report longer than count is cut, and its remaining
    /// bytes are lost rather than kept for the next call.
    /// </summary>
    public override int Read(byte[] buffer, int offset, int count)
    {
        if (_reports.Count == 0)
        {
            // An empty queue reads as end of stream.
            return 0;
        }

        byte[] report = _reports.Dequeue();
        int length = Math.Min(count, report.Length);
        Array.Copy(report, 0, buffer, offset, length);
        return length;
    }

    /// <summary>
    /// Copies the written slice, so a caller reusing its buffer leaves the record unchanged.
    /// </summary>
    public override void Write(byte[] buffer, int offset, int count) => Written.Add(buffer.AsSpan(offset, count).ToArray());
    public override bool CanRead => true;
    public override bool CanSeek => false;
    public override bool CanWrite => true;
    public override long Length => throw new NotSupportedException();
    /// <summary>
    /// Position always reads 0 and cannot be set.
    /// </summary>
    public override long Position { get => 0; set => throw new NotSupportedException(); }
    public override void Flush() { }
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
}
