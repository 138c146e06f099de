using System.IO;
using System.Runtime.Versioning;
using System.Text;
using System.Text.RegularExpressions;

namespace Branetor.Services;

/// <summary>Desktop shortcuts that start directly in a Roblox experience.</summary>
public static class GameShortcuts
{
    /// <summary>Shortcut icons, cached so recreating a shortcut doesn't re-download the game's icon.</summary>
    public static string IconsFolder => Path.Combine(Settings.AppSettings.DataFolder, "Shortcuts");

    [SupportedOSPlatform("windows")]
    public static Task<string?> CreateOnDesktopAsync(RecentGame game, CancellationToken ct = default) =>
        CreateAsync(game.Name, game.LaunchLink, game.UniverseId, $"Play {game.Name} with Branetor", ct);

    /// <summary>Creates "&lt;name&gt;.lnk" on the Desktop and returns its path.</summary>
    [SupportedOSPlatform("windows")]
    public static async Task<string?> CreateAsync(string name, string link, long universeId, string description,
        CancellationToken ct = default)
    {
        Directory.CreateDirectory(IconsFolder);

        string? icon = null;
        if (universeId > 0)
            try
            {
                var png = await RobloxApi.GameIconPngAsync(universeId, ct);
                if (png is not null)
                {
                    icon = Path.Combine(IconsFolder, $"{universeId}.ico");
                    await File.WriteAllBytesAsync(icon, Ico.FromPng(png), ct);
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                Log.Warn($"Shortcut icon for {name} unavailable: {ex.Message}");
                // Any failure, including a bad PNG rejected by Ico, falls back to no custom icon;
                // only cancellation propagates.
                icon = null;   // the generic protocol icon remains
            }

        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
            SafeFileName(name) + ".lnk");
        // The shortcut launches Branetor with the game link as its argument; an existing file of
        // the same name is overwritten by path.
        SelfInstaller.WriteShortcut(path, SelfInstaller.ShortcutTarget, link, icon, description);
        Log.Info($"Desktop shortcut created for {name}");
        return path;
    }

    /// <summary>
    /// A Windows-legal file name for a game's title. Titles routinely carry emoji and symbols that make a .lnk
    /// invisible on the Desktop, plus the forbidden <c>\ / : * ? " &lt; &gt; |</c> characters.
    /// </summary>
    public static string SafeFileName(string name)
    {
        var forbidden = Path.GetInvalidFileNameChars().Concat(@"<>:""/\|?*").ToHashSet();
        var sb = new StringBuilder();
        foreach (var rune in name.EnumerateRunes())
        {
            var category = Rune.GetUnicodeCategory(rune);
            // Forbidden characters are only tested for BMP runes, since surrogate pairs can't
            // match a single char.
            var blank = (rune.IsBmp && forbidden.Contains((char)rune.Value))
                        || Rune.IsControl(rune)
                        || category == System.Globalization.UnicodeCategory.Format
                        || category is System.Globalization.UnicodeCategory.ModifierSymbol or System.Globalization.UnicodeCategory.OtherSymbol
                        || rune.Value is >= 0xFE0E and <= 0xFE0F;   // variation selectors (text/emoji presentation)
            // Blanked characters become spaces, collapsed below, so words either side stay
            // separated.
            sb.Append(blank ? ' ' : rune.ToString());
        }

        var cleaned = Regex.Replace(sb.ToString(), @"\s+", " ");
        cleaned = Regex.Replace(cleaned, @"([\[(])\s+", "$1");   // "[ In Big 6.0 ]" → "[In Big 6.0]"
        cleaned = Regex.Replace(cleaned, @"\s+([\])])", "$1");
        cleaned = Regex.Replace(cleaned, @"[\[(]\s*[\])]", "");  // emptied brackets
        cleaned = Regex.Replace(cleaned, @"\s+", " ").Trim().TrimEnd('.', ' ');   // trailing dot is invalid on Windows
        // 60 characters keeps the Desktop path short; trimming again drops a space left at the
        // cut.
        if (cleaned.Length > 60) cleaned = cleaned[..60].Trim();
        // A title made only of symbols falls back to a fixed name instead of ".lnk".
        return cleaned.Length == 0 ? "Roblox game" : cleaned;
    }
}
