using Branetor.Settings;

namespace Branetor.Services;

/// <summary>
/// The two lines a friend reads under the game on the player's Discord profile, as the Discord
/// settings choose them.
/// </summary>
public static class PresenceText
{
    /// <summary>What the lines say when the game stays unnamed.</summary>
    public const string Playing = "Playing Roblox";
    public const string InGame = "In a game";

    /// <summary>
    /// Line 1 is the game's name and line 2 what the player is up to in it. The player's own
    /// status text, or a game they keep off Discord (all games with DiscordHideGame, or one
    /// picked in DiscordHiddenGames), replaces the name; then Preset is true, so the presence
    /// shows these lines alone, with nothing that names the game (no icon, no links).
    /// </summary>
    public static (string Line1, string Line2, bool Preset) For(GameActivity game, GameDetails? details, AppSettings s)
    {
        var status = s.DiscordCustomStatus.Trim();
        if (status.Length > 0) return (status, Playing, true);

        if (s.DiscordHideGame || s.DiscordHiddenGames.Contains(game.UniverseId)) return (Playing, InGame, true);

        // A failed lookup leaves the game unnamed, but the links to it still work.
        var name = string.IsNullOrWhiteSpace(details?.Name) ? Playing : details.Name;
        return (name, InGame, false);
    }
}
