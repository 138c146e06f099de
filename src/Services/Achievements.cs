using System.IO;
using System.Text.Json;
using Branetor.Settings;

namespace Branetor.Services;

// An achievement with how far along it is, and the day it was earned if it has been.
public sealed record AchievementStatus(Achievement Achievement, bool Unlocked, DateTime? When, double Have, double Need)
{
    /// <summary>
    /// A need of zero or below counts as complete, and this never falls outside 0 to 1.
    /// </summary>
    public double Fraction => Need <= 0 ? 1 : Math.Clamp(Have / Need, 0, 1);
}

/*
    Facts about a player's history.

    Everything is worked out from the data you already have - play history, your Roblox account,
    and the mods under your profile - so there is nothing extra to record.
*/
public sealed class PlayFacts
{
    public int Segments { get; init; }     // Separate sessions in the play history.
    public int Games { get; init; }        // Different games ever played.
    public double TotalMinutes { get; init; }

    public int MostGamesInADay { get; init; }
    public double LongestSittingMinutes { get; init; }
    public int LongestStreakDays { get; init; }
    public double BestWeekendMinutes { get; init; }
    public int LongestBreakDays { get; init; }
    public bool PlayedLateNight { get; init; }     // Between 2am and 5am.
    public bool PlayedEarlyMorning { get; init; }  // Between 5am and 7am.

    // Month and day, at any year - for the dates people remember.
    public HashSet<(int Month, int Day)> Dates { get; init; } = new();

    public bool SignedIn { get; init; }
    public bool UsedLibrary { get; init; }

    public static PlayFacts From(IReadOnlyList<PlaySegment> segments,
        Dictionary<long, (string Name, double Minutes)> lifetime)
    {
        // The segments are sorted by start, because the sitting and streak loops depend on that
        // order.
        var ordered = segments.OrderBy(s => s.Start).ToList();
        var days = ordered.Select(s => s.Start.Date).Distinct().OrderBy(d => d).ToList();

        // The longest session - sessions less than three minutes apart count as one.
        double longestSitting = 0, run = 0;
        var end = DateTime.MinValue;
        foreach (var s in ordered)
        {
            // A start within three minutes of the previous end joins that run. Example: 10:00 for
            // 30 minutes ends 10:30, a start at 10:32 adds to the same 30, one at 10:34 starts
            // over.
            run = s.Start <= end.AddMinutes(3) ? run + s.Minutes : s.Minutes;
            end = s.Start.AddMinutes(s.Minutes);
            longestSitting = Math.Max(longestSitting, run);
        }

        int longestStreak = 0, current = 0, longestBreak = 0;
        for (int i = 0; i < days.Count; i++)
        {
            // The first day counts as a gap of one so the streak starts at one. Days are distinct
            // and sorted, so every later gap is at least one.
            int gap = i == 0 ? 1 : (days[i] - days[i - 1]).Days;
            current = gap == 1 ? current + 1 : 1;
            longestStreak = Math.Max(longestStreak, current);
            // A gap of one day is no break, so the days away are gap minus one. Example: the 1st
            // and then the 31st gives 29.
            if (i > 0) longestBreak = Math.Max(longestBreak, gap - 1);
        }

        return new PlayFacts
        {
            Segments = ordered.Count,
            Games = lifetime.Count,
            TotalMinutes = lifetime.Values.Sum(g => g.Minutes),
            MostGamesInADay = ordered.GroupBy(s => s.Start.Date)
                .Select(g => g.Select(s => s.UniverseId).Distinct().Count()).DefaultIfEmpty(0).Max(),
            LongestSittingMinutes = longestSitting,
            LongestStreakDays = longestStreak,
            BestWeekendMinutes = ordered
                .Where(s => s.Start.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday)
                .GroupBy(s => s.Start.Date.AddDays(s.Start.DayOfWeek == DayOfWeek.Sunday ? -1 : 0))
                .Select(g => g.Sum(s => s.Minutes)).DefaultIfEmpty(0).Max(),
            LongestBreakDays = longestBreak,
            PlayedLateNight = ordered.Any(s => InHours(s, 2, 5)),
            PlayedEarlyMorning = ordered.Any(s => s.Start.Hour is >= 5 and < 7),
            Dates = days.Select(d => (d.Month, d.Day)).ToHashSet(),
            SignedIn = RobloxAccount.Current is not null,
            UsedLibrary = ModLibrary.Installed().Count > 0
        };
    }

