namespace BatteryProtocol;

/// <summary>
/// 报文载荷布局：类型、名称与载荷起始偏移
/// </summary>
internal readonly record struct PayloadDescriptor(
    ReportKind Kind,
    string Name,
    int PayloadOffset
);
