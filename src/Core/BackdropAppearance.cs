/*
 * Sets up a desktop acrylic backdrop on a WinUI window when the platform supports it, choosing a
 * light, dark or default theme from the app's skin and adding a faint tint only for the
 * transparent skin. Callers keep the dispatcher initializer, the controller and the configuration
 * themselves and pass them by reference, so repeated calls reuse the initializer and configuration
 * but replace the controller. The calling thread must have a dispatcher queue before a controller
 * is created, and DispatcherQueueInitializer creates one through a native call when none exists.
 * ApplyThemeToConfiguration changes the theme later without rebuilding the controller.
 */
using Microsoft.UI.Composition;
using Microsoft.UI.Composition.SystemBackdrops;
using Microsoft.UI.Xaml;
using System;
using WinRT;

namespace Core
{
    internal static class BackdropHelper
    {
        /// <summary>
        /// Returns false without touching the refs when acrylic is unsupported. On success the refs
        /// hold the initializer, the configuration and a new controller attached to the window. Any
        /// exception disposes the controller and returns false, but the initializer and
        /// configuration stay as created.
        /// </summary>
        internal static bool TrySetAcrylicBackdrop(Window window, EasyBluetooth.Services.ThemeService.ThemeSkin skin, ref DispatcherQueueInitializer dispatcherInitializer, ref DesktopAcrylicController acrylicController, ref SystemBackdropConfiguration configuration)
        {
            if (!DesktopAcrylicController.IsSupported())
            {
                return false;
            }

            try
            {
                if (dispatcherInitializer == null)
                {
                    dispatcherInitializer = new DispatcherQueueInitializer();
                }

                dispatcherInitializer.EnsureDispatcherQueue();

                if (configuration == (SystemBackdropConfiguration)null)
                {
                    configuration = new SystemBackdropConfiguration();
                }

                // The configuration always reports an active window, whatever the focus state.
                configuration.IsInputActive = true;
                configuration.Theme = GetBackdropTheme(skin);
                // Any earlier controller is disposed before a new one is built, so calling this
                // again after a skin change leaves no undisposed controller behind.
                ReleaseController(ref acrylicController);

                acrylicController = new DesktopAcrylicController();
                ApplyTransparentTint(acrylicController, skin);
                // Any XAML-level backdrop on the window is cleared before the controller becomes
                // the window's backdrop.
                window.SystemBackdrop = null;
                acrylicController.AddSystemBackdropTarget(window.As<ICompositionSupportsSystemBackdrop>());
                // Because the controller is linked to this configuration object, later theme
                // changes made through ApplyThemeToConfiguration reach it.
                acrylicController.SetSystemBackdropConfiguration(configuration);
                return true;
            }
            catch
            {
                ReleaseController(ref acrylicController);
                return false;
            }
        }

        /// <summary>
        /// A null configuration is ignored, for example when acrylic was never set up.
        /// </summary>
        internal static void ApplyThemeToConfiguration(SystemBackdropConfiguration configuration, EasyBluetooth.Services.ThemeService.ThemeSkin skin)
        {
            if (configuration == (SystemBackdropConfiguration)null)
            {
                return;
            }

            configuration.IsInputActive = true;
            configuration.Theme = GetBackdropTheme(skin);
        }

        internal static void ReleaseController(ref DesktopAcrylicController controller)
        {
            // The ref is set to null after disposal, so a second call does nothing.
            if (controller != (DesktopAcrylicController)null)
            {
                controller.Dispose();
                controller = null;
            }
        }

        private static SystemBackdropTheme GetBackdropTheme(EasyBluetooth.Services.ThemeService.ThemeSkin skin)
        {
            // The transparent skin uses the light theme. Any skin not listed falls back to the
            // system default.
            return skin switch
            {
                EasyBluetooth.Services.ThemeService.ThemeSkin.FluentDark => SystemBackdropTheme.Dark,
                EasyBluetooth.Services.ThemeService.ThemeSkin.FluentLight => SystemBackdropTheme.Light,
                EasyBluetooth.Services.ThemeService.ThemeSkin.Transparent => SystemBackdropTheme.Light,
                _ => SystemBackdropTheme.Default
            };
        }

        /// <summary>
        /// Only the transparent skin gets these overrides, and other skins keep the controller's
        /// defaults. For example, tint alpha 12 of 255 is about 5% and fallback alpha 28 is about
        /// 11%.
        /// </summary>
        private static void ApplyTransparentTint(DesktopAcrylicController controller, EasyBluetooth.Services.ThemeService.ThemeSkin skin)
        {
            if (skin != EasyBluetooth.Services.ThemeService.ThemeSkin.Transparent)
            {
                return;
            }

            controller.TintOpacity = 0.02f;
            controller.LuminosityOpacity = 0.02f;
            controller.TintColor = Windows.UI.Color.FromArgb(12, 255, 255, 255);
            controller.FallbackColor = Windows.UI.Color.FromArgb(28, 245, 248, 252);
        }
    }

    /// <summary>
    /// Keeps the native controller handle, so each instance creates the queue at most once.
    /// </summary>
    internal sealed class DispatcherQueueInitializer
    {
        [System.Runtime.InteropServices.DllImport("CoreMessaging.dll", EntryPoint = "CreateDispatcherQueueController")]
        private static extern int CreateDispatcherQueueController(DispatcherQueueOptions options, out nint dispatcherQueueController);

        private nint dispatcherQueueController;

        internal void EnsureDispatcherQueue()
        {
            // A thread that already has a queue needs nothing more.
            if (Windows.System.DispatcherQueue.GetForCurrentThread() != (Windows.System.DispatcherQueue)null)
            {
                return;
            }

            if (dispatcherQueueController == System.IntPtr.Zero)
            {
                DispatcherQueueOptions options = new DispatcherQueueOptions
                {
                    Size = System.Runtime.InteropServices.Marshal.SizeOf<DispatcherQueueOptions>(),
                    ThreadType = 2,
                    ApartmentType = 2
                };

                CreateDispatcherQueueController(options, out dispatcherQueueController);
            }
        }

        /// <summary>
        /// The field order and int types follow the native options layout, and C# structs are laid
        /// out sequentially by default.
        /// </summary>
        private struct DispatcherQueueOptions
        {
            internal int Size;
            internal int ThreadType;
            internal int ApartmentType;
        }
    }
}
