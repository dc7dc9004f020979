using SkiaSharp;

namespace EasyBluetooth.Views;

/// <summary>
/// An uploaded icon decoded once: its PNG bytes (margins trimmed when asked) and pixel size.
/// </summary>
public sealed record PreparedIcon(byte[] Png, int Width, int Height);

/// <summary>
/// Where the image lies in the square crop frame, in fractions of the frame's side. At zoom 1 the
/// whole image fits the frame, centred; the offsets move it by fractions of the frame.
/// </summary>
public readonly record struct CropPlacement(double Left, double Top, double Width, double Height)
{
    public static CropPlacement Calculate(int imageWidth, int imageHeight, double zoom, double offsetX, double offsetY)
    {
        var longest = Math.Max(1, Math.Max(imageWidth, imageHeight));
        var width = (double)Math.Max(1, imageWidth) / longest * zoom;
        var height = (double)Math.Max(1, imageHeight) / longest * zoom;
        return new CropPlacement((1 - width) / 2 + offsetX, (1 - height) / 2 + offsetY, width, height);
    }
}

/// <summary>
/// Decodes uploaded icons and renders the square tile that the crop editor shows and saves.
/// </summary>
public static class IconProcessor
{
    /// <summary>Side in pixels of the saved icon tile.</summary>
    public const int TileSize = 256;

    public static PreparedIcon Prepare(byte[] bytes, bool trimTransparentMargins)
    {
        using var decoded = SKBitmap.Decode(bytes) ?? throw new InvalidDataException("The image could not be decoded.");
        var bounds = trimTransparentMargins ? FindOpaqueBounds(decoded) : new SKRectI(0, 0, decoded.Width, decoded.Height);
        using var trimmed = new SKBitmap();
        var bitmap = bounds.Width == decoded.Width && bounds.Height == decoded.Height
            ? decoded
            : decoded.ExtractSubset(trimmed, bounds) ? trimmed : decoded;
        return new PreparedIcon(Encode(bitmap), bitmap.Width, bitmap.Height);
    }

    /// <summary>
    /// Draws the icon at its crop placement on a transparent square tile and returns it as PNG.
    /// </summary>
    public static byte[] PrepareProcessTile(PreparedIcon source, double zoom, double offsetX, double offsetY)
    {
        using var bitmap = SKBitmap.Decode(source.Png) ?? throw new InvalidDataException("The image could not be decoded.");
        var placement = CropPlacement.Calculate(source.Width, source.Height, zoom, offsetX, offsetY);
        using var tile = new SKBitmap(new SKImageInfo(TileSize, TileSize, SKColorType.Rgba8888, SKAlphaType.Premul));
        using (var canvas = new SKCanvas(tile))
        using (var paint = new SKPaint { IsAntialias = true, FilterQuality = SKFilterQuality.High })
        {
            canvas.Clear(SKColors.Transparent);
            var dest = SKRect.Create(
                (float)(placement.Left * TileSize),
                (float)(placement.Top * TileSize),
                (float)(placement.Width * TileSize),
                (float)(placement.Height * TileSize));
            canvas.DrawBitmap(bitmap, dest, paint);
        }
        return Encode(tile);
    }

    /// <summary>
    /// The smallest rectangle holding every pixel that is not fully transparent; the whole image
    /// when none is.
    /// </summary>
    private static SKRectI FindOpaqueBounds(SKBitmap bitmap)
    {
        int left = bitmap.Width, top = bitmap.Height, right = -1, bottom = -1;
        var pixels = bitmap.Pixels;
        for (var y = 0; y < bitmap.Height; y++)
        {
            for (var x = 0; x < bitmap.Width; x++)
            {
                if (pixels[y * bitmap.Width + x].Alpha == 0) continue;
                left = Math.Min(left, x);
                top = Math.Min(top, y);
                right = Math.Max(right, x);
                bottom = Math.Max(bottom, y);
            }
        }
        return right < 0 ? new SKRectI(0, 0, bitmap.Width, bitmap.Height) : new SKRectI(left, top, right + 1, bottom + 1);
    }

    private static byte[] Encode(SKBitmap bitmap)
    {
        using var image = SKImage.FromBitmap(bitmap);
        using var data = image.Encode(SKEncodedImageFormat.Png, 100);
        return data.ToArray();
    }
}
