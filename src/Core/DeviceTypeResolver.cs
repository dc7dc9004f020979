/*
 * Decides a device's type by layered precedence: a preset icon's category, then a stored detected
 * type other than General, then catalog rules. The catalog path fixes some sources to one type,
 * otherwise matches catalog entries for that source by longest name keyword, then by VID and PID,
 * accepting a result only when it yields exactly one type, and finally falls back to name-based
 * detection. The catalog is built once, on first use.
 */
using System;
using EasyBluetooth.Models;
using System.Linq;

namespace Core
{
    /// <summary>
    /// 按设备信息识别类型：名称关键词 + (VID, PID) 目录 + 大类来源规则。
    /// </summary>
    internal static class DeviceTypeResolver
    {
        /// <summary>
        /// Lazy with its default thread-safety mode, so concurrent first callers share a single
        /// catalog instance.
        /// </summary>
        private static readonly Lazy<DeviceModelCatalog> s_catalog = new Lazy<DeviceModelCatalog>(() => new DeviceModelCatalog());

        public static DeviceType GetDeviceType(DeviceModel device)
        {
            return ResolveDeviceType(device.Name, device.DeviceId, device.Source, device.IconConfig);
        }

        public static DeviceType ResolveDeviceType(string name, string deviceId, DeviceSource source, DeviceIconModel iconConfig)
        {
            // An unknown preset id is ignored and resolution falls through to the next rule.
            if (!string.IsNullOrWhiteSpace(iconConfig?.PresetIconId))
            {
                PresetIconInfo presetIcon = PresetIconLibrary.GetIconById(iconConfig.PresetIconId);
                if (presetIcon != null)
                {
                    return presetIcon.Category;
                }
            }

            if (iconConfig != null && iconConfig.DetectedDeviceType != DeviceType.General)
            {
                return iconConfig.DetectedDeviceType;
            }

            return ResolveTypeFromCatalog(name, deviceId, source);
        }

        public static DeviceType ResolveTypeFromCatalog(string name, string deviceId, DeviceSource source)
        {
            if (source == DeviceSource.Xbox ||
                source == DeviceSource.PlayStation ||
                source == DeviceSource.Gamesir ||
                source == DeviceSource.Flydigi ||
                source == DeviceSource.Mojhon)
            {
                return DeviceType.Gamepad;
            }

            if (source == DeviceSource.AirPods || source == DeviceSource.Bose || source == DeviceSource.Ikf)
            {
                return DeviceType.Headphones;
            }

            if (source == DeviceSource.WindowsBattery)
            {
                return DeviceType.General;
            }

            // Both the name and the VID/PID passes consider only entries that list this source.
            DeviceModelCatalogEntry[] sourceCandidates = s_catalog.Value.Entries
                .Where(entry => entry.Sources.Contains(source))
                .ToArray();

            (DeviceModelCatalogEntry Entry, int Length)[] nameMatches = sourceCandidates
                .Select(entry => (Entry: entry, Length: entry.NameKeywords
                    .Where(keyword => !string.IsNullOrWhiteSpace(keyword) &&
                                      (name?.Contains(keyword, StringComparison.OrdinalIgnoreCase) ?? false))
                    .Select(keyword => keyword.Length)
                    .DefaultIfEmpty(0)
                    .Max()))
                .ToArray();

            // DefaultIfEmpty keeps Max from throwing when no entry lists the source.
            int maxLength = nameMatches.Select(match => match.Length).DefaultIfEmpty(0).Max();
            if (maxLength > 0)
            {
                DeviceType[] nameTypes = nameMatches
                    .Where(match => match.Length == maxLength)
                    .Select(match => match.Entry.DeviceType)
                    .Distinct()
                    .ToArray();
                // Entries tied at the top length with different types are ambiguous, so the
                // VID/PID pass decides instead.
                if (nameTypes.Length == 1)
                {
                    return nameTypes[0];
                }
            }

            ushort? topVendorId = DeviceModelCatalog.ParseHexId(deviceId, "VID");
            ushort? topProductId = DeviceModelCatalog.ParseHexId(deviceId, "PID");
            if (topVendorId.HasValue && topProductId.HasValue)
            {
                // An id equal to either the normal or the charging product id counts as a match.
                DeviceType[] vidPidTypes = sourceCandidates
                    .Where(entry => entry.VendorId == topVendorId &&
                                    (entry.ProductId == topProductId || entry.ChargingProductId == topProductId))
                    .Select(entry => entry.DeviceType)
                    .Distinct()
                    .ToArray();
                if (vidPidTypes.Length == 1)
                {
                    return vidPidTypes[0];
                }
            }

            return DeviceTypeExtensions.DetectDeviceType(name);
        }

        public static DeviceIconModel BuildIconModel(string name, string deviceId, DeviceSource source)
        {
            // This source gets a mouse preset even though ResolveTypeFromCatalog returns General
            // for it.
            if (source == DeviceSource.WindowsBattery)
            {
                return DeviceIconModel.CreatePreset(DeviceType.Mouse.ToUnifiedApiValue());
            }

            DeviceType type = ResolveTypeFromCatalog(name, deviceId, source);
            // A General type gets no icon model at all, rather than a General preset.
            return type == DeviceType.General ? null : DeviceIconModel.CreatePreset(type.ToUnifiedApiValue());
        }

        public static DeviceIconModel CreateCustomIcon(DeviceModel model, string path)
        {
            DeviceIconModel icon = DeviceIconModel.CreateCustom(path);
            // Computed from the model's current icon config, before the new custom icon replaces
            // it, and the preset id is carried over.
            icon.DetectedDeviceType = GetDeviceType(model);
            icon.PresetIconId = model.IconConfig?.PresetIconId;
            return icon;
        }
    }
}
