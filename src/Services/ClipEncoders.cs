using Branetor.Settings;

namespace Branetor.Services;

/// <summary>
/// Finding a working encoder — each candidate is probed with a short test encode.
/// A PC can offer all four, and only some encode.
/// </summary>
public static class ClipEncoders
{
    /// <summary>In preference order.</summary>
    public static readonly (string Id, string Name)[] All =
    [
        ("h264_nvenc", "NVIDIA (NVENC)"),
        ("h264_amf", "AMD (AMF)"),
        ("h264_qsv", "Intel (Quick Sync)"),
        ("libx264", "CPU (x264)"),
    ];

    /// <summary>
    /// All holds value tuples, so an unknown id yields default with a null Name, which falls back
    /// to the placeholder.
    /// </summary>
    public static string NameOf(string id) => All.FirstOrDefault(e => e.Id == id).Name ?? "Not picked yet";

    public static async Task<string> DetectAsync(string ffmpeg, CancellationToken ct)
    {
        foreach (var (id, name) in All)
        {
            // Ten frames of generated black video into the null muxer: enough to make the driver
            // open the encoder without touching the screen or disk.
            var probe = $"-hide_banner -loglevel error -f lavfi -i color=c=black:s=1280x720:r=30 -frames:v 10 -c:v {id} -f null -";
            // A hung driver is cut off after 15 seconds and returns -1, which counts as
            // unavailable.
            if (await RecorderProcess.RunAsync(ffmpeg, probe, TimeSpan.FromSeconds(15), ct, quiet: true) == 0)
            {
                Log.Info("Clips: using " + name);
                return id;
            }
            Log.Info("Clips: " + name + " isn't available on this PC");
        }
        // libx264 comes last, so reaching here means even the CPU encoder failed.
        throw new InvalidOperationException("No video encoder worked on this PC.");
    }

    /// <summary>Enough for the picked frame rate — 15 Mb/s is fine at 60, too little at 120.</summary>
    public static int Bitrate(string quality, int fps)
    {
        // Unknown quality values fall back to the 15000 kb/s middle tier.
        var perSecond = quality switch { "low" => 8000, "high" => 30000, _ => 15000 };
        // For example, "high" at 30 fps gives 30000 * 6 / 10 = 18000, and at 144 fps gives 45000.
        return fps switch
        {
            < 60 => perSecond * 6 / 10,
            >= 120 => perSecond * 3 / 2,
            _ => perSecond,
        };
    }
}
