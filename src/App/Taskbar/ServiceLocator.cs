/*
 * Fetches services from the running application's dependency-injection container: ResolveService
 * returns null when no T is registered, while ResolveRequiredService throws.
 */
using Microsoft.Extensions.DependencyInjection;

namespace App.Taskbar;

public static class ServiceLocator {
    public static T? ResolveService<T>() where T : class
        => EasyBluetooth.App.Current.Services.GetService(typeof(T)) as T;

    public static T ResolveRequiredService<T>() where T : notnull
        => EasyBluetooth.App.Current.Services.GetRequiredService<T>();
}
