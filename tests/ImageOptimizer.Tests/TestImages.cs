using SkiaSharp;

namespace ImageOptimizer.Tests;

/// <summary>
/// Pictures made inside the tests, and temporary folders to hold them.
/// </summary>
internal static class TestImages
{
    /// <summary>
    /// Encodes a <paramref name="width"/> x <paramref name="height"/> picture with a gradient and a few shapes.
    /// </summary>
    public static byte[] Make(int width, int height, SKEncodedImageFormat format)
    {
        using var bitmap = new SKBitmap(width, height);
        using (var canvas = new SKCanvas(bitmap))
        using (var paint = new SKPaint())
        {
            // The gradient runs along the diagonal. Mirror mode only matters outside that span.
            paint.Shader = SKShader.CreateLinearGradient(
                new SKPoint(0, 0), new SKPoint(width, height),
                [SKColors.Navy, SKColors.Orange, SKColors.SeaGreen], SKShaderTileMode.Mirror);
            canvas.DrawRect(0, 0, width, height, paint);
            paint.Shader = null;
            paint.Color = SKColors.White;
            // Seven circles sit along the middle row, each smaller than the last. For 400x200, the
            // first is at x=50 with radius 50 and the last is at x=350 with radius 20.
            for (var i = 1; i < 8; i++)
                canvas.DrawCircle(width * i / 8f, height / 2f, height / (i + 3f), paint);
        }

        using var image = SKImage.FromBitmap(bitmap);
        // Quality 95 matters only for lossy encoders such as JPEG.
        using var data = image.Encode(format, 95);
        return data.ToArray();
    }

    /// <summary>Decodes <paramref name="bytes"/> and returns its encoded format and size.</summary>
    public static (SKEncodedImageFormat Format, int Width, int Height) Info(byte[] bytes)
    {
        // SKCodec.Create returns null for data it cannot recognise. The next line then throws
        // NullReferenceException.
        using var codec = SKCodec.Create(new MemoryStream(bytes));
        return (codec.EncodedFormat, codec.Info.Width, codec.Info.Height);
    }

    /// <summary>Creates an empty temporary folder.</summary>
    public static string NewFolder() => Directory.CreateTempSubdirectory("imgopt-").FullName;
}
