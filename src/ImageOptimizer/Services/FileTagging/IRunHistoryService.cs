using ImageOptimizer.Models;

namespace ImageOptimizer.Services.FileTagging;

/// <summary>
/// Contract for persisting optimization run history.
/// </summary>
public interface IRunHistoryService
{
    /// <summary>
    /// Appends a completed run entry to the history store.
    /// </summary>
    void LogRun(RunHistoryEntry entry);

    /// <summary>
    /// Returns the most recent run entries, newest first.
    /// </summary>
    List<RunHistoryEntry> GetRunHistory(int limit = 10);
}
