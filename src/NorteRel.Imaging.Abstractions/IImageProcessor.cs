namespace NorteRel.Imaging.Abstractions;

/// <summary>
/// Processes image content by resizing and/or converting format.
/// </summary>
public interface IImageProcessor
{
    /// <summary>
    /// Processes the image from a seekable stream asynchronously.
    /// </summary>
    /// <param name="content">Seekable source stream containing the image bytes. Position will be reset to 0 before processing.</param>
    /// <param name="options">Resize/encode options.</param>
    /// <param name="cancellationToken">Token to observe for cancellation.</param>
    /// <returns>A stream containing the processed image bytes. Position is positioned at 0.</returns>
    Task<Stream> ProcessAsync(Stream content, ImageResizeOptions options, CancellationToken cancellationToken = default);

    /// <summary>
    /// Processes the image from a byte array asynchronously.
    /// </summary>
    /// <param name="content">Byte array containing the image to process.</param>
    /// <param name="options">Resize/encode options.</param>
    /// <param name="cancellationToken">Token to observe for cancellation.</param>
    /// <returns>A stream containing the processed image bytes. Position is positioned at 0.</returns>
    Task<Stream> ProcessAsync(byte[] content, ImageResizeOptions options, CancellationToken cancellationToken = default);
}
