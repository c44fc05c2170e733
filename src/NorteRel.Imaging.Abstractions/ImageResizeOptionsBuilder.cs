namespace NorteRel.Imaging.Abstractions;

/// <summary>
/// Fluent builder for constructing <see cref="ImageResizeOptions"/> instances using method chaining.
/// </summary>
/// <example>
/// <code>
/// var options = new ImageResizeOptionsBuilder()
///     .WithMaxWidth(800)
///     .WithMaxHeight(600)
///     .WithQuality(85)
///     .WithOutputFormat(ImageFormat.Webp)
///     .WithResizeMode(ResizeMode.Fit)
///     .Build();
/// </code>
/// </example>
public sealed class ImageResizeOptionsBuilder
{
    /// <summary>
    /// Defaults are unbounded dimensions (Fit then keeps the original size), quality 80, JPEG
    /// output and Fit. The tests rely on the int.MaxValue and Jpeg defaults.
    /// </summary>
    private int _maxWidth = int.MaxValue;
    private int _maxHeight = int.MaxValue;
    private int _quality = 80;
    private ImageFormat _outputFormat = ImageFormat.Jpeg;
    private ResizeMode _resizeMode = ResizeMode.Fit;

    /// <summary>
    /// Sets the maximum output width in pixels.
    /// </summary>
    /// <param name="width">Maximum width in pixels.</param>
    /// <returns>The current <see cref="ImageResizeOptionsBuilder"/> instance.</returns>
    public ImageResizeOptionsBuilder WithMaxWidth(int width)
    {
        // Stored as given, with no check here.
        _maxWidth = width;
        return this;
    }

    /// <summary>
    /// Sets the maximum output height in pixels.
    /// </summary>
    /// <param name="height">Maximum height in pixels.</param>
    /// <returns>The current <see cref="ImageResizeOptionsBuilder"/> instance.</returns>
    public ImageResizeOptionsBuilder WithMaxHeight(int height)
    {
        _maxHeight = height;
        return this;
    }

    /// <summary>
    /// Sets the JPEG/WebP quality level (1–100). Ignored for PNG encoding.
    /// </summary>
    /// <param name="quality">Quality level between 1 and 100.</param>
    /// <returns>The current <see cref="ImageResizeOptionsBuilder"/> instance.</returns>
    public ImageResizeOptionsBuilder WithQuality(int quality)
    {
        // Stored as given. The 1–100 range is not enforced here.
        _quality = quality;
        return this;
    }

    /// <summary>
    /// Sets the desired output image format.
    /// </summary>
    /// <param name="outputFormat">Target image format.</param>
    /// <returns>The current <see cref="ImageResizeOptionsBuilder"/> instance.</returns>
    public ImageResizeOptionsBuilder WithOutputFormat(ImageFormat outputFormat)
    {
        _outputFormat = outputFormat;
        return this;
    }

    /// <summary>
    /// Sets the resize mode controlling how the image is fitted into the target dimensions.
    /// </summary>
    /// <param name="resizeMode">Resize mode to apply.</param>
    /// <returns>The current <see cref="ImageResizeOptionsBuilder"/> instance.</returns>
    public ImageResizeOptionsBuilder WithResizeMode(ResizeMode resizeMode)
    {
        _resizeMode = resizeMode;
        return this;
    }

    /// <summary>
    /// Conditionally applies a builder action only when the specified condition is <see langword="true"/>.
    /// </summary>
    /// <param name="condition">Condition that must be true to apply the action.</param>
    /// <param name="apply">Action to apply when condition is true.</param>
    /// <returns>The current <see cref="ImageResizeOptionsBuilder"/> instance.</returns>
    public ImageResizeOptionsBuilder When(bool condition, Func<ImageResizeOptionsBuilder, ImageResizeOptionsBuilder> apply)
    {
        // When false the builder itself is returned so the chain continues. When true, whatever
        // apply returns carries the chain on.
        if (!condition)
        {
            return this;
        }

        return apply(this);
    }

    /// <summary>
    /// Builds and returns a new <see cref="ImageResizeOptions"/> instance with the configured settings.
    /// </summary>
    /// <returns>An <see cref="ImageResizeOptions"/> containing all the configured options.</returns>
    public ImageResizeOptions Build()
    {
        // Each call creates a fresh options object, so the builder can be reused and changed
        // afterwards.
        return new ImageResizeOptions
        {
            MaxWidth = _maxWidth,
            MaxHeight = _maxHeight,
            Quality = _quality,
            OutputFormat = _outputFormat,
            ResizeMode = _resizeMode
        };
    }
}
