using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using Branetor.Services;
using Branetor.Settings;

namespace Branetor.Theming;

/// <summary>
/// The built-in themes.
///
/// Soul is the original: violet and cyan on deep dark. Light is
/// the one most people asked for. Dark is a calmer, near-white
/// accented scheme on deep grey.
/// </summary>
public static class ThemePresets
{
    /// <summary>
    /// ColorConverter throws on a string it cannot parse, and the cast assumes the result is a
    /// Color. Every call here passes a fixed literal, so a typo fails when the type is first used,
    /// not later at render time.
    /// </summary>
    static Color C(string hex) => (Color)ColorConverter.ConvertFromString(hex);

    /// <summary>
    /// A theme's own accent cycle. Galaxy has one: it walks a
    /// rainbow, and because every accented thing reads the
    /// theme's accent brushes, the whole app changes colour with
    /// it.
    /// </summary>
    static readonly Color[] GalaxyColors =
    {
        C("#FF2E88"), C("#FF3B3B"), C("#FF8A00"), C("#FFE000"),
        C("#6BFF1F"), C("#00FF9C"), C("#00E5FF"), C("#2E9BFF"),
        C("#8B5CFF"), C("#E03BFF"),
    };

    /// <summary>
    /// The theme with the given id. An unknown id, or a theme
    /// that is locked right now, falls back to Soul.
    /// </summary>
    public static ThemePreset Get(string id)
    {
        // "custom" is not in the fixed list, it is built from
        // whatever accent the user settled on in Settings.
        if (id == "custom")
            return Custom(AppSettings.Current.CustomAccent,
                          AppSettings.Current.CustomLightBase);

        // "made" is the theme the user designed in the theme
        // maker. A broken one falls back to Soul rather than
        // losing the look altogether.
        if (id == "made")
            return ThemeMaker.Saved() ?? All[0];

        // Ids are compared case-sensitively with ==, so "Soul" does not match "soul" and falls
        // back. A null id also lands on All[0].
        var t = All.FirstOrDefault(x => x.Id == id) ?? All[0];
        // The lock check runs only on fixed themes. "custom" and "made" return earlier, so they
        // are never locked. A seasonal theme picked while it was open falls back to Soul once its
        // month has passed, unless it is being previewed.
        return t.IsLocked ? All[0] : t;
    }

    /// <summary>
    /// Whether a theme is locked. A seasonal theme is only open
    /// during its month, unless it is being previewed. A dev-only
    /// one is open to Branetor's own testers, whenever they like.
    /// </summary>
    public static bool IsLocked(ThemePreset theme, DateTime now)
    {
        // The dev-only test comes before the season test. For a dev-only theme the month never
        // matters, and a developer gets it at any time.
        if (theme.DevOnly)
            return !Titles.IsDeveloper;
        // Inside its month a seasonal theme is open to everyone. Outside its month only an id in
        // Previewing unlocks it. Preview state lives only in memory, so it is gone after a
        // restart.
        if (theme.SeasonMonth is int month && now.Month != month)
            return !Previewing.Contains(theme.Id);
        // Themes with neither a season nor DevOnly are never locked.
        return false;
    }

    /// <summary>
    /// The first day of a seasonal theme's month, for the "opens on"
    /// line on the card. Empty for a theme without a season.
    /// </summary>
    public static string OpensOn(ThemePreset theme, DateTime now)
        => theme.SeasonMonth is int month
            ? "1 " + System.Globalization.CultureInfo.InvariantCulture
                  .DateTimeFormat.GetMonthName(month)
            : "";

    /// <summary>How long until a seasonal theme opens, in whole days.</summary>
    public static int DaysUntilOpen(ThemePreset theme, DateTime now)
    {
        // The result is 0 both for a theme with no season and for one in its open month. Callers
        // cannot tell these apart from the value alone.
        if (theme.SeasonMonth is not int month || now.Month == month)
            return 0;
        // If the month is still ahead this year, the date stays in this year. Otherwise it rolls
        // to next year, so the count never goes negative. For example, on 20 December a month-10
        // theme counts to 1 October of the next year.
        int year = now.Month < month ? now.Year : now.Year + 1;
        // Subtracting now.Date rather than now drops the time of day, so the result is whole
        // calendar days. For example, on 15 November at 23:00 a month-12 theme gives 1 December
        // minus 15 November, which is 16.
        return (new DateTime(year, month, 1) - now.Date).Days;
    }

