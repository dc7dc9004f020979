/*
 * Runs callbacks on the UI thread once a DispatcherQueue has been captured, and holds them until
 * then. Before FlushPending runs, RunOnUiThread parks actions in a dictionary keyed by operation
 * name, so a later action with the same name replaces an earlier one. FlushPending must run on the
 * UI thread: it caches that thread's dispatcher and then drains the parked actions. Every callback
 * goes through InvokeSafely, which logs exceptions instead of letting them reach the dispatcher or
 * the caller.
 */
using System;
using System.Collections.Generic;
using EasyBluetooth.Services;
using Localization2;
using Microsoft.UI.Dispatching;

namespace Core;

/// <summary>
/// UI 线程安全调用工具，避免后台线程直接调用 DispatcherQueue.GetForCurrentThread()。
/// </summary>
internal static class UiThread
{
    private static readonly object Sync = new();
    private static readonly Dictionary<string, Action> PendingActions = new();
    /// <summary>
    /// Volatile so that HasThreadAccess, which reads it without the lock, sees the value
    /// FlushPending assigned.
    /// </summary>
    private static volatile DispatcherQueue? _cachedDispatcher;

    public static bool HasThreadAccess
    {
        get
        {
            try
            {
                // Reports false until FlushPending has cached a dispatcher.
                return _cachedDispatcher?.HasThreadAccess ?? false;
            }
            catch
            {
                return false;
            }
        }
    }

    /// <summary>
    /// 主线程初始化时调用，捕获并缓存当前线程的 DispatcherQueue（不缓存 MainWindow.DispatcherQueue，
    /// 避免 WinUI 3 重建 MainWindow 后使缓存失效）。
    /// 同时刷出在此之前累积的待执行回调。
    /// </summary>
    public static void FlushPending()
    {
        KeyValuePair<string, Action>[] toExecute;
        lock (Sync)
        {
            // Captured inside the same lock that RunOnUiThread checks, so no action can be parked
            // after the drain and then sit unflushed.
            _cachedDispatcher = DispatcherQueue.GetForCurrentThread();
            // The pending actions are copied under the lock and run after it is released, so other
            // threads are not blocked while the callbacks execute on this thread.
            toExecute = new List<KeyValuePair<string, Action>>(PendingActions).ToArray();
            PendingActions.Clear();
        }

        foreach (var kvp in toExecute)
        {
            InvokeSafely(kvp.Key, kvp.Value);
        }
    }

    public static void RunOnUiThread(string operationName, Action action)
    {
        DispatcherQueue? dispatcher;
        lock (Sync)
        {
            dispatcher = _cachedDispatcher;
            if (dispatcher == null)
            {
                // Keyed by name, so repeated calls for the same operation before the flush keep
                // only the latest action.
                PendingActions[operationName] = action;
                return;
            }
        }

        try
        {
            // Already on the UI thread, the action runs inline instead of making a round trip
            // through the queue.
            if (dispatcher.HasThreadAccess)
            {
                InvokeSafely(operationName, action);
                return;
            }

            // If the enqueue is refused, the action is dropped and only a warning is logged.
            if (!dispatcher.TryEnqueue(() => InvokeSafely(operationName, action)))
            {
                Logger.Warn($"[UI线程] 入队失败: {operationName}");
            }
        }
        catch (Exception ex)
        {
            Logger.Warn($"[UI线程] 调度失败 {operationName}: {StatusFormatter.FormatException(ex)}");
        }
    }

    public static void InvokeSafely(string operationName, Action action)
    {
        try
        {
            action();
        }
        catch (Exception ex)
        {
            Logger.Warn($"[UI线程] 执行失败 {operationName}, HasThreadAccess={HasThreadAccess}: {StatusFormatter.FormatException(ex)}");
        }
    }

    public static void InvokeAll(Action? handlers, string operationName)
    {
        if (handlers == null) return;

        // Each delegate in the multicast chain is invoked separately, so one throwing handler does
        // not stop the handlers after it.
        foreach (Action h in handlers.GetInvocationList())
        {
            InvokeSafely(operationName, h);
        }
    }
}