    // Whether a session overlapped a time of day - so a session over midnight counts.
    internal static bool InHours(PlaySegment s, int fromHour, int toHour)
    {
        var start = s.Start; var end = s.Start.AddMinutes(s.Minutes);
        // Each calendar day the session touches is tried, so a session running from 23:00 to 03:00
        // is also checked against the window on the next day.
        for (var d = start.Date; d <= end.Date; d = d.AddDays(1))
            if (start < d.AddHours(toHour) && end > d.AddHours(fromHour)) return true;
        return false;
    }
}

/*
    The full list of secrets.

    Every condition is a number going up over time, so each one is worked out from the play
    history instead of being recorded again. An achievement earned that way can never be lost - a
    day falling off the end of the history cannot take the streak with it.

    The one produced by hand - Designer - has no condition here, and is unlocked with
    Achievements.Unlock when you do the thing.
*/
public static class Achievements
{
    public static readonly IReadOnlyList<Achievement> All = new[]
    {
        new Achievement("first-steps", "First Steps", "Play your first game with Branetor", "▶", Rarity.Common,
            f => Flag(f.Segments > 0)),
        new Achievement("verified", "Verified", "Sign in with your Roblox account", "✔", Rarity.Common,
            f => Flag(f.SignedIn)),
        new Achievement("modded", "Modded", "Install a mod from the library", "⚙", Rarity.Common,
            f => Flag(f.UsedLibrary)),
        new Achievement("designer", "Designer", "Make your own crosshair", "✎", Rarity.Common, null),
        new Achievement("early-bird", "Early Bird", "Start a game between 5 and 7 am", "☀", Rarity.Common,
            f => Flag(f.PlayedEarlyMorning)),

        new Achievement("night-owl", "Night Owl", "Play between 2 and 5 am", "☾", Rarity.Rare,
            f => Flag(f.PlayedLateNight)),
        new Achievement("explorer", "Explorer", "Play 25 different games", "✈", Rarity.Rare,
            f => (f.Games, 25)),
        new Achievement("hopper", "Game Hopper", "Play 10 different games in one day", "⇄", Rarity.Rare,
            f => (f.MostGamesInADay, 10)),
        new Achievement("marathon", "Marathon", "Play for 3 hours in one sitting", "⌛", Rarity.Rare,
            f => (f.LongestSittingMinutes / 60.0, 3)),
        new Achievement("loyal", "Loyal", "Play 7 days in a row", "♥", Rarity.Rare,
            f => (f.LongestStreakDays, 7)),
        new Achievement("weekend", "Weekend Warrior", "Play 10 hours in one weekend", "⚔", Rarity.Rare,
            f => (f.BestWeekendMinutes / 60.0, 10)),
        new Achievement("comeback", "Comeback", "Come back after 30 days away", "⟲", Rarity.Rare,
            f => Flag(f.LongestBreakDays >= 30)),
        new Achievement("new-year", "New Year, Same Me", "Play on 1 January", "✺", Rarity.Rare,
            f => Flag(f.Dates.Contains((1, 1)))),
        new Achievement("halloween", "Trick or Treat", "Play on Halloween", "☠", Rarity.Rare,
            f => Flag(f.Dates.Contains((10, 31)))),
        new Achievement("christmas", "Holiday Spirit", "Play on Christmas Day", "❄", Rarity.Rare,
            f => Flag(f.Dates.Contains((12, 25)))),

        new Achievement("globetrotter", "Globetrotter", "Play 100 different games", "◉", Rarity.Epic,
            f => (f.Games, 100)),
        new Achievement("ultramarathon", "Ultramarathon", "Play for 8 hours in one sitting", "⚡", Rarity.Epic,
            f => (f.LongestSittingMinutes / 60.0, 8)),
        new Achievement("century", "Century", "Play 100 hours in total", "★", Rarity.Epic,
            f => (f.TotalMinutes / 60.0, 100)),
        new Achievement("unbreakable", "Unbreakable", "Play 30 days in a row", "♾", Rarity.Legendary,
            f => (f.LongestStreakDays, 30)),
        new Achievement("thousand", "Thousand Club", "Play 1,000 hours in total", "✪", Rarity.Legendary,
            f => (f.TotalMinutes / 60.0, 1000)),
    };

