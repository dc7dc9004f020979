using System.Globalization;
using System.Linq;
using App.Aula;

namespace EasyBluetooth.Services.DeviceControl;

/// <summary>
/// Names a headset EQ preset by its number, which counts from 1 as the EQ feature's option values do.
/// </summary>
internal static class PresetNames
{
    public static string Format(int preset)
    {
        return HeadsetCatalogProtocol.PresetNames.ElementAtOrDefault(preset - 1) ?? preset.ToString(CultureInfo.InvariantCulture);
    }
}
