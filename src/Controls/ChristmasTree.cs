using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;

namespace Branetor.Controls;

/// <summary>
/// A small tree: triangular canopy, trunk, star on top, glowing. A garland
/// and ornaments sit on the canopy; the star's glow pulses while animated.
/// </summary>
public sealed class ChristmasTree : FestiveDecor
{
    // Canopy, trunk, star and garland glyphs on a 100 x 104 stage.
    private const string Tree = "M 50,6 L 74,40 L 62,40 L 82,64 L 68,64 L 90,90 L 10,90 L 32,64 L 18,64 L 38,40 L 26,40 Z";
    private const string Trunk = "M 43,90 L 57,90 L 57,102 L 43,102 Z";
    private const string Star = "M 50,0 L 53.5,7 L 61,7.5 L 55,12.5 L 57,20 L 50,16 L 43,20 L 45,12.5 L 39,7.5 L 46.5,7 Z";
    private const string Garland = "M 34,36 Q 52,44 68,36 M 26,58 Q 50,68 76,58 M 20,82 Q 50,94 82,82";

    // Ornaments, hand-placed so they sit on branches.
    private static readonly (double X, double Y, string Colour)[] Ornaments =
    {
        (44, 30, "#E6394A"), (60, 50, "#F2C14E"), (38, 52, "#4EA8F2"),
        (66, 74, "#E6394A"), (32, 76, "#F2C14E"), (50, 66, "#E6394A"),
        (54, 84, "#4EA8F2")
    };

    /// <summary>
    /// One effect instance is kept so Animate can drive its opacity after construction.
    /// </summary>
    private readonly DropShadowEffect _starGlow = new()
    {
        Color = Color.FromRgb(247, 211, 92),
        BlurRadius = 14,
        ShadowDepth = 0,
        Opacity = 0.6
    };

    public ChristmasTree()
    {
        // Dark-green tree, darker trunk, softly glowing star and ornaments.
        var stage = new Canvas { Width = 100, Height = 104 };
        // Order sets stacking: the trunk goes under the canopy, and the star goes last so its glow
        // covers the ornaments.
        stage.Children.Add(SeasonalDecor.MakePath(Trunk, Hex("#6B4A2F"), null));
        stage.Children.Add(SeasonalDecor.MakePath(Tree, Hex("#1F7A45"), null));

        // Garland — three faint curves across the canopy.
        var garland = SeasonalDecor.MakePath(Garland, null, Hex("#F2C14E"), 1.6);
        garland.Opacity = 0.9;
        stage.Children.Add(garland);

        foreach (var (x, y, colour) in Ornaments)
        {
            var bulb = new Ellipse { Width = 7.2, Height = 7.2, Fill = Hex(colour) };
            // Subtracting half the 7.2 diameter makes each tuple the ornament's centre.
            Canvas.SetLeft(bulb, x - 3.6);
            Canvas.SetTop(bulb, y - 3.6);
            stage.Children.Add(bulb);
        }

        var star = SeasonalDecor.MakePath(Star, Hex("#F7D35C"), null);
        star.Effect = _starGlow;
        stage.Children.Add(star);

        // Scale the stage to the space available — Stretch.Uniform keeps it a tree.
        Children.Add(new Viewbox { Child = stage, Stretch = Stretch.Uniform });
    }

    protected override void Animate(bool on)
    {
        // Passing null detaches the pulse, and opacity returns to its local 0.6.
        _starGlow.BeginAnimation(DropShadowEffect.OpacityProperty,
            on
                ? new DoubleAnimation(0.25, 0.85, TimeSpan.FromSeconds(1.3))
                    { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever }
                : null);
    }
}
