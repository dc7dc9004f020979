/*
 * Binds WindowsAppRuntime_EnsureIsLoaded from Microsoft.WindowsAppRuntime.dll by its exact name,
 * with no A or W suffix probing, and returns its int result as is.
 */
using System.Runtime.InteropServices;

namespace AbiCollections
{
    internal static class WindowsAppRuntimeNative
    {
        [DllImport("Microsoft.WindowsAppRuntime.dll", EntryPoint = "WindowsAppRuntime_EnsureIsLoaded", ExactSpelling = true, CharSet = CharSet.Unicode)]
        internal static extern int WindowsAppRuntime_EnsureIsLoaded();
    }
}
