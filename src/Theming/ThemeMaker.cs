using System;
using System.Linq;
using System.Text;
using System.Windows.Media;
using Branetor.Services;
using Branetor.Settings;

namespace Branetor.Theming;

/// A palette you build yourself — the details a preset fills in for you.
public sealed class ThemeDesign
{
    public string Name { get; set; } = "My theme";
    public string Background { get; set; } = "#15121D";
    public string Surface { get; set; } = "#201C2B";
    public string Text { get; set; } = "#F3F0F8";
    public string Accent { get; set; } = "#8B6CFF";
    public string? Accent2 { get; set; }

    public ThemeDesign Copy() => (ThemeDesign)MemberwiseClone();
}

/// The theme maker: unlocked after 100 hours of play, or by an early-access badge.
public static class ThemeMaker
{
    public const string Id = "made";
    public const double HoursNeeded = 100;

    /// <summary>
    /// This is the sum of minutes across every entry in lifetime playtime, turned into hours.
    /// </summary>
    public static double HoursPlayed =>
        Playtime.Lifetime().Values.Sum(g => g.Minutes) / 60;

    /// <summary>
    /// An early-access mark unlocks the maker whatever the playtime is.
    /// </summary>
    public static bool Unlocked => EarlyAccess is not null || HoursPlayed >= HoursNeeded;

    /// The early-access mark that unlocks the maker: Dev, Tester or Beta; null if none.
    public static string? EarlyAccess
    {
        get
        {
            // The developer check comes before badges, so a developer who also holds a badge
            // reports "Dev".
            if (Titles.IsDeveloper) return "Dev";
            var mine = Badges.Mine();
            if (mine.Contains(Badges.Tester)) return "Tester";
            if (mine.Contains(Badges.Beta)) return "Beta";
            return null;
        }
    }

    /// The self-made theme while the maker is unlocked; `null` otherwise or not yet made.
    public static ThemePreset? Saved()
    {
        // A saved design stays stored but is not applied once the maker reports locked.
        if (!Unlocked || AppSettings.Current.MadeTheme is not { } design) return null;
        return Build(design);
    }

    /// A design built into a live theme. With a second accent colour, the accent
    /// cycles between the two.
    public static ThemePreset Build(ThemeDesign design)
    {
        // A field that fails to parse falls back to the matching default colour, so a bad field
        // never stops a theme from being built.
        var background = Parse(design.Background, "#15121D");
        var surface = Parse(design.Surface, "#201C2B");
        var text = Parse(design.Text, "#F3F0F8");
        var accent = Parse(design.Accent, "#8B6CFF");
        // The button's own label: dark on a pale button, white on a deep one.
        var onAccent = ColorText.PrefersDarkText(accent.R, accent.G, accent.B)
            ? Color.FromRgb(0x11, 0x11, 0x14)
            : Colors.White;
        // There is a cycle only when the second accent parses. An empty or invalid Accent2 leaves
        // the accent static.
        var cycle = ColorText.Parse(design.Accent2) is { } second
            ? new[] { accent, Color.FromRgb(second.r, second.g, second.b) }
            : null;

        // Derived shades are blends, not stored colours. For example, SurfaceHover is 7% of the
        // way from surface to text; with the defaults, red goes 32 to 243, giving 32 + 211 × 0.07
        // = 46.77, rounded to 47.
        return new ThemePreset(
            Id: Id,
            Name: string.IsNullOrWhiteSpace(design.Name) ? "My theme" : design.Name.Trim(),
            Description: "Made in the theme maker",
            Background: background,
            Surface: surface,
            SurfaceHover: Mix(surface, text, 0.07),
            Border: Mix(surface, text, 0.13),
            Text: text,
            TextMuted: Mix(text, background, 0.42),
            Accent: accent,
            OnAccent: onAccent,
            AccentCycle: cycle,
            CycleSeconds: 8,
            CycleBounce: true);
    }

    /// Short text for sharing: `SOUL-` then a format version, the name, background,
    /// surface, text, accent (and accent 2, when there is one) packed into base64url.
    private const string CodePrefix = "SOUL-";

    public static string ToCode(ThemeDesign design)
    {
        // Name after the version, no character in it that could split a colour's field, and
        // capped — a code is meant to paste into chat.
        var payload = string.Join("|",
            "1", Clean(design.Name), design.Background, design.Surface, design.Text, design.Accent, design.Accent2 ?? "");
        var bytes = Encoding.UTF8.GetBytes(payload);
        // Padding is dropped and '+' and '/' are swapped for '-' and '_', so the code survives
        // chat and URLs.
        var base64 = Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        return CodePrefix + base64;
    }

    /// The design a code carries, or null if it isn't one.
    public static ThemeDesign? FromCode(string? code)
    {
        try
        {
            code = code?.Trim();
            // The prefix check ignores case, so "soul-" is accepted too.
            if (code is null || !code.StartsWith(CodePrefix, StringComparison.OrdinalIgnoreCase))
                return null;
            var body = code[CodePrefix.Length..].Replace('-', '+').Replace('_', '/');
            // This restores the trimmed '=' padding to a multiple of 4. For example, a body of
            // length 10 gets 2 '=' and one of length 8 gets none.
            body = body.PadRight(body.Length + (4 - body.Length % 4) % 4, '=');
            var parts = Encoding.UTF8.GetString(Convert.FromBase64String(body)).Split('|');
            // Extra fields past the seventh are ignored. Fewer than seven fields, or a different
            // version, means it is not a code.
            if (parts.Length < 7 || parts[0] != "1") return null;
            // The name is cleaned again on decode, because a hand-made code could carry control
            // characters or an overlong name.
            var design = new ThemeDesign { Name = Clean(parts[1]), Background = parts[2], Surface = parts[3],
                Text = parts[4], Accent = parts[5] };
            if (parts[6].Length > 0) design.Accent2 = parts[6];
            // Every colour must actually parse — anything else is a code to refuse.
            foreach (var hex in new[] { design.Background, design.Surface, design.Text, design.Accent, design.Accent2 ?? "#000000" })
                if (ColorText.Parse(hex) is null) return null;
            return design;
        }
        catch { return null; }
    }

    /// <summary>
    /// This drops '|' (the field separator) and control characters, keeps at most 24 characters,
    /// then trims, so the result may be shorter than 24.
    /// </summary>
    private static string Clean(string? name) => new string((name ?? "")
        .Where(c => c != '|' && !char.IsControl(c)).Take(24).ToArray()).Trim();

    private static Color Parse(string? hex, string fallback)
    {
        var (r, g, b) = ColorText.Parse(hex) ?? ColorText.Parse(fallback)!.Value;
        return Color.FromRgb(r, g, b);
    }

    /// `t` of the way from `a` towards `b`.
    public static Color Mix(Color a, Color b, double t) => Color.FromRgb(
        (byte)Math.Round(a.R + (b.R - a.R) * t),
        (byte)Math.Round(a.G + (b.G - a.G) * t),
        (byte)Math.Round(a.B + (b.B - a.B) * t));
}
