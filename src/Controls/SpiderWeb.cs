using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace Branetor.Controls;

/// <summary>Animated corner spiderweb for the Halloween theme. Top corners are subtle/background;
/// set Mirror for the opposite corner and ShowSpider=False for a bare web.</summary>
public sealed class SpiderWeb : SpookyDecor
{
    // Radial silk: 7 straight spokes from apex, sticky spiral rings between them,
    // and a deliberate GAP before the rim so the web reads as detached.
    private const string Web = "M 240,0 L 240.0,236.0 M 240,0 L 178.9,228.0 M 240,0 L 122.0,204.4 M 240,0 " +
                               "L 73.1,166.9 M 240,0 L 35.6,118.0 M 240,0 L 12.0,61.1 M 240,0 L 4.0,0.0 " +
                               "M 240.0,34.0 Q 236.2,29.0 231.2,32.8 Q 228.8,27.0 223.0,29.4 Q 222.2,23.2 216.0,24.0 Q 216.8,17.8 210.6,17.0 Q 213.0,11.2 207.2,8.8 Q 211.0,3.8 206.0,0.0 " +
                               "M 240.0,66.0 Q 232.6,56.3 222.9,63.8 Q 218.3,52.4 207.0,57.2 Q 205.4,45.0 193.3,46.7 Q 195.0,34.6 182.8,33.0 Q 187.6,21.7 176.2,17.1 Q 183.7,7.4 174.0,0.0 " +
                               "M 240.0,100.0 Q 228.8,85.3 214.1,96.6 Q 207.1,79.5 190.0,86.6 Q 187.6,68.2 169.3,70.7 Q 171.8,52.4 153.4,50.0 Q 160.5,32.9 143.4,25.9 Q 154.7,11.2 140.0,0.0 " +
                               "M 240.0,138.0 Q 224.5,117.7 204.3,133.3 Q 194.6,109.6 171.0,119.5 Q 167.8,94.2 142.4,97.6 Q 145.8,72.2 120.5,69.0 Q 130.4,45.4 106.7,35.7 Q 122.3,15.5 102.0,0.0 " +
                               "M 240.0,180.0 Q 219.8,153.5 193.4,173.9 Q 180.8,143.0 150.0,155.9 Q 145.8,122.8 112.7,127.3 Q 117.2,94.2 84.1,90.0 Q 97.0,59.2 66.1,46.6 Q 86.5,20.2 60.0,0.0 " +
                               "M 240.0,224.0 Q 214.9,191.0 182.0,216.4 Q 166.3,178.0 128.0,194.0 Q 122.7,152.8 81.6,158.4 Q 87.2,117.3 46.0,112.0 Q 62.0,73.7 23.6,58.0 Q 49.0,25.1 16.0,0.0";

    private const string Legs = "M -6,-3 L -15,-9 M -6,0 L -16,0 M -6,3 L -15,10 M -5,6 L -12,15 M 6,-3 L 15,-9 M 6,0 L 16,0 M 6,3 L 15,10 M 5,6 L 12,15";

    /// <summary>
    /// Changing Mirror rebuilds the whole visual tree; the shared _drop and _thread transforms are
    /// reused, so running animations carry over.
    /// </summary>
    public static readonly DependencyProperty MirrorProperty =
        DependencyProperty.Register(nameof(Mirror), typeof(bool), typeof(SpiderWeb), new PropertyMetadata(false, (d, _) => ((SpiderWeb)d).Build()));

    public bool Mirror { get => (bool)GetValue(MirrorProperty); set => SetValue(MirrorProperty, value); }

    /// <summary>
    /// Toggling ShowSpider also rebuilds; with it off, the transforms still animate but nothing
    /// renders them.
    /// </summary>
    public static readonly DependencyProperty ShowSpiderProperty =
        DependencyProperty.Register(nameof(ShowSpider), typeof(bool), typeof(SpiderWeb), new PropertyMetadata(true, (d, _) => ((SpiderWeb)d).Build()));

    public bool ShowSpider { get => (bool)GetValue(ShowSpiderProperty); set => SetValue(ShowSpiderProperty, value); }

    /// <summary>
    /// Created once per control so Build can run many times without orphaning the animated
    /// transforms.
    /// </summary>
    private readonly TranslateTransform _drop = new();
    private readonly ScaleTransform _thread = new(1, 1);

    public SpiderWeb() => Build();

