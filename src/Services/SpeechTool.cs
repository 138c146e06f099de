using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.Loader;
using Branetor.Settings;

namespace Branetor.Services;

/// <summary>
/// Downloads the speech library the announcer needs, on demand.
///
/// It's the Windows-only Microsoft library. The download fetches Microsoft's
/// own package from nuget.org and the exact file is verified against a pinned
/// SHA-256 - so whatever the store serves has to be byte-for-byte the library
/// we shipped against.
///
/// It lands in the app's data folder and is loaded straight from there.
/// </summary>
public static class SpeechTool
{
    private const string PackageUrl =
        "https://api.nuget.org/v3-flatcontainer/system.speech/8.0.0/system.speech.8.0.0.nupkg";
    private const string PackageEntry = "runtimes/win/lib/net8.0/System.Speech.dll";
    private const string PackageSha256 =
        "a20b6744151c4ebb966743558af294ba99153c020d8a0381b89d06bff4f5c109";
    private const string DllSha256 =
        "d156c5349bce411159affaa1369ee2bbac3d4cba7793bcedaf9c85f9c9fb5839";
    /// <summary>
    /// Null means not checked yet. The cached result spares re-hashing the file on every Installed
    /// read.
    /// </summary>
    private static bool? _verified;

    /// <summary>Where the library lives once downloaded.</summary>
    public static string Folder => Path.Combine(AppSettings.DataFolder, "Tools", "Speech");
    public static string DllPath => Path.Combine(Folder, "System.Speech.dll");
    /// <summary>True only when the file is byte-for-byte what the app ships against.</summary>
    public static bool Installed
    {
        get
        {
            // Only a success is trusted without rechecking, so a file replaced after a failed
            // check is hashed again.
            if (_verified == true) return true;
            if (!File.Exists(DllPath)) return false;
            try { _verified = Sha256(File.ReadAllBytes(DllPath)) == DllSha256; }
            catch { _verified = false; }
            // A file that fails to hash or read is treated the same as a mismatch.
            if (_verified == false) Log.Warn("Speech library doesn't match its checksum; it'll be downloaded again");
            return _verified == true;
        }
    }

    /// <summary>
    /// Anything that wants System.Speech here loads it from our folder, once
    /// it's installed and verified.
    /// </summary>
    public static void RegisterLoader()
    {
        // The handler only answers for System.Speech, and only when the file on disk verifies;
        // anything else returns null so normal resolution failure applies.
        AssemblyLoadContext.Default.Resolving += (context, name) =>
            name.Name == "System.Speech" && Installed ? context.LoadFromAssemblyPath(DllPath) : null;
    }

    /// <summary>
    /// Fetch Microsoft's package from the NuGet CDN, verify it, and keep just
    /// the library to run. Progress is 0-100.
    /// </summary>
    public static async Task InstallAsync(IProgress<double>? progress, CancellationToken ct)
    {
        if (Installed) return;
        Directory.CreateDirectory(Folder);
        byte[] package;

        // ResponseHeadersRead lets the body stream in chunks, so progress can be reported while it
        // downloads.
        using (HttpResponseMessage response = await RobloxDeployment.Http.GetAsync(
                   PackageUrl, HttpCompletionOption.ResponseHeadersRead, ct))
        {
            response.EnsureSuccessStatusCode();
            // If the server sends no length, this fixed size is used only as the progress
            // denominator; the hash check still decides validity.
            long total = response.Content.Headers.ContentLength ?? 1131725;
            await using var input = await response.Content.ReadAsStreamAsync(ct);
            using var memory = new MemoryStream();
            byte[] buffer = new byte[64 * 1024];
            int read;
            while ((read = await input.ReadAsync(buffer, ct)) > 0)
            {
                memory.Write(buffer, 0, read);
                // Progress is capped at 99 until the package and library are verified and written,
                // so 100 only ever means success.
                progress?.Report(Math.Min(99, memory.Length * 100.0 / total));
            }

            package = memory.ToArray();
        }

        // A tampered mirror, an interrupted download or a quiet upstream change
        // all look the same from here: the bytes aren't what we verified.
        if (Sha256(package) != PackageSha256)
            throw new InvalidDataException("The speech download didn't match Microsoft's package, so it wasn't used. Try again later.");

        // The archive is opened from memory; nothing from the package reaches disk until the
        // library's own hash matches.
        using var zip = new ZipArchive(new MemoryStream(package), ZipArchiveMode.Read);
        var entry = zip.GetEntry(PackageEntry) ?? throw new InvalidDataException("The speech package is missing its Windows library.");
        using var dll = new MemoryStream();
        await using (var input = entry.Open())
            await input.CopyToAsync(dll, ct);
        byte[] data = dll.ToArray();
        // Checking the extracted file too ties what gets written to the same hash that Installed
        // checks later.
        if (Sha256(data) != DllSha256)
            throw new InvalidDataException("The speech library didn't match its checksum, so it wasn't used.");

        // The file is written under a side name and then moved over, so an interrupted write never
        // leaves a half file at DllPath.
        string partial = DllPath + ".partial";
        await File.WriteAllBytesAsync(partial, data, ct);
        File.Move(partial, DllPath, overwrite: true);
        // Set after the move so Installed returns true at once without re-reading the file.
        _verified = true;
        progress?.Report(100);
        Log.Info("Speech library downloaded and verified");
    }

    /// <summary>
    /// Lowercase hex is produced to compare as plain strings against the pinned constants.
    /// </summary>
    private static string Sha256(byte[] data) => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(data)).ToLowerInvariant();
}
