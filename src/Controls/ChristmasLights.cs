using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using Path = System.Windows.Shapes.Path;

namespace Branetor.Controls;

/// <summary>
/// A string of bulbs along the top edge: a curved wire, a small dark socket
/// under each bulb, and each bulb softly glowing, its own pulse.
/// </summary>
public sealed class ChristmasLights : FestiveDecor
{
    private static readonly string[] Colours = { "#E6394A", "#3BD16F", "#F2C14E", "#4EA8F2" };

    private bool _animated;
    private readonly Canvas _canvas = new();
    private readonly Random _random = new(11);

    public ChristmasLights()
    {
        Height = 46;
        Children.Add(_canvas);
        SizeChanged += (_, _) => { if (Active) Build(); };
    }

    protected override void Animate(bool on) { _animated = on; Build(); }

    private void Build()
    {
        _canvas.Children.Clear();
        var width = ActualWidth;
        // Under 40 px wide nothing is drawn, not even the wire.
        if (width < 40) return;

        // There are at least three bulbs, and otherwise about one per 90 px. For example, a width
        // of 1000 gives 11 bulbs, 90.9 px apart.
        var bulbCount = Math.Max(3, (int)(width / 90));
        var step = width / bulbCount;

        // The wire: one continuous curve, sagging gently between bulbs.
        var figure = new PathFigure { StartPoint = new Point(0, 6) };
        for (var i = 0; i < bulbCount; i++)
            figure.Segments.Add(new QuadraticBezierSegment(new Point(step * (i + 0.5), 34), new Point(step * (i + 1), 6), true));
        var wire = new Path
        {
            Data = new PathGeometry(new[] { figure }),
            StrokeThickness = 1.6,
            Opacity = 0.7
        };
        // A resource reference rather than a fixed brush lets the wire follow theme changes to
        // BorderBrush.
        wire.SetResourceReference(Shape.StrokeProperty, "BorderBrush");
        _canvas.Children.Add(wire);

        for (var i = 0; i < bulbCount; i++)
        {
            // Colours cycle in array order, so neighbouring bulbs differ whenever there are at
            // least two colours.
            var colour = Hex(Colours[i % Colours.Length]);
            var bulb = new Canvas();
            Canvas.SetLeft(bulb, step * (i + 0.5));
            Canvas.SetTop(bulb, 20);   // hanging off the curve

            var halo = new Ellipse { Width = 22, Height = 26, Fill = colour, Opacity = 0.22 };
            // Offsets are half the sizes, which centres halo, socket and bulb on the bulb's x.
            Canvas.SetLeft(halo, -11);
            Canvas.SetTop(halo, -6);
            var socket = new Rectangle { Width = 5, Height = 5, RadiusX = 1, RadiusY = 1, Fill = Hex("#6B7D72") };
            Canvas.SetLeft(socket, -2.5);
            Canvas.SetTop(socket, -3);
            var lit = new Ellipse { Width = 9, Height = 14, Fill = colour };
            Canvas.SetLeft(lit, -4.5);
            Canvas.SetTop(lit, 0);

            bulb.Children.Add(halo);
            bulb.Children.Add(socket);
            bulb.Children.Add(lit);
            _canvas.Children.Add(bulb);

            if (!_animated) continue;
            // Not a switch-off but a brightness drop and recovery, each bulb
            // on its own period and phase. Every bulb flashing at once reads
            // as an animation, not as bulbs.
            var period = TimeSpan.FromSeconds(0.9 + _random.NextDouble() * 1.4);
            // Halo and bulb share one period but get separate start offsets, so halo and core
            // drift out of phase.
            halo.BeginAnimation(OpacityProperty, new DoubleAnimation(0.08, 0.45, period)
            {
                AutoReverse    = true,
                RepeatBehavior = RepeatBehavior.Forever,
                BeginTime      = -TimeSpan.FromSeconds(_random.NextDouble() * 2)
            });
            lit.BeginAnimation(OpacityProperty, new DoubleAnimation(0.65, 1.0, period)
            {
                AutoReverse    = true,
                RepeatBehavior = RepeatBehavior.Forever,
                BeginTime      = -TimeSpan.FromSeconds(_random.NextDouble() * 2)
            });
        }
    }
}
