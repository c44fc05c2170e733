/*
 * Totals of one folder run: file counts, byte counts and per-path error messages.
 */
namespace ImageOptimizer.Models;

public record OptimizationResult(
    int ProcessedFiles,
    int SkippedFiles,
    int AlreadyTaggedFiles,
    long OriginalBytes,
    long SavedBytes,
    List<(string Path, string Message)> Errors);
