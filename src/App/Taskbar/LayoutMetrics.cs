/*
 * Groups five integer sizes (height, icon, battery, chip, padding) for taskbar layout.
 */
namespace App.Taskbar;

public readonly record struct LayoutMetrics(int Height, int Icon, int Battery, int Chip, int Padding);
