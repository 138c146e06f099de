using System.Diagnostics;
using System.Net;
using System.Text.Json;
using Branetor.Settings;

namespace Branetor.Services;

/// <summary>A newer Branetor release: its version and the exe to download.</summary>
public sealed record UpdateInfo(string Version, string DownloadUrl, long Size);

/// <summary>
/// Updates the installed Branetor from the project's own GitHub releases (the repository the mod
/// library names). A download waits in the data folder until it is applied: the running exe is renamed
/// aside, the new one takes its place, and it restarts with --updated.
/// </summary>
public static class SelfUpdater
{
    public static bool Enabled => ModLibrary.Configured;

    public static string LatestReleaseUrl => $"https://api.github.com/repos/{ModLibrary.Repo}/releases/latest";

    private static string UpdatesFolder => Path.Combine(AppSettings.DataFolder, "Updates");

    private static string PendingPath(string version) => Path.Combine(UpdatesFolder, $"Branetor-{version}.exe");

    /// <summary>The latest release when it is newer than this build; null when up to date or nothing is published.</summary>
    public static async Task<UpdateInfo?> CheckAsync(CancellationToken ct)
    {
        if (!Enabled) return null;
        using var request = new HttpRequestMessage(HttpMethod.Get, LatestReleaseUrl);
        // GitHub's API refuses requests without a User-Agent.
        request.Headers.UserAgent.ParseAdd("Branetor/" + AppInfo.Version);
        request.Headers.Accept.ParseAdd("application/vnd.github+json");
        using var response = await RobloxDeployment.Http.SendAsync(request, ct);
        // No release published yet.
        if (response.StatusCode == HttpStatusCode.NotFound) return null;
        response.EnsureSuccessStatusCode();
        var update = ParseRelease(await response.Content.ReadAsStringAsync(ct));
        return update is not null && IsNewer(update.Version, AppInfo.Version) ? update : null;
    }

    /// <summary>Reads GitHub's release JSON: the tag is the version, the asset an .exe (Branetor.exe preferred). Null without one.</summary>
    public static UpdateInfo? ParseRelease(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        if (!root.TryGetProperty("tag_name", out var tag) || tag.GetString() is not { Length: > 0 } version) return null;
        if (!root.TryGetProperty("assets", out var assets) || assets.ValueKind != JsonValueKind.Array) return null;

        JsonElement? pick = null;
        foreach (var asset in assets.EnumerateArray())
        {
            var name = asset.TryGetProperty("name", out var n) ? n.GetString() ?? "" : "";
            if (!name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) continue;
            if (pick is null || name.Equals("Branetor.exe", StringComparison.OrdinalIgnoreCase)) pick = asset;
        }
        if (pick is not { } chosen || !chosen.TryGetProperty("browser_download_url", out var url)) return null;
        var size = chosen.TryGetProperty("size", out var s) && s.TryGetInt64(out var bytes) ? bytes : 0;
        return new UpdateInfo(version.TrimStart('v', 'V'), url.GetString() ?? "", size);
    }

    /// <summary>
    /// Whether <paramref name="candidate"/> is a later version than <paramref name="current"/>. A leading
    /// "v" and a "-suffix" are ignored and missing parts count as 0 ("1.2" equals "1.2.0"); a version that
    /// doesn't read as numbers is never newer.
    /// </summary>
    public static bool IsNewer(string candidate, string current) =>
        Parse(candidate) is { } a && Parse(current) is { } b && a > b;

