using NorteRel.Imaging.Abstractions;

namespace ImageOptimizer.Tests;

/// <summary>
/// Checks that the builder carries each chained value into the built options, and that When applies
/// its action only for a true condition while unset values keep their defaults.
/// </summary>
public class ImageResizeOptionsBuilderTests
{
    [Fact]
    public void Build_CarriesTheChainedValues()
    {
        var options = new ImageResizeOptionsBuilder()
            .WithMaxWidth(800)
            .WithMaxHeight(600)
            .WithQuality(85)
            .WithOutputFormat(ImageFormat.Webp)
            .WithResizeMode(ResizeMode.Stretch)
            .Build();

        Assert.Equal((800, 600, 85, ImageFormat.Webp, ResizeMode.Stretch),
            (options.MaxWidth, options.MaxHeight, options.Quality, options.OutputFormat, options.ResizeMode));
    }

    [Fact]
    public void When_AppliesItsActionOnlyWhenTheConditionIsTrue()
    {
        var options = new ImageResizeOptionsBuilder()
            .When(true, b => b.WithMaxWidth(100))
            .When(false, b => b.WithMaxHeight(100))
            .Build();

        Assert.Equal(100, options.MaxWidth);
        // An untouched height comes out as int.MaxValue, and the format falls back to Jpeg.
        Assert.Equal(int.MaxValue, options.MaxHeight);
        Assert.Equal(ImageFormat.Jpeg, options.OutputFormat);
    }
}
