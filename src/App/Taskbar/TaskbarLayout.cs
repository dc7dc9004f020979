/*
 * Lays out items along a taskbar strip and formats text shown for devices. GetFreeIntervals finds
 * the gaps left between padded occupied ranges. PickBestSlot sizes each gap through CalculateSlots
 * and keeps one result. CreateLayout derives pixel sizes from DPI and percentage settings, and
 * AdjustForTaskbar trims bar bounds vertically around an owner rectangle. Every method is static
 * and stateless, and TaskbarState bundles the handles, bounds and intervals for one taskbar.
 */
using System.Drawing;
using Localization;

namespace App.Taskbar;

public readonly record struct SlotMetrics(
    int VisibleCount,
    int OverflowCount,
    int Width);

public readonly record struct SlotLayout(
    int Left,
    int Right,
    SlotMetrics Fit);

public static class TaskbarLayout
{
    /// <summary>
    /// Bar bounds come back unchanged unless the owner is wider than tall, has positive height and
    /// overlaps the taskbar. When the owner's centre is at or below the taskbar's centre, the bar
    /// keeps its top and ends at the owner's top; otherwise it starts at the owner's bottom. Both
    /// cut edges are clamped into the bar. Example: bar 0..100 with an owner starting at 60 in the
    /// lower half gives 0..60.
    /// </summary>
    public static Rectangle AdjustForTaskbar(
        Rectangle effectiveBarBounds,
        Rectangle taskbarBounds,
        Rectangle geometryOwnerBounds)
    {
        if (geometryOwnerBounds.Width <= geometryOwnerBounds.Height
            || geometryOwnerBounds.Height <= 0
            || !geometryOwnerBounds.IntersectsWith(taskbarBounds))
        {
            return effectiveBarBounds;
        }

        var preferTop = geometryOwnerBounds.Top + geometryOwnerBounds.Height / 2
            >= taskbarBounds.Top + taskbarBounds.Height / 2;
        var top = preferTop
            ? effectiveBarBounds.Top
            : Math.Clamp(geometryOwnerBounds.Bottom,
                effectiveBarBounds.Top, effectiveBarBounds.Bottom);
        var bottom = preferTop
            ? Math.Clamp(geometryOwnerBounds.Top,
                effectiveBarBounds.Top, effectiveBarBounds.Bottom)
            : effectiveBarBounds.Bottom;

        return Rectangle.FromLTRB(
            effectiveBarBounds.Left,
            top,
            effectiveBarBounds.Right,
            bottom);
    }

    /// <summary>
    /// Code 50021 is ignorable only when actualName matches none of the three table strings. Each
    /// listed code is always ignorable, and any other code never is.
    /// </summary>
    public static bool IsIgnorableError(
        int runtimeError,
        string? actualName)
        => runtimeError switch
        {
            50021 => !(actualName == StringTable.yR() ||
                       actualName == StringTable.yr() ||
                       actualName == StringTable.yS()),
            50000 or 50002 or 50003 or 50004 or 50005 or 50007
                or 50011 or 50013 or 50020 or 50031 => true,
            _ => false,
        };

    /// <summary>
    /// Null, NaN and values outside 0..1 all fail the pattern and give null.
    /// </summary>
    public static double? ValidateFraction(double? opacity)
        => opacity is >= 0 and <= 1 ? opacity : null;

    /// <summary>
    /// The denominator is floored at 1, so zero or negative values cannot divide by zero. Example:
    /// value 15, minimum 10 and denominator 20 give 0.25, and the result is clamped into 0..1.
    /// </summary>
    public static double ComputeRatio(
        int value,
        int minimum,
        int interpolationDenominator)
        => Math.Clamp(((double)value - minimum) /
            Math.Max(1, interpolationDenominator), 0, 1);

    /// <summary>
    /// Only multiples of 5 from 50 to 150 are kept, so 103 falls back to 100.
    /// </summary>
    public static int NormalizeScale(int scale)
        => scale is >= 50 and <= 150 && scale % 5 == 0 ? scale : 100;

