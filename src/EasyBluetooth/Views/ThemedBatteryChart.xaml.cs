/*
 * Draws battery-level history as a themed LiveCharts line chart inside a WinUI user control. Every
 * dependency-property change asks for a rebuild, and the request is merged into one callback on
 * the dispatcher queue. A rebuild does four things in order. It filters Samples to a time window
 * chosen by RangeIndex or the custom ticks. It caps the points at 480 with min/max bucketing. It
 * cuts the series wherever samples are more than 30 minutes apart. It then fills the shared series
 * collection with solid segment lines, dashed gap connectors and an invisible hover series. Paints
 * come from a style mode resolved from EffectColor, LineSmoothness and RenderPreset, and Dispose
 * unbinds everything.
 */
using LiveChartsCore;
using LiveChartsCore.Defaults;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using LiveChartsCore.SkiaSharpView.Painting.Effects;
using LiveChartsCore.SkiaSharpView.Painting.ImageFilters;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using EasyBluetooth.Models;
using Windows.UI;
using Windows.UI.Text;
using SkiaSharp;

namespace EasyBluetooth.Views;

public sealed partial class ThemedBatteryChart : UserControl, IDisposable
{
    /// <summary>
    /// Data and geometry inputs register OnChartInputChanged while paint inputs register
    /// OnThemeChanged; both handlers behave the same and end in RequestRebuildChart.
    /// </summary>
    public static readonly DependencyProperty SamplesProperty =
        DependencyProperty.Register(nameof(Samples), typeof(IReadOnlyList<BatteryHistorySample>), typeof(ThemedBatteryChart),
            new PropertyMetadata(null, OnChartInputChanged));

    public static readonly DependencyProperty RangeIndexProperty =
        DependencyProperty.Register(nameof(RangeIndex), typeof(int), typeof(ThemedBatteryChart),
            new PropertyMetadata(0, OnChartInputChanged));

    /// <summary>
    /// The value is read through DateTime.FromBinary rather than as raw ticks, and only values
    /// above zero count as set; the same holds for CustomToTicks.
    /// </summary>
    public static readonly DependencyProperty CustomFromTicksProperty =
        DependencyProperty.Register(nameof(CustomFromTicks), typeof(long), typeof(ThemedBatteryChart),
            new PropertyMetadata(0L, OnChartInputChanged));

    public static readonly DependencyProperty CustomToTicksProperty =
        DependencyProperty.Register(nameof(CustomToTicks), typeof(long), typeof(ThemedBatteryChart),
            new PropertyMetadata(0L, OnChartInputChanged));

    public static readonly DependencyProperty StrokeBrushProperty =
        DependencyProperty.Register(nameof(StrokeBrush), typeof(Brush), typeof(ThemedBatteryChart),
            new PropertyMetadata(null, OnThemeChanged));

    public static readonly DependencyProperty FillBrushProperty =
        DependencyProperty.Register(nameof(FillBrush), typeof(Brush), typeof(ThemedBatteryChart),
            new PropertyMetadata(null, OnThemeChanged));
        
    public static readonly DependencyProperty AxisBrushProperty =
        DependencyProperty.Register(nameof(AxisBrush), typeof(Brush), typeof(ThemedBatteryChart),
            new PropertyMetadata(null, OnThemeChanged));

    /// <summary>
    /// The transparent default has alpha 0, which keeps the first rule in ResolveStyleMode off and
    /// makes CreateCyberpunkGlowPaint return null.
    /// </summary>
    public static readonly DependencyProperty EffectColorProperty =
        DependencyProperty.Register(nameof(EffectColor), typeof(Windows.UI.Color), typeof(ThemedBatteryChart),
            new PropertyMetadata(Microsoft.UI.Colors.Transparent, OnThemeChanged));

    public static readonly DependencyProperty LineSmoothnessProperty =
        DependencyProperty.Register(nameof(LineSmoothness), typeof(double), typeof(ThemedBatteryChart),
            new PropertyMetadata(0.0, OnChartInputChanged));

    public static readonly DependencyProperty GeometrySizeProperty =
        DependencyProperty.Register(nameof(GeometrySize), typeof(double), typeof(ThemedBatteryChart),
            new PropertyMetadata(0.0, OnChartInputChanged));

    /// <summary>
    /// The default "Default" matches neither named preset, so it falls through to
    /// ChartStyleMode.Default.
    /// </summary>
    public static readonly DependencyProperty RenderPresetProperty =
        DependencyProperty.Register(nameof(RenderPreset), typeof(string), typeof(ThemedBatteryChart),
            new PropertyMetadata("Default", OnThemeChanged));

    /// <summary>
    /// Neighbouring samples more than 30 minutes apart end one solid segment and are joined by a
    /// dashed line; a delta of exactly 30 minutes stays in the same segment.
    /// </summary>
    private static readonly TimeSpan GapThreshold = TimeSpan.FromMinutes(30);
    /// <summary>
    /// This collection is bound to Chart.Series once in the constructor, and each rebuild clears
    /// and refills it instead of assigning a new collection.
    /// </summary>
    private readonly ObservableCollection<ISeries> _series = [];

    /// <summary>
    /// 防重入标志 - 确保同一时刻只有一个RebuildChart在执行
    /// </summary>
    private bool _isRebuildQueued;

    /// <summary>
    /// 防重入标志 - 标记RebuildChart是否正在运行
    /// </summary>
    private bool _isRebuildRunning;

    /// <summary>
    /// 追加重建标志 - 如果在重建期间有新的重建请求且队列已有待处理请求，则合并为一次并标记需要再次重建
    /// </summary>
    private bool _needsAnotherRebuild;

