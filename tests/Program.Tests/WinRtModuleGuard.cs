using System.Reflection;
using System.Runtime.CompilerServices;

namespace Program.Tests;

internal static class WinRtModuleGuard
{
    // WinRT cannot be activated on Linux. The first activation (AppSettings reaching
    // ApplicationData.Current, for one) would create the runtime's WinRT module, whose constructor
    // fails for want of combase; the garbage collector then finalizes the half-made module and its
    // finalizer crashes the test host. An uninitialized module without a finalizer takes its place,
    // so activation fails where the program itself catches the failure.
    [ModuleInitializer]
    internal static void Install()
    {
        var type = typeof(WinRT.IObjectReference).Assembly.GetType("WinRT.WinRTModule")!;
        var module = RuntimeHelpers.GetUninitializedObject(type);
        GC.SuppressFinalize(module);
        type.GetField("_instance", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, module);
    }
}
