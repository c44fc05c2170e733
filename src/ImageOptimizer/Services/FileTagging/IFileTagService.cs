namespace ImageOptimizer.Services.FileTagging;

/// <summary>
/// Interface for writing and reading an optimization tag inside a file's metadata.
/// </summary>
public interface IFileTagService
{
    /// <summary>
    /// Returns <see langword="true"/> when <paramref name="expectedTag"/> is present in the
    /// image's embedded metadata. The tag is stored directly inside the file container
    /// (EXIF UserComment for JPEG, comment attribute for PNG).
    /// </summary>
    bool HasTag(string filePath, string expectedTag);

    /// <summary>
    /// Embeds <paramref name="tag"/> inside the appropriate metadata container for the image format.
    /// </summary>
    void WriteTag(string filePath, string tag);
}
