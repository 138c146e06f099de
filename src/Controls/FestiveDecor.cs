using System.Windows.Media;

namespace Branetor.Controls;

/// <summary>
/// Shared helpers for the Christmas season's decorations.
/// </summary>
public abstract class FestiveDecor : SeasonalDecor
{
    protected FestiveDecor() : base("christmas") { }

    /// <summary>
    /// These brushes are not frozen, unlike CatDecor.Hex, so they stay mutable and tied to the
    /// creating thread.
    /// </summary>
    protected static Brush Hex(string hex) => new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
}
