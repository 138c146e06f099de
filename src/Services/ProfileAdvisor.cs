using Branetor.Settings;

namespace Branetor.Services;

/// <summary>A suggested per-game profile, discovered from how the game actually plays.</summary>
public sealed record ProfileSuggestion(long UniverseId, long PlaceId, string Name, string Reason, PerformanceSnapshot Settings);

/// <summary>
/// Works out per-game settings from the session history and finds the games that need a
/// lighter setup.
/// </summary>
public static class ProfileAdvisor
{
    /// <summary>
    /// A place above this average CPU uses enough of a machine that trading effects for stability
    /// is clearly worth offering.
    /// </summary>
    public const double HeavyCpu = 35;

    /// <summary>Above this the suggestion also caps the frame rate.</summary>
    public const double VeryHeavyCpu = 55;

    /// <summary>A place using more memory than this is offered a lighter texture setting.</summary>
    public const double HeavyRamMb = 3500;

    /// <summary>
    /// Both gates must pass: at least two sessions and at least ten minutes in total, so one long
    /// run or a few brief launches never trigger a suggestion.
    /// </summary>
    private const int MinSessions = 2;
    private const double MinMinutes = 10;

    public static List<ProfileSuggestion> Suggest(IReadOnlyList<SessionRecord> sessions, IReadOnlyList<GameProfile> profiles, IReadOnlyList<RecentGame> games, AppSettings current)
    {
        List<ProfileSuggestion> found = new();
        foreach (RecentGame game in games)
        {
            if (profiles.Any(p => p.UniverseId == game.UniverseId)) continue; // already tailored
            if (current.DismissedSuggestions.Contains(game.UniverseId)) continue;

            // Only sessions that saw exactly one universe count, so a session that hopped between
            // games never mixes its load into another game's average.
            var history = sessions.Where(s => s.UniverseIds.Count == 1 && s.UniverseIds[0] == game.UniverseId).ToList();
            if (history.Count < MinSessions) continue;
            if (history.Sum(s => s.Minutes) < MinMinutes) continue;

            // CPU is averaged but RAM takes the peak, so a single memory-hungry session is enough
            // to offer lighter textures.
            double avgCpu = history.Average(s => s.AvgCpu);
            double peakRam = history.Max(s => s.PeakRamMb);
            bool heavy = avgCpu >= HeavyCpu;
            bool memoryHeavy = peakRam >= HeavyRamMb;
            if (!heavy && !memoryHeavy) continue; // light games need nothing — don't nag

            // Starts from the user's current settings and only ever tightens them, so every other
            // setting in the suggestion matches what the user already has.
            PerformanceSnapshot settings = PerformanceSnapshot.Capture(current);
            List<string> why = new();

            // Order: graphics quality first, then the cap, then memory.
            if (settings.RobloxGraphicsQuality is -1 or 0 or > 3) { settings.RobloxGraphicsQuality = 3; why.Add("graphics 3"); }
            // A cap of 0 means no cap, so it counts as higher than 60; a cap of 60 or lower is
            // kept.
            if (avgCpu >= VeryHeavyCpu && (settings.RobloxFpsCap == 0 || settings.RobloxFpsCap > 60)) { settings.RobloxFpsCap = 60; why.Add("60 FPS cap"); }
            if (memoryHeavy && !settings.NoTextures) { settings.NoTextures = true; why.Add("no textures"); }

            // A heavy game whose settings are already this light gets no suggestion, so no empty
            // advice is shown.
            if (why.Count == 0) continue; // already at what we'd suggest

            string load = (heavy, memoryHeavy) switch
            {
                (true, true) => $"uses about {avgCpu:0}% of your CPU and up to {SessionFormat.Ram(peakRam)} of RAM",
                (true, false) => $"uses about {avgCpu:0}% of your CPU",
                _ => $"uses up to {SessionFormat.Ram(peakRam)} of RAM"
            };

            found.Add(new ProfileSuggestion(game.UniverseId, game.PlaceId, game.Name,
                $"{game.Name} {load}. Try {string.Join(", ", why)} just for this game.", settings));
        }
        return found;
    }
}
