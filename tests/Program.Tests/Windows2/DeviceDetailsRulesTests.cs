/*
 * Calls private static rules of DeviceDetailsViewModel through reflection. One rule turns a range
 * index into a time span, and the other turns a number of hours into a localized remaining-time
 * key. The checks use span lengths and key suffixes rather than exact timestamps or text, because
 * the ranges are taken from the current time.
 */
using System.Reflection;
using EasyBluetooth.ViewModels;
using Xunit;

namespace Program.Tests.Windows2;

/// <summary>
/// The details window's range and remaining-time rules (private statics of the view model, whose
/// instances need WinUI brushes).
/// </summary>
public class DeviceDetailsRulesTests
{
    /// <summary>
    /// Finds a non-public static method by name and invokes it with no instance, so a renamed
    /// method or changed parameter list fails at run time rather than at compile time.
    /// </summary>
    private static T Call<T>(string name, params object?[] args) =>
        (T)typeof(DeviceDetailsViewModel).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, args)!;

    [Fact]
    public void RangeIndexesGiveTheirSpansAndCustomFallsBackToADay()
    {
        // Index 0 gives a one-hour span with a set end, and index 3 gives a seven-day span.
        var (from, to) = Call<(DateTimeOffset, DateTimeOffset?)>("GetRangeByIndex", 0, null, null);
        Assert.Equal(TimeSpan.FromHours(1), to!.Value - from);

        (from, to) = Call<(DateTimeOffset, DateTimeOffset?)>("GetRangeByIndex", 3, null, null);
        Assert.Equal(TimeSpan.FromDays(7), to!.Value - from);

        (from, to) = Call<(DateTimeOffset, DateTimeOffset?)>("GetRangeByIndex", 4, null, null);
        // Index 4 with no custom bounds has an open end and starts about 24 hours back. The
        // 0.1-hour margins absorb the time between the call and DateTimeOffset.Now.
        Assert.Null(to);
        Assert.InRange(DateTimeOffset.Now - from, TimeSpan.FromHours(23.9), TimeSpan.FromHours(24.1));

        // When both bounds are given, index 4 returns them unchanged.
        var customFrom = new DateTimeOffset(2024, 1, 1, 0, 0, 0, TimeSpan.Zero);
        (from, to) = Call<(DateTimeOffset, DateTimeOffset?)>("GetRangeByIndex", 4, customFrom, customFrom.AddHours(2));
        Assert.Equal(customFrom, from);
        Assert.Equal(customFrom.AddHours(2), to);
    }

    /// <summary>
    /// The key follows the size: 0.004 h (14.4 s) still gives Minutes, 3.0 h gives Hours, 2.5 h
    /// gives HoursMinutes, 48.05 h (two days and three minutes) gives Days, and 50 h gives
    /// DaysHours.
    /// </summary>
    [Theory]
    [InlineData(0.004, "Minutes")]
    [InlineData(3.0, "Hours")]
    [InlineData(2.5, "HoursMinutes")]
    [InlineData(48.05, "Days")]
    [InlineData(50.0, "DaysHours")]
    public void RemainingTimePicksTheTextForItsSize(double hours, string kind)
    {
        var text = Call<string>("FormatRemainingTime", hours, false);
        Assert.EndsWith(".RemainingTime." + kind, text);
    }
}
