using DeviceProfiles;
using EasyBluetooth.Services;

namespace App.Battery.Protocol;

/// <summary>
/// Runs Razer Cobra HyperSpeed commands one at a time: each call opens the connected Cobra, hands
/// a fresh CobraClient to the operation and closes the device before the next call may start.
/// </summary>
public sealed class CobraCommandService
{
    private const string NotConnectedMessage = "Razer Cobra HyperSpeed is not connected.";

    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly Func<CancellationToken, Task<HidDeviceBase?>> _open;

    public CobraCommandService()
        : this(CobraHidDevice.OpenAsync)
    {
    }

    internal CobraCommandService(Func<CancellationToken, Task<HidDeviceBase?>> open)
    {
        _open = open;
    }

    /// <summary>Throws when no Cobra is connected or the device refuses the command.</summary>
    public async Task ExecuteAsync(Func<CobraClient, CancellationToken, Task> operation, CancellationToken cancellationToken)
    {
        if (!await RunAsync(operation, cancellationToken).ConfigureAwait(false))
        {
            throw new InvalidOperationException(NotConnectedMessage);
        }
    }

    /// <summary>
    /// False when no Cobra is connected or the command fails; only cancellation is thrown.
    /// </summary>
    public async Task<bool> TryExecuteAsync(Func<CobraClient, CancellationToken, Task> operation, CancellationToken cancellationToken)
    {
        try
        {
            return await RunAsync(operation, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Debug level: the keep-alive retries once a second while the mouse is unreachable.
            Logger.Debug($"[Razer Cobra] command failed: {ex.Message}");
            return false;
        }
    }

    private async Task<bool> RunAsync(Func<CobraClient, CancellationToken, Task> operation, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(operation);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            HidDeviceBase? device = await _open(cancellationToken).ConfigureAwait(false);
            if (device == null)
            {
                return false;
            }

            await using (device.ConfigureAwait(false))
            {
                await operation(new CobraClient(device), cancellationToken).ConfigureAwait(false);
            }

            return true;
        }
        finally
        {
            _gate.Release();
        }
    }
}
