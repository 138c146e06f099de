using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Branetor.Services;
using Branetor.Settings;

namespace Branetor.Theming;

public static class ThemeManager
{
    // Resource keys — styles reference these as {DynamicResource BackgroundBrush} etc.
    public const string BackgroundKey = "BackgroundBrush";
    public const string SurfaceKey = "SurfaceBrush";
    public const string SurfaceHoverKey = "SurfaceHoverBrush";
    public const string BorderKey = "BorderBrush";
    public const string TextKey = "TextBrush";
    public const string TextMutedKey = "TextMutedBrush";
    public const string AccentKey = "AccentBrush";
    public const string AccentSoftKey = "AccentSoftBrush";
    public const string OnAccentKey = "OnAccentBrush";

    public static ThemePreset Current { get; private set; } = ThemePresets.Get("dark");

    /// Raised after a theme has been applied.
    public static event EventHandler<ThemePreset>? ThemeChanged;

    /// Applies the theme `themeId`, then re-applies the saved theme whenever the
    /// Roblox account changes.
    public static void Initialize(string themeId)
    {
        Apply(ThemePresets.Get(themeId), animate: false);

        // May fire from any thread; the saved theme is re-read on the UI thread.
        RobloxAccount.Changed += () => Application.Current.Dispatcher.InvokeAsync(() =>
        {
            var preset = ThemePresets.Get(AppSettings.Current.Theme);
            if (preset.Id != Current.Id)
                Apply(preset, animate: true);
        });
    }

    public static void Apply(ThemePreset theme, bool animate = true)
    {
        // Current has to be set before the brushes are built, because SoftAlpha reads
        // Current.IsLight for the new theme.
        Current = theme;
        Set(BackgroundKey, theme.Background, animate);
        Set(SurfaceKey, theme.Surface, animate);
        Set(SurfaceHoverKey, theme.SurfaceHover, animate);
        Set(BorderKey, theme.Border, animate);
        Set(TextKey, theme.Text, animate);
        Set(TextMutedKey, theme.TextMuted, animate);
        Set(OnAccentKey, theme.OnAccent, animate);

        // The lightweight launcher setting turns off the endless accent loop. The accent then just
        // fades to its single colour like the other brushes.
        if (theme.AnimatedAccent && !AppSettings.Current.LightweightLauncher)
        {
            SetCycle(AccentKey, theme, 255);
            SetCycle(AccentSoftKey, theme, SoftAlpha);
        }
        else
        {
            Set(AccentKey, theme.Accent, animate);
            Set(AccentSoftKey, WithAlpha(theme.Accent, SoftAlpha), animate);
        }

        ThemeChanged?.Invoke(null, theme);
    }

    /// <summary>
    /// The soft accent is a translucent tint of the accent, fainter on light themes: alpha 34 on
    /// light and 46 on dark.
    /// </summary>
    private static byte SoftAlpha => Current.IsLight ? (byte)34 : (byte)46;

    /// How long a brush takes to cross-fade to a new theme colour.
    private static readonly Duration FadeDuration = new(TimeSpan.FromMilliseconds(260));

    private static void Set(string key, Color color, bool animate)
    {
        var resources = Application.Current.Resources;
        // The first apply, or any apply without animate, just swaps in a new brush with no fade.
        if (animate && resources[key] is SolidColorBrush existing)
        {
            // A brush in a resource dictionary is frozen, so a fresh one starts from
            // the old colour, fades to the new one and takes its place.
            var target = new SolidColorBrush(existing.Color);
            target.BeginAnimation(SolidColorBrush.ColorProperty,
                new ColorAnimation(color, FadeDuration) { EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut } });
            resources[key] = target;
        }
        else
            resources[key] = new SolidColorBrush(color);
    }

    /// A looping colour animation running through `theme.AccentCycle`.
    private static void SetCycle(string key, ThemePreset theme, byte alpha)
    {
        var colors = theme.AccentCycle;
        var animation = new ColorAnimationUsingKeyFrames
        {
            Duration = TimeSpan.FromSeconds(theme.CycleSeconds),
            RepeatBehavior = RepeatBehavior.Forever,
            AutoReverse = theme.CycleBounce,
        };
        // With bounce, AutoReverse plays the colours back, so no closing stop is needed. Without
        // bounce, the first colour is appended so the loop wraps without a jump.
        var stops = theme.CycleBounce ? colors : colors.Append(colors[0]).ToArray();
        for (var i = 0; i < stops.Length; i++)
        {
            // Stops are spread evenly over one cycle. Two colours with bounce sit at 0% and 100%;
            // without bounce, the three stops sit at 0%, 50% and 100%.
            var time = KeyTime.FromPercent(i / (double)(stops.Length - 1));
            animation.KeyFrames.Add(theme.CycleBounce
                ? new EasingColorKeyFrame(WithAlpha(stops[i], alpha), time, new SineEase { EasingMode = EasingMode.EaseInOut })
                : new LinearColorKeyFrame(WithAlpha(stops[i], alpha), time));
        }

        // See Set() above — a live animation always needs its own (unfrozen) brush.
        var target = new SolidColorBrush(animation.KeyFrames[0].Value);
        target.BeginAnimation(SolidColorBrush.ColorProperty, animation);
        Application.Current.Resources[key] = target;
    }

    private static Color WithAlpha(Color c, byte a) => Color.FromArgb(a, c.R, c.G, c.B);

    /// Colour from HSV with h in degrees [0,360).
    public static Color FromHsv(double h, double s, double v)
    {
        var chroma = v * s;
        // x is the second-largest channel within the current 60° sector of the hue circle.
        var x = chroma * (1 - Math.Abs(h / 60 % 2 - 1));
        var m = v - chroma;
        var (r, g, b) = h switch
        {
            < 60 => (chroma, x, 0d),
            < 120 => (x, chroma, 0d),
            < 180 => (0d, chroma, x),
            < 240 => (0d, x, chroma),
            < 300 => (x, 0d, chroma),
            _ => (chroma, 0d, x),
        };
        // Each channel is truncated, not rounded. For example, v = 1 and s = 0 gives (1 + 0) × 255
        // = 255, which is white.
        return Color.FromRgb(
            (byte)((r + m) * 255),
            (byte)((g + m) * 255),
            (byte)((b + m) * 255));
    }
}
