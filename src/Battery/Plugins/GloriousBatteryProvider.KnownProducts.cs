/*
 * Both supported PIDs, 8245 (0x2035) and 8219 (0x201B), map to one model name, and that name is
 * also the fallback display name.
 */
using System.Collections.Generic;

namespace Battery.Plugins
{
    public sealed partial class GloriousBatteryProvider
    {
        private const string ModelName = "GLORIOUS model o2 pro";

        // Product IDs of the supported Glorious receiver / mouse.
        private static readonly Dictionary<ushort, string> KnownProductIds = new Dictionary<ushort, string>
        {
            { 8245, "GLORIOUS model o2 pro" },
            { 8219, "GLORIOUS model o2 pro" }
        };
    }
}
