using Branetor.Settings;

namespace Branetor.Services;

/// <summary>
/// What the player shows off beside their name (Home, share cards, Wrapped, Discord): the banner,
/// the featured badge and title, and the picked achievements. ShowcaseWindow edits the choices in
/// AppSettings; this reads them back.
/// </summary>
public static class Showcase
{
    /// <summary>How many achievements can be picked: more with Plus.</summary>
    public static int MaxAchievements => Plus.ShowcaseSlots;

    /// <summary>The banners to pick from; the ids are what AppSettings.ShowcaseBanner stores.</summary>
    public static IReadOnlyList<Banner> Banners { get; } =
    [
        new("none", "None", [], false),
        new("t1", "Aurora", ["#22D3EE", "#34D399", "#A78BFA"], false),
        new("t2", "Rarity waveform", ["#FFD36B", "#FF4FD8", "#7C3AED", "#38BDF8"], true),
    ];

    /// <summary>The chosen banner, or null for none (or a Plus banner once Plus has run out).</summary>
    public static Banner? Banner =>
        Banners.FirstOrDefault(b => b.Id == AppSettings.Current.ShowcaseBanner && b.Colors.Length > 0 && (!b.Plus || Plus.Active));

    /// <summary>The signed-in account's badges, the featured one first.</summary>
    public static IEnumerable<SoulBadge> Badges() =>
        Services.Badges.Mine().OrderBy(b => b.Id == AppSettings.Current.ShowcaseBadge ? 0 : 1);

    /// <summary>
    /// The featured title and the game it was earned in: the chosen game while it still holds a
    /// title, otherwise the best one. The developer's title has no game when nothing is played yet.
    /// </summary>
    public static (PlayTitle Title, string? Game)? Title()
    {
        var earned = Titles.Earned();
        var pick = earned.FirstOrDefault(e => e.GameId == AppSettings.Current.ShowcaseTitleGame);
        if (pick.Title is null && earned.Count > 0) pick = earned[0];
        if (pick.Title is { } title) return (title, pick.Name);
        return Titles.Best() is { } best ? (best, null) : null;
    }
}
