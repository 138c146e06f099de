namespace Branetor.Services;

/// <summary>A role badge from the project's badge list; Colors are hex strings for its gradient.</summary>
public sealed record SoulBadge(string Id, string Name, string Description, string Symbol, string[] Colors);

/// <summary>A showcase background; Plus marks the ones only Plus members can pick.</summary>
public sealed record Banner(string Id, string Name, string[] Colors, bool Plus);
