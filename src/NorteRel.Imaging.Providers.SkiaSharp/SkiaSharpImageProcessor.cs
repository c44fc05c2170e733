using SkiaSharp;
using NorteRel.Imaging.Abstractions;
using NorteRel.Imaging.Providers.SkiaSharp.Internal;

namespace NorteRel.Imaging.Providers.SkiaSharp;

/// <summary>
/// Provides image processing functionality using SkiaSharp.
/// </summary>
public sealed class SkiaSharpImageProcessor : IImageProcessor
{
    /// <summary>
    /// Asynchronously resizes and converts an image from the provided stream using SkiaSharp.
    /// </summary>
    /// <param name="content">The input image stream.</param>
    /// <param name="options">Options for resizing and encoding the image.</param>
    /// <param name="cancellationToken">Token to observe for cancellation requests.</param>
    /// <returns>A stream containing the processed image.</returns>
    public async Task<Stream> ProcessAsync(Stream content, ImageResizeOptions options, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(content);
        ArgumentNullException.ThrowIfNull(options);

        cancellationToken.ThrowIfCancellationRequested();

        // Ensure stream is seekable and at start
        Stream seekableStream = content;
        // Only a buffer created here is disposed. The caller's stream is left open.
        var disposeBuffered = false;
        if (!content.CanSeek)
        {
            var buffered = new MemoryStream();
            await content.CopyToAsync(buffered, cancellationToken).ConfigureAwait(false);
            buffered.Position = 0;
            seekableStream = buffered;
            disposeBuffered = true;
        }
        else
        {
            // A seekable input is rewound, so decoding starts at byte 0 whatever position the
            // caller left.
            content.Position = 0;
        }

        // The managed wrapper disposes the underlying stream only when it is the buffer made
        // above.
        using var managed = new SKManagedStream(seekableStream, disposeBuffered);

        using var codec = SKCodec.Create(managed);
        using var bitmap = SKBitmap.Decode(codec);

        // Apply EXIF orientation
        using var rotated = ApplyExifOrientation(bitmap, codec.EncodedOrigin);

        int newWidth, newHeight;
        switch (options.ResizeMode)
        {
            case ResizeMode.Fit:
                {
                    // Calculate scale ratio to fit within target while maintaining aspect ratio
                    var scale = Math.Min((float)options.MaxWidth / rotated.Width, (float)options.MaxHeight / rotated.Height);
                    // Never upscale beyond the original size
                    scale = Math.Min(scale, 1f);
                    // Truncated toward zero. 3000x2000 within 1920x1080 gives scale 0.54, so about
                    // 1620x1080. With int.MaxValue bounds the scale caps at 1 and the size is
                    // unchanged.
                    newWidth = (int)(rotated.Width * scale);
                    newHeight = (int)(rotated.Height * scale);
                    break;
                }
            case ResizeMode.Stretch:
                {
                    // Use the target dimensions exactly
                    newWidth = options.MaxWidth;
                    newHeight = options.MaxHeight;
                    break;
                }
            default:
                throw Error.ResizeMode_NotSupported(options.ResizeMode);
        }

        // Not opaque, so alpha survives; PNG transparency depends on this.
        using var resized = new SKBitmap(newWidth, newHeight, isOpaque: false);
        using (var canvas = new SKCanvas(resized))
        {
            // Draw the bitmap onto the resized surface.
            canvas.DrawBitmap(rotated, new SKRect(0, 0, newWidth, newHeight));
        }

        using var image = SKImage.FromBitmap(resized);
        SKEncodedImageFormat format;
        switch (options.OutputFormat)
        {
            case ImageFormat.Original:
                // Original re-encodes in the decoded format, so a PNG stays a PNG.
                format = codec.EncodedFormat;
                break;
            case ImageFormat.Jpeg:
                format = SKEncodedImageFormat.Jpeg;
                break;
            case ImageFormat.Png:
                format = SKEncodedImageFormat.Png;
                break;
            case ImageFormat.Webp:
                format = SKEncodedImageFormat.Webp;
                break;
            default:
                throw Error.OutputFormat_NotSupported(options.OutputFormat);
        }

        using var encoded = image.Encode(format, options.Quality);

        // Returned at position 0. The caller owns and disposes it.
        var output = new MemoryStream();
        encoded.SaveTo(output);
        output.Position = 0;

        return output;
    }

    /// <summary>
    /// Asynchronously resizes and converts an image from the provided byte array using SkiaSharp.
    /// </summary>
    /// <param name="content">The input image as a byte array.</param>
    /// <param name="options">Options for resizing and encoding the image.</param>
    /// <param name="cancellationToken">Token to observe for cancellation requests.</param>
    /// <returns>A stream containing the processed image.</returns>
    public async Task<Stream> ProcessAsync(byte[] content, ImageResizeOptions options, CancellationToken cancellationToken = default)
    {
        // The array is wrapped in a seekable stream, so the overload above needs no extra buffer.
        await using var stream = new MemoryStream(content);
        return await ProcessAsync(stream, options, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns the input bitmap itself for TopLeft and a new bitmap otherwise.
    /// </summary>
    private static SKBitmap ApplyExifOrientation(SKBitmap bitmap, SKEncodedOrigin origin)
    {
        if (origin == SKEncodedOrigin.TopLeft)
        {
            return bitmap;
        }

        // These four origins involve a quarter turn, so width and height swap.
        var rotate90 = origin is
            SKEncodedOrigin.LeftTop or
            SKEncodedOrigin.RightTop or
            SKEncodedOrigin.RightBottom or
            SKEncodedOrigin.LeftBottom;
        var w = rotate90 ? bitmap.Height : bitmap.Width;
        var h = rotate90 ? bitmap.Width : bitmap.Height;

        var oriented = new SKBitmap(w, h, isOpaque: false);
        using var canvas = new SKCanvas(oriented);
        switch (origin)
        {
            case SKEncodedOrigin.TopRight:
                // Mirrors around the vertical centre line.
                canvas.Scale(-1, 1, w / 2f, 0);
                break;
            case SKEncodedOrigin.BottomRight:
                canvas.RotateDegrees(180, w / 2f, h / 2f);
                break;
            case SKEncodedOrigin.BottomLeft:
                canvas.Scale(1, -1, 0, h / 2f);
                break;
            case SKEncodedOrigin.LeftTop:
                canvas.Translate(0, h);
                canvas.Scale(1, -1);
                canvas.RotateDegrees(270);
                canvas.Translate(-h, 0);
                break;
            case SKEncodedOrigin.RightTop:
                canvas.Translate(w, 0);
                canvas.RotateDegrees(90);
                break;
            case SKEncodedOrigin.RightBottom:
                canvas.Translate(w, h);
                canvas.RotateDegrees(90);
                canvas.Scale(-1, 1);
                break;
            case SKEncodedOrigin.LeftBottom:
                canvas.Translate(0, h);
                canvas.RotateDegrees(270);
                break;
        }

        canvas.DrawBitmap(bitmap, 0, 0);
        return oriented;
    }
}
