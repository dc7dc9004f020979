/*
 * Lists battery providers in a fixed order, refreshes devices and saves their state, runs a
 * background refresh loop, and reacts to Bluetooth radio changes. Both provider listings yield
 * PrimaryBatteryProvider instances first, then BatteryProvider instances, then every other
 * provider in predicate-sorted order. The refresh loop and the radio methods share shutdownSource
 * and the radios list, and ioLock guards each read and write of that list.
 */
using BatteryProviders;
using EasyBluetooth.Services;
using EasyBluetooth.Services.Providers;
using Localization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using UsbCapture;
using Windows.Devices.Radios;

namespace BatteryMonitoring;

public sealed partial class BatteryMonitor : IBatteryProviderContext, IDisposable
{
    #region 电池

    /// <inheritdoc />
    public IEnumerable<IBatteryProvider> GetProvider()
    {
        // 这本质上是为了让 系统电池 -> 蓝牙电池 的顺序更正确。
        // 不然使用 UI 界面看着难受，明明是蓝牙服务获取的权限，却没有蓝牙电池展示
        foreach (var provider in batteryProviders.OfType<PrimaryBatteryProvider>()) yield return provider;
        foreach (var provider in batteryProviders.OfType<BatteryProvider>()) yield return provider;
        {
            // The other providers are sorted by four predicates and then by a stable OrderBy, so
            // providers with equal keys keep their sorted order. This listing passes the "Second"
            // predicate set, while GetProviderBluetoothFirst passes the other set in the same
            // three stages.
            foreach (var provider in PredicateSorter.ApplyFivePriorities(batteryProviders, DelegateCache.Instance.IsXboxProviderSecond, DelegateCache.Instance.IsBleGattProviderSecond, DelegateCache.Instance.IsAirPodsProviderSecond, DelegateCache.Instance.IsContextualProviderSecond).OrderBy(DelegateCache.Instance.KeepGroupedOrderSecond))
            {
                // The sorter is given the full list, so the types yielded in the first two stages
                // are skipped here to keep each provider from appearing twice.
                if (provider is BatteryProvider or PrimaryBatteryProvider) continue;
                yield return provider;
            }
        }
    }

    /// <summary>
    /// 按 系统电池 -> 蓝牙电池 -> 其他电池 的顺序获取提供者
    /// </summary>
    private IEnumerable<IBatteryProvider> GetProviderBluetoothFirst()
    {
        foreach (var provider in batteryProviders.OfType<PrimaryBatteryProvider>()) yield return provider;

        foreach (var provider in batteryProviders)
        {
            if (provider is BatteryProvider) yield return provider;
        }

        foreach (var provider in PredicateSorter.ApplyFivePriorities(batteryProviders, DelegateCache.Instance.IsXboxProvider, DelegateCache.Instance.IsBleGattProvider, DelegateCache.Instance.IsAirPodsProvider, DelegateCache.Instance.IsContextualProvider).OrderBy(DelegateCache.Instance.KeepGroupedOrder))
        {
            // Same skip as in GetProvider, so no provider is yielded twice.
            if (provider is BatteryProvider or PrimaryBatteryProvider) continue;
            yield return provider;
        }
    }

    #endregion 电池

    #region 刷新

    /// <summary>
    /// 刷新设备并保存
    /// </summary>
    public async Task UpdateDeviceAndSaveAsync(string deviceName)
    {
        // Saving starts only after the update finishes, so the saved state includes it; if the
        // update throws, nothing is saved.
        await UpdateDeviceAsync(shutdownSource.Token, deviceName);
        await SaveStateAsync();
    }

    /// <summary>
    /// 强制刷新设备并保存
    /// </summary>
    public async Task RefreshDeviceAndSaveAsync(string deviceName)
    {
        // Forced refresh passes true for both flags, while the background loop passes false for
        // both.
        await RunRefreshingAsync(true, true, deviceName, shutdownSource.Token);
        await SaveStateAsync();
    }

    #endregion 刷新

    #region 集成服务

    /// <summary>
    /// Repeats a non-forced refresh until shutdown. Between passes it waits on connectSignal.
    /// </summary>
    private async Task IntervalTimerLoopAsync()
    {
        try
        {
            while (!shutdownSource.IsCancellationRequested)
            {
                await RunRefreshingAsync(false, false, StringTable.GetCachedString12381(), shutdownSource.Token);

                // With idlePolicy.Enabled the loop also wakes every 2 seconds; otherwise only a
                // signal or shutdown wakes it.
                await connectSignal.WaitAsync(idlePolicy.Enabled ? TimeSpan.FromSeconds(2) : Timeout.InfiniteTimeSpan, shutdownSource.Token);
            }
        }
        catch (OperationCanceledException)
        {

        }
        catch (Exception ex)
        {
            // The catch sits outside the while, so any exception other than cancellation is logged
            // and ends the loop for good.
            Logger.Warn($"{StringTable.GetCachedString12382()}{ex.Message}", StringTable.GetCachedString12383(), StringTable.GetClassName(), 2475);
        }
    }

    #endregion 集成服务

    #region 相关系统事件

    /// <summary>
    /// 监听蓝牙适配器的变化
    /// </summary>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    private async Task WatchBluetoothRadiosAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // 获取所有 Radio 列表
            var radios = await Radio.GetRadiosAsync().AsTask(cancellationToken);

            lock (ioLock)
            {
                // Cancellation is checked again under the lock, so a cancel during the await
                // leaves the list untouched and attaches no handler.
                if (cancellationToken.IsCancellationRequested) return;

                foreach (var radio in radios.Where(r => r.Kind == RadioKind.Bluetooth))
                {
                    // Each Bluetooth radio is kept so RefreshRadiosAsync can later check whether
                    // any is on.
                    this.radios.Add(radio);
                    radio.StateChanged += OnRadioStateChanged;
                }
            }
        }
        catch (OperationCanceledException)
        {
            //忽略
        }
        catch (Exception ex)
        {
            Logger.Warn($"{StringTable.GetCachedString12384()}{ex.Message}", StringTable.GetCachedString12385(), StringTable.GetClassName(), 2742);
        }
    }

    /// <summary>
    /// 根据蓝牙适配器的开关状态刷新
    /// </summary>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    private async Task RefreshRadiosAsync(CancellationToken cancellationToken)
    {
        try
        {
            // If this wait is cancelled, the semaphore was never taken, so the finally block is
            // never reached and nothing is released.
            await disposeSemaphore.WaitAsync(cancellationToken);

            bool hasRadios;
            try
            {
                lock (ioLock)
                {
                    hasRadios = radios.Any(DelegateCache.Instance.IsRadioOn);
                }

                // An empty list or all radios off clears the devices; one radio on is enough to
                // skip this and request a refresh instead.
                if (!hasRadios)
                {
                    await ClearDevicesAsync();
                }
            }
            finally
            {
                disposeSemaphore.Release();
            }

            if (hasRadios)
            {
                // The refresh request runs after the semaphore is released, so it does not hold
                // the semaphore.
                await RequestRefreshAsync(StringTable.GetCachedString12378());
            }
        }
        catch (OperationCanceledException)
        {

        }
        catch (Exception ex)
        {
            Logger.Warn($"{StringTable.GetCachedString12379()}{ex.Message}", StringTable.GetCachedString12380(), StringTable.GetClassName(), 2771);
        }
    }

    #endregion 相关系统事件
}