    /// <summary>
    /// The theme wearing the user's own accent, on the light or
    /// dark base. Every accent-dependent brush reads this theme's
    /// accent, so the whole app picks up the chosen colour.
    /// </summary>
    public static ThemePreset Custom(string accentHex, bool lightBase)
    {
        // First throws if "light" or "dark" is ever removed from All or renamed. The custom theme
        // depends on both ids existing.
        var baseTheme = All.First(t => t.Id == (lightBase ? "light" : "dark"));
        // An accent that cannot be parsed falls back to 139, 108, 255, which is Soul's #8B6CFF.
        // This keeps Custom from throwing on a bad settings value.
        var (r, g, b) = ColorText.Parse(accentHex) ?? (139, 108, 255);
        // FromRgb is fully opaque. Any alpha in the saved hex is not carried over.
        var accent = Color.FromRgb(r, g, b);

        // No AccentCycle, season or DevOnly is passed, so the custom theme never animates and is
        // never locked. Only the colours come from the base theme. Its cycle settings, if any, are
        // dropped.
        return new ThemePreset(
            Id: "custom",
            Name: "Custom",
            Description: "Your colour, " + ColorText.ToHex(r, g, b),
            Background: baseTheme.Background,
            Surface: baseTheme.Surface,
            SurfaceHover: baseTheme.SurfaceHover,
            Border: baseTheme.Border,
            Text: baseTheme.Text,
            TextMuted: baseTheme.TextMuted,
            Accent: accent,
            OnAccent: ColorText.PrefersDarkText(r, g, b)
                          ? C("#111114") : Colors.White);
    }

    /// <summary>
    /// Every theme shown to the user, including their custom one,
    /// and the one from the theme maker if they have saved one.
    /// </summary>
    public static List<ThemePreset> WithCustom()
    {
        // The settings are read fresh on each call, so the list reflects the current accent and
        // base. Custom always comes after every fixed theme.
        var list = All.Append(Custom(AppSettings.Current.CustomAccent,
                                     AppSettings.Current.CustomLightBase)).ToList();
        // Saved() may return null when nothing has been made. In that case the list simply has no
        // "made" entry, unlike Get, which falls back to Soul.
        var made = ThemeMaker.Saved();
        // The made theme goes last, after custom.
        if (made != null) list.Add(made);
        // A new list is returned on every call. Adding to it does not change All.
        return list;
    }

