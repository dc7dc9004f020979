/*
 * Backs the plugin marketplace window. It mirrors the BatteryMonitor plugin catalog into Plugins
 * and keeps a filtered copy, FilteredPlugins, that applies the search text and puts enabled
 * plugins first. Entitlement-dependent text, visibility and buy flags are refreshed whenever the
 * entitlement service or the monitor raises its change event. Handlers are marshalled to the UI
 * queue before they touch the collections. Plugin toggles go through SetPluginEnabledAsync, which
 * uses IsBusy to refuse overlapping requests, and Dispose detaches the two event handlers.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using EasyBluetooth.Models;
using EasyBluetooth.Services;
using System.Diagnostics;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using App.Controls;
using BatteryMonitoring;
using Localization2;

namespace EasyBluetooth.ViewModels;

public partial class PluginMarketplaceViewModel : ObservableObject, IDisposable
{
    private bool _disposed;

    private readonly BatteryMonitor _batteryMonitor;
    private readonly AddonEntitlementService _entitlement;
    /// <summary>
    /// Captured at construction and may be null; RunOnUiThread looks again for a queue when it is
    /// used.
    /// </summary>
    private readonly DispatcherQueue? _uiQueue;

    /// <summary>
    /// A network error takes precedence over the purchase state, so a purchased user who has a
    /// network error sees the error text.
    /// </summary>
    public string AddonStatusText => _entitlement.HasNetworkError
        ? Localizer.Localize("网络错误（无法验证扩展包购买状态，请检查网络后重试）")
        : _entitlement.IsPurchased
            ? Localizer.Localize("已购买（可显示全部设备电量，且插件启用状态会持久化）")
            : Localizer.Localize("未购买（可手动启用插件试用：每品牌仅 1 台设备显示电量；启用仅本次有效，重启应用后需再次手动开启）");

    public bool IsLoggedIn => AuthService.IsLoggedIn;

    public bool IsPurchased => _entitlement.IsPurchased;

    public Visibility BuyButtonVisibility => _entitlement.IsPurchased
        ? Visibility.Collapsed
        : Visibility.Visible;

    /// <summary>
    /// CanBuy has no generated change notification. It is raised by RefreshEntitlementBindings,
    /// which runs after IsBusy is reset.
    /// </summary>
    public bool CanBuy => !IsBusy;

    public bool CanTogglePlugins => !IsBusy;

    /// <summary>
    /// Matches on prefix only and ignores case, so "zh-CN" and "zh-Hant" both select the Chinese
    /// strings.
    /// </summary>
    private bool IsChineseUi => Localizer.CurrentLanguage.StartsWith("zh", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Visible only when the search text is not blank and nothing matches. An empty search never
    /// shows the message.
    /// </summary>
    public Visibility NoSearchResultsVisibility =>
        !string.IsNullOrWhiteSpace(SearchText) && FilteredPlugins.Count == 0
            ? Visibility.Visible
            : Visibility.Collapsed;

    public string WindowTitleText =>
        IsChineseUi ? "插件市场" : "Plugin Marketplace";

    public string AddonPackLabelText =>
        IsChineseUi ? "2.4G 扩展包：" : "2.4G Add-on Pack:";

    public string BuyButtonText =>
        IsChineseUi ? "购买 2.4G 扩展包" : "Buy 2.4G Add-on Pack";

    public string SearchPlaceholderText =>
        IsChineseUi ? "搜索插件名称" : "Search plugin name";

    public string NoSearchResultsText =>
        IsChineseUi ? "未找到匹配的插件" : "No matching plugins found";

    public ObservableCollection<PluginMarketplaceItemViewModel> Plugins { get; } = new();

    /// <summary>
    /// Holds the same item instances as Plugins, in the filtered and sorted order.
    /// </summary>
    public ObservableCollection<PluginMarketplaceItemViewModel> FilteredPlugins { get; } = new();

    [ObservableProperty]
    private string _searchText = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanTogglePlugins))]
    private bool _isBusy;

    public PluginMarketplaceViewModel(
        BatteryMonitor batteryMonitor,
        AddonEntitlementService entitlement)
    {
        _batteryMonitor = batteryMonitor;
        _entitlement = entitlement;
        // The queue of the constructing thread is preferred, with the main window's queue as the
        // fallback.
        _uiQueue = DispatcherQueue.GetForCurrentThread() ?? App.MainWindow?.DispatcherQueue;

        _entitlement.StateChanged += OnEntitlementStateChanged;
        _batteryMonitor.PluginStatesChanged += OnPluginStatesChanged;
        RefreshPluginsSnapshot();
    }

    public void Initialize()
    {
        RefreshPluginsSnapshot();
        RefreshEntitlementBindings();
    }

    public void OpenBuyAddon24G()
    {
        App.Current.OpenPurchase(PurchaseEntryPoint.Addon24G);
    }

    public void OpenMembershipComparison()
    {
        App.Current.OpenPurchase(PurchaseEntryPoint.GeneralComparison);
    }

    public async Task<(bool Success, string Message)> SetPluginEnabledAsync(string pluginId, bool enabled)
    {
        // Refuses a second toggle while one is running and returns a failure message instead of
        // waiting.
        if (IsBusy)
            return (false, Localizer.Localize("正在处理中，请稍候"));

        Debug.WriteLine($"[PluginMarketplace][VM] SetPluginEnabledAsync begin pluginId={pluginId}, enabled={enabled}, purchased={_entitlement.IsPurchased}, loggedIn={AuthService.IsLoggedIn}");

        IsBusy = true;
        try
        {
            (bool Success, string Message) result = await _batteryMonitor.SetProviderEnabledAsync(pluginId, enabled);
            Debug.WriteLine($"[PluginMarketplace][VM] SetPluginEnabledAsync serviceResult pluginId={pluginId}, enabled={enabled}, success={result.Success}, message='{result.Message}'");
            RefreshPluginsSnapshot();
            Debug.WriteLine($"[PluginMarketplace][VM] SetPluginEnabledAsync afterRefresh pluginId={pluginId}, enabled={enabled}");
            return result;
        }
        finally
        {
            // The finally block runs even if SetProviderEnabledAsync throws. IsBusy is reset here,
            // and CanBuy, which has no generated change notification, is raised through
            // RefreshEntitlementBindings.
            IsBusy = false;
            RefreshEntitlementBindings();
            Debug.WriteLine($"[PluginMarketplace][VM] SetPluginEnabledAsync end pluginId={pluginId}, enabled={enabled}");
        }
    }

    partial void OnSearchTextChanged(string value)
    {
        RefreshFilteredPlugins();
    }

    private void RefreshPluginsSnapshot()
    {
        // Add-on-required plugins come first, then the rest are ordered case-insensitively by
        // brand, or by Id when the brand is blank. For example, an add-on plugin with brand "Zeta"
        // sorts before a plain plugin with brand "Alpha".
        var snapshot = _batteryMonitor.GetPluginCatalog()
            .OrderByDescending(p => p.Metadata.IsAddonRequired)
            .ThenBy(p => string.IsNullOrWhiteSpace(p.Metadata.BrandName) ? p.Metadata.Id : p.Metadata.BrandName, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // The empty catch only covers building the debug log string, so a failure there cannot
        // stop the refresh.
        try
        {
            var stateText = string.Join(", ", snapshot.Select(p => $"{p.Metadata.Id}={(p.IsEnabled ? 1 : 0)}"));
            Debug.WriteLine($"[PluginMarketplace][VM] RefreshPluginsSnapshot snapshotCount={snapshot.Count}, snapshot=[{stateText}]");
        }
        catch
        {
        }

        // Iterates backward so that RemoveAt does not shift indices that are still to be visited.
        for (int i = Plugins.Count - 1; i >= 0; i--)
        {
            var existing = Plugins[i];
            if (snapshot.Any(p => string.Equals(p.Metadata.Id, existing.PluginId, StringComparison.OrdinalIgnoreCase)))
                continue;

            Plugins.RemoveAt(i);
        }

        // Existing items are reused and updated in place, and new ones are appended. Plugins
        // therefore keeps its earlier order rather than the snapshot order.
        foreach (var plugin in snapshot)
        {
            var item = Plugins.FirstOrDefault(p => string.Equals(p.PluginId, plugin.Metadata.Id, StringComparison.OrdinalIgnoreCase));
            if (item == null)
            {
                item = new PluginMarketplaceItemViewModel(plugin.Metadata);
                Plugins.Add(item);
            }

            item.UpdateFromPlugin(plugin);
            item.UpdateAddonPolicy(_batteryMonitor, _entitlement);
        }

        RefreshFilteredPlugins();
    }

    private void RefreshFilteredPlugins()
    {
        // OrderByDescending is a stable sort, so enabled items come first and each group keeps its
        // order from Plugins.
        var filtered = Plugins
            .Where(MatchesSearch)
            .OrderByDescending(item => item.IsEnabled)
            .ToList();

        SyncFilteredPlugins(filtered);
        OnPropertyChanged(nameof(NoSearchResultsVisibility));
    }

    private bool MatchesSearch(PluginMarketplaceItemViewModel item)
    {
        // A null search text is treated as empty, and whitespace-only text matches every item.
        var keyword = SearchText?.Trim() ?? string.Empty;
        if (string.IsNullOrEmpty(keyword))
            return true;

        return item.MatchesSearch(keyword);
    }

    /// <summary>
    /// Edits the collection in place with remove, insert, replace and move steps, so bound views
    /// receive incremental change notifications instead of a reset.
    /// </summary>
    private void SyncFilteredPlugins(IReadOnlyList<PluginMarketplaceItemViewModel> filtered)
    {
        for (int i = FilteredPlugins.Count - 1; i >= 0; i--)
        {
            var existing = FilteredPlugins[i];
            if (filtered.Any(item => string.Equals(item.PluginId, existing.PluginId, StringComparison.OrdinalIgnoreCase)))
                continue;

            FilteredPlugins.RemoveAt(i);
        }

        // Afterwards the collection matches filtered in order. Example: current [A,B,C] and target
        // [C,A]. B is removed, giving [A,C]. C is then moved from index 1 to 0, giving [C,A]. A is
        // already at index 1.
        for (int targetIndex = 0; targetIndex < filtered.Count; targetIndex++)
        {
            var item = filtered[targetIndex];
            var currentIndex = IndexOfPlugin(FilteredPlugins, item.PluginId);
            if (currentIndex < 0)
            {
                FilteredPlugins.Insert(targetIndex, item);
                continue;
            }

            // Replaces an entry that has the same id but is a different instance.
            if (!ReferenceEquals(FilteredPlugins[currentIndex], item))
                FilteredPlugins[currentIndex] = item;

            if (currentIndex != targetIndex)
                FilteredPlugins.Move(currentIndex, targetIndex);
        }
    }

    private static int IndexOfPlugin(ObservableCollection<PluginMarketplaceItemViewModel> items, string pluginId)
    {
        for (int i = 0; i < items.Count; i++)
        {
            if (string.Equals(items[i].PluginId, pluginId, StringComparison.OrdinalIgnoreCase))
                return i;
        }

        return -1;
    }

    private void RefreshEntitlementBindings()
    {
        OnPropertyChanged(nameof(AddonStatusText));
        OnPropertyChanged(nameof(IsLoggedIn));
        OnPropertyChanged(nameof(IsPurchased));
        OnPropertyChanged(nameof(BuyButtonVisibility));
        OnPropertyChanged(nameof(CanBuy));
        OnPropertyChanged(nameof(NoSearchResultsVisibility));

        foreach (var item in Plugins)
            item.UpdateAddonPolicy(_batteryMonitor, _entitlement);
    }

    private void OnEntitlementStateChanged()
    {
        RunOnUiThread(RefreshEntitlementBindings);
    }

    private void OnPluginStatesChanged()
    {
        RunOnUiThread(RefreshPluginsSnapshot);
    }

    private void RunOnUiThread(Action action)
    {
        // If no queue is found, or the enqueue is refused, the action runs synchronously on the
        // calling thread.
        var queue = _uiQueue ?? App.MainWindow?.DispatcherQueue;
        if (queue is null)
        {
            action();
            return;
        }

        if (!queue.TryEnqueue(() => action()))
            action();
    }

    public void Dispose()
    {
        // A repeated call does nothing. Only the event handlers are detached, and the collections
        // are not cleared.
        if (_disposed)
            return;

        _disposed = true;
        _entitlement.StateChanged -= OnEntitlementStateChanged;
        _batteryMonitor.PluginStatesChanged -= OnPluginStatesChanged;
    }
}
