namespace NorteRel.Imaging.Abstractions;

/// <summary>
/// Options that control how an image is resized and encoded.
/// </summary>
public sealed class ImageResizeOptions
{
    /// <summary>
    /// Controls how the image is fitted into the target dimensions.
    /// Defaults to <see cref="ResizeMode.Fit"/>.
    /// </summary>
    public ResizeMode ResizeMode { get; set; }

    /// <summary>
    /// Maximum output width in pixels. Defaults to <see cref="int.MaxValue"/>,
    /// meaning no width constraint is enforced.
    /// </summary>
    public int MaxWidth { get; set; } = int.MaxValue;

    /// <summary>
    /// Maximum output height in pixels. Defaults to <see cref="int.MaxValue"/>,
    /// meaning no height constraint is enforced.
    /// </summary>
    public int MaxHeight { get; set; } = int.MaxValue;

    /// <summary>
    /// JPEG/WebP quality (1–100). Ignored for PNG encoding. Defaults to <c>80</c>.
    /// </summary>
    public int Quality { get; set; } = 80;

    /// <summary>
    /// Desired output format. Defaults to <see cref="ImageFormat.Jpeg"/>.
    /// </summary>
    public ImageFormat OutputFormat { get; set; } = ImageFormat.Jpeg;
}
