namespace Branetor.Services;

/// <summary>One calendar period, a whole month or a whole year.</summary>
public sealed record WrappedPeriod(string Label, DateTime From, DateTime To, bool IsYear)
{
    /// <summary>The month or year immediately before, for "%" against last month or year.</summary>
    public WrappedPeriod Previous() => IsYear
        ? new WrappedPeriod((From.Year - 1).ToString(), From.AddYears(-1), From, true)
        : new WrappedPeriod(From.AddMonths(-1).ToString("MMMM"), From.AddMonths(-1), From, false);
}

/// <summary>Play-time figures for one period.</summary>
public sealed class WrappedStats
{
    /// <summary>
    /// Previous() builds the period before this one, ending at this period's From. A month starting
    /// on the 1st gives the month before, from its 1st up to that same day.
    /// </summary>
    public required WrappedPeriod Period { get; init; }

    public double TotalMinutes { get; init; }
    /// <summary>Minutes played in the period before <see cref="Period"/>, for the "% vs last" line.</summary>
    public double PreviousMinutes { get; init; }
    /// <summary>
    /// DaysPlayed is never more than DaysInPeriod, which is the divisor for a share of days played.
    /// </summary>
    public int DaysPlayed { get; init; }
    public int DaysInPeriod { get; init; }
    public int Games { get; init; }

    /// <summary>Games whose first ever play falls inside the period.</summary>
    public int NewGames { get; init; }

    /// <summary>The longest unbroken sitting, in minutes, and what it was played in.</summary>
    public double LongestSittingMinutes { get; init; }
    public string? LongestSittingGame { get; init; }

    /// <summary>
    /// Null when there is no play to pick a favourite day from.
    /// </summary>
    public DayOfWeek? FavouriteDay { get; init; }

    /// <summary>Most played first.</summary>
    public List<GameTime> TopGames { get; init; } = [];

    public string Vibe { get; init; } = "";
    public string VibeLine { get; init; } = "";

    /// <summary>Titles earned in the period and what earned them.</summary>
    public List<(PlayTitle Title, string Reason)> TitlesEarned { get; init; } = [];

    /// <summary>Achievements unlocked in the period.</summary>
    public List<Achievement> AchievementsUnlocked { get; init; } = [];

    /// <summary>
    /// Under one minute counts as empty, so 0.5 minutes of play shows as no activity.
    /// </summary>
    public bool Empty => TotalMinutes < 1;
}
