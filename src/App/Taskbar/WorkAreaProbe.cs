/*
 * Reads the taskbar's current layout on a worker thread and works out which horizontal stretches
 * of it are free. GetFactory finds the taskbar and its tray window and checks that the bar is
 * wide, tall enough and on a monitor; on builds below 10.0.22000 it also requires a visible
 * task-list window. It then asks a COM object, created from a CLSID held in the string table, for
 * the elements under the bar. The spans of the matched elements and of certain child windows
 * become occupied intervals, and TaskbarLayout.GetFreeIntervals subtracts them from the stretch
 * between the bar's left edge and the tray. A failed check, or an exception in the COM step,
 * yields a state flagged incomplete together with a logged reason.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using EasyBluetooth.Services;
using Localization;

namespace App.Taskbar;

/// <summary>
/// 探测任务栏底部条带中可用的显示区间。
/// </summary>
internal static partial class WorkAreaProbe
{
    /// <summary>
    /// Task.Run moves the window lookups and COM calls off the caller's thread. The result is null
    /// only when the taskbar window is missing or its rectangle cannot be read.
    /// </summary>
    internal static Task<TaskbarState?> RunCaptureAsync() =>
        Task.Run(GetFactory);

    private static TaskbarState? GetFactory()
    {
        // The window is looked up by class name alone; the null title matches any caption.
        nint taskbarHandle = NativeMethods.FindWindowW(StringTable.yz(), null);

        // 探测任务栏的物理矩形，作为后续区间计算和调试日志的基准坐标系
        if (taskbarHandle == nint.Zero || !NativeMethods.GetWindowRect(taskbarHandle, out NativeMethods.NativeRect taskbarRect))
        {
            // Uses the same log key as the success and fallback lines, so RecordValue writes this
            // only when the previous line for that key was different.
            LayoutDiagnostics.RecordValue(StringTable.ZA(), StringTable.Za());
            return null;
        }

        uint dpi = NativeMethods.GetDpiForWindow(taskbarHandle);

        // A single fallback instance is built before any other check. Every later failure returns
        // it with its last argument set to false, which lets callers tell a bare state from a
        // measured one.
        TaskbarState minimalState = new(taskbarHandle, taskbarRect, dpi, false);

        // 过矮或纵向的任务栏不参与横向扣减
        if (taskbarRect.Height < 8 || taskbarRect.Width <= taskbarRect.Height)
        {
            // For example, a bar 60 pixels wide and 1040 tall fails the Width > Height test and
            // stops here.
            return GetMinimalTaskbarFactory(StringTable.ZB());
        }

        NativeMethods.MonitorInfo monitorInfo = new() { Size = Marshal.SizeOf<NativeMethods.MonitorInfo>() };
        // The bar and the monitor must overlap vertically by at least 8 pixels. A bar from Top
        // 1040 to Bottom 1080 on a monitor ending at 1080 overlaps by 40 and passes; one pushed
        // down to Top 1076 overlaps by only 4 and falls back.
        if (!NativeMethods.GetMonitorInfoW(NativeMethods.MonitorFromWindow(taskbarHandle, 2u), ref monitorInfo) || Math.Min(taskbarRect.Bottom, monitorInfo.Monitor.Bottom) - Math.Max(taskbarRect.Top, monitorInfo.Monitor.Top) < 8)
        {
            return GetMinimalTaskbarFactory(StringTable.Zb());
        }

        // The tray's Left edge later becomes the right limit of the free area.
        nint trayHandle = NativeMethods.FindWindowExW(taskbarHandle, nint.Zero, StringTable.ZC(), null);
        if (trayHandle == nint.Zero || !NativeMethods.GetWindowRect(trayHandle, out NativeMethods.NativeRect trayBounds))
        {
            return GetMinimalTaskbarFactory(StringTable.Zc());
        }

        // This child is reused below, both as the rebar on older builds and as the parent of extra
        // occupied windows.
        nint winUiHandle = NativeMethods.FindWindowExW(taskbarHandle, nint.Zero, StringTable.yR(), null);
        nint taskListHandle = nint.Zero;
        NativeMethods.NativeRect taskListBounds = default;

        // On newer builds the task-list lookup is skipped, taskListHandle stays zero, and
        // GetFreeIntervals receives no task-list span.
        if (!OperatingSystem.IsWindowsVersionAtLeast(10, 0, 22000))
        {
            nint rebarHandle = winUiHandle != nint.Zero ? winUiHandle : NativeMethods.FindWindowExW(taskbarHandle, nint.Zero, StringTable.ZD(), null);
            if (rebarHandle == nint.Zero)
            {
                return GetMinimalTaskbarFactory(StringTable.Zd());
            }

            // Two child class names are tried in turn; the second one is tried only when the first
            // is absent.
            taskListHandle = NativeMethods.FindWindowExW(rebarHandle, nint.Zero, StringTable.yr(), null);
            if (taskListHandle == nint.Zero)
            {
                taskListHandle = NativeMethods.FindWindowExW(rebarHandle, nint.Zero, StringTable.yS(), null);
            }

            // The task list must be visible, have a positive size and overlap the bar vertically
            // before its span is used.
            if (taskListHandle == nint.Zero || !NativeMethods.IsWindowVisible(taskListHandle) || !NativeMethods.GetWindowRect(taskListHandle, out taskListBounds) || taskListBounds.Width <= 0 || taskListBounds.Height <= 0 || taskListBounds.Top >= taskbarRect.Bottom || taskListBounds.Bottom <= taskbarRect.Top)
            {
                return GetMinimalTaskbarFactory(StringTable.ZE());
            }
        }

        // These are declared outside the try so the finally block can release whichever of them
        // were created before an exception.
        IWindowCollection? automation = null;
        IWindowElement? root = null;
        IElementArray? elements = null;
        IUIAutomationCondition? condition = null;
        try
        {
            // Calls bind by vtable slot, not by the declared names. Activate wraps the taskbar
            // handle as the root element, GetEnumerator yields the condition object, and GetRect
            // with scope value 4 returns the matching elements under that root.
            automation = (IWindowCollection)Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid(StringTable.Ze()))!)!;
            automation.Activate(taskbarHandle, out root);
            automation.GetEnumerator(out condition);
            root.GetRect(4, condition, out elements);

            List<string> buttonProviderNames = [];
            elements.GetCount(out int count);
            // More than 2048 elements ends the capture instead of walking them all.
            if (count > 2048)
            {
                return GetMinimalTaskbarFactory(StringTable.ZF());
            }

            List<(int Left, int Right)> intervals = [];
            for (int index = 0; index < count; index++)
            {
                IWindowElement? taskProvider = null;
                try
                {
                    // Each element is released in the inner finally, including on every continue.
                    // An exception from these property reads leaves the loop and reaches the outer
                    // catch, so the whole capture falls back.
                    elements.GetItem(index, out taskProvider);
                    taskProvider.GetProperty(30003, out object valueData);
                    // A non-int value counts as 0, and the class-name property is read only for
                    // the value 50021.
                    int itemSource = valueData is int source ? source : 0;
                    string? itemClassName = null;
                    if (itemSource == 50021)
                    {
                        taskProvider.GetProperty(30012, out object valueClassName);
                        itemClassName = valueClassName as string;
                    }

                    // Only elements for which TaskbarLayout.IsIgnorableError returns true go on to
                    // add an interval; the others are at most logged.
                    bool isStartButton = TaskbarLayout.IsIgnorableError(itemSource, itemClassName);
                    // Elements with values 50020, 50021, 50025, 50026 or 50033 are logged whether
                    // or not they matched, up to 96 entries.
                    bool isChromeButton = itemSource is >= 50020 and <= 50021 or >= 50025 and <= 50026 || itemSource == 50033;
                    if (isChromeButton && buttonProviderNames.Count < 96)
                    {
                        LogButtonProvider(taskProvider, itemSource, itemClassName, isStartButton, buttonProviderNames);
                    }

                    if (!isStartButton)
                    {
                        continue;
                    }

                    taskProvider.GetProperty(30002, out object valueProcess);
                    // Elements owned by this process are skipped, so the app's own window never
                    // counts as occupied space.
                    if (valueProcess is int processId && processId == Environment.ProcessId)
                    {
                        continue;
                    }

                    taskProvider.GetProperty(30022, out object valueWindow);
                    // An element whose property 30022 is true is skipped.
                    if (valueWindow is bool shouldIgnoreWindow && shouldIgnoreWindow)
                    {
                        continue;
                    }

                    taskProvider.GetProperty(30001, out object valueBounds);
                    // The bounds must be four doubles, used as left, top, width and height, with a
                    // positive width and height.
                    if (valueBounds is not double[] btnDoubleRectangle || btnDoubleRectangle.Length != 4 || btnDoubleRectangle[2] <= 0 || btnDoubleRectangle[3] <= 0)
                    {
                        continue;
                    }

                    // An element that does not overlap the bar vertically adds nothing.
                    if (btnDoubleRectangle[1] >= taskbarRect.Bottom || btnDoubleRectangle[1] + btnDoubleRectangle[3] <= taskbarRect.Top)
                    {
                        continue;
                    }

                    // Floor and ceiling widen the span to whole pixels: a left of 10.4 and a width
                    // of 20.2 give (10, 31).
                    intervals.Add(((int)Math.Floor(btnDoubleRectangle[0]), (int)Math.Ceiling(btnDoubleRectangle[0] + btnDoubleRectangle[2])));
                }
                finally
                {
                    ReleaseComObject(taskProvider);
                }
            }

            // With no occupied interval found, the capture is treated as failed.
            if (intervals.Count == 0)
            {
                return GetMinimalTaskbarFactory(StringTable.Zf());
            }

            if (winUiHandle != nint.Zero)
            {
                nint dChild = nint.Zero;
                for (int taskbarButton = 0; taskbarButton < 128; taskbarButton++)
                {
                    // Passing the previous match continues the search after it; at most 128 such
                    // children are examined.
                    dChild = NativeMethods.FindWindowExW(winUiHandle, dChild, StringTable.ZG(), null);
                    if (dChild == nint.Zero)
                    {
                        break;
                    }

                    if (!NativeMethods.IsWindowVisible(dChild) || !NativeMethods.GetWindowRect(dChild, out NativeMethods.NativeRect containerBounds) || containerBounds.Width <= 0 || containerBounds.Height <= 0 || containerBounds.Top >= taskbarRect.Bottom || containerBounds.Bottom <= taskbarRect.Top)
                    {
                        continue;
                    }

                    // Each visible child that overlaps the bar adds its whole horizontal span.
                    intervals.Add((containerBounds.Left, containerBounds.Right));
                }
            }

            // The inset scales 6 pixels by DPI in integer math, with a floor of 4: 96 gives 6, 144
            // gives 9, and 48 gives 3, which is raised to 4.
            int insetPixels = Math.Max(4, (int)(6u * dpi / 96u));
            int leftLimit = taskbarRect.Left + insetPixels;
            int rightLimit = trayBounds.Left - insetPixels;
            // The free area runs from the bar's left edge plus the inset to the tray's left edge
            // minus the inset. The task-list span is passed only when a task list was found.
            IReadOnlyList<(int Left, int Right)> resultIntervals = TaskbarLayout.GetFreeIntervals(leftLimit, rightLimit, intervals, insetPixels, taskListHandle != nint.Zero ? (taskListBounds.Left, taskListBounds.Right) : null);

            // The raw intervals are deduplicated and sorted before logging. Because RecordValue
            // compares whole lines, an unchanged layout writes nothing.
            LayoutDiagnostics.RecordValue(StringTable.ZA(), $"{StringTable.Zg()}{Environment.OSVersion.Version}{StringTable.StringAt649()}{StringTable.ZH()}{LayoutDiagnostics.FormatHandle(taskbarHandle)}{StringTable.Zh()}{LayoutDiagnostics.FormatRect(taskbarRect)}{StringTable.ZI()}{dpi}{StringTable.StringAt649()}{StringTable.Zi()}{LayoutDiagnostics.FormatRect(trayBounds)}{StringTable.ZJ()}{insetPixels}{StringTable.StringAt649()}{StringTable.Zj()}{LayoutDiagnostics.FormatHandle(taskListHandle)}{StringTable.ZK()}{LayoutDiagnostics.FormatRect(taskListBounds)}{StringTable.StringAt649()}{StringTable.Zk()}{LayoutDiagnostics.FormatIntervals(intervals.Distinct())}{StringTable.ZL()}{LayoutDiagnostics.FormatIntervals(resultIntervals)}{StringTable.StringAt649()}{StringTable.Zl()}{buttonProviderNames.Count >= 96}{StringTable.ZM()}{string.Join(StringTable.Zm(), buttonProviderNames.OrderBy(static name => name, StringComparer.Ordinal))}{StringTable.StringAt649()}{StringTable.ZN()}{LayoutDiagnostics.DescribeChildren(taskbarHandle)}");

            // Only this path returns a state flagged complete with the computed intervals.
            return new TaskbarState(taskbarHandle, taskbarRect, dpi, true) { Intervals = resultIntervals, TrayHandle = trayHandle, TrayBounds = trayBounds, TaskListHandle = taskListHandle, TaskListBounds = taskListBounds };
        }
        catch (Exception ex)
        {
            Logger.Warn(StringTable.Zn() + ex.Message);
            // The reason carries the exception type and HResult, so the fallback line records what
            // failed.
            string taskBarReadFailed = $"{StringTable.Zo()}{ex.GetType().Name}{StringTable.ZP()}{ex.HResult.ToString(StringTable.StringAt653())}";
            return GetMinimalTaskbarFactory(taskBarReadFailed);
        }
        finally
        {
            // Objects are released in reverse order of creation; null entries from a partly
            // finished try are skipped.
            ReleaseComObject(elements);
            ReleaseComObject(condition);
            ReleaseComObject(root);
            ReleaseComObject(automation);
        }

        // Captures the taskbar handle, rectangle and DPI for its log line and always returns the
        // shared minimalState instance.
        TaskbarState GetMinimalTaskbarFactory(string reason)
        {
            string logKey = StringTable.ZA();
            string logLine = $"{StringTable.Zs()}{reason}{StringTable.ZT()}{Environment.OSVersion.Version}{StringTable.StringAt649()}{StringTable.ZH()}{LayoutDiagnostics.FormatHandle(taskbarHandle)}{StringTable.Zh()}{LayoutDiagnostics.FormatRect(taskbarRect)}{StringTable.ZI()}{dpi}";
            LayoutDiagnostics.RecordValue(logKey, logLine);
            return minimalState;
        }
    }

    /// <summary>
    /// Adds one text entry per element to names. Its own exceptions become an entry carrying the
    /// HResult instead of aborting the capture.
    /// </summary>
    private static void LogButtonProvider(IWindowElement provider, int itemSource, string? className, bool matched, List<string> names)
    {
        try
        {
            provider.GetProperty(30002, out object valueProcess);
            // Elements of this process are left out of the log as well as out of the intervals.
            if (valueProcess is int process && process == Environment.ProcessId)
            {
                return;
            }

            if (className == null)
            {
                provider.GetProperty(30012, out object valueClass);
                className = valueClass as string;
            }

            provider.GetProperty(30022, out object valueWindow);
            provider.GetProperty(30001, out object valueBounds);
            // Bounds are formatted with InvariantCulture, so the decimal separator does not change
            // with the user's locale.
            string bounds = valueBounds is double[] data && data.Length == 4 ? string.Join(StringTable.StringAt649(), data.Select(static value => value.ToString(StringTable.bLa(), CultureInfo.InvariantCulture))) : StringTable.OU();
            names.Add($"{StringTable.Zp()}{itemSource}{StringTable.ZQ()}{className}{StringTable.Zq()}{matched}{StringTable.ZR()}{valueWindow}{StringTable.Zr()}{bounds}{StringTable.pc()}");
        }
        catch (Exception ex)
        {
            names.Add($"{StringTable.Zp()}{itemSource}{StringTable.ZS()}{ex.HResult.ToString(StringTable.StringAt653())}");
        }
    }

    /// <summary>
    /// Only runtime callable wrappers are released; null or plain managed objects pass through
    /// untouched.
    /// </summary>
    private static void ReleaseComObject(object? provider)
    {
        if (provider != null && Marshal.IsComObject(provider))
        {
            Marshal.ReleaseComObject(provider);
        }
    }

    /// <summary>
    /// Methods bind by position in the COM vtable, so the declared names carry no meaning. Only
    /// slot 4 (Activate) and slot 19 (GetEnumerator) are called; the other members exist to keep
    /// those two at their positions.
    /// </summary>
    [ComImport]
    [Guid("30cbe57d-d9d0-452a-ab13-7ac5ac4825ee")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IWindowCollection
    {
        void Open();

        void Close();

        void Begin();

        void Activate(nint handle, out IWindowElement element);

        void Pause();

        void Commit();

        void Rollback();

        void Lock();

        void Unlock();

        void Enter();

        void Leave();

        void Show();

        void Hide();

        void Move();

        void Resize();

        void Minimize();

        void Restore();

        void Refresh();

        void GetEnumerator(out IUIAutomationCondition condition);
    }

    /// <summary>IUIAutomationCondition: only handed from one call to the next.</summary>
    [ComImport]
    [Guid("352ffba8-0973-437c-a61f-f64cafd81df9")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IUIAutomationCondition
    {
    }

    /// <summary>
    /// GetCount and GetItem occupy the first two vtable slots and are the only calls made.
    /// </summary>
    [ComImport]
    [Guid("14314595-b4bc-4055-95f2-58f2e42c9855")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IElementArray
    {
        void GetCount(out int count);

        void GetItem(int index, out IWindowElement element);
    }

    /// <summary>
    /// Only slot 4 (GetRect) and slot 8 (GetProperty) are called; the other members hold their
    /// positions. GetProperty marshals its value as a VARIANT into a boxed object, which is why
    /// callers test it with is patterns.
    /// </summary>
    [ComImport]
    [Guid("d22108aa-8ac5-49a5-837b-37bbb3d7591e")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IWindowElement
    {
        void Reset();

        void Clear();

        void Advance();

        void GetRect(int scope, IUIAutomationCondition condition, out IElementArray elements);

        void Skip();

        void Dispose();

        void Flush();

        void GetProperty(int propertyId, [MarshalAs(UnmanagedType.Struct)] out object value);
    }
}
