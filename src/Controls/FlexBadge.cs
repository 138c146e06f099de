/*
 * Builds WPF badge elements from lists of hex colours: play-time title pills, the Soul pill, role
 * and achievement pills, round achievement icons and name brushes. Each builder parses its colours
 * with Parse, puts together a text row and wraps it with Pill. Pill always nests the content in a
 * Grid, so AddShimmer can later lay a sweeping highlight over it. Gradient and Frozen hand back
 * frozen brushes; Soul's background is left unfrozen because it is animated. Passing animate=false
 * drops the shimmer and all of Soul's motion.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Branetor.Services;

namespace Branetor.Controls;

public static class FlexBadge
{
    /// <summary>
    /// Within this class it is applied to achievement symbols and icon glyphs, so they render in
    /// this font rather than the label's font.
    /// </summary>
    public static readonly FontFamily SymbolFont = new("Segoe UI Symbol");

    public static FrameworkElement Title(PlayTitle title, string? detail = null, double size = 12,
        bool animate = true)
    {
        // A plain title reads only colors[0], so it needs at least one entry.
        var colors = title.Colors.Select(Parse).ToArray();
        var label = new TextBlock
        {
            Text = title.Special ? "✦ " + title.Name : title.Name,
            FontSize = size,
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
        };
        var content = new StackPanel { Orientation = Orientation.Horizontal };
        content.Children.Add(label);
        if (!string.IsNullOrEmpty(detail))
        {
            var extra = new TextBlock
            {
                Text = "  ·  " + detail,
                FontSize = size * 0.92,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                MaxWidth = 180,
            };
            // This is a dynamic resource reference, so the detail text picks up a new brush
            // whenever the "TextMutedBrush" resource is replaced.
            extra.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
            content.Children.Add(extra);
        }

        Border pill;
        if (!title.Special)
        {
            // A plain title uses one solid colour at three strengths: full for the text, alpha 36
            // of 255 for the fill and 112 for the outline.
            var color = colors[0];
            label.Foreground = Frozen(new SolidColorBrush(color));
            pill = Pill(content, size,
                Frozen(new SolidColorBrush(WithAlpha(color, 36))),
                Frozen(new SolidColorBrush(WithAlpha(color, 112))));
        }
        else
        {
            // A special title builds the same three layers as gradients over all its colours. It
            // adds a glow in the first colour and, when animating, the shimmer.
            label.Foreground = Gradient(colors, 255);
            pill = Pill(content, size, Gradient(colors, 46), Gradient(colors, 208));
            pill.Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                Color = colors[0],
                BlurRadius = size * 1.1,
                ShadowDepth = 0,
                Opacity = 0.55,
            };
            if (animate) AddShimmer(pill, size);
        }

        pill.ToolTip = title.Special
            ? $"{title.Name}: {title.Hours}+ hours in one game"
            : $"{title.Name}: {title.Hours}+ hours in one game (special colours start at 100)";
        return pill;
    }

    public static FrameworkElement Soul(double size = 12, bool animate = true)
    {
        // The first colour is repeated as the last so that, with Repeat spread, each tile ends
        // where the next begins and the scroll has no seam. The four stops land at 0, 1/3, 2/3 and
        // 1.
        var colors = new[] { Parse("#8B6CFF"), Parse("#FF4FD8"), Parse("#5EF2FF"), Parse("#8B6CFF") };
        var content = new StackPanel { Orientation = Orientation.Horizontal };
        content.Children.Add(new LogoMark
        {
            Width = size * 1.35,
            Height = size * 1.35,
            // This mark is a square ring, not a centered glyph, so the ordinary text gap
            // reads as extra space before "Soul". Pull the mark toward the word specifically.
            Margin = new Thickness(-3, 0, 5, 0),
        });
        content.Children.Add(new TextBlock
        {
            Text = "Soul",
            FontSize = size,
            FontWeight = FontWeights.Bold,
            Foreground = System.Windows.Media.Brushes.White,
            VerticalAlignment = VerticalAlignment.Center,
        });

        // Unlike the Gradient brushes, this one is not frozen, because its RelativeTransform is
        // animated below.
        var brush = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(1, 0) };
        brush.SpreadMethod = GradientSpreadMethod.Repeat;
        for (var i = 0; i < colors.Length; i++)
            brush.GradientStops.Add(new GradientStop(colors[i], i / (double)(colors.Length - 1)));
        var transform = new TranslateTransform();
        brush.RelativeTransform = transform;

        var pill = Pill(content, size, brush, Frozen(new SolidColorBrush(
            Color.FromArgb(0x90, 0xFF, 0xFF, 0xFF))));
        var glow = new System.Windows.Media.Effects.DropShadowEffect
        {
            Color = Parse("#B57CFF"),
            BlurRadius = size * 1.4,
            ShadowDepth = 0,
            Opacity = 0.7,
        };
        pill.Effect = glow;
        pill.ToolTip = "Soul: Branetor's developer";

        if (animate)
        {
            // The X offset is in relative units, so moving it from 0 to -1 slides the gradient by
            // exactly one brush width every 4 s, which reads as endless scrolling. The glow's
            // opacity pulses between 0.45 and 0.95 on its own 1.6 s cycle.
            transform.BeginAnimation(TranslateTransform.XProperty,
                new DoubleAnimation(0, -1, TimeSpan.FromSeconds(4)) { RepeatBehavior = RepeatBehavior.Forever });
            glow.BeginAnimation(System.Windows.Media.Effects.DropShadowEffect.OpacityProperty,
                new DoubleAnimation(0.45, 0.95, TimeSpan.FromSeconds(1.6))
                {
                    AutoReverse = true,
                    RepeatBehavior = RepeatBehavior.Forever,
                    EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut },
                });
            AddShimmer(pill, size);
        }

        return pill;
    }

    public static FrameworkElement Role(SoulBadge badge, double size = 12, bool animate = true)
    {
        // A badge whose Id matches Badges.Soul.Id gets the Soul pill, and its own colours, symbol
        // and description are ignored.
        if (badge.Id == Badges.Soul.Id) return Soul(size, animate);
        var colors = badge.Colors.Select(Parse).ToArray();
        // With no symbol the text is just the name; for example, symbol "S" and name "Mod" give "S
        // Mod".
        var content = new TextBlock
        {
            Text = string.IsNullOrEmpty(badge.Symbol) ? badge.Name : badge.Symbol + " " + badge.Name,
            FontSize = size,
            FontWeight = FontWeights.Bold,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = Gradient(colors, 255),
        };
        var panel = new StackPanel();
        panel.Children.Add(content);
        var pill = Pill(panel, size, Gradient(colors, 48), Gradient(colors, 208));
        pill.Effect = new System.Windows.Media.Effects.DropShadowEffect
        {
            Color = colors[0],
            BlurRadius = size * 1.1,
            ShadowDepth = 0,
            Opacity = 0.45,
        };
        pill.ToolTip = badge.Name + ": " + badge.Description;
        if (animate) AddShimmer(pill, size);
        return pill;
    }

    /// <summary>An achievement pill: a symbol in its own non-colour font, then the name.</summary>
    public static FrameworkElement Achievement(Achievement achievement, double size = 12, bool animate = true)
    {
        var colors = achievement.Colors.Select(Parse).ToArray();
        var label = new TextBlock
        {
            FontSize = size,
            FontWeight = FontWeights.Bold,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = Gradient(colors, 255),
        };
        // The symbol run takes SymbolFont at normal weight, while the name run keeps the label's
        // bold weight and gradient.
        label.Inlines.Add(new System.Windows.Documents.Run(achievement.Symbol + " ")
        {
            FontFamily = SymbolFont,
            FontWeight = FontWeights.Normal,
        });
        label.Inlines.Add(new System.Windows.Documents.Run(achievement.Name));

        var panel = new StackPanel();
        panel.Children.Add(label);
        var pill = Pill(panel, size, Gradient(colors, 38), Gradient(colors, 176));
        pill.ToolTip = $"{achievement.Name}: {achievement.Description} ({achievement.Rarity})";
        // Rarity is compared by enum order, so Rare and every value ranked above it get the glow;
        // only Legendary also shimmers.
        if (achievement.Rarity >= Rarity.Rare)
        {
            pill.Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                Color = colors[0],
                BlurRadius = size * 1.1,
                ShadowDepth = 0,
                Opacity = 0.4,
            };
        }

        if (animate && achievement.Rarity == Rarity.Legendary) AddShimmer(pill, size);
        return pill;
    }

    /// <summary>The round icon used on cards and the progress page. Locked ones are just silhouettes.</summary>
    public static FrameworkElement AchievementIcon(Achievement achievement, bool unlocked, double diameter = 40)
    {
        var colors = achievement.Colors.Select(Parse).ToArray();
        // The icon is a plain circle with a corner radius of half the diameter (20 for 40), with
        // no Pill wrapper and no shimmer. A locked icon swaps the gradient and the white glyph for
        // fixed translucent colours.
        var badge = new System.Windows.Controls.Border
        {
            Width = diameter,
            Height = diameter,
            CornerRadius = new CornerRadius(diameter / 2),
            Background = unlocked
                ? Gradient(colors, 255)
                : Frozen(new SolidColorBrush(Color.FromArgb(0x30, 0x80, 0x80, 0x90))),
            Child = new TextBlock
            {
                Text = achievement.Symbol,
                FontFamily = SymbolFont,
                FontSize = diameter * 0.45,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = unlocked ? System.Windows.Media.Brushes.White
                    : Frozen(new SolidColorBrush(Color.FromArgb(0x90, 0xB0, 0xB0, 0xC0))),
            },
            VerticalAlignment = VerticalAlignment.Top,
        };
        // Only unlocked icons glow, so locked rare ones stay flat.
        if (unlocked && achievement.Rarity >= Rarity.Rare)
        {
            badge.Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                Color = colors[0],
                BlurRadius = 14,
                ShadowDepth = 0,
                Opacity = 0.5,
            };
        }

        return badge;
    }

    /// <summary>A horizontal gradient brush built from a set of hex colours.</summary>
    public static System.Windows.Media.Brush GradientOf(string[] hex, byte alpha = 255)
        => Gradient(hex.Select(Parse).ToArray(), alpha);

    public static System.Windows.Media.Brush? NameBrush(PlayTitle title)
    {
        if (title == null) return null;
        var colors = title.Colors.Select(Parse).ToArray();
        // This follows the same rule as the Title label: a full-alpha gradient for special titles,
        // otherwise a solid first colour.
        return title.Special ? Gradient(colors, 255) : Frozen(new SolidColorBrush(colors[0]));
    }

    private static Border Pill(UIElement content, double size, System.Windows.Media.Brush background,
        System.Windows.Media.Brush border)
    {
        // The Grid lets AddShimmer stack an overlay in the same cell as the content. With size 12
        // the padding is 9.6, 3, 9.6 and 3.6, and the corner radius is 12.
        return new Border
        {
            Child = new Grid { Children = { content } },
            Background = background,
            BorderBrush = border,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(size),
            Padding = new Thickness(size * 0.8, size * 0.25, size * 0.8, size * 0.3),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            SnapsToDevicePixels = true,
        };
    }

    private static void AddShimmer(Border pill, double size)
    {
        // A border whose child is not a Grid gets no shimmer; borders built by Pill always pass
        // this check.
        if (pill.Child is not Grid grid) return;
        // The highlight is a narrow, slightly slanted band: transparent at 0.35, white at alpha
        // 0x70 at 0.5, and transparent again at 0.65.
        var highlight = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(1, 0.4) };
        highlight.GradientStops.Add(new GradientStop(Color.FromArgb(0x00, 0xFF, 0xFF, 0xFF), 0.35));
        highlight.GradientStops.Add(new GradientStop(Color.FromArgb(0x70, 0xFF, 0xFF, 0xFF), 0.5));
        highlight.GradientStops.Add(new GradientStop(Color.FromArgb(0x00, 0xFF, 0xFF, 0xFF), 0.65));
        // At -1.2 brush widths the band sits at -0.85 to -0.55, fully off the left edge; at +1.2
        // it sits at 1.55 to 1.85, off the right. The default Pad spread extends the transparent
        // end stops, so nothing shows between sweeps.
        var shine = new TranslateTransform(-1.2, 0);
        highlight.RelativeTransform = shine;
        // The negative margin exactly cancels Pill's padding, so the overlay covers the whole
        // inside of the border and not only the text area.
        var overlay = new Border
        {
            Background = highlight,
            IsHitTestVisible = false,
            CornerRadius = new CornerRadius(size),
            Margin = new Thickness(-size * 0.8, -size * 0.25, -size * 0.8, -size * 0.3),
        };
        grid.Children.Add(overlay);
        // Each 3.6 s cycle jumps to -1.2, eases across to 1.2 by 1.1 s, then holds off-screen for
        // the remaining 2.5 s before repeating.
        var animation = new DoubleAnimationUsingKeyFrames { RepeatBehavior = RepeatBehavior.Forever };
        animation.KeyFrames.Add(new DiscreteDoubleKeyFrame(-1.2, KeyTime.FromTimeSpan(TimeSpan.Zero)));
        animation.KeyFrames.Add(new EasingDoubleKeyFrame(1.2, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(1.1)),
            new SineEase { EasingMode = EasingMode.EaseInOut }));
        animation.KeyFrames.Add(new DiscreteDoubleKeyFrame(1.2, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(3.6))));
        shine.BeginAnimation(TranslateTransform.XProperty, animation);
    }

    /// <summary>
    /// Stops are spaced evenly by index over 0 to 1; three colours, for example, sit at 0, 0.5 and
    /// 1, each given the passed alpha. The brush is frozen, so it cannot be altered or animated
    /// later.
    /// </summary>
    private static LinearGradientBrush Gradient(Color[] colors, byte alpha)
    {
        var brush = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(1, 0) };
        for (var i = 0; i < colors.Length; i++)
            brush.GradientStops.Add(new GradientStop(WithAlpha(colors[i], alpha), i / (double)(colors.Length - 1)));
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// A string that ColorConverter cannot parse makes it throw, which aborts the whole badge
    /// build.
    /// </summary>
    private static Color Parse(string hex) => (Color)ColorConverter.ConvertFromString(hex);

    /// <summary>
    /// Keeps the RGB channels and replaces the original alpha.
    /// </summary>
    private static Color WithAlpha(Color c, byte alpha) => Color.FromArgb(alpha, c.R, c.G, c.B);

    /// <summary>
    /// Freezes the brush in place and returns the same instance, so a brush can be built and frozen
    /// in one expression.
    /// </summary>
    private static T Frozen<T>(T brush) where T : Freezable
    {
        brush.Freeze();
        return brush;
    }
}
