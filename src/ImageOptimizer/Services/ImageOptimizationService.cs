/*
 * Walks a folder tree for files with the given extensions, optionally capped at a maximum count,
 * and runs each through the image processor in parallel with settings chosen by the reduction
 * mode. Files already carrying that mode's tag are counted and left alone. Other files are read,
 * processed, and overwritten only when the output is smaller, then tagged. Workers share the
 * counters through Interlocked and collect failures in a concurrent bag. The progress callback
 * gets a running count for each file that finishes or fails.
 */
using System.Collections.Concurrent;
using NorteRel.Imaging.Abstractions;
using ImageOptimizer.Models;
using ImageOptimizer.Services.FileTagging;

namespace ImageOptimizer.Services;

public class ImageOptimizationService: IImageOptimizationService
{
    private readonly IImageProcessor _imageProcessor;
    private readonly IFileTagService _fileTagService;

    public ImageOptimizationService( IImageProcessor imageProcessor, IFileTagService fileTagService )
    {
        _imageProcessor = imageProcessor;
        _fileTagService = fileTagService;
    }

    public async Task<OptimizationResult> ProcessFolderAsync(
        string folderPath,
        string[] extensions,
        ReductionMode mode,
        long totalFiles,
        Action<long> onFileProcessed,
        Action<string>? onFileStarted = null,
        int maxFiles = 0,
        int maxDegreeOfParallelism = 10,
        CancellationToken cancellationToken = default )
    {
        long processed = 0;
        long skipped = 0;
        long alreadyTagged = 0;
        long originalBytes = 0;
        long savedBytes = 0;
        var errors = new ConcurrentBag<(string File, string Message)>();

        var current = 0L;
        // Both mode lookups run before any file is touched, so an unsupported mode throws before
        // enumeration starts.
        var options = BuildOptions( mode );
        var tag = GetTag( mode );
        // Extensions are expected without a dot, because "*." is prepended: "png" becomes "*.png".
        // Enumeration is lazy, so files are discovered while earlier ones are still being
        // processed.
        var fileEnumerable = extensions
            .SelectMany( ext =>
                Directory.EnumerateFiles( folderPath, "*." + ext, SearchOption.AllDirectories ) );

        if ( maxFiles > 0 )
        {
            fileEnumerable = fileEnumerable.Take( maxFiles );
            totalFiles = Math.Min( totalFiles, maxFiles );
        }

        var parallelOptions = new ParallelOptions
        {
            MaxDegreeOfParallelism = maxDegreeOfParallelism, CancellationToken = cancellationToken
        };

        await Parallel.ForEachAsync( fileEnumerable, parallelOptions, async ( file, ct ) =>
        {
            try
            {
                onFileStarted?.Invoke( file );

                // The tag is checked first, so a rerun in the same mode skips reading and
                // reprocessing the file. This path returns early, so it reports progress itself.
                if ( _fileTagService.HasTag( file, tag ) )
                {
                    Interlocked.Increment( ref alreadyTagged );
                    onFileProcessed( Interlocked.Increment( ref current ) );

                    return;
                }

                var originalSize = new FileInfo( file ).Length;
                Interlocked.Add( ref originalBytes, originalSize );

                var imageBytes = await File.ReadAllBytesAsync( file, ct );
                using var resultStream = await _imageProcessor.ProcessAsync( imageBytes, options, ct );

                var resultLength = resultStream.Length;
                // Equal or larger output is discarded and counted as skipped, but the file is
                // still tagged. For example, a 200,000-byte original that processes to 150,000
                // bytes is overwritten and adds 50,000 to the saved total.
                if ( resultLength < originalSize )
                {
                    // The copy must start from the first byte, whatever position the processor
                    // left the stream at.
                    resultStream.Position = 0;

                    // FileMode.Create truncates the existing file, so the original is replaced in
                    // place.
                    await using var fs = new FileStream( file, FileMode.Create, FileAccess.Write );

                    await resultStream.CopyToAsync( fs, ct );
                    Interlocked.Add( ref savedBytes, originalSize - resultLength );
                    Interlocked.Increment( ref processed );
                }
                else
                {
                    Interlocked.Increment( ref skipped );
                }

                // Tag the file as processed so re-runs skip it
                _fileTagService.WriteTag( file, tag );
            }
            catch ( OperationCanceledException )
            {
                // Cancellation is rethrown so Parallel.ForEachAsync stops instead of recording it
                // as a per-file error. Any other exception is recorded, and progress is still
                // reported below.
                throw;
            }
            catch ( Exception ex )
            {
                errors.Add( ( file, FormatException( ex ) ) );
            }

            onFileProcessed( Interlocked.Increment( ref current ) );
        } );

        // The file counters are narrowed to int here, while the byte totals stay long.
        return new OptimizationResult(
            ( int )processed, ( int )skipped, ( int )alreadyTagged, originalBytes, savedBytes, errors.ToList()
        );
    }


    private static string GetTag( ReductionMode mode ) => mode switch
    {
        ReductionMode.Minimal => "v1:Minimal",
        ReductionMode.Intermediary => "v1:Intermediary",
        _ => throw new ArgumentOutOfRangeException( nameof( mode ) )
    };

    /// <summary>
    /// Intermediary lowers quality further and also fits images within 1920×1080. Both modes keep
    /// the original format.
    /// </summary>
    private static ImageResizeOptions BuildOptions( ReductionMode mode ) => mode switch
    {
        ReductionMode.Minimal => new ImageResizeOptionsBuilder()
            .WithQuality( 70 )
            .WithOutputFormat( ImageFormat.Original )
            .WithResizeMode( ResizeMode.Fit )
            .Build(),
        ReductionMode.Intermediary => new ImageResizeOptionsBuilder()
            .WithQuality( 60 )
            .WithMaxWidth( 1920 )
            .WithMaxHeight( 1080 )
            .WithOutputFormat( ImageFormat.Original )
            .WithResizeMode( ResizeMode.Fit )
            .Build(),
        _ => throw new ArgumentOutOfRangeException( nameof( mode ) )
    };

    /// <summary>
    /// Follows the inner-exception chain, producing text such as "IOException: a -&gt;
    /// UnauthorizedAccessException: b".
    /// </summary>
    private static string FormatException( Exception ex )
    {
        var parts = new List<string>();
        var current = ex;
        while ( current is not null )
        {
            parts.Add( current.GetType().Name + ": " + current.Message );
            current = current.InnerException;
        }

        return string.Join( " -> ", parts );
    }

    /// <summary>
    /// Uses 1024-based units: 1536 gives "1.5 KB", and 1023 stays "1023 B".
    /// </summary>
    internal static string FormatSize( long bytes ) => bytes switch
    {
        >= 1_073_741_824 => $"{bytes / 1_073_741_824.0:F1} GB",
        >= 1_048_576 => $"{bytes / 1_048_576.0:F1} MB",
        >= 1024 => $"{bytes / 1024.0:F1} KB",
        _ => $"{bytes} B"
    };
}