    /// <summary>
    /// 视图是否已销毁 - 一旦销毁，所有操作立即短路，防止Dispose后继续竞态
    /// </summary>
    private bool _isDisposed;

    /// <summary>
    /// Chosen anew on every rebuild by ResolveStyleMode, and read by the paint factories to pick
    /// colors, thickness and dash alpha.
    /// </summary>
    private enum ChartStyleMode
    {
        Default,
        Dreamy,
        Cyberpunk
    }

    public ThemedBatteryChart()
    {
        InitializeComponent();
        Localization2.Localizer.LocalizeObject(this);
        // The chart keeps this same collection until Dispose swaps in an empty array.
        Chart.Series = _series;
    }

    public IReadOnlyList<BatteryHistorySample>? Samples
    {
        get => (IReadOnlyList<BatteryHistorySample>?)GetValue(SamplesProperty);
        set => SetValue(SamplesProperty, value);
    }

    public int RangeIndex
    {
        get => (int)GetValue(RangeIndexProperty);
        set => SetValue(RangeIndexProperty, value);
    }

    public long CustomFromTicks
    {
        get => (long)GetValue(CustomFromTicksProperty);
        set => SetValue(CustomFromTicksProperty, value);
    }

    public long CustomToTicks
    {
        get => (long)GetValue(CustomToTicksProperty);
        set => SetValue(CustomToTicksProperty, value);
    }

    public Brush? StrokeBrush
    {
        get => (Brush?)GetValue(StrokeBrushProperty);
        set => SetValue(StrokeBrushProperty, value);
    }

    public Brush? FillBrush
    {
        get => (Brush?)GetValue(FillBrushProperty);
        set => SetValue(FillBrushProperty, value);
    }
    
    public Brush? AxisBrush
    {
        get => (Brush?)GetValue(AxisBrushProperty);
        set => SetValue(AxisBrushProperty, value);
    }

    public Windows.UI.Color EffectColor
    {
        get => (Windows.UI.Color)GetValue(EffectColorProperty);
        set => SetValue(EffectColorProperty, value);
    }

    public double LineSmoothness
    {
        get => (double)GetValue(LineSmoothnessProperty);
        set => SetValue(LineSmoothnessProperty, value);
    }

    public double GeometrySize
    {
        get => (double)GetValue(GeometrySizeProperty);
        set => SetValue(GeometrySizeProperty, value);
    }

    public string RenderPreset
    {
        get => (string)GetValue(RenderPresetProperty);
        set => SetValue(RenderPresetProperty, value);
    }

