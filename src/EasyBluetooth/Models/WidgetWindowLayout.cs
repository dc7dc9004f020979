using System.Text.Json.Serialization;

namespace EasyBluetooth.Models;

/// <summary>
/// Persisted widget window geometry.
/// Monitor-aware layouts store logical DIP offsets relative to a named monitor work area.
/// Version 1 stored absolute pixel coordinates and is kept for backward compatibility.
/// </summary>
public sealed class WidgetWindowLayout
{
    /// <summary>
    /// Layouts with Version below this value are read through the absolute pixel fields X, Y, Width
    /// and Height.
    /// </summary>
    public const int MonitorAwareVersion = 2;

    [JsonPropertyName("version")]
    public int Version { get; set; }

    [JsonPropertyName("monitorDeviceName")]
    public string? MonitorDeviceName { get; set; }

    [JsonPropertyName("offsetXInDip")]
    public double? OffsetXInDip { get; set; }

    [JsonPropertyName("offsetYInDip")]
    public double? OffsetYInDip { get; set; }

    [JsonPropertyName("widthInDip")]
    public double? WidthInDip { get; set; }

    [JsonPropertyName("heightInDip")]
    public double? HeightInDip { get; set; }

    [JsonPropertyName("savedDpi")]
    public uint? SavedDpi { get; set; }

    [JsonPropertyName("x")]
    public int X { get; set; }

    [JsonPropertyName("y")]
    public int Y { get; set; }

    [JsonPropertyName("width")]
    public int Width { get; set; }

    [JsonPropertyName("height")]
    public int Height { get; set; }

    /// <summary>
    /// True only when every field needed to rebuild a monitor-relative layout is present and width
    /// and height are positive; otherwise the pixel fields are the fallback. Excluded from JSON
    /// because it is derived.
    /// </summary>
    [JsonIgnore]
    public bool HasMonitorAwareGeometry =>
        Version >= MonitorAwareVersion &&
        !string.IsNullOrWhiteSpace(MonitorDeviceName) &&
        OffsetXInDip is not null &&
        OffsetYInDip is not null &&
        WidthInDip is > 0 &&
        HeightInDip is > 0;
}