    private static Version? Parse(string text)
    {
        var core = text.Trim().TrimStart('v', 'V').Split('-', '+', ' ')[0];
        if (!core.Contains('.')) core += ".0";
        return Version.TryParse(core, out var v)
            ? new Version(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0))
            : null;
    }

    /// <summary>Downloads the release exe into the data folder (reused when it is already there) and returns its path.</summary>
    public static async Task<string> DownloadAsync(UpdateInfo update, IProgress<double>? progress = null, CancellationToken ct = default)
    {
        Directory.CreateDirectory(UpdatesFolder);
        var path = PendingPath(update.Version);
        if (File.Exists(path) && (update.Size <= 0 || new FileInfo(path).Length == update.Size))
        {
            progress?.Report(100);
            return path;
        }

        var part = path + ".part";
        using (var response = await RobloxDeployment.Http.GetAsync(update.DownloadUrl, HttpCompletionOption.ResponseHeadersRead, ct))
        {
            response.EnsureSuccessStatusCode();
            var total = response.Content.Headers.ContentLength ?? (update.Size > 0 ? update.Size : null);
            await using var input = await response.Content.ReadAsStreamAsync(ct);
            await using var file = File.Create(part);
            var buffer = new byte[64 * 1024];
            long done = 0;
            int read;
            while ((read = await input.ReadAsync(buffer, ct)) > 0)
            {
                await file.WriteAsync(buffer.AsMemory(0, read), ct);
                done += read;
                if (total is > 0) progress?.Report(Math.Min(99, done * 100.0 / total.Value));
            }
            // A cut-off download must never be swapped in.
            if (update.Size > 0 && done != update.Size)
                throw new InvalidDataException($"The update download was incomplete ({done} of {update.Size} bytes).");
        }
        File.Move(part, path, overwrite: true);
        progress?.Report(100);
        Log.Info($"Self-update: v{update.Version} downloaded");
        return path;
    }

    /// <summary>
    /// Swaps the downloaded exe in for the installed one and starts it with --updated. True means the new
    /// copy is starting and the caller should exit. With <paramref name="cancelIfStudioRunning"/> nothing
    /// happens while Roblox Studio runs; with <paramref name="announce"/> a failure is shown in a toast
    /// (the download stays and is tried again at the next start).
    /// </summary>
    public static bool Apply(string path, bool announce = false, bool cancelIfStudioRunning = false)
    {
        if (cancelIfStudioRunning && Process.GetProcessesByName("RobloxStudioBeta").Length > 0)
        {
            Log.Info("Self-update: Roblox Studio is open; the update waits for the next start");
            return false;
        }

        var exe = SelfInstaller.InstalledExe;
        var old = exe + ".old";
        try
        {
            if (File.Exists(old)) File.Delete(old);
            // A running exe can be renamed but not overwritten.
            File.Move(exe, old);
            try
            {
                File.Move(path, exe);
            }
            catch
            {
                File.Move(old, exe);
                throw;
            }
            Process.Start(new ProcessStartInfo(exe, "--updated") { UseShellExecute = false, WorkingDirectory = SelfInstaller.InstallFolder })?.Dispose();
            Log.Info("Self-update: restarting into the new version");
            return true;
        }
        catch (Exception ex)
        {
            Log.Warn("Self-update couldn't be applied: " + ex.Message);
            if (announce)
                ToastWindow.Show("Branetor update", "The update couldn't be installed", "It's tried again next time Branetor opens", icon: "\uE895");
            return false;
        }
    }

    /// <summary>Applies an update downloaded earlier. True means the app is exiting to finish it.</summary>
    public static bool TryApplyPending()
    {
        var pending = Pending();
        return pending is not null && Apply(pending);
    }

    /// <summary>The newest downloaded exe that is newer than this build, or null.</summary>
    private static string? Pending()
    {
        if (!Directory.Exists(UpdatesFolder)) return null;
        return Directory.GetFiles(UpdatesFolder, "Branetor-*.exe")
            .Select(f => (Path: f, Version: VersionOf(f)))
            .Where(f => IsNewer(f.Version, AppInfo.Version))
            .OrderByDescending(f => Parse(f.Version))
            .Select(f => f.Path)
            .FirstOrDefault();
    }

    private static string VersionOf(string file) => Path.GetFileNameWithoutExtension(file)["Branetor-".Length..];

    /// <summary>Deletes the exe left from the last swap, half-finished downloads and downloads no newer than this build.</summary>
    public static void Cleanup()
    {
        try
        {
            var old = SelfInstaller.InstalledExe + ".old";
            if (File.Exists(old)) File.Delete(old);
            if (!Directory.Exists(UpdatesFolder)) return;
            foreach (var file in Directory.GetFiles(UpdatesFolder))
            {
                var stale = file.EndsWith(".part", StringComparison.OrdinalIgnoreCase)
                            || (Path.GetFileName(file).StartsWith("Branetor-", StringComparison.OrdinalIgnoreCase)
                                && file.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                                && !IsNewer(VersionOf(file), AppInfo.Version));
                if (stale) File.Delete(file);
            }
        }
        catch (Exception ex)
        {
            Log.Info("Update clean-up: " + ex.Message);
        }
    }
}
