using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Branetor.Settings;

namespace Branetor.Services;

// A library of mods published as a plain JSON index in a public GitHub repo. Installing a
// pack replaces that pack's own previous files and any installed pack that claims the same files.
public static class ModLibrary
{
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    private static string InstalledPath => Path.Combine(AppSettings.DataFolder, "library-installed.json");

    public static string Repo => "sample-owner/Branetor".Length > 0
        ? "sample-owner/Branetor"
        : "sample-owner/Branetor";

    public static bool Configured => Repo.Contains('/');

    public static string IndexUrl => $"https://raw.githubusercontent.com/{Repo}/main/ModLibrary/index.json";

    // Relative paths from the index resolve against the index's own URL, so pack files can
    // live in the repo next to index.json. Absolute https URLs are used as they are.
    public static string Resolve(string path)
    {
        if (Uri.TryCreate(path, UriKind.Absolute, out var abs) && abs.Scheme == Uri.UriSchemeHttps)
        {
            return abs.ToString();
        }
        // Backslashes become slashes so Windows-style index paths still resolve. For example,
        // "packs/x.zip" becomes ".../main/ModLibrary/packs/x.zip" because the base ends in
        // index.json.
        return new Uri(new Uri(IndexUrl), path.Replace('\\', '/')).ToString();
    }

    public static async Task<LibraryIndex> LoadAsync(CancellationToken ct)
    {
        if (!Configured)
        {
            throw new InvalidOperationException("The mod library isn't set up in this build yet.");
        }
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Caps the index fetch at 15 seconds while still honouring the caller's token, since the
        // linked source cancels on either.
        timeout.CancelAfter(TimeSpan.FromSeconds(15));
        // Cache-bust with the ticks so every open sees what was just published.
        var body = await RobloxDeployment.Http.GetStringAsync($"{IndexUrl}?t={DateTime.UtcNow.Ticks}", timeout.Token);
        var index = JsonSerializer.Deserialize<LibraryIndex>(body, Json) ?? new LibraryIndex();
        // Drops entries with no id or download, because Install and Remove key on Id and Resolve
        // needs Download.
        index.Mods.RemoveAll(m => string.IsNullOrWhiteSpace(m.Id) || string.IsNullOrWhiteSpace(m.Download));
        return index;
    }

    public static Dictionary<string, InstalledMod> Installed() =>
        (JsonStore.Load<List<InstalledMod>>(InstalledPath) ?? [])
        .ToDictionary(m => m.Id);

    private static void SaveInstalled(Dictionary<string, InstalledMod> installed) =>
        JsonStore.Save(InstalledPath, installed.Values.ToList());

    // What else claims files this pack would touch.
    public static List<InstalledMod> Conflicts(LibraryMod mod)
    {
        // Index files use '/' and installed files use the OS separator from GetRelativePath.
        // Normalize maps both to backslashes without a leading one, and matching ignores case, so
        // the two forms compare equal.
        var files = new HashSet<string>(mod.Files.Select(Normalize), StringComparer.OrdinalIgnoreCase);
        return Installed().Values
            .Where(m => m.Id != mod.Id && m.Files.Any(f => files.Contains(Normalize(f))))
            .ToList();
    }

