/*
 * Exercises the SkiaSharp image processor directly: fit and stretch resizing, output formats,
 * input from a stream that cannot seek, errors for undefined enum values, EXIF orientation, and
 * registration in a service container. Results are decoded by the helper class's Info method, and
 * the orientation test compares against what ImageMagick's AutoOrient produces. A shared 400x200
 * PNG has a 2:1 aspect, which the size checks rely on.
 */
using System.IO.Compression;
using System.Resources;
using ImageMagick;
using Microsoft.Extensions.DependencyInjection;
using NorteRel.Imaging.Abstractions;
using NorteRel.Imaging.Providers.SkiaSharp;
using SkiaSharp;

namespace ImageOptimizer.Tests;

public class SkiaSharpImageProcessorTests
{
    private readonly SkiaSharpImageProcessor _processor = new();
    private readonly byte[] _png = TestImages.Make(400, 200, SKEncodedImageFormat.Png);

    private async Task<(SKEncodedImageFormat Format, int Width, int Height)> ProcessAsync(byte[] content, ImageResizeOptions options)
    {
        using var output = await _processor.ProcessAsync(content, options);
        // The cast assumes the processor returns a MemoryStream. Any other stream type would throw
        // here.
        return TestImages.Info(((MemoryStream)output).ToArray());
    }

    [Fact]
    public async Task Fit_ScalesIntoTheBoundsKeepingTheAspectAndNeverEnlarges()
    {
        // Fit uses the smaller ratio: 100/400 = 0.25 versus 100/200 = 0.5, so 400x200 becomes
        // 100x50. Bounds of 1000 give ratios above 1, and the image is left at 400x200.
        var shrunk = await ProcessAsync(_png, new ImageResizeOptions { MaxWidth = 100, MaxHeight = 100 });
        var kept = await ProcessAsync(_png, new ImageResizeOptions { MaxWidth = 1000, MaxHeight = 1000 });

        Assert.Equal((100, 50), (shrunk.Width, shrunk.Height));
        Assert.Equal((400, 200), (kept.Width, kept.Height));
    }

    [Fact]
    public async Task Stretch_GivesExactlyTheBounds()
    {
        // Stretch ignores the aspect ratio, so the 2:1 source becomes 100x300.
        var result = await ProcessAsync(_png, new ImageResizeOptions { ResizeMode = ResizeMode.Stretch, MaxWidth = 100, MaxHeight = 300 });

        Assert.Equal((100, 300), (result.Width, result.Height));
    }

    [Theory]
    [InlineData(SKEncodedImageFormat.Jpeg, ImageFormat.Png, SKEncodedImageFormat.Png)]
    [InlineData(SKEncodedImageFormat.Png, ImageFormat.Webp, SKEncodedImageFormat.Webp)]
    [InlineData(SKEncodedImageFormat.Png, ImageFormat.Jpeg, SKEncodedImageFormat.Jpeg)]
    [InlineData(SKEncodedImageFormat.Webp, ImageFormat.Original, SKEncodedImageFormat.Webp)]
    public async Task OutputFormat_GivesThatEncodedFormat(SKEncodedImageFormat source, ImageFormat output, SKEncodedImageFormat expected)
    {
        var result = await ProcessAsync(TestImages.Make(40, 20, source), new ImageResizeOptions { OutputFormat = output });

        Assert.Equal(expected, result.Format);
    }

    [Fact]
    public async Task ProcessAsync_ReadsANonSeekableStream()
    {
        var packed = new MemoryStream();
        // leaveOpen keeps the buffer usable after the compressor is disposed, and disposing is
        // what writes the final gzip block.
        using (var zip = new GZipStream(packed, CompressionLevel.Fastest, leaveOpen: true))
            zip.Write(_png);
        packed.Position = 0;
        using var nonSeekable = new GZipStream(packed, CompressionMode.Decompress);

        // Only the width is bounded, so the 400x200 source halves to 200x100.
        using var output = await _processor.ProcessAsync(nonSeekable, new ImageResizeOptions { MaxWidth = 200 });

        var result = TestImages.Info(((MemoryStream)output).ToArray());
        Assert.Equal((200, 100), (result.Width, result.Height));
    }

