namespace Branetor.Services;

/// <param name="Files">The files this mod installed.</param>
public sealed record InstalledMod(string Id, string Name, string Version, List<string> Files);
