using Branetor.Settings;

namespace Branetor.Services;

/// <summary>Private notes per game: what the user found works, codes, sensitivity, anything.</summary>
public static class GameNotes
{
    /// <summary>Fired after a save so the open window can refresh its notes card.</summary>
    public static event Action? Changed;

    private static string FilePath => Path.Combine(AppSettings.DataFolder, "notes.json");

    public static Dictionary<long, string> Load() => JsonStore.Load<Dictionary<long, string>>(FilePath) ?? new();

    /// <summary>
    /// A missing note reads as an empty string, never null.
    /// </summary>
    public static string Get(long universeId) => Load().GetValueOrDefault(universeId, "");

    public static void Set(long universeId, string text)
    {
        var all = Load();
        // Saving blank or whitespace-only text deletes the note instead of storing an empty entry.
        if (string.IsNullOrWhiteSpace(text)) all.Remove(universeId);
        else all[universeId] = text.Length > 5000 ? text[..5000] : text;
        JsonStore.Save(FilePath, all);
        Changed?.Invoke();
    }
}
