/*
 * Counts matching files by running find piped into wc -l through bash. It returns the printed line
 * count, or zero when that output cannot be parsed.
 */
using System.Diagnostics;
using System.Linq;

namespace ImageOptimizer.Services.FileCount;

public class LinuxFileCountService : IFileCountService
{
    public async Task<long> CountFilesAsync(string folderPath, string[] extensions, CancellationToken ct)
    {
        // Builds one -name test per extension from a positional parameter, so [jpg, png] yields
        // -name "*.${2}" -o -name "*.${3}".
        string extArgs = string.Join(" -o ", extensions.Select((ext, index) => $"-name \"*.${{{index + 2}}}\""));
        string arguments = $"\"$1\" -type f \\( {extArgs} \\)";

        ProcessStartInfo psi = new()
        {
            FileName = "/bin/bash",
            RedirectStandardOutput = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        psi.ArgumentList.Add("-c");
        psi.ArgumentList.Add($"find {arguments} | wc -l");
        // The script's $0 is "bash", so the folder is $1 and the extensions start at $2, matching
        // the indices above.
        psi.ArgumentList.Add("bash");
        psi.ArgumentList.Add(folderPath ?? string.Empty);
        foreach (string ext in extensions)
            psi.ArgumentList.Add(ext ?? string.Empty);

        using var process = Process.Start(psi)!;
        string output = await process.StandardOutput.ReadToEndAsync(ct);
        await process.WaitForExitAsync(ct);

        return long.TryParse(output.Trim(), out long count) ? count : 0;
    }
}
