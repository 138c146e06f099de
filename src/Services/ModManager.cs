using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Branetor.Settings;

namespace Branetor.Services;

/// <summary>
/// Whole-game modifications: the Configuration-tab options, custom assets you've dropped into the
/// data folder, and whatever files sit in its /Modifications folder.
///
/// All of them end up in the same place - the Roblox version folder, with the same folder shapes
/// Roblox uses (content/textures/Cursors/KeyboardMouse, content/sounds, content/fonts,
/// PlatformContent/pc/textures).
///
/// Files are replaced in place, and a pack can also add files the game doesn't ship.
///
/// What was there before gets backed up: the first time a game file is replaced, its original is
/// kept in .branetor-originals/, and branetor-mods.json in the version folder keeps the list. Applying
/// again puts the originals back before laying mods down; a version reinstall takes the list with it,
/// and leaves any backups behind as harmless orphans.
/// </summary>
public static class ModManager
{
    public static string ModsFolder => Path.Combine(AppSettings.DataFolder, "Modifications");
    private static string FontStore => Path.Combine(AppSettings.DataFolder, "CustomFont");
    /// <summary>The cursor PNG from Configuration.</summary>
    public static string CustomCursorPath => Path.Combine(AppSettings.DataFolder, "CustomCursor.png");
    /// <summary>The death ouch sound, in Roblox's own .ogg format.</summary>
    public static string CustomDeathSoundPath => Path.Combine(AppSettings.DataFolder, "CustomDeathSound.ogg");

    private static readonly string[] CursorFiles = ["ArrowCursor.png", "ArrowFarCursor.png"];

    /// <summary>
    /// The materials the no-textures option keeps - Roblox's own lighting and reflection tables, not
    /// per-material art.
    /// </summary>
    private static readonly HashSet<string> TexturesToKeep = new(StringComparer.OrdinalIgnoreCase)
    {
        "brdfLUT.dds", "studs.dds", "wangIndex.dds",
    };

    private static string CursorPath(string file) =>
        Path.Combine("content", "textures", "Cursors", "KeyboardMouse", file);

    /// <summary>
    /// Applies every enabled modification onto the installed Roblox version folder, after putting
    /// back whatever an earlier Apply replaced. Call it at install and before launching - Roblox
    /// updates wipe anything left in its folder.
    /// </summary>
    public static void Apply(string versionFolder, AppSettings s)
    {
        var mods = new ModTracker(versionFolder);
        // Restoring first makes every Apply start from the shipped files, so an option switched
        // off since the last Apply leaves nothing behind.
        mods.RestoreOriginals();

        if (s.UseCustomCursor && File.Exists(CustomCursorPath))
        {
            // A custom cursor takes priority over the old cursor, and both cursor files get the
            // same image.
            foreach (var file in CursorFiles) mods.Copy(CursorPath(file), CustomCursorPath);
        }
        else if (s.UseOldCursor)
        {
            foreach (var file in CursorFiles) mods.Write(CursorPath(file), ReadAsset("Cursors." + file));
        }

        // This runs before the per-game crosshair, so a picked crosshair with ShiftLock set
        // overwrites this icon in the same Apply.
        if (s.UseCustomShiftLock && File.Exists(Crosshair.ShiftLockPath))
            mods.Copy(Crosshair.ShiftLockFile, Crosshair.ShiftLockPath);

        // The crosshair picked for the game being launched, as shift-lock icon and/or cursor.
        if (s.LaunchCrosshair is { } picked && File.Exists(GameCrosshairs.ImagePath(picked.UniverseId)))
        {
            var src = GameCrosshairs.ImagePath(picked.UniverseId);
            if (picked.ShiftLock) mods.Copy(Crosshair.ShiftLockFile, src);
            // A second write to a file in the same Apply makes no new backup, because Prepare only
            // backs up a file the first time it is touched.
            if (picked.Cursor) foreach (var file in CursorFiles) mods.Copy(CursorPath(file), src);
        }

        if (s.UseCustomDeathSound && File.Exists(CustomDeathSoundPath))
            mods.Copy(Path.Combine("content", "sounds", "ouch.ogg"), CustomDeathSoundPath);

        if (s.GreySky) ApplyGreySky(versionFolder, mods);
        if (s.NoTextures) RemoveMaterialTextures(versionFolder, mods);

        if (s.UseCustomFont && FindCustomFont() is { } fontFile)
            ApplyFont(versionFolder, fontFile, mods);

        // The imported zips apply last, so a mod pack wins over a Configuration option it overlaps.
        if (Directory.Exists(ModsFolder))
            foreach (var file in Directory.EnumerateFiles(ModsFolder, "*", SearchOption.AllDirectories))
                mods.Copy(Path.GetRelativePath(ModsFolder, file), file);

        // The state is saved once, after all writes, so a crash before this point leaves only the
        // empty list RestoreOriginals saved.
        mods.Save();
        Log.Info($"Mods applied ({mods.ChangedCount} files changed)");
    }

