namespace Branetor.Services;

/// <summary>A named category of data kept on disk.</summary>
public sealed record StorageItem(string Key, string Name, string Description, long Bytes);
