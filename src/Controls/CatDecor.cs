using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace Branetor.Controls;

/// <summary>
/// Shared base for the catboy-season decorations: the season's palette, a
/// frozen brush helper and the paw print shape.
/// </summary>
public abstract class CatDecor : SeasonalDecor
{
    protected const string Pink = "#FF8AD8";
    protected const string SoftPink = "#FFC2EA";
    protected const string Lavender = "#C3A6FF";
    protected const string BabyBlue = "#8FD3FF";

    protected CatDecor() : base("catboy") { }

    /// <summary>A frozen solid brush, so it is safe in shared paths.</summary>
    protected static Brush Hex(string hex)
    {
        // ConvertFromString throws on text it cannot parse as a colour.
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        // Freezing makes the brush read-only and usable across threads.
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// A cat paw print: a rounded heel with four toe beans. Drawn on a 40x40
    /// square so each piece can size and place it.
    /// </summary>
    protected static Canvas PawCanvas(Brush fill)
    {
        var paw = new Canvas { Width = 40, Height = 40 };
        paw.Children.Add(MakePath("M 20,37 C 10.5,37 7.5,31 9.5,26.5 C 11.5,22 15.5,20.5 20,20.5 C 24.5,20.5 28.5,22 30.5,26.5 C 32.5,31 29.5,37 20,37 Z", fill));
        // Each tuple is left, top, width, height on the 40x40 paw: two outer toes sit lower and
        // two taller middle toes sit higher.
        foreach (var (x, y, w, h) in new[] { (3d, 13d, 8d, 10d), (11d, 4.5, 8d, 10.5), (21d, 4.5, 8d, 10.5), (29d, 13d, 8d, 10d) })
        {
            var toe = new Ellipse { Width = w, Height = h, Fill = fill };
            Canvas.SetLeft(toe, x);
            Canvas.SetTop(toe, y);
            paw.Children.Add(toe);
        }
        return paw;
    }
}

/// <summary>
/// A pair of cat ears, each with a soft lavender outside and a pink inside,
/// twitching every so often. Purely decorative.
/// </summary>
public sealed class CatEars : CatDecor
{
    // Drawn pointing straight up, its base down at y=28, on a 30x28 ear.
    private const string Outer = "M 1,28 C 2,17 6,7 13,1 C 15,0 16.5,0.5 17.5,2 C 23,9 28,18 29,28 Z";
    private const string Inner = "M 7,26 C 8,18 10.5,11 14.5,6.5 C 18.5,11 21.5,18 23,26 Z";

    // Each ear tilts about its own base so the pair reads outward at rest.
    private readonly RotateTransform _left = new(-14, 15, 28);
    private readonly RotateTransform _right = new(14, 15, 28);

    public CatEars()
    {
        // The whole pair lives inside one Viewbox, so the fixed 100x34 ear pair
        // scales as a unit.
        var pair = new Canvas { Width = 100, Height = 34 };
        pair.Children.Add(Ear(_left, 6));
        pair.Children.Add(Ear(_right, 64));
        Children.Add(new Viewbox { Child = pair, Stretch = Stretch.Uniform });
    }

    private static Canvas Ear(RotateTransform tilt, double left)
    {
        var ear = new Canvas { Width = 30, Height = 28, RenderTransform = tilt };
        ear.Children.Add(MakePath(Outer, Hex(Lavender), Hex("#8E6FD8"), 1.2));
        ear.Children.Add(MakePath(Inner, Hex(Pink)));
        Canvas.SetLeft(ear, left);
        Canvas.SetTop(ear, 4);
        return ear;
    }

    protected override void Animate(bool on)
    {
        // Staggered, so the two ears are not mirroring each other in lockstep.
        Twitch(_left, -14, on, TimeSpan.FromSeconds(4.2), TimeSpan.Zero);
        Twitch(_right, 14, on, TimeSpan.FromSeconds(5.3), TimeSpan.FromSeconds(1.7));
    }

