/*
 * Defines a test battery provider that does no real work: scanning and reporting both finish at
 * once without using the context.
 */
namespace HidBatteryProviders;
using System.Threading;
using System.Threading.Tasks;
using EasyBluetooth.Services.Providers;

/// <summary>
/// 测试插件 - 用于开发测试
/// </summary>
public sealed class TestBatteryProvider : IBatteryProvider
{
    private const string TestDeviceId = "TEST_DEVICE";

    /// <summary>
    /// 设备标识名称
    /// </summary>
    public string Name => Localization.StringTable.boM();

    /// <summary>
    /// 扫描并更新设备电池信息
    /// 测试插件不实际扫描，直接返回
    /// </summary>
    public Task StartScanAsync(IBatteryProviderContext context, CancellationToken cancellationToken) => Task.CompletedTask;

    /// <summary>
    /// Ignores value and cancellationToken and returns a task that has already completed.
    /// </summary>
    public Task ReportValueAsync(IBatteryProviderContext context, int value, CancellationToken cancellationToken)
    {
        return Task.CompletedTask;
    }
}
