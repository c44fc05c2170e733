namespace NorteRel.Imaging.Abstractions;

/// <summary>
/// Defines the output image format used when processing images.
/// </summary>
public enum ImageFormat
{
    /// <summary>
    /// Keep the original image format unchanged.
    /// </summary>
    Original,

    /// <summary>
    /// Encode the output as JPEG.
    /// </summary>
    Jpeg,

    /// <summary>
    /// Encode the output as PNG.
    /// </summary>
    Png,

    /// <summary>
    /// Encode the output as WebP.
    /// </summary>
    Webp,
}
