/*
 * Runs one recursive cmd dir listing per extension and adds up the output lines as the count. Any
 * pass where the folder or the extension holds a double quote is skipped.
 */
using System.Diagnostics;

namespace ImageOptimizer.Services.FileCount;

public class WindowsFileCountService : IFileCountService
{
    public async Task<long> CountFilesAsync(string folderPath, string[] extensions, CancellationToken ct)
    {
        long total = 0;

        foreach (string ext in extensions)
        {
            ct.ThrowIfCancellationRequested();

            // A quote would close the quoted path in the command string, so that extension adds
            // nothing to the total.
            if ((folderPath?.Contains('"') ?? false) || (ext?.Contains('"') ?? false))
                continue;

            ProcessStartInfo psi = new()
            {
                FileName = "cmd",
                Arguments = $"/c dir /s /b \"{folderPath}\\*.{ext}\" 2>nul",
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            using var process = Process.Start(psi)!;
            long count = 0;
            // dir /s /b prints one full path per line, and 2>nul hides the error text when nothing
            // matches.
            while (await process.StandardOutput.ReadLineAsync(ct) != null)
                count++;
            await process.WaitForExitAsync(ct);
            total += count;
        }

        return total;
    }
}