    /// <summary>
    /// A yes-or-no condition becomes progress of zero or one out of one.
    /// </summary>
    private static (double, double) Flag(bool done) => (done ? 1 : 0, 1);

    public static Achievement? Find(string id) => All.FirstOrDefault(a => a.Id == id);

    private static string FilePath =>
        Path.Combine(AppSettings.DataFolder, "achievements.json");

    public static event Action<IReadOnlyList<Achievement>>? Unlocked;

    /// <summary>
    /// When nothing is loaded, an empty set is used, so nothing counts as saved.
    /// </summary>
    private static Dictionary<string, DateTime> Saved() =>
        JsonStore.Load<Dictionary<string, DateTime>>(FilePath) ?? new Dictionary<string, DateTime>();

    // Every achievement with its progress. Ticked ones show the day they were earned; with the
    // developer badge on, every one counts as unlocked.
    public static List<AchievementStatus> Status()
    {
        // Status reads the file and rebuilds the facts each time it is called.
        var saved = Saved();
        var facts = PlayFacts.From(Playtime.Load(), Playtime.Lifetime());
        bool dev = Titles.IsDeveloper;

        return All.Select(a =>
        {
            // Achievements with no condition report one of one once saved and nothing before, so
            // they read as done or not done.
            var (have, need) = a.Check?.Invoke(facts) ?? (saved.ContainsKey(a.Id) ? 1 : 0, 1);
            bool unlocked = dev || saved.ContainsKey(a.Id) || have >= need;
            // Unlocked ones report full progress, even when only the developer badge or the saved
            // file unlocks them. The date comes only from the file, so it can be null when
            // unlocked.
            return new AchievementStatus(a, unlocked,
                saved.TryGetValue(a.Id, out var day) ? day : null, unlocked ? need : have, need);
        }).ToList();
    }

    // How many you have got, and how many there are.
    public static (int Unlocked, int Total) Count()
    {
        var list = Status();
        return (list.Count(a => a.Unlocked), list.Count);
    }

    // The lock covers the file too, so the background checks cannot record the same one twice.
    private static readonly object Gate = new();

    /*
        Checks the history and unlocks anything newly reached.

        The first time this runs there is no file, and any that already qualify are banked silently
        rather than fired - a new player does not get "New!" chips for things they earned years
        before this existed.
    */
    public static void CheckForNew()
    {
        List<Achievement> gained;
        lock (Gate)
        {
            // This must be read before anything is saved, since the save below creates the file.
            bool first = !File.Exists(FilePath);
            var saved = Saved();
            var facts = PlayFacts.From(Playtime.Load(), Playtime.Lifetime());

            gained = All.Where(a => !saved.ContainsKey(a.Id) && a.Check is not null &&
                Reached(a.Check(facts))).ToList();

            // When there is no file yet, the save still runs even with nothing gained, so the next
            // run is not treated as the first.
            if (gained.Count == 0 && !first) return;

            // Every entry in one batch gets the same time.
            foreach (var a in gained) saved[a.Id] = DateTime.Now;
            JsonStore.Save(FilePath, saved);

            // The first run banks silently and fires nothing.
            if (first) return;
        }

        // The event is raised outside the lock, so listeners that call back in cannot deadlock on
        // it.
        Log.Info($"Achievements unlocked: {string.Join(", ", gained.Select(a => a.Name))}");
        Unlocked?.Invoke(gained);
    }

    // For the hand-made ones, which no play history can tell us about.
    public static void Unlock(string id)
    {
        var a = Find(id);
        if (a is null) return;
        // Reading, checking and saving happen under one lock, so two callers cannot both save the
        // same id.
        lock (Gate)
        {
            var saved = Saved();
            if (saved.ContainsKey(id)) return;
            saved[id] = DateTime.Now;
            JsonStore.Save(FilePath, saved);
        }
        // The event fires only when the id was not saved before, so a repeated call is quiet.
        Unlocked?.Invoke(new[] { a });
    }

    // The achievements earned within a window - for showing what just happened.
    public static List<Achievement> UnlockedBetween(DateTime from, DateTime to) =>
        Saved().Where(p => p.Value >= from && p.Value < to)
            .Select(p => Find(p.Key)).OfType<Achievement>().ToList();

    private static bool Reached((double Have, double Need) progress) => progress.Have >= progress.Need;
}
