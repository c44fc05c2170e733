/*
 * Reads a folder path, an optional reduction mode and an optional file cap from the command line,
 * and exits with 1 and a usage line if any of them is invalid. It then builds a service container,
 * counts the matching images, and runs the optimization service over the folder with console
 * progress callbacks. Afterwards it prints the totals and each error, logs the run to the folder's
 * history, and lists the recent runs. Per-file errors do not change the exit code of 0.
 */
using ImageOptimizer.Models;
using ImageOptimizer.Services;
using ImageOptimizer.Services.FileCount;
using ImageOptimizer.Services.FileTagging;
using Microsoft.Extensions.DependencyInjection;
using NorteRel.Imaging.Providers.SkiaSharp;

// The mode defaults to "minimal" when no second argument is given, and matching ignores case:
// "Intermediary" gives Intermediary, but "maximal" gives null, which fails the check below.
ReductionMode? mode = (args.Length > 1 ? args[1] : "minimal").ToLowerInvariant() switch
{
    "minimal" => ReductionMode.Minimal,
    "intermediary" => ReductionMode.Intermediary,
    _ => null
};
// Stays 0 when the third argument is absent; later lines treat 0 or less as no cap.
int maxFiles = 0;
// Accepts one to three arguments, an existing folder, a known mode and, if present, an integer
// cap. The TryParse runs only when a third argument exists.
if (args.Length is < 1 or > 3 || !Directory.Exists(args[0]) || mode is null
    || (args.Length > 2 && !int.TryParse(args[2], out maxFiles)))
{
    Console.Error.WriteLine("Usage: ImageOptimizer <folder> [minimal|intermediary] [maxFiles]");
    return 1;
}

using var provider = new ServiceCollection()
    .AddSkiaSharpImageProcessor()
    .AddSingleton<IFileTagService, ImageMetadataTagService>()
    .AddSingleton<IImageOptimizationService, ImageOptimizationService>()
    .AddSingleton<IFileCountService>(OperatingSystem.IsWindows() ? new WindowsFileCountService() : new LinuxFileCountService())
    .BuildServiceProvider();

string folder = Path.GetFullPath(args[0]);
// The counter and the processor take extensions without the dot, so ".jpg" becomes "jpg".
string[] extensions = ImageMetadataTagService.SupportedExtensions.Select(ext => ext.TrimStart('.')).ToArray();
// Taken before counting, so the logged start time includes the counting pass.
DateTime startedAt = DateTime.Now;

long total = await provider.GetRequiredService<IFileCountService>().CountFilesAsync(folder, extensions, CancellationToken.None);
// Denominator for progress lines: with 10 images and a cap of 3, the lines read "[1/3]" to
// "[3/3]". The full total is still passed below.
long shown = maxFiles > 0 ? Math.Min(total, maxFiles) : total;
Console.WriteLine($"Found {total} image(s) in {folder}; mode {mode}.");

OptimizationResult result = await provider.GetRequiredService<IImageOptimizationService>().ProcessFolderAsync(
    folder,
    extensions,
    mode.Value,
    total,
    done => Console.WriteLine($"[{done}/{shown}] done"),
    file => Console.WriteLine($"Optimizing {Path.GetRelativePath(folder, file)}"),
    maxFiles);

Console.WriteLine($"Processed: {result.ProcessedFiles}, skipped: {result.SkippedFiles}, already optimized: {result.AlreadyTaggedFiles}");
Console.WriteLine($"Original size: {ImageOptimizationService.FormatSize(result.OriginalBytes)}, saved: {ImageOptimizationService.FormatSize(result.SavedBytes)}");
foreach (var (path, message) in result.Errors)
    Console.WriteLine($"Error in {path}: {message}");

// The run is logged only after processing finishes, so the history listing that follows includes
// this run.
using var history = new SqliteRunHistoryService(folder);
history.LogRun(new RunHistoryEntry(startedAt, folder, mode.Value.ToString(), result.ProcessedFiles, result.SkippedFiles, result.AlreadyTaggedFiles, result.SavedBytes));

Console.WriteLine("Recent runs:");
foreach (RunHistoryEntry run in history.GetRunHistory())
    Console.WriteLine($"  {run.StartedAt:yyyy-MM-dd HH:mm:ss} {run.Mode}: processed {run.ProcessedFiles}, skipped {run.SkippedFiles}, already optimized {run.AlreadyTaggedFiles}, saved {ImageOptimizationService.FormatSize(run.SavedBytes)}");

return 0;