    /// <summary>
    /// Static initializers run in textual order. GalaxyColors sits above this field, so it is
    /// already filled in when Galaxy is built. If it moved below, Galaxy would get a null cycle and
    /// AnimatedAccent would quietly become false. Soul must stay at index 0, because Get and
    /// WithCustom treat All[0] as the fallback.
    /// </summary>
    public static readonly IReadOnlyList<ThemePreset> All = new[]
    {
        new ThemePreset(
            Id: "soul",
            Name: "Soul",
            Description: "Violet flame, cyan glow",
            Background:   C("#0E0B1A"),
            Surface:      C("#161226"),
            SurfaceHover: C("#211A37"),
            Border:       C("#2B2345"),
            Text:         C("#EFECFB"),
            TextMuted:    C("#9D96BE"),
            Accent:       C("#8B6CFF"),
            // Soul's accent swings back and forth, violet into cyan,
            // wherever an accent shows.
            OnAccent:     C("#0E0B1A"),
            AccentCycle:  new[] { C("#8B6CFF"), C("#5EF2FF") },
            CycleSeconds: 10,
            CycleBounce:  true),

        new ThemePreset(
            Id: "light",
            Name: "Light",
            Description: "Clean and bright",
            Background:   C("#F6F7F9"),
            Surface:      C("#FFFFFF"),
            SurfaceHover: C("#EEF0F3"),
            Border:       C("#E3E6EA"),
            Text:         C("#15171A"),
            TextMuted:    C("#6B7280"),
            Accent:       C("#15171A"),
            OnAccent:     C("#FFFFFF")),

        new ThemePreset(
            Id: "dark",
            Name: "Dark",
            Description: "Easy on the eyes",
            Background:   C("#0F1012"),
            Surface:      C("#17181B"),
            SurfaceHover: C("#202226"),
            Border:       C("#26282D"),
            Text:         C("#ECEDEE"),
            TextMuted:    C("#8B8F98"),
            Accent:       C("#F2F2F3"),
            OnAccent:     C("#0F1012")),

        new ThemePreset(
            Id: "lunar",
            Name: "Lunar",
            Description: "Soft violet night",
            Background:   C("#120F1C"),
            Surface:      C("#1A1628"),
            SurfaceHover: C("#241E36"),
            Border:       C("#2C2540"),
            Text:         C("#ECE8F7"),
            TextMuted:    C("#9A91B5"),
            Accent:       C("#A78BFA"),
            OnAccent:     C("#120F1C")),

        new ThemePreset(
            Id: "galaxy",
            Name: "Galaxy",
            Description: "Slow rainbow chroma",
            Background:   C("#0A0A12"),
            Surface:      C("#12121E"),
            SurfaceHover: C("#1B1B2B"),
            Border:       C("#23233A"),
            Text:         C("#EEEEF6"),
            TextMuted:    C("#8E8EAA"),
            Accent:       C("#FF2E88"),
            OnAccent:     C("#0A0A12"),
            AccentCycle:  GalaxyColors),

        new ThemePreset(
            Id: "kiwi",
            Name: "Kiwi",
            Description: "Fresh green",
            Background:   C("#0F1410"),
            Surface:      C("#161D17"),
            SurfaceHover: C("#1F2820"),
            Border:       C("#263027"),
            Text:         C("#E8F0E6"),
            TextMuted:    C("#8FA08C"),
            Accent:       C("#8BD450"),
            OnAccent:     C("#0F1410")),

        new ThemePreset(
            Id: "ocean",
            Name: "Ocean",
            Description: "Deep teal blue",
            Background:   C("#0B1418"),
            Surface:      C("#111E24"),
            SurfaceHover: C("#182A32"),
            Border:       C("#1F333C"),
            Text:         C("#E3F0F3"),
            TextMuted:    C("#86A3AC"),
            Accent:       C("#38BDF8"),
            OnAccent:     C("#0B1418")),

        new ThemePreset(
            Id: "ember",
            Name: "Ember",
            Description: "Warm glow",
            Background:   C("#15100D"),
            Surface:      C("#1E1713"),
            SurfaceHover: C("#29201A"),
            Border:       C("#33281F"),
            Text:         C("#F4EAE3"),
            TextMuted:    C("#A8968A"),
            Accent:       C("#FB8B3C"),
            OnAccent:     C("#15100D")),

        new ThemePreset(
            Id: "crimson",
            Name: "Crimson",
            Description: "Bold red",
            Background:   C("#140D0E"),
            Surface:      C("#1D1415"),
            SurfaceHover: C("#281B1C"),
            Border:       C("#321F21"),
            Text:         C("#F2E6E7"),
            TextMuted:    C("#A48B8E"),
            Accent:       C("#EF4444"),
            OnAccent:     C("#FFFFFF")),

        new ThemePreset(
            Id: "halloween",
            Name: "Halloween",
            Description: "Pumpkins and spiderwebs",
            Background:   C("#120C10"),
            Surface:      C("#1C1318"),
            SurfaceHover: C("#281A20"),
            Border:       C("#33212A"),
            Text:         C("#F6E9DD"),
            TextMuted:    C("#A8908A"),
            Accent:       C("#FF7A1A"),
            OnAccent:     C("#1A0F0A"),
            AccentCycle:  new[] { C("#FF7A1A"), C("#FFA238") },
            CycleSeconds: 2.4,
            CycleBounce:  true,
            SeasonMonth:  10),

        new ThemePreset(
            Id: "christmas",
            Name: "Christmas",
            Description: "Snow, lights and presents",
            Background:   C("#0E1512"),
            Surface:      C("#15201B"),
            SurfaceHover: C("#1E2C25"),
            Border:       C("#26372E"),
            Text:         C("#F1F5EE"),
            TextMuted:    C("#9BB0A2"),
            Accent:       C("#E6394A"),
            OnAccent:     C("#FFFFFF"),
            SeasonMonth:  12),

        // The developer's theme, testers only.
        // Pink, lilac and blue, cycling back and forth.
        new ThemePreset(
            Id: "catboy",
            Name: "Catboy",
            Description: "Ears, paws and yarn :3",
            Background:   C("#140E1A"),
            Surface:      C("#1D1426"),
            SurfaceHover: C("#281B33"),
            Border:       C("#35243F"),
            Text:         C("#FCEFFA"),
            TextMuted:    C("#B49CC2"),
            Accent:       C("#FF8AD8"),
            OnAccent:     C("#1A0F1F"),
            AccentCycle:  new[] { C("#FF8AD8"), C("#C3A6FF"), C("#8FD3FF") },
            CycleSeconds: 9,
            CycleBounce:  true,
            DevOnly:      true),

        new ThemePreset(
            Id: "sakura",
            Name: "Sakura",
            Description: "Blossom pink",
            Background:   C("#FBF6F7"),
            Surface:      C("#FFFFFF"),
            SurfaceHover: C("#F6EBEE"),
            Border:       C("#EEDDE2"),
            Text:         C("#2A1D22"),
            TextMuted:    C("#8E7480"),
            Accent:       C("#E5739A"),
            OnAccent:     C("#FFFFFF")),
    };

    /// <summary>Themes being tried out: never saved, gone on restart.</summary>
    public static readonly HashSet<string> Previewing = new();

    /// <summary>The accent swatches in Settings.</summary>
    public static readonly string[] Swatches =
    {
        "#8B6CFF", "#5EF2FF", "#38BDF8", "#3B82F6", "#22C55E",
        "#8BD450", "#FACC15", "#FB8B3C", "#EF4444", "#F472B6",
        "#E03BFF",
        "#F2F2F3",   // Ice, greyscale on purpose
    };
}
