/*
 * Observable tray-icon settings: a custom-icon toggle, a style, and per-device-type color and
 * threshold overrides, all of which Reset returns to defaults.
 */
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;

namespace EasyBluetooth.Models;

/// <summary>
/// 托盘图标模型
/// </summary>
public partial class TrayIconModel : ObservableObject
{
    /// <summary>
    /// 是否启用自定义托盘图标
    /// </summary>
    [ObservableProperty]
    private bool _useCustomTrayIcon;

    /// <summary>
    /// The backing field is written by hand, so setting Style goes through SetProperty, which
    /// raises change notification only when the value really changes.
    /// </summary>
    private TrayIconStyle _style;

    /// <summary>
    /// 托盘图标样式配置
    /// </summary>
    public TrayIconStyle Style
    {
        get => _style;
        set => SetProperty(ref _style, value);
    }

    /// <summary>
    /// 重置样式到默认值
    /// </summary>
    public void Reset()
    {
        UseCustomTrayIcon = false;
        Style = TrayIconStyle.Default;
        // The two scheme dictionaries are plain properties with no notification, so clearing them
        // here tells no bound view.
        CustomColorSchemes = null;
        CustomThresholdSchemes = null;
    }

    /// <summary>
    /// Static and shared by every instance, unlike the other members.
    /// </summary>
    public static TrayIconModel? PreviewConfig { get; set; }

    /// <summary>
    /// 为每种设备类型设置的颜色映射（设备类型字符串 -> 颜色映射）
    /// </summary>
    public Dictionary<string, Dictionary<string, string>>? CustomColorSchemes { get; set; }

    /// <summary>
    /// 为每种设备类型设置的阈值映射（设备类型字符串 -> 阈值数组）
    /// </summary>
    public Dictionary<string, int[]>? CustomThresholdSchemes { get; set; }
}
