using System.Text.Json;
using System.Text.Json.Serialization;
using EasyBluetooth.Services.Configuration;

namespace EasyBluetooth.Services.Configuration
{
    /// <summary>What identifies a settings export file.</summary>
    internal static class ConfigSchema
    {
        public const string Format = "easybluetooth.settings";

        /// <summary>The newest schema this build reads.</summary>
        public const int SchemaVersion = 1;
    }
}

namespace UsbCapture
{
    /// <summary>
    /// Reads and writes the settings export file (camelCase JSON) and checks a read file before
    /// anything of it is applied.
    /// </summary>
    internal static class SettingsSerializer
    {
        private static readonly JsonSerializerOptions Options = new()
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            WriteIndented = true,
        };

        public static string Serialize(SettingsExportEnvelope document) => JsonSerializer.Serialize(document, Options);

        /// <summary>Throws SettingsException when the text is no valid export of a supported version.</summary>
        public static SettingsExportEnvelope Deserialize(string json)
        {
            SettingsExportEnvelope? document;
            try
            {
                document = JsonSerializer.Deserialize<SettingsExportEnvelope>(json, Options);
            }
            catch (JsonException ex)
            {
                throw new SettingsException(SettingsBackupError.InvalidFormat, "The backup is not valid JSON.", ex);
            }
            Validate(document);
            return document!;
        }

        public static void Validate(SettingsExportEnvelope? document)
        {
            if (document == null || !string.Equals(document.Format, ConfigSchema.Format, StringComparison.Ordinal))
            {
                throw new SettingsException(SettingsBackupError.InvalidFormat, "The file is not a settings backup.");
            }
            if (document.SchemaVersion < 1 || document.SchemaVersion > ConfigSchema.SchemaVersion)
            {
                throw new SettingsException(SettingsBackupError.UnsupportedVersion, $"Unsupported backup schema {document.SchemaVersion}.");
            }
            if (document.Settings == null)
            {
                throw new SettingsException(SettingsBackupError.InvalidFormat, "The backup holds no settings.");
            }
        }

        /// <summary>The JSON names of the sections the document holds, in file order.</summary>
        public static IReadOnlyList<string> GetSectionNames(SettingsExportEnvelope document)
        {
            ExportedSettings? settings = document.Settings;
            if (settings == null)
            {
                return [];
            }
            var names = new List<string>();
            void Add(object? section, string name)
            {
                if (section != null) names.Add(JsonNamingPolicy.CamelCase.ConvertName(name));
            }
            Add(settings.General, nameof(settings.General));
            Add(settings.Appearance, nameof(settings.Appearance));
            Add(settings.System, nameof(settings.System));
            Add(settings.Widget, nameof(settings.Widget));
            Add(settings.ExternalDisplay, nameof(settings.ExternalDisplay));
            Add(settings.Devices, nameof(settings.Devices));
            Add(settings.Tray, nameof(settings.Tray));
            return names;
        }
    }

    internal static class ActionRollback
    {
        /// <summary>
        /// Runs apply; if it throws, reports the error, runs rollback and throws the error on.
        /// </summary>
        public static void RunWithRollback(Action apply, Action rollback, Action<Exception> onError)
        {
            try
            {
                apply();
            }
            catch (Exception ex)
            {
                onError(ex);
                rollback();
                throw;
            }
        }
    }
}
