using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using Branetor.Services;
using Branetor.Settings;

namespace Branetor.Tests;

public class ModsTests
{
    private static readonly string Cursor = Path.Combine("content", "textures", "Cursors", "KeyboardMouse", "ArrowCursor.png");
    private static readonly string FarCursor = Path.Combine("content", "textures", "Cursors", "KeyboardMouse", "ArrowFarCursor.png");

    private static void Put(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
    }

    private static string MakeZip(params string[] entries)
    {
        var zip = Path.Combine(TestData.NewFolder(), "pack.zip");
        using var archive = ZipFile.Open(zip, ZipArchiveMode.Create);
        foreach (var name in entries)
        {
            using var writer = new StreamWriter(archive.CreateEntry(name).Open());
            writer.Write("pack:" + name);
        }
        return zip;
    }

    [Fact]
    public void ApplyLaysInCursorPackAndGameCrosshairThenPutsOriginalsBack()
    {
        if (Directory.Exists(ModManager.ModsFolder)) Directory.Delete(ModManager.ModsFolder, true);
        var version = TestData.NewFolder();
        Put(Path.Combine(version, Cursor), "shipped arrow");
        Put(Path.Combine(version, FarCursor), "shipped far");
        Put(Path.Combine(version, Crosshair.ShiftLockFile), "shipped lock");

        Put(ModManager.CustomCursorPath, "my cursor");
        const long universe = 4242;
        Put(GameCrosshairs.ImagePath(universe), "game crosshair");
        // A pack wrapped in a Modifications folder lands without the wrapper.
        Assert.Equal(1, ModManager.ImportModPack(MakeZip("MyPack/Modifications/content/sounds/extra.ogg")));

        var s = new AppSettings
        {
            UseCustomCursor = true,
            UseOldCursor = true,   // the custom cursor wins
            LaunchCrosshair = new GameCrosshair { UniverseId = universe, ShiftLock = true, Cursor = false },
        };
        ModManager.Apply(version, s);

        Assert.Equal("my cursor", File.ReadAllText(Path.Combine(version, Cursor)));
        Assert.Equal("my cursor", File.ReadAllText(Path.Combine(version, FarCursor)));
        Assert.Equal("game crosshair", File.ReadAllText(Path.Combine(version, Crosshair.ShiftLockFile)));
        Assert.Equal("pack:MyPack/Modifications/content/sounds/extra.ogg",
            File.ReadAllText(Path.Combine(version, "content", "sounds", "extra.ogg")));

        // Switched off: the custom cursor and the game's crosshair go, the pack is removed, the
        // old cursor's built-in image takes the cursor's place.
        Directory.Delete(ModManager.ModsFolder, true);
        s.UseCustomCursor = false;
        s.LaunchCrosshair = null;
        ModManager.Apply(version, s);

        Assert.Equal("shipped lock", File.ReadAllText(Path.Combine(version, Crosshair.ShiftLockFile)));
        Assert.False(File.Exists(Path.Combine(version, "content", "sounds", "extra.ogg")));
        var oldCursor = File.ReadAllBytes(Path.Combine(version, Cursor));
        Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, oldCursor[..4]);

        s.UseOldCursor = false;
        ModManager.Apply(version, s);
        Assert.Equal("shipped arrow", File.ReadAllText(Path.Combine(version, Cursor)));
        Assert.Equal("shipped far", File.ReadAllText(Path.Combine(version, FarCursor)));

