namespace EasyBluetooth.Models;

public static class DeviceTypeExtensions
{
    /// <summary>The type's preset icon id, which the Unified API also reports as the device type.</summary>
    public static string ToUnifiedApiValue(this DeviceType type) => type switch
    {
        DeviceType.Mouse => "mouse",
        DeviceType.Keyboard => "keyboard",
        DeviceType.Headphones => "headphones",
        DeviceType.Gamepad => "gamepad",
        DeviceType.Speaker => "speaker",
        _ => "generic",
    };

    /// <summary>Guesses the type from words in the device name; General when none matches.</summary>
    public static DeviceType DetectDeviceType(string? name)
    {
        string text = (name ?? string.Empty).ToLowerInvariant();
        if (ContainsAny(text, "mouse", "鼠标")) return DeviceType.Mouse;
        if (ContainsAny(text, "keyboard", "键盘")) return DeviceType.Keyboard;
        if (ContainsAny(text, "controller", "gamepad", "手柄")) return DeviceType.Gamepad;
        if (ContainsAny(text, "speaker", "音箱")) return DeviceType.Speaker;
        if (ContainsAny(text, "headset", "headphone", "earbud", "buds", "airpods", "耳机")) return DeviceType.Headphones;
        return DeviceType.General;
    }

    private static bool ContainsAny(string text, params string[] words) => words.Any(text.Contains);
}
