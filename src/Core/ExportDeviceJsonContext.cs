using System.Text.Json.Serialization;
using EasyBluetooth.Services;

namespace Core
{
    [JsonSerializable(typeof(ExportDeviceSelectionState))]
    internal partial class ExportDeviceJsonContext : JsonSerializerContext
    {
    }
}
