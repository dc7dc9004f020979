using System.Globalization;
using Localization2;

namespace EasyBluetooth.Services;

/// <summary>
/// The last value a device confirmed for one setting (DPI for Read, polling rate for Write,
/// lighting mode index for Both), as the device control window shows it.
/// </summary>
internal sealed class LightingValueState(SessionKind kind)
{
    private int? _confirmed;

    /// <summary>
    /// The confirmed value in the form the setting's option values use, or null when unknown.
    /// </summary>
    public string? SelectedReadValue => _confirmed?.ToString(CultureInfo.InvariantCulture);

    public string CurrentText => _confirmed is not int value
        ? "当前设置未知"
        : "当前：" + kind switch
        {
            SessionKind.Read => $"{value} DPI",
            SessionKind.Write => $"{value} Hz",
            _ => value >= 0 && value < DeviceProtocol4.LightingNames.Length ? DeviceProtocol4.LightingNames[value] : value.ToString(CultureInfo.InvariantCulture)
        };

    /// <summary>
    /// Null marks the value unknown again, for example after an unconfirmed write.
    /// </summary>
    public void SetConfirmed(int? value) => _confirmed = value;
}
