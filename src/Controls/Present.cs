using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Branetor.Controls;

/// <summary>
/// A present: boxed, ribboned, bowed, with a small hop every few seconds
/// while animated.
/// </summary>
public sealed class Present : FestiveDecor
{
    // Box without the lid; lid; ribbon; bow.
    private const string Box = "M 10,40 L 90,40 L 90,96 L 10,96 Z";
    private const string Lid = "M 4,26 L 96,26 L 96,42 L 4,42 Z";
    private const string Ribbon = "M 43,26 L 57,26 L 57,96 L 43,96 Z";
    private const string Bow = "M 50,26 C 40,10 22,12 28,22 C 32,28 44,27 50,26 Z M 50,26 C 60,10 78,12 72,22 C 68,28 56,27 50,26 Z";

    private readonly TranslateTransform _hop = new();

    public Present()
    {
        // Red box and lid, gold ribbon and bow.
        var stage = new Canvas { Width = 100, Height = 96 };
        // The box goes first so the lid, spanning y 26 to 42, overlaps and hides the box's top
        // edge at y 40.
        stage.Children.Add(SeasonalDecor.MakePath(Box, Hex("#C8283A"), null));       // darker shade for shading
        stage.Children.Add(SeasonalDecor.MakePath(Lid, Hex("#E6394A"), null));
        stage.Children.Add(SeasonalDecor.MakePath(Ribbon, Hex("#F2C14E"), null));
        stage.Children.Add(SeasonalDecor.MakePath(Bow, Hex("#F7D35C"), null));

        // The hop sits on the Viewbox's RenderTransform, so its 6 px is not scaled with the stage,
        // and the layout around the present is not disturbed.
        Children.Add(new Viewbox { Child = stage, Stretch = Stretch.Uniform, RenderTransform = _hop });
    }

    protected override void Animate(bool on)
    {
        if (!on)
        {
            // Detach the animation; Y falls back to its local value.
            _hop.BeginAnimation(TranslateTransform.YProperty, null);
            return;
        }

        // This is a 5 s cycle. The box rests until 3.8 s, rises 6 px and lands by 4.2 s, then
        // makes a 3 px rebound ending at 4.5 s, and stays still for the remaining 0.5 s. Negative
        // Y is upward.
        _hop.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimationUsingKeyFrames
        {
            Duration           = TimeSpan.FromSeconds(5),
            RepeatBehavior     = RepeatBehavior.Forever,
            KeyFrames =
            {
                new EasingDoubleKeyFrame(0,  KeyTime.FromTimeSpan(TimeSpan.FromSeconds(3.8))),
                new EasingDoubleKeyFrame(-6, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(4.0)), new QuadraticEase { EasingMode = EasingMode.EaseOut }),
                new EasingDoubleKeyFrame(0,  KeyTime.FromTimeSpan(TimeSpan.FromSeconds(4.2))),
                new EasingDoubleKeyFrame(-3, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(4.35)), new QuadraticEase { EasingMode = EasingMode.EaseOut }),
                new EasingDoubleKeyFrame(0,  KeyTime.FromTimeSpan(TimeSpan.FromSeconds(4.5))),
            }
        });
    }
}