    private static void Twitch(RotateTransform ear, double rest, bool on, TimeSpan every, TimeSpan offset)
    {
        if (!on)
        {
            // Passing null removes the animation, so the angle falls back to the constructor's
            // rest tilt.
            ear.BeginAnimation(RotateTransform.AngleProperty, null);
            return;
        }
        // Pushes further away from centre on whichever side the ear rests: -14 snaps to -26 and 14
        // to 26. A rest of 0 would make Math.Sign 0, so there would be no twitch.
        var snap = rest + Math.Sign(rest) * 12;
        var animation = new DoubleAnimationUsingKeyFrames
        {
            RepeatBehavior = RepeatBehavior.Forever,
            Duration = every,
            BeginTime = offset,
        };
        // Hold still, snap to one side, swing back with a little overshoot, settle.
        animation.KeyFrames.Add(new DiscreteDoubleKeyFrame(rest, KeyTime.FromTimeSpan(TimeSpan.Zero)));
        // The twitch itself takes 0.32 s. The rest of each cycle, up to 4.2 s or 5.3 s, holds at
        // rest, so every must stay longer than 0.32 s or the key times fall out of order.
        animation.KeyFrames.Add(new EasingDoubleKeyFrame(snap, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(0.09)), new QuadraticEase()));
        animation.KeyFrames.Add(new EasingDoubleKeyFrame(rest, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(0.32)), new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.6 }));
        // Pins the closing frame at the full duration so the still pause fills the cycle before it
        // repeats.
        animation.KeyFrames.Add(new DiscreteDoubleKeyFrame(rest, KeyTime.FromTimeSpan(every)));
        ear.BeginAnimation(RotateTransform.AngleProperty, animation);
    }
}

/// <summary>
/// A single pink cat paw that bobs gently up and down while animated.
/// </summary>
public sealed class CatPaw : CatDecor
{
    private readonly TranslateTransform _bob = new();

    public CatPaw()
    {
        var paw = PawCanvas(Hex(Pink));
        paw.RenderTransform = _bob;
        Children.Add(new Viewbox { Child = paw, Stretch = Stretch.Uniform });
    }

    protected override void Animate(bool on)
    {
        _bob.BeginAnimation(TranslateTransform.YProperty,
            on ? new DoubleAnimation(0, -3, TimeSpan.FromSeconds(1.5)) { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever, EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut } }
               : null);
    }
}

/// <summary>
/// A pink yarn ball hanging on a soft pink thread, swinging a little.
/// Purely decorative.
/// </summary>
public sealed class YarnBall : CatDecor
{
    /// <summary>
    /// Centre 45,0 is the top of the thread's vertical line on the 90-wide hanger, so rotation
    /// pivots there.
    /// </summary>
    private readonly RotateTransform _sway = new(0, 45, 0);

    public YarnBall()
    {
        // Pivot at the thread's fixed origin (the top) so it swings rather than
        // flinging the ball about.
        var hanger = new Canvas { Width = 90, Height = 175, RenderTransform = _sway };

        hanger.Children.Add(new Line { X1 = 45, Y1 = 0, X2 = 45, Y2 = 126, Stroke = Hex(SoftPink), StrokeThickness = 1.4, Opacity = 0.7 });
        // Two half arcs draw a full circle of radius 23 centred at 45,148, so the ball spans y 125
        // to 171 and meets the thread ending at 126.
        hanger.Children.Add(MakePath("M 45,148 m -23,0 a 23,23 0 1,0 46,0 a 23,23 0 1,0 -46,0", Hex(Pink)));

        // Wraps of lighter pink thread and a little tail of thread: reads as
        // yarn from a few feet away.
        var wrap = Hex(SoftPink);
        hanger.Children.Add(MakePath("M 26,136 C 36,140 52,141 66,133", null, wrap, 1.6));
        hanger.Children.Add(MakePath("M 23,147 C 36,153 55,154 68,146", null, wrap, 1.6));
        hanger.Children.Add(MakePath("M 27,161 C 38,165 52,165 63,159", null, wrap, 1.6));
        hanger.Children.Add(MakePath("M 34,128 C 30,140 31,158 39,170", null, wrap, 1.6));
        hanger.Children.Add(MakePath("M 54,127 C 60,139 60,157 53,170", null, wrap, 1.6));
        hanger.Children.Add(MakePath("M 66,158 C 74,162 76,168 71,172 C 67,175 62,172 65,168", null, Hex(Pink), 1.6));

        Children.Add(new Viewbox { Child = hanger, Stretch = Stretch.Uniform, VerticalAlignment = VerticalAlignment.Top });
    }

