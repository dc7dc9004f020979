/*
 * Immutable value pairing a device state with a glyph and optional image path.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Data;

namespace App.Taskbar;

/// <summary>
/// ImagePath may be null; record equality compares all three components.
/// </summary>
internal sealed record TileSprite(DeviceRecord State, string Glyph, string? ImagePath);
