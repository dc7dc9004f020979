/*
 * Checks CropPlacement.Calculate, which fits an image into a unit frame keeping its aspect ratio,
 * centres it, scales it by the zoom and shifts it by fractions of the frame.
 */
using EasyBluetooth.Views;
using Xunit;

namespace Program.Tests.Windows2;

public class IconCropTests
{
    [Fact]
    public void CropPlacementFitsTheImageCentredAndMovesItByFrameFractions()
    {
        var square = CropPlacement.Calculate(64, 64, 1, 0, 0);
        Assert.Equal(new CropPlacement(0, 0, 1, 1), square);

        var wide = CropPlacement.Calculate(200, 100, 1, 0, 0);
        Assert.Equal(1, wide.Width, 6);
        Assert.Equal(0.5, wide.Height, 6);
        Assert.Equal(0.25, wide.Top, 6);

        // Fitting 100×200 gives 0.5×1, and zoom 2 makes it 1×2. Centred, its left is 0 and its top
        // is −0.5, and the offsets 0.5 and −0.25 move these to 0.5 and −0.75.
        var zoomed = CropPlacement.Calculate(100, 200, 2, 0.5, -0.25);
        Assert.Equal(1, zoomed.Width, 6);
        Assert.Equal(2, zoomed.Height, 6);
        Assert.Equal(0.5, zoomed.Left, 6);
        Assert.Equal(-0.75, zoomed.Top, 6);
    }

    [Fact]
    public void CropPlacementOfAnEmptyImageDoesNotDivideByZero()
    {
        // A 0×0 image still yields a full-width placement with a real-number left edge.
        var placement = CropPlacement.Calculate(0, 0, 1, 0, 0);
        Assert.Equal(1, placement.Width, 6);
        Assert.False(double.IsNaN(placement.Left));
    }
}