    protected override void Animate(bool on)
    {
        _sway.BeginAnimation(RotateTransform.AngleProperty,
            on ? new DoubleAnimation(-6, 6, TimeSpan.FromSeconds(2.8)) { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever, EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut } }
               : null);
    }
}

/// <summary>
/// A calm sprinkle of soft paw prints and the odd heart drifting up the
/// canvas, each turning gently as it goes.
/// </summary>
public sealed class FloatingPaws : CatDecor
{
    private const string Heart = "M 10,17 C 4,12 0,9 0,5 C 0,2 2.5,0 5,0 C 7,0 9,1.3 10,3 C 11,1.3 13,0 15,0 C 17.5,0 20,2 20,5 C 20,9 16,12 10,17 Z";
    private static readonly string[] Colours = { Pink, Lavender, BabyBlue };

    private readonly Canvas _canvas = new() { ClipToBounds = true };
    /// <summary>
    /// The fixed seed gives the same layout sequence on each run. Every Build continues the same
    /// generator, though, so a rebuild gets new positions.
    /// </summary>
    private readonly Random _random = new(3);
    private bool _animated;

    public FloatingPaws()
    {
        Children.Add(_canvas);
        // Counts, spacing and the travel distance all depend on the size, so a resize rebuilds,
        // but only while the decoration is active.
        SizeChanged += (_, _) => { if (Active) Build(); };
    }

    protected override void Animate(bool on) { _animated = on; Build(); }

    private void Build()
    {
        // Clearing first means repeated Animate or resize calls replace the shapes rather than
        // piling them up. Their animations repeat forever, so they are stopped first.
        foreach (FrameworkElement old in _canvas.Children)
        {
            old.BeginAnimation(Canvas.TopProperty, null);
            old.RenderTransform.BeginAnimation(RotateTransform.AngleProperty, null);
        }
        _canvas.Children.Clear();
        var width = ActualWidth;
        var height = ActualHeight;
        // Skipped until the control has been laid out, since ActualWidth and ActualHeight are 0
        // before then.
        if (width < 10 || height < 10) return;

        // About one shape per 32000 square pixels, kept between 6 and 22. For example, 800x600
        // gives 480000/32000 = 15.
        var count = (int)Math.Clamp(width * height / 32000, 6, 22);
        for (var i = 0; i < count; i++)
        {
            var fill = Hex(Colours[_random.Next(Colours.Length)]);
            var heart = _random.NextDouble() < 0.3;
            var size = heart ? 9 + _random.NextDouble() * 6 : 14 + _random.NextDouble() * 12;

            // A paw mostly, with the odd heart among them.
            FrameworkElement shape = heart
                ? new Viewbox { Child = MakePath(Heart, fill), Width = size, Height = size * 0.85 }
                : new Viewbox { Child = PawCanvas(fill), Width = size, Height = size };
            shape.Opacity = 0.07 + _random.NextDouble() * 0.11;
            var spin = new RotateTransform(-25 + _random.NextDouble() * 50);
            shape.RenderTransformOrigin = new Point(0.5, 0.5);
            shape.RenderTransform = spin;
            // Subtracting size keeps each shape's left edge so the shape fits inside the width.
            Canvas.SetLeft(shape, _random.NextDouble() * (width - size));
            Canvas.SetTop(shape, _random.NextDouble() * height);
            _canvas.Children.Add(shape);

            if (!_animated) continue;
            var seconds = 22 + _random.NextDouble() * 18;
            // Travels from just below the bottom (height+20) to above the top (-40), so shapes
            // enter and leave out of sight.
            shape.BeginAnimation(Canvas.TopProperty, new DoubleAnimation(height + 20, -40, TimeSpan.FromSeconds(seconds))
            {
                RepeatBehavior = RepeatBehavior.Forever,
                BeginTime = -TimeSpan.FromSeconds(_random.NextDouble() * seconds),
            });
            // Wobbles ±12° around each shape's own random starting angle.
            spin.BeginAnimation(RotateTransform.AngleProperty, new DoubleAnimation(spin.Angle - 12, spin.Angle + 12, TimeSpan.FromSeconds(3 + _random.NextDouble() * 3))
            {
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever,
                BeginTime = -TimeSpan.FromSeconds(_random.NextDouble() * 3),
                EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut },
            });
        }
    }
}
