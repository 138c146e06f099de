using System.Runtime.Versioning;
using Branetor.Settings;

namespace Branetor.Services;

/// <summary>
/// The Performance page's Repair: a clean download of the live Roblox version in place of the one on disk. The old
/// folder is set aside until the new one is in, so a failed repair leaves a working copy.
/// </summary>
public static class RobloxRepair
{
    /// <summary>Reinstalls the live version and returns it. Throws InvalidOperationException with a message for the user when it can't start.</summary>
    [SupportedOSPlatform("windows")]
    public static async Task<string> RepairAsync(IProgress<LaunchProgress> progress)
    {
        if (MultiInstance.RobloxWindows() > 0)
            throw new InvalidOperationException("Close Roblox first, then press Repair again.");

        progress.Report(new LaunchProgress("Checking for Roblox updates…"));
        var version = await RobloxDeployment.GetLatestVersionAsync();

        var folder = Installer.GetVersionFolder(version);
        var aside = folder + ".repair";
        if (Directory.Exists(aside)) Directory.Delete(aside, true);
        if (Directory.Exists(folder))
        {
            try { Directory.Move(folder, aside); }
            catch (IOException)
            {
                throw new InvalidOperationException("Roblox's files are in use. Close Roblox (and anything running from its folder), then try again.");
            }
        }

        try
        {
            await Installer.InstallAsync(version, progress, CancellationToken.None);
        }
        catch
        {
            // The fresh copy didn't make it: the old one goes back where it was.
            if (Directory.Exists(aside) && !Directory.Exists(folder)) Directory.Move(aside, folder);
            throw;
        }

        try { if (Directory.Exists(aside)) Directory.Delete(aside, true); }
        catch (Exception ex) { Log.Warn("Couldn't remove the old Roblox copy: " + ex.Message); }

        AppSettings.Current.InstalledVersion = version;
        AppSettings.Save();
        Log.Info("Repaired Roblox " + version);
        return version;
    }
}