    /// <summary>
    /// Example at DPI 1.5 with both scales at 100: font 30, icon 36, and width max(48, 36+6)=48,
    /// capped at screenHeight-12 and never below 16. Font and icon are then cut to that width.
    /// </summary>
    public static LayoutMetrics CreateLayout(
        float dpiScale,
        int screenHeight,
        int textScalePercent,
        int iconScalePercent)
    {
        dpiScale = Math.Max(1f, dpiScale);
        var normalizedTextScale = NormalizeScale(textScalePercent);
        var normalizedIconScale = NormalizeScale(iconScalePercent);
        var font = (int)(20f * dpiScale * normalizedTextScale / 100f);
        var icon = (int)(24f * dpiScale * normalizedIconScale / 100f);
        var singleWidth = Math.Max(16, Math.Min(
            Math.Max((int)(32f * dpiScale), Math.Max(font, icon) + (int)(4f * dpiScale)),
            screenHeight - (int)(8f * dpiScale)));
        var singleFont = Math.Min(font, singleWidth);
        var singleIcon = Math.Min(icon, singleWidth);
        return new LayoutMetrics(singleWidth, singleFont, singleIcon,
            singleFont + singleIcon + (int)(8f * dpiScale),
            (int)(6f * dpiScale));
    }

    /// <summary>
    /// Returns a resource key, and any kind other than Low or High maps to the Hidden key.
    /// </summary>
    public static string GetLabelText(LabelKind icon)
        => icon switch
        {
            LabelKind.Low => "TaskbarOverlay_NotificationArea_Low",
            LabelKind.High => "TaskbarOverlay_NotificationArea_High",
            _ => "TaskbarOverlay_NotificationArea_Hidden",
        };

    /// <summary>
    /// Intervals that fit nothing are skipped, and default is returned when none fits. With
    /// previousRight, the right edge is clamped into [Start+width, End] and the closest one wins.
    /// Without it, every distance is 0, so ties go to more visible items, then a larger right edge,
    /// and an exact tie keeps the earlier interval. Left is always the interval start.
    /// </summary>
    public static SlotLayout PickBestSlot(
        int itemCount,
        IEnumerable<(int Start, int End)> intervals,
        int itemWidth,
        int overflowWidth,
        int margin,
        double? previousRight = null)
    {
        var best = default(SlotLayout);
        foreach (var interval in intervals)
        {
            var fit = CalculateSlots(
                itemCount, interval.End - interval.Start,
                itemWidth, overflowWidth, margin);
            if (fit.Width == 0)
                continue;
            int right = previousRight.HasValue
                ? (int)Math.Round(Math.Clamp(
                    previousRight.Value,
                    interval.Start + fit.Width,
                    interval.End))
                : interval.End;
            var rightDistance = previousRight.HasValue
                ? Math.Abs(right - previousRight.Value)
                : 0.0;
            var bestRightDistance = previousRight.HasValue
                ? Math.Abs(best.Right - previousRight.Value)
                : 0.0;
            if (best.Fit.Width != 0 && (rightDistance > bestRightDistance ||
                (rightDistance == bestRightDistance &&
                 (fit.VisibleCount < best.Fit.VisibleCount ||
                  (fit.VisibleCount == best.Fit.VisibleCount && right <= best.Right)))))
            {
                continue;
            }

            best = new SlotLayout(interval.Start, right, fit);
        }
        return best;
    }

    /// <summary>
    /// True when the device is restricted or its Battery value is not negative.
    /// </summary>
    public static bool IsBatteryKnownOrRestricted(DeviceRecord device)
        => device.Restricted || !(device.Battery < 0);

    /// <summary>
    /// The format receives the name as {0} and a status as {1}. The status is the restricted text,
    /// a table string for a negative SafeBattery, or the number plus a suffix that wraps
    /// historicalLabel only for historical readings.
    /// </summary>
    public static string FormatBatteryText(
        DeviceRecord device,
        string format,
        string restrictedText,
        string historicalLabel = "Last recorded")
        => string.Format(format, device.Name,
            device.Restricted
                ? restrictedText
                : device.SafeBattery < 0
                    ? StringTable.pA()
                    : device.SafeBattery.ToString() + StringTable.pa() +
                      (device.Historical
                          ? StringTable.yU() + historicalLabel + StringTable.StringAt687()
                          : StringTable.hx()));

