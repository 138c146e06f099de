using System;
using System.IO;
using Branetor.Settings;

namespace Branetor.Services;

// One pending test for one game: run A with the current setup, run B with stock settings.
public sealed class AbTestState
{
    public string Name { get; set; } = "";
    public long UniverseId { get; set; }
    public long PlaceId { get; set; }
    public SessionRecord? A { get; set; }
    public SessionRecord? B { get; set; }
    public string? Note { get; set; }

    /// <summary>
    /// Both runs must be kept before a verdict is possible. Short runs never fill A or B.
    /// </summary>
    public bool Done => A is not null && B is not null;
    /// <summary>
    /// A runs first. Once A is kept, every later session goes to B, and a second B replaces the
    /// first.
    /// </summary>
    public string NextVariant => A is null ? "A" : "B";
}

public static class AbTest
{
    // Anything shorter than this tells us nothing, so it doesn't count.
    public const double MinimumMinutes = 2.0;

    public static event Action? Changed;

    private static string FilePath => Path.Combine(AppSettings.DataFolder, "abtest.json");

    // Which variant the next recorded session belongs to, set just before we launch it.
    public static string? PendingVariant { get; set; }

    public static AbTestState? Load() => JsonStore.Load<AbTestState>(FilePath);

    /// <summary>
    /// Replaces any test already running, along with its results.
    /// </summary>
    public static void Start(RecentGame game)
    {
        JsonStore.Save(FilePath, new AbTestState
        {
            UniverseId = game.UniverseId,
            PlaceId = game.PlaceId,
            Name = game.Name,
        });
        Changed?.Invoke();
    }

    public static void Cancel()
    {
        try { File.Delete(FilePath); } catch { }
        PendingVariant = null;
        Changed?.Invoke();
    }

    // The settings to launch a variant with. Variant B is stock Roblox.
    public static AppSettings SettingsFor(string variant, AppSettings current)
    {
        // Works on a clone, so launching variant B never changes the user's saved settings.
        var settings = current.Clone();
        if (variant == "B")
            PerformanceSnapshot.RobloxDefaults.ApplyTo(settings);
        return settings;
    }

    // Called when any game session finishes. Keeps the result only if a variant was pending
    // and a test is running.
    public static void OnSessionEnded(SessionRecord record)
    {
        var variant = PendingVariant;
        // Cleared before anything else, so one launch can fill at most one result, even when no
        // test is running.
        PendingVariant = null;

        var state = Load();
        if (variant is null || state is null)
            return;

        if (record.Minutes < MinimumMinutes)
        {
            // The variant stays empty, so NextVariant points at the same run again.
            state.Note = $"Run {variant} was under {MinimumMinutes:0} minutes, which is too short to measure. Play it again.";
        }
        else
        {
            if (variant == "A") state.A = record;
            else state.B = record;
            state.Note = null;
        }

        JsonStore.Save(FilePath, state);
        Changed?.Invoke();
    }

    // A verdict in plain words. Small differences aren't worth acting on.
    public static string Verdict(AbTestState test)
    {
        if (!test.Done)
            return "";

        // A positive difference means the boosted run (A) used more. CPU is compared in absolute
        // points.
        var cpu = test.A!.AvgCpu - test.B!.AvgCpu;
        // RAM is a percentage of stock. A at 900 MB against B at 1000 MB gives -10, which reads as
        // "10% less RAM".
        var ram = test.B.AvgRamMb > 0 ? (test.A.AvgRamMb - test.B.AvgRamMb) / test.B.AvgRamMb * 100 : 0;

        var cpuPart = Math.Abs(cpu) < 2 ? "about the same CPU use"
            : cpu < 0 ? $"{-cpu:0} points less CPU" : $"{cpu:0} points more CPU";
        var ramPart = Math.Abs(ram) < 5 ? "similar RAM"
            : ram < 0 ? $"{-ram:0}% less RAM" : $"{ram:0}% more RAM";

        // Helping wins over hurting. Less CPU together with more RAM still counts as helping.
        var helping = cpu <= -2 || ram <= -5;
        var hurting = cpu >= 2 || ram >= 5;
        var say = helping ? "Your boosts are helping." :
                  hurting ? "Your boosts made Roblox work harder here. Try a lighter setup for this game." :
                  "Not much difference in this game.";

        return $"With your boosts: {cpuPart}, {ramPart}. {say}";
    }
}
