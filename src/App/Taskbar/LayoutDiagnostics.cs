/*
 * Builds text for the taskbar diagnostic log and writes a line only when it changes. RecordValue
 * keeps the last text per key in one dictionary shared by all callers under a single lock, so
 * logging an unchanged layout again writes nothing. The format helpers turn handles, rectangles
 * and interval lists into text, and DescribeChildren walks a window's child tree, describing each
 * child through DescribeWindow along with its depth.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using EasyBluetooth.Services;
using Localization;

namespace App.Taskbar;

internal static class LayoutDiagnostics
{
    private static readonly object RecordLock = new();

    /// <summary>
    /// Holds the last text logged for each key; entries are only replaced, never removed, so it
    /// grows with the number of distinct keys.
    /// </summary>
    private static readonly Dictionary<string, string> LastValues = new();

    // 同一键的内容未变化时不重复记录
    internal static void RecordValue(string key, string value)
    {
        lock (RecordLock)
        {
            if (LastValues.TryGetValue(key, out string? previous) && previous == value)
            {
                return;
            }

            LastValues[key] = value;
        }

        // Logging happens outside the lock, so only the compare-and-store step is serialized.
        Logger.Info(StringTable.Zt() + key + StringTable.Pz() + value);
    }

    internal static string FormatHandle(nint handle) =>
        $"{StringTable.ZV()}{handle.ToInt64().ToString(StringTable.NJ())}";

    internal static string FormatRect(NativeMethods.NativeRect rect) =>
        $"{StringTable.Oe()}{rect.Left}{StringTable.StringAt649()}{rect.Top}{StringTable.StringAt649()}{rect.Right}{StringTable.StringAt649()}{rect.Bottom}{StringTable.pc()}";

    /// <summary>
    /// Intervals are ordered by start, then by end, so (30,40),(10,20) and (10,20),(30,40) give the
    /// same text and RecordValue sees no change.
    /// </summary>
    internal static string FormatIntervals(IEnumerable<(int, int)> intervals) =>
        string.Join(StringTable.Zv(), intervals.OrderBy(static interval => interval.Item1).ThenBy(static interval => interval.Item2).Select(static interval => $"{StringTable.Oe()}{interval.Item1}{StringTable.StringAt649()}{interval.Item2}{StringTable.pc()}"));

    internal static string DescribeWindow(nint handle)
    {
        if (handle == nint.Zero)
        {
            return StringTable.Lb();
        }

        StringBuilder className = new(128);
        // A class name longer than the 128-character buffer comes back cut short.
        NativeMethods.GetClassNameW(handle, className, className.Capacity);
        string bounds = NativeMethods.GetWindowRect(handle, out NativeMethods.NativeRect rect) ? FormatRect(rect) : StringTable.OU();
        return $"{StringTable.YZ()}{FormatHandle(handle)}{StringTable.ZQ()}{className}{StringTable.ZW()}{FormatHandle(NativeMethods.GetParent(handle))}{StringTable.StringAt649()}{StringTable.Zw()}{bounds}{StringTable.ZX()}{NativeMethods.IsWindowVisible(handle)}{StringTable.ZI()}{NativeMethods.GetDpiForWindow(handle)}";
    }

    internal static string DescribeChildren(nint handle)
    {
        List<string> children = new();
        CollectChildren(handle, 0);
        // Children are sorted ordinally, so the text does not depend on window order; the suffix
        // shows whether the 96-entry cap was reached.
        return string.Join(StringTable.Zm(), children.OrderBy(static child => child, StringComparer.Ordinal)) + (children.Count >= 96 ? StringTable.Zx() : StringTable.hx());

        void CollectChildren(nint parent, int depth)
        {
            // Walks depths 0 to 4. The count check here and in the loop stops both the recursion
            // and the sibling scan once 96 entries exist.
            if (depth > 4 || children.Count >= 96)
            {
                return;
            }

            for (nint child = NativeMethods.GetWindow(parent, 5u); child != nint.Zero && children.Count < 96; child = NativeMethods.GetWindow(child, 2u))
            {
                StringBuilder className = new(128);
                NativeMethods.GetClassNameW(child, className, className.Capacity);
                // A child of one fixed class is skipped together with its whole subtree.
                if (className.ToString() != StringTable.ZY())
                {
                    children.Add($"{StringTable.Zy()}{depth}{StringTable.StringAt649()}{DescribeWindow(child)}");
                    CollectChildren(child, depth + 1);
                }
            }
        }
    }
}
