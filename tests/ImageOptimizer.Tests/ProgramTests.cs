/*
 * Runs the program's entry point in the same process with real arguments and captures what it
 * writes to the console. This checks the whole run: resizing, error reporting, tagging, run
 * history, and the exit code for bad arguments.
 */
using ImageOptimizer.Services;
using ImageOptimizer.Services.FileTagging;
using SkiaSharp;

namespace ImageOptimizer.Tests;

public class ProgramTests
{
    private static async Task<(int ExitCode, string Output)> RunAsync(params string[] args)
    {
        // The original writer is restored in finally, so later tests keep the console even if the
        // program throws.
        var console = Console.Out;
        var output = new StringWriter();
        Console.SetOut(output);
        try
        {
            // The entry point of the assembly that holds ImageOptimizationService is the program.
            // Its string array goes in as the single element of the argument array.
            var result = typeof(ImageOptimizationService).Assembly.EntryPoint!.Invoke(null, [args]);
            // An async entry point returns a Task<int>, which is awaited; any other result is
            // unboxed as the exit code.
            return (result is Task<int> task ? await task : (int)result!, output.ToString());
        }
        finally
        {
            Console.SetOut(console);
        }
    }

    [Fact]
    public async Task Main_ShrinksTheFolderReportsTheBrokenFileLogsTheRunAndSkipsItAfterwards()
    {
        var folder = TestImages.NewFolder();
        var jpeg = Path.Combine(folder, "large.jpg");
        var png = Path.Combine(folder, "small.png");
        // A text file with a .jpg name in a subfolder must appear in the output by its full path
        // without failing the run.
        var broken = Path.Combine(Directory.CreateDirectory(Path.Combine(folder, "sub")).FullName, "broken.jpg");
        await File.WriteAllBytesAsync(jpeg, TestImages.Make(3000, 2000, SKEncodedImageFormat.Jpeg));
        await File.WriteAllBytesAsync(png, TestImages.Make(300, 200, SKEncodedImageFormat.Png));
        await File.WriteAllTextAsync(broken, "not a picture");
        var jpegSize = new FileInfo(jpeg).Length;

        var (exitCode, output) = await RunAsync(folder, "intermediary");

        Assert.Equal(0, exitCode);
        var result = TestImages.Info(await File.ReadAllBytesAsync(jpeg));
        // A 3000x2000 JPEG must come out within 1920x1080 in intermediary mode.
        Assert.True(result.Width <= 1920 && result.Height <= 1080, $"{result.Width}x{result.Height}");
        Assert.True(new FileInfo(jpeg).Length < jpegSize);
        Assert.Contains(broken, output);
        var tags = new ImageMetadataTagService();
        Assert.True(tags.HasTag(jpeg, "v1:Intermediary") && tags.HasTag(png, "v1:Intermediary"));

        // The second run finds both images already tagged: the newest history entry shows 2, and
        // the first run shows 0.
        await RunAsync(folder, "intermediary");

        using var history = new SqliteRunHistoryService(folder);
        var runs = history.GetRunHistory();
        Assert.Equal(2, runs.Count);
        Assert.Equal((2, "Intermediary"), (runs[0].AlreadyTaggedFiles, runs[0].Mode));
        Assert.Equal(0, runs[1].AlreadyTaggedFiles);
        // Runs only when every assert passes, so a failure leaves the folder behind.
        Directory.Delete(folder, recursive: true);
    }

    [Theory]
    [InlineData("/no/such/folder")]
    [InlineData(".", "maximal")]
    public async Task Main_WithAMissingFolderOrUnknownMode_ExitsWithOne(params string[] args)
    {
        Assert.Equal(1, (await RunAsync(args)).ExitCode);
    }
}
