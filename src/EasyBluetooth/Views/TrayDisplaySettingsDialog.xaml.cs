/*
 * Edits the tray display choice on a working copy (the mode, a fixed device key and an ordered
 * priority list), which is loaded from AppSettings on construction and written back only when the
 * primary button passes validation. A catalogue of known devices is built from the main window's
 * non-placeholder devices, the saved priority entries and the saved fixed key. It fills the
 * fixed-device picker and, narrowed to connected entries not already listed, the add combo. Each
 * list edit renumbers positions, rebuilds the add combo and recomputes a preview by running
 * TraySelector against the live devices. The _isLoading flag mutes handlers while lists and
 * selections are set from code.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using App.Controls;
using App.Taskbar;
using EasyBluetooth.Models;
using EasyBluetooth.ViewModels;
using Localization2;

namespace EasyBluetooth.Views;

public sealed partial class TrayDisplaySettingsDialog : ContentDialog
{
    /// <summary>
    /// True while lists or combo selections are being set from code, so the collection handler
    /// skips its refreshes and the fixed-device handler does not overwrite the chosen key.
    /// </summary>
    private bool _isLoading;
    /// <summary>
    /// Catalogue unique by key, compared case-insensitively through FindKnown; live devices come
    /// first, then saved priority entries, then the saved fixed key.
    /// </summary>
    private readonly List<TrayPriorityEditorItem> _knownDevices = new();
    private TrayDisplayMode _editingMode;
    /// <summary>
    /// Empty means no fixed device is chosen; this is rejected on save only when the mode is
    /// FixedDevice.
    /// </summary>
    private string _editingFixedDeviceKey = string.Empty;

    /// <summary>
    /// Bound list whose order is the priority order; each item's Position mirrors its index plus
    /// one.
    /// </summary>
    public ObservableCollection<TrayPriorityEditorItem> PriorityDevices { get; } = new();

    public TrayDisplaySettingsDialog()
    {
        InitializeComponent();
        // Sizes this dialog through its own resource keys, so other dialogs are not affected.
        Resources["ContentDialogMinWidth"] = 680.0;
        Resources["ContentDialogMaxWidth"] = 760.0;
        Resources["ContentDialogMaxHeight"] = 760.0;
        // Subscribing before LoadWorkingCopy is harmless because loading sets _isLoading, so its
        // Clear and Add calls do not refresh once per item.
        PriorityDevices.CollectionChanged += OnPriorityDevicesCollectionChanged;
        ApplyLocalizedTexts();
        // Priority mode cannot be picked without VIP; LoadWorkingCopy and the save handler check
        // the same condition again.
        PriorityOrderRadio.IsEnabled = AuthService.IsVip;
        LoadWorkingCopy();
    }

    private void OnPriorityDevicesCollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        if (_isLoading)
        {
            return;
        }

        // Keeps positions, the add combo and the preview in step with any list change made outside
        // loading.
        RefreshPositions();
        RefreshAvailableDevices();
        RefreshPreview();
    }

    private void LoadWorkingCopy()
    {
        _isLoading = true;
        _editingMode = AppSettings.TrayDisplayMode;
        // A saved PriorityOrder falls back to LowestBattery for a non-VIP user, so the dialog
        // never opens on a mode whose radio is disabled.
        if (_editingMode == TrayDisplayMode.PriorityOrder && !AuthService.IsVip)
        {
            _editingMode = TrayDisplayMode.LowestBattery;
        }

        _editingFixedDeviceKey = AppSettings.TraySelectedDeviceId ?? string.Empty;

        // Must run after _editingFixedDeviceKey is set, because it adds the saved fixed key as an
        // entry when no live or saved device matches it.
        BuildKnownDevices();
        PriorityDevices.Clear();
        // Saved entries keep their order; name and status come from the catalogue when a match
        // exists, otherwise the saved name with Disconnected status.
        foreach (TrayPriorityDevice item in AppSettings.GetTrayPriorityDevices())
        {
            TrayPriorityEditorItem? matched = FindKnown(item.DeviceKey);
            PriorityDevices.Add(new TrayPriorityEditorItem
            {
                DeviceKey = item.DeviceKey,
                DisplayName = matched?.DisplayName ?? item.DisplayName,
                StatusText = matched?.StatusText ?? L("TrayDisplaySettingsDialog.Status.Disconnected")
            });
        }

        SelectModeRadio(_editingMode);
        RefreshFixedDeviceItems();
        RefreshPositions();
        RefreshAvailableDevices();
        RefreshPanelVisibility();
        RefreshPreview();
        _isLoading = false;
    }

    private void BuildKnownDevices()
    {
        _knownDevices.Clear();

        // Live devices are read only when the main window is a MainWindow2 with a
        // MainWindowViewModel; otherwise the catalogue holds only saved entries.
        if (App.MainWindow is MainWindow2 { ViewModel: MainWindowViewModel viewModel })
        {
            foreach (DeviceModel device in viewModel.Devices.Where(device => !device.IsPlaceholder))
            {
                string key = ResolveDeviceKey(device);
                // Blank keys and repeats are skipped, so if two live devices resolve to the same
                // key, only the first is kept.
                if (string.IsNullOrWhiteSpace(key) || FindKnown(key) is not null)
                {
                    continue;
                }

                _knownDevices.Add(new TrayPriorityEditorItem
                {
                    DeviceKey = key,
                    DisplayName = device.DisplayName,
                    StatusText = L("TrayDisplaySettingsDialog.Status.Connected")
                });
            }
        }

        // Saved devices not currently live are added as Hidden or Disconnected, which keeps them
        // out of the add combo.
        foreach (TrayPriorityDevice saved in AppSettings.GetTrayPriorityDevices())
        {
            if (FindKnown(saved.DeviceKey) is null)
            {
                _knownDevices.Add(new TrayPriorityEditorItem
                {
                    DeviceKey = saved.DeviceKey,
                    DisplayName = saved.DisplayName,
                    StatusText = AppSettings.IsHiddenDevice(saved.DeviceKey)
                        ? L("TrayDisplaySettingsDialog.Status.Hidden")
                        : L("TrayDisplaySettingsDialog.Status.Disconnected")
                });
            }
        }

        // A fixed key with no match still gets an entry, so the picker can show it, named by its
        // custom name or a generic saved-device label.
        if (!string.IsNullOrWhiteSpace(_editingFixedDeviceKey) && FindKnown(_editingFixedDeviceKey) is null)
        {
            _knownDevices.Add(new TrayPriorityEditorItem
            {
                DeviceKey = _editingFixedDeviceKey,
                DisplayName = AppSettings.GetCustomDeviceName(_editingFixedDeviceKey) ?? L("TrayDisplaySettingsDialog.SavedDevice"),
                StatusText = L("TrayDisplaySettingsDialog.Status.Disconnected")
            });
        }
    }

    private void ApplyLocalizedTexts()
    {
        Title = L("TrayDisplaySettingsDialog.Title");
        PrimaryButtonText = L("Common.Save");
        CloseButtonText = L("Common.Cancel");
        IntroText.Text = L("TrayDisplaySettingsDialog.Intro");
        LowestBatteryTitleText.Text = L("TrayDisplaySettingsDialog.Mode.Lowest.Title");
        LowestBatteryDescriptionText.Text = L("TrayDisplaySettingsDialog.Mode.Lowest.Description");
        FixedDeviceTitleText.Text = L("TrayDisplaySettingsDialog.Mode.Fixed.Title");
        FixedDeviceDescriptionText.Text = L("TrayDisplaySettingsDialog.Mode.Fixed.Description");
        PriorityOrderTitleText.Text = L("TrayDisplaySettingsDialog.Mode.Priority.Title");
        PriorityOrderVipBadgeText.Text = L("TrayDisplaySettingsDialog.Mode.Priority.Badge");
        PriorityOrderDescriptionText.Text = L("TrayDisplaySettingsDialog.Mode.Priority.Description");
        FixedDevicePickerLabel.Text = L("TrayDisplaySettingsDialog.FixedDevice.Label");
        PriorityListLabel.Text = L("TrayDisplaySettingsDialog.PriorityList.Label");
        AvailableDeviceCombo.PlaceholderText = L("TrayDisplaySettingsDialog.Available.Placeholder");
        AddPriorityButton.Content = L("TrayDisplaySettingsDialog.Add");
        PreviewLabel.Text = L("TrayDisplaySettingsDialog.Preview.Label");
        ResetButton.Content = L("TrayDisplaySettingsDialog.Reset");
    }

    private void SelectModeRadio(TrayDisplayMode mode)
    {
        // Any mode other than the two listed selects LowestBatteryRadio.
        ModeRadioButtons.SelectedItem = mode switch
        {
            TrayDisplayMode.FixedDevice => FixedDeviceRadio,
            TrayDisplayMode.PriorityOrder => PriorityOrderRadio,
            _ => LowestBatteryRadio
        };
    }

    private void OnModeSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The mode comes from the selected radio's Tag parsed as TrayDisplayMode; if parsing
        // fails, the previous mode is kept but panels and preview still refresh.
        if (ModeRadioButtons.SelectedItem is RadioButton { Tag: string tag } && Enum.TryParse(tag, out TrayDisplayMode mode))
        {
            _editingMode = mode;
        }

        RefreshPanelVisibility();
        RefreshPreview();
    }

    private void OnFixedDeviceSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isLoading)
        {
            return;
        }

        // Clearing the selection empties the key, which save validation then rejects in
        // FixedDevice mode.
        _editingFixedDeviceKey = FixedDeviceCombo.SelectedItem is TrayPriorityEditorItem item
            ? item.DeviceKey
            : string.Empty;
        HideValidation();
        RefreshPreview();
    }

    private void OnAddPriorityClick(object sender, RoutedEventArgs e)
    {
        if (AvailableDeviceCombo.SelectedItem is not TrayPriorityEditorItem selected)
        {
            return;
        }

        // A clone is added so the list entry and the combo item are separate objects; the combo is
        // rebuilt right after so the added device drops out of it.
        PriorityDevices.Add(selected.Clone());
        RefreshPositions();
        RefreshAvailableDevices();
        RefreshPreview();
    }

    private void OnRemovePriorityClick(object sender, RoutedEventArgs e)
    {
        // The row button's DataContext is the list item it belongs to, which tells the handler
        // which entry to act on.
        if ((sender as FrameworkElement)?.DataContext is TrayPriorityEditorItem item)
        {
            PriorityDevices.Remove(item);
            RefreshPositions();
            RefreshAvailableDevices();
            RefreshPreview();
        }
    }

    private void OnMoveUpClick(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not TrayPriorityEditorItem item)
        {
            return;
        }

        int index = PriorityDevices.IndexOf(item);
        // Index 0 is already at the top and -1 means not found, so neither moves.
        if (index > 0)
        {
            PriorityDevices.Move(index, index - 1);
            RefreshPositions();
            RefreshPreview();
        }
    }

    private void OnMoveDownClick(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not TrayPriorityEditorItem item)
        {
            return;
        }

        int index = PriorityDevices.IndexOf(item);
        if (index >= 0 && index < PriorityDevices.Count - 1)
        {
            PriorityDevices.Move(index, index + 1);
            RefreshPositions();
            RefreshPreview();
        }
    }

    /// <summary>
    /// Reset changes only the working copy; nothing is stored until Save.
    /// </summary>
    private void OnResetClick(object sender, RoutedEventArgs e)
    {
        _editingMode = TrayDisplayMode.LowestBattery;
        _editingFixedDeviceKey = string.Empty;
        PriorityDevices.Clear();
        SelectModeRadio(_editingMode);
        RefreshFixedDeviceItems();
        RefreshPositions();
        RefreshAvailableDevices();
        RefreshPanelVisibility();
        RefreshPreview();
        HideValidation();
    }

    private void OnPrimaryButtonClick(ContentDialog sender, ContentDialogButtonClickEventArgs args)
    {
        // A failed check sets args.Cancel so the dialog stays open with the message shown; VIP
        // status is read again at save time.
        if (_editingMode == TrayDisplayMode.PriorityOrder && !AuthService.IsVip)
        {
            ValidationText.Text = L("TrayDisplaySettingsDialog.Validation.PriorityRequiresVip");
            ValidationText.Visibility = Visibility.Visible;
            args.Cancel = true;
            return;
        }

        if (_editingMode == TrayDisplayMode.FixedDevice && string.IsNullOrWhiteSpace(_editingFixedDeviceKey))
        {
            ValidationText.Text = L("TrayDisplaySettingsDialog.Validation.FixedRequired");
            ValidationText.Visibility = Visibility.Visible;
            args.Cancel = true;
            return;
        }

        // Only key and display name are stored; Position and StatusText exist only in the editor.
        AppSettings.SetTrayPriorityDevices(PriorityDevices.Select(item => new TrayPriorityDevice
        {
            DeviceKey = item.DeviceKey,
            DisplayName = item.DisplayName
        }));
        // The fixed key is stored even when another mode is chosen, so it is kept for a later
        // switch back.
        AppSettings.TraySelectedDeviceId = _editingFixedDeviceKey;
        AppSettings.TrayDisplayMode = _editingMode;
        Services.Logger.Info($"[TrayDisplaySettings] 保存完成: mode={_editingMode}, fixed={_editingFixedDeviceKey}, priorityCount={PriorityDevices.Count}");
    }

    private void RefreshFixedDeviceItems()
    {
        // Guarded so that setting ItemsSource and SelectedItem does not run
        // OnFixedDeviceSelectionChanged and replace _editingFixedDeviceKey with an interim or
        // empty value.
        _isLoading = true;
        // Setting null before assigning a fresh copy makes the combo rebind.
        FixedDeviceCombo.ItemsSource = null;
        FixedDeviceCombo.ItemsSource = _knownDevices.ToList();
        FixedDeviceCombo.SelectedItem = _knownDevices.FirstOrDefault(item =>
            string.Equals(item.DeviceKey, _editingFixedDeviceKey, StringComparison.OrdinalIgnoreCase));
        _isLoading = false;
    }

    private void RefreshAvailableDevices()
    {
        // Case-insensitive, so a listed key hides its catalogue entry whatever its casing.
        HashSet<string> priorityKeys = PriorityDevices.Select(item => item.DeviceKey).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Connection is judged by comparing the localized status text, so only live devices from
        // the main window qualify; saved-only entries never appear.
        List<TrayPriorityEditorItem> available = _knownDevices
            .Where(item => item.StatusText == L("TrayDisplaySettingsDialog.Status.Connected") && !priorityKeys.Contains(item.DeviceKey))
            .Select(item => item.Clone())
            .ToList();

        AvailableDeviceCombo.ItemsSource = null;
        AvailableDeviceCombo.ItemsSource = available;
        // The first device is preselected, and Add is disabled when nothing is left to add.
        AvailableDeviceCombo.SelectedIndex = available.Count > 0 ? 0 : -1;
        AddPriorityButton.IsEnabled = available.Count > 0;
    }

    private void RefreshPositions()
    {
        for (int i = 0; i < PriorityDevices.Count; i++)
        {
            // Positions are 1-based: three items become 1, 2, 3.
            PriorityDevices[i].Position = i + 1;
        }
    }

    private void RefreshPanelVisibility()
    {
        FixedDevicePanel.Visibility = _editingMode == TrayDisplayMode.FixedDevice
            ? Visibility.Visible
            : Visibility.Collapsed;
        PriorityOrderPanel.Visibility = _editingMode == TrayDisplayMode.PriorityOrder
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    private void RefreshPreview()
    {
        // Without the main window's view model there is nothing to preview, so a dash pair is
        // shown.
        MainWindowViewModel? viewModel = App.MainWindow is MainWindow2 { ViewModel: MainWindowViewModel vm } ? vm : null;
        if (viewModel is null)
        {
            PreviewValueText.Text = "--";
            return;
        }

        // IsConnected is true for a sleeping device, otherwise true unless the status contains
        // DISCONNECTED or OFFLINE in any case; "Offline" on an awake device gives false. IsHidden
        // checks both the resolved key and the DeviceId.
        IEnumerable<TraySelectionCandidate> candidates = viewModel.Devices.Select(device => new TraySelectionCandidate
        {
            DeviceKey = ResolveDeviceKey(device),
            AlternateKey = device.DeviceId ?? string.Empty,
            DisplayName = device.DisplayName,
            BatteryLevel = device.BatteryLevel,
            IsConnected = device.IsSleeping || !(device.ConnectionStatus ?? string.Empty).Contains("DISCONNECTED", StringComparison.OrdinalIgnoreCase) && !(device.ConnectionStatus ?? string.Empty).Contains("OFFLINE", StringComparison.OrdinalIgnoreCase),
            IsHidden = AppSettings.IsHiddenDevice(ResolveDeviceKey(device)) || (!string.IsNullOrWhiteSpace(device.DeviceId) && AppSettings.IsHiddenDevice(device.DeviceId)),
            IsPlaceholder = device.IsPlaceholder,
            IsBatteryRestricted = device.IsBatteryRestricted
        });

        // The preview runs the selector on the unsaved mode, fixed key and list order, so it shows
        // what Save would produce right now.
        TraySelectionResult preview = TraySelector.SelectTrayDevice(
            candidates,
            _editingMode,
            _editingFixedDeviceKey,
            PriorityDevices.Select(item => item.DeviceKey));

        // A negative battery value shows a dash pair instead of a percent, for example "Earbuds ·
        // 80%" versus "Earbuds · --".
        PreviewValueText.Text = preview.Device is null
            ? L("TrayDisplaySettingsDialog.Preview.None")
            : preview.BatteryValue >= 0
                ? $"{preview.Device.DisplayName} · {preview.BatteryValue}%"
                : $"{preview.Device.DisplayName} · --";
    }

    private void HideValidation()
    {
        ValidationText.Visibility = Visibility.Collapsed;
        ValidationText.Text = string.Empty;
    }

    private TrayPriorityEditorItem? FindKnown(string key)
    {
        // Case-insensitive, returning the first match or null.
        return _knownDevices.FirstOrDefault(item => string.Equals(item.DeviceKey, key, StringComparison.OrdinalIgnoreCase));
    }

    private static string ResolveDeviceKey(DeviceModel device)
    {
        // UserConfigKey wins when not blank, then DeviceId, then Name, else empty; an empty key is
        // skipped by BuildKnownDevices.
        return string.IsNullOrWhiteSpace(device.UserConfigKey)
            ? device.DeviceId ?? device.Name ?? string.Empty
            : device.UserConfigKey;
    }

    private static string L(string key)
    {
        // Every text key in this dialog goes through this one lookup.
        return Localizer.Translate(key);
    }
}
