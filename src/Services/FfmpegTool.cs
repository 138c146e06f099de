/*
 * Installs a verified FFmpeg in four steps: fetch the release's checksum list, stream the zip to a
 * partial file, compare its SHA-256 with the listed hash, then extract ffmpeg.exe and move it into
 * place. Installed only checks that the exe exists, so the final rename is what makes an install
 * count.
 */
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using Branetor.Settings;

namespace Branetor.Services;

/// <summary>
/// Installs an FFmpeg build into the data folder, checksum-verified. Not bundled; it is
/// downloaded on request. Declines if anything doesn't check out.
/// </summary>
public static class FfmpegTool
{
    /// <summary>Where the release files are downloaded from. Overridable.</summary>
    public static string Release { get; set; } =
        "https://github.com/BtbN/FFmpeg-Builds/releases/download/latest/";

    private const string ZipName = "ffmpeg-master-latest-win64-gpl.zip";

    public static string Folder => Path.Combine(AppSettings.DataFolder, "Tools");
    public static string ExePath => Path.Combine(Folder, "ffmpeg.exe");
    public static bool Installed => File.Exists(ExePath);

    public static async Task InstallAsync(IProgress<double>? progress, CancellationToken ct)
    {
        Directory.CreateDirectory(Folder);
        var http = RobloxDeployment.Http;

        var sums = await http.GetStringAsync(Release + "checksums.sha256", ct);
        // Each line is split at its first space into hash and file name, and a leading '*' before
        // the name is dropped; for example, "ab12 *ffmpeg-master-latest-win64-gpl.zip" yields
        // "ab12".
        var expected = sums.Split('\n')
            .Select(l => l.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries))
            .FirstOrDefault(p => p.Length == 2 && p[1].TrimStart('*').Trim() == ZipName)?[0]
            ?? throw new InvalidDataException("Couldn't find FFmpeg's checksum, so it wasn't downloaded.");

        var zipPath = Path.Combine(Folder, ZipName + ".partial");
        using (var response = await http.GetAsync(Release + ZipName, HttpCompletionOption.ResponseHeadersRead, ct))
        {
            response.EnsureSuccessStatusCode();
            var total = response.Content.Headers.ContentLength;
            using var input = await response.Content.ReadAsStreamAsync(ct);
            await using var file = File.Create(zipPath);

            var buffer = new byte[65536];
            long done = 0;
            while (await input.ReadAsync(buffer, ct) is var read and > 0)
            {
                await file.WriteAsync(buffer.AsMemory(0, read), ct);
                done += read;
                // The download fills progress up to 95, and the last 5 is reported once extraction
                // is done; 40 MB of 80 MB reports 47.5. Without a Content-Length, nothing is
                // reported until the end.
                if (total > 0) progress?.Report(done * 95.0 / total.Value);
            }
        }

        string actual;
        await using (var file = File.OpenRead(zipPath))
            actual = Convert.ToHexString(await SHA256.HashDataAsync(file, ct));
        // Convert.ToHexString returns uppercase, so the published hash is compared without regard
        // to case.
        if (!actual.Equals(expected, StringComparison.OrdinalIgnoreCase))
        {
            File.Delete(zipPath);
            throw new InvalidDataException("The FFmpeg download didn't match its checksum, so it was thrown away. Try again.");
        }

        using (var archive = ZipFile.OpenRead(zipPath))
        {
            // The entry is matched by its ending, so the zip's top-level folder name doesn't
            // matter.
            var entry = archive.Entries.FirstOrDefault(e => e.FullName.EndsWith("/bin/ffmpeg.exe", StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidDataException("ffmpeg.exe wasn't in the download.");
            // Extracting to a partial name means an interrupted extract never leaves a
            // half-written ffmpeg.exe that Installed would accept.
            entry.ExtractToFile(ExePath + ".partial", overwrite: true);
        }
        File.Move(ExePath + ".partial", ExePath, overwrite: true);
        File.Delete(zipPath);
        progress?.Report(100);
        Log.Info("Clips: recorder (FFmpeg) installed");
    }
}