    /// <summary>
    /// Installs the chosen death sound. Roblox only plays .ogg assets, so that's all it accepts.
    /// </summary>
    public static void SetCustomDeathSound(string sourcePath)
    {
        if (!Path.GetExtension(sourcePath).Equals(".ogg", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Roblox sounds have to be .ogg files.");

        Directory.CreateDirectory(AppSettings.DataFolder);
        File.Copy(sourcePath, CustomDeathSoundPath, true);
    }

    /// <summary>
    /// Imports a mod pack: the zip's files land in the Modifications folder, and the mods take hold on
    /// the next launch (or Install). Files may be kept in their content/... folders, or wrapped in a
    /// Modifications folder that gets dropped. Nothing from a pack is written into the game before
    /// that next Apply.
    /// </summary>
    /// <returns>How many files are in the imported pack.</returns>
    public static int ImportModPack(string zipPath)
    {
        using var archive = ZipFile.OpenRead(zipPath);
        // Backslashes are normalised so Windows-made zips match the same way. Entries ending in
        // '/' are folder entries and are dropped.
        var files = archive.Entries
            .Select(e => (Entry: e, Name: e.FullName.Replace('\\', '/').TrimStart('/')))
            .Where(x => x.Name.Length > 0 && !x.Name.EndsWith('/'))
            .ToList();
        if (files.Count == 0) throw new InvalidDataException("That zip is empty.");

        // A leading path up to a Modifications folder that all the files share is a wrapper; drop it.
        var prefix = "";
        var first = files[0].Name;
        // Only the first file decides the candidate. For example,
        // "pack/Modifications/content/x.png" gives "pack/Modifications/", which is used only if
        // every file starts with it.
        if (first.IndexOf("Modifications/", StringComparison.OrdinalIgnoreCase) is var i && i >= 0)
        {
            var candidate = first[..(i + "Modifications/".Length)];
            if (files.All(f => f.Name.StartsWith(candidate, StringComparison.OrdinalIgnoreCase)))
                prefix = candidate;
        }

        // The trailing separator stops a sibling such as "Modifications2" from passing the
        // StartsWith check below.
        var root = Path.GetFullPath(ModsFolder) + Path.DirectorySeparatorChar;
        var planned = files
            .Select(f => (f.Entry, Dest: Path.GetFullPath(Path.Combine(
                root, f.Name[prefix.Length..].Replace('/', Path.DirectorySeparatorChar)))))
            .ToList();
        // Nested ".." names would land outside the Modifications folder - refuse the pack instead.
        if (planned.FirstOrDefault(p => !p.Dest.StartsWith(root, StringComparison.OrdinalIgnoreCase)) is var bad
            && bad.Entry != null)
            throw new InvalidDataException("The pack contains an unsafe path: " + bad.Entry.FullName);

        Directory.CreateDirectory(root);
        var count = 0;
        foreach (var (entry, dest) in planned)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            // A file with the same name from an earlier pack is overwritten. Other files from
            // earlier packs stay.
            entry.ExtractToFile(dest, overwrite: true);
            count++;
        }
        Log.Info($"Imported mod pack {Path.GetFileName(zipPath)} ({count} files)");
        return count;
    }

    /// <summary>Installs the chosen font as Roblox's default UI font, replacing any earlier custom one.</summary>
    public static void SetCustomFont(string sourcePath)
    {
        Directory.CreateDirectory(AppSettings.DataFolder);
        // One custom font at a time - keeping every font ever picked just piles up in the folder.
        foreach (var ext in new[] { ".ttf", ".otf" })
        {
            var stale = FontStore + ext;
            // Both extensions are deleted, so FindCustomFont, which tries .ttf first, cannot pick
            // up the previous font.
            if (File.Exists(stale)) File.Delete(stale);
        }
        File.Copy(sourcePath, FontStore + Path.GetExtension(sourcePath).ToLowerInvariant(), true);
    }

    public static string? FindCustomFont() =>
        new[] { ".ttf", ".otf" }.Select(ext => FontStore + ext).FirstOrDefault(File.Exists);

    /// <summary>
    /// Points every family's faces at the custom font. In the content/fonts/families JSON each
    /// face carries its own assetId, and each of those is replaced.
    /// </summary>
    private static void ApplyFont(string versionFolder, string fontFile, ModTracker mods)
    {
        var ext = Path.GetExtension(fontFile).ToLowerInvariant();
        // This rbxasset path resolves to the content/fonts copy made on the next line.
        var asset = "rbxasset://fonts/CustomFont" + ext;
        mods.Copy(Path.Combine("content", "fonts", "CustomFont" + ext), fontFile);

        var families = Path.Combine(versionFolder, "content", "fonts", "families");
        if (!Directory.Exists(families)) return;

        foreach (var file in Directory.GetFiles(families, "*.json"))
        {
            try
            {
                var root = JsonNode.Parse(File.ReadAllText(file));
                if (root?["faces"] is not JsonArray faces) continue;
                // Every face, bold and italic included, points at the one custom file.
                foreach (var face in faces.OfType<JsonObject>()) face["assetId"] = asset;

                // Writing through the tracker backs up the family JSON, so the next Apply restores
                // it.
                mods.Write(Path.GetRelativePath(versionFolder, file), Encoding.UTF8.GetBytes(
                    root.ToJsonString(new JsonSerializerOptions { WriteIndented = false })));
            }
            catch (JsonException ex)
            {
                Log.Warn($"Skipped font family {Path.GetFileName(file)}: {ex.Message}");
            }
        }
    }

    private static void ApplyGreySky(string versionFolder, ModTracker mods)
    {
        var skyFolder = Path.Combine(versionFolder, "content", "sky");
        if (!Directory.Exists(skyFolder)) return;

        var greyed = 0;
        foreach (var file in Directory.GetFiles(skyFolder))
        {
            // A null result means the file's format isn't recognised. That file is left untouched
            // and not counted.
            var grey = SolidTexture.CreateLike(file, 128, 128, 128);
            if (grey == null) continue;

            mods.Write(Path.GetRelativePath(versionFolder, file), grey);
            greyed++;
        }

        if (greyed == 0)
            Log.Warn("Grey sky: no sky textures in a recognised format were found, so the sky was left as is.");
    }

    /// <summary>
    /// Takes out every per-material surface texture, keeping only Roblox's own lighting and
    /// reflection tables.
    /// </summary>
    private static void RemoveMaterialTextures(string versionFolder, ModTracker mods)
    {
        var root = Path.Combine(versionFolder, "PlatformContent", "pc", "textures");
        if (!Directory.Exists(root)) return;

        var removed = 0;
        foreach (var file in Directory.GetFiles(root, "*", SearchOption.AllDirectories))
        {
            // Files are kept by name alone, whatever subfolder they are in.
            if (TexturesToKeep.Contains(Path.GetFileName(file))) continue;
            mods.Remove(Path.GetRelativePath(versionFolder, file));
            removed++;
        }
        Log.Info($"No textures: removed {removed} texture files");
    }

    /// <summary>Reads an asset embedded in the app.</summary>
    private static byte[] ReadAsset(string name)
    {
        using var stream = typeof(ModManager).Assembly.GetManifestResourceStream("Branetor." + name)
            ?? throw new FileNotFoundException("Built-in asset " + name + " is missing.");
        using var buffer = new MemoryStream();
        stream.CopyTo(buffer);
        return buffer.ToArray();
    }

    /// <summary>
    /// A tiny state file in the version folder, so a later Apply can put back exactly what an
    /// earlier one replaced.
    /// </summary>
    private sealed class ModTracker(string versionFolder)
    {
        private readonly string _root = Path.GetFullPath(versionFolder);
        private readonly string _backups = Path.Combine(Path.GetFullPath(versionFolder), ".branetor-originals");
        private readonly string _statePath = Path.Combine(Path.GetFullPath(versionFolder), "branetor-mods.json");
        /// <summary>
        /// Field initialisers run in order, so the state is loaded before any other member is used.
        /// </summary>
        private State _state = Load(Path.Combine(Path.GetFullPath(versionFolder), "branetor-mods.json"));

        public int ChangedCount => _state.Replaced.Count + _state.Added.Count;

        /// <summary>Puts every file this manager changed back the way Roblox shipped it.</summary>
        public void RestoreOriginals()
        {
            foreach (var rel in _state.Replaced)
            {
                // With no backup, the file stays as it is but is still dropped from the state
                // below.
                var backup = Path.Combine(_backups, rel);
                if (!File.Exists(backup)) continue;
                var dest = Path.Combine(_root, rel);
                TryIo(() =>
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                    // Moving removes the backup, so the next Prepare backs up the restored file
                    // afresh.
                    File.Move(backup, dest, true);
                });
            }
            foreach (var rel in _state.Added) TryIo(() => File.Delete(Path.Combine(_root, rel)));

            _state = new State();
            // The empty state is saved right away, so the restored files aren't listed as modded.
            Save();
        }

        /// <summary>Drops bytes into the version folder; the first replace of a file keeps a backup first.</summary>
        public void Write(string rel, byte[] data)
        {
            if (Prepare(rel) is not { } dest) return;
            TryIo(() => File.WriteAllBytes(dest, data));
        }

        /// <summary>Copies a file into the version folder; the first replace of a file keeps a backup first.</summary>
        public void Copy(string rel, string source)
        {
            if (Prepare(rel) is not { } dest) return;
            TryIo(() => File.Copy(source, dest, true));
        }

        /// <summary>
        /// Takes a file out of the version folder, stashing the original for RestoreOriginals.
        /// </summary>
        public void Remove(string rel)
        {
            var dest = Path.GetFullPath(Path.Combine(_root, rel));
            // This uses the same containment check as Prepare. Missing files are ignored.
            if (!dest.StartsWith(_root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                || !File.Exists(dest)) return;
            // The relative path is normalised so it matches entries recorded by Prepare.
            rel = Path.GetRelativePath(_root, dest);

            // A file this manager already replaced is one of our own writes - the shipped version is
            // already backed up, so don't clobber that backup with our own bytes; just drop the file.
            var backup = Path.Combine(_backups, rel);
            TryIo(() =>
            {
                if (File.Exists(backup)) File.Delete(dest);
                else
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(backup)!);
                    File.Move(dest, backup);   // moving, not copying - big textures, fast swap
                }
                // The file is recorded as Replaced, so RestoreOriginals moves the backup back into
                // place.
                if (!_state.Replaced.Contains(rel, StringComparer.OrdinalIgnoreCase)) _state.Replaced.Add(rel);
            });
        }

