/*
 * Groups the container panel with its modifier and key combo boxes, so one hotkey selector row is
 * handled as a single unit.
 */
using EasyBluetooth.Models;
using EasyBluetooth.Services;
using EasyBluetooth.Services.DeviceControl;

using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace EasyBluetooth.Views;

internal sealed class HotkeySelectorRow(StackPanel container, ComboBox modifierComboBox, ComboBox keyComboBox)
{
    public StackPanel Container { get; } = container;
    public ComboBox ModifierComboBox { get; } = modifierComboBox;
    public ComboBox KeyComboBox { get; } = keyComboBox;
}
