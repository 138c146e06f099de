using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Branetor.Settings;

namespace Branetor.Services;

/// <summary>Clips of one game, newest first, for the gallery.</summary>
public sealed record ClipGroup(string Name, List<FileInfo> Clips);

/// <summary>
/// The saved clips: where they are, which game each is from, the length and quality choices the
/// Integrations page offers, and thumbnails for the gallery.
/// </summary>
public static partial class Clips
{
    /// <summary>Where ReplayBuffer saves clips (and ClipTrimmer puts the trimmed ones beside them).</summary>
    public static string Folder => ReplayBuffer.ClipsFolder;

    /// <summary>The clip lengths offered, in seconds (<see cref="AppSettings.ClipSeconds"/>).</summary>
    public static readonly int[] LengthChoices = [15, 30, 60, 90, 120];

    /// <summary>The qualities offered: Key is <see cref="AppSettings.ClipQuality"/>, as ClipEncoders.Bitrate reads it.</summary>
    public static readonly (string Key, string Name)[] Qualities =
    [
        ("low", "Low (smaller files)"),
        ("medium", "Medium"),
        ("high", "High (sharpest)"),
    ];

    /// <summary>"15 seconds", "1 minute", "1 minute 30 seconds", "2 minutes".</summary>
    public static string LengthText(int seconds)
    {
        int minutes = seconds / 60, rest = seconds % 60;
        var parts = new List<string>();
        if (minutes > 0) parts.Add(minutes == 1 ? "1 minute" : $"{minutes} minutes");
        if (rest > 0 || minutes == 0) parts.Add(rest == 1 ? "1 second" : $"{rest} seconds");
        return string.Join(" ", parts);
    }

    /// <summary>The game a clip file belongs to, keyed by file name in <see cref="Folder"/>.</summary>
    private sealed record ClipTag(long UniverseId, string? Name);

    private static string TagsPath => Path.Combine(AppSettings.DataFolder, "clip-tags.json");
    private static readonly object Gate = new();

    private static Dictionary<string, ClipTag> LoadTags() =>
        new(JsonStore.Load<Dictionary<string, ClipTag>>(TagsPath) ?? [], StringComparer.OrdinalIgnoreCase);

    /// <summary>Remembers which game a saved clip is from (universe 0 = outside any known game).</summary>
    public static void Tag(string clipPath, long universeId, string? gameName)
    {
        lock (Gate)
        {
            var tags = LoadTags();
            // Tags of clips deleted since are dropped on the way.
            foreach (var gone in tags.Keys.Where(n => !File.Exists(Path.Combine(Folder, n))).ToList())
                tags.Remove(gone);
            tags[Path.GetFileName(clipPath)] = new ClipTag(universeId, gameName);
            JsonStore.Save(TagsPath, tags);
        }
    }

    /// <summary>The game a clip was tagged with, if any; a trimmed copy takes its original's.</summary>
    internal static (long UniverseId, string? Name)? TagOf(string clipPath)
    {
        lock (Gate)
            return LoadTags().TryGetValue(Path.GetFileName(clipPath), out var tag) ? (tag.UniverseId, tag.Name) : null;
    }

    /// <summary>The newest clips first, at most <paramref name="count"/>.</summary>
    public static List<FileInfo> Recent(int count)
    {
        try
        {
            var folder = new DirectoryInfo(Folder);
            if (!folder.Exists) return [];
            return folder.EnumerateFiles("*.mp4").OrderByDescending(f => f.CreationTimeUtc).Take(count).ToList();
        }
        catch (Exception e)
        {
            Log.Warn("Clips: couldn't list the clips folder: " + e.Message);
            return [];
        }
    }

    /// <summary>
    /// The newest <paramref name="max"/> clips grouped by game, the game with the newest clip
    /// first. A clip without a tag (or tagged without a name) goes by the game name its file
    /// name starts with, as ReplayBuffer names clips.
    /// </summary>
    public static List<ClipGroup> Gallery(int max)
    {
        var clips = Recent(max);
        Dictionary<string, ClipTag> tags;
        lock (Gate) tags = LoadTags();
        return clips
            .Select(f =>
            {
                var tag = tags.GetValueOrDefault(f.Name);
                return (File: f, Name: string.IsNullOrWhiteSpace(tag?.Name) ? NameFromFile(f.Name) : tag.Name);
            })
            .GroupBy(c => c.Name, StringComparer.OrdinalIgnoreCase)
            .Select(g => new ClipGroup(g.First().Name, g.Select(c => c.File).ToList()))
            .ToList();
    }

    /// <summary>"Adopt Me 2025-01-31 18-04-09 (trimmed).mp4" → "Adopt Me".</summary>
    private static string NameFromFile(string fileName)
    {
        var stem = Path.GetFileNameWithoutExtension(fileName);
        var match = StampPattern().Match(stem);
        var name = match.Success ? stem[..match.Index] : stem;
        return name.Trim().Length > 0 ? name.Trim() : "Roblox";
    }

    [GeneratedRegex(@" \d{4}-\d{2}-\d{2} \d{2}-\d{2}-\d{2}")]
    private static partial Regex StampPattern();

    private static string ThumbnailFolder => Path.Combine(AppSettings.DataFolder, "ClipThumbs");

    /// <summary>
    /// A small picture of the clip (a frame a second in), made once by the recorder and kept;
    /// null without the recorder or when the frame can't be had.
    /// </summary>
    public static async Task<string?> ThumbnailAsync(FileInfo clip)
    {
        if (!FfmpegTool.Installed) return null;
        // Named after the clip's path, size and time, so a changed clip gets a new picture.
        var key = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            $"{clip.FullName}|{clip.Length}|{clip.LastWriteTimeUtc.Ticks}")))[..16];
        var thumb = Path.Combine(ThumbnailFolder, key + ".jpg");
        if (File.Exists(thumb)) return thumb;
        try
        {
            Directory.CreateDirectory(ThumbnailFolder);
            // Written under another name first, so a failed try never leaves a broken picture behind.
            var part = Path.Combine(ThumbnailFolder, key + ".part.jpg");
            var args = $"-hide_banner -loglevel error -y -ss 1 -i \"{clip.FullName}\" -frames:v 1 -vf scale=400:-2 -q:v 4 \"{part}\"";
            var code = await RecorderProcess.RunAsync(FfmpegTool.ExePath, args, TimeSpan.FromSeconds(15), CancellationToken.None, quiet: true);
            if (code != 0 || !File.Exists(part)) return null;
            File.Move(part, thumb, overwrite: true);
            return thumb;
        }
        catch (Exception e)
        {
            Log.Warn($"Clips: no thumbnail for {clip.Name}: {e.Message}");
            return null;
        }
    }
}
