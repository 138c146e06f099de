using System.IO;
using System.IO.Compression;
using System.Net.Http.Json;
using System.Security.Cryptography;
using Branetor.Settings;

namespace Branetor.Services;

/// <summary>
/// Installs and maintains Roblox versions inside the user's own folder. Each version folder is self-contained.
/// </summary>
public static class Installer
{
    /// <summary>
    /// At most this many packages download and unpack at once; the rest wait on the gate.
    /// </summary>
    private const int ParallelDownloads = 4;
    private const int Attempts = 3;
    /// <summary>
    /// One install at a time across all products, so two callers never stage into the same folder.
    /// </summary>
    private static readonly SemaphoreSlim InstallLock = new(1, 1);

    /// <summary>Player's versions folder (kept at this name so existing installs keep their state and shortcut).</summary>
    public static string VersionsFolder => VersionsFolderFor(RobloxProduct.Player);
    public static string VersionsFolderFor(RobloxProduct product) =>
        Path.Combine(AppSettings.DataFolder, product.FolderName);

    /// <summary>Staged download packages. Removed once a version installs successfully; failures keep them so retries are free.</summary>
    public static string DownloadsFolder => Path.Combine(AppSettings.DataFolder, "Downloads");

    public static string GetVersionFolder(string version, RobloxProduct? product = null) =>
        Path.Combine(VersionsFolderFor(product ?? RobloxProduct.Player), version);

    public static bool IsInstalled(string version, RobloxProduct? product = null) =>
        !string.IsNullOrEmpty(version) && File.Exists(Path.Combine(GetVersionFolder(version, product), (product ?? RobloxProduct.Player).Exe));

    /// <summary>True while a version is being installed, e.g. by the background updater.</summary>
    public static bool IsBusy => InstallLock.CurrentCount == 0;

    /// <summary>
    /// Installs <paramref name="version"/> if needed and returns its folder: downloads every package Roblox
    /// specifies (only the changed ones, in parallel), verifies and unpacks each over the previous version,
    /// and seeds the settings file Roblox expects to find in this folder.
    /// </summary>
    public static async Task<string> InstallAsync(string version, IProgress<LaunchProgress> progress, CancellationToken ct,
        RobloxProduct? product = null)
    {
        product ??= RobloxProduct.Player;
        // Wait(0) only tests the lock; when it's held, the user sees why the install is waiting
        // before it blocks.
        if (!InstallLock.Wait(0))
        {
            progress.Report(new LaunchProgress("Finishing the background download…"));
            await InstallLock.WaitAsync(ct);       // never install the same version twice into one folder
        }
        // Release runs even on failure or cancellation, so a failed install doesn't stall later
        // ones.
        try { return await InstallCoreAsync(version, progress, ct, product); }
        finally { InstallLock.Release(); }
    }

