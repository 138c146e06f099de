namespace Branetor.Services;

/// <summary>
/// A crosshair as the crosshair maker draws it. Sizes are in pixels at 64×64, Opacity is a fraction.
/// </summary>
public sealed class CrosshairDesign
{
    public string Shape { get; set; } = "cross";
    public string Color { get; set; } = "#FFFFFF";
    public double Size { get; set; } = 10;
    public double Thickness { get; set; } = 2;
    public double Gap { get; set; } = 3;
    public double Opacity { get; set; } = 1;
    public bool Outline { get; set; } = true;

    public CrosshairDesign Copy() => (CrosshairDesign)MemberwiseClone();
}

/// <summary>A game's own crosshair, used instead of the global one when that game is launched.</summary>
public sealed class GameCrosshair
{
    public long UniverseId { get; set; }
    public long PlaceId { get; set; }
    public string Name { get; set; } = "";
    public CrosshairDesign Design { get; set; } = new();
    /// <summary>Used as the shift-lock icon.</summary>
    public bool ShiftLock { get; set; } = true;
    /// <summary>Used as the mouse cursor.</summary>
    public bool Cursor { get; set; }
}
