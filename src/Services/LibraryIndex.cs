namespace Branetor.Services;

/// <summary>
/// A downloadable mod: the card shown before committing to a download.
/// </summary>
public sealed class LibraryMod
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Author { get; set; } = "";

    /// <summary>
    /// Mods lacking a category land in "Other".
    /// </summary>
    public string Category { get; set; } = "Other";

    public string Description { get; set; } = "";
    public string Version { get; set; } = "1.0";

    public string Download { get; set; } = "";
    /// <summary>
    /// Hex digest for the downloaded file; empty when the index entry does not provide one.
    /// </summary>
    public string Sha256 { get; set; } = "";

    /// <summary>Optional preview image.</summary>
    public string? Preview { get; set; }

    /// <summary>Optional sound to hear before installing.</summary>
    public string? PreviewSound { get; set; }

    /// <summary>
    /// Download size in bytes, shown on the card before committing; zero when not given.
    /// </summary>
    public long Size { get; set; }

    /// <summary>The files this mod puts in place.</summary>
    public List<string> Files { get; set; } = [];
}

public sealed class LibraryIndex
{
    /// <summary>
    /// Format version of the index itself, separate from any mod's version.
    /// </summary>
    public int Version { get; set; } = 1;
    public List<LibraryMod> Mods { get; set; } = [];
}