    private static async Task<string> InstallCoreAsync(string version, IProgress<LaunchProgress> progress,
        CancellationToken ct, RobloxProduct product)
    {
        var target = GetVersionFolder(version, product);
        // An existing Exe counts as installed, so a waiter that found the version already finished
        // returns at once.
        if (IsInstalled(version, product))
            return target;

        Log.Info($"Installing {version}");
        progress.Report(new LaunchProgress("Getting Roblox's file list…"));
        // Packages the product doesn't map are logged and skipped rather than failing the install,
        // since Extract needs a folder for each name.
        var allPackages = await RobloxDeployment.GetPackagesAsync(version, ct);
        foreach (var skipped in allPackages.Where(p => !product.Packages.ContainsKey(p.Name)))
            Log.Warn($"Skipping package {skipped.Name} (not used by the player, or new and unmapped)");
        var packages = allPackages.Where(p => product.Packages.ContainsKey(p.Name)).ToList();

        // Stage into a sibling folder so an interrupted install leaves nothing half-built at the real path.
        var staging = target + ".partial";
        // A leftover staging folder from an interrupted run is wiped so stale files can't mix with
        // the new ones.
        if (Directory.Exists(staging)) Directory.Delete(staging, true);
        Directory.CreateDirectory(staging);
        Directory.CreateDirectory(DownloadsFolder);

        // The total is packed (download) size, matching the bytes counted as they arrive.
        var counter = new ProgressCounter(packages.Sum(p => p.PackedSize), progress);
        using var gate = new SemaphoreSlim(ParallelDownloads);   // don't hammer Roblox's CDN
        await Task.WhenAll(packages.Select(async package =>
        {
            await gate.WaitAsync(ct);
            try
            {
                var file = await DownloadAsync(version, package, counter, ct);
                // Each package unpacks into its own mapped subfolder of staging as soon as it
                // downloads, while others are still downloading.
                await Task.Run(() => Extract(file, package, staging, product.Packages), ct);   // CPU-bound
            }
            finally { gate.Release(); }
        }));

        progress.Report(new LaunchProgress("Finishing install…", 100));
        // Checked in staging, before the move, so a bad download never replaces a working version.
        if (!File.Exists(Path.Combine(staging, product.Exe)))
            throw new InvalidDataException("Roblox's download was missing its main program. Please try again.");
        // Without this file the version runs, but in offline mode — no accounts, no friends, no profiles.
        File.WriteAllText(Path.Combine(staging, "AppSettings.xml"),
            "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n<Settings>\r\n\t<ContentFolder>content</ContentFolder>\r\n\t<BaseUrl>http://www.roblox.com</BaseUrl>\r\n</Settings>\r\n");

        // Delete then move: the target must not exist for Directory.Move to succeed.
        if (Directory.Exists(target)) Directory.Delete(target, true);
        Directory.Move(staging, target);
        // Staged packages go only after success; on any earlier throw they stay for the next
        // attempt to reuse.
        foreach (var package in packages) TryDelete(Path.Combine(DownloadsFolder, package.Md5));
        Log.Info($"Installed {version}");
        return target;
    }

