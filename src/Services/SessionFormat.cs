namespace Branetor.Services;

/// <summary>
/// The short texts the Sessions page and the profile advisor show for a session's figures.
/// </summary>
public static class SessionFormat
{
    public static string Percent(double value) => $"{value:0}%";

    public static string Ram(double megabytes) =>
        megabytes >= 1024 ? $"{megabytes / 1024:0.0} GB" : $"{megabytes:0} MB";

    public static string Duration(double minutes) => minutes switch
    {
        < 1 => "under a minute",
        < 60 => $"{minutes:0} min",
        _ => $"{(int)(minutes / 60)}h {(int)(minutes % 60):00}m",
    };

    public static string When(DateTime start)
    {
        if (start.Date == DateTime.Today) return "Today " + start.ToString("HH:mm");
        if (start.Date == DateTime.Today.AddDays(-1)) return "Yesterday " + start.ToString("HH:mm");
        return start.ToString("d MMM, HH:mm");
    }

    public static string Game(SessionRecord record) =>
        record.Games.FirstOrDefault() ?? (record.UniverseIds.Count > 0 ? $"Game {record.UniverseIds[0]}" : "Roblox");

    /// <summary>
    /// The newest session against the average of the ones before it (history is newest first).
    /// </summary>
    public static string Compare(IReadOnlyList<SessionRecord> history)
    {
        if (history.Count < 2) return "Play a few more sessions to compare them.";
        var last = history[0];
        var earlier = history.Skip(1).ToList();
        var cpu = last.AvgCpu - earlier.Average(s => s.AvgCpu);
        var ram = last.AvgRamMb - earlier.Average(s => s.AvgRamMb);
        return $"CPU {Change(cpu, "%")}, RAM {Change(ram, " MB")}, against your average of {earlier.Count} earlier session{(earlier.Count == 1 ? "" : "s")}.";

        static string Change(double delta, string unit) =>
            Math.Abs(delta) < 0.5 ? "about the same" : $"{Math.Abs(delta):0}{unit} {(delta < 0 ? "lower" : "higher")}";
    }
}
