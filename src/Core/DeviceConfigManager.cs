/*
 * Maps a DeviceModel to its stored catalog model selection and writes that selection back. Each
 * public call first computes a fallback key, which is the UserConfigKey if set and otherwise a key
 * built from the model. It then gathers identity candidates: configured selection keys that the
 * name resolver links to that key, DeviceId, Name or Source. Reads resolve the selection through
 * AppSettings and look it up in the catalog. Writes migrate any alias entries onto the fallback
 * key before storing the new selection.
 */
using App.Controls;
using EasyBluetooth.Models;

namespace Core;

/// <summary>
/// DeviceModel 与配置键之间的转换器
/// </summary>
public sealed class DeviceConfigManager
{
    private readonly DeviceModelCatalog _catalog;

    /// <summary>
    /// 构造函数
    /// </summary>
    /// <param name="catalog">设备型号目录</param>
    public DeviceConfigManager(DeviceModelCatalog catalog)
    {
        _catalog = catalog;
    }

    /// <summary>
    /// 将 DeviceModel 转换为配置键
    /// </summary>
    /// <param name="model">设备型号</param>
    /// <returns>配置键</returns>
    public string GetOrderedIds(DeviceModel model)
    {
        var fallbackKey = GetFallbackConfigKey(model);
        var identityKeys = GetIdentityCandidates(model, fallbackKey);
        return AppSettings.FindDeviceModelSelection(fallbackKey, identityKeys);
    }

    /// <summary>
    /// 获取设备型号配置
    /// </summary>
    /// <param name="model">设备型号</param>
    /// <returns>设备型号配置</returns>
    public DeviceModelCatalogEntry? GetCatalogEntry(DeviceModel model)
    {
        // Returns null when the catalog has no entry for the resolved id.
        return _catalog.FindByModelId(GetOrderedIds(model));
    }

    /// <summary>
    /// 设置设备型号配置
    /// </summary>
    /// <param name="model">设备型号</param>
    /// <param name="entry">设备型号配置</param>
    public void SaveCatalogEntry(DeviceModel model, DeviceModelCatalogEntry? entry)
    {
        var fallbackKey = GetFallbackConfigKey(model);
        var identityKeys = GetIdentityCandidates(model, fallbackKey);

        // Migration runs before the write, so the selection ends up stored under the fallback key.
        AppSettings.MigrateDeviceModelKey(fallbackKey, identityKeys);
        // A null entry passes a null model id to the settings layer.
        AppSettings.SetDeviceModelSelection(fallbackKey, entry?.ModelId);
    }

    private static string GetFallbackConfigKey(DeviceModel model)
    {
        // A blank or whitespace UserConfigKey counts as unset.
        return string.IsNullOrWhiteSpace(model.UserConfigKey)
            ? DeviceNameResolver.BuildDeviceKeyFromModel(model)
            : model.UserConfigKey!;
    }

    private static string[] GetIdentityCandidates(DeviceModel model, string preferredKey)
    {
        // Candidates are drawn only from keys that already hold a selection in settings.
        var configuredKeys = AppSettings.GetModelSelectionDeviceIds();
        return DeviceNameResolver.FilterAliases(
            configuredKeys,
            preferredKey,
            model.DeviceId,
            model.Name,
            model.Source);
    }
}
