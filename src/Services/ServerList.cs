using Branetor.Settings;

namespace Branetor.Services;

/// <summary>
/// The last server the player was in (for the rejoin card) and the servers they starred, kept in
/// servers.json in the data folder.
/// </summary>
public static class ServerList
{
    private sealed class Store
    {
        public SavedServer? Last { get; set; }
        /// <summary>Newest first.</summary>
        public List<SavedServer> Saved { get; set; } = new();
    }

    private static readonly object Gate = new();

    private static string FilePath => Path.Combine(AppSettings.DataFolder, "servers.json");

    /// <summary>Raised when the last server or the starred servers change.</summary>
    public static event Action? Changed;

    public static SavedServer? Last => Load().Last;

    public static IReadOnlyList<SavedServer> Saved => Load().Saved;

    public static bool IsSaved(string jobId) => Load().Saved.Any(s => s.JobId == jobId);

    /// <summary>Notes the server just joined. The name may not be known yet; NameLast fills it in.</summary>
    public static void Remember(long placeId, long universeId, string? gameName, string jobId)
    {
        // Without a job id there is no server to go back to.
        if (jobId.Length == 0) return;
        lock (Gate)
        {
            var store = Load();
            // A game rejoined keeps the name it had; an unknown one shows by id until named.
            var name = gameName
                       ?? (store.Last is { } last && last.UniverseId == universeId ? last.Name : $"Game {universeId}");
            store.Last = new SavedServer(placeId, universeId, name, jobId, "", DateTime.Now);
            JsonStore.Save(FilePath, store);
        }
        Changed?.Invoke();
    }

    /// <summary>Names the last server's game once its details arrive, if it is still that game.</summary>
    public static void NameLast(long universeId, string gameName)
    {
        lock (Gate)
        {
            var store = Load();
            if (store.Last is not { } last || last.UniverseId != universeId || last.Name == gameName) return;
            store.Last = last with { Name = gameName };
            JsonStore.Save(FilePath, store);
        }
        Changed?.Invoke();
    }

    /// <summary>Stars a server; starring one again moves it to the top with the new note.</summary>
    public static void Save(long placeId, long universeId, string gameName, string jobId, string note)
    {
        lock (Gate)
        {
            var store = Load();
            store.Saved.RemoveAll(s => s.JobId == jobId);
            store.Saved.Insert(0, new SavedServer(placeId, universeId, gameName, jobId, note, DateTime.Now));
            JsonStore.Save(FilePath, store);
        }
        Changed?.Invoke();
    }

    public static void Unsave(string jobId)
    {
        lock (Gate)
        {
            var store = Load();
            if (store.Saved.RemoveAll(s => s.JobId == jobId) == 0) return;
            JsonStore.Save(FilePath, store);
        }
        Changed?.Invoke();
    }

    private static Store Load()
    {
        lock (Gate)
        {
            var store = JsonStore.Load<Store>(FilePath) ?? new Store();
            store.Saved ??= new();
            return store;
        }
    }
}
