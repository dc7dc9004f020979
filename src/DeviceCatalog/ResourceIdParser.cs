using Localization;
using System;

namespace DeviceCatalog
{
    /// <summary>Extracts device ids that follow a known prefix.</summary>
    internal static class ResourceIdParser
    {
        /// <summary>
        /// True and the part after the prefix when it starts with one of the known device-name prefixes
        /// and is long enough. Prefixes are matched case-insensitively.
        /// </summary>
        public static bool TryParseId(string id, out string deviceId)
        {
            deviceId = string.Empty;
            // A null id returns false with deviceId left empty, so callers may rely on the out
            // value being non-null.
            if (id == null || !id.StartsWith(StringTable.Bun(), StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            string rest;
            string source = id;
            // Five characters are skipped after the first prefix match, so that prefix is assumed
            // to be five characters long.
            rest = source.Substring(5, source.Length - 5);
            // The Vo branch needs more than ten characters after the skip and the VP branch more
            // than five, and either one is accepted.
            if (!rest.StartsWith(StringTable.Vo(), StringComparison.OrdinalIgnoreCase) || rest.Length <= 10)
            {
                if (!rest.StartsWith(StringTable.VP(), StringComparison.OrdinalIgnoreCase) || rest.Length <= 5)
                {
                    return false;
                }
            }

            deviceId = rest;
            return true;
        }

    }
}