    public static bool IsDisplayable(DeviceRecord device)
        => !device.Hidden && !device.Placeholder;

    /// <summary>
    /// Copied to an array, so later enumeration does not rerun the filter.
    /// </summary>
    public static IReadOnlyList<DeviceRecord> FilterDisplayable(IEnumerable<DeviceRecord> devices)
        => devices.Where(IsDisplayable).ToArray();

    /// <summary>
    /// Invalid input returns default, with width 0, which PickBestSlot treats as no fit. The long
    /// arithmetic keeps itemCount*itemWidth from overflowing. Example: 5 items of 40, overflow 30,
    /// margin 4 and 150 available: 208 exceeds 150, so (150-38)/40=2 are visible, 3 overflow and
    /// the width is 118.
    /// </summary>
    public static SlotMetrics CalculateSlots(
        int itemCount,
        int availableWidth,
        int itemWidth,
        int overflowWidth,
        int margin)
    {
        if (itemCount <= 0 || availableWidth <= 0 || itemWidth <= 0 || overflowWidth <= 0)
            return default;
        var oneVisible = (long)itemCount * itemWidth + margin * 2L;
        if (oneVisible <= availableWidth)
            return new(itemCount, 0, (int)oneVisible);
        if (availableWidth < overflowWidth + margin * 2)
            return default;
        // The cap at itemCount-1 forces at least one item into overflow, which justifies reserving
        // the overflow width.
        var visible = Math.Clamp((availableWidth - overflowWidth - margin * 2) / itemWidth,
            0, itemCount - 1);
        return new(visible, itemCount - visible,
            visible * itemWidth + overflowWidth + margin * 2);
    }

    /// <summary>
    /// The window is narrowed to the task list bounds inset by padding. Overlapping occupied ranges
    /// are widened by padding, clipped and sorted. The cursor keeps the furthest end, which merges
    /// overlaps. Example: window 0..100, occupied (20,30) and (25,50), padding 2 give gaps (0,18)
    /// and (52,100).
    /// </summary>
    public static IReadOnlyList<(int Start, int End)> GetFreeIntervals(
        int leftBoundary,
        int rightBoundary,
        IEnumerable<(int Start, int End)> occupied,
        int padding,
        (int Left, int Right)? taskListBounds = null)
    {
        var left = leftBoundary;
        var right = rightBoundary;
        if (taskListBounds is { } bounds)
        {
            left = Math.Max(left, bounds.Left + padding);
            right = Math.Min(right, bounds.Right - padding);
        }

        if (left >= right)
            return Array.Empty<(int, int)>();

        var mergedOccupied = occupied
            .Where(r => r.End > left && r.Start < right)
            .Select(r => (Math.Max(left, r.Start - padding),
                          Math.Min(right, r.End + padding)))
            .OrderBy(r => r.Item1)
            .ToArray();

        var cursor = left;
        var gaps = new List<(int, int)>();
        foreach (var range in mergedOccupied)
        {
            if (range.Item1 > cursor)
                gaps.Add((cursor, range.Item1));
            cursor = Math.Max(cursor, range.Item2);
        }

        if (cursor < right)
            gaps.Add((cursor, right));
        return gaps;
    }
}

/// <summary>
/// The init-only extras are set by object initializers, and Intervals defaults to an empty array
/// rather than null.
/// </summary>
internal sealed record TaskbarState(
    nint Handle,
    NativeMethods.NativeRect Bounds,
    uint Dpi,
    bool Valid)
{
    public IReadOnlyList<(int Start, int End)> Intervals { get; init; } = Array.Empty<(int, int)>();
    public nint TrayHandle { get; init; }
    public NativeMethods.NativeRect TrayBounds { get; init; }
    public nint TaskListHandle { get; init; }
    public NativeMethods.NativeRect TaskListBounds { get; init; }
}