    /// <summary>Removes every version folder except <paramref name="keep"/> to reclaim disk space.</summary>
    public static void RemoveOtherVersions(string keep, RobloxProduct? product = null)
    {
        var versionsFolder = VersionsFolderFor(product ?? RobloxProduct.Player);
        if (!Directory.Exists(versionsFolder)) return;
        foreach (var dir in Directory.GetDirectories(versionsFolder))
        {
            // Comparison ignores case to match Windows folder names.
            if (string.Equals(Path.GetFileName(dir), keep, StringComparison.OrdinalIgnoreCase)) continue;
            try
            {
                Directory.Delete(dir, true);
                Log.Info($"Removed old version {Path.GetFileName(dir)}");
            }
            catch (Exception ex)
            {
                // A version in use can't be deleted; it's logged and skipped so the others are
                // still removed.
                Log.Warn($"Couldn't remove {dir}: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Downloads one package, verifying its MD5 against the manifest. Packages already downloaded are
    /// reused when their hash matches; a bad or partial transfer is discarded and retried a few times.
    /// </summary>
    private static async Task<string> DownloadAsync(string version, RobloxPackage package, ProgressCounter counter, CancellationToken ct)
    {
        var path = Path.Combine(DownloadsFolder, package.Md5);
        // Files are named by their MD5, so a matching hash proves a cached copy is complete; it's
        // counted as fully downloaded.
        if (File.Exists(path) && await HashMatchesAsync(path, package.Md5, ct))
        {
            counter.Add(package.PackedSize);
            return path;
        }

        // No exit condition here: the loop ends by returning a verified path or by the exception
        // filter letting the last failure through.
        for (var attempt = 1; ; attempt++)
        {
            // Tracks this attempt's bytes so a failed attempt can subtract them from the shared
            // counter.
            var received = 0L;
            try
            {
                using var response = await RobloxDeployment.GetFromCdnAsync($"{version}-{package.Name}", ct);
                await using var source = await response.Content.ReadAsStreamAsync(ct);
                // The file is closed before hashing so the hash reads everything written.
                await using (var file = File.Create(path))
                {
                    var buffer = new byte[81920];
                    int read;
                    while ((read = await source.ReadAsync(buffer, ct)) > 0)
                    {
                        await file.WriteAsync(buffer.AsMemory(0, read), ct);
                        received += read;
                        counter.Add(read);
                    }
                }

                if (await HashMatchesAsync(path, package.Md5, ct)) return path;
                throw new InvalidDataException($"{package.Name} was damaged while downloading. Please try again.");
            }
            catch (Exception ex) when (attempt < Attempts && !ct.IsCancellationRequested)
            {
                Log.Warn($"Download of {package.Name} failed (attempt {attempt}): {ex.Message}");
                counter.Add(-received);           // give the attempt's progress back
                TryDelete(path);
                // Backoff grows with the attempt: 1 s after the first failure, 2 s after the
                // second.
                await Task.Delay(TimeSpan.FromSeconds(attempt), ct);
            }
        }
    }

    private static async Task<bool> HashMatchesAsync(string path, string expectedMd5, CancellationToken ct)
    {
        await using var stream = File.OpenRead(path);
        var hash = Convert.ToHexString(await MD5.HashDataAsync(stream, ct));
        return string.Equals(hash, expectedMd5, StringComparison.OrdinalIgnoreCase);
    }

    private static void Extract(string zipPath, RobloxPackage package, string versionFolder,
        IReadOnlyDictionary<string, string> packageFolders)
    {
        var folder = packageFolders[package.Name];
        var destination = Path.GetFullPath(Path.Combine(versionFolder, folder));
        Directory.CreateDirectory(destination);
        // A trailing separator keeps a sibling like "content2" from passing the prefix test for
        // "content".
        var root = destination.EndsWith(Path.DirectorySeparatorChar) ? destination : destination + Path.DirectorySeparatorChar;

        using var archive = ZipFile.OpenRead(zipPath);
        foreach (var entry in archive.Entries)
        {
            // Both slash styles are normalized and a leading slash dropped, so "/x" can't resolve
            // to the drive root.
            var relative = entry.FullName.Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar).TrimStart(Path.DirectorySeparatorChar);
            if (relative.Length == 0 || relative.EndsWith(Path.DirectorySeparatorChar)) continue; // directory entry

            var filePath = Path.GetFullPath(Path.Combine(destination, relative));
            // After GetFullPath, ".." segments are resolved; any entry landing outside the package
            // folder aborts the whole install.
            if (!filePath.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException($"{package.Name} contains an unsafe path: {entry.FullName}");

            Directory.CreateDirectory(Path.GetDirectoryName(filePath)!);
            entry.ExtractToFile(filePath, overwrite: true);
        }
    }

    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch { /* best effort */ }
    }

    /// <summary>Combines progress from several parallel downloads into one mostly-smooth 0–100% bar.</summary>
    private sealed class ProgressCounter
    {
        private readonly long _total;
        private readonly IProgress<LaunchProgress> _progress;
        private long _done;
        private int _lastStep = -1;

        /// <summary>
        /// Max(1) avoids dividing by zero when every package is empty or the list is.
        /// </summary>
        public ProgressCounter(long total, IProgress<LaunchProgress> progress)
        {
            _total = Math.Max(1, total);
            _progress = progress;
        }

        public void Add(long bytes)
        {
            // Clamp absorbs negative refunds and overshoot; Interlocked keeps parallel adds
            // consistent.
            var done = Math.Clamp(Interlocked.Add(ref _done, bytes), 0, _total);
            // 200 steps, halved when reported: 150 of 300 bytes gives step 100, reported as 50%.
            var step = (int)(done * 200 / _total);                         // ~0.5% granularity without spamming the UI
            // Exchange lets only the thread that changes the step report it, avoiding duplicate
            // reports.
            if (Interlocked.Exchange(ref _lastStep, step) != step)
                _progress.Report(new LaunchProgress("Downloading Roblox…", step / 2.0));
        }
    }
}
