using Branetor.Settings;

namespace Branetor.Services;

/// <summary>
/// How long people actually play, from the closed sessions <see cref="SessionHistory"/> keeps.
/// </summary>
public static class Playtime
{
    /// <summary>
    /// Raised after a segment is saved, outside the lock, so handlers can call back into this class
    /// without waiting on it.
    /// </summary>
    public static event Action? Changed;

    // Big enough to hold all-time totals on a busy account, small enough that reading and
    // rewriting the file whenever a session ends stays imperceptible.
    private const int Keep = 3000;

    // Sessions shorter than this measure the launcher window, not actual play.
    private const double MinMinutes = 0.5;

    // Clamp a single session to 12 hours, so a crash that skips the close can't record days.
    private const double MaxMinutes = 12 * 60;

    /// <summary>
    /// One lock for the log and the carried file, so a trim and its carried-over minutes are
    /// written together.
    /// </summary>
    private static readonly object Gate = new();

    private static string FilePath => Path.Combine(AppSettings.DataFolder, "playtime.json");

    // Minutes from segments already trimmed to make room for new ones. Without this, rolling
    // off the oldest log entries would silently delete a game's all-time hours.
    private static string CarriedPath => Path.Combine(AppSettings.DataFolder, "playtime-carried.json");

    /// <summary>
    /// Returns a fresh list read from disk each call; callers may change it and save it back.
    /// </summary>
    public static List<PlaySegment> Load()
    {
        lock (Gate)
        {
            // A null result means the file is absent or unreadable, so the log gets rebuilt from
            // session history and saved over it.
            var saved = JsonStore.Load<List<PlaySegment>>(FilePath);
            if (saved is not null)
            {
                return saved;
            }

            // First read on a machine that had sessions before this existed: backfill from
            // the log so the existing hours aren't lost.
            var backfilled = SessionHistory.Load()
                .Where(s => s.UniverseIds.Count == 1 && s.Minutes is >= MinMinutes and <= MaxMinutes)
                .Select(s => new PlaySegment { UniverseId = s.UniverseIds[0], Name = s.Games.FirstOrDefault() ?? $"Game {s.UniverseIds[0]}", Start = s.Start, Minutes = s.Minutes })
                .OrderBy(s => s.Start)
                .ToList();
            JsonStore.Save(FilePath, backfilled);
            return backfilled;
        }
    }

    /// <summary>
    /// Segments with no positive id or under half a minute are dropped without raising Changed.
    /// </summary>
    public static void Add(PlaySegment segment)
    {
        if (segment.UniverseId <= 0 || segment.Minutes < MinMinutes)
        {
            return;
        }

        // Clamped before saving, so a 900-minute segment is stored as 720.
        segment.Minutes = Math.Min(segment.Minutes, MaxMinutes);
        lock (Gate)
        {
            // Load takes the same lock again; this works because Monitor locks are re-entrant on
            // one thread.
            var segments = Load();
            segments.Add(segment);
            if (segments.Count > Keep)
            {
                // Trimmed minutes are added to the carried totals before the log is cut. With 3001
                // segments, the oldest one's minutes move to the carried totals and 3000 stay in
                // the log.
                var carried = JsonStore.Load<Dictionary<long, double>>(CarriedPath) ?? new Dictionary<long, double>();
                foreach (var old in segments.Take(segments.Count - Keep))
                {
                    // Carried totals keep only minutes per id; the names of trimmed segments are
                    // lost.
                    carried[old.UniverseId] = carried.GetValueOrDefault(old.UniverseId) + old.Minutes;
                }

                JsonStore.Save(CarriedPath, carried);
                segments.RemoveRange(0, segments.Count - Keep);
            }

            JsonStore.Save(FilePath, segments);
        }

        Changed?.Invoke();
    }

    /// <summary>All-time minutes per game, including whatever was trimmed back out of the log.</summary>
    public static Dictionary<long, (string Name, double Minutes)> Lifetime()
    {
        lock (Gate)
        {
            // Carried entries start with a placeholder name; a segment still in the log replaces
            // it.
            var totals = new Dictionary<long, (string Name, double Minutes)>();
            var carried = JsonStore.Load<Dictionary<long, double>>(CarriedPath) ?? new Dictionary<long, double>();
            foreach (var (id, minutes) in carried)
            {
                totals[id] = ($"Game {id}", minutes);
            }

            // Oldest first, so the newest segment with a non-empty name sets the name.
            foreach (var s in Load().OrderBy(x => x.Start))
            {
                var existing = totals.GetValueOrDefault(s.UniverseId);
                // An empty name keeps the earlier name, or "Game {id}" if there is none yet.
                totals[s.UniverseId] = (s.Name is not "" ? s.Name : existing.Name ?? $"Game {s.UniverseId}", existing.Minutes + s.Minutes);
            }

            return totals;
        }
    }

    public static void Rename(long universeId, string name)
    {
        lock (Gate)
        {
            var segments = Load();
            var changed = false;
            foreach (var s in segments.Where(s => s.UniverseId == universeId && s.Name != name))
            {
                s.Name = name;
                changed = true;
            }

            if (changed)
            {
                JsonStore.Save(FilePath, segments);
            }
        }
    }

    public static PlaytimeStats Compute(IReadOnlyList<PlaySegment> segments, DateTime now)
    {
        // Monday of the current week; LastSevenDays[6] is today and [0] is six days ago.
        var today = now.Date;
        // DayOfWeek counts Sunday as 0; shifting by 6 mod 7 makes Monday 0 and Sunday 6.
        var daysSinceMonday = ((int)today.DayOfWeek + 6) % 7;
        var weekStart = today.AddDays(-daysSinceMonday);
        var lastWeekStart = weekStart.AddDays(-7);

        var week = new double[7];
        foreach (var s in segments)
        {
            // Whole calendar days between dates, not elapsed time; a session that starts late last
            // night counts as yesterday. Future starts give a negative count and are skipped.
            var daysAgo = (today - s.Start.Date).Days;
            if (daysAgo is >= 0 and < 7)
            {
                week[6 - daysAgo] += s.Minutes;
            }
        }

        // This week runs from Monday at midnight to now. It is not the same range as
        // LastSevenDays, which covers the last seven days.
        var thisWeek = segments.Where(s => s.Start >= weekStart).ToList();
        return new PlaytimeStats
        {
            ThisWeekMinutes = thisWeek.Sum(s => s.Minutes),
            LastWeekMinutes = segments.Where(s => s.Start >= lastWeekStart && s.Start < weekStart).Sum(s => s.Minutes),
            TotalMinutes = segments.Sum(s => s.Minutes),
            LastSevenDays = week,
            TopThisWeek = Top(thisWeek),
            TopAllTime = Top(segments),
            Longest = segments.MaxBy(s => s.Minutes),
        };

        // Each game is listed under the name from its latest segment, limited to the top five by
        // minutes.
        static List<GameTime> Top(IEnumerable<PlaySegment> source) => source
            .GroupBy(s => s.UniverseId)
            .Select(g => new GameTime(g.OrderByDescending(s => s.Start).First().Name, g.Sum(s => s.Minutes)))
            .OrderByDescending(g => g.Minutes)
            .Take(5)
            .ToList();
    }

    /// <summary>"4h 12m" / "38m" -- never a bare fraction of an hour.</summary>
    public static string Hours(double minutes) => minutes < 1 ? "0m"
        : minutes < 60 ? $"{minutes:0}m"
        : $"{(int)(minutes / 60)}h {(int)(minutes % 60):00}m";
}
