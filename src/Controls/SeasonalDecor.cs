using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using Path = System.Windows.Shapes.Path;
using Branetor.Settings;
using Branetor.Theming;

namespace Branetor.Controls;

/// <summary>
/// A non-interactive layer of themed shapes that is only visible while its theme is active.
/// Subclasses build their shapes in <see cref="Animate"/>; this base shows or hides the layer
/// when it loads and whenever the theme changes.
/// </summary>
public abstract class SeasonalDecor : Grid
{
    private readonly string _themeId;

    protected SeasonalDecor(string themeId)
    {
        _themeId = themeId;
        // Pure decoration: never intercepts clicks or keyboard focus meant for the UI beneath.
        IsHitTestVisible = false;
        Focusable = false;
        // Hidden until loaded and checked against the current theme, so it never flashes under
        // another theme.
        Visibility = Visibility.Collapsed;

        // Subscribes only while loaded and unsubscribes on unload, so the static event does not
        // keep unloaded layers alive.
        Loaded += (_, _) =>
        {
            ThemeManager.ThemeChanged += OnTheme;
            Update();
        };
        Unloaded += (_, _) => ThemeManager.ThemeChanged -= OnTheme;
    }

    /// <summary>Whether this layer should currently draw, i.e. whether its theme is the active one.</summary>
    public bool Active => ThemeManager.Current.Id == _themeId;

    private void OnTheme(object? sender, ThemePreset theme)
    {
        // Defer so other theme subscribers finish first.
        Dispatcher.InvokeAsync(Update);
    }

    private void Update()
    {
        Visibility = Active ? Visibility.Visible : Visibility.Collapsed;
        // Animate runs only when the theme is active; a layer that turns inactive is collapsed but
        // Animate is not called.
        if (Active)
        {
            // The lightweight launcher setting passes false so subclasses can skip animation.
            Animate(!AppSettings.Current.LightweightLauncher);
        }
    }

    /// <summary>Subclasses build + animate their children here when <paramref name="on"/> is true.</summary>
    protected virtual void Animate(bool on) { }

    /// <summary>Helper: parse an SVG-style path with per-shape fill/stroke.</summary>
    protected static Path MakePath(string data, Brush fill, Brush? stroke = null, double thickness = 1.0)
    {
        return new Path
        {
            Data = Geometry.Parse(data),
            Fill = fill,
            Stroke = stroke,
            StrokeThickness = thickness,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            StrokeLineJoin = PenLineJoin.Round,
        };
    }
}

/// <summary>Decor layer bound to the Halloween theme.</summary>
public abstract class SpookyDecor : SeasonalDecor
{
    /// <summary>
    /// The id must match the Halloween theme preset's Id exactly or this layer never shows.
    /// </summary>
    protected SpookyDecor() : base("halloween") { }
}
