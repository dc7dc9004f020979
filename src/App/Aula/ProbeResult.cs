namespace App.Aula;

/// <summary>
/// Kết quả probe: <c>PhysicalKey</c> của thiết bị, HID <c>Path</c> và <c>Route</c> đã đọc được
/// <c>Sample</c> hợp lệ.
/// </summary>
internal sealed record ProbeResult(
    string PhysicalKey,
    string Path,
    StatusCode Route,
    PowerSample Sample);
