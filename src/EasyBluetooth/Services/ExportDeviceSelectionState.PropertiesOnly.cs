/*
 * Holds the custom-mode flag and the free and VIP device lists, with both lists starting empty.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace EasyBluetooth.Services
{
    public sealed class ExportDeviceSelectionState
    {
        public bool Custom { get; set; }
        public List<ExportDeviceChoice> FreeDevices { get; set; } = new();
        public List<ExportDeviceChoice> VipDevices { get; set; } = new();
    }
}
