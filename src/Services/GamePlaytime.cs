namespace Branetor.Services;

/// <summary>One watched play session: the title Branetor knew on join, when it started, and what it measured.</summary>
public sealed class PlaySegment
{
    public long UniverseId { get; set; }
    public string Name { get; set; } = "";
    public DateTime Start { get; set; }
    /// <summary>
    /// Measured length of this session, which Longest and the weekly totals are built from.
    /// </summary>
    public double Minutes { get; set; }
}

/// <summary>A game by name with its total playtime in <see cref="Minutes"/>.</summary>
public sealed record GameTime(string Name, double Minutes);

/// <summary>Playtime figures computed from Branetor's own log.</summary>
public sealed class PlaytimeStats
{
    public double ThisWeekMinutes { get; init; }
    public double LastWeekMinutes { get; init; }
    public double TotalMinutes { get; init; }
    public List<GameTime> TopThisWeek { get; init; } = [];
    public List<GameTime> TopAllTime { get; init; } = [];
    /// <summary>Minutes played per day for the trailing week; index 6 is today.</summary>
    public double[] LastSevenDays { get; init; } = new double[7];
    public PlaySegment? Longest { get; init; }

    /// <summary>No plays watched at all yet.</summary>
    public bool Empty => TotalMinutes <= 0;
}
