using System.Diagnostics;
using System.Runtime.Versioning;
using System.Text.Json.Nodes;
using System.Xml.Linq;
using Branetor.Settings;

namespace Branetor.Services;

/// <summary>
/// The launch pipeline behind Play, a roblox-player:/roblox: link and a Studio link: brings Roblox up to the
/// live version in Branetor's own folder, lays down the mods and the performance settings of the game being
/// launched, and starts it. Watching the session afterwards is the caller's job.
/// </summary>
public static class Bootstrapper
{
    private static AppSettings? _lastLaunchSettings;

    /// <summary>The settings the last player launch ran with (a game's profile, an A/B variant, or the saved ones).</summary>
    public static AppSettings LastLaunchSettings
    {
        get => _lastLaunchSettings ?? AppSettings.Current;
        private set => _lastLaunchSettings = value;
    }

    /// <summary>Where Roblox keeps its own settings and logs.</summary>
    private static string RobloxFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Roblox");

    /// <summary>The Roblox flag that sets the frame rate target.</summary>
    private const string FpsFlag = "DFIntTaskSchedulerTargetFps";

    /// <summary>
    /// Installs or updates, applies mods and settings, and starts the player (or Studio) with
    /// <paramref name="link"/> ("" starts it with no game). Returns the started process.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static async Task<Process> LaunchAsync(string link, AppSettings? settings, IProgress<LaunchProgress> progress,
        CancellationToken ct = default, bool studio = false)
    {
        var product = studio ? RobloxProduct.Studio : RobloxProduct.Player;
        var saved = AppSettings.Current;
        var installed = studio ? saved.InstalledStudioVersion : saved.InstalledVersion;

        progress.Report(new LaunchProgress("Checking for Roblox updates…"));
        string version;
        try
        {
            version = await RobloxDeployment.GetLatestVersionAsync(ct, product);
        }
        catch (Exception ex) when (!ct.IsCancellationRequested && Installer.IsInstalled(installed ?? "", product))
        {
            // Offline, or Roblox's service is down or timed out: what's installed still plays.
            Log.Warn("Roblox version check failed, starting the installed version: " + ex.Message);
            version = installed!;
        }

        var folder = await Installer.InstallAsync(version, progress, ct, product);
        if (version != installed)
        {
            if (studio) saved.InstalledStudioVersion = version;
            else saved.InstalledVersion = version;
            AppSettings.Save();
        }

        var s = SettingsFor(studio ? "" : link, settings);
        // Old folders go only when nothing could be running from them or being installed into them.
        // AutoCleanWeekly tidies them once a week even with RemoveOldVersions off.
        var weekly = s.AutoCleanWeekly && DateTime.Now - AppSettings.Current.LastAutoClean > TimeSpan.FromDays(7);
        // Player windows for the player's folders, an open Studio for Studio's.
        var running = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(product.Exe));
        foreach (var p in running) p.Dispose();
        if ((s.RemoveOldVersions || weekly) && !Installer.IsBusy && running.Length == 0)
        {
            Installer.RemoveOtherVersions(version, product);
            // Studio's clean-up leaves the player's old versions, so only the player's stamps the week.
            if (weekly && !studio)
            {
                AppSettings.Current.LastAutoClean = DateTime.Now;
                AppSettings.Save();
            }
        }

        var exe = Path.Combine(folder, product.Exe);
        if (!studio)
        {
            if (s.ClearCacheOnLaunch) Cleaner.EmptyFolder(Cleaner.RobloxCacheFolder);
            if (s.ClearLogsOnLaunch) Cleaner.EmptyFolder(Cleaner.RobloxLogsFolder);

            progress.Report(new LaunchProgress("Applying your mods…"));
            s.LaunchCrosshair = UniverseOf(link) is { } universe ? GameCrosshairs.For(universe) : null;
            ModManager.Apply(folder, s);

            progress.Report(new LaunchProgress("Applying your settings…"));
            WriteFpsCap(folder, s);
            WriteRobloxSettings(s);
            SystemTweaks.Apply(exe, s);
        }

        ct.ThrowIfCancellationRequested();
        progress.Report(new LaunchProgress(studio ? "Starting Roblox Studio…" : "Starting Roblox…", 100));
        if (!studio && s.MultiInstance && !MultiInstance.Holding) MultiInstance.Enable();
        var process = Process.Start(new ProcessStartInfo(exe, LaunchArguments(link, studio))
        {
            WorkingDirectory = folder,
            UseShellExecute = false,
        }) ?? throw new InvalidOperationException("Roblox didn't start.");
        Log.Info($"Started {product.Exe} {version}" + (link.Length > 0 ? " from a link" : ""));

        if (!studio)
        {
            SessionTweaks.Begin(s, process);
            LastLaunchSettings = s;
        }
        return process;
    }

    /// <summary>
    /// The command line for a launch: the link itself (Roblox reads roblox-player: and roblox: links given to it),
    /// "--app" for plain Play, and Studio's -protocolString for a Studio link.
    /// </summary>
    public static string LaunchArguments(string link, bool studio = false)
    {
        if (studio) return link.Length == 0 ? "" : $"-protocolString \"{link}\"";
        return link.Length == 0 ? "--app" : $"\"{link}\"";
    }

    /// <summary>
    /// The settings a launch runs with, as a copy: the given ones (an A/B variant) when there are any, otherwise
    /// the saved ones with the profile of the linked game laid over them.
    /// </summary>
    public static AppSettings SettingsFor(string link, AppSettings? settings)
    {
        var s = (settings ?? AppSettings.Current).Clone();
        if (settings is null && GameProfiles.ForLink(link) is { } profile)
        {
            profile.Settings.ApplyTo(s);
            profile.Mods?.ApplyTo(s);
            Log.Info("Launching with the profile for " + profile.Name);
        }
        return s;
    }

    /// <summary>The universe of the linked game, when Branetor already knows it from a profile, a recent game or a crosshair.</summary>
    private static long? UniverseOf(string link)
    {
        if (GameProfiles.PlaceIdFromLink(link) is not { } place) return null;
        var universe = GameProfiles.Load().FirstOrDefault(p => p.PlaceId == place)?.UniverseId
                       ?? RecentGames.Load().FirstOrDefault(g => g.PlaceId == place)?.UniverseId
                       ?? GameCrosshairs.Load().FirstOrDefault(c => c.PlaceId == place)?.UniverseId;
        return universe > 0 ? universe : null;
    }

    /// <summary>
    /// The FPS cap goes in as a Roblox flag in the version's ClientSettings/ClientAppSettings.json; "don't change"
    /// takes the flag out again. Other flags in the file are kept.
    /// </summary>
    private static void WriteFpsCap(string versionFolder, AppSettings s)
    {
        var path = Path.Combine(versionFolder, "ClientSettings", "ClientAppSettings.json");
        try
        {
            JsonObject flags;
            try { flags = File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path)) as JsonObject ?? [] : []; }
            catch (System.Text.Json.JsonException) { flags = []; }

            if (s.RobloxFpsCap > 0) flags[FpsFlag] = s.RobloxFpsCap;
            else if (!flags.Remove(FpsFlag)) return;

            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, flags.ToJsonString());
        }
        catch (Exception ex)
        {
            Log.Warn("Couldn't set the FPS cap: " + ex.Message);
        }
    }

    /// <summary>
    /// Graphics quality and reduced motion go into Roblox's own settings file (what its settings screen shows), and
    /// the settings lock makes that file read-only so Roblox can't change them back. Reduced motion and the lock are
    /// undone once switched off, using the marks in the saved settings.
    /// </summary>
    private static void WriteRobloxSettings(AppSettings s)
    {
        var file = BasicSettingsFile();
        if (file is null)
        {
            // Roblox writes the file on its first run; there is nothing to tune before then.
            Log.Info("Roblox's settings file isn't there yet; graphics settings apply from the next launch");
            return;
        }

        var saved = AppSettings.Current;
        try
        {
            var info = new FileInfo(file);
            var wasLocked = info.IsReadOnly;
            if (wasLocked) info.IsReadOnly = false;

            var doc = XDocument.Load(file);
            var properties = doc.Descendants("Item")
                .FirstOrDefault(i => (string?)i.Attribute("class") == "UserGameSettings")?.Element("Properties");
            if (properties is not null)
            {
                if (s.RobloxGraphicsQuality >= 0)
                    SetProperty(properties, "token", "SavedQualityLevel", s.RobloxGraphicsQuality.ToString());
                if (s.ReducedMotion || saved.ReducedMotionApplied)
                    SetProperty(properties, "bool", "ReducedMotion", s.ReducedMotion ? "true" : "false");
                doc.Save(file);
            }
            saved.ReducedMotionApplied = s.ReducedMotion;

            // Read-only again when locked now, or when it was locked by someone other than Branetor.
            info.IsReadOnly = s.LockRobloxSettings || (wasLocked && !saved.LockApplied);
            saved.LockApplied = s.LockRobloxSettings;
            AppSettings.Save();
        }
        catch (Exception ex)
        {
            Log.Warn("Couldn't write Roblox's settings: " + ex.Message);
        }
    }

    /// <summary>Takes Branetor's settings lock off Roblox's settings file, for an uninstall.</summary>
    public static void UnlockRobloxSettings()
    {
        if (AppSettings.Current.LockApplied && BasicSettingsFile() is { } file) new FileInfo(file).IsReadOnly = false;
    }

    /// <summary>The player's GlobalBasicSettings_N.xml with the highest N (Studio keeps its own file).</summary>
    private static string? BasicSettingsFile()
    {
        if (!Directory.Exists(RobloxFolder)) return null;
        return Directory.GetFiles(RobloxFolder, "GlobalBasicSettings_*.xml")
            .Where(f => !Path.GetFileName(f).Contains("Studio", StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(f => int.TryParse(Path.GetFileNameWithoutExtension(f).Split('_').Last(), out var n) ? n : -1)
            .FirstOrDefault();
    }

    private static void SetProperty(XElement properties, string type, string name, string value)
    {
        var element = properties.Elements().FirstOrDefault(e => (string?)e.Attribute("name") == name);
        if (element is null) properties.Add(new XElement(type, new XAttribute("name", name), value));
        else element.Value = value;
    }
}
