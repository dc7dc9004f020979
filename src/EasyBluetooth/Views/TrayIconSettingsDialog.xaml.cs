/*
 * Runs a modal settings dialog where the user picks a tray battery icon style, edits each battery
 * band's colour and upper boundary, and sees live previews before saving. Edits go into a working
 * TrayIconModel built from AppSettings. Each change copies that model into the static
 * TrayIconModel.PreviewConfig and asks the main window to refresh, while the dialog's own style
 * tiles are redrawn as bitmaps and pushed through x:Bind with Bindings.Update. The colour rows are
 * rebuilt from scratch whenever the style or a threshold changes. Saving either writes a copy of
 * the model to AppSettings or, for non-VIP users with custom choices, swaps the dialog for a
 * membership prompt. Closing always clears the preview.
 */
using App.Controls;
using App.Interop;
using App.Taskbar;
using Core;
using Localization2;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using System.Drawing.Imaging;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Storage.Streams;

namespace EasyBluetooth.Views;

/// <summary>
/// 托盘图标设置对话框。
/// </summary>
public sealed partial class TrayIconSettingsDialog : ContentDialog
{
    /// <summary>
    /// Style whose rows and preview are shown; it is Default whenever the custom tray icon is off,
    /// even if the stored Style names another one.
    /// </summary>
    private EasyBluetooth.Models.TrayIconStyle _selectedStyle = EasyBluetooth.Models.TrayIconStyle.Default;
    /// <summary>
    /// Working model that every edit writes into; AppSettings only receives a clone of it on save,
    /// and PreviewConfig only receives clones of it.
    /// </summary>
    private EasyBluetooth.Models.TrayIconModel _editingConfig = new();
    /// <summary>
    /// The three maps are keyed by band id, case-insensitively, and are cleared and refilled on
    /// every RebuildColorRows, so they only hold controls of the current style's rows.
    /// </summary>
    private readonly Dictionary<string, TextBox> _hexTextBoxes = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, Button> _swatchButtons = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, ColorPicker> _colorPickers = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Set while code itself writes into row controls, so that TextChanged, ColorChanged and
    /// ValueChanged handlers ignore those writes instead of feeding them back into the model.
    /// </summary>
    private bool _isUpdatingColorRows;
    /// <summary>
    /// True only while LoadCurrentConfig picks the initial tile, so the selection handler rebuilds
    /// rows but defers the preview until OnLoaded.
    /// </summary>
    private bool _isLoadingSelection;
    /// <summary>
    /// Bumped by every RefreshPreviewSourcesAsync call; a call whose number is no longer current
    /// when its awaits finish drops its results.
    /// </summary>
    private int _previewRevision;

    /// <summary>
    /// Stays null until the first preview refresh has finished.
    /// </summary>
    public SolidColorBrush? TaskbarPreviewBackground { get; private set; }

    /// <summary>
    /// The combo's second item (index 1) is the dark taskbar item, matching the constructor that
    /// picks index 1 when the system is in dark mode.
    /// </summary>
    private bool IsDarkPreview => PreviewThemeCombo.SelectedIndex == 1;
    /// <summary>
    /// Placeholder colour shown until the first refresh replaces it with the Default style's colour
    /// at 100%.
    /// </summary>
    public SolidColorBrush DefaultPreviewBrush { get; private set; }
        = new(TrayIconThemes.ToWindowsColor(System.Drawing.Color.FromArgb(0, 255, 255)));

    public ImageSource? CyberpunkPreviewSource { get; private set; }

    public ImageSource? DigitalPreviewSource { get; private set; }

    /// <summary>
    /// Placeholder colour until the first refresh replaces it with the Minimal style's colour at
    /// 53%.
    /// </summary>
    public SolidColorBrush MinimalPreviewBrush { get; private set; }
        = new(TrayIconThemes.ToWindowsColor(System.Drawing.Color.FromArgb(47, 184, 178)));

    public ImageSource? NativePreviewSource { get; private set; }

    public ImageSource? RingPreviewSource { get; private set; }

    public TrayIconSettingsDialog()
    {
        // InitializeComponent must run first because every later step touches named XAML elements.
        InitializeComponent();
        // Widens the dialog through its resource overrides so the three-column colour rows fit.
        Resources["ContentDialogMinWidth"] = 800d;
        Resources["ContentDialogMaxWidth"] = 860d;
        Resources["ContentDialogMaxHeight"] = 720d;
        ApplyLocalizedStaticTexts();
        Localizer.LocalizeObject(this);
        // The constructor sets this before Loaded, so PreviewThemeCombo_SelectionChanged sees
        // IsLoaded false and skips a refresh here.
        PreviewThemeCombo.SelectedIndex = IsDarkTheme() ? 1 : 0;
        Loaded += OnLoaded;
        // Selecting the saved style inside LoadCurrentConfig fires OnStyleSelectionChanged, which
        // builds the colour rows once already in the constructor.
        LoadCurrentConfig();
    }

