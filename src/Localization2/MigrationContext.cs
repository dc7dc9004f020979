/*
 * Bundles a lazily computed device identifier with the migration marker file's path.
 */
using System;

namespace Localization2
{
    internal sealed record MigrationContext(Lazy<string> DeviceId, string MigrationMarkerPath);
}
