namespace Branetor.Services;

/// <summary>
/// Spotify-Wrapped-style recap of play time, built from the local playtime
/// log. Entirely local — nothing leaves the computer.
/// </summary>
public static class Wrapped
{
    /// <summary>A calendar month.</summary>
    public static WrappedPeriod Month(DateTime anyDay)
    {
        var start = new DateTime(anyDay.Year, anyDay.Month, 1);
        return new WrappedPeriod($"{start:MMMM yyyy}", start, start.AddMonths(1), false);
    }

    /// <summary>A calendar year.</summary>
    public static WrappedPeriod Year(int year) =>
        new($"{year}", new DateTime(year, 1, 1), new DateTime(year + 1, 1, 1), true);

    /// <summary>The periods worth offering from the current date.</summary>
    public static List<WrappedPeriod> Choices(DateTime now)
    {
        var list = new List<WrappedPeriod> { Month(now), Month(now.AddMonths(-1)), Year(now.Year) };

        // Last year is offered only when the log holds sessions from it.
        if (Playtime.Load().Any(s => s.Start.Year == now.Year - 1))
            list.Add(Year(now.Year - 1));

        return list;
    }

    /// <summary>Builds the whole recap for a period.</summary>
    public static WrappedStats Compute(WrappedPeriod period)
    {
        var all = Playtime.Load().OrderBy(s => s.Start).ToList();
        // A session belongs to the period its start falls in, and all its minutes count there even
        // if it runs past To.
        var inPeriod = all.Where(s => s.Start >= period.From && s.Start < period.To).ToList();

        // Games already seen before this period, so "new games" counts first tastes only.
        var before = all.Where(s => s.Start < period.From).ToList();
        var previous = period.Previous();

        var topGames = inPeriod
            .GroupBy(s => s.UniverseId)
            .Select(g => new GameTime(g.Last().Name, g.Sum(s => s.Minutes)))
            .OrderByDescending(g => g.Minutes)
            .Take(5)
            .ToList();

        // Longest sitting: consecutive plays with breaks under three minutes,
        // read in time order so a sitting that crosses midnight still counts as one.
        double bestSitting = 0, current = 0;
        string? bestGame = null, currentGame = null;
        DateTime prevEnd = DateTime.MinValue;
        foreach (var s in inPeriod)
        {
            // prevEnd starts at DateTime.MinValue, so the first session never connects. A gap of
            // exactly three minutes still joins the sitting.
            var connected = s.Start <= prevEnd.AddMinutes(3);
            current = connected ? current + s.Minutes : s.Minutes;
            // The sitting is credited to the game that opened it, even if later sessions in it
            // were other games.
            if (!connected) currentGame = s.Name;
            prevEnd = s.Start.AddMinutes(s.Minutes);
            // The strict > means that on a tie the earlier sitting keeps the record.
            if (current > bestSitting) { bestSitting = current; bestGame = currentGame; }
        }

        // Vibe — which part of the day you play.
        var byHour = new double[5]; // night, morning, afternoon, evening, late
        foreach (var s in inPeriod)
        {
            var h = s.Start.Hour;
            // Hours 0–4 are night, 5–11 morning, 12–16 afternoon, 17–21 evening and 22–23 late.
            var slot = h < 5 ? 0 : h < 12 ? 1 : h < 17 ? 2 : h < 22 ? 3 : 4;
            byHour[slot] += s.Minutes;
        }
        // IndexOf takes the first maximum, so ties go to the earlier slot. With no sessions every
        // slot is zero, which gives slot 0.
        var peak = Array.IndexOf(byHour, byHour.Max());
        var (vibe, vibeLine) = peak switch
        {
            0 => ("Night Owl", "Most of your play was after midnight."),
            1 => ("Early Bird", "You did most of your playing in the morning."),
            2 => ("Afternoon Grinder", "Afternoons were your time."),
            3 => ("Evening Player", "You mostly played in the evening."),
            _ => ("Late Nighter", "Most of your play was after 10 pm.")
        };

        // Titles earned by hitting a new milestone this period.
        var titlesEarned = new List<(PlayTitle Title, string Reason)>();
        foreach (var game in inPeriod.GroupBy(s => s.UniverseId))
        {
            var priorTime = before.Where(s => s.UniverseId == game.Key).Sum(s => s.Minutes);
            var total = priorTime + game.Sum(s => s.Minutes);
            var priorTitle = Titles.For(priorTime);
            var after = Titles.For(total);
            // A title is reported only when the total crosses into a different tier during this
            // period. A tier already held from earlier play is skipped.
            if (after is not null && after != priorTitle)
                titlesEarned.Add((after, game.Last().Name));
        }

        var seenBefore = before.Select(s => s.UniverseId).ToHashSet();

        return new WrappedStats
        {
            Period = period,
            TotalMinutes = inPeriod.Sum(s => s.Minutes),
            PreviousMinutes = all.Where(s => s.Start >= previous.From && s.Start < previous.To).Sum(s => s.Minutes),
            DaysPlayed = inPeriod.Select(s => s.Start.Date).Distinct().Count(),
            DaysInPeriod = Math.Max(1, (int)(Min(period.To, DateTime.Today.AddDays(1)) - period.From).TotalDays),
            Games = inPeriod.Select(s => s.UniverseId).Distinct().Count(),
            NewGames = inPeriod.Select(s => s.UniverseId).Distinct().Count(id => !seenBefore.Contains(id)),
            TopGames = topGames,
            LongestSittingMinutes = bestSitting,
            LongestSittingGame = bestGame,
            FavouriteDay = inPeriod.Count == 0 ? null
                : inPeriod.GroupBy(s => s.Start.DayOfWeek).OrderByDescending(g => g.Sum(s => s.Minutes)).First().Key,
            Vibe = vibe,
            VibeLine = vibeLine,
            TitlesEarned = titlesEarned.OrderByDescending(t => t.Title.Hours).ToList(),
            AchievementsUnlocked = Achievements.UnlockedBetween(period.From, period.To)
        };
    }

    private static DateTime Min(DateTime a, DateTime b) => a < b ? a : b;

    /// <summary>
    /// Fires a toast once a month closes, pointing at the new Wrapped.
    /// </summary>
    public static void NotifyIfReady()
    {
        try
        {
            var now = DateTime.Now;
            // Notices only go out in the first week of a month, once per closed month, keyed by
            // "yyyy-MM".
            if (now.Day > 7) return; // give each month about a week to announce itself

            var period = Month(now.AddMonths(-1));
            var key = period.From.ToString("yyyy-MM");
            var settings = Branetor.Settings.AppSettings.Current;
            if (settings.LastWrappedNotice == key) return;
            // The notice is saved before Compute, so a month that throws or has under an hour of
            // play is never checked again.
            settings.LastWrappedNotice = key;
            Branetor.Settings.AppSettings.Save();

            var stats = Compute(period);
            if (stats.TotalMinutes < 60) return;

            ToastWindow.Show("Branetor Wrapped",
                $"Your {period.From:MMMM} Wrapped is ready",
                $"{Playtime.Hours(stats.TotalMinutes)} played · Sessions → Wrapped",
                icon: "\uE734");
        }
        catch (Exception ex)
        {
            Log.Warn("Wrapped notice skipped: " + ex.Message);
        }
    }
}
