using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Branetor.Settings;

namespace Branetor.Services;

/// <summary>
/// Draws a <see cref="CrosshairDesign"/> as the 64×64 image Roblox shows, and installs the everywhere
/// crosshair: the saved PNG that ModManager lays over Roblox's shift-lock icon and, when picked, the
/// custom cursor. The mark is centred, which is where Roblox puts the pointer of both.
/// </summary>
public static class Crosshair
{
    /// <summary>The name the custom cursor carries while it is the crosshair (the Mods page and the maker check it).</summary>
    private const string CursorName = "your crosshair";

    /// <summary>The shapes the maker offers. Dot, ring and ring-dot have no arms, so they ignore the gap.</summary>
    public static IReadOnlyList<(string Id, string Label)> Shapes { get; } =
    [
        ("cross", "Cross"),
        ("cross-dot", "Cross and dot"),
        ("dot", "Dot"),
        ("ring", "Ring"),
        ("ring-dot", "Ring and dot"),
    ];

    /// <summary>Preset colours as "#RRGGBB"; any other hex can be typed in.</summary>
    public static IReadOnlyList<string> Colors { get; } =
    [
        "#FFFFFF", "#00FF66", "#FF3B3B", "#00E5FF", "#FFE600", "#FF8800", "#FF4FD8", "#000000",
    ];

    /// <summary>The saved everywhere crosshair, used as the shift-lock icon when that's switched on.</summary>
    public static string ShiftLockPath => Path.Combine(AppSettings.DataFolder, "Crosshair.png");

    /// <summary>Roblox's shift-lock icon, relative to the Roblox version folder.</summary>
    public static string ShiftLockFile => Path.Combine("content", "textures", "MouseLockedCursor.png");

    /// <summary>
    /// Draws the design: 64×64 pixels at scale 1, (64·scale)² at a larger scale for previews.
    /// </summary>
    public static BitmapSource Render(CrosshairDesign design, double scale)
    {
        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            dc.PushTransform(new ScaleTransform(scale, scale));
            dc.PushOpacity(Math.Clamp(design.Opacity, 0, 1));
            Color color;
            try { color = (Color)ColorConverter.ConvertFromString(design.Color); }
            catch (FormatException) { color = System.Windows.Media.Colors.White; }
            // The outline is the same mark a pixel wider on each side, drawn first in dark grey.
            if (design.Outline) Draw(dc, design, new SolidColorBrush(Color.FromArgb(220, 0, 0, 0)), 1);
            Draw(dc, design, new SolidColorBrush(color), 0);
        }

        var size = (int)Math.Round(64 * scale);
        // 96 DPI makes device-independent units equal pixels.
        var bitmap = new RenderTargetBitmap(size, size, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        bitmap.Freeze();
        return bitmap;
    }

    /// <summary>
    /// Saves the design as the crosshair for all games: the PNG at <see cref="ShiftLockPath"/> always,
    /// shift lock and the custom cursor switched to what was picked. ModManager lays it in on the next launch.
    /// </summary>
    public static void Install(CrosshairDesign design, bool forShiftLock, bool forCursor)
    {
        WritePng(design, ShiftLockPath);

        var settings = AppSettings.Current;
        settings.Crosshair = design.Copy();
        settings.UseCustomShiftLock = forShiftLock;
        if (forCursor)
        {
            // The same 64×64 image, centred, so the pointer sits in the middle of the mark.
            File.Copy(ShiftLockPath, ModManager.CustomCursorPath, true);
            settings.CustomCursorName = CursorName;
            settings.UseCustomCursor = true;
        }
        // A cursor the user picked as a picture stays; only the crosshair cursor goes.
        else if (settings.CustomCursorName == CursorName)
        {
            settings.UseCustomCursor = false;
        }
        AppSettings.Save();
        Log.Info($"Crosshair installed (shift lock: {forShiftLock}, cursor: {forCursor})");
    }

    /// <summary>Renders the design at 64×64 and writes it as a PNG.</summary>
    internal static void WritePng(CrosshairDesign design, string path)
    {
        var png = new PngBitmapEncoder();
        png.Frames.Add(BitmapFrame.Create(Render(design, 1)));
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var stream = File.Create(path);
        png.Save(stream);
    }

    /// <summary>
    /// One pass of the mark around the centre (32,32). <paramref name="grow"/> widens every part by
    /// that many pixels on each side, for the outline.
    /// </summary>
    private static void Draw(DrawingContext dc, CrosshairDesign d, Brush brush, double grow)
    {
        const double c = 32, edge = 31;
        var t = Math.Max(1, d.Thickness);
        // Arms start at whole pixels, so an odd thickness stays crisp half a pixel off centre.
        var from = c - Math.Floor(t / 2);

        void Arms()
        {
            var inner = Math.Max(0, d.Gap);
            var outer = Math.Min(edge, inner + d.Size);
            if (outer <= inner) return;
            var len = outer - inner;
            dc.DrawRectangle(brush, null, new Rect(from - grow, c - outer - grow, t + 2 * grow, len + 2 * grow));        // up
            dc.DrawRectangle(brush, null, new Rect(from - grow, c + inner - grow, t + 2 * grow, len + 2 * grow));        // down
            dc.DrawRectangle(brush, null, new Rect(c - outer - grow, from - grow, len + 2 * grow, t + 2 * grow));        // left
            dc.DrawRectangle(brush, null, new Rect(c + inner - grow, from - grow, len + 2 * grow, t + 2 * grow));        // right
        }

        void Dot(double diameter) =>
            dc.DrawEllipse(brush, null, new Point(c, c), diameter / 2 + grow, diameter / 2 + grow);

        void Ring()
        {
            // The ring's radius is the size, kept inside the image with its stroke.
            var radius = Math.Min(d.Size, edge - t / 2);
            dc.DrawEllipse(null, new Pen(brush, t + 2 * grow), new Point(c, c), radius, radius);
        }

        switch (d.Shape)
        {
            case "dot": Dot(d.Size); break;
            case "ring": Ring(); break;
            case "ring-dot": Ring(); Dot(t + 2); break;
            case "cross-dot": Arms(); Dot(t + 2); break;
            default: Arms(); break;
        }
    }
}
