namespace DeviceProtocol2;

/// <summary>
/// 厂商控制请求：bmRequestType、bRequest、wValue、wIndex、wLength 与超时。
/// </summary>
internal readonly record struct ControlRequest(
    byte RequestType,
    byte Request,
    ushort Value,
    ushort Index,
    ushort Length,
    int TimeoutMs);
