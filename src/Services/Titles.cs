namespace Branetor.Services;

/// <summary>
/// A flex tier - a little name and a colour for someone's playtime, like a
/// rank. Colors lists stops to blend through left to right; one colour is a
/// solid title, three or more an animated gradient.
/// </summary>
public sealed record PlayTitle(string Name, int Hours, string[] Colors)
{
    /// <summary>
    /// One colour is a solid title; any more count as special.
    /// </summary>
    public bool Special => Colors.Length > 1;
}

/// <summary>
/// Titles earned from playtime, by the hours spent in a game.
/// </summary>
public static class Titles
{
    /// <summary>
    /// The ladder is ordered by rising hours; For and Next rely on that order to pick the last one
    /// reached and the first one not yet reached.
    /// </summary>
    public static readonly IReadOnlyList<PlayTitle> Ladder =
    [
        new("Regular",    20,   ["#B4BECB"]),
        new("Dedicated",  40,   ["#4ADE80"]),
        new("Veteran",    60,   ["#60A5FA"]),
        new("Devoted",    80,   ["#C084FC"]),
        new("Timewalker", 100,  ["#38BDF8", "#A78BFA", "#FACC15"]),
        new("Eternal",    250,  ["#FB7185", "#F97316", "#FDE047"]),
        new("Mythic",     500,  ["#F472B6", "#A855F7", "#3B82F6"]),
        new("Ascended",   1000, ["#FF2E88", "#FFE000", "#6BFF1F", "#00E5FF", "#E03BFF"]),
    ];

    /// <summary>
    /// The developer's Roblox account - reaches the top tier no matter how
    /// few minutes the ledger shows.
    /// </summary>
    public const long DeveloperUserId = 7473617;
    /// <summary>
    /// Null when no account is signed in, which compares unequal, so there is no developer override
    /// then.
    /// </summary>
    public static bool IsDeveloper => RobloxAccount.Current?.UserId == DeveloperUserId;

    /// <summary>Every game you've played, most-time first, with its tier. Games
    /// without a tier yet are left out.</summary>
    public static List<(long GameId, string Name, double Minutes, PlayTitle? Title)> Earned() =>
        Playtime.Lifetime()
            .Select(g => (GameId: g.Key, g.Value.Name, g.Value.Minutes,
                          Title: ForPlayer(g.Value.Minutes)))
            .Where(g => g.Title != null)
            .Select(g => (g.GameId, g.Name, g.Minutes, g.Title))
            .OrderByDescending(g => g.Minutes)
            .ToList();

    /// <summary>The title for a chosen game's own lifetime minutes, or none.</summary>
    public static (PlayTitle? Title, double Minutes) ForGame(
        long universeId, Dictionary<long, (string Name, double Minutes)>? lifetime = null)
    {
        // An unplayed game gives the default entry with 0 minutes, and that is reported as no
        // title.
        double minutes = (lifetime ?? Playtime.Lifetime()).GetValueOrDefault(universeId).Minutes;
        return (minutes > 0 ? ForPlayer(minutes) : null, minutes);
    }

    public static PlayTitle? ForPlayer(double minutes) =>
        IsDeveloper ? Ladder[^1] : For(minutes);

    public static PlayTitle? For(double minutes) =>
        Ladder.LastOrDefault(t => minutes >= t.Hours * 60);

    public static PlayTitle? Next(double minutes) =>
        Ladder.FirstOrDefault(t => minutes < t.Hours * 60);

    /// <summary>
    /// The title shown next to your name: your best tier from the ledger.
    /// </summary>
    public static PlayTitle? Best() =>
        IsDeveloper ? Ladder[^1] : Earned().FirstOrDefault().Title;

    /// <summary>Whether a tier has been reached with the given minutes.</summary>
    public static bool Unlocked(PlayTitle title, double bestMinutes) =>
        IsDeveloper || bestMinutes >= title.Hours * 60;

    /// <summary>Titles show when turned on in settings and an account is signed in.</summary>
    public static bool Showing(Settings.AppSettings s) =>
        s.ShowFlexes && RobloxAccount.Current != null;

    /// <summary>
    /// Hours are truncated, so 119 minutes shows as 1h.
    /// </summary>
    public static string Describe(PlayTitle title, double minutes) =>
        $"{title.Name} · {(int)(minutes / 60)}h";
}