    /// <summary>
    /// Repeats localization once the visual tree exists, rebuilds rows, renders the tile previews,
    /// and then pushes the first tray preview that the constructor held back.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        ApplyLocalizedStaticTexts();
        Localizer.LocalizeObject(this);
        RebuildColorRows();
        // Exceptions inside RefreshPreviewSourcesAsync are logged there, so this async void
        // handler does not surface them.
        await RefreshPreviewSourcesAsync();
        PreviewTrayIcon();
    }

    private void ApplyLocalizedStaticTexts()
    {
        // Also drives the Language of each ColorPicker through GetXamlLanguage.
        Language = GetXamlLanguage();
        Title = L("TrayIconSettingsDialog.Title");
        PrimaryButtonText = L("Common.Save");
        CloseButtonText = L("Common.Cancel");
        // VIP users see a different intro string than everyone else.
        IntroPrimaryText.Text = L(AuthService.IsVip
            ? "TrayIconSettingsDialog.IntroPrimary.Vip"
            : "TrayIconSettingsDialog.IntroPrimary.Text");
        PreviewThemeCombo.Header = L("TrayIconSettingsDialog.PreviewTheme");
        LightTaskbarPreviewItem.Content = L("TrayIconSettingsDialog.PreviewLight");
        DarkTaskbarPreviewItem.Content = L("TrayIconSettingsDialog.PreviewDark");
        IntroSecondaryText.Text = L("TrayIconSettingsDialog.IntroSecondary.Text");
        DefaultStyleNameText.Text = L("TrayIconSettingsDialog.Style.Default.Text");
        CyberpunkStyleNameText.Text = L("TrayIconSettingsDialog.Style.Cyberpunk.Text");
        MinimalStyleNameText.Text = L("TrayIconSettingsDialog.Style.Minimal.Text");
        DigitalStyleNameText.Text = L("TrayIconSettingsDialog.Style.Digital.Text");
        NativeStyleNameText.Text = L("TrayIconSettingsDialog.Style.Native.Text");
        RingStyleNameText.Text = L("TrayIconSettingsDialog.Style.Ring.Text");
        ColorTitleText.Text = L("TrayIconSettingsDialog.ColorTitle.Text");
        ResetCurrentStyleColorsButtonText.Text = L("TrayIconSettingsDialog.ResetCurrentStyleColorsButton.Content");
    }

    private static string L(string key) => Localizer.Translate(key);

    private static string GetXamlLanguage()
        => Localizer.IsFallbackLanguageActive() ? "zh-CN" : "en-US";

    private static bool IsDarkTheme()
        => EasyBluetooth.Services.ThemeService.IsSystemDarkMode();

    /// <summary>
    /// 加载当前托盘图标配置。
    /// </summary>
    private void LoadCurrentConfig()
    {
        // A null stored config gives an unchecked, Default-style model with no custom entries;
        // threshold schemes go through the same CopyColorSchemes helper as colour schemes.
        var current = AppSettings.GetTrayIconConfig();
        _editingConfig = new EasyBluetooth.Models.TrayIconModel
        {
            UseCustomTrayIcon = current?.UseCustomTrayIcon ?? false,
            Style = current?.Style ?? EasyBluetooth.Models.TrayIconStyle.Default,
            CustomColorSchemes = TrayIconThemes.CopyColorSchemes(current?.CustomColorSchemes),
            CustomThresholdSchemes = TrayIconThemes.CopyColorSchemes(current?.CustomThresholdSchemes),
        };
        _selectedStyle = _editingConfig.UseCustomTrayIcon
            ? _editingConfig.Style
            : EasyBluetooth.Models.TrayIconStyle.Default;

        // Selecting the tile triggers OnStyleSelectionChanged synchronously; the flag keeps it
        // from previewing during this load.
        _isLoadingSelection = true;
        // Tiles are matched by parsing their string Tag as a TrayIconStyle name.
        foreach (var item in StyleGridView.Items.Cast<GridViewItem>())
        {
            if (item.Tag is string tag && Enum.TryParse<EasyBluetooth.Models.TrayIconStyle>(tag, out var style) && style == _selectedStyle)
            {
                StyleGridView.SelectedItem = item;
                break;
            }
        }
        // If no tile's Tag names the chosen style, the first tile is selected so the dialog never
        // opens without a selection.
        if (StyleGridView.SelectedItem == null && StyleGridView.Items.Count > 0)
        {
            StyleGridView.SelectedIndex = 0;
        }
        _isLoadingSelection = false;
    }

    /// <summary>
    /// Forces single selection by hand: removed items, then every other tile, are marked unselected
    /// before the chosen tile is marked selected. Only a tile with a parseable style Tag updates
    /// the model. Any non-Default style turns the custom icon on, and Default turns it off.
    /// </summary>
    private void OnStyleSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        foreach (var removed in e.RemovedItems.OfType<GridViewItem>())
        {
            removed.IsSelected = false;
        }

        // With no selection or a tile lacking a string Tag, nothing else changes, including the
        // model.
        if (StyleGridView.SelectedItem is not GridViewItem selectedGridViewItem
            || selectedGridViewItem.Tag is not string tag)
        {
            return;
        }

        foreach (var item in StyleGridView.Items.Cast<object>().OfType<GridViewItem>())
        {
            if (!ReferenceEquals(item, selectedGridViewItem))
            {
                item.IsSelected = false;
            }
        }

        selectedGridViewItem.IsSelected = true;
        // Queued on the dispatcher so it runs after the GridView has finished handling this
        // selection change, then re-syncs the visual states.
        StyleGridView.DispatcherQueue.TryEnqueue(EnforceStyleGridSingleSelectionVisualState);

        if (!Enum.TryParse<EasyBluetooth.Models.TrayIconStyle>(tag, out var style))
        {
            return;
        }

        _selectedStyle = style;
        _editingConfig.Style = style;
        _editingConfig.UseCustomTrayIcon = style != EasyBluetooth.Models.TrayIconStyle.Default;
        // Rows are rebuilt on every style change, even during loading, because each style exposes
        // its own bands and colours.
        RebuildColorRows();
        if (!_isLoadingSelection)
        {
            PreviewTrayIcon();
            // Fire-and-forget: the revision counter inside the call discards its results if a
            // newer refresh starts first.
            _ = RefreshPreviewSourcesAsync();
        }
    }

    /// <summary>
    /// Walks only the realized containers in the items panel, setting IsSelected and moving each
    /// into the "Selected" or "Unselected" visual state by reference equality with SelectedItem. It
    /// does nothing while ItemsPanelRoot is null.
    /// </summary>
    private void EnforceStyleGridSingleSelectionVisualState()
    {
        var panel = StyleGridView.ItemsPanelRoot;
        if (panel == null)
        {
            return;
        }

        var selected = StyleGridView.SelectedItem;
        foreach (var child in panel.Children)
        {
            if (child is not GridViewItem item)
            {
                continue;
            }

            var isSelected = selected != null && ReferenceEquals(item, selected);
            item.IsSelected = isSelected;
            VisualStateManager.GoToState(item, isSelected ? "Selected" : "Unselected", true);
        }
    }

    /// <summary>
    /// Throws away all colour rows and recreates one per band that GetIconOptions returns for the
    /// current style and model. Initial values come from the system theme through IsDarkTheme, not
    /// from the preview combo.
    /// </summary>
    private void RebuildColorRows()
    {
        // Creating rows assigns Text, Color and Value on new controls; the flag stops those
        // assignments from writing back into the model.
        _isUpdatingColorRows = true;
        _hexTextBoxes.Clear();
        _swatchButtons.Clear();
        _colorPickers.Clear();
        ColorRowsPanel.Children.Clear();
        ColorErrorText.Visibility = Visibility.Collapsed;
        ColorEditorDescriptionText.Text = GetStyleColorDescription(_selectedStyle);

        foreach (var band in TrayIconThemes.GetIconOptions(_selectedStyle, _editingConfig, IsDarkTheme()))
        {
            ColorRowsPanel.Children.Add(CreateColorRow(band));
        }

        _isUpdatingColorRows = false;
        // Runs after the flag is cleared, because whether a reset is available depends on the
        // rebuilt model state.
        UpdateResetButtonState();
    }

    /// <summary>
    /// Builds one band row with a range editor in a 104-pixel column, a swatch button in a 48-pixel
    /// column, and a hex TextBox in the remaining space (at least 112 pixels). All three control
    /// types are registered under the band id.
    /// </summary>
    private FrameworkElement CreateColorRow(ColorOption band)
    {
        var hex = TrayIconThemes.GetHexColor(_editingConfig, _selectedStyle, band.Id, IsDarkTheme());
        // If the stored hex cannot be parsed, the swatch and picker start white, while the TextBox
        // still shows the raw text.
        var color = TrayIconThemes.TryParseHexColor(hex, out var parsedColor)
            ? parsedColor
            : System.Drawing.Color.White;
        var grid = new Grid
        {
            ColumnSpacing = 10,
            MinHeight = 36,
        };

        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(104) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(48) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 112 });

        var rangeEditor = CreateRangeEditor(band);
        Grid.SetColumn(rangeEditor, 0);
        grid.Children.Add(rangeEditor);

        // Transparent button whose only visible content is the bordered colour swatch; clicking it
        // opens the colour picker flyout.
        var swatchButton = new Button
        {
            Width = 44,
            Height = 32,
            Padding = new Thickness(0),
            Tag = band.Id,
            Background = new SolidColorBrush(Windows.UI.Color.FromArgb(0, 0, 0, 0)),
            BorderBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(0, 0, 0, 0)),
            BorderThickness = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Content = new Border
            {
                Width = 34,
                Height = 28,
                CornerRadius = new CornerRadius(4),
                Background = CreateBrush(color),
                BorderBrush = ColorTitleText.Foreground,
                BorderThickness = new Thickness(1),
            },
        };
        var colorPicker = new ColorPicker
        {
            Color = TrayIconThemes.ToWindowsColor(color),
            ColorSpectrumComponents = ColorSpectrumComponents.SaturationValue,
            IsAlphaEnabled = false,
            IsAlphaSliderVisible = false,
            IsAlphaTextInputVisible = false,
            IsColorChannelTextInputVisible = true,
            IsHexInputVisible = true,
            Language = GetXamlLanguage(),
            Width = 300,
        };
        // Localization is applied both when the picker loads and each time the flyout opens.
        colorPicker.Loaded += (_, _) => ApplyColorPickerLocalization(colorPicker);
        // Picker changes update the hex TextBox and swatch but not the picker itself, which avoids
        // a loop back into this handler.
        colorPicker.ColorChanged += (_, args) =>
        {
            if (_isUpdatingColorRows)
            {
                return;
            }

            // The nested FromWindowsColor calls turn the picker's colour into the hex string that
            // ApplyBandHex normalizes.
            var colorHex = TrayIconThemes.FromWindowsColor(TrayIconThemes.FromWindowsColor(args.NewColor));
            ApplyBandHex(band.Id, colorHex, updateTextBox: true, updatePicker: false);
        };
        var colorFlyout = new Flyout
        {
            Content = colorPicker,
            Placement = FlyoutPlacementMode.BottomEdgeAlignedLeft,
        };
        colorFlyout.Opened += (_, _) => ApplyColorPickerLocalization(colorPicker);
        swatchButton.Flyout = colorFlyout;
        _swatchButtons[band.Id] = swatchButton;
        _colorPickers[band.Id] = colorPicker;
        Grid.SetColumn(swatchButton, 1);
        grid.Children.Add(swatchButton);

        // MaxLength 7 matches the "#RRGGBB" form shown as the placeholder.
        var hexTextBox = new TextBox
        {
            Text = hex,
            Tag = band.Id,
            PlaceholderText = "#RRGGBB",
            MaxLength = 7,
            MinWidth = 104,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Center,
        };
        hexTextBox.TextChanged += OnHexTextChanged;
        _hexTextBoxes[band.Id] = hexTextBox;
        Grid.SetColumn(hexTextBox, 2);
        grid.Children.Add(hexTextBox);

        return grid;
    }

    /// <summary>
    /// The "high" band gets a plain label with no editable boundary. Other bands show their lower
    /// bound as text followed by a NumberBox for their upper bound. For example, a band from 21 to
    /// 50 shows "21-" and a box holding 50.
    /// </summary>
    private FrameworkElement CreateRangeEditor(ColorOption band)
    {
        var textBrush = ColorTitleText.Foreground;
        if (string.Equals(band.Id, "high", StringComparison.OrdinalIgnoreCase))
        {
            return new TextBlock
            {
                Text = band.Label,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = textBrush,
                FontSize = 13,
            };
        }

        var stack = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            VerticalAlignment = VerticalAlignment.Center,
        };
        stack.Children.Add(new TextBlock
        {
            Text = $"{band.MinInclusive}-",
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = textBrush,
            FontSize = 13,
        });

        // Bounded to 1–99; NormalizeEditedThresholds narrows this further per band.
        var boundary = new NumberBox
        {
            Value = band.MaxInclusive,
            Minimum = 1,
            Maximum = 99,
            SmallChange = 1,
            LargeChange = 5,
            SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Inline,
            Width = 88,
            Tag = band.Id,
        };
        boundary.ValueChanged += OnBoundaryValueChanged;
        stack.Children.Add(boundary);
        return stack;
    }

    /// <summary>
    /// A cleared NumberBox reports NaN, which is ignored. Other values are rounded, so 20.6 becomes
    /// 21.
    /// </summary>
    private void OnBoundaryValueChanged(NumberBox sender, NumberBoxValueChangedEventArgs args)
    {
        if (_isUpdatingColorRows || sender.Tag is not string bandId || double.IsNaN(args.NewValue))
        {
            return;
        }

        ApplyBoundaryValue(bandId, (int)Math.Round(args.NewValue));
    }

    /// <summary>
    /// Only "critical", "low" and "medium" map to threshold slots 0, 1 and 2; any other id is
    /// ignored. After clamping and reordering the thresholds, the model is updated and the rows are
    /// rebuilt so neighbouring bands show their new lower bounds.
    /// </summary>
    private void ApplyBoundaryValue(string bandId, int value)
    {
        var thresholds = TrayIconThemes.GetThresholds(_editingConfig, _selectedStyle);
        int index;
        if (bandId.Equals("critical", StringComparison.OrdinalIgnoreCase))
        {
            index = 0;
        }
        else if (bandId.Equals("low", StringComparison.OrdinalIgnoreCase))
        {
            index = 1;
        }
        else if (bandId.Equals("medium", StringComparison.OrdinalIgnoreCase))
        {
            index = 2;
        }
        else
        {
            return;
        }

        thresholds[index] = Math.Clamp(value, 1, 99);
        NormalizeEditedThresholds(thresholds, index);
        TrayIconThemes.SetThresholds(_editingConfig, _selectedStyle, thresholds);
        RebuildColorRows();
        PreviewTrayIcon();
        _ = RefreshPreviewSourcesAsync();
    }

    /// <summary>
    /// Keeps the three thresholds strictly increasing within 1–99. The edited slot is clamped so
    /// there is room around it, and only its neighbours are moved. For example, [20,40,60] with
    /// slot 0 set to 45 becomes [45,46,60]. With slot 2 set to 30, it becomes [20,29,30].
    /// </summary>
    private static void NormalizeEditedThresholds(int[] thresholds, int editedIndex)
    {
        if (editedIndex == 0)
        {
            // Slot 0 is capped at 97 so that slots 1 and 2 can still sit above it at 98 and 99.
            thresholds[0] = Math.Clamp(thresholds[0], 1, 97);
            if (thresholds[1] <= thresholds[0])
            {
                thresholds[1] = Math.Min(98, thresholds[0] + 1);
            }
            if (thresholds[2] <= thresholds[1])
            {
                thresholds[2] = Math.Min(99, thresholds[1] + 1);
            }
        }
        else if (editedIndex == 1)
        {
            // Slot 1 is clamped to 2–98, leaving one value on each side. Setting it to 99 on
            // [20,40,60] gives [20,98,99].
            thresholds[1] = Math.Clamp(thresholds[1], 2, 98);
            if (thresholds[0] >= thresholds[1])
            {
                thresholds[0] = Math.Max(1, thresholds[1] - 1);
            }
            if (thresholds[2] <= thresholds[1])
            {
                thresholds[2] = Math.Min(99, thresholds[1] + 1);
            }
        }
        else
        {
            // Slot 2 is clamped to at least 3. Pushing slot 1 down first is what lets slot 0 then
            // be compared against the new slot 1.
            thresholds[2] = Math.Clamp(thresholds[2], 3, 99);
            if (thresholds[1] >= thresholds[2])
            {
                thresholds[1] = Math.Max(2, thresholds[2] - 1);
            }
            if (thresholds[0] >= thresholds[1])
            {
                thresholds[0] = Math.Max(1, thresholds[1] - 1);
            }
        }
    }

    /// <summary>
    /// Sets the picker's XAML language. While the fallback language is active, it stops there.
    /// Otherwise it runs LocalizeObject now and once more after the dispatcher's current work.
    /// </summary>
    private void ApplyColorPickerLocalization(ColorPicker colorPicker)
    {
        colorPicker.Language = GetXamlLanguage();
        if (Localizer.IsFallbackLanguageActive())
        {
            return;
        }

        Localizer.LocalizeObject(colorPicker);
        colorPicker.DispatcherQueue.TryEnqueue(() => Localizer.LocalizeObject(colorPicker));
    }

    /// <summary>
    /// Partial or invalid text only shows the error and leaves the model unchanged. Valid text
    /// updates the model, the swatch and the picker, but not the TextBox, so the user's typing is
    /// never rewritten.
    /// </summary>
    private void OnHexTextChanged(object sender, TextChangedEventArgs e)
    {
        if (_isUpdatingColorRows || sender is not TextBox textBox || textBox.Tag is not string bandId)
        {
            return;
        }

        if (!TrayIconThemes.TryNormalizeHex(textBox.Text, out var normalizedHex))
        {
            ShowColorError(L("TrayIconSettingsDialog.InvalidHexColor"));
            return;
        }

        ColorErrorText.Visibility = Visibility.Collapsed;
        ApplyBandHex(bandId, normalizedHex, updateTextBox: false, updatePicker: true);
    }

    /// <summary>
    /// The single path through which a band colour reaches the model, for both the picker and the
    /// TextBox. It normalizes and parses the hex, stores it for the current style and system theme,
    /// syncs the sibling controls, and refreshes both previews.
    /// </summary>
    private void ApplyBandHex(string bandId, string hex, bool updateTextBox, bool updatePicker)
    {
        // An unparseable value shows the error and changes neither the model nor any control.
        if (!TrayIconThemes.TryNormalizeHex(hex, out var normalizedHex)
            || !TrayIconThemes.TryParseHexColor(normalizedHex, out var color))
        {
            ShowColorError(L("TrayIconSettingsDialog.InvalidHexColor"));
            return;
        }

        TrayIconThemes.SetCustomColor(_editingConfig, _selectedStyle, bandId, normalizedHex, IsDarkTheme());

        // The guard covers the control writes below, whose TextChanged and ColorChanged events
        // would otherwise call back into this method.
        _isUpdatingColorRows = true;
        if (updateTextBox && _hexTextBoxes.TryGetValue(bandId, out var textBox))
        {
            textBox.Text = normalizedHex;
        }
        if (_swatchButtons.TryGetValue(bandId, out var button)
            && button.Content is Border previewBorder)
        {
            previewBorder.Background = CreateBrush(color);
        }
        if (updatePicker && _colorPickers.TryGetValue(bandId, out var colorPicker))
        {
            colorPicker.Color = TrayIconThemes.ToWindowsColor(color);
        }
        _isUpdatingColorRows = false;
        ColorErrorText.Visibility = Visibility.Collapsed;
        UpdateResetButtonState();

        PreviewTrayIcon();
        _ = RefreshPreviewSourcesAsync();
    }

    /// <summary>
    /// 恢复当前风格的默认颜色。
    /// </summary>
    private void OnResetCurrentStyleColorsClick(object sender, RoutedEventArgs e)
    {
        // Clears custom colours only for the current style; custom thresholds are left alone. The
        // rebuilt rows then show the style defaults.
        TrayIconThemes.ClearCustomColors(_editingConfig, _selectedStyle);
        RebuildColorRows();
        PreviewTrayIcon();
        _ = RefreshPreviewSourcesAsync();
    }

    private void UpdateResetButtonState()
    {
        // Enabled only when CustomColorSchemes has an entry under the style's name with at least
        // one colour. A null dictionary leaves it disabled, and custom thresholds alone do not
        // enable it.
        ResetCurrentStyleColorsButton.IsEnabled = _editingConfig.CustomColorSchemes?.TryGetValue(_selectedStyle.ToString(), out var colors) == true
            && colors.Count > 0;
    }

    /// <summary>
    /// Checks only the TextBoxes of the style currently shown. The first invalid one gets focus and
    /// the shared error message.
    /// </summary>
    private bool ValidateVisibleHexInputs()
    {
        foreach (var textBox in _hexTextBoxes.Values)
        {
            if (!TrayIconThemes.TryNormalizeHex(textBox.Text, out _))
            {
                textBox.Focus(FocusState.Programmatic);
                ShowColorError(L("TrayIconSettingsDialog.InvalidHexColor"));
                return false;
            }
        }

        return true;
    }

    private void ShowColorError(string message)
    {
        ColorErrorText.Text = message;
        ColorErrorText.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// 预览托盘图标（仅临时生效，不持久化）。
    /// </summary>
    private void PreviewTrayIcon()
    {
        try
        {
            // Re-syncs Style and UseCustomTrayIcon from the selection before cloning, so the
            // preview matches what a save would store.
            _editingConfig.Style = _selectedStyle;
            _editingConfig.UseCustomTrayIcon = _selectedStyle != EasyBluetooth.Models.TrayIconStyle.Default;
            // A clone is published, so later edits to the working model do not change the preview
            // until the next call.
            EasyBluetooth.Models.TrayIconModel.PreviewConfig = CloneEditingConfig();
            // The main window is refreshed, and the preview logged, only when it is a MainWindow2.
            // Any exception is logged and swallowed, so a failed preview never interrupts editing.
            if (App.MainWindow is MainWindow2 mainWindow)
            {
                mainWindow.RefreshBatteryStatus();
                EasyBluetooth.Services.Logger.Info(
                    $"[TrayIconSettingsDialog] 预览托盘图标配置: style={_selectedStyle}");
            }
        }
        catch (Exception ex)
        {
            EasyBluetooth.Services.Logger.Error(
                $"[TrayIconSettingsDialog] 预览托盘图标失败: {ex.Message}");
        }
    }

    /// <summary>
    /// 清除预览配置。
    /// </summary>
    private void ClearPreview()
    {
        EasyBluetooth.Models.TrayIconModel.PreviewConfig = null;
    }

    /// <summary>
    /// Runs on every close, including after a save, so no temporary preview outlives the dialog.
    /// </summary>
    private void OnDialogClosing(ContentDialog sender, ContentDialogClosingEventArgs args)
    {
        ClearPreview();
        if (App.MainWindow is MainWindow2 mainWindow)
        {
            mainWindow.RefreshBatteryStatus();
        }
    }

    /// <summary>
    /// 保存配置。
    /// </summary>
    private void OnPrimaryButtonClick(ContentDialog sender, ContentDialogButtonClickEventArgs args)
    {
        // Cancelling the button click keeps the dialog open so the user can correct the invalid
        // hex value.
        if (!ValidateVisibleHexInputs())
        {
            args.Cancel = true;
            return;
        }

        _editingConfig.Style = _selectedStyle;
        _editingConfig.UseCustomTrayIcon = _selectedStyle != EasyBluetooth.Models.TrayIconStyle.Default;
        // Anything beyond the plain Default style without custom colours or thresholds counts as
        // custom. For non-VIP users, such a configuration is never saved.
        var hasCustomConfigPayload = _editingConfig.UseCustomTrayIcon
            || TrayIconThemes.HasCustomColors(_editingConfig)
            || TrayIconThemes.HasCustomThresholds(_editingConfig);
        if (hasCustomConfigPayload && !AuthService.IsVip)
        {
            // A ContentDialog cannot be shown while another is open, so this dialog is hidden
            // first and the membership prompt is queued to run afterwards. Nothing is saved on
            // this path.
            Hide();
            DispatcherQueue.TryEnqueue(async () =>
            {
                await ShowVipUpgradeDialogAsync();
            });
            return;
        }

        // A clone is stored, so the dialog's working model is not shared with AppSettings.
        var config = CloneEditingConfig();
        AppSettings.SetTrayIconConfig(config);
        EasyBluetooth.Services.Logger.Info(
            $"[TrayIconSettingsDialog] 托盘图标配置已保存: style={_selectedStyle}, hasColors={TrayIconThemes.HasCustomColors(config)}");
        ClearPreview();
        if (App.MainWindow is MainWindow2 mw)
        {
            mw.RefreshBatteryStatus();
        }
    }

    /// <summary>
    /// Builds a new model from the working one for saving, previews and renderers. The schemes go
    /// through CopyColorSchemes, as in LoadCurrentConfig.
    /// </summary>
    private EasyBluetooth.Models.TrayIconModel CloneEditingConfig()
    {
        return new EasyBluetooth.Models.TrayIconModel
        {
            UseCustomTrayIcon = _editingConfig.UseCustomTrayIcon,
            Style = _editingConfig.Style,
            CustomColorSchemes = TrayIconThemes.CopyColorSchemes(_editingConfig.CustomColorSchemes),
            CustomThresholdSchemes = TrayIconThemes.CopyColorSchemes(_editingConfig.CustomThresholdSchemes),
        };
    }

    private async void PreviewThemeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignores the change that the constructor triggers before the dialog is loaded.
        if (IsLoaded)
        {
            await RefreshPreviewSourcesAsync();
        }
    }

    /// <summary>
    /// Redraws every style tile for the chosen taskbar theme using fixed sample levels: Default
    /// 100, Minimal 53, Cyberpunk 80, Digital 58, Native 75 and Ring 68. The results are only
    /// assigned, and Bindings.Update only called, if no newer refresh started in the meantime.
    /// </summary>
    private async Task RefreshPreviewSourcesAsync()
    {
        var revision = ++_previewRevision;

        try
        {
            var isDarkPreview = IsDarkPreview;
            // Dark taskbar grey is 32,32,32 and light is 242,242,242.
            var taskbarBackground = CreateBrush(isDarkPreview
                ? System.Drawing.Color.FromArgb(32, 32, 32)
                : System.Drawing.Color.FromArgb(242, 242, 242));
            var defaultPreviewBrush = CreateBrush(TrayIconThemes.GetIconColor(
                EasyBluetooth.Models.TrayIconStyle.Default,
                100,
                _editingConfig,
                isDarkPreview));
            var minimalPreviewBrush = CreateBrush(TrayIconThemes.GetIconColor(
                EasyBluetooth.Models.TrayIconStyle.Minimal,
                53,
                _editingConfig,
                isDarkPreview));
            // The four bitmaps are drawn on the calling thread while the arguments are evaluated;
            // only the PNG encode and decode steps are awaited together. An exception from the
            // Cyberpunk renderer reaches the catch below and leaves every preview unchanged.
            var sources = await Task.WhenAll(
                CreateBitmapSourceAsync(CreateCyberpunkPreviewBitmap(80)),
                CreateBitmapSourceAsync(CreateDigitalPreviewBitmap(58)),
                CreateBitmapSourceAsync(CreateNativePreviewBitmap(75)),
                CreateBitmapSourceAsync(CreateRingPreviewBitmap(68)));

            // A newer call has already incremented the counter, so these results are stale and are
            // dropped.
            if (revision != _previewRevision)
            {
                return;
            }

            TaskbarPreviewBackground = taskbarBackground;
            DefaultPreviewBrush = defaultPreviewBrush;
            MinimalPreviewBrush = minimalPreviewBrush;
            CyberpunkPreviewSource = sources[0];
            DigitalPreviewSource = sources[1];
            NativePreviewSource = sources[2];
            RingPreviewSource = sources[3];
            // The preview properties raise no change notifications, so x:Bind only picks them up
            // through this explicit update.
            Bindings.Update();
        }
        catch (Exception ex)
        {
            EasyBluetooth.Services.Logger.Error($"[TrayIconSettingsDialog] 刷新托盘风格预览失败: {ex.Message}");
        }
    }

    /// <summary>
    /// Turns a GDI+ bitmap into a XAML image by encoding it to PNG and decoding that into a
    /// WriteableBitmap. The bitmap is disposed here. A null input, which the renderers return on
    /// failure, gives a null source.
    /// </summary>
    private static async Task<ImageSource?> CreateBitmapSourceAsync(System.Drawing.Bitmap? previewBitmap)
    {
        if (previewBitmap == null)
        {
            return null;
        }

        using var bitmap = previewBitmap;

        using var memoryStream = new MemoryStream();
        bitmap.Save(memoryStream, ImageFormat.Png);
        // Rewinding matters: GetWindowsRuntimeBuffer is called on a stream whose position Save has
        // just left at the end.
        memoryStream.Position = 0;

        using var randomAccessStream = new InMemoryRandomAccessStream();
        await randomAccessStream.WriteAsync(memoryStream.GetWindowsRuntimeBuffer());
        // The random access stream is rewound so SetSourceAsync decodes from the first byte.
        randomAccessStream.Seek(0);

        var writableBitmap = new WriteableBitmap(48, 48);
        await writableBitmap.SetSourceAsync(randomAccessStream);
        return writableBitmap;
    }

    private System.Drawing.Bitmap CreateCyberpunkPreviewBitmap(int batteryLevel)
    {
        // Forces the Cyberpunk style and the custom flag on a clone, so this tile shows the user's
        // Cyberpunk colours whatever style is selected.
        var previewConfig = CloneEditingConfig();
        previewConfig.Style = EasyBluetooth.Models.TrayIconStyle.Cyberpunk;
        previewConfig.UseCustomTrayIcon = true;

        var preview = new TrayIconRenderer(previewConfig, IsDarkPreview);

        // Unlike the other renderers, this one has no try/catch; failures propagate to
        // RefreshPreviewSourcesAsync.
        return preview.CreateBitmap(batteryLevel, 48);
    }

    /// <summary>
    /// Draws the level as 28-pixel bold Segoe UI text, centred on a 48-pixel canvas without
    /// wrapping or trimming, in the Digital colour for that level. Drawing errors are logged and
    /// return null.
    /// </summary>
    private System.Drawing.Bitmap CreateDigitalPreviewBitmap(int batteryLevel)
    {
        try
        {
            var icon = new System.Drawing.Bitmap(48, 48);
            using var graphics = System.Drawing.Graphics.FromImage(icon);
            graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
            graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
            graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;

            var color = TrayIconThemes.GetIconColor(
                EasyBluetooth.Models.TrayIconStyle.Digital,
                batteryLevel,
                _editingConfig,
                IsDarkPreview);
            var text = batteryLevel.ToString();

            using var font = new System.Drawing.Font(
                "Segoe UI",
                28,
                System.Drawing.FontStyle.Bold,
                System.Drawing.GraphicsUnit.Pixel);
            using var brush = new System.Drawing.SolidBrush(color);
            using var format = new System.Drawing.StringFormat
            {
                Alignment = System.Drawing.StringAlignment.Center,
                LineAlignment = System.Drawing.StringAlignment.Center,
            };
            format.FormatFlags |= System.Drawing.StringFormatFlags.NoWrap;
            format.Trimming = System.Drawing.StringTrimming.None;

            // 整体下移 1 个像素，让 100 的视觉中心在 48×48 画布内更平衡
            graphics.DrawString(
                text,
                font,
                brush,
                new System.Drawing.RectangleF(0, 1, 48, 48),
                format);
            return icon;
        }
        catch (Exception ex)
        {
            EasyBluetooth.Services.Logger.Error($"[TrayIconSettingsDialog] 创建数字风格预览失败: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Draws an upright battery at 1.5 times its base size. With Math.Round's default rounding, the
    /// body is 27 by 36, the terminal is 12 by 4 (4.5 rounds to 4) and the border is 2 thick. So
    /// left is 10, the terminal starts at x 18, and the body's top is (48-36-4)/2+1 = 5.
    /// </summary>
    private System.Drawing.Bitmap CreateNativePreviewBitmap(int batteryLevel)
    {
        try
        {
            const int iconSize = 48;
            const float scale = 1.5f;
            var icon = new System.Drawing.Bitmap(iconSize, iconSize);
            using var graphics = System.Drawing.Graphics.FromImage(icon);
            graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
            graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;

            var batteryWidth = (int)Math.Round(18f * scale);
            var batteryHeight = (int)Math.Round(24f * scale);
            var terminalWidth = (int)Math.Round(8f * scale);
            var terminalHeight = (int)Math.Round(3f * scale);
            var borderThickness = Math.Max(1, (int)Math.Round(1.5f * scale));
            var left = (iconSize - batteryWidth) / 2;
            var terminalLeft = (iconSize - terminalWidth) / 2;
            var bodyTop = ((iconSize - batteryHeight - terminalHeight) / 2) + 1;
            var outlineColor = System.Drawing.Color.FromArgb(180, 180, 180);
            var fillColor = TrayIconThemes.GetIconColor(
                EasyBluetooth.Models.TrayIconStyle.Native,
                batteryLevel,
                _editingConfig,
                IsDarkPreview);
            // Fill is proportional to the level and grows upward from the bottom. At 75%, the fill
            // height is 27 and fillTop is 5+36-27 = 14.
            var fillHeight = (int)Math.Round(batteryHeight * batteryLevel / 100f);
            var fillTop = bodyTop + batteryHeight - fillHeight;

            using (var terminalBrush = new System.Drawing.SolidBrush(outlineColor))
            {
                graphics.FillRectangle(terminalBrush, terminalLeft, bodyTop - terminalHeight, terminalWidth, terminalHeight);
            }

            using (var outlinePen = new System.Drawing.Pen(outlineColor, borderThickness))
            {
                graphics.DrawRectangle(outlinePen, left, bodyTop, batteryWidth, batteryHeight);
            }

            // At level 0, fillHeight is 0 and only the outline and terminal are drawn.
            if (fillHeight > 0)
            {
                // The fill is inset by the border on both sides and shortened by one border width.
                // At 75%, that gives a 23 by 25 rectangle starting at x 12, y 14.
                var fillWidth = Math.Max(0, batteryWidth - (borderThickness * 2));
                var innerFillHeight = Math.Max(0, fillHeight - borderThickness);
                var fillLeft = left + borderThickness;

                using var fillBrush = new System.Drawing.SolidBrush(fillColor);
                graphics.FillRectangle(fillBrush, fillLeft, fillTop, fillWidth, innerFillHeight);
            }

            return icon;
        }
        catch (Exception ex)
        {
            EasyBluetooth.Services.Logger.Error($"[TrayIconSettingsDialog] 创建原生风格预览失败: {ex.Message}");
            return null;
        }
    }
    /// <summary>
    /// Draws a semi-transparent grey track circle 7 pixels wide, then a 9-pixel coloured arc with
    /// round caps. The arc starts at 12 o'clock (-90°) and sweeps clockwise by level × 3.6°, so 68
    /// gives 244.8°. Level 0 draws only the track.
    /// </summary>
    private System.Drawing.Bitmap CreateRingPreviewBitmap(int batteryLevel)
    {
        try
        {
            var icon = new System.Drawing.Bitmap(48, 48);
            using var graphics = System.Drawing.Graphics.FromImage(icon);
            graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
            graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;

            // A 37-pixel circle inset by 5.5 on each side, which keeps the wider arc stroke inside
            // the 48-pixel canvas.
            var outerRect = new System.Drawing.RectangleF(5.5f, 5.5f, 37, 37);
            using var backgroundPen = new System.Drawing.Pen(
                System.Drawing.Color.FromArgb(170, 150, 150, 150),
                7);
            graphics.DrawEllipse(backgroundPen, outerRect);

            if (batteryLevel > 0)
            {
                var color = TrayIconThemes.GetIconColor(
                    EasyBluetooth.Models.TrayIconStyle.Ring,
                    batteryLevel,
                    _editingConfig,
                    IsDarkPreview);
                using var progressPen = new System.Drawing.Pen(color, 9)
                {
                    StartCap = System.Drawing.Drawing2D.LineCap.Round,
                    EndCap = System.Drawing.Drawing2D.LineCap.Round,
                };
                graphics.DrawArc(
                    progressPen,
                    outerRect,
                    -90,
                    batteryLevel * 3.6f);
            }

            return icon;
        }
        catch (Exception ex)
        {
            EasyBluetooth.Services.Logger.Error($"[TrayIconSettingsDialog] 创建环状风格预览失败: {ex.Message}");
            return null;
        }
    }

    private static SolidColorBrush CreateBrush(System.Drawing.Color color)
        => new(TrayIconThemes.ToWindowsColor(color));

    /// <summary>
    /// Chooses the colour editor description text for each named style.
    /// </summary>
    private static string GetStyleColorDescription(EasyBluetooth.Models.TrayIconStyle style)
        => L(style switch
        {
            EasyBluetooth.Models.TrayIconStyle.Default => "TrayIconSettingsDialog.ColorDescription.Default",
            EasyBluetooth.Models.TrayIconStyle.Digital => "TrayIconSettingsDialog.ColorDescription.Digital",
            EasyBluetooth.Models.TrayIconStyle.Cyberpunk => "TrayIconSettingsDialog.ColorDescription.Cyberpunk",
            EasyBluetooth.Models.TrayIconStyle.Minimal => "TrayIconSettingsDialog.ColorDescription.Minimal",
            EasyBluetooth.Models.TrayIconStyle.Native => "TrayIconSettingsDialog.ColorDescription.Native",
            EasyBluetooth.Models.TrayIconStyle.Ring => "TrayIconSettingsDialog.ColorDescription.Ring",
            _ => string.Empty,
        });

    /// <summary>
    /// 显示会员升级提示对话框。
    /// </summary>
    private async Task ShowVipUpgradeDialogAsync()
    {
        // Shares this dialog's XamlRoot so the prompt appears in the same window. Choosing the
        // primary button opens the purchase page.
        var dialog = new ContentDialog
        {
            Title = L("TrayIconSettingsDialog.MemberDialog.Title"),
            Content = L("TrayIconSettingsDialog.MemberDialog.Content"),
            CloseButtonText = L("Common.Close"),
            PrimaryButtonText = L("Common.LearnAboutMembership"),
            DefaultButton = ContentDialogButton.Primary,
            Language = GetXamlLanguage(),
            XamlRoot = XamlRoot,
        };

        var result = await DialogGate.ShowConfirmAsync(dialog, -1);
        if (result == ContentDialogResult.Primary)
        {
            // 跳转到会员页面
            App.Current.OpenPurchaseDefault();
        }
    }
}
