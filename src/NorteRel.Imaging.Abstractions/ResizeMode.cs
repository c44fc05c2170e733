namespace NorteRel.Imaging.Abstractions;

/// <summary>
/// Defines how an image is fitted into the requested target dimensions.
/// </summary>
public enum ResizeMode
{
    /// <summary>
    /// Preserves the aspect ratio of the source image and fits it within the specified bounds.
    /// </summary>
    Fit,

    /// <summary>
    /// Stretches the source image to cover the specified bounds completely, ignoring aspect ratio.
    /// </summary>
    Stretch,
}
