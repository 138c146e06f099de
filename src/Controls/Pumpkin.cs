/*
 * Draws a pumpkin from fixed path strings on a 100x90 canvas, scales it through a Viewbox, and
 * animates it while enabled. The constructor attaches the shared _sway rotation and _glow shadow
 * once. Animate(true) starts looping animations on those two objects, and Animate(false) removes
 * them.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Branetor.Controls;

/// <summary>Small status-dot pumpkin for the Halloween theme: orange body with ribs, stem, and a jack-o-lantern face.</summary>
public sealed class Pumpkin : SpookyDecor
{
    /// <summary>
    /// Every path below uses the same 100x90 canvas coordinates, so the shapes line up once
    /// stacked.
    /// </summary>
    private const string Body = "M 50,22 C 22,22 8,40 8,56 C 8,76 26,88 50,88 C 74,88 92,76 92,56 C 92,40 78,22 50,22 Z";
    private const string Ribs = "M 50,24 C 18,30 14,80 50,87 M 50,24 C 82,30 86,80 50,87 M 50,24 C 36,24 30,40 30,56 C 30,74 38,87 50,87 C 62,87 70,74 70,56 C 70,40 64,24 50,24 Z";
    private const string Stem = "M 47,25 C 46,16 48,9 55,5 C 57,4 59,6 58,8 C 54,12 54,18 55,25 Z";
    private const string Leaf = "M 56,14 C 64,6 76,8 80,14 C 72,16 64,18 56,16 Z";
    private const string Face = "M 26,52 L 36,38 L 44,52 Z M 74,52 L 64,38 L 56,52 Z M 46,60 L 50,54 L 54,60 Z M 22,64 C 32,82 68,82 78,64 L 70,67 L 66,73 L 61,68 L 55,75 L 50,69 L 45,75 L 39,68 L 34,73 L 30,67 Z";

    private readonly RotateTransform _sway = new();
    /// <summary>
    /// A ShadowDepth of 0 centres the shadow into a halo, and 0.45 is its resting opacity when no
    /// animation runs.
    /// </summary>
    private readonly System.Windows.Media.Effects.DropShadowEffect _glow = new()
    {
        Color = Color.FromRgb(0xFF, 0x9A, 0x1F), BlurRadius = 22, ShadowDepth = 0, Opacity = 0.45
    };

    public Pumpkin()
    {
        var canvas = new Canvas { Width = 100, Height = 90 };

        var body = SeasonalDecor.MakePath(Body,
            new RadialGradientBrush(Color.FromRgb(0xFF, 0xA6, 0x40), Color.FromRgb(0xE5, 0x59, 0x0A))
            { GradientOrigin = new Point(0.4, 0.35), Center = new Point(0.4, 0.35), RadiusX = 0.7, RadiusY = 0.7 }, null);
        // The effect is set on the body alone, so only the body outline casts the glow.
        body.Effect = _glow;
        canvas.Children.Add(body);

        var ribs = SeasonalDecor.MakePath(Ribs, null, new SolidColorBrush(Color.FromRgb(0xB9, 0x44, 0x0A)), 1.3);
        // A partial opacity lets the body gradient show through the rib lines.
        ribs.Opacity = 0.55;
        canvas.Children.Add(ribs);

        // Children draw in insertion order, so the stem, leaf and face sit above the body and
        // ribs.
        canvas.Children.Add(SeasonalDecor.MakePath(Stem, new SolidColorBrush(Color.FromRgb(0x5C, 0x7A, 0x2E)), null));
        canvas.Children.Add(SeasonalDecor.MakePath(Leaf, new SolidColorBrush(Color.FromRgb(0x7F, 0xA4, 0x3A)), null));
        canvas.Children.Add(SeasonalDecor.MakePath(Face,
            new SolidColorBrush(Color.FromRgb(0x2B, 0x12, 0x06)), new SolidColorBrush(Color.FromRgb(0xFF, 0xC4, 0x4D)), 1.1));

        var view = new Viewbox { Child = canvas, Stretch = Stretch.Uniform };
        // With the origin at bottom centre, the sway rocks the pumpkin on its base instead of
        // spinning it about its middle.
        view.RenderTransformOrigin = new Point(0.5, 1);
        view.RenderTransform = _sway;
        Children.Add(view);
    }

    protected override void Animate(bool on)
    {
        if (!on)
        {
            // Passing null removes the animation, so the angle falls back to 0 and the opacity to
            // 0.45.
            _sway.BeginAnimation(RotateTransform.AngleProperty, null);
            _glow.BeginAnimation(System.Windows.Media.Effects.DropShadowEffect.OpacityProperty, null);
            return;
        }

        var ease = new SineEase { EasingMode = EasingMode.EaseInOut };
        // It swings from -3 to 3 degrees in 2.6 s, and AutoReverse brings it back, so one full
        // sway takes 5.2 s.
        _sway.BeginAnimation(RotateTransform.AngleProperty, new DoubleAnimation(-3, 3, TimeSpan.FromSeconds(2.6))
            { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever, EasingFunction = ease });
        // The glow pulses between 0.30 and 0.60 with a 1.8 s full cycle, faster than the sway.
        _glow.BeginAnimation(System.Windows.Media.Effects.DropShadowEffect.OpacityProperty, new DoubleAnimation(0.30, 0.60, TimeSpan.FromSeconds(0.9))
            { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever, EasingFunction = ease });
    }
}
