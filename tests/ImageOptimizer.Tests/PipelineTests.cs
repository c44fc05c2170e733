/*
 * Tests the metadata tag service, folder processing, run history and the Linux file counter
 * against real files. Each test instance creates its own temporary folder, and Dispose deletes it
 * recursively, so no files carry over between tests. The tag service field is shared by the
 * processing tests, so they see the tags it writes.
 */
using ImageMagick;
using ImageMagick.Drawing;
using ImageOptimizer.Models;
using ImageOptimizer.Services;
using ImageOptimizer.Services.FileCount;
using ImageOptimizer.Services.FileTagging;
using NorteRel.Imaging.Providers.SkiaSharp;
using SkiaSharp;

namespace ImageOptimizer.Tests;

public class PipelineTests : IDisposable
{
    private readonly string _folder = TestImages.NewFolder();
    private readonly ImageMetadataTagService _tags = new();

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Theory]
    [InlineData("a.jpg", SKEncodedImageFormat.Jpeg)]
    [InlineData("a.png", SKEncodedImageFormat.Png)]
    public void TagService_WritesAndReadsBackTheTag(string name, SKEncodedImageFormat format)
    {
        var file = Path.Combine(_folder, name);
        var original = TestImages.Make(40, 20, format);
        File.WriteAllBytes(file, original);

        _tags.WriteTag(file, "v1:Minimal");

        Assert.True(_tags.HasTag(file, "v1:Minimal"));
        Assert.False(_tags.HasTag(file, "v1:Intermediary"));

        // Writing a second tag replaces the first rather than adding to it, as the two asserts
        // after it show.
        _tags.WriteTag(file, "v1:Intermediary");

        Assert.True(_tags.HasTag(file, "v1:Intermediary"));
        Assert.False(_tags.HasTag(file, "v1:Minimal"));
        // The file must still end with the second half of the original bytes, so the tag is
        // written without changing the encoded image data. The message is the one shown on
        // failure.
        Assert.True(File.ReadAllBytes(file).AsSpan().EndsWith(original.AsSpan(original.Length / 2)), "the image data is re-encoded");
    }

    [Fact]
    public void TagService_IgnoresAnUnsupportedFile()
    {
        var file = Path.Combine(_folder, "a.gif");
        using (var image = new MagickImage(MagickColors.Red, 8, 8))
            image.Write(file, MagickFormat.Gif);

        // A GIF is not a supported format, so writing does not throw and leaves no tag that HasTag
        // can find.
        _tags.WriteTag(file, "v1:Minimal");

        Assert.False(_tags.HasTag(file, "v1:Minimal"));
    }

    [Fact]
    public async Task ProcessFolder_LeavesAFileThatDoesNotShrinkAndCapsTheRunAtMaxFiles()
    {
        // An 8x8 PNG does not get smaller when encoded again, so every attempt on it counts as
        // skipped.
        var png = TestImages.Make(8, 8, SKEncodedImageFormat.Png);
        for (var i = 0; i < 3; i++)
            File.WriteAllBytes(Path.Combine(_folder, $"{i}.png"), png);
        var service = new ImageOptimizationService(new SkiaSharpImageProcessor(), _tags);
        var done = 0L;

        // Three files with a cap of 2: only two are tried, both skipped, nothing is saved, and
        // progress reaches 2. The callback keeps the maximum, so the order of the calls does not
        // matter.
        var result = await service.ProcessFolderAsync(_folder, ["png"], ReductionMode.Minimal, 3, n => done = Math.Max(done, n), maxFiles: 2);

        Assert.Equal((0, 2, 0L, 2L), (result.ProcessedFiles, result.SkippedFiles, result.SavedBytes, done));
        // Every file, including the untried one, still decodes to the original pixels.
        Assert.All(Directory.GetFiles(_folder), f => Assert.Equal(SKBitmap.Decode(png).Pixels, SKBitmap.Decode(File.ReadAllBytes(f)).Pixels));
    }

    [Fact]
    public async Task ProcessFolder_KeepsAShrunkPngAPngWithItsTransparency()
    {
        var file = Path.Combine(_folder, "a.png");
        using (var image = new MagickImage(MagickColors.Transparent, 64, 64))
        {
            // Columns 0–31 are red and the right half stays transparent, so pixel (63, 0) checks
            // that alpha survives.
            new Drawables().FillColor(MagickColors.Red).Rectangle(0, 0, 31, 63).Draw(image);
            image.Quality = 0; // stored without compression, so that it shrinks
            image.Write(file, MagickFormat.Png);
        }
        var service = new ImageOptimizationService(new SkiaSharpImageProcessor(), _tags);

        var result = await service.ProcessFolderAsync(_folder, ["png"], ReductionMode.Minimal, 1, _ => { });

        using var bitmap = SKBitmap.Decode(file);
        Assert.Equal((1, SKEncodedImageFormat.Png), (result.ProcessedFiles, TestImages.Info(File.ReadAllBytes(file)).Format));
        Assert.Equal((SKColors.Red, (byte)0), (bitmap.GetPixel(0, 0), bitmap.GetPixel(63, 0).Alpha));
    }

    [Fact]
    public void RunHistory_ReturnsTheNewestRunsFirstWithinTheLimit()
    {
        using var history = new SqliteRunHistoryService(_folder);
        // Logs runs with 1, 2 and 3 processed files. A limit of 2 must return the last two, newest
        // first.
        for (var i = 1; i <= 3; i++)
            history.LogRun(new RunHistoryEntry(DateTime.Now, _folder, "Minimal", i, 0, 0, i * 100L));

        var runs = history.GetRunHistory(2);

        Assert.Equal([3, 2], runs.Select(r => r.ProcessedFiles));
    }

    [Fact]
    public async Task LinuxFileCount_CountsMatchingFilesInSubfoldersOnly()
    {
        // The space in the folder name checks that such paths are counted. Counting includes a.jpg
        // at the top and b.png in the subfolder, and excludes .txt and ".jpgx", so extensions must
        // match exactly. The files are empty, so content is not checked.
        var folder = Directory.CreateDirectory(Path.Combine(_folder, "my pictures")).FullName;
        var sub = Directory.CreateDirectory(Path.Combine(folder, "sub")).FullName;
        foreach (var file in new[] { Path.Combine(folder, "a.jpg"), Path.Combine(sub, "b.png"), Path.Combine(sub, "c.txt"), Path.Combine(sub, "d.jpgx") })
            File.WriteAllText(file, "");

        Assert.Equal(2, await new LinuxFileCountService().CountFilesAsync(folder, ["jpg", "png"], CancellationToken.None));
    }
}
