/*
 * Keeps one SQLite connection to .image-optimizer.db in the given folder open for the object's
 * lifetime, and creates the run_history table on construction. LogRun inserts one parameterized
 * row per run. GetRunHistory reads rows back newest first by id. Dispose closes the shared
 * connection, so later calls cannot use it.
 */
using Microsoft.Data.Sqlite;
using ImageOptimizer.Models;

namespace ImageOptimizer.Services.FileTagging;

/// <summary>
/// Stores optimization run history in a SQLite database inside the given folder.
/// </summary>
public sealed class SqliteRunHistoryService : IRunHistoryService, IDisposable
{
    private readonly SqliteConnection _connection;

    public SqliteRunHistoryService(string folderPath)
    {
        string dbPath = Path.Combine(folderPath, ".image-optimizer.db");
        _connection = new SqliteConnection($"Data Source={dbPath}");
        _connection.Open();

        using var cmd = _connection.CreateCommand();
        // Switches the database to write-ahead logging and relaxes syncing to NORMAL before the
        // table is created.
        cmd.CommandText = """
            PRAGMA journal_mode=WAL; PRAGMA synchronous=NORMAL;
            """;
        cmd.ExecuteNonQuery();

        using var createCmd = _connection.CreateCommand();
        // IF NOT EXISTS lets construction repeat on an existing database, and the AUTOINCREMENT id
        // records insertion order for the history query.
        createCmd.CommandText = """
            CREATE TABLE IF NOT EXISTS run_history (
                id INTEGER PRIMARY KEY AUTOINCREMENT,
                started_at TEXT NOT NULL,
                folder_path TEXT NOT NULL,
                mode TEXT NOT NULL,
                processed_files INTEGER NOT NULL,
                skipped_files INTEGER NOT NULL,
                already_tagged_files INTEGER NOT NULL,
                saved_bytes INTEGER NOT NULL
            );
            """;
        createCmd.ExecuteNonQuery();
    }

    public void LogRun(RunHistoryEntry entry)
    {
        using var cmd = _connection.CreateCommand();
        cmd.CommandText = """
            INSERT INTO run_history (started_at, folder_path, mode, processed_files, skipped_files, already_tagged_files, saved_bytes)
            VALUES (@startedAt, @folderPath, @mode, @processedFiles, @skippedFiles, @alreadyTaggedFiles, @savedBytes);
            """;
        // Stored as ISO 8601 round-trip text, which DateTime.Parse in GetRunHistory reads back.
        cmd.Parameters.AddWithValue("@startedAt", entry.StartedAt.ToString("o"));
        cmd.Parameters.AddWithValue("@folderPath", entry.FolderPath);
        cmd.Parameters.AddWithValue("@mode", entry.Mode);
        cmd.Parameters.AddWithValue("@processedFiles", entry.ProcessedFiles);
        cmd.Parameters.AddWithValue("@skippedFiles", entry.SkippedFiles);
        cmd.Parameters.AddWithValue("@alreadyTaggedFiles", entry.AlreadyTaggedFiles);
        cmd.Parameters.AddWithValue("@savedBytes", entry.SavedBytes);
        cmd.ExecuteNonQuery();
    }

    public List<RunHistoryEntry> GetRunHistory(int limit = 10)
    {
        using var cmd = _connection.CreateCommand();
        cmd.CommandText = """
            SELECT started_at, folder_path, mode, processed_files, skipped_files, already_tagged_files, saved_bytes
            FROM run_history ORDER BY id DESC LIMIT @limit
            """;
        // The limit is bound as a parameter. Zero returns an empty list, and in SQLite a negative
        // value removes the limit.
        cmd.Parameters.AddWithValue("@limit", limit);

        var results = new List<RunHistoryEntry>();
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            // Column ordinals follow the SELECT list. The counts are read as 32-bit values and
            // saved bytes as 64-bit, matching the record's types.
            results.Add(new RunHistoryEntry(
                DateTime.Parse(reader.GetString(0)),
                reader.GetString(1),
                reader.GetString(2),
                reader.GetInt32(3),
                reader.GetInt32(4),
                reader.GetInt32(5),
                reader.GetInt64(6)));
        }
        return results;
    }

    public void Dispose() => _connection.Dispose();
}
