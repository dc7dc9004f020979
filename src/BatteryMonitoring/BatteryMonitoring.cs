/*
 * Part of BatteryMonitor that reports which device IDs are currently present for a device source
 * to the main window's view model. Each sync first records the set through RecordSourcePresence,
 * then updates the view model on the UI dispatcher and waits until that update has finished. If
 * there is no view model, the set is only recorded. If there is no window dispatcher, the view
 * model is updated directly on the calling thread. Every exception inside a sync is swallowed, so
 * callers never see a failure. A helper also waits on a semaphore until an absolute deadline.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using EasyBluetooth;
using EasyBluetooth.Models;
using EasyBluetooth.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Dispatching;

namespace BatteryMonitoring
{
    public sealed partial class BatteryMonitor
    {
        private enum ConnectionMode
        {
            Idle,
            Scanning,
            Connected
        }

        /// <summary>
        /// Classic-only form of SyncSourcePresenceAsync, calling the view model's
        /// SyncClassicPresence. Unlike that method, it does not replace a null set.
        /// </summary>
        private async Task SyncClassicPresenceAsync(IReadOnlySet<string> classicPresentIds)
        {
            try
            {
                RecordSourcePresence(DeviceSource.Classic, classicPresentIds);
                MainWindowViewModel viewModel = Services.GetService<MainWindowViewModel>();
                if (viewModel == null)
                {
                    return;
                }
                DispatcherQueue dispatcherQueue = EasyBluetooth.App.MainWindow?.DispatcherQueue;
                if (dispatcherQueue == null)
                {
                    viewModel.SyncClassicPresence(classicPresentIds);
                    return;
                }
                // RunContinuationsAsynchronously stops the awaiting code from resuming inline on
                // the UI thread when the delegate sets the result.
                TaskCompletionSource<bool> taskCompletionSource = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                if (!dispatcherQueue.TryEnqueue(delegate
                {
                    try
                    {
                        viewModel.SyncClassicPresence(classicPresentIds);
                        taskCompletionSource.TrySetResult(result: true);
                    }
                    catch (Exception exception) when (!(exception is OperationCanceledException))
                    {
                        // A view-model exception is rethrown at the await below, where the outer
                        // catch discards it.
                        taskCompletionSource.TrySetException(exception);
                    }
                }))
                {
                    // TryEnqueue returns false when the queue will not run the delegate, so the
                    // task would never complete; return instead of awaiting forever.
                    return;
                }
                await taskCompletionSource.Task;
            }
            catch
            {
            }
        }

        private async Task SyncSourcePresenceAsync(DeviceSource source, IReadOnlySet<string> ids)
        {
            // A null set is treated as an empty, case-insensitive set, so the source is recorded
            // as having no devices present.
            if (ids == null)
            {
                ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            }
            try
            {
                RecordSourcePresence(source, ids);
                MainWindowViewModel viewModel = Services.GetService<MainWindowViewModel>();
                if (viewModel == null)
                {
                    return;
                }
                DispatcherQueue dispatcherQueue = EasyBluetooth.App.MainWindow?.DispatcherQueue;
                if (dispatcherQueue == null)
                {
                    viewModel.SyncSourcePresence(source, ids);
                    return;
                }
                TaskCompletionSource<bool> taskCompletionSource = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                if (!dispatcherQueue.TryEnqueue(delegate
                {
                    try
                    {
                        viewModel.SyncSourcePresence(source, ids);
                        taskCompletionSource.TrySetResult(result: true);
                    }
                    catch (Exception exception) when (!(exception is OperationCanceledException))
                    {
                        taskCompletionSource.TrySetException(exception);
                    }
                }))
                {
                    return;
                }
                await taskCompletionSource.Task;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns true if the semaphore is acquired before the deadline. A deadline 2 s ahead
        /// waits up to 2 s. One already past gives a negative span, clamped to zero, so it makes a
        /// single non-blocking attempt. Cancellation throws instead of returning false.
        /// </summary>
        private static async Task<bool> WaitUntilAsync(DateTimeOffset deadline, SemaphoreSlim semaphore, CancellationToken cancelToken)
        {
            TimeSpan timeSpan = deadline - DateTimeOffset.UtcNow;
            return await semaphore.WaitAsync((timeSpan > TimeSpan.Zero) ? timeSpan : TimeSpan.Zero, cancelToken);
        }
    }
}