    private void Build()
    {
        // Build runs from the constructor and from both property callbacks, so the old tree must
        // go first or webs would stack.
        Children.Clear();

        var canvas = new Canvas { Width = 240, Height = 240 };
        var webPath = SeasonalDecor.MakePath(Web, null, null, 1.1);
        webPath.SetResourceReference(Shape.StrokeProperty, "TextMutedBrush");
        webPath.Opacity = 0.32;
        canvas.Children.Add(webPath);

        if (ShowSpider)
        {
            // Its thread — a 1px vertical line it descends and climbs.
            var thread = new Line { X1 = 170, Y1 = 0, X2 = 170, Y2 = 118, StrokeThickness = 1, Opacity = 0.45 };
            thread.SetResourceReference(Shape.StrokeProperty, "TextMutedBrush");
            thread.RenderTransformOrigin = new Point(0, 0);
            // The thread's 118px base length sets the scale math in Animate.
            _thread.CenterY = 0; // scale the line from its anchor at the silk, not its midpoint
            thread.RenderTransform = _thread;
            canvas.Children.Add(thread);

            // Downy spider: soft charcoal body (black disappears against the dark UI), matte grey legs,
            // and near-invisible eyes so it reads "spider", not "cartoon".
            var spider = new Canvas { RenderTransform = _drop };

            var body = new Ellipse { Width = 14, Height = 16, Fill = new SolidColorBrush(Color.FromRgb(0x1A, 0x10, 0x12)), StrokeThickness = 1 };
            body.SetResourceReference(Shape.StrokeProperty, "TextMutedBrush");
            Canvas.SetLeft(body, -7);
            Canvas.SetTop(body, -8);

            var head = new Ellipse { Width = 9, Height = 8, Fill = body.Fill, StrokeThickness = 1 };
            head.SetResourceReference(Shape.StrokeProperty, "TextMutedBrush");
            Canvas.SetLeft(head, -4.5);
            Canvas.SetTop(head, -13);

            var legs = SeasonalDecor.MakePath(Legs, null, null, 1.4);
            legs.SetResourceReference(Shape.StrokeProperty, "TextMutedBrush");
            legs.Opacity = 0.8;

            var eyeL = new Ellipse { Width = 2.2, Height = 2.2 };
            eyeL.SetResourceReference(Shape.FillProperty, "AccentBrush");
            Canvas.SetLeft(eyeL, -2.7);
            Canvas.SetTop(eyeL, -11);
            var eyeR = new Ellipse { Width = 2.2, Height = 2.2 };
            eyeR.SetResourceReference(Shape.FillProperty, "AccentBrush");
            Canvas.SetLeft(eyeR, 0.5);
            Canvas.SetTop(eyeR, -11);

            foreach (UIElement child in new UIElement[] { legs, body, head, eyeL, eyeR })
                spider.Children.Add(child);
            // Spider origin sits 10px below the thread's end at 118; body and head are drawn at
            // negative offsets around this point.
            Canvas.SetLeft(spider, 170);
            Canvas.SetTop(spider, 128);
            canvas.Children.Add(spider);
        }

        // Viewbox scales the design uniformly and can never crop (preserve aspect is its contract) —
        // unlike Canvas, which just clips children past its 240x240 bounds.
        var view = new Viewbox { Child = canvas, Stretch = Stretch.Uniform };
        if (Mirror)
        {
            // Flip about the centre so the mirrored web stays in the same box rather than swinging
            // out of it.
            view.RenderTransformOrigin = new Point(0.5, 0.5);
            view.RenderTransform = new ScaleTransform(-1, 1);
        }

        Children.Add(view);
    }

    protected override void Animate(bool on)
    {
        // Passing null clears the animation and returns the property to its base value (0 drop,
        // scale 1).
        if (!on)
        {
            _drop.BeginAnimation(TranslateTransform.YProperty, null);
            _thread.BeginAnimation(ScaleTransform.ScaleYProperty, null);
            return;
        }

        // ~3.2s slow round trip, SineEase InOut, reversed via AutoReverse; the thread stretches
        // in step with the drop so the spider stays on it.
        var ease = new SineEase { EasingMode = EasingMode.EaseInOut };
        var dur = TimeSpan.FromSeconds(3.2);
        // Drop runs from -10 to 16, so the spider centre moves between 118 and 144 on the canvas.
        _drop.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(-10, 16, dur) { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever, EasingFunction = ease });
        // Scale is target length over 236; with the 118px line this gives 108 to 134, keeping the
        // thread end 10px above the spider centre at both extremes.
        _thread.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(216.0 / 236, 268.0 / 236, dur) { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever, EasingFunction = ease });
    }
}
