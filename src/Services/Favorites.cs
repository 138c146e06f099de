using System.IO;
using Branetor.Settings;

namespace Branetor.Services;

/// <summary>
/// User-pinned games — separate from the automatic recent list, which keeps rolling without disturbing pins.
/// Stored the same way as recents, with a UI limit rather than a storage one.
/// </summary>
public static class Favorites
{
    private const int Max = 12;

    public static event Action? Changed;

    private static string FilePath => Path.Combine(AppSettings.DataFolder, "favorites.json");

    public static List<RecentGame> Load() => JsonStore.Load<List<RecentGame>>(FilePath) ?? [];

    public static bool IsPinned(long universeId) => Load().Any(g => g.UniverseId == universeId);

    /// <summary>Pins or unpins <paramref name="game"/>; returns whether it ended up pinned.</summary>
    public static bool Toggle(RecentGame game)
    {
        var list = Load();
        // RemoveAll returning 0 means it wasn't pinned, so this call pins; otherwise it unpins.
        if (list.RemoveAll(g => g.UniverseId == game.UniverseId) == 0)
        {
            // At the limit nothing is saved and no event fires; the return reports "not pinned".
            if (list.Count >= Max) return false;
            list.Add(game);
        }
        JsonStore.Save(FilePath, list);
        Changed?.Invoke();
        return list.Any(g => g.UniverseId == game.UniverseId);
    }

    /// <summary>Keeps a pinned game's stats current after playing it.</summary>
    public static void Refresh(RecentGame played)
    {
        var list = Load();
        var pinned = list.FirstOrDefault(g => g.UniverseId == played.UniverseId);
        if (pinned is null) return;
        pinned.Name = played.Name;
        // A missing icon on the played copy keeps the one already stored.
        pinned.Icon = played.Icon ?? pinned.Icon;
        pinned.PlaceId = played.PlaceId;
        pinned.LastPlayed = played.LastPlayed;
        pinned.Plays = played.Plays;
        JsonStore.Save(FilePath, list);
        Changed?.Invoke();
    }

    /// <summary>Pinned games first (marked), then recents up to <paramref name="count"/>.</summary>
    public static List<(RecentGame Game, bool Pinned)> HomeList(int count)
    {
        var pinned = Load();
        var list = pinned.Select(g => (g, true)).ToList();
        foreach (var game in RecentGames.Load())
        {
            // Pins are never cut: the list grows to the larger of count and the pin count.
            if (list.Count >= Math.Max(count, pinned.Count)) break;
            // A recent game that's also pinned is skipped so it appears once.
            if (pinned.All(p => p.UniverseId != game.UniverseId)) list.Add((game, false));
        }
        return list;
    }
}
