/*
 * Runs one confirmation pass for a session. It reads the product name, maps it to a known model,
 * then asks the caller-supplied delegate for a battery reading and hands the result to the
 * session. Cancellation is checked between steps, and progress is reported after each.
 */
using EasyBluetooth.Services.Providers;

namespace Protocol;

/// <summary>
/// 设备会话的确认流程：读取产品名、匹配型号，再查询电量并发布结果。
/// </summary>
internal static class DiscoveryWorkflow
{
    public static async Task DiscoverAsync(
        IBatteryProviderContext host,
        BatteryDevice2 session,
        bool discoveryObserved,
        Func<string> readProductName,
        Func<DeviceModel3, CancellationToken, Task<BatteryReading3?>> requestSnapshot,
        Action reportProgress,
        Action<string> log,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        reportProgress();

        DeviceModel3? model = null;
        try
        {
            model = KnownDevices.FindByProductName(readProductName());
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Read failures other than cancellation are only logged. The model stays null, so the
            // session is still reported without battery.
            log($"EVOWORKS 2.4G 设备 {session.PhysicalKey} 产品型号读取失败: {ex.HResult:X8} - {ex.Message}");
        }
        cancellationToken.ThrowIfCancellationRequested();
        reportProgress();

        if (model is null)
        {
            session.DiscoveryAttemptPending = false;
            log($"EVOWORKS 2.4G 设备 {session.PhysicalKey} 型号校验失败，保持 checksum 枚举支持与诊断数据。");
            session.ReportWithoutBattery(host);
            return;
        }

        // A pass made while discovery was observed arms one skip. Pass 1 with discoveryObserved
        // true and model M sets pending. Pass 2 with false and the same M clears pending and
        // returns without querying. Pass 3 queries again.
        var shouldConsumeRetry = !discoveryObserved &&
                                 session.DiscoveryAttemptPending &&
                                 session.DiscoveryAttemptModel == model;
        session.DiscoveryAttemptPending = false;
        if (shouldConsumeRetry)
        {
            return;
        }

        log($"EVOWORKS 2.4G 设备 {session.PhysicalKey} 开始读取 {model.ModelKey}");
        var snapshot = await requestSnapshot(model, cancellationToken).ConfigureAwait(false);
        if (snapshot is not null)
        {
            session.ApplyDiscovery(host, snapshot.Value, model);
        }
        else
        {
            cancellationToken.ThrowIfCancellationRequested();
            reportProgress();
            session.ReportWithoutBattery(host);
        }
        session.DiscoveryAttemptPending = discoveryObserved;
        session.DiscoveryAttemptModel = model;
    }
}
