namespace ImageOptimizer.Services.FileCount;

/// <summary>
/// Contract for OS-native file counting.
/// </summary>
public interface IFileCountService
{
    /// <summary>
    /// Counts files matching the given extensions in a directory tree using OS-native APIs.
    /// </summary>
    /// <param name="folderPath">Root folder to count (recursive).</param>
    /// <param name="extensions">File extensions to match (e.g. "jpg", "png").</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>Total count of matching files.</returns>
    Task<long> CountFilesAsync(string folderPath, string[] extensions, CancellationToken ct);
}
