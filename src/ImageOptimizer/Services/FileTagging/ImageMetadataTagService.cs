using System.Buffers.Binary;
using System.IO.Hashing;
using System.Text;
using ImageMagick;

namespace ImageOptimizer.Services.FileTagging;

/// <summary>
/// Concrete implementation of <see cref="IFileTagService"/> that stores a tag inside a file's
/// image metadata using Magick.NET.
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
    /// <summary>
    /// Lookup is case-insensitive, so ".JPG" matches. Entries keep their leading dot, which
    /// IsSupported adds when the caller omits it.
    /// </summary>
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
        // Any failure, including a file Magick.NET cannot read, counts as "not tagged", so the
        // file is processed again instead of stopping the run.
        try
        {
            // Lower-cased to match the case labels below.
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
                // UTF-8 here must match the UTF-8 decoding in ReadJpegTag, or HasTag would never
                // match.
                byte[] bytes = Encoding.UTF8.GetBytes(tag);
                profile.SetValue(ExifTag.UserComment, bytes);
                // Only the EXIF segment is replaced, so the image itself is not re-encoded
                File.WriteAllBytes(filePath, SetJpegExif(File.ReadAllBytes(filePath), profile.ToByteArray()!));
                break;
            }

            case ".png":
            {
                // Attribute-based approach for PNG (standard "comment" tag key, read back from its tEXt chunk)
                // Only the tEXt chunk is replaced, so the image itself is not re-encoded
                File.WriteAllBytes(filePath, SetPngText(File.ReadAllBytes(filePath), "comment", tag));
                break;
            }
        }
    }

    // -----------------------------------------------------------------------
    // Helpers — not part of IFileTagService, kept private
    // -----------------------------------------------------------------------

    /// <summary>
    /// Returns <paramref name="jpeg"/> with its EXIF APP1 segment replaced by <paramref name="exif"/>,
    /// placed after any APP0 (JFIF) segment; all other bytes are kept as they are.
    /// </summary>
    private static byte[] SetJpegExif(byte[] jpeg, byte[] exif)
    {
        using MemoryStream output = new();
        // Copies the two-byte SOI marker. Each following segment is 0xFF, a marker byte, then a
        // big-endian length.
        output.Write(jpeg, 0, 2);
        int position = 2;
        bool written = false;

        // Walk the marker segments up to the start of scan (SOS)
        while (jpeg[position + 1] != 0xDA)
        {
            // The stored length counts itself but not the two marker bytes, so a stored length of
            // 16 spans 18 bytes.
            int length = 2 + (jpeg[position + 2] << 8 | jpeg[position + 3]);
            // The new EXIF segment goes before the first segment that is not APP0, so a leading
            // JFIF APP0 stays first.
            if (!written && jpeg[position + 1] != 0xE0)
            {
                // The length field is the payload plus its own two bytes, big-endian. A 300-byte
                // payload gives 0x01 0x2E.
                output.Write([0xFF, 0xE1, (byte)((exif.Length + 2) >> 8), (byte)(exif.Length + 2)]);
                output.Write(exif);
                written = true;
            }

            // Drops only APP1 segments whose payload starts with "Exif\0\0". The old EXIF is
            // replaced while any other APP1 segment is kept.
            if (jpeg[position + 1] != 0xE1 || !jpeg.AsSpan(position + 4).StartsWith("Exif\0\0"u8))
                output.Write(jpeg, position, length);
            position += length;
        }

        // The SOS segment and everything after it are copied unchanged.
        output.Write(jpeg, position, jpeg.Length - position);
        return output.ToArray();
    }

    /// <summary>
    /// Returns <paramref name="png"/> with a <c>tEXt</c> chunk holding <paramref name="text"/> under
    /// <paramref name="keyword"/> right after the IHDR chunk, in place of any older one; all other chunks are kept as they are.
    /// </summary>
    private static byte[] SetPngText(byte[] png, string keyword, string text)
    {
        using MemoryStream output = new();
        // Type and data are kept together because the CRC covers both. PNG tEXt chunks hold
        // Latin-1 text.
        byte[] chunk = Encoding.Latin1.GetBytes("tEXt" + keyword + "\0" + text);
        // The 8-byte PNG signature.
        output.Write(png, 0, 8);
        int position = 8;

        while (position < png.Length)
        {
            // The length field counts only the data. Adding 12 covers the length, type and CRC
            // fields, so IHDR with 13 data bytes spans 25 bytes.
            int length = 12 + BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(position));
            // Compares "tEXt", the keyword and its NUL (5 + keyword length bytes). Only a tEXt
            // chunk with the same keyword is dropped; other keywords survive.
            if (!png.AsSpan(position + 4).StartsWith(chunk.AsSpan(0, 5 + keyword.Length)))
                output.Write(png, position, length);
            // Offset 8 is the first chunk, IHDR, so the new chunk is written straight after it.
            if (position == 8)
            {
                byte[] number = new byte[4];
                // The length excludes the 4-byte chunk type that heads the array.
                BinaryPrimitives.WriteInt32BigEndian(number, chunk.Length - 4);
                output.Write(number);
                output.Write(chunk);
                BinaryPrimitives.WriteUInt32BigEndian(number, Crc32.HashToUInt32(chunk));
                output.Write(number);
            }
            position += length;
        }

        return output.ToArray();
    }

    /// <summary>Reads the UserComment EXIF field from an already-loaded JPEG image.</summary>
    private static string? ReadJpegTag(MagickImage image)
    {
        IExifValue<byte[]>? exifValue = image.GetExifProfile()?.GetValue(ExifTag.UserComment);
        byte[]? bytes = exifValue?.Value;

        // A missing or empty value yields null, which never equals a tag. Trailing NULs are
        // trimmed before comparing.
        return bytes is { Length: > 0 } ? Encoding.UTF8.GetString(bytes).TrimEnd('\0') : null;
    }
}
