using App.Battery.Protocol;

namespace DeviceProfiles;

public sealed partial class DevicePowerMonitor
{
    /// <summary>
    /// Runs one operation on the device's frame channel under the serial lock. allowMissing lets a
    /// mouse whose model is not in the catalogue through (as the battery info read does); an
    /// exclusive operation makes LED frame writes step aside while it waits and runs.
    /// </summary>
    public async Task<T> RunOnDeviceAsync<T>(DeviceIdentity2 device, Func<FrameExchanger, CancellationToken, Task<T>> operation, CancellationToken cancellation, bool allowMissing, bool exclusive)
    {
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellation, shutdown.Token);
        cancellation = linked.Token;
        if (exclusive)
            Interlocked.Increment(ref exclusiveActive);
        try
        {
            await serialLock.WaitAsync(cancellation).ConfigureAwait(false);
            try
            {
                ValidateDevice(device, allowMissing);
                try
                {
                    var current = await OpenConnectionAsync(cancellation).ConfigureAwait(false);
                    return await operation(new FrameExchanger(this, device, current), cancellation).ConfigureAwait(false);
                }
                catch
                {
                    // As with LED writes, a failure drops the connection so that the next request
                    // opens a new one.
                    await DisposeConnectionAsync().ConfigureAwait(false);
                    throw;
                }
            }
            finally { serialLock.Release(); }
        }
        finally
        {
            if (exclusive)
                Interlocked.Decrement(ref exclusiveActive);
        }
    }

    /// <summary>
    /// Battery info (7/0x80) of the docked mouse, addressed with the product's transaction byte.
    /// The reply is read as the charging reply is: byte 0 is 0 and byte 1 the raw 0..255 level.
    /// </summary>
    private async Task<bool> ReadBatteryAsync(FrameExchanger channel, DeviceIdentity2 device, long revision, CancellationToken ct)
    {
        byte[] reply = await channel.RequestInfoAsync(ct, ProductCatalog.GetTransactionDomain(device.ModelPid)).ConfigureAwait(false);
        if (reply.Length < 2 || reply[0] != 0)
            throw new InvalidOperationException("Malformed battery info reply: " + Convert.ToHexString(reply));
        chargingBatteryRaw = reply[1];
        mouseBattery = ChargingBatteryPercent!.Value;
        batteryReadTimestamp = System.Diagnostics.Stopwatch.GetTimestamp();
        BatterySampleTime = DateTimeOffset.UtcNow;
        BatteryReadPowerRevision = revision;
        return true;
    }
}
