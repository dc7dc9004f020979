/*
 * Shows at most one DPI HUD window at a time, on the UI dispatcher. Until SetDispatcher is called,
 * ShowMessage silently drops messages. Each message closes any current window and opens a new one,
 * and calls from other threads are marshaled onto the dispatcher. Dispose sets the disposed flag
 * under the lock and closes the window on the dispatcher. After that ShowMessage does nothing and
 * SetDispatcher throws.
 */
namespace App.Battery.Protocol;

using System;
using EasyBluetooth.Services;
using EasyBluetooth.Views;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using App.Taskbar;
using Localization;

public sealed class HudPresenter : IDisposable
{
    private readonly object sync = new();
    private DispatcherQueue? dispatcher;
    private RazerCobraDpiHudWindow? hudWindow;
    private bool disposed;

    public void SetDispatcher(DispatcherQueue queue)
    {
        if (queue == null) throw new ArgumentNullException(StringTable.aqz());
        lock (sync)
        {
            ThrowIfDisposed();
            dispatcher = queue;
        }
    }

    public void ShowMessage(string message, bool isError = false)
    {
        // Blank messages never open a window.
        if (string.IsNullOrWhiteSpace(message)) return;
        DispatcherQueue? queue;
        lock (sync)
        {
            if (disposed) return;
            queue = dispatcher;
        }
        if (queue == null) return;
        if (queue.HasThreadAccess)
        {
            ShowMessageCore(message, isError);
            return;
        }
        // The result of TryEnqueue is discarded, so the message is dropped if the queue refuses
        // it.
        _ = queue.TryEnqueue(() => ShowMessageCore(message, isError));
    }

    /// <summary>释放 DPI HUD 窗口与关联资源</summary>
    public void Dispose()
    {
        lock (sync)
        {
            if (disposed) return;
            disposed = true;
        }
        DispatcherQueue? queue = dispatcher;
        if (queue?.HasThreadAccess == true)
        {
            CloseWindow();
            return;
        }
        _ = queue?.TryEnqueue(new DispatcherQueueHandler(CloseWindow));
    }

    private void ShowMessageCore(string message, bool isError)
    {
        lock (sync)
        {
            // Checked again because Dispose may run between enqueueing and execution.
            if (disposed) return;
        }
        try
        {
            CloseWindow();
            hudWindow = new RazerCobraDpiHudWindow();
            // OnWindowClosed clears hudWindow when the window closes by itself.
            WindowDetacher.Attach(hudWindow, OnWindowClosed);
            hudWindow.ShowMessage(message, isError);
        }
        catch (Exception ex)
        {
            Logger.Warn(StringTable.aRA() + ex.Message, StringTable.aRa(), StringTable.aRB(), 106);
        }
    }

    private void OnWindowClosed(Window window, WindowEventArgs args)
    {
        // The reference check keeps a previously closed window from clearing the field that now
        // holds a newer window.
        if (ReferenceEquals(hudWindow, window)) hudWindow = null;
    }

    private void CloseWindow()
    {
        // Errors from Close are ignored, and the field is cleared in every case so the next
        // message starts fresh.
        try { hudWindow?.Close(); }
        catch { }
        finally { hudWindow = null; }
    }

    private void ThrowIfDisposed()
    {
        if (disposed) throw new ObjectDisposedException(StringTable.aRb());
    }
}
