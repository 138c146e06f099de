/*
 * Collects frame-rate samples for one play session and, when it ends, saves an FpsSession summary
 * to a JSON history file. Callers run Begin, then SetGame and Add as data arrives, then End. The
 * sample list and the game fields are static state shared under one lock on Samples. End copies
 * that state out under the lock, summarises it, puts it first in the saved history, trims the
 * history to MaxSessions and raises Changed.
 */
using Branetor.Settings;

namespace Branetor.Services;

/// <summary>One play session's frame rate, summarised the way FPS tools report it.</summary>
public sealed class FpsSession
{
    public DateTime At { get; set; }
    public string Game { get; set; } = "";
    public long UniverseId { get; set; }
    public int Avg { get; set; }
    /// <summary>The average of the slowest 1% of samples.</summary>
    public int Low1 { get; set; }
    public int Max { get; set; }
    public int Seconds { get; set; }
    public List<int> Graph { get; set; } = new();
}

/// <summary>
/// Collects frame-rate samples during a play session and keeps a summary of its shape.
/// </summary>
public static class FpsHistory
{
    /// <summary>
    /// Also serves as the lock for _started, _universeId and _game, so a session's fields are read
    /// and reset together.
    /// </summary>
    private static readonly List<double> Samples = new();
    private static DateTime _started;
    private static long _universeId;
    private static string _game = "";
    private static string FilePath => Path.Combine(AppSettings.DataFolder, "fps-history.json");
    public const int MaxSessions = 100;
    private const int GraphPoints = 120;

    /// <summary>Fired when a summary is saved, so an open window can show it at once.</summary>
    public static event Action? Changed;

    public static List<FpsSession> Load() => JsonStore.Load<List<FpsSession>>(FilePath) ?? new();

    public static void Begin()
    {
        lock (Samples) { Samples.Clear(); _started = DateTime.Now; _universeId = 0; _game = ""; }
    }

    public static void SetGame(long universeId, string name)
    {
        lock (Samples) { _universeId = universeId; if (!string.IsNullOrEmpty(name)) _game = name; }
    }

    public static void Add(double fps)
    {
        // Zero, negative and NaN readings are dropped so they can't pull down the average or the
        // 1% low.
        if (fps <= 0 || double.IsNaN(fps)) return;
        lock (Samples) Samples.Add(fps);
    }

    public static FpsSession? Summarise(IReadOnlyList<double> values)
    {
        if (values.Count < 10) return null;
        var sorted = values.OrderBy(v => v).ToList();
        // One percent of the sample count, at least one: 250 samples average the 2 slowest, and 50
        // samples use only the slowest.
        int bottom = Math.Max(1, sorted.Count / 100);
        // Groups consecutive samples so the graph has about GraphPoints points at most: 300
        // samples give step 3 and 100 points, and a shorter last group is averaged on its own.
        int step = Math.Max(1, (int)Math.Ceiling(values.Count / (double)GraphPoints));
        var graph = new List<int>();
        for (int i = 0; i < values.Count; i += step) graph.Add((int)Math.Round(values.Skip(i).Take(step).Average()));
        return new FpsSession
        {
            Avg = (int)Math.Round(values.Average()),
            Low1 = (int)Math.Round(sorted.Take(bottom).Average()),
            Max = (int)Math.Round(sorted[^1]),
            Graph = graph
        };
    }

    /// <summary>Close the session: summarise what was sampled and keep it.</summary>
    public static FpsSession? End()
    {
        List<double> values;
        DateTime start;
        long uid;
        string game;
        // Copying and clearing under the lock means Add calls made during the save go into a fresh
        // list.
        lock (Samples) { values = Samples.ToList(); Samples.Clear(); start = _started; uid = _universeId; game = _game; }
        var session = Summarise(values);
        // With fewer than ten samples, nothing is saved and Changed is not raised.
        if (session == null) return null;
        session.At = start;
        session.UniverseId = uid;
        session.Game = game.Length > 0 ? game : "Roblox";
        session.Seconds = (int)(DateTime.Now - start).TotalSeconds;
        var all = Load();
        // Newest first, so trimming from the end drops the oldest sessions.
        all.Insert(0, session);
        if (all.Count > MaxSessions) all.RemoveRange(MaxSessions, all.Count - MaxSessions);
        JsonStore.Save(FilePath, all);
        Log.Info($"FPS history: {session.Avg} average, {session.Low1} 1% low ({values.Count} samples)");
        Changed?.Invoke();
        return session;
    }
}
