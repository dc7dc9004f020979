/*
 * Holds one user-chosen device entry: its key and its shown name.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace App.Taskbar;

public sealed class CustomDevice
{
    public string DeviceKey { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
}
