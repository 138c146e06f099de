/*
 * Works out the name shown in the greeting and keeps it current. Greeting picks a phrase by hour
 * and takes the name from DisplayName. DisplayName prefers the signed-in account, then the name
 * saved in AppSettings, then the OS user name. RefreshAsync fills that saved name by finding a
 * user id in recent Roblox game logs (FindUserIdInLogs) and asking the Roblox users API for its
 * names, then storing both id and name in settings.
 */
using System.IO;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Text.Json;
using Branetor.Settings;

namespace Branetor.Services;

/// <summary>Works out the name used in the greeting - from the signed-in account, the settings or Roblox's logs.</summary>
public static partial class UserIdentity
{
    public static string Greeting(AppSettings s, DateTime? now = null)
    {
        var name = DisplayName(s);
        int hour = (now ?? DateTime.Now).Hour;
        // Hours split as 0-4 late, 5-11 morning, 12-17 afternoon, 18-23 evening; at 04:59 the hour
        // is 4, so it reads "Up late".
        if (hour < 5) return $"Up late, {name}?";
        if (hour < 12) return $"Good morning, {name}";
        if (hour < 18) return $"Good afternoon, {name}";
        return $"Good evening, {name}";
    }

    public static string DisplayName(AppSettings s)
    {
        if (RobloxAccount.Current is { } a) return a.DisplayName;
        // A blank or whitespace saved name counts as unset and falls back to the OS account name.
        return string.IsNullOrWhiteSpace(s.RobloxDisplayName)
            ? Environment.UserName
            : s.RobloxDisplayName;
    }

    public static async Task<bool> RefreshAsync(AppSettings s, string? logsFolder = null)
    {
        try
        {
            var id = await Task.Run(() => FindUserIdInLogs(logsFolder));
            // Skips the network call when no id is found, or when the id is unchanged and already
            // has a name.
            if (id is null || (id == s.RobloxUserId && !string.IsNullOrWhiteSpace(s.RobloxDisplayName)))
                return false;

            // A request still running after 8 seconds is cancelled; the exception lands in the
            // catch and returns false.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(8));
            string json = await RobloxDeployment.Http.GetStringAsync(
                $"https://users.roblox.com/v1/users/{id.Value}", cts.Token);
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // An empty displayName falls through to the plain "name" property.
            string? name = root.TryGetProperty("displayName", out var display)
                           && display.GetString() is { Length: > 0 } d
                ? d
                : root.TryGetProperty("name", out var uname) ? uname.GetString() : null;
            if (string.IsNullOrWhiteSpace(name)) return false;

            s.RobloxUserId = id;
            s.RobloxDisplayName = name;
            AppSettings.Save();
            Log.Info($"Greeting name set to {name}");
            return true;
        }
        catch (Exception ex)
        {
            Log.Warn($"Couldn't look up Roblox name: {ex.Message}");
            return false;
        }
    }

    public static long? FindUserIdInLogs(string? folder = null)
    {
        string logs = folder
            ?? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Roblox", "logs");
        if (!Directory.Exists(logs)) return null;

        // Only the ten most recently written game logs are searched, newest first.
        foreach (var file in new DirectoryInfo(logs).GetFiles("*.log")
                                                    .Where(f => ActivityTracker.IsGameLog(f.Name))
                                                    .OrderByDescending(f => f.LastWriteTime)
                                                    .Take(10))
        {
            try
            {
                long? found = null;
                // Shared read, write and delete access lets this open a log that Roblox still
                // holds open.
                using var fs = file.Open(FileMode.Open, FileAccess.Read,
                                          FileShare.ReadWrite | FileShare.Delete);
                using var sr = new StreamReader(fs);
                string? line;
                while ((line = sr.ReadLine()) != null)
                {
                    if (!line.Contains("game_join_loadtime", StringComparison.Ordinal)) continue;
                    var m = UserIdPattern().Match(line);
                    // Each match overwrites found, so the last matching line in a file wins.
                    if (m.Success && long.TryParse(m.Groups[1].Value, out long id))
                        found = id;
                }
                // The newest file with any match decides; files that fail to read are skipped.
                if (found != null) return found;
            }
            catch { }
        }
        return null;
    }

    /// <summary>
    /// Matches "userid:" in any case followed by digits; "UserId:42" gives 42.
    /// </summary>
    [GeneratedRegex(@"userid:([0-9]+)", RegexOptions.IgnoreCase)]
    internal static partial Regex UserIdPattern();
}
