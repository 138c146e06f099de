using System;
using System.Windows.Media;
using Branetor.Services;

namespace Branetor.Theming;

/// <summary>
/// A complete Branetor colour scheme. The presets
/// (Soul, Light, Dark, Lunar, Ocean, Kiwi, Ember) are just
/// palettes these same fields hold. A theme only recolours the
/// app: the sidebar, cards and text. Server tiles keep their own
/// identity colours.
///
/// A theme can also set its own accent, and can carry two extra
/// things. A cycle, a few accent colours it walks through over
/// time, as Galaxy does. A season, a month the theme is only
/// around for, as Christmas does. DevOnly is for the ones held
/// back for testing, nobody sees those.
/// </summary>
public sealed record ThemePreset(
    string Id,
    string Name,
    string Description,
    Color Background,
    Color Surface,
    Color SurfaceHover,
    Color Border,
    Color Text,
    Color TextMuted,
    Color Accent,
    Color OnAccent,
    /// <summary>The accent cycle, when the theme has one (Galaxy).</summary>
    Color[] AccentCycle = null,
    /// <summary>How long one full trip round the cycle takes.</summary>
    double CycleSeconds = 20,
    /// <summary>True to turn back and forth, Catboy's "honk". False (the default) loops round and starts over.</summary>
    bool CycleBounce = false,
    /// <summary>1 to 12, the one month the theme is open in (Halloween 10, Christmas 12). Null for everything else.</summary>
    int? SeasonMonth = null,
    /// <summary>True for a theme nobody sees yet, Branetor's own testers only.</summary>
    bool DevOnly = false)
{
    /// <summary>How bright the background is, for choosing icons and colour fallbacks.</summary>
    public bool IsLight
        => Background.R + Background.G + Background.B > 384;

    /// <summary>Whether the accent cycles rather than holds still.</summary>
    public bool AnimatedAccent
        => AccentCycle != null && AccentCycle.Length > 1;

    /// <summary>Whether this theme is locked for you right now.</summary>
    public bool IsLocked
        => ThemePresets.IsLocked(this, DateTime.Now);

    /// <summary>What availability label to show on a restricted theme, or null.</summary>
    public string SeasonLabel
    {
        // The label is computed on every read, with no caching, so it always tracks the current
        // DevOnly and SeasonMonth values.
        get
        {
            // DevOnly is checked first, so a theme that is both dev-only and seasonal shows "Dev
            // only" and never shows its month.
            if (DevOnly)
                return "Dev only";
            // The invariant culture gives the English month name whatever the user's locale is,
            // for example 10 gives "October only". A SeasonMonth outside 1 to 12 makes
            // GetMonthName throw, so only set values in that range.
            return SeasonMonth is int m
                ? System.Globalization.CultureInfo.InvariantCulture
                    .DateTimeFormat.GetMonthName(m) + " only"
                : null;
        }
    }
}
