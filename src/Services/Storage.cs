/*
 * Sizes and empties the buckets of Roblox's disk use. MeasureAsync and ClearAsync both run on the
 * thread pool. Each reads the current settings to learn which Player and Studio versions are
 * installed. Their string keys are the contract with callers, and CanClear lists the four keys
 * that ClearAsync acts on.
 */
using Branetor.Settings;

namespace Branetor.Services;

/// <summary>
/// What Roblox's on-disk footprint actually is — and what's safe to give
/// back. Everything clearable here is rebuildable: an old version gets
/// re-downloaded if you ever roll back, the cache and logs regenerate as you
/// play.
/// </summary>
public static class Storage
{
    public static Task<List<StorageItem>> MeasureAsync() => Task.Run(() =>
    {
        var s = AppSettings.Current;
        // Installed-version buckets report 0 when nothing is installed. Their keys, "current" and
        // "studio", fall to the default branch of ClearAsync and are never emptied.
        return new List<StorageItem>
        {
            new("current", "Roblox", "The version you play. Kept.",
                Installer.IsInstalled(s.InstalledVersion)
                    ? Cleaner.FolderSize(Installer.GetVersionFolder(s.InstalledVersion)) : 0),
            new("old", "Old Roblox versions", "Left behind by updates. Safe to remove.",
                OtherVersionsSize(RobloxProduct.Player, s.InstalledVersion)
                + OtherVersionsSize(RobloxProduct.Studio, s.InstalledStudioVersion)),
            new("downloads", "Unfinished downloads", "Pieces of interrupted Roblox downloads.",
                Cleaner.FolderSize(Installer.DownloadsFolder)),
            new("cache", "Roblox cache", "Temporary files Roblox downloads while you play.",
                Cleaner.FolderSize(Cleaner.RobloxCacheFolder)),
            new("logs", "Roblox logs", "Roblox's own log files. Pile up fast.",
                Cleaner.FolderSize(Cleaner.RobloxLogsFolder)),
            new("studio", "Roblox Studio", "Only if you've opened Studio through Branetor. Kept.",
                Installer.IsInstalled(s.InstalledStudioVersion, RobloxProduct.Studio)
                    ? Cleaner.FolderSize(Installer.GetVersionFolder(s.InstalledStudioVersion, RobloxProduct.Studio)) : 0),
        };
    });

    public static bool CanClear(string key) => key is "old" or "downloads" or "cache" or "logs";

    /// <summary>Frees one bucket and says how many bytes came back.</summary>
    public static Task<long> ClearAsync(string key) => Task.Run(() =>
    {
        var s = AppSettings.Current;
        switch (key)
        {
            case "old":
                // The freed amount is measured rather than returned by the removal. It is the size
                // of the other version folders before removal minus their size after.
                long before = OtherVersionsSize(RobloxProduct.Player, s.InstalledVersion)
                            + OtherVersionsSize(RobloxProduct.Studio, s.InstalledStudioVersion);
                // Removal is skipped while the installer is busy, so the difference is normally 0
                // in that case.
                if (s.InstalledVersion is { } p && !Installer.IsBusy)
                    Installer.RemoveOtherVersions(p);
                if (s.InstalledStudioVersion is { } st && !Installer.IsBusy)
                    Installer.RemoveOtherVersions(st, RobloxProduct.Studio);
                long after = OtherVersionsSize(RobloxProduct.Player, s.InstalledVersion)
                           + OtherVersionsSize(RobloxProduct.Studio, s.InstalledStudioVersion);
                return before - after;

            case "downloads":
                // Interrupted downloads are left in place while the installer is busy, and 0 bytes
                // are reported.
                return Installer.IsBusy ? 0 : Cleaner.EmptyFolder(Installer.DownloadsFolder);
            case "cache":
                return Cleaner.EmptyFolder(Cleaner.RobloxCacheFolder);
            case "logs":
                return Cleaner.EmptyFolder(Cleaner.RobloxLogsFolder);
            default:
                return 0;
        }
    });

    /// <summary>
    /// Sums every version folder of the product except the one named keep, compared
    /// case-insensitively. A null keep counts all folders, and a missing versions folder counts as
    /// 0.
    /// </summary>
    private static long OtherVersionsSize(RobloxProduct product, string? keep)
    {
        string root = Installer.VersionsFolderFor(product);
        if (!Directory.Exists(root)) return 0;
        return Directory.GetDirectories(root)
            .Where(d => !string.Equals(Path.GetFileName(d), keep, StringComparison.OrdinalIgnoreCase))
            .Sum(Cleaner.FolderSize);
    }
}
