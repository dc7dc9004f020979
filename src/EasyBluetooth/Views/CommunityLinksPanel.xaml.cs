/*
 * Lets the user copy a fixed text to the system clipboard with a button. Any failure is written to
 * the log instead of being thrown.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using System;
using Microsoft.UI.Xaml.Data;
using Windows.ApplicationModel.DataTransfer;
using EasyBluetooth.Services;

namespace EasyBluetooth.Views;

public sealed partial class CommunityLinksPanel : UserControl
{
    public CommunityLinksPanel()
    {
        this.InitializeComponent();
    }

    private void QqCopyButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var package = new DataPackage();
            package.SetText("123456789");
            // If building the package or setting the clipboard throws, the handler below logs only
            // the message, so a failed copy never escapes the click handler.
            Clipboard.SetContent(package);
        }
        catch (Exception ex)
        {
            Logger.Error("[Community] 复制QQ群号失败: " + ex.Message);
        }
    }
}
