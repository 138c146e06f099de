using System.Net.Http;
using System.Text.Json;
using Branetor.Settings;

namespace Branetor.Services;

/// <summary>
/// Tells the user when a pinned game has been updated on Roblox — optional, and kept to
/// pinned games only. The baseline is kept in its own small file.
/// </summary>
public static class GameUpdates
{
    /// <summary>
    /// The first check runs 30 seconds after Start, then one runs every 15 minutes after each check
    /// finishes, so a slow lookup pushes the next one back.
    /// </summary>
    public static readonly TimeSpan CheckEvery = TimeSpan.FromMinutes(15);

    private static string FilePath => Path.Combine(AppSettings.DataFolder, "gameupdates.json");

    /// <summary>Looks up the time each universe was last updated. Empty = unknown (endpoint or network).</summary>
    public static Func<IReadOnlyList<long>, CancellationToken, Task<Dictionary<long, DateTime>>> Lookup { get; set; } = FetchAsync;

    /// <summary>Returns the universe IDs that changed and updates the baseline. Pure so it can be tested.</summary>
    public static List<long> Detect(Dictionary<long, DateTime> known, Dictionary<long, DateTime> latest)
    {
        List<long> changed = new();
        // A newly seen ID only sets its baseline and is never reported, so the first run or a
        // freshly pinned game raises no alert.
        foreach ((long id, DateTime when) in latest)
        {
            // Only a strictly later time counts; an equal or older timestamp updates the baseline
            // without an alert.
            if (known.TryGetValue(id, out DateTime old) && when > old) changed.Add(id);
            // IDs absent from latest keep their old baseline, so an empty or failed lookup changes
            // nothing and loses nothing.
            known[id] = when;
        }
        return changed;
    }

    public static async Task<List<RecentGame>> CheckAsync(CancellationToken ct)
    {
        if (!AppSettings.Current.GameUpdateAlerts) return new();
        List<RecentGame> pinned = Favorites.Load();
        if (pinned.Count == 0) return new();

        Dictionary<long, DateTime> latest = await Lookup(pinned.Select(g => g.UniverseId).ToList(), ct);
        Dictionary<long, DateTime> known = JsonStore.Load<Dictionary<long, DateTime>>(FilePath) ?? new();
        List<long> changed = Detect(known, latest);
        // The baseline is saved before the caller is told, so an update is announced once even if
        // a callback later throws.
        JsonStore.Save(FilePath, known);
        return pinned.Where(g => changed.Contains(g.UniverseId)).ToList();
    }

    private static CancellationTokenSource? _stop;

    public static void Start(Action<RecentGame> onUpdated)
    {
        // A second Start is ignored; there is no way shown to reset _stop, so the loop runs once
        // per process.
        if (_stop != null) return;
        _stop = new CancellationTokenSource();
        _ = LoopAsync(onUpdated, _stop.Token);
    }

    private static async Task LoopAsync(Action<RecentGame> onUpdated, CancellationToken ct)
    {
        try
        {
            await Task.Delay(TimeSpan.FromSeconds(30), ct);
            while (!ct.IsCancellationRequested)
            {
                try { foreach (RecentGame g in await CheckAsync(ct)) onUpdated(g); }
                catch (Exception ex) when (ex is not OperationCanceledException) { Log.Warn("Game update check failed: " + ex.Message); }
                await Task.Delay(CheckEvery, ct);
            }
        }
        catch (OperationCanceledException) { }
    }

    private static async Task<Dictionary<long, DateTime>> FetchAsync(IReadOnlyList<long> ids, CancellationToken ct)
    {
        Dictionary<long, DateTime> result = new();
        // IDs are queried 50 per request, so 120 pinned games take three requests.
        foreach (long[] batch in ids.Chunk(50))
        {
            string json = await RobloxDeployment.Http.GetStringAsync("https://games.roblox.com/v1/games?universeIds=" + string.Join(',', batch), ct);
            using JsonDocument doc = JsonDocument.Parse(json);
            foreach (JsonElement game in doc.RootElement.GetProperty("data").EnumerateArray())
            {
                // Skip games without a readable "updated" time.
                if (game.TryGetProperty("id", out JsonElement id)
                    && game.TryGetProperty("updated", out JsonElement updated)
                    && updated.TryGetDateTime(out DateTime when))
                    result[id.GetInt64()] = when.ToUniversalTime();
            }
        }
        return result;
    }
}
