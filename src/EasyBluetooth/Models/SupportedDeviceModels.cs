using System.Collections.Generic;

namespace EasyBluetooth.Models;

/// <summary>
/// 设备型号识别目录条目。
/// 型号条目只表达品牌、型号、VID/PID、设备类型和已知控制描述。
/// </summary>
public sealed class DeviceModelCatalogEntry
{
    /// <summary>
    /// 一个型号可能同时通过经典蓝牙和 BLE 出现；这里保留这些来源供兜底识别。
    /// </summary>
    public DeviceSource[] Sources { get; init; } = Array.Empty<DeviceSource>();

    /// <summary>
    /// 当前连接方式使用的 VID。无线配件的 BLE 接口可能与 2.4G 或有线接口使用不同 VID，
    /// 因此 VID/PID 匹配不能脱离连接方式。
    /// </summary>
    public ushort? VendorId { get; init; }

    /// <summary>
    /// 当前连接方式使用的 PID。
    /// </summary>
    public ushort? ProductId { get; init; }

    /// <summary>
    /// 无线充电盒、接收器等资料可能使用另一个充电 PID。
    /// </summary>
    public ushort? ChargingProductId { get; init; }

    /// <summary>
    /// 连接方式描述。
    /// </summary>
    public string ConnectionKind { get; init; } = string.Empty;

    /// <summary>
    /// 用于显示完整型号名称。
    /// </summary>
    public string DisplayName =>
        string.IsNullOrWhiteSpace(BrandName) ? ModelName : BrandName + " " + ModelName;

    /// <summary>
    /// ModelId has no format check here; it stays empty unless set in an initializer.
    /// </summary>
    public string ModelId { get; init; } = string.Empty;

    /// <summary>
    /// 设备品牌名称。
    /// </summary>
    public string BrandName { get; init; } = string.Empty;

    /// <summary>
    /// 设备型号名称（同一品牌下区分不同型号的标识）。
    /// </summary>
    public string ModelName { get; init; } = string.Empty;

    /// <summary>
    /// 识别证据使用的 VID/PID 十六进制显示文本。
    /// </summary>
    public string VidPidDisplay =>
        VendorId.HasValue && ProductId.HasValue
            ? $"VID {VendorId.Value:X4} / PID {ProductId.Value:X4}"
            : "VID/PID 未指定";

    /// <summary>
    /// 建议用户在自动识别失败时手动选择的设备类型。
    /// </summary>
    public DeviceType DeviceType { get; init; }

    /// <summary>
    /// 名称关键词，用于辅助识别。
    /// </summary>
    public string[] NameKeywords { get; init; } = Array.Empty<string>();

    /// <summary>
    /// 设备路径关键词，用于辅助识别。
    /// </summary>
    public string[] PathKeywords { get; init; } = Array.Empty<string>();

    /// <summary>
    /// 历史签名保留为兼容数据。
    /// </summary>
    public string[] Signatures { get; init; } = Array.Empty<string>();

    /// <summary>
    /// 型号对应的控制配置标识。
    /// </summary>
    public string ControlProfileId { get; init; } = string.Empty;
}

/// <summary>
/// 单次型号识别匹配的结果，记录实际匹配到的关键证据。
/// </summary>
public sealed class DeviceModelMatch
{
    /// <summary>
    /// Defaults to a fresh empty entry, so Entry is never null even when no initializer sets it.
    /// </summary>
    public DeviceModelCatalogEntry Entry { get; init; } = new();

    /// <summary>
    /// 本条型号匹配的置信度等级。
    /// </summary>
    public DeviceModelMatchConfidence Confidence { get; init; }

    /// <summary>
    /// VID/PID 是否匹配。
    /// </summary>
    public bool MatchesVidPid { get; init; }

    /// <summary>
    /// 设备名称与型号建议的名称关键词匹配。
    /// </summary>
    public bool MatchesName { get; init; }

    /// <summary>
    /// 设备来源与型号条目的来源匹配。
    /// </summary>
    public bool MatchesSource { get; init; }

    /// <summary>
    /// 附加给人阅读的识别原因。
    /// </summary>
    public string Reason { get; init; } = string.Empty;
}

/// <summary>
/// 设备型号识别的最终结果，包含自动识别和手动选择的型号信息。
/// </summary>
public sealed class DeviceModelRecognitionResult
{
    /// <summary>
    /// 当前匹配状态（已知/未知/仅品牌等）。
    /// </summary>
    public DeviceModelRecognitionStatus Status { get; init; }
        = DeviceModelRecognitionStatus.Unknown;

    /// <summary>
    /// 用户当前选中的型号条目（手动选择优先于自动识别）。
    /// </summary>
    public DeviceModelCatalogEntry? SelectedEntry { get; init; }

    /// <summary>
    /// 自动识别算法给出的最佳候选条目。
    /// </summary>
    public DeviceModelCatalogEntry? AutoDetectedEntry { get; init; }

    /// <summary>
    /// 用户是否有意选择了与自动识别不同的型号。
    /// </summary>
    public bool HasManualSelection { get; init; }

    /// <summary>
    /// 手动选择的型号与设备当前连接方式的 VID/PID 不一致。
    /// </summary>
    public bool ManualSelectionVidPidMismatch { get; init; }

