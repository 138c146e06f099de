using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Branetor.Settings;

namespace Branetor.Services;

// Everything Branetor knows about you, in one zip: every setting, every game profile,
// the recent and favourite games, playtime, custom private servers and your custom mod
// files. The point is that reinstalling Windows stops meaning starting over.
public static class Backup
{
    // What gets saved.
    private static readonly string[] Included =
    [
        "settings.json",
        "sessions.json", "profiles.json", "recent.json", "favorites.json",
        "playtime.json", "privateservers.json",
        "CustomFont.ttf", "CustomFont.otf", "CustomCursor.png", "CustomDeathSound.ogg",
        "Modifications/",
    ];

    // Generous headroom over a real backup's few megabytes of small files.
    private const long MaxRestoreBytes = 1L << 30;

    // Writes the zip and returns how many files went in it.
    public static int Create(string zipPath)
    {
        // Each name is relative to the data folder. A trailing '/' marks a whole folder that is
        // included recursively.
        var dir = AppSettings.DataFolder;

        // Settings live in memory until save, so a just-changed value would be missing.
        AppSettings.Save();

        // Create mode cannot open an existing file, so an old zip at the same path is removed
        // first.
        if (File.Exists(zipPath))
            File.Delete(zipPath);

        using var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create);
        var count = 0;

        foreach (var entry in Included)
        {
            var full = Path.Combine(dir, entry.TrimEnd('/'));

            // A folder entry that doesn't exist on disk falls through to the File.Exists check and
            // is skipped.
            if (entry.EndsWith('/') && Directory.Exists(full))
            {
                foreach (var file in Directory.EnumerateFiles(full, "*", SearchOption.AllDirectories))
                {
                    // Zip paths always use forward slashes, whatever OS wrote them.
                    var inside = Path.GetRelativePath(dir, file).Replace('\\', '/');
                    zip.CreateEntryFromFile(file, inside);
                    count++;
                }
            }
            else if (File.Exists(full))
            {
                zip.CreateEntryFromFile(full, entry);
                count++;
            }
        }

        Log.Info($"Backup created: {count} files");
        return count;
    }

    // Reads the zip and puts everything back over the current config folder. Returns the
    // file count. Throws on a zip that isn't one of ours, or on one with paths that
    // would write outside the folder.
    public static int Restore(string zipPath)
    {
        // The trailing separator makes the prefix check reject a sibling folder whose name merely
        // starts with the data folder's name.
        var dir = Path.GetFullPath(AppSettings.DataFolder) + Path.DirectorySeparatorChar;

        using var zip = ZipFile.OpenRead(zipPath);

        // Resolve every path before extracting anything: a half-written restore over somebody's
        // config, or writes that escape the data folder, are both exactly what this guards
        // against.
        var planned = new List<(ZipArchiveEntry entry, string target)>();
        long total = 0;
        foreach (var entry in zip.Entries)
        {
            // Backslashes and leading slashes are normalised the same way Create writes paths, so
            // the allow-list match works on either form.
            var name = entry.FullName.Replace('\\', '/').TrimStart('/');
            // Folder entries hold no data. Folders are created from the file paths later.
            if (name.Length == 0 || name.EndsWith('/'))
                continue;

            // Only known files. A backup is our file, it shouldn't be able to drop other
            // things into the config folder.
            if (!Included.Any(i => i.EndsWith('/')
                    ? name.StartsWith(i, StringComparison.OrdinalIgnoreCase)
                    : name.Equals(i, StringComparison.OrdinalIgnoreCase)))
                continue;

            var target = Path.GetFullPath(Path.Combine(dir, name.Replace('/', Path.DirectorySeparatorChar)));
            // Catches "Modifications/../.." style names, which pass the allow-list but resolve
            // outside the folder.
            if (!target.StartsWith(dir, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("The backup contains an unsafe path: " + entry.FullName);

            // Uses the declared uncompressed sizes, summed across all entries, before any
            // extraction.
            total += entry.Length;
            if (total > MaxRestoreBytes)
                throw new InvalidDataException("That backup is too large to be a Branetor backup.");

            planned.Add((entry, target));
        }

        // Checked only after the whole plan is built, so a zip without settings.json writes
        // nothing.
        if (!planned.Any(p => p.entry.FullName.Replace('\\', '/').TrimStart('/')
                .Equals("settings.json", StringComparison.OrdinalIgnoreCase)))
        {
            throw new InvalidDataException("That zip isn't a Branetor backup (it has no settings.json).");
        }

        foreach (var (entry, target) in planned)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            // Existing files are replaced. Files not in the backup are left where they are.
            entry.ExtractToFile(target, overwrite: true);
        }

        Log.Info($"Backup restored: {planned.Count} files");
        return planned.Count;
    }
}