    [Fact]
    public async Task UndefinedResizeModeOrFormat_ThrowsNotSupportedWithTheResourceText()
    {
        var resources = new ResourceManager("NorteRel.Imaging.Providers.SkiaSharp.Resources", typeof(SkiaSharpImageProcessor).Assembly);

        // 99 is not a defined value of either enum. Each message must equal the resource template
        // formatted with that value.
        var mode = await Assert.ThrowsAsync<NotSupportedException>(() => _processor.ProcessAsync(_png, new ImageResizeOptions { ResizeMode = (ResizeMode)99 }));
        var format = await Assert.ThrowsAsync<NotSupportedException>(() => _processor.ProcessAsync(_png, new ImageResizeOptions { OutputFormat = (ImageFormat)99 }));

        Assert.Equal(string.Format(resources.GetString("ResizeMode_NotSupported")!, (ResizeMode)99), mode.Message);
        Assert.Equal(string.Format(resources.GetString("OutputFormat_NotSupported")!, (ImageFormat)99), format.Message);
    }

    [Theory]
    [InlineData(OrientationType.LeftTop)]
    [InlineData(OrientationType.RightTop)]
    [InlineData(OrientationType.RightBottom)]
    [InlineData(OrientationType.LeftBottom)]
    public async Task RotatingExifOrientations_ComeOutAsAutoOrientPutsThem(OrientationType orientation)
    {
        // A white 40x20 picture with a red 10x10 block at the top-left. The orientation is set
        // both in the EXIF profile and on the image, and quality 100 keeps the colours clear after
        // JPEG compression.
        using var source = new MagickImage(MagickColors.White, 40, 20);
        using var corner = new MagickImage(MagickColors.Red, 10, 10);
        source.Composite(corner, 0, 0);
        var exif = new ExifProfile();
        exif.SetValue(ExifTag.Orientation, (ushort)orientation);
        source.SetProfile(exif);
        source.Orientation = orientation;
        source.Quality = 100;
        var jpeg = source.ToByteArray(MagickFormat.Jpeg);

        using var expected = new MagickImage(jpeg);
        expected.AutoOrient();
        using var expectedPixels = expected.GetPixels();
        using var output = await _processor.ProcessAsync(jpeg, new ImageResizeOptions { OutputFormat = ImageFormat.Png });
        using var actual = SKBitmap.Decode(output);

        // Each of these four orientations swaps the axes, so 40x20 must come out as 20x40.
        Assert.Equal((20, 40), (actual.Width, actual.Height));
        // Each point lies inside the 10x10 area of one corner of the 20x40 result, so together
        // they locate the red block.
        foreach (var (x, y) in new[] { (3, 3), (16, 3), (3, 36), (16, 36) })
        {
            // Red has a near-zero green channel and white a full one, so green below 128 marks red
            // in both images.
            var expectedRed = expectedPixels.GetPixel(x, y).ToColor()!.G < 128;
            Assert.True(expectedRed == actual.GetPixel(x, y).Green < 128, $"{orientation} at ({x}, {y})");
        }
    }

    [Fact]
    public void AddSkiaSharpImageProcessor_ResolvesTheOneSingleton()
    {
        using var provider = new ServiceCollection().AddSkiaSharpImageProcessor().BuildServiceProvider();

        var processor = provider.GetRequiredService<IImageProcessor>();

        Assert.IsType<SkiaSharpImageProcessor>(processor);
        // The same instance comes back whether it is resolved by the interface or by the concrete
        // type.
        Assert.Same(processor, provider.GetRequiredService<IImageProcessor>());
        Assert.Same(processor, provider.GetRequiredService<SkiaSharpImageProcessor>());
    }
}
