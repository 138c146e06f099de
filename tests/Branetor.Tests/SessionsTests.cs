using Branetor.Services;
using Branetor.Settings;

namespace Branetor.Tests;

/// <summary>The Sessions page's A/B test and Wrapped, from the records a session leaves.</summary>
public class SessionsTests
{
    [Fact]
    public void AbTestKeepsOnlyLongEnoughRunsAndGivesAVerdict()
    {
        AbTest.Start(new RecentGame { Name = "Obby", UniverseId = 5, PlaceId = 50 });
        AbTest.PendingVariant = "A";
        AbTest.OnSessionEnded(new SessionRecord { Minutes = 1 });
        Assert.Equal("A", AbTest.Load()!.NextVariant);
        Assert.NotNull(AbTest.Load()!.Note);

        AbTest.PendingVariant = "A";
        AbTest.OnSessionEnded(new SessionRecord { Minutes = 10, AvgCpu = 20, AvgRamMb = 900 });
        AbTest.OnSessionEnded(new SessionRecord { Minutes = 10 });   // no variant pending: not kept
        Assert.Equal("B", AbTest.Load()!.NextVariant);

        var stock = AbTest.SettingsFor("B", new AppSettings { RobloxFpsCap = 144 });
        Assert.Equal(PerformanceSnapshot.RobloxDefaults.RobloxFpsCap, stock.RobloxFpsCap);

        AbTest.PendingVariant = "B";
        AbTest.OnSessionEnded(new SessionRecord { Minutes = 10, AvgCpu = 30, AvgRamMb = 1000 });
        var test = AbTest.Load()!;
        Assert.True(test.Done);
        Assert.Equal("With your boosts: 10 points less CPU, 10% less RAM. Your boosts are helping.", AbTest.Verdict(test));
        AbTest.Cancel();
    }

    [Fact]
    public void WrappedCountsAMonthsSittingsNewGamesAndTopGames()
    {
        Directory.CreateDirectory(AppSettings.DataFolder);
        File.WriteAllText(Path.Combine(AppSettings.DataFolder, "playtime.json"), "[]");
        void Play(long id, string name, DateTime start, double minutes) =>
            Playtime.Add(new PlaySegment { UniverseId = id, Name = name, Start = start, Minutes = minutes });
        Play(1, "Old favourite", new DateTime(2024, 2, 10, 20, 0, 0), 30);
        Play(1, "Old favourite", new DateTime(2024, 3, 2, 20, 0, 0), 40);
        Play(2, "New one", new DateTime(2024, 3, 2, 20, 42, 0), 50);   // two minutes after: the same sitting
        Play(2, "New one", new DateTime(2024, 3, 9, 9, 0, 0), 20);

        var stats = Wrapped.Compute(Wrapped.Month(new DateTime(2024, 3, 15)));
        Assert.Equal((110.0, 30.0, 2, 2, 1), (stats.TotalMinutes, stats.PreviousMinutes, stats.DaysPlayed, stats.Games, stats.NewGames));
        Assert.Equal((90.0, "Old favourite"), (stats.LongestSittingMinutes, stats.LongestSittingGame));
        Assert.Equal(["New one", "Old favourite"], stats.TopGames.Select(g => g.Name));
        Assert.Equal("Evening Player", stats.Vibe);
        Assert.True(Wrapped.Compute(Wrapped.Month(new DateTime(2024, 5, 1))).Empty);
    }
}
