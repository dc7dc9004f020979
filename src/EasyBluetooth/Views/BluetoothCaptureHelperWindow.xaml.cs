using Localization2;
using Microsoft.UI.Xaml;

namespace EasyBluetooth.Views;

/// <summary>
/// The Bluetooth capture helper window; App.OpenBluetoothCaptureHelper opens it.
/// </summary>
public sealed partial class BluetoothCaptureHelperWindow : Window
{
    public BluetoothCaptureHelperWindow()
    {
        InitializeComponent();
        Title = Localizer.Translate("BluetoothCaptureHelperWindow.Title");
    }
}
