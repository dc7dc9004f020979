/*
 * Reports battery levels of the Bose headsets that BoseDeviceDiscovery finds, over an RFCOMM
 * session held per device. StartScanAsync and ReportValueAsync both run ScanAsync under one lock.
 * For each device it reuses a connected DeviceConnection or makes a new one, opens a session if
 * none is held, reads the level and upserts it. Connections whose id was not found in the scan are
 * removed from the host and disposed.
 */
using App.Aula.HidTransport;
using Devices2;
using EasyBluetooth.Models;
using EasyBluetooth.Services;
using EasyBluetooth.Services.Providers;
using Localization;

namespace BatteryDevices;

/// <summary>
/// Bose QuietComfort over RFCOMM: each scan finds the paired, connected headsets, keeps one
/// session per interface and reports the level the headset answers with.
/// </summary>
public sealed class BatteryProvider : IBatteryProvider, IDisposable
{
    private readonly Dictionary<string, DeviceConnection> _connections = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// One scan at a time, so two scans never change _connections together.
    /// </summary>
    private readonly SemaphoreSlim _scanLock = new(1, 1);

    public string Name => BoseQuietComfortPlugin.DefaultMetadata.BrandName;

    public Task StartScanAsync(IBatteryProviderContext context, CancellationToken cancellationToken) => ScanAsync(context, null, cancellationToken);

    public Task ReportValueAsync(IBatteryProviderContext context, int value, CancellationToken cancellationToken) => ScanAsync(context, value, cancellationToken);

    private async Task ScanAsync(IBatteryProviderContext context, int? value, CancellationToken cancellationToken)
    {
        await _scanLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var found = await BoseDeviceDiscovery.FindDevicesAsync(cancellationToken).ConfigureAwait(false);
            var present = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var info in found)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // A missing or disconnected connection is disposed and dropped; if reconnecting
                // fails, the device is skipped for this scan.
                if (!_connections.TryGetValue(info.Id, out var connection) || !connection.IsConnected)
                {
                    connection?.Dispose();
                    _connections.Remove(info.Id);
                    connection = await BoseDeviceDiscovery.ConnectToDeviceAsync(info, cancellationToken).ConfigureAwait(false);
                    if (connection is null)
                    {
                        continue;
                    }

                    _connections[info.Id] = connection;
                }

                // Marked present once a connection exists, even if the battery read below fails,
                // so a failed read does not remove the device.
                present.Add(info.Id);
                try
                {
                    // The session is opened only when none is held, so later scans reuse it.
                    connection.Session ??= new BoseSession(await RfcommConnection.ConnectAsync(connection.Service, cancellationToken).ConfigureAwait(false));
                    var level = await connection.Session.GetBatteryLevelAsync(cancellationToken).ConfigureAwait(false);
                    context.UpsertDevice(connection.Name, connection.DeviceId, level, StringTable.Qz(), DeviceSource.Bose);
                    if (value.HasValue)
                    {
                        // value is set only for ReportValueAsync calls; a plain scan sends no
                        // notification.
                        context.NotifyBatteryLevel(connection.DeviceId, value.Value);
                    }
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // The session disposed itself; the next scan opens a new one.
                    connection.ClearSession();
                    Logger.Warn($"Bose battery read failed for {connection.DeviceId}: {ex.Message}");
                }
            }

            // ToArray copies the ids before entries are removed; each missing device is removed
            // from the host, then its connection disposed.
            foreach (var id in _connections.Keys.Where(id => !present.Contains(id)).ToArray())
            {
                context.RemoveDevice(_connections[id].DeviceId);
                _connections[id].Dispose();
                _connections.Remove(id);
            }
        }
        finally
        {
            _scanLock.Release();
        }
    }

    /// <summary>
    /// Disposes every held connection and empties the map.
    /// </summary>
    public void Dispose()
    {
        foreach (var connection in _connections.Values)
        {
            connection.Dispose();
        }

        _connections.Clear();
    }
}
