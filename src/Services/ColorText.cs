using System.Globalization;

namespace Branetor.Services;

/// <summary>"#RRGGBB" colour text, as the theme and crosshair settings store it.</summary>
public static class ColorText
{
    /// <summary>Reads "#RRGGBB" or "RRGGBB"; null for anything else.</summary>
    public static (byte r, byte g, byte b)? Parse(string? hex)
    {
        var text = hex?.Trim().TrimStart('#');
        if (text is not { Length: 6 } || !int.TryParse(text, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var value))
            return null;
        return ((byte)(value >> 16), (byte)(value >> 8), (byte)value);
    }

    public static string ToHex(byte r, byte g, byte b) => $"#{r:X2}{g:X2}{b:X2}";

    /// <summary>
    /// Whether dark text reads better than white on this colour (relative luminance as WCAG defines it).
    /// </summary>
    public static bool PrefersDarkText(byte r, byte g, byte b)
    {
        static double Channel(byte c)
        {
            var s = c / 255.0;
            return s <= 0.03928 ? s / 12.92 : Math.Pow((s + 0.055) / 1.055, 2.4);
        }
        var luminance = 0.2126 * Channel(r) + 0.7152 * Channel(g) + 0.0722 * Channel(b);
        // Contrast with black (L+0.05)/0.05 beats contrast with white 1.05/(L+0.05) above L≈0.179.
        return luminance > 0.179;
    }
}