    /// <summary>
    /// 所有通过初筛的型号候选列表。
    /// </summary>
    public IReadOnlyList<DeviceModelMatch> Candidates { get; init; }
        = Array.Empty<DeviceModelMatch>();

    /// <summary>
    /// 面向页面主状态行展示的文本。
    /// </summary>
    public string StatusText { get; init; } = string.Empty;

    /// <summary>
    /// 面向页面详细说明行展示的文本。
    /// </summary>
    public string DetailText { get; init; } = string.Empty;
}

/// <summary>
/// 描述一个设备控制功能的目录条目。定义功能 ID、名称、说明和适用的设备类型，
/// 但不包含具体的控制能力状态（状态由 DeviceControlFeatureState 表示）。
/// </summary>
public sealed class DeviceControlFeatureDefinition
{
    public DeviceControlFeatureId FeatureId { get; init; }

    /// <summary>
    /// 功能的显示名称（例如"电量""电源""版本"）。
    /// </summary>
    public string Name { get; init; } = string.Empty;

    public string Description { get; init; } = string.Empty;

    /// <summary>
    /// 该功能适用于的设备类型分类。
    /// </summary>
    public DeviceType DeviceType { get; init; }
}

/// <summary>
/// 描述输入控件中的一个可选项。
/// </summary>
public sealed class DeviceControlOption
{
    /// <summary>
    /// 选项的显示标签（例如"开"/"关"）。
    /// </summary>
    public string Label { get; init; } = string.Empty;

    /// <summary>
    /// 选项的实际值（用于记录和比较）。
    /// </summary>
    public string Value { get; init; } = string.Empty;

    /// <summary>
    /// Returning Label makes list controls that show ToString display the label rather than the
    /// value.
    /// </summary>
    public override string ToString() => Label;
}

/// <summary>
/// 描述功能输入控件的渲染规格，包括控件类型、可选项列表或数值范围。
/// </summary>
public sealed class DeviceControlInputDefinition
{
    /// <summary>
    /// 输入控件类型。
    /// </summary>
    public DeviceControlInputKind Kind { get; init; }

    /// <summary>
    /// 输入字段的标签文本。
    /// </summary>
    public string Label { get; init; } = string.Empty;

    /// <summary>
    /// 下拉选项列表（仅 Kind 为 Select 时有效）。
    /// </summary>
    public IReadOnlyList<DeviceControlOption> Options { get; init; }
        = Array.Empty<DeviceControlOption>();

    /// <summary>
    /// 数值输入框最小值（仅 Kind 为 Number 时有效）。
    /// </summary>
    public double Minimum { get; init; }

    /// <summary>
    /// 数值输入框最大值（仅 Kind 为 Number 时有效）。
    /// </summary>
    public double Maximum { get; init; }

    /// <summary>
    /// 数值输入框步进量（仅 Kind 为 Number 时有效）。
    /// </summary>
    public double Step { get; init; } = 1;

    /// <summary>
    /// 数值输入框默认值。
    /// </summary>
    public double DefaultNumber { get; init; }
}

/// <summary>
/// 描述一个设备控制功能在当前连接和型号条件下的支持状态。
/// </summary>
public sealed class DeviceControlFeatureState
{
    /// <summary>
    /// Defaults to an empty definition so Definition is never null, and Status defaults to
    /// NotAdapted until set.
    /// </summary>
    public DeviceControlFeatureDefinition Definition { get; init; } = new();

    /// <summary>
    /// 功能在设备上的支持状态。
    /// </summary>
    public DeviceControlSupportStatus Status { get; init; }
        = DeviceControlSupportStatus.NotAdapted;

    /// <summary>
    /// 功能状态文本（人阅读：正常/未适配/未知/异常 等）。
    /// </summary>
    public string StatusText { get; init; } = string.Empty;

    /// <summary>
    /// 功能状态详细描述（人阅读）。
    /// </summary>
    public string DetailText { get; init; } = string.Empty;

    /// <summary>
    /// 功能的输入控件描述（定义如何渲染开关/下拉框/数值输入）。
    /// </summary>
    public DeviceControlInputDefinition? Input { get; init; }
}

/// <summary>
/// 设备控制快照，包含型号识别结果和每个功能的可用状态。
/// 供界面展示当前设备支持哪些控制类功能。
/// </summary>
public sealed class DeviceControlSnapshot
{
    /// <summary>
    /// 设备类型，与
    /// <see cref="DeviceModelCatalogEntry.DeviceType"/> 对应。
    /// </summary>
    public DeviceType DeviceType { get; init; }

    /// <summary>
    /// 快照对应的设备。
    /// </summary>
    public DeviceModel Device { get; init; } = new();

    /// <summary>
    /// 型号识别详细结果（状态/候选列表/文本）。
    /// </summary>
    public DeviceModelRecognitionResult Recognition { get; init; } = new();

    /// <summary>
    /// 当前设备支持的全部控制功能列表。
    /// </summary>
    public IReadOnlyList<DeviceControlFeatureState> Features { get; init; }
        = Array.Empty<DeviceControlFeatureState>();
}
