using App.Controls;
using BatteryMonitoring;
using CommunityToolkit.Mvvm.ComponentModel;
using Localization2;
using Microsoft.UI.Xaml;
using UsbCapture;

namespace EasyBluetooth.ViewModels;

/// <summary>
/// One plugin of BatteryMonitor's catalogue as the marketplace lists it. The enabled state always
/// comes from the plugin itself (UpdateFromPlugin); the add-on policy from the monitor and the
/// add-on entitlement (UpdateAddonPolicy).
/// </summary>
public partial class PluginMarketplaceItemViewModel : ObservableObject
{
    private readonly PluginManifest _metadata;

    public PluginMarketplaceItemViewModel(PluginManifest metadata)
    {
        _metadata = metadata;
        IsAddonRequired = metadata.IsAddonRequired;
    }

    public string PluginId => _metadata.Id;

    public string BrandName => string.IsNullOrWhiteSpace(_metadata.BrandName) ? _metadata.Id : _metadata.BrandName;

    public string DisplayVersion => "v" + _metadata.Version;

    public string Description => PickLanguage(_metadata.Description, _metadata.DescriptionEn);

    public string ImportantNotice => PickLanguage(_metadata.ImportantNotice, _metadata.ImportantNoticeEn);

    public string ImportantNoticeHint => ImportantNotice;

    public Visibility DescriptionVisibility => string.IsNullOrWhiteSpace(Description) ? Visibility.Collapsed : Visibility.Visible;

    public Visibility ImportantNoticeVisibility => string.IsNullOrWhiteSpace(ImportantNotice) ? Visibility.Collapsed : Visibility.Visible;

    [ObservableProperty]
    private bool _isEnabled;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ToggleOnText))]
    private bool _isAddonRequired;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ToggleOnText))]
    private bool _isAddonPurchased;

    [ObservableProperty]
    private bool _isToggleEnabled = true;

    [ObservableProperty]
    private string _toggleDisabledHint = string.Empty;

    [ObservableProperty]
    private Visibility _guideToggleHighlight = Visibility.Collapsed;

    /// <summary>
    /// An add-on plugin switched on without the purchase runs as a trial for this session only.
    /// </summary>
    public string ToggleOnText => IsAddonRequired && !IsAddonPurchased
        ? (IsChineseUi ? "试用中" : "Trial")
        : (IsChineseUi ? "已启用" : "On");

    public string ToggleOffText => IsChineseUi ? "未启用" : "Off";

    private static bool IsChineseUi => Localizer.CurrentLanguage.StartsWith("zh", StringComparison.OrdinalIgnoreCase);

    public void UpdateFromPlugin(PluginBase plugin)
    {
        IsEnabled = plugin.IsEnabled;
    }

    /// <summary>
    /// Unpurchased users may switch add-on plugins on as a trial (the monitor keeps that choice for
    /// this session only); while the purchase cannot be verified their toggle is locked.
    /// </summary>
    public void UpdateAddonPolicy(BatteryMonitor monitor, AddonEntitlementService entitlement)
    {
        IsAddonRequired = monitor.IsAddonRequired(PluginId);
        IsAddonPurchased = entitlement.IsPurchased;
        var unverified = IsAddonRequired && entitlement.HasNetworkError;
        IsToggleEnabled = !unverified;
        ToggleDisabledHint = unverified
            ? Localizer.Localize("网络错误（无法验证扩展包购买状态，请检查网络后重试）")
            : string.Empty;
    }

    /// <summary>
    /// Case-insensitive match of the keyword in the id, brand, search keywords or supported
    /// device names.
    /// </summary>
    public bool MatchesSearch(string keyword)
    {
        if (string.IsNullOrWhiteSpace(keyword))
            return true;

        keyword = keyword.Trim();
        return Contains(_metadata.Id) || Contains(_metadata.BrandName) ||
            (_metadata.SearchKeywords?.Any(Contains) ?? false) ||
            (_metadata.SupportedDevices?.Any(Contains) ?? false);

        bool Contains(string? text) => text?.Contains(keyword, StringComparison.OrdinalIgnoreCase) == true;
    }

    private static string PickLanguage(string? chinese, string? english) =>
        (IsChineseUi || string.IsNullOrWhiteSpace(english) ? chinese : english) ?? string.Empty;
}
