/*
 * Describes the built-in device icons offered for selection, each with an Id, a localized name, a
 * glyph and a DeviceType category, and looks one up by Id.
 */
using System.Collections.Generic;

namespace EasyBluetooth.Models;

/// <summary>
/// 预设图标信息 - 用于应用内图标选择
/// </summary>
public class PresetIconInfo
{
    /// <summary>
    /// 图标唯一标识符（如：mouse, keyboard, headphones）
    /// </summary>
    public string Id { get; set; } = string.Empty;

    /// <summary>
    /// 显示名称（中文）
    /// </summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// 预设图标码点或字符
    /// </summary>
    public string Glyph { get; set; } = string.Empty;

    /// <summary>
    /// 图标分类（用于智能匹配）
    /// </summary>
    public DeviceType Category { get; set; }
}

/// <summary>
/// 应用预设图标库 - 程序自带的图标列表
/// </summary>
public static class PresetIconLibrary
{
    /// <summary>
    /// 获取所有预设图标
    /// </summary>
    public static List<PresetIconInfo> GetAllIcons()
    {
        // A new list is built on every call, and names go through Localization2.Localizer.Localize
        // at that moment, so a caller can change its copy without touching anyone else's. The
        // generic and laptop entries both use DeviceType.General, so a match by category alone
        // cannot tell them apart.
        return new List<PresetIconInfo>
        {
            new() { Id = "mouse", Name = Localization2.Localizer.Localize("鼠标"), Glyph = "\uE962", Category = DeviceType.Mouse },
            new() { Id = "keyboard", Name = Localization2.Localizer.Localize("键盘"), Glyph = "\uE765", Category = DeviceType.Keyboard },
            new() { Id = "headphones", Name = Localization2.Localizer.Localize("耳机"), Glyph = "\uE7F6", Category = DeviceType.Headphones },
            new() { Id = "gamepad", Name = Localization2.Localizer.Localize("手柄"), Glyph = "\uE7FC", Category = DeviceType.Gamepad },
            new() { Id = "speaker", Name = Localization2.Localizer.Localize("音箱"), Glyph = "\uE7F5", Category = DeviceType.Speaker },
            new() { Id = "generic", Name = Localization2.Localizer.Localize("通用"), Glyph = "\uE702", Category = DeviceType.General },
            new() { Id = "laptop", Name = Localization2.Localizer.Localize("笔记本"), Glyph = "\uE7F8", Category = DeviceType.General }
        };
    }

    /// <summary>
    /// 根据ID查找图标
    /// </summary>
    public static PresetIconInfo? GetIconById(string id)
    {
        // The full list is rebuilt for each lookup, so the icon returned is a fresh instance, not
        // a shared one.
        var icons = GetAllIcons();
        foreach (var icon in icons)
        {
            // The == check on strings is ordinal and case-sensitive, so "Mouse" matches nothing
            // and "mouse" returns the first entry.
            if (icon.Id == id)
                return icon;
        }
        // Reached for any id not in the list, including null.
        return null;
    }
}