        File.Delete(ModManager.CustomCursorPath);
        File.Delete(GameCrosshairs.ImagePath(universe));
    }

    [Fact]
    public void PackImportRefusesAPathThatLeavesTheModsFolder()
    {
        var zip = MakeZip("content/fine.txt", "content/../../escaped.txt");

        var ex = Assert.Throws<InvalidDataException>(() => ModManager.ImportModPack(zip));
        Assert.Contains("unsafe path", ex.Message);
        // Refused before anything is written.
        Assert.False(File.Exists(Path.Combine(ModManager.ModsFolder, "content", "fine.txt")));
        Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(ModManager.ModsFolder))!, "escaped.txt")));
    }

    [Fact]
    public async Task LibraryInstallLeavesTheOldPackForARefusedOneAndTakesBackAHalfWrittenOne()
    {
        if (Directory.Exists(ModManager.ModsFolder)) Directory.Delete(ModManager.ModsFolder, true);
        var packs = new Dictionary<string, byte[]>();
        LibraryMod Pack(string id, params string[] entries)
        {
            var bytes = File.ReadAllBytes(MakeZip(entries));
            packs[$"https://mods.test/{id}.zip"] = bytes;
            return new LibraryMod { Id = id, Name = id, Download = $"https://mods.test/{id}.zip",
                Sha256 = Convert.ToHexString(SHA256.HashData(bytes)), Files = [.. entries] };
        }
        var sky = Path.Combine(ModManager.ModsFolder, "content", "sky.png");
        var http = RobloxDeployment.Http;
        RobloxDeployment.Http = new HttpClient(new Answer(request =>
            new HttpResponseMessage(System.Net.HttpStatusCode.OK) { Content = new ByteArrayContent(packs[request.RequestUri!.ToString()]) }));
        try
        {
            await ModLibrary.InstallAsync(Pack("old", "content/sky.png"), new Progress<double>(), CancellationToken.None);

            // A pack with a path out of the mods folder is refused before the old pack is touched.
            await Assert.ThrowsAsync<InvalidDataException>(() =>
                ModLibrary.InstallAsync(Pack("bad", "content/sky.png", "../escaped.txt"), new Progress<double>(), CancellationToken.None));
            Assert.True(ModLibrary.Installed().ContainsKey("old"));
            Assert.Equal("pack:content/sky.png", File.ReadAllText(sky));

            // A folder where the pack's second file goes stops the write part-way; the first file
            // it wrote is taken back rather than left untracked.
            Directory.CreateDirectory(Path.Combine(ModManager.ModsFolder, "content", "blocked.png"));
            await Assert.ThrowsAnyAsync<Exception>(() =>
                ModLibrary.InstallAsync(Pack("new", "content/sky.png", "content/blocked.png"), new Progress<double>(), CancellationToken.None));
            Assert.False(File.Exists(sky));
            Assert.Empty(ModLibrary.Installed());
        }
        finally { RobloxDeployment.Http = http; }
    }

    [Fact]
    public void PublishWritesPackAndIndexIntoTheLibraryFolder()
    {
        var library = TestData.NewFolder();
        var source = TestData.NewFolder();
        Put(Path.Combine(source, "content", "textures", "a.png"), "texture");

        var mod = ModLibrary.Publish(library, source, new LibraryMod { Name = "My Cool Mod!", Version = "1.0" }, null, null);
        // Publishing again under the same name replaces the entry instead of adding a second one.
        mod = ModLibrary.Publish(library, source, new LibraryMod { Name = "My Cool Mod!", Version = "1.1" }, null, null);

        Assert.Equal("my-cool-mod", mod.Id);
        var pack = Path.Combine(library, "packs", "my-cool-mod.zip");
        Assert.Equal(Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(pack))).ToLowerInvariant(), mod.Sha256);
        using (var zip = ZipFile.OpenRead(pack))
            Assert.Equal("content/textures/a.png", Assert.Single(zip.Entries).FullName);

        using var index = JsonDocument.Parse(File.ReadAllText(Path.Combine(library, "index.json")));
        var entry = Assert.Single(index.RootElement.GetProperty("mods").EnumerateArray());
        Assert.Equal("1.1", entry.GetProperty("version").GetString());
        Assert.Equal("packs/my-cool-mod.zip", entry.GetProperty("download").GetString());

        // A preview sound that Windows can't play everywhere is refused.
        var mp3 = Path.Combine(source, "..", "preview.mp3");
        File.WriteAllText(mp3, "x");
        Assert.Throws<InvalidOperationException>(() =>
            ModLibrary.Publish(library, source, new LibraryMod { Name = "Other" }, null, mp3));
    }
}
