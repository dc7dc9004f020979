using System.Runtime.CompilerServices;
using Microsoft.UI.Xaml;
using Windows.Foundation;

namespace App.Taskbar;

/// <summary>
/// Hooks Closed handlers onto windows and takes them off again when the window is detached, so a
/// closed window keeps no owner alive through them.
/// </summary>
public static class WindowDetacher
{
    private static readonly ConditionalWeakTable<Window, List<TypedEventHandler<object, WindowEventArgs>>> Handlers = new();

    public static void Attach(Window window, Action<Window, WindowEventArgs> closed)
    {
        TypedEventHandler<object, WindowEventArgs> handler = (_, args) => closed(window, args);
        window.Closed += handler;
        Handlers.GetOrCreateValue(window).Add(handler);
    }

    /// <summary>Takes off the handlers hooked here and forgets the window's registered parts.</summary>
    public static void Detach(Window window)
    {
        if (Handlers.TryGetValue(window, out var list))
        {
            foreach (var handler in list)
            {
                window.Closed -= handler;
            }
            Handlers.Remove(window);
        }
        WindowContentRegistrar.Unregister(window);
    }

    /// <summary>The window's x:Bind bindings are stopped by the caller; the window is detached.</summary>
    public static void Detach(Window window, object? bindings) => Detach(window);

    public static void AttachToWindow(Window window, Action<Window, WindowEventArgs> closed) => Attach(window, closed);
    public static void AttachClosed(Window window, Action<Window, WindowEventArgs> closed) => Attach(window, closed);
    public static void SubscribeClosed(Window window, Action<Window, WindowEventArgs> closed) => Attach(window, closed);
    public static void RegisterClosed(Window window, Action<Window, WindowEventArgs> closed) => Attach(window, closed);
    public static void Track(Window window, Action<Window, WindowEventArgs> closed) => Attach(window, closed);
    public static void DetachBindings(Window window, object? bindings) => Detach(window, bindings);
    public static void DetachTitleBarHandling(Window window) => Detach(window);
    public static void Dispose(Window window) => Detach(window);
}
