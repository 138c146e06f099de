using System.Net;
using Branetor.Services;
using Branetor.Settings;
using Xunit;

namespace Branetor.Tests;

public class PerfTests
{
    private const long Gb = 1024L * 1024 * 1024;

    private static readonly HardwareInfo Weak = new("Celeron N4020", 2, 3.8, new GpuInfo("Intel UHD Graphics 600", 128L * 1024 * 1024, false), 60);
    private static readonly HardwareInfo Middle = new("Core i5-10400", 6, 15.9, new GpuInfo("NVIDIA GeForce GTX 1650", 4 * Gb, true), 90);
    private static readonly HardwareInfo Strong = new("Ryzen 7 7800X3D", 8, 31.9, new GpuInfo("NVIDIA GeForce RTX 4070", 12 * Gb, true), 144);

    [Fact]
    public void AutoTuneGivesEachMachineItsTierAndPlan()
    {
        var weak = AutoTune.Recommend(Weak);
        Assert.Equal("Low-end", weak.Tier);
        Assert.NotNull(weak.Tip);
        Assert.Contains(weak.Steps, s => s.ToString().StartsWith("Graphics quality 1:"));
        Assert.Contains(weak.Steps, s => s.ToString().StartsWith("FPS cap 60:"));
        Assert.Contains(weak.Steps, s => s.ToString().StartsWith("No textures"));
        Assert.Contains(weak.Steps, s => s.ToString().StartsWith("Lightweight launcher"));

        var middle = AutoTune.Recommend(Middle);
        Assert.Equal("Mid-range", middle.Tier);
        Assert.Null(middle.Tip);
        Assert.Contains(middle.Steps, s => s.ToString().StartsWith("Graphics quality 5:"));
        Assert.Contains(middle.Steps, s => s.ToString().StartsWith("FPS cap 90:"));
        Assert.DoesNotContain(middle.Steps, s => s.ToString().StartsWith("Lightweight"));

        var strong = AutoTune.Recommend(Strong);
        Assert.Equal("High-end", strong.Tier);
        Assert.Contains(strong.Steps, s => s.ToString().StartsWith("Graphics quality 10:"));
        Assert.Contains(strong.Steps, s => s.ToString().StartsWith("FPS cap 144:"));
        // Without a known refresh rate a strong PC runs uncapped.
        Assert.Contains(AutoTune.Recommend(Strong with { RefreshRate = 0 }).Steps, s => s.ToString().StartsWith("Uncapped FPS"));

        // Shared graphics keep even a lot of memory out of the top tier; a strong CPU lifts it to the middle.
        var integrated = Strong with { Gpu = new GpuInfo("AMD Radeon Graphics", 512L * 1024 * 1024, false) };
        Assert.Equal("Mid-range", AutoTune.Recommend(integrated).Tier);
        Assert.Equal("Low-end", AutoTune.Recommend(integrated with { Cores = 4 }).Tier);
    }

    [Fact]
    public void ApplyingAPlanWritesThePerformanceSettingsAndKeepsWhatWasOn()
    {
        var s = new AppSettings { HighProcessPriority = true, LightweightLauncher = false };
        foreach (var step in AutoTune.Recommend(Middle).Steps) step.Apply(s);

        Assert.Equal(5, s.RobloxGraphicsQuality);
        Assert.Equal(90, s.RobloxFpsCap);
        Assert.True(s.CalmBackgroundApps && s.EnableGameMode && s.DisableGameDvr && s.MaxPowerPlan && s.NoPowerThrottling);
        Assert.True(s.UseHighPerformanceGpu);
        Assert.True(s.HighProcessPriority);          // a plan only switches things on
        Assert.False(s.LightweightLauncher || s.NoTextures || s.DisableFullscreenOptimizations);

        var weak = new AppSettings();
        foreach (var step in AutoTune.Recommend(Weak).Steps) step.Apply(weak);
        Assert.True(weak.LightweightLauncher && weak.NoTextures && weak.HighProcessPriority && weak.DisableFullscreenOptimizations);
        Assert.False(weak.UseHighPerformanceGpu);    // no dedicated card to switch to
    }