    // Download, check the checksum, extract safely, replace the pack's own previous files.
    // Nothing merges across packs: each pack is its own complete replacement per file.
    public static async Task InstallAsync(LibraryMod mod, IProgress<double> progress, CancellationToken ct)
    {
        string temp = Path.Combine(Path.GetTempPath(), $"branetor-mod-{Guid.NewGuid():N}.zip");
        try
        {
            using (var response = await RobloxDeployment.Http.GetAsync(
                       Resolve(mod.Download), HttpCompletionOption.ResponseHeadersRead, ct))
            {
                response.EnsureSuccessStatusCode();
                // Prefers the server's Content-Length and falls back to the size in the index.
                // With neither, no progress is reported until the final 100.
                long? total = response.Content.Headers.ContentLength
                              ?? (mod.Size > 0 ? mod.Size : null);
                await using (var input = await response.Content.ReadAsStreamAsync(ct))
                await using (var file = File.Create(temp))
                {
                    var buffer = new byte[64 * 1024];
                    long done = 0;
                    int read;
                    while ((read = await input.ReadAsync(buffer, ct)) > 0)
                    {
                        await file.WriteAsync(buffer.AsMemory(0, read), ct);
                        done += read;
                        if (total is > 0)
                        {
                            // Held at 99 so 100 is only reported once the checksum, extraction and
                            // save have all succeeded.
                            progress?.Report(Math.Min(99, done * 100.0 / total.Value));
                        }
                    }
                }
            }

            await using (var file = File.OpenRead(temp))
            {
                // ToHexString gives uppercase hex while Publish writes lowercase, hence the
                // case-insensitive comparison.
                string actual = Convert.ToHexString(await SHA256.HashDataAsync(file, ct));
                if (!actual.Equals(mod.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException(
                        "The download didn't match the library's checksum, so it wasn't installed. Try again later.");
                }
            }

            var files = Extract(temp, ModManager.ModsFolder, () =>
            {
                // Out with the old before anything new lands, so leftovers of an old pack can't
                // bleed under a new one. Extract calls this only once every path has passed its
                // check, so a pack it refuses leaves the installed ones alone.
                foreach (var old in Conflicts(mod))
                {
                    Remove(old.Id);
                }
                // Reinstalling the same id first removes the files its previous version recorded, so
                // files dropped from the new version don't linger.
                if (Installed().ContainsKey(mod.Id))
                {
                    Remove(mod.Id);
                }
            });
            var installed = Installed();
            installed[mod.Id] = new InstalledMod(mod.Id, mod.Name, mod.Version, files);
            SaveInstalled(installed);
            progress?.Report(100);
            Log.Info($"Library: installed {mod.Name} {mod.Version} ({files.Count} files)");
        }
        finally
        {
            // Runs on success, failure and cancellation alike. A failed delete only leaves a stray
            // temp file.
            try { File.Delete(temp); } catch { /* temp file, best effort */ }
        }
    }

    public static void Remove(string id)
    {
        var installed = Installed();
        if (!installed.Remove(id, out var mod))
        {
            return;
        }
        // The trailing separator stops a sibling such as "mods2" from passing the prefix check
        // against "mods".
        string root = Path.GetFullPath(ModManager.ModsFolder) + Path.DirectorySeparatorChar;
        foreach (var file in mod.Files)
        {
            string path = Path.GetFullPath(Path.Combine(root, file));
            // Recorded paths that resolve outside the mods folder are skipped rather than deleted.
            if (!path.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
                // Clean up directories the pack created, but only if they're now empty, so a
                // mod another pack (or a local mod) put there is never touched.
                var dir = Path.GetDirectoryName(path);
                // A directory is never longer than root only when it is the mods folder or above
                // it, because root carries a trailing separator. That stops the walk before the
                // mods folder itself.
                while (dir != null && dir.Length > root.Length && Directory.Exists(dir)
                       && !Directory.EnumerateFileSystemEntries(dir).Any())
                {
                    Directory.Delete(dir);
                    dir = Path.GetDirectoryName(dir);
                }
            }
            catch (Exception ex)
            {
                // One stuck file doesn't abort removal. The pack is still dropped from the
                // installed list.
                Log.Warn($"Library: couldn't remove {file}: {ex.Message}");
            }
        }
        SaveInstalled(installed);
        Log.Info($"Library: removed {mod.Name}");
    }

    private static List<string> Extract(string zipPath, string modsFolder, Action clearOld)
    {
        string root = Path.GetFullPath(modsFolder) + Path.DirectorySeparatorChar;
        using var zip = ZipFile.OpenRead(zipPath);
        // Validate every entry before writing any: a pack with one bad path installs nothing.
        foreach (var entry in zip.Entries)
        {
            // Leading slashes are stripped and directory entries (ending in '/') are skipped.
            // Folders are created from file paths instead.
            var rel = entry.FullName.Replace('\\', '/').TrimStart('/');
            if (rel.Length == 0 || rel.EndsWith('/'))
            {
                continue;
            }
            // GetFullPath collapses ".." segments, so the prefix check sees where the entry will
            // really land.
            string dest = Path.GetFullPath(Path.Combine(root, rel.Replace('/', Path.DirectorySeparatorChar)));
            if (!dest.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException($"The mod contains an unsafe path ({entry.FullName}), so it wasn't installed.");
            }
        }
        clearOld();
        var written = new List<string>();
        try
        {
            foreach (var entry in zip.Entries)
            {
                // This must match the normalisation in the validation pass exactly, so only checked
                // destinations are written.
                var rel = entry.FullName.Replace('\\', '/').TrimStart('/');
                if (rel.Length == 0 || rel.EndsWith('/'))
                {
                    continue;
                }
                string dest = Path.GetFullPath(Path.Combine(root, rel.Replace('/', Path.DirectorySeparatorChar)));
                Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                entry.ExtractToFile(dest, overwrite: true);
                // Stored relative to the mods folder with OS separators. Remove and Conflicts rely on
                // this form.
                written.Add(Path.GetRelativePath(root, dest));
            }
        }
        catch
        {
            // A write that fails part-way (a file in use, say) takes back what this pack wrote,
            // since nothing records those files for Remove.
            foreach (var file in written)
            {
                try { File.Delete(Path.Combine(root, file)); } catch { /* best effort */ }
            }
            throw;
        }
        return written;
    }

    private static string Normalize(string rel) => rel.Replace('/', '\\').TrimStart('\\');

    // ---------------- publisher side (the Library editor tab) ----------------

    // Building needs nothing but a clone of the library repo: the pack, previews and index
    // are written into that folder.
    public static LibraryMod Publish(string libraryFolder, string sourceFolder, LibraryMod mod, string? previewImage, string? previewSound)
    {
        if (string.IsNullOrWhiteSpace(mod.Name))
        {
            throw new InvalidOperationException("Give the mod a name.");
        }
        // An explicit Id is slugged too, so ids are always lowercase letters, digits and single
        // dashes. "My Cool Mod!" becomes "my-cool-mod".
        mod.Id = string.IsNullOrWhiteSpace(mod.Id) ? Slug(mod.Name) : Slug(mod.Id);
        var files = Directory.EnumerateFiles(sourceFolder, "*", SearchOption.AllDirectories).ToList();
        if (files.Count == 0)
        {
            throw new InvalidOperationException("That folder is empty.");
        }

        Directory.CreateDirectory(Path.Combine(libraryFolder, "packs"));
        Directory.CreateDirectory(Path.Combine(libraryFolder, "previews"));

        string packRel = $"packs/{mod.Id}.zip";
        string packPath = Path.Combine(libraryFolder, "packs", $"{mod.Id}.zip");
        // Republishing under the same id rebuilds the pack from scratch, because Create mode would
        // fail on an existing file.
        if (File.Exists(packPath))
        {
            File.Delete(packPath);
        }
        using (var zip = ZipFile.Open(packPath, ZipArchiveMode.Create))
        {
            foreach (var file in files)
            {
                zip.CreateEntryFromFile(file, Path.GetRelativePath(sourceFolder, file).Replace('\\', '/'), CompressionLevel.Optimal);
            }
        }
        // Files are listed with '/', matching the zip entry names, so installers can compute
        // conflicts before downloading.
        mod.Files = files.Select(f => Path.GetRelativePath(sourceFolder, f).Replace('\\', '/')).ToList();
        mod.Download = packRel;
        // Size and hash are taken from the finished zip, after the using block has flushed and
        // closed it.
        mod.Size = new FileInfo(packPath).Length;
        using (var file = File.OpenRead(packPath))
        {
            // lowercase hex in the index
            mod.Sha256 = Convert.ToHexString(SHA256.HashData(file)).ToLowerInvariant();
        }

        if (previewImage != null)
        {
            string rel = $"previews/{mod.Id}{Path.GetExtension(previewImage).ToLowerInvariant()}";
            File.Copy(previewImage, Path.Combine(libraryFolder, rel), overwrite: true);
            mod.Preview = rel;
        }
        if (previewSound != null)
        {
            if (!Path.GetExtension(previewSound).Equals(".wav", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("Sound previews need to be .wav files (Windows plays those everywhere).");
            }
            string rel = $"previews/{mod.Id}.wav";
            File.Copy(previewSound, Path.Combine(libraryFolder, rel), overwrite: true);
            mod.PreviewSound = rel;
        }

        string indexPath = Path.Combine(libraryFolder, "index.json");
        var index = File.Exists(indexPath)
            ? JsonSerializer.Deserialize<LibraryIndex>(File.ReadAllText(indexPath), Json) ?? new LibraryIndex()
            : new LibraryIndex();
        // Republishing an id replaces its index entry instead of adding a duplicate.
        index.Mods.RemoveAll(m => m.Id == mod.Id);
        index.Mods.Add(mod);
        File.WriteAllText(indexPath, JsonSerializer.Serialize(index, Json));
        Log.Info($"Library: published {mod.Name} ({mod.Id}) to {libraryFolder}");
        return mod;
    }

    private static string Slug(string text)
    {
        var slug = string.Join('-', new string(text.ToLowerInvariant().Select(c => char.IsLetterOrDigit(c) ? c : '-').ToArray())
            .Split('-', StringSplitOptions.RemoveEmptyEntries));
        // Text with no letters or digits, for example "!!!", yields an empty slug, so "mod" is
        // used.
        return slug.Length > 0 ? slug : "mod";
    }
}
