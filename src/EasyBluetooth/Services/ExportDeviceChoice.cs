/*
 * Defines an export device choice as a key with a display name.
 */
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace EasyBluetooth.Services
{
    public sealed record ExportDeviceChoice(string Key, string Name);
}
