/*
 * Holds an observable icon setting for one device, where IconType chooses among auto-detected,
 * preset and custom icons. The Is… properties are computed from IconType. The static Create
 * methods build each kind and fill only the fields that kind uses. DetectedDeviceType carries the
 * device category used for the default icon.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace EasyBluetooth.Models;

/// <summary>
/// 设备图标数据模型
/// </summary>
/// <remarks>
/// 用于存储和管理设备自定义图标信息。
/// 支持三种图标类型：自动检测（Default）、预设图标（Preset）、自定义图片（Custom）。
/// </remarks>
public partial class DeviceIconModel : ObservableObject
{
    /// <summary>
    /// 图标类型
    /// </summary>
    [ObservableProperty]
    private DeviceIconType _iconType = DeviceIconType.Default;

    /// <summary>
    /// 预设图标ID
    /// </summary>
    [ObservableProperty]
    private string? _presetIconId;

    /// <summary>
    /// 自定义图标文件名
    /// </summary>
    [ObservableProperty]
    private string? _customIconFileName;

    /// <summary>
    /// 自动检测的设备类型（用于默认图标）
    /// </summary>
    [ObservableProperty]
    private DeviceType _detectedDeviceType = DeviceType.General;

    /// <summary>
    /// 是否为默认图标
    /// </summary>
    public bool IsDefaultIcon => IconType == DeviceIconType.Default;

    /// <summary>
    /// 是否为预设图标
    /// </summary>
    public bool IsPresetIcon => IconType == DeviceIconType.Preset;

    /// <summary>
    /// 是否为自定义图标
    /// </summary>
    public bool IsCustomIcon => IconType == DeviceIconType.Custom;

    /// <summary>
    /// 创建默认图标配置
    /// </summary>
    public static DeviceIconModel CreateDefault(DeviceType deviceType = DeviceType.General)
    {
        // Both icon fields are set to null, so only the detected device type decides the default
        // icon.
        return new DeviceIconModel
        {
            IconType = DeviceIconType.Default,
            PresetIconId = null,
            CustomIconFileName = null,
            DetectedDeviceType = deviceType
        };
    }

    /// <summary>
    /// 创建预设图标配置
    /// </summary>
    public static DeviceIconModel CreatePreset(string presetIconId)
    {
        // The preset's category becomes the detected type. If the lookup gives null, the type
        // falls back to General.
        var icon = PresetIconLibrary.GetIconById(presetIconId);
        // The id is stored even when no preset matched it. For example, an unknown id gives
        // IconType Preset, that id, and General.
        return new DeviceIconModel
        {
            IconType = DeviceIconType.Preset,
            PresetIconId = presetIconId,
            DetectedDeviceType = icon?.Category ?? DeviceType.General
        };
    }

    /// <summary>
    /// 创建自定义图标配置
    /// </summary>
    public static DeviceIconModel CreateCustom(string customIconFileName)
    {
        // DetectedDeviceType is not set here, so it keeps its field default General, and
        // PresetIconId stays null.
        return new DeviceIconModel
        {
            IconType = DeviceIconType.Custom,
            CustomIconFileName = customIconFileName
        };
    }
}
