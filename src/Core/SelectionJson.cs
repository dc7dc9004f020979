/*
 * Converts ExportDeviceSelectionState to and from JSON through the source-generated
 * ExportDeviceJsonContext metadata rather than reflection-based serializer options.
 */
using System.Text.Json;
using EasyBluetooth.Services;

namespace Core;

internal static class SelectionJson
{
    public static ExportDeviceSelectionState? DeserializeSelection(string json)
    {
        // A JSON literal null yields null rather than throwing, so callers must handle a null
        // state.
        return JsonSerializer.Deserialize(json, ExportDeviceJsonContext.Default.ExportDeviceSelectionState);
    }

    public static string SerializeSelection(ExportDeviceSelectionState state)
    {
        return JsonSerializer.Serialize(state, ExportDeviceJsonContext.Default.ExportDeviceSelectionState);
    }
}
