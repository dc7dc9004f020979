using DeviceProtocol;
using EasyBluetooth.Services.Providers;

namespace HidBatteryProviders
{
    /// <summary>
    /// Valkyrie receivers: every scan and report request runs the feature-report poller, which
    /// keys its devices by HidBatteryPlugin.PluginInfo.Id.
    /// </summary>
    public sealed class ValkyrieBatteryProvider : IBatteryProvider
    {
        private readonly HidBatteryPoller _poller = new();

        public string Name => HidBatteryPlugin.PluginInfo.BrandName;

        public Task StartScanAsync(IBatteryProviderContext context, CancellationToken cancellationToken) =>
            _poller.ScanAsync(context, null, cancellationToken);

        public Task ReportValueAsync(IBatteryProviderContext context, int value, CancellationToken cancellationToken) =>
            _poller.ScanAsync(context, value, cancellationToken);
    }
}
