using System.Text;
using ImageMagick;

namespace ImageOptimizer.Services.FileTagging;

/// <summary>
/// Concrete implementation of <see cref="IFileTagService"/> that stores a tag inside a file's
/// image metadata using ImageMagick.NET.
///
/// <para>
/// The tag is stored as a comment read/written directly on the image
/// container — not a sidecar file. Supported formats and containers:
/// <list type="bullet">
///   <item><c>.jpg</c>/<c>.jpeg</c> — EXIF <c>UserComment</c> tag (via <c>IExifProfile</c>).</item>
///   <item><c>.png</c> — <c>comment</c> attribute.</item>
/// </list>
/// </para>
///
/// <para>
/// Unsupported formats are silently ignored: <see cref="HasTag"/> returns
/// <see langword="false"/> and <see cref="WriteTag"/> writes nothing.
/// </para>
/// </summary>
public sealed class ImageMetadataTagService : IFileTagService
{
    public static readonly HashSet<string> SupportedExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".jpg", ".jpeg", ".png"
    };

    /// <summary>
    /// Returns <see langword="true"/> when the given extension is supported by this implementation.
    /// </summary>
    public static bool IsSupported(string extension) =>
        SupportedExtensions.Contains(extension.StartsWith('.') ? extension : "." + extension);
    /// <summary>
    /// Returns <see langword="true"/> when the tag is present in the image's
    /// <c>UserComment</c> EXIF field (JPEG) or <c>comment</c> PNG attribute and matches exactly.
    /// </summary>
    public bool HasTag(string filePath, string expectedTag)
    {
        try
        {
            string ext = Path.GetExtension(filePath).ToLowerInvariant();

            using MagickImage image = new(filePath);

            return ext switch
            {
                ".jpg" or ".jpeg" => ReadJpegTag(image) == expectedTag,
                ".png" => image.GetAttribute("comment") == expectedTag,
                _ => false
            };
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Writes <paramref name="tag"/> into the appropriate metadata container for the given format.
    /// JPEG uses the EXIF <c>UserComment</c> tag; PNG uses the <c>comment</c> attribute.
    /// If the format is not supported this method writes nothing.
    /// </summary>
    public void WriteTag(string filePath, string tag)
    {
        string ext = Path.GetExtension(filePath).ToLowerInvariant();

        using MagickImage image = new(filePath);

        switch (ext)
        {
            case ".jpg" or ".jpeg":
            {
                // EXIF-based approach for JPEG
                IExifProfile? profile = image.GetExifProfile() ?? new ExifProfile();
                byte[] bytes = Encoding.UTF8.GetBytes(tag);
                profile.SetValue(ExifTag.UserComment, bytes);
                image.SetProfile(profile);
                image.Write(filePath, MagickFormat.Jpeg);
                break;
            }

            case ".png":
            {
                // Attribute-based approach for PNG (standard "comment" tag key)
                image.SetAttribute("comment", tag);
                image.Write(filePath, MagickFormat.Png);
                break;
            }
        }
    }

    // -----------------------------------------------------------------------
    // Helpers — not part of IFileTagService, kept private
    // -----------------------------------------------------------------------

    /// <summary>Reads the UserComment EXIF field from an already-loaded JPEG image.</summary>
    private static string? ReadJpegTag(MagickImage image)
    {
        IExifValue<byte[]>? exifValue = image.GetExifProfile()?.GetValue(ExifTag.UserComment);
        byte[]? bytes = exifValue?.Value;

        return bytes is { Length: > 0 } ? Encoding.UTF8.GetString(bytes).TrimEnd('\0') : null;
    }
}
