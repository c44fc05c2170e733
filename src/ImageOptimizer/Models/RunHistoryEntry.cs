namespace ImageOptimizer.Models;

/// <summary>
/// Represents a completed optimization run stored in the application database.
/// </summary>
public record RunHistoryEntry(
    DateTime StartedAt,
    string FolderPath,
    string Mode,
    int ProcessedFiles,
    int SkippedFiles,
    int AlreadyTaggedFiles,
    long SavedBytes);
