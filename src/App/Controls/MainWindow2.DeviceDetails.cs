using EasyBluetooth.Views;
using Microsoft.UI.Xaml;

namespace App.Controls
{
    public sealed partial class MainWindow2
    {
        /// <summary>
        /// The Closed handler of one device details window: it drops that window from the open
        /// list and, when it is the reused one, the reuse reference, so a closed window is never
        /// shown again.
        /// </summary>
        private sealed class DeviceDetailsClosedHandler
        {
            public MainWindow2 Owner = null!;
            public DeviceDetailsWindow Details = null!;

            public void OnDeviceDetailsClosed(object sender, WindowEventArgs args)
            {
                Owner.detailWindows.Remove(Details);
                if (ReferenceEquals(Owner.reusableDetailsWindow, Details))
                {
                    Owner.reusableDetailsWindow = null;
                }
            }
        }
    }
}