    [Fact]
    public void ConnectionVerdictsFollowTheTimings()
    {
        var good = ConnectionCheck.Summarize("Web", [20, 22, 20, 22]);
        Assert.Equal(21, good.AverageMs);
        Assert.Equal(2, good.JitterMs);
        Assert.Equal(0, good.LossPercent);
        Assert.Equal("Good", good.Verdict);

        // One lost ping in ten, jitter between replies only.
        var lossy = ConnectionCheck.Summarize("Web", [20, null, 20, 20, 20, 20, 20, 20, 20, 20]);
        Assert.Equal((10.0, 0.0, "Okay"), (lossy.LossPercent, lossy.JitterMs!.Value, lossy.Verdict));

        Assert.Equal("Okay", ConnectionCheck.Summarize("Web", [90, 90]).Verdict);
        Assert.Equal("Poor", ConnectionCheck.Summarize("Web", [160, 160]).Verdict);
        Assert.Equal("Poor", ConnectionCheck.Summarize("Web", [10, 90, 10]).Verdict);       // 80 ms of jitter
        Assert.Equal("Poor", ConnectionCheck.Summarize("Web", [20, null, 20, null, 20]).Verdict);

        var gone = ConnectionCheck.Summarize("Web", [null, null]);
        Assert.Null(gone.AverageMs);
        Assert.Equal((100.0, "Unreachable"), (gone.LossPercent, gone.Verdict));
    }

    [Fact]
    public async Task ServerFinderReadsAPageThroughItsFetchSeam()
    {
        var id = Guid.NewGuid().ToString();
        string? asked = null;
        var old = ServerFinder.Fetch;
        try
        {
            ServerFinder.Fetch = (url, _) =>
            {
                asked = url;
                return Task.FromResult($$"""
                    {"nextPageCursor":"next+1","data":[
                      {"id":"{{id}}","playing":7,"maxPlayers":12,"ping":48.5,"fps":59.9},
                      {"id":"not-a-guid","playing":1,"maxPlayers":12},
                      {"id":"{{Guid.NewGuid()}}","playing":3,"maxPlayers":12,"ping":null}]}
                    """);
            };
            var page = await ServerFinder.GetPageAsync(42, "a/b", fullestFirst: true, CancellationToken.None);

            Assert.Contains("/games/42/servers/Public?sortOrder=Desc", asked);
            Assert.EndsWith("&cursor=a%2Fb", asked);
            Assert.Equal("next+1", page.NextCursor);
            Assert.Equal(2, page.Servers.Count);
            Assert.Equal(new ServerInfo(id, 7, 12, 48.5, 59.9), page.Servers[0]);
            Assert.Null(page.Servers[1].Ping);

            // Roblox's rate limit becomes a message the page can show as it is.
            ServerFinder.Fetch = (_, _) => throw new HttpRequestException("429", null, HttpStatusCode.TooManyRequests);
            await Assert.ThrowsAsync<InvalidOperationException>(() => ServerFinder.GetPageAsync(42, null, false, CancellationToken.None));
        }
        finally { ServerFinder.Fetch = old; }
    }

    [Fact]
    public void ProfileAdvisorSuggestsLighterSettingsForHeavyGamesOnly()
    {
        static SessionRecord Session(long universe, double cpu, double ramMb, double minutes = 8) =>
            new() { UniverseIds = [universe], AvgCpu = cpu, PeakRamMb = ramMb, Minutes = minutes };

        var games = new List<RecentGame>
        {
            new() { UniverseId = 1, PlaceId = 11, Name = "Heavy" },
            new() { UniverseId = 2, PlaceId = 22, Name = "Light" },
            new() { UniverseId = 3, PlaceId = 33, Name = "Big" },
            new() { UniverseId = 4, PlaceId = 44, Name = "Profiled" },
            new() { UniverseId = 5, PlaceId = 55, Name = "Once" },
        };
        var sessions = new List<SessionRecord>
        {
            Session(1, 60, 1000), Session(1, 58, 1200),
            Session(2, 10, 800), Session(2, 12, 800),
            Session(3, 20, 4000), Session(3, 20, 1000),
            Session(4, 70, 1000), Session(4, 70, 1000),
            Session(5, 90, 5000, minutes: 30),
            // A session that visited two games counts for neither.
            new() { UniverseIds = [5, 2], AvgCpu = 90, PeakRamMb = 5000, Minutes = 30 },
        };
        var profiles = new List<GameProfile> { new() { UniverseId = 4 } };
        var settings = new AppSettings { RobloxFpsCap = 0, RobloxGraphicsQuality = -1 };

        var found = ProfileAdvisor.Suggest(sessions, profiles, games, settings);

        Assert.Equal(new[] { 1L, 3L }, found.Select(f => f.UniverseId));
        var heavy = found[0];
        Assert.Equal((11L, 3, 60, false), (heavy.PlaceId, heavy.Settings.RobloxGraphicsQuality, heavy.Settings.RobloxFpsCap, heavy.Settings.NoTextures));
        Assert.Contains("59% of your CPU", heavy.Reason);
        Assert.True(found[1].Settings.NoTextures);
        Assert.Equal(0, found[1].Settings.RobloxFpsCap);

        settings.DismissedSuggestions.Add(1);
        Assert.DoesNotContain(ProfileAdvisor.Suggest(sessions, profiles, games, settings), f => f.UniverseId == 1);
    }
}