        public void Save()
        {
            try { File.WriteAllText(_statePath, JsonSerializer.Serialize(_state)); }
            catch (Exception ex) { Log.Warn("Couldn't save mod state: " + ex.Message); }
        }

        private string? Prepare(string rel)
        {
            var dest = Path.GetFullPath(Path.Combine(_root, rel));
            if (!dest.StartsWith(_root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                Log.Warn("Ignored mod file outside the Roblox folder: " + rel);
                return null;
            }
            // The relative path is normalised, so "a/b" and "a\b" count as one entry.
            rel = Path.GetRelativePath(_root, dest);

            // Only the first touch of a file since the last restore is recorded.
            if (!_state.Replaced.Contains(rel, StringComparer.OrdinalIgnoreCase)
                && !_state.Added.Contains(rel, StringComparer.OrdinalIgnoreCase))
            {
                if (File.Exists(dest))
                {
                    var backup = Path.Combine(_backups, rel);
                    // An existing backup is never overwritten.
                    if (!File.Exists(backup))
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(backup)!);
                        // Errors here aren't wrapped in TryIo, so they end the whole Apply.
                        File.Copy(dest, backup);
                    }
                    _state.Replaced.Add(rel);
                }
                else _state.Added.Add(rel);
            }

            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            return dest;
        }

        private static void TryIo(Action action)
        {
            try { action(); }
            // A running game can hold its files open; skipping one file beats failing the whole apply.
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Log.Warn("Mod file skipped: " + ex.Message);
            }
        }

        private sealed class State
        {
            public List<string> Replaced { get; set; } = [];
            public List<string> Added { get; set; } = [];
        }

        private static State Load(string path)
        {
            try
            {
                // A file holding the JSON literal null deserialises to null, which becomes an
                // empty state.
                if (File.Exists(path)) return JsonSerializer.Deserialize<State>(File.ReadAllText(path)) ?? new State();
            }
            catch (JsonException) { Log.Warn("Mod state file was unreadable; starting fresh."); }
            return new State();
        }
    }
}
