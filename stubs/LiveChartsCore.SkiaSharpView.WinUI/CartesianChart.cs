// Stand-in for LiveChartsCore.SkiaSharpView.WinUI (package LiveChartsCore.SkiaSharpView.WinUI, not
// served here): the CartesianChart control, with only the members this program calls (Series, XAxes,
// YAxes; size and SizeChanged come from the WinUI base class). Compiled only when not on Windows; on
// Windows the real package is referenced. It keeps what it is given and draws nothing.
using LiveChartsCore;
using LiveChartsCore.Kernel.Sketches;
using Microsoft.UI.Xaml.Controls;

namespace LiveChartsCore.SkiaSharpView.WinUI;

public partial class CartesianChart : UserControl
{
    public IEnumerable<ISeries> Series { get; set; } = Array.Empty<ISeries>();

    public IEnumerable<ICartesianAxis> XAxes { get; set; } = Array.Empty<ICartesianAxis>();

    public IEnumerable<ICartesianAxis> YAxes { get; set; } = Array.Empty<ICartesianAxis>();
}