    private static void OnChartInputChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is ThemedBatteryChart chart)
        {
            //  已销毁则全部短路
            if (chart._isDisposed)
                return;
            // Several property sets in a row merge into one rebuild: the first enqueues a
            // callback, and later ones only raise _needsAnotherRebuild, which the callback clears
            // before its first pass.
            chart.RequestRebuildChart();
        }
    }

    private static void OnThemeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is ThemedBatteryChart chart)
        {
                //  已销毁则全部短路
            if (chart._isDisposed)
                return;
            chart.RequestRebuildChart();
        }
    }

    /// <summary>
    /// Runs rebuilds on the dispatcher and merges requests. _isRebuildQueued marks a pending
    /// callback, _isRebuildRunning marks an active pass, and _needsAnotherRebuild asks the active
    /// loop to run again.
    /// </summary>
    private void RequestRebuildChart()
    {
        //  一旦销毁，绝不再改入队/执行状态
        if (_isDisposed)
            return;

        //  防重入+合并请求：如果已经有一个队列中的请求，标记需要再次重建，然后返回
        if (_isRebuildQueued)
        {
            // A flag set here while the callback is still pending is reset at the top of the
            // do-loop, so it merges into that run rather than adding a pass.
            _needsAnotherRebuild = true;
            return;
        }

        _isRebuildQueued = true;

        bool enqueued = DispatcherQueue.TryEnqueue(() =>
        {
            // Cleared first so a request made during the rebuild can enqueue a fresh callback.
            _isRebuildQueued = false;

            //  防止重入：如果RebuildChart已经在运行，标记需要再次重建然后跳过
            if (_isRebuildRunning)
            {
                // The running loop sees this flag after its current pass and repeats, so the
                // request is served without nesting RebuildChart.
                _needsAnotherRebuild = true;
                return;
            }

            // 执行重建，如果期间有人请求重建，再执行一次
            do
            {
                // Reset before each pass so only requests that arrive during this pass cause
                // another; every pass re-reads the current property values.
                _needsAnotherRebuild = false;
                _isRebuildRunning = true;
                RebuildChart();
                _isRebuildRunning = false;
            } while (_needsAnotherRebuild);
        });

        // When TryEnqueue fails, the rebuild runs at once on the calling thread, and the queued
        // flag is reset so later requests can enqueue again.
        if (!enqueued)
        {
            //  如果没能入队（例如已经Dispose），直接执行以确保UI更新
            _isRebuildQueued = false;
            _isRebuildRunning = true;
            RebuildChart();
            _isRebuildRunning = false;
        }
    }

    /// <summary>
    /// Rebuilds axes and series from the current property values. Any exception leaves the chart
    /// with no series and empty axis arrays instead of propagating.
    /// </summary>
    private void RebuildChart()
    {
        //  前置短路：已销毁则绝不操作
        if (_isDisposed)
            return;

        try
        {
        	var rawSamples = Samples;

            _series.Clear();
            // Precedence is explained in ResolveStyleMode; the result drives every paint built
            // below.
            var styleMode = ResolveStyleMode(EffectColor, LineSmoothness, RenderPreset);
            // This local stays 0.0 for every solid and glow series, so the LineSmoothness property
            // takes part here only through style selection.
            double lineSmoothness = 0.0;
            var now = DateTimeOffset.Now;
            // DateTimeOffset(DateTime) takes a zero offset for UTC values and the local offset
            // otherwise.
            DateTimeOffset? customFrom = CustomFromTicks > 0 ? new DateTimeOffset(DateTime.FromBinary(CustomFromTicks)) : null;
            DateTimeOffset? customTo = CustomToTicks > 0 ? new DateTimeOffset(DateTime.FromBinary(CustomToTicks)) : null;
            // RangeIndex 0 to 3 gives fixed look-backs ending now, and 4 uses the custom bounds;
            // for example, RangeIndex 1 at 14:00 gives 08:00 to 14:00. CustomToTicks is only
            // honoured for index 4.
            DateTimeOffset from = GetFromByRangeIndex(RangeIndex, customFrom);
            DateTimeOffset to = RangeIndex == 4 && customTo.HasValue ? customTo.Value : now;

            // Both ends are inclusive and a null Samples yields an empty list. The ascending sort
            // is required by Downsample, SplitByGap and the marker code, which takes the last
            // element as newest.
            var filtered = rawSamples?.Where(s => s.Timestamp >= from && s.Timestamp <= to).OrderBy(s => s.Timestamp).ToList() ?? new List<BatteryHistorySample>();
            // An empty window still gets real axes, so the chart shows the chosen time span with
            // labels but no line.
            if (filtered.Count == 0)
            {
                _series.Clear();
                var (emptyAxisPaint, emptyGridPaint) = CreateAxisPaints(AxisBrush);
                var emptyXAxes = BuildXAxis(RangeIndex, emptyAxisPaint, customFrom, customTo);
                var emptyYAxes = BuildYAxis(emptyAxisPaint, emptyGridPaint);
                Chart.XAxes = emptyXAxes;
                Chart.YAxes = emptyYAxes;
                return;
            }

            // At most 480 points reach the series, whatever the raw sample count.
            var downsampled = Downsample(filtered, from, to, 480);
            var strokePaint = CreateStrokePaint(styleMode, StrokeBrush, EffectColor);
            // The fill is derived from the stroke paint's color, so in Cyberpunk mode without a
            // gradient FillBrush the fill is a faint white gradient.
            var fillPaint = CreateFillPaint(styleMode, FillBrush, strokePaint.Color);
            var dashedStroke = CreateDashedStroke(styleMode, strokePaint);
            // A glow exists only in Cyberpunk mode with a visible EffectColor; Cyberpunk chosen
            // through RenderPreset with a transparent EffectColor gets no glow.
            var glowStroke = styleMode == ChartStyleMode.Cyberpunk ? CreateCyberpunkGlowPaint(EffectColor) : null;
            var (axisPaint, gridPaint) = CreateAxisPaints(AxisBrush);

            // Axes are rebuilt on every pass because their limits depend on the current time.
            var xAxes = BuildXAxis(RangeIndex, axisPaint, customFrom, customTo);
            var yAxes = BuildYAxis(axisPaint, gridPaint);
            Chart.XAxes = xAxes;
            Chart.YAxes = yAxes;

            // Splitting runs on the downsampled points, so the gap test compares neighbouring kept
            // points, not raw samples.
            var (segments, gaps) = SplitByGap(downsampled, GapThreshold);

            foreach (var segment in segments)
            {
                // The glow series is added ahead of each segment's core line, with hover and
                // legend turned off, so only the tooltip series reacts to the pointer.
                if (glowStroke is not null)
                {
                    _series.Add(new LineSeries<DateTimePoint>
                    {
                        Values = segment,
                        Stroke = glowStroke,
                        Fill = null,
                        GeometrySize = 0,
                        LineSmoothness = lineSmoothness,
                        IsHoverable = false,
                        IsVisibleAtLegend = false
                    });
                }

                var lineSeries = new LineSeries<DateTimePoint>
                {
                    Values = segment,
                    Stroke = strokePaint,
                    Fill = fillPaint,
                    LineSmoothness = lineSmoothness,
                    Name = Localization2.Localizer.Translate("DeviceDetailsWindow.Chart.Series.Level"),
                    IsHoverable = false
                };
                // A segment with one point has no line to show, so it gets a visible dot; for
                // longer segments geometry is switched off.
                ApplyGeometryStyle(styleMode, lineSeries, strokePaint.Color, segment.Count == 1, GeometrySize);
                _series.Add(lineSeries);
            }

            // Each gap is a two-point dashed line from the last sample before the gap to the first
            // one after it, with no fill.
            foreach (var segment in gaps)
            {
                _series.Add(new LineSeries<DateTimePoint>
                {
                    Values = segment,
                    Stroke = dashedStroke,
                    Fill = null,
                    GeometrySize = 0,
                    LineSmoothness = 0,
                    IsHoverable = false,
                    IsVisibleAtLegend = false
                });
            }

            // Added last, this series covers every downsampled point across all segments and gaps,
            // and it is the only hoverable one.
            _series.Add(CreateTooltipInteractionSeries(downsampled));
        }
        catch (Exception)
        {
            // The catch resets axes as well as series, so the chart shows nothing rather than
            // half-built content.
            _series.Clear();
            Chart.XAxes = Array.Empty<LiveChartsCore.SkiaSharpView.Axis>();
            Chart.YAxes = Array.Empty<LiveChartsCore.SkiaSharpView.Axis>();
        }
    }

    public void Dispose()
    {
        if (_isDisposed) return;
        // Set first so the ClearValue calls below, and any callback already queued, short-circuit
        // instead of rebuilding.
        _isDisposed = true;
        _isRebuildQueued = false;
        _isRebuildRunning = false;
        _needsAnotherRebuild = false;

        //  先解绑UI事件
        try
        {
            // The handler is only attached by UpdateCurrentBatteryMarker; removing a handler that
            // was never added does nothing.
            Chart.SizeChanged -= Chart_SizeChanged;
        }
        catch { /* ignored */ }

        //  再断开绘图资源绑定
        try
        {
            // Replacing Series with an empty array detaches the chart from _series before it is
            // cleared.
            Chart.Series = Array.Empty<ISeries>();
            Chart.XAxes = Array.Empty<Axis>();
            Chart.YAxes = Array.Empty<Axis>();
        }
        catch { /* ignored */ }

        //  清空ObservableCollection
        _series.Clear();

        //  最后清理DependencyProperty
        HideCurrentBatteryMarker();

        // Each ClearValue returns a property to its default and raises its change callback, which
        // returns at once because _isDisposed is already true.
        ClearValue(SamplesProperty);
        ClearValue(RangeIndexProperty);
        ClearValue(CustomFromTicksProperty);
        ClearValue(CustomToTicksProperty);
        ClearValue(StrokeBrushProperty);
        ClearValue(FillBrushProperty);
        ClearValue(AxisBrushProperty);
        ClearValue(EffectColorProperty);
        ClearValue(LineSmoothnessProperty);
        ClearValue(GeometrySizeProperty);
        ClearValue(RenderPresetProperty);
    }

    /// <summary>
    /// Rules are applied in order. A visible effect color with smoothness below 0.5 means
    /// Cyberpunk; smoothness of 0.95 or more means Dreamy; otherwise the trimmed preset is matched
    /// ignoring case. For example, preset "Dreamy" with an opaque EffectColor and smoothness 0.2
    /// resolves to Cyberpunk.
    /// </summary>
    private static ChartStyleMode ResolveStyleMode(Windows.UI.Color effectColor, double lineSmoothness, string renderPreset)
    {
        if (effectColor.A > 0 && lineSmoothness < 0.5)
            return ChartStyleMode.Cyberpunk;
            
        if (lineSmoothness >= 0.95)
            return ChartStyleMode.Dreamy;

        // A null preset becomes empty and ends in Default.
        var normalized = (renderPreset ?? string.Empty).Trim();
        if (normalized.Equals("Cyberpunk", StringComparison.OrdinalIgnoreCase))
            return ChartStyleMode.Cyberpunk;
        if (normalized.Equals("Dreamy", StringComparison.OrdinalIgnoreCase))
            return ChartStyleMode.Dreamy;
        return ChartStyleMode.Default;
    }

    /// <summary>
    /// Each call reads the clock itself. Index 4 without a custom start falls back to 24 hours, and
    /// any index outside 0 to 4 also uses 24 hours.
    /// </summary>
    private static DateTimeOffset GetFromByRangeIndex(int index, DateTimeOffset? customFrom)
    {
        return index switch
        {
            0 => DateTimeOffset.Now.AddHours(-1),
            1 => DateTimeOffset.Now.AddHours(-6),
            2 => DateTimeOffset.Now.AddHours(-24),
            3 => DateTimeOffset.Now.AddDays(-7),
            4 => customFrom ?? DateTimeOffset.Now.AddHours(-24),
            _ => DateTimeOffset.Now.AddHours(-24)
        };
    }

    /// <summary>
    /// Dreamy and Cyberpunk use fixed colors and ignore StrokeBrush. Default takes the brush's
    /// color only when it is a SolidColorBrush, and any other brush gets the fixed fallback.
    /// </summary>
    private static SolidColorPaint CreateStrokePaint(ChartStyleMode mode, Brush? strokeBrush, Windows.UI.Color effectColor)
    {
        // TryGetSolidColor returns null for gradient or missing brushes, so the fixed fallback
        // color applies.
        var strokeColor = TryGetSolidColor(strokeBrush) ?? new SKColor(0, 191, 255);
        if (mode == ChartStyleMode.Dreamy)
        {
            return new SolidColorPaint(new SKColor(255, 180, 220))
            {
                StrokeThickness = 3,
                IsAntialias = true
            };
        }
        
        if (mode == ChartStyleMode.Cyberpunk)
        {
            // In cyberpunk mode, the core line is white and the separate glow series carries the effect color
            return new SolidColorPaint(SKColors.White)
            {
                StrokeThickness = 2,
                IsAntialias = true
            };
        }

        // Default-mode strokes do not set IsAntialias, unlike the other two modes.
        return new SolidColorPaint(strokeColor) { StrokeThickness = 2 };
    }

    /// <summary>
    /// Draws the effect color at its own alpha, with a drop shadow of zero offset and blur 25 in
    /// both directions, so it spreads around the line on all sides.
    /// </summary>
    private static SolidColorPaint? CreateCyberpunkGlowPaint(Windows.UI.Color effectColor)
    {
        if (effectColor.A == 0) return null;
        // Channels are copied one to one from the Windows color into the Skia color.
        var glowColor = new SKColor(effectColor.R, effectColor.G, effectColor.B, effectColor.A);
        return new SolidColorPaint(glowColor)
        {
            StrokeThickness = 3,
            ImageFilter = new DropShadow(0, 0, 25, 25, glowColor)
        };
    }

    /// <summary>
    /// Builds a vertical fade from a mode-specific start alpha down to 0. Dreamy always uses its
    /// fixed color. A LinearGradientBrush supplies its own end colors and points. Otherwise the
    /// stroke color is used from (0,0) to (0,1).
    /// </summary>
    private static LinearGradientPaint CreateFillPaint(ChartStyleMode mode, Brush? fillBrush, SKColor strokeColor)
    {
        // Only the start alphas differ by mode, for example 26 for Default; every end alpha is 0.
        var (fromAlpha, toAlpha) = mode switch
        {
            ChartStyleMode.Dreamy => ((byte)30, (byte)0),
            ChartStyleMode.Cyberpunk => ((byte)20, (byte)0),
            _ => ((byte)26, (byte)0)
        };
        if (mode == ChartStyleMode.Dreamy)
        {
            strokeColor = new SKColor(255, 180, 220); // pink fill
        }
        if (mode == ChartStyleMode.Dreamy)
        {
            return new LinearGradientPaint(
                new SKColor(strokeColor.Red, strokeColor.Green, strokeColor.Blue, fromAlpha),
                new SKColor(strokeColor.Red, strokeColor.Green, strokeColor.Blue, toAlpha),
                new SKPoint(0, 0),
                new SKPoint(0, 1));
        }

        // The gradient brush keeps its colors but takes the mode's alphas, so its own stop
        // transparency is replaced.
        if (fillBrush is LinearGradientBrush linear)
        {
            return ToLinearGradientPaint(linear, fromAlpha, toAlpha);
        }

        return new LinearGradientPaint(
            new SKColor(strokeColor.Red, strokeColor.Green, strokeColor.Blue, fromAlpha),
            new SKColor(strokeColor.Red, strokeColor.Green, strokeColor.Blue, toAlpha),
            new SKPoint(0, 0),
            new SKPoint(0, 1));
    }

    /// <summary>
    /// Labels use the brush's solid color or a fixed fallback. Grid lines reuse the same RGB at
    /// alpha 28, so they follow the label color.
    /// </summary>
    private static (SolidColorPaint axisPaint, SolidColorPaint gridPaint) CreateAxisPaints(Brush? axisBrush)
    {
        var axisColor = TryGetSolidColor(axisBrush) ?? new SKColor(107, 114, 128);
        var axisPaint = new SolidColorPaint(axisColor)
        {
            IsAntialias = true
        };
        // Only the Y axis uses this grid paint; BuildXAxis sets its own separator paint.
        var gridPaint = new SolidColorPaint(new SKColor(axisColor.Red, axisColor.Green, axisColor.Blue, 28))
        {
            StrokeThickness = 1,
            IsAntialias = true
        };
        return (axisPaint, gridPaint);
    }

    /// <summary>
    /// Gap connectors reuse the base stroke's RGB at alpha 100 with a 5-on, 5-off dash. Dreamy
    /// raises the alpha to 128 and adds antialiasing, and Cyberpunk replaces the color entirely.
    /// </summary>
    private static SolidColorPaint CreateDashedStroke(ChartStyleMode mode, SolidColorPaint baseStroke)
    {
        var color = baseStroke.Color;
        // In Cyberpunk mode the base stroke is white, which is why that branch overrides this
        // color rather than deriving it.
        var dashedColor = new SKColor(color.Red, color.Green, color.Blue, 100);
        if (mode == ChartStyleMode.Dreamy)
        {
            // Dreamy dashed line: stroke color at 128 alpha
            var dreamyColor = new SKColor(color.Red, color.Green, color.Blue, 128);
            return new SolidColorPaint(dreamyColor)
            {
                StrokeThickness = 1.5f,
                PathEffect = new DashEffect([5f, 5f], 0),
                IsAntialias = true
            };
        }
        
        if (mode == ChartStyleMode.Cyberpunk)
        {
            // Cyberpunk dashed line: magenta
            dashedColor = new SKColor(208, 0, 208, 180);
        }

        // Default and Cyberpunk dashes share this path and leave IsAntialias unset.
        var dashedStroke = new SolidColorPaint(dashedColor)
        {
            StrokeThickness = 1.5f,
            PathEffect = new DashEffect([5f, 5f], 0)
        };
        return dashedStroke;
    }

    /// <summary>
    /// Only the single-point flag changes the result; GeometrySize therefore affects nothing but
    /// lone points.
    /// </summary>
    private static void ApplyGeometryStyle(
        ChartStyleMode mode,
        LineSeries<DateTimePoint> series,
        SKColor strokeColor,
        bool forceShowPoint,
        double preferredGeometrySize)
    {
        if (forceShowPoint)
        {
            // A GeometrySize of 0 or less gives a 4-unit dot; for example, 6 gives 6 and 0 gives
            // 4.
            var pointSize = preferredGeometrySize > 0 ? preferredGeometrySize : 4d;
            var pointColor = new SKColor(strokeColor.Red, strokeColor.Green, strokeColor.Blue, 220);
            series.GeometrySize = pointSize;
            series.GeometryFill = new SolidColorPaint(pointColor);
            series.GeometryStroke = new SolidColorPaint(pointColor) { StrokeThickness = 1 };
            return;
        }

        // Clearing both paints as well as the size makes sure no point markers are drawn on normal
        // lines.
        series.GeometrySize = 0;
        series.GeometryFill = null;
        series.GeometryStroke = null;
    }

    /// <summary>
    /// Supplies the tooltip over the whole window as one continuous invisible line across all
    /// segments and gaps.
    /// </summary>
    private static LineSeries<DateTimePoint> CreateTooltipInteractionSeries(IReadOnlyList<BatteryHistorySample> ordered)
    {
        // Timestamp.DateTime drops the offset and keeps clock time, which matches the ticks the X
        // axis limits use.
        var points = ordered
            .Select(sample => new DateTimePoint(sample.Timestamp.DateTime, sample.BatteryLevel))
            .ToList();
        // A fully transparent 14-wide stroke gives a wide hover hit area without drawing anything.
        return new LineSeries<DateTimePoint>
        {
            Values = points,
            Name = Localization2.Localizer.Translate("DeviceDetailsWindow.Chart.Series.Level"),
            // Keep only a large invisible hit area. Do not create extra visible lines here.
            Stroke = new SolidColorPaint(new SKColor(0, 0, 0, 0))
            {
                StrokeThickness = 14
            },
            Fill = null,
            GeometrySize = 0,
            LineSmoothness = 0,
            IsVisibleAtLegend = false,
            IsHoverable = true
        };
    }

    /// <summary>
    /// Step sizes are in ticks because DateTimePoint places points at DateTime ticks on the X axis.
    /// With ForceStepToMin, every label lands exactly one unit apart.
    /// </summary>
    private static Axis[] BuildXAxis(
        int rangeIndex,
        SolidColorPaint labelsPaint,
        DateTimeOffset? customFrom,
        DateTimeOffset? customTo)
    {
        double minStep;
        double unitWidth;
        string fmt;
        // Index 4 scales the step by window length. For example, a 60-hour custom range falls in
        // the 24-to-72-hour band, which gives 6-hour steps labelled "MM-dd HH".
        switch (rangeIndex)
        {
            case 0:
                // 近1小时：每10分钟一个刻度
                unitWidth = TimeSpan.FromMinutes(10).Ticks;
                minStep = unitWidth;
                fmt = "HH:mm";
                break;
            case 1:
                // 近6小时：每30分钟或1小时一个刻度（这里用30分钟）
                unitWidth = TimeSpan.FromMinutes(30).Ticks;
                minStep = unitWidth;
                fmt = "HH:mm";
                break;
            case 2:
                // 近24小时：每2小时一个刻度
                unitWidth = TimeSpan.FromHours(2).Ticks;
                minStep = unitWidth;
                fmt = "HH:mm";
                break;
            case 3:
                // 近7天：每天一个刻度
                unitWidth = TimeSpan.FromDays(1).Ticks;
                minStep = unitWidth;
                fmt = "MM-dd";
                break;
            case 4:
                // 自定义：根据时间范围动态决定刻度密度
                var nowTime = DateTimeOffset.Now;
                var toTime = customTo ?? nowTime;
                var fromTime = GetFromByRangeIndex(rangeIndex, customFrom);
                // The same window is recomputed here and below, so labels and limits match what
                // RebuildChart filtered.
                var duration = toTime - fromTime;
                if (duration.TotalHours <= 24)
                {
                    // 1天内：每2小时一个刻度
                    unitWidth = TimeSpan.FromHours(2).Ticks;
                    minStep = unitWidth;
                    fmt = "HH:mm";
                }
                else if (duration.TotalHours <= 72)
                {
                    // 1-3天：每6小时一个刻度
                    unitWidth = TimeSpan.FromHours(6).Ticks;
                    minStep = unitWidth;
                    fmt = "MM-dd HH";
                }
                else if (duration.TotalHours <= 168)
                {
                    // 3-7天：每12小时一个刻度
                    unitWidth = TimeSpan.FromHours(12).Ticks;
                    minStep = unitWidth;
                    fmt = "MM-dd";
                }
                else
                {
                    // 超过7天：每天一个刻度
                    unitWidth = TimeSpan.FromDays(1).Ticks;
                    minStep = unitWidth;
                    fmt = "MM-dd";
                }
                break;
            default:
                unitWidth = TimeSpan.FromHours(1).Ticks;
                minStep = unitWidth;
                fmt = "HH:mm";
                break;
        }
        var now = DateTimeOffset.Now;
        // Limits are set from the window rather than from the data, so the axis spans the full
        // range even where samples are missing.
        var from = GetFromByRangeIndex(rangeIndex, customFrom);
        var to = rangeIndex == 4 && customTo.HasValue ? customTo.Value : now;
        return
        [
            new Axis
            {
                // DateTimeOffset.Ticks counts clock time without the offset, so it lines up with
                // points built from Timestamp.DateTime.
                MinLimit = from.Ticks,
                MaxLimit = to.Ticks,
                LabelsPaint = labelsPaint,
                SeparatorsPaint = new SolidColorPaint(new SKColor(180, 240, 255, 15)) { StrokeThickness = 1 },
                SubseparatorsPaint = null,
                TextSize = 12,
                Labeler = value =>
                {
                    // The value is clamped to the DateTime range before the constructor is called,
                    // so extreme axis values format as the nearest valid date instead of throwing.
                    if (double.IsNaN(value) || double.IsInfinity(value)) return string.Empty;
                    var ts = value;
                    if (ts < DateTime.MinValue.Ticks) ts = DateTime.MinValue.Ticks;
                    else if (ts > DateTime.MaxValue.Ticks) ts = DateTime.MaxValue.Ticks;
                    var dt = new DateTime((long)Math.Round(ts));
                    return dt.ToString(fmt);
                },
                UnitWidth = unitWidth,
                MinStep = minStep,
                ForceStepToMin = true
            }
        ];
    }

    /// <summary>
    /// The fixed 0 to 100 range treats BatteryLevel as a percentage, and the axis does not rescale
    /// to the data.
    /// </summary>
    private static Axis[] BuildYAxis(SolidColorPaint labelsPaint, SolidColorPaint gridPaint)
    {
        return
        [
            new Axis
            {
                MinLimit = 0,
                MaxLimit = 100,
                TextSize = 12,
                LabelsPaint = labelsPaint,
                SeparatorsPaint = gridPaint,
                TicksPaint = null
            }
        ];
    }

    /// <summary>
    /// Only SolidColorBrush yields a color. Gradient, image or null brushes return null, so callers
    /// apply their own fallback.
    /// </summary>
    private static SKColor? TryGetSolidColor(Brush? brush)
    {
        if (brush is SolidColorBrush solid)
            return new SKColor(solid.Color.R, solid.Color.G, solid.Color.B, solid.Color.A);
        return null;
    }

    /// <summary>
    /// Sorts the stops by offset and keeps the first and last. Middle stops are dropped and both
    /// ends take the given alphas. With no stops, a fixed fallback color is used.
    /// </summary>
    private static LinearGradientPaint ToLinearGradientPaint(LinearGradientBrush brush, byte fromAlpha, byte toAlpha)
    {
        var stops = brush.GradientStops.OrderBy(s => s.Offset).ToList();
        var start = stops.Count > 0
            ? new SKColor(stops[0].Color.R, stops[0].Color.G, stops[0].Color.B, fromAlpha)
            : new SKColor(0, 191, 255, fromAlpha);
        var end = stops.Count > 0
            ? new SKColor(stops[^1].Color.R, stops[^1].Color.G, stops[^1].Color.B, toAlpha)
            : new SKColor(0, 191, 255, toAlpha);
        // Start and end points are copied as-is, so the brush's relative direction carries over to
        // the Skia gradient.
        var p1 = brush.StartPoint;
        var p2 = brush.EndPoint;
        return new LinearGradientPaint(start, end, new SKPoint((float)p1.X, (float)p1.Y), new SKPoint((float)p2.X, (float)p2.Y));
    }

    /// <summary>
    /// Keeps the shape of a long series by splitting the window into time buckets and keeping each
    /// bucket's lowest and highest reading in time order. Input must be sorted ascending.
    /// </summary>
    private static List<BatteryHistorySample> Downsample(
        IReadOnlyList<BatteryHistorySample> ordered,
        DateTimeOffset from,
        DateTimeOffset to,
        int maxPoints)
    {
        // At or under the cap, the input is copied unchanged.
        if (ordered.Count <= maxPoints)
            return ordered.ToList();

        // The span is at least one second, so a zero-length window cannot divide by zero.
        var span = Math.Max(1, (to - from).TotalSeconds);
        // Two kept points per bucket means 480 gives 240 buckets. For a 24-hour window that is
        // 86400 / 240 = 360 seconds each, so a sample 6 hours in goes to bucket 60.
        var bucketCount = Math.Max(1, maxPoints / 2);
        var bucketSeconds = span / bucketCount;
        // The extra slot at index bucketCount holds a sample stamped exactly at the window's end.
        // Each bucket gives at most 2 points, 482 in total, which the Take below trims to 480.
        var buckets = new List<BatteryHistorySample>?[bucketCount + 1];
        foreach (var s in ordered)
        {
            // Indexes outside the window are clamped into the first or extra bucket rather than
            // dropped.
            var idx = (int)((s.Timestamp - from).TotalSeconds / bucketSeconds);
            if (idx < 0) idx = 0;
            if (idx > bucketCount) idx = bucketCount;
            (buckets[idx] ??= []).Add(s);
        }

        var result = new List<BatteryHistorySample>(Math.Min(maxPoints, ordered.Count));
        for (var i = 0; i < buckets.Length; i++)
        {
            var bucket = buckets[i];
            if (bucket is null || bucket.Count == 0)
                continue;

            // Strict comparisons keep the earliest sample among equal lows or highs, and one
            // sample can be both, which then adds only once.
            var min = bucket[0];
            var max = bucket[0];
            for (var j = 1; j < bucket.Count; j++)
            {
                var item = bucket[j];
                if (item.BatteryLevel < min.BatteryLevel)
                    min = item;
                if (item.BatteryLevel > max.BatteryLevel)
                    max = item;
            }

            // The low and high are added in timestamp order, so the line keeps its direction
            // within the bucket.
            if (min.Timestamp <= max.Timestamp)
            {
                result.Add(min);
                if (!ReferenceEquals(min, max))
                    result.Add(max);
            }
            else
            {
                result.Add(max);
                if (!ReferenceEquals(min, max))
                    result.Add(min);
            }
        }

        // Resorting and removing duplicates by timestamp, level and IsConnected gives a sorted
        // list with no repeated readings, capped at maxPoints.
        return result
            .OrderBy(s => s.Timestamp)
            .ThenBy(s => s.BatteryLevel)
            .DistinctBy(s => (s.Timestamp, s.BatteryLevel, s.IsConnected))
            .Take(maxPoints)
            .ToList();
    }

    /// <summary>
    /// Cuts the sorted samples into solid runs wherever neighbours are more than gapThreshold
    /// apart, and records a two-point connector for each cut. For example, 10:00, 10:10 and 11:00
    /// give segments [10:00, 10:10] and [11:00] with gap [10:10, 11:00]. Empty input gives two
    /// empty lists.
    /// </summary>
    private static (List<List<DateTimePoint>> segments, List<List<DateTimePoint>> gaps) SplitByGap(
        IReadOnlyList<BatteryHistorySample> ordered,
        TimeSpan gapThreshold)
    {
        var segments = new List<List<DateTimePoint>>();
        var gaps = new List<List<DateTimePoint>>();
        var current = new List<DateTimePoint>();

        for (var i = 0; i < ordered.Count; i++)
        {
            var sample = ordered[i];
            if (i > 0)
            {
                var prev = ordered[i - 1];
                var delta = sample.Timestamp - prev.Timestamp;
                // The test is strictly greater, so a 30-minute delta stays in the same segment.
                if (delta > gapThreshold)
                {
                    if (current.Count > 0)
                        segments.Add(current);

                    // Connector ends repeat the real samples on both sides, so the dashed line
                    // meets both segments exactly.
                    gaps.Add(
                    [
                        new DateTimePoint(prev.Timestamp.DateTime, prev.BatteryLevel),
                        new DateTimePoint(sample.Timestamp.DateTime, sample.BatteryLevel)
                    ]);
                    current = [];
                }
            }

            current.Add(new DateTimePoint(sample.Timestamp.DateTime, sample.BatteryLevel));
        }

        // Adds the last run; a one-point run here is what sets the single-point flag in
        // RebuildChart.
        if (current.Count > 0)
            segments.Add(current);

        return (segments, gaps);
    }
    
    /// <summary>
    /// 更新当前电量标记点（使用最后一个降采样点）
    /// </summary>
    private void UpdateCurrentBatteryMarker(IReadOnlyList<BatteryHistorySample> downsampled)
    {
        // On any exception the marker is hidden rather than left partly updated.
        try
        {
            if (downsampled == null || downsampled.Count == 0)
            {
                HideCurrentBatteryMarker();
                return;
            }

            // 使用降采样后的最后一个点（最新的采样点）
            var lastPoint = downsampled[downsampled.Count - 1];
            var currentLevel = lastPoint.BatteryLevel;

            // 设置标记文本
            MarkerText.Text = $"当前电量 {currentLevel}%";

            // 显示标记
            MarkerDot.Visibility = Visibility.Visible;
            MarkerTextContainer.Visibility = Visibility.Visible;

            // 绑定大小变化事件（用于动态更新位置）
            Chart.SizeChanged -= Chart_SizeChanged;
            // Removing before adding keeps at most one subscription however often this runs.
            Chart.SizeChanged += Chart_SizeChanged;

            // 初次定位点
            UpdateMarkerPosition(downsampled);
        }
        catch
        {
            HideCurrentBatteryMarker();
        }
    }

    /// <summary>
    /// 隐藏电量标记
    /// </summary>
    private void HideCurrentBatteryMarker()
    {
        // Collapsing both parts removes them from layout; Dispose calls this as well.
        MarkerDot.Visibility = Visibility.Collapsed;
        MarkerTextContainer.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// 尺寸变化时重新计算标记位置
    /// </summary>
    private void Chart_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Repeats RebuildChart's window, filter and downsample on each resize, so the marker
        // follows the same last point the chart shows.
        var rawSamples = Samples;
        // With no samples, the marker keeps its last position and visibility.
        if (rawSamples != null && rawSamples.Count > 0)
        {
            var now = DateTimeOffset.Now;
            DateTimeOffset? customFrom = CustomFromTicks > 0 ? new DateTimeOffset(DateTime.FromBinary(CustomFromTicks)) : null;
            DateTimeOffset? customTo = CustomToTicks > 0 ? new DateTimeOffset(DateTime.FromBinary(CustomToTicks)) : null;
            DateTimeOffset to = RangeIndex == 4 && customTo.HasValue ? customTo.Value : now;
            DateTimeOffset from = GetFromByRangeIndex(RangeIndex, customFrom);
            // Timestamps are read fresh, so a window relative to now has moved since the last
            // rebuild.
            var filtered = rawSamples.Where(s => s.Timestamp >= from && s.Timestamp <= to).OrderBy(s => s.Timestamp).ToList();
            if (filtered.Count > 0)
            {
                var downsampled = Downsample(filtered, from, to, 480);
                UpdateMarkerPosition(downsampled);
            }
        }
    }

    /// <summary>
    /// 更新标记位置
    /// </summary>
    private void UpdateMarkerPosition(IReadOnlyList<BatteryHistorySample> downsampled)
    {
        try
        {
            // Uses the last point of the sorted, downsampled list as the newest reading.
            if (downsampled == null || downsampled.Count == 0)
                return;

            var lastPoint = downsampled[downsampled.Count - 1];
            var currentLevel = lastPoint.BatteryLevel;

            // 对应X轴：最右侧
            var actualWidth = Chart.ActualWidth;
            var actualHeight = Chart.ActualHeight;
            // Before layout the size is zero, and positioning is skipped until a later
            // SizeChanged.
            if (actualWidth > 0 && actualHeight > 0)
            {
                // X位置：靠近右边，留出一些边距
                var markerX = actualWidth - 60; // 距离右边60像素

                // Y位置：按照电量百分比映射到图表高度 (0-100%)
                var normalizedY = 1.0 - (currentLevel / 100.0); // 0% = 1.0 (底部), 100% = 0.0 (顶部)
                // The level maps into the middle 80% of the height with 10% margins. For example,
                // height 300 and level 75 give 30 + 240 × 0.25 = 90.
                var markerY = actualHeight * 0.1 + (actualHeight * 0.8 * normalizedY);

                // 设置标记点位置
                Microsoft.UI.Xaml.Controls.Canvas.SetLeft(MarkerDot, markerX - 4);
                // The dot is shifted 4 px left and up from the computed point.
                Microsoft.UI.Xaml.Controls.Canvas.SetTop(MarkerDot, markerY - 4);

                // 设置文字标记位置（在点的右侧偏上）
                Microsoft.UI.Xaml.Controls.Canvas.SetLeft(MarkerTextContainer, markerX + 10);
                // The label sits 10 px right of and 12 px above the computed point; position
                // errors are swallowed below.
                Microsoft.UI.Xaml.Controls.Canvas.SetTop(MarkerTextContainer, markerY - 12);
            }
        }
        catch
        {
            // 忽略位置计算错误
        }
    }
}
