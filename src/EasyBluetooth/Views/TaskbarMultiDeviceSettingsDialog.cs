/*
 * Builds a dialog where the user picks which devices the multi-device tray icon shows and in what
 * order, and sets its position and icon and battery sizes; each change is written to AppSettings
 * at once. Opening subscribes to the view model's device collections, each device's property
 * changes and the settings-changed event, and closing removes those subscriptions and disposes the
 * rows. Any of these events restarts a 100 ms timer, so a burst of changes leads to one
 * RefreshRows call. RefreshRows rebuilds the Selected and Other lists from the stored selection
 * and the known devices, while the _updating and _dragging flags keep programmatic UI changes and
 * drags from writing back or refreshing mid-operation.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using App.Controls;
using App.Taskbar;
using EasyBluetooth.Models;
using EasyBluetooth.Services;
using EasyBluetooth.ViewModels;
using Localization2;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;

namespace EasyBluetooth.Views;

// 多设备托盘图标的独立设置窗口。
// 它绑定提交时保存的多设备配置，不进入 SettingsWindow 的 Apply/Cancel 草稿流程。
public sealed class TaskbarMultiDeviceSettingsDialog : ContentDialog
{
    readonly MainWindowViewModel _viewModel;
    readonly ComboBox _mode = new() { HorizontalAlignment = HorizontalAlignment.Left };
    readonly Slider _iconSize = SizeSlider(50);
    readonly Slider _batterySize = SizeSlider(50);
    readonly TextBlock _iconValue = new(), _batteryValue = new();
    readonly TextBlock _empty = new() { TextWrapping = TextWrapping.Wrap };
    readonly StackPanel _custom = new() { Spacing = 8 };
    readonly TextBlock _allHint = Text("AllHint");
    /// <summary>
    /// _selected holds the custom selection in stored order, and _available holds every visible
    /// device that is not selected.
    /// </summary>
    readonly ObservableCollection<TaskbarDeviceRowItem> _selected = new(), _available = new();
    /// <summary>
    /// Caches one row object per device key, ignoring case, so refreshes reuse the same instances
    /// and the list containers keep their items.
    /// </summary>
    readonly Dictionary<string, TaskbarDeviceRowItem> _rows = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Maps each watched device to the IconConfig object it had when subscribed, so a replaced
    /// config can be unsubscribed.
    /// </summary>
    readonly Dictionary<DeviceModel, DeviceIconModel?> _observed = [];
    readonly DispatcherQueueTimer _refreshTimer;
    /// <summary>
    /// _updating is true only inside RefreshRows, so the mode box, sliders and checkboxes it sets
    /// do not save settings again. _dragging pauses refreshes while the Selected list is being
    /// reordered.
    /// </summary>
    bool _active, _updating, _dragging;
    /// <summary>
    /// Bumped when a drag starts and when the dialog closes, so a drag-completion callback queued
    /// earlier sees a different value and does nothing.
    /// </summary>
    int _dragVersion;
    ListView? _selectedList, _availableList;

    public TaskbarMultiDeviceSettingsDialog(MainWindowViewModel viewModel)
    {
        _viewModel = viewModel;
        // The localized title has any trailing ellipsis removed, so text meant for a menu entry
        // reads as a window title.
        Title = L("Settings").TrimEnd('…');
        CloseButtonText = Localizer.Translate("Common.Close");
        Resources["ContentDialogMinWidth"] = 480d;
        Resources["ContentDialogMaxWidth"] = 640d;
        // The timer is one-shot, and QueueRefresh stops and restarts it. Its tick is skipped while
        // closed or dragging, and a finished drag queues its own refresh.
        _refreshTimer = DispatcherQueue.GetForCurrentThread().CreateTimer();
        _refreshTimer.Interval = TimeSpan.FromMilliseconds(100);
        _refreshTimer.IsRepeating = false;
        _refreshTimer.Tick += (_, _) => { if (_active && !_dragging) RefreshRows(); };

        var panel = new StackPanel { Spacing = 12, Padding = new(0, 0, 16, 0) };
        panel.Children.Add(Text("ChangesApplyImmediately"));
        panel.Children.Add(Text("Devices", true));
        _mode.Items.Add(L("All")); _mode.Items.Add(L("Custom"));
        // Ignored while RefreshRows sets the index itself or while closed. Index 1 means Custom
        // and anything else All, and the current device states are passed to the helper along with
        // the new mode.
        _mode.SelectionChanged += (_, _) =>
        {
            if (_updating || !_active) return;
            AppSettings.TrayMultiDeviceSelection = DeviceSettingsHelper.ApplyMode(
                AppSettings.TrayMultiDeviceSelection,
                _mode.SelectedIndex == 1 ? DeviceMode.Custom : DeviceMode.All,
                CurrentStates());
            RefreshRows();
        };
        panel.Children.Add(_mode);
        panel.Children.Add(_allHint);
        panel.Children.Add(_custom);
        _custom.Children.Add(Text("SelectionHint"));
        _custom.Children.Add(Text("Selected", true));
        var style = new Style(typeof(ListViewItem));
        style.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch));
        var template = CreateRowTemplate();
        var selectedList = new ListView { ItemContainerStyle = style, ItemTemplate = template, ItemsSource = _selected,
            SelectionMode = ListViewSelectionMode.Single, CanDragItems = true, CanReorderItems = true, AllowDrop = true, MaxHeight = 230 };
        _selectedList = selectedList;
        selectedList.ContainerContentChanging += OnContainerContentChanging;
        // 拖动会真实修改 ObservableCollection；完成事件只负责保存并刷新。
        selectedList.DragItemsStarting += (_, _) => BeginReorder();
        selectedList.DragItemsCompleted += (_, _) => CompleteReorder();
        _custom.Children.Add(selectedList);
        _custom.Children.Add(_empty);
        _custom.Children.Add(Text("Other", true));
        var availableList = new ListView { ItemContainerStyle = style, ItemTemplate = template, ItemsSource = _available,
            SelectionMode = ListViewSelectionMode.None, MaxHeight = 190 };
        _availableList = availableList;
        availableList.ContainerContentChanging += OnContainerContentChanging;
        _custom.Children.Add(availableList);
        panel.Children.Add(Text("Position", true));
        panel.Children.Add(Text("DragHint"));
        var reset = new Button { Content = L("ResetPosition") };
        // Clears the saved position ratio and does not refresh the rows, since no row shows the
        // position.
        reset.Click += (_, _) => AppSettings.TrayMultiDevicePositionRatio = null;
        panel.Children.Add(reset);
        panel.Children.Add(Text("Size", true));
        panel.Children.Add(SizeControl("IconSize", _iconSize, _iconValue));
        panel.Children.Add(SizeControl("BatterySize", _batterySize, _batteryValue));
        var restoreSize = new Button { Content = L("ResetSize") };
        // Sets both scales back to 100 percent, then refreshes so the sliders and percentage
        // labels show the new values.
        restoreSize.Click += (_, _) => { AppSettings.TrayMultiDeviceIconScalePercent = 100; AppSettings.TrayMultiDeviceBatteryScalePercent = 100; RefreshRows(); };
        panel.Children.Add(restoreSize);
        Content = new ScrollViewer { Content = panel, MaxHeight = 600 };
        _iconSize.ValueChanged += (_, e) => SetSize(true, e.NewValue);
        _batterySize.ValueChanged += (_, e) => SetSize(false, e.NewValue);
        Opened += OnOpened;
        Closed += OnClosed;
    }

    static string L(string key) => Localizer.Translate($"TaskbarMulti.{key}");
    static TextBlock Text(string key, bool heading = false) => new() { Text = L(key), TextWrapping = TextWrapping.Wrap, FontWeight = heading ? Microsoft.UI.Text.FontWeights.SemiBold : Microsoft.UI.Text.FontWeights.Normal, Opacity = heading ? 1 : .75 };
    /// <summary>
    /// Every slider runs from its minimum up to 150 percent in steps of 5 and starts at 100.
    /// </summary>
    static Slider SizeSlider(int minimum) => new() { Minimum = minimum, Maximum = 150, Value = 100, StepFrequency = 5, SmallChange = 5, LargeChange = 10 };
    static Grid SizeControl(string key, Slider slider, TextBlock value)
    {
        var grid = new Grid { ColumnSpacing = 12, RowSpacing = 2 };
        grid.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new() { Width = new(60) });
        grid.RowDefinitions.Add(new() { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new() { Height = GridLength.Auto });
        var title = Text(key);
        Grid.SetColumnSpan(title, 2);
        grid.Children.Add(title);
        Grid.SetRow(slider, 1);
        grid.Children.Add(slider);
        value.VerticalAlignment = VerticalAlignment.Center;
        value.HorizontalAlignment = HorizontalAlignment.Right;
        Grid.SetColumn(value, 1); Grid.SetRow(value, 1);
        grid.Children.Add(value);
        AutomationProperties.SetName(slider, L(key));
        return grid;
    }
    void SetSize(bool icon, double value)
    {
        if (!_active || _updating) return;
        // Snaps to the nearest multiple of 5 before normalizing. For example, 87 gives 87/5 =
        // 17.4, rounded to 17, so 85. UpdateSizes then writes the stored value back into the
        // slider, which moves the thumb to the snapped value.
        var rounded = TaskbarLayout.NormalizeScale((int)Math.Round(value / 5d) * 5);
        if (icon) AppSettings.TrayMultiDeviceIconScalePercent = rounded;
        else AppSettings.TrayMultiDeviceBatteryScalePercent = rounded;
        UpdateSizes();
    }
    void UpdateSizes()
    {
        _iconSize.Value = AppSettings.TrayMultiDeviceIconScalePercent;
        _batterySize.Value = AppSettings.TrayMultiDeviceBatteryScalePercent;
        _iconValue.Text = $"{AppSettings.TrayMultiDeviceIconScalePercent}%";
        _batteryValue.Text = $"{AppSettings.TrayMultiDeviceBatteryScalePercent}%";
    }

    void OnOpened(ContentDialog sender, ContentDialogOpenedEventArgs args)
    {
        _active = true;
        _viewModel.Devices.CollectionChanged += OnCollectionChanged;
        _viewModel.HiddenDevices.CollectionChanged += OnCollectionChanged;
        // Subscriptions are made only while the dialog is open, and OnClosed removes each one
        // again.
        AppSettings.TrayMultiDeviceSettingsChanged += QueueRefresh;
        RefreshRows();
    }
    void OnClosed(ContentDialog sender, ContentDialogClosedEventArgs args)
    {
        // Clearing _active first makes queued callbacks and the timer tick do nothing. Bumping
        // _dragVersion cancels any pending drag completion.
        _active = false; _dragVersion++; _refreshTimer.Stop();
        _viewModel.Devices.CollectionChanged -= OnCollectionChanged;
        _viewModel.HiddenDevices.CollectionChanged -= OnCollectionChanged;
        AppSettings.TrayMultiDeviceSettingsChanged -= QueueRefresh;
        foreach (var observed in _observed) { observed.Key.PropertyChanged -= OnPropertyChanged; if (observed.Value != null) observed.Value.PropertyChanged -= OnPropertyChanged; }
        _observed.Clear();
        foreach (var item in _rows.Values) item.Dispose();
        _rows.Clear();
    }
    void OnCollectionChanged(object? sender, NotifyCollectionChangedEventArgs args) => QueueRefresh();
    void OnPropertyChanged(object? sender, PropertyChangedEventArgs args) => QueueRefresh();
    /// <summary>
    /// Restarts the timer from the dialog's dispatcher. _active is checked both before and inside
    /// the queued callback, because the dialog may close between the two.
    /// </summary>
    void QueueRefresh() { if (_active) DispatcherQueue.TryEnqueue(() => { if (_active) { _refreshTimer.Stop(); _refreshTimer.Start(); } }); }
    /// <summary>
    /// Visible and hidden devices are joined, placeholders and devices with a blank order key are
    /// dropped, and duplicates by key are removed ignoring case. DistinctBy keeps the first match,
    /// so a device's entry in Devices is kept over its entry in HiddenDevices.
    /// </summary>
    IEnumerable<DeviceModel> KnownModels() => _viewModel.Devices.Concat(_viewModel.HiddenDevices).Where(d => !d.IsPlaceholder && !string.IsNullOrWhiteSpace(DeviceOrderService.GetOrderKey(d))).DistinctBy(DeviceOrderService.GetOrderKey, StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// A device counts as hidden if it is in the hidden collection, or if its order key or its
    /// non-blank DeviceId is marked hidden in settings.
    /// </summary>
    bool Hidden(DeviceModel device) => _viewModel.HiddenDevices.Contains(device) ||
        AppSettings.IsHiddenDevice(DeviceOrderService.GetOrderKey(device)) ||
        (!string.IsNullOrWhiteSpace(device.DeviceId) && AppSettings.IsHiddenDevice(device.DeviceId!));
    IEnumerable<DeviceRecord> CurrentStates() =>
        KnownModels().Select(d => new DeviceRecord(DeviceOrderService.GetOrderKey(d), d.DisplayName, d.BatteryLevel, d.IsBatteryRestricted, false, false, Hidden(d), false));

    void Observe(IEnumerable<DeviceModel> models)
    {
        // Devices no longer present lose both their own handler and their icon-config handler.
        // Present devices are subscribed once, and only their config subscription is swapped when
        // IconConfig becomes a different object.
        var present = models.ToHashSet();
        foreach (var removed in _observed.Keys.Except(present).ToArray())
        {
            removed.PropertyChanged -= OnPropertyChanged;
            if (_observed[removed] is { } removedConfig) removedConfig.PropertyChanged -= OnPropertyChanged;
            _observed.Remove(removed);
        }
        foreach (var model in present)
        {
            if (_observed.TryGetValue(model, out var oldConfig))
            {
                if (ReferenceEquals(oldConfig, model.IconConfig)) continue;
                if (oldConfig != null) oldConfig.PropertyChanged -= OnPropertyChanged;
            }
            else
            {
                model.PropertyChanged += OnPropertyChanged;
            }
            _observed[model] = model.IconConfig;
            if (model.IconConfig != null) model.IconConfig.PropertyChanged += OnPropertyChanged;
        }
    }
    static void Sync(ObservableCollection<TaskbarDeviceRowItem> target, IReadOnlyList<TaskbarDeviceRowItem> desired)
    {
        // Removes unwanted items from the end first, then inserts or moves each wanted item into
        // place, reusing existing instances. Example: target [A,B,C], desired [C,A]. Removing B
        // leaves [A,C]; C moves from index 1 to 0, giving [C,A]; A is already at index 1.
        for (int i = target.Count - 1; i >= 0; i--) if (!desired.Contains(target[i])) target.RemoveAt(i);
        for (int i = 0; i < desired.Count; i++)
        {
            int current = target.IndexOf(desired[i]);
            if (current < 0) target.Insert(i, desired[i]);
            else if (current != i) target.Move(current, i);
        }
    }
    void RefreshRows()
    {
        if (!_active || _dragging) return;
        _updating = true;
        try
        {
            var models = KnownModels().ToArray();
            Observe(models);
            // KnownModels already removed duplicate keys with the same case-insensitive comparer,
            // so ToDictionary cannot meet a duplicate key here.
            var byKey = models.ToDictionary(DeviceOrderService.GetOrderKey, StringComparer.OrdinalIgnoreCase);
            var selection = AppSettings.TrayMultiDeviceSelection;
            var states = CurrentStates().ToArray();
            // Changes the selection object in place. The result is written back to AppSettings
            // only when one of the helpers reports a change.
            var changed = DeviceSettingsHelper.MergeDiscovered(selection, states);
            changed |= DeviceSettingsHelper.RefreshNames(selection, states);
            if (changed)
                AppSettings.TrayMultiDeviceSelection = selection;
            var customs = selection.CustomDevices ?? [];
            var selectedKeys = customs.Select(d => d.DeviceKey).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Display names used by more than one known device, ignoring case. Their rows get
            // extra status text so they can be told apart.
            var duplicates = models.GroupBy(d => d.DisplayName, StringComparer.OrdinalIgnoreCase).Where(g => g.Count() > 1).Select(g => g.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);
            TaskbarDeviceRowItem Row(string key, string name, bool chosen)
            {
                // A row's selected state is fixed when the row is created. When a device moves
                // between lists, its old row is disposed and a new one is made with the other
                // state.
                if (!_rows.TryGetValue(key, out var row) || row.IsSelected != chosen) { row?.Dispose(); _rows[key] = row = new(key, chosen); }
                byKey.TryGetValue(key, out var model);
                // Status is chosen in this order: Missing when no known device has the key, then
                // Hidden, then Sleeping, then Offline when ConnectionStatus contains OFFLINE or
                // DISCONNECTED ignoring case, and Connected otherwise.
                var status = model is null ? L("Missing") : Hidden(model) ? L("Hidden")
                    : model.IsSleeping ? L("Sleeping") : (model.ConnectionStatus ?? "").Contains("OFFLINE", StringComparison.OrdinalIgnoreCase) || (model.ConnectionStatus ?? "").Contains("DISCONNECTED", StringComparison.OrdinalIgnoreCase) ? L("Offline") : L("Connected");
                // Appends the source and the last eight characters of the key, or the whole key if
                // it is shorter. A key ending in "…0123456789" shows "23456789".
                if (duplicates.Contains(name)) status += $" · {model?.Source} · {key[^Math.Min(8, key.Length)..]}";
                row.Update(model, name, status, model is null || Hidden(model));
                return row;
            }
            // Selected rows follow the stored custom order and include devices that are currently
            // missing. They use the live display name when the device is known and the saved name
            // otherwise.
            var wantedSelected = customs.Select(d => Row(d.DeviceKey, byKey.TryGetValue(d.DeviceKey, out var model) ? model.DisplayName : d.DisplayName, true)).ToArray();
            var wantedAvailable = models.Where(d => !Hidden(d) && !selectedKeys.Contains(DeviceOrderService.GetOrderKey(d))).Select(d => Row(DeviceOrderService.GetOrderKey(d), d.DisplayName, false)).ToArray();
            foreach (var row in _selected.Where(r => !wantedSelected.Contains(r)).ToArray()) _selected.Remove(row);
            foreach (var row in _available.Where(r => !wantedAvailable.Contains(r)).ToArray()) _available.Remove(row);
            Sync(_selected, wantedSelected); Sync(_available, wantedAvailable);
            // Rows are disposed once their key belongs neither to a known device nor to the custom
            // selection. Keys that are selected but missing keep their row.
            foreach (var key in _rows.Keys.Where(k => !byKey.ContainsKey(k) && !selectedKeys.Contains(k)).ToArray()) { _rows[key].Dispose(); _rows.Remove(key); }
            // Each selected row is given its index and the total count of selected rows.
            for (int i = 0; i < _selected.Count; i++) _selected[i].SetPosition(i, _selected.Count);
            _mode.SelectedIndex = selection.Mode == DeviceMode.Custom ? 1 : 0;
            _custom.Visibility = selection.Mode == DeviceMode.Custom ? Visibility.Visible : Visibility.Collapsed;
            _allHint.Visibility = selection.Mode == DeviceMode.All ? Visibility.Visible : Visibility.Collapsed;
            _empty.Text = L("NoSelection"); _empty.Visibility = _selected.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            UpdateSizes();
            SynchronizeChecks();
            // Containers that are not yet realized are skipped on the first pass. A second pass
            // runs at low priority and connects their checkboxes once they exist.
            DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () => { if (_active && !_dragging) SynchronizeChecks(); });
        }
        finally { _updating = false; }
    }

    void BeginReorder() { _dragging = true; _dragVersion++; }
    void CompleteReorder()
    {
        var version = _dragVersion;
        // Runs after the drag has finished updating _selected. It is skipped if a newer drag
        // started or the dialog closed, which both bump the version.
        DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () =>
        {
            if (version != _dragVersion) return;
            _dragging = false;
            if (!_active) return;
            Logger.LogDebug($"[TaskbarMultiSettings] Reorder completed: kind=drag, count={_selected.Count}");
            SaveOrder();
            QueueRefresh();
        });
    }

    /// <summary>
    /// The handlers find RowCheck, RowName, RowUp and RowDown with FindName, so renaming these
    /// elements in the template breaks the wiring.
    /// </summary>
    static DataTemplate CreateRowTemplate() => (DataTemplate)Microsoft.UI.Xaml.Markup.XamlReader.Load("""
        <DataTemplate xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation"
              xmlns:x="http://schemas.microsoft.com/winfx/2006/xaml">
    <Grid Padding="4" ColumnSpacing="8" HorizontalAlignment="Stretch" Opacity="{Binding RowOpacity}">
        <Grid.ColumnDefinitions>
            <ColumnDefinition Width="Auto"/><ColumnDefinition Width="28"/>
            <ColumnDefinition Width="*"/><ColumnDefinition Width="Auto"/>
        </Grid.ColumnDefinitions>
        <CheckBox x:Name="RowCheck" MinWidth="0" Width="28" Padding="0" VerticalAlignment="Center"
                  AutomationProperties.Name="{Binding DisplayName}"/>
        <Grid Grid.Column="1" Width="28" Height="28" VerticalAlignment="Center">
            <FontIcon Glyph="{Binding Glyph}" FontFamily="Segoe MDL2 Assets" FontSize="22" Visibility="{Binding GlyphVisibility}"/>
            <Image Source="{Binding Icon}" Width="28" Height="28" Stretch="Uniform" Visibility="{Binding ImageVisibility}"/>
        </Grid>
        <StackPanel Grid.Column="2" VerticalAlignment="Center">
            <TextBlock x:Name="RowName" Text="{Binding DisplayName}" TextTrimming="CharacterEllipsis"/>
            <TextBlock Text="{Binding StatusText}" FontSize="12" Opacity="0.65" TextWrapping="Wrap"/>
        </StackPanel>
        <StackPanel Grid.Column="3" Orientation="Horizontal" Spacing="4" Visibility="{Binding ButtonsVisibility}">
            <Button x:Name="RowUp" Content="↑" Padding="8,2,8,2" IsEnabled="{Binding UpEnabled}"/>
            <Button x:Name="RowDown" Content="↓" Padding="8,2,8,2" IsEnabled="{Binding DownEnabled}"/>
        </StackPanel>
    </Grid>
</DataTemplate>
""");

    void OnContainerContentChanging(ListViewBase sender, ContainerContentChangingEventArgs args)
    {
        // A recycled container gets a null item, which detaches its checkbox. Handlers are
        // attached only in a later phase, when the container is bound to a live item.
        var root = args.ItemContainer.ContentTemplateRoot as FrameworkElement;
        if (root?.FindName("RowCheck") is CheckBox check)
            PrepareCheck(check, args.InRecycleQueue ? null : args.Item as TaskbarDeviceRowItem, args.Phase != 0 && !args.InRecycleQueue);
        if (args.InRecycleQueue) return;
        // Phase 0 only registers this method for the next phase. The button wiring happens on that
        // later call.
        if (args.Phase == 0) { args.RegisterUpdateCallback(OnContainerContentChanging); return; }
        if (root == null) return;
        if (root.FindName("RowUp") is Button up)
        {
            // Removing the handler before adding it keeps a reused container from having the same
            // click handler twice.
            up.Click -= OnMoveUpClick; up.Click += OnMoveUpClick; AutomationProperties.SetName(up, L("MoveUp"));
        }
        if (root.FindName("RowDown") is Button down)
        {
            down.Click -= OnMoveDownClick; down.Click += OnMoveDownClick; AutomationProperties.SetName(down, L("MoveDown"));
        }
    }
    void PrepareCheck(CheckBox check, TaskbarDeviceRowItem? item, bool attach)
    {
        // Handlers are detached before IsChecked is set, so the programmatic change does not count
        // as a user selection.
        check.Checked -= OnRowSelectionChanged; check.Unchecked -= OnRowSelectionChanged;
        check.Tag = item; if (item != null) check.IsChecked = item.IsSelected;
        if (attach && item != null) { check.Checked += OnRowSelectionChanged; check.Unchecked += OnRowSelectionChanged; }
    }
    void SynchronizeChecks()
    {
        foreach (var list in new[] { _selectedList, _availableList })
        {
            if (list is null) continue;
            foreach (var item in list.Items.OfType<TaskbarDeviceRowItem>())
            {
                if (list.ContainerFromItem(item) is not ListViewItem container || container.ContentTemplateRoot is not FrameworkElement root) continue;
                if (root.FindName("RowCheck") is CheckBox check) PrepareCheck(check, item, true);
            }
        }
    }
    void OnRowSelectionChanged(object sender, RoutedEventArgs args)
    {
        if (!_active || _updating || sender is not CheckBox { Tag: TaskbarDeviceRowItem row } check) return;
        // Toggling during a drag is undone by restoring the checkbox to the row's current state.
        if (_dragging) { check.IsChecked = row.IsSelected; return; }
        bool selected = check.IsChecked == true;
        // Only a real change in state changes the selection. Re-checking a row that is already in
        // that state does nothing.
        if (selected != row.IsSelected) ChangeSelection(row, selected);
    }
    void OnMoveUpClick(object sender, RoutedEventArgs args) => QueueMove(sender, -1);
    void OnMoveDownClick(object sender, RoutedEventArgs args) => QueueMove(sender, 1);
    void QueueMove(object sender, int delta)
    {
        // The clicked row is found through the button's DataContext. The move is then queued at
        // low priority and dropped if the dialog closed or a drag began in the meantime.
        if ((sender as FrameworkElement)?.DataContext is not TaskbarDeviceRowItem row) return;
        DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () => { if (_active && !_dragging) Move(row, delta); });
    }

    void ChangeSelection(TaskbarDeviceRowItem row, bool selected)
    {
        if (_updating || !_active) return;
        var selection = AppSettings.TrayMultiDeviceSelection;
        selection.CustomDevices ??= [];
        // Any entry with the same key, ignoring case, is removed first, so a key appears at most
        // once. A newly checked device is added at the end of the order.
        selection.CustomDevices.RemoveAll(d => string.Equals(d.DeviceKey, row.Key, StringComparison.OrdinalIgnoreCase));
        if (selected) selection.CustomDevices.Add(new() { DeviceKey = row.Key, DisplayName = row.DisplayName });
        AppSettings.TrayMultiDeviceSelection = selection; RefreshRows();
    }
    void Move(TaskbarDeviceRowItem row, int delta)
    {
        int oldIndex = _selected.IndexOf(row), newIndex = oldIndex + delta;
        // Moves that would leave the list are ignored. For example, moving up from index 0 gives
        // -1 and returns.
        if (oldIndex < 0 || newIndex < 0 || newIndex >= _selected.Count) return;
        Logger.LogDebug($"[TaskbarMultiSettings] Reorder: kind=arrow, from={oldIndex}, to={newIndex}, count={_selected.Count}");
        _selected.Move(oldIndex, newIndex); SaveOrder(); RefreshRows();
    }
    void SaveOrder()
    {
        var selection = AppSettings.TrayMultiDeviceSelection;
        // Replaces the stored custom list with the current order of the Selected list, using each
        // row's current display name.
        selection.CustomDevices = _selected.Select(r => new CustomDevice { DeviceKey = r.Key, DisplayName = r.DisplayName }).ToList();
        AppSettings.TrayMultiDeviceSelection = selection;
    }
}
