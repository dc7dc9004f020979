/*
 * Combines two HID battery providers behind one IBatteryProvider, taking its Name from the headset
 * provider and forwarding each call first to the headset provider, then to the mousepad provider.
 */
using EasyBluetooth.Services.Providers;

namespace HidBatteryProviders;

internal sealed class BatteryProvider2 : IBatteryProvider
{
    public string Name => _headsetHidProvider.Name;

    public async Task StartScanAsync(IBatteryProviderContext context, CancellationToken cancellationToken)
    {
        // The calls run one after the other, not in parallel; if the headset call throws or is
        // cancelled, the mousepad call is never made.
        await _headsetHidProvider.StartScanAsync(context, cancellationToken).ConfigureAwait(false);
        await _mousepadHidProvider.StartScanAsync(context, cancellationToken).ConfigureAwait(false);
    }

    public async Task ReportValueAsync(IBatteryProviderContext context, int selectedProductId, CancellationToken cancellationToken)
    {
        await _headsetHidProvider.ReportValueAsync(context, selectedProductId, cancellationToken).ConfigureAwait(false);
        await _mousepadHidProvider.ReportValueAsync(context, selectedProductId, cancellationToken).ConfigureAwait(false);
    }

    private readonly SteelSeriesBatteryProvider _headsetHidProvider = new();
    private readonly SteelSeriesMousepadHidProvider _mousepadHidProvider = new();
}
