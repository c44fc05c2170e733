using ImageOptimizer.Models;

namespace ImageOptimizer.Services;

/// <summary>
/// Contract for the image optimization pipeline.
/// </summary>
public interface IImageOptimizationService
{
    /// <summary>
    /// Processes all eligible images in <paramref name="folderPath"/>.
    /// </summary>
    Task<OptimizationResult> ProcessFolderAsync(
        string folderPath,
        string[] extensions,
        ReductionMode mode,
        long totalFiles,
        Action<long> onFileProcessed,
        Action<string>? onFileStarted = null,
        int maxFiles = 0,
        int maxDegreeOfParallelism = 10,
        CancellationToken cancellationToken = default);
}
