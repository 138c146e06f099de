using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace Branetor.Controls;

/// <summary>
/// Falling snow: small round flakes, no ground pile, no opacity change in
/// time. Size follows depth, opacity doesn't: the eye only trusts size for
/// distance; an opacity cue on top of it just reads as snow going in and
/// out of existence.
/// </summary>
public sealed class Snowfall : FestiveDecor
{
    private readonly Canvas _canvas;
    private readonly Random  _random;
    private bool _animated;

    public Snowfall()
    {
        _canvas             = new Canvas { ClipToBounds = true };
        _random             = new Random(7);   // same flakes every time
        Children.Add(_canvas);
        // Rebuild on resize only while active, because the flake count and fall range both depend
        // on the size.
        SizeChanged += (_, _) => { if (Active) Build(); };
    }

    protected override void Animate(bool on)
    {
        _animated = on;
        Build();
    }

    private void Build()
    {
        // Each build discards the old flakes and their animations, so toggling or resizing never
        // stacks duplicates.
        _canvas.Children.Clear();
        var w = ActualWidth;
        var h = ActualHeight;
        // Below 10 px in either direction the canvas stays empty after the clear.
        if (w < 10 || h < 10) return;

        // Area-proportional, floored and capped: small enough that the
        // baseline width still reads as a wide screen rather than as
        // nothing; capped so an ultrawide doesn't blizzard.
        var count = (int)Math.Clamp(w * h / 9000.0, 12, 60);
        for (var i = 0; i < count; i++)
        {
            var d = 2.0 + _random.NextDouble() * 3.2;   // the depth cue: size
            var flake = new Ellipse { Width = d, Height = d, Fill = Brushes.White, Opacity = 0.3 + _random.NextDouble() * 0.5 };
            var x = _random.NextDouble() * w;
            Canvas.SetLeft(flake, x);
            Canvas.SetTop(flake, _random.NextDouble() * h);
            _canvas.Children.Add(flake);

            // When not animated, flakes are left as a still scatter at their random positions.
            if (!_animated) continue;

            // Gentle, uniform fall. Bigger flakes fall slightly faster,
            // for parallax.
            var dur = TimeSpan.FromSeconds(8 + _random.NextDouble() * 10 * (5.2 - d) / 3.0);
            // Flakes fall from 10 px above to 10 px below the canvas, so they enter and leave out
            // of sight. With d = 2 the fall takes 8 to about 18.7 s; with d = 5.2 it always takes
            // 8 s.
            var fall = new DoubleAnimation(-10, h + 10, dur)
            {
                RepeatBehavior = RepeatBehavior.Forever,
                // Desynchronised: start them spread over the duration so
                // the first frame doesn't show a neat curtain of flakes.
                BeginTime      = -TimeSpan.FromSeconds(_random.NextDouble() * dur.TotalSeconds)
            };
            flake.BeginAnimation(Canvas.TopProperty, fall);

            // A slow drift instead of a straight fall: the horizontal sway
            // is what reads as snow when the vertical speed is this slow.
            var sway = new TranslateTransform();
            // The sway goes in RenderTransform so it adds to Canvas.Left and never competes with
            // the animation on Canvas.Top.
            flake.RenderTransform = sway;
            sway.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(-10, 10, TimeSpan.FromSeconds(2 + _random.NextDouble() * 2.5))
            {
                AutoReverse    = true,
                RepeatBehavior = RepeatBehavior.Forever,
                EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut },
                BeginTime      = -TimeSpan.FromSeconds(_random.NextDouble() * 3)
            });
        }
    }
}
