/*
 * Keeps the twelve most recently launched games in recent.json, newest first. Record loads the
 * list, takes out the game's existing entry or makes a new one, refreshes its details, puts it at
 * the front, trims the tail and saves. It then raises Changed and hands the entry to
 * Favorites.Refresh.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Branetor.Settings;

namespace Branetor.Services;

// A list of the last games you opened.
public sealed class RecentGame
{
    public string Name { get; set; } = "";
    public long UniverseId { get; set; }
    public long PlaceId { get; set; }
    public string? Icon { get; set; }

    public DateTime LastPlayed { get; set; }
    public int Plays { get; set; }

    public string LaunchLink => $"roblox://experiences/start?placeId={PlaceId}";

    public override string ToString() => Name;
}

public static class RecentGames
{
    private const int Keep = 12;

    public static event Action? Changed;

    private static string FilePath => Path.Combine(AppSettings.DataFolder, "recent.json");

    public static List<RecentGame> Load() => JsonStore.Load<List<RecentGame>>(FilePath) ?? [];

    // Call this when a play is launched. The details are optional, if we couldn't get them
    // the entry still works, it just shows by id.
    public static void Record(GameActivity game, GameDetails? details)
    {
        // Activity without a positive UniverseId is ignored, because entries are matched on it.
        if (game.UniverseId <= 0) return;

        var list = Load();
        var existing = list.FirstOrDefault(g => g.UniverseId == game.UniverseId)
                       ?? new RecentGame { UniverseId = game.UniverseId };

        list.Remove(existing);

        // The root place from the details is used when it is positive; otherwise the launched
        // place id is kept.
        existing.PlaceId = details?.RootPlaceId > 0 ? details.RootPlaceId : game.PlaceId;
        // Falls back to the stored name, then to "Game 123" for universe 123.
        existing.Name = details?.Name ?? (existing.Name.Length > 0 ? existing.Name : $"Game {game.UniverseId}");
        existing.Icon = details?.Icon ?? existing.Icon;
        existing.LastPlayed = DateTime.Now;
        existing.Plays++;

        list.Insert(0, existing);

        // With Keep at 12, a thirteenth entry drops the oldest one from the end.
        if (list.Count > Keep)
            list.RemoveRange(Keep, list.Count - Keep);

        JsonStore.Save(FilePath, list);
        Changed?.Invoke();
        Favorites.Refresh(existing);
    }
}
