using System.Diagnostics;
using System.Globalization;

namespace Branetor.Services;

/// <summary>
/// Cuts the part of a clip that ClipTrimWindow picked into a new file beside it, through the
/// recorder (FFmpeg). The original is never touched.
/// </summary>
public static class ClipTrimmer
{
    /// <summary>Discord's upload limit without Nitro, 10 MB.</summary>
    public const long DiscordLimit = 10_000_000;

    /// <summary>What a Discord cut aims for: well below the limit, since the encoder's sizes are only close.</summary>
    private const long DiscordTarget = 8_500_000;

    private const int AudioKbps = 96;

    /// <summary>
    /// Re-encodes <paramref name="start"/> to <paramref name="end"/> of the clip, cut on the exact
    /// frame. For Discord the bitrate is worked out from the length so the file fits under
    /// 10 MB (and no taller than 720p when the bitrate is low); a try that still comes out too big is
    /// made again smaller. Progress runs 0–100. Returns the new file's path.
    /// </summary>
    public static async Task<string> TrimAsync(string path, TimeSpan start, TimeSpan end, bool forDiscord,
        IProgress<double> progress, CancellationToken ct)
    {
        if (!FfmpegTool.Installed)
            throw new InvalidOperationException("Trimming needs the clip recorder: download it in Integrations → Clips.");
        var length = end - start;
        if (length <= TimeSpan.Zero) throw new ArgumentException("The end must come after the start.");

        var output = FreeName(path, forDiscord ? "for Discord" : "trimmed");
        // Bits per second that fill the target over the clip's length, less the sound's share.
        var videoKbps = (int)(DiscordTarget * 8 / 1000 / length.TotalSeconds) - AudioKbps;
        try
        {
            for (var attempt = 1; ; attempt++)
            {
                var args = Args(path, start, length, forDiscord ? Math.Max(150, videoKbps) : null, output);
                var (code, errors) = await RunAsync(args, length, progress, ct);
                if (code != 0 || !File.Exists(output))
                    throw new InvalidOperationException("The clip couldn't be trimmed. FFmpeg said: " + RecorderProcess.Last(errors));
                var size = new FileInfo(output).Length;
                if (!forDiscord || size <= DiscordLimit || attempt == 3) break;
                Log.Info($"Clips: the Discord cut came out at {size} bytes; trimming again smaller");
                videoKbps = (int)(videoKbps * (DiscordTarget / (double)size) * 0.9);
            }
        }
        catch
        {
            // A failed or cancelled cut leaves no half-written file behind.
            try { File.Delete(output); } catch { }
            throw;
        }

        // The trimmed clip belongs to the same game as its original.
        if (Clips.TagOf(path) is { } tag) Clips.Tag(output, tag.UniverseId, tag.Name);
        progress.Report(100);
        Log.Info("Clips: trimmed " + Path.GetFileName(path) + " to " + Path.GetFileName(output));
        return output;
    }

    /// <summary>FFmpeg's arguments: a fixed bitrate for Discord, otherwise high constant quality.</summary>
    internal static string Args(string input, TimeSpan start, TimeSpan length, int? videoKbps, string output)
    {
        var c = CultureInfo.InvariantCulture;
        var video = videoKbps is { } kbps
            ? $"-c:v libx264 -preset veryfast -b:v {kbps}k -maxrate {kbps}k -bufsize {kbps}k" + (kbps < 2500 ? " -vf \"scale=-2:'min(720,ih)'\"" : "")
            : "-c:v libx264 -preset veryfast -crf 20";
        var audio = videoKbps is null ? "-c:a aac -b:a 160k" : $"-c:a aac -b:a {AudioKbps}k";
        return $"-hide_banner -loglevel error -nostats -progress pipe:1 -y -ss {start.TotalSeconds.ToString("0.###", c)} -i \"{input}\" " +
               $"-t {length.TotalSeconds.ToString("0.###", c)} -map 0:v:0 -map 0:a? {video} -pix_fmt yuv420p {audio} -movflags +faststart \"{output}\"";
    }

    /// <summary>"Clip 2025-01-31 18-04-09 (trimmed).mp4", or "(trimmed 2)" and so on when taken.</summary>
    private static string FreeName(string path, string label)
    {
        var folder = Path.GetDirectoryName(Path.GetFullPath(path))!;
        var stem = Path.GetFileNameWithoutExtension(path);
        for (var n = 1; ; n++)
        {
            var name = Path.Combine(folder, $"{stem} ({label}{(n == 1 ? "" : " " + n)}).mp4");
            if (!File.Exists(name)) return name;
        }
    }

    /// <summary>
    /// Runs FFmpeg, turning the out_time lines of -progress into a percentage of the cut's
    /// length. Cancelling kills it.
    /// </summary>
    private static async Task<(int Code, string Errors)> RunAsync(string args, TimeSpan length,
        IProgress<double> progress, CancellationToken ct)
    {
        using var p = Process.Start(RecorderProcess.Info(FfmpegTool.ExePath, args))!;
        var errors = p.StandardError.ReadToEndAsync(ct);
        var reading = Task.Run(async () =>
        {
            while (await p.StandardOutput.ReadLineAsync(ct) is { } line)
            {
                // out_time_us (and out_time_ms, which is in microseconds too) is how far it got.
                if (line.StartsWith("out_time_us=") && long.TryParse(line.AsSpan(12), out var us) && us >= 0)
                    progress.Report(Math.Min(99, us / 10.0 / length.TotalMilliseconds));
            }
        }, ct);
        try
        {
            await p.WaitForExitAsync(ct);
            await reading;
            return (p.ExitCode, await errors);
        }
        catch (OperationCanceledException)
        {
            try { p.Kill(entireProcessTree: true); p.WaitForExit(2000); } catch { }
            throw;
        }
    }
}
