using Branetor.Services;
using Branetor.Settings;

namespace Branetor.Tests;

public class SessionTests
{
    private const string JobA = "7c3e2f0a-1111-2222-3333-444455556666";
    private const string JobB = "0b9d1e2f-aaaa-bbbb-cccc-ddddeeeeffff";

    private static string At(string time, string text) => $"2025-01-15T{time}Z,0.000000,1a2b,6 {text}";

    private static string Launcher() =>
        "[FLog::GameJoinUtil] GameJoinUtil::makePlaceLauncherRequest(https://gamejoin.roblox.com/v1/join-game): starting";

    private static string Joining(string job, long place, string ip) => $"[FLog::Output] ! Joining game '{job}' place {place} at {ip}";

    private static string Udmux(string ip) => $"[FLog::Network] UDMUX Address = {ip}, Port = 55012 | RCC Server Address = 10.1.2.3, Port = 62011";

    private static string LoadTime(long place, long universe, long user) =>
        $"[FLog::GameJoinLoadTime] Report game_join_loadtime: placeid:{place}, visitid:0, publisherid:0, joinType:Specific, partyId:0, platformType:Windows, universeid:{universe}, userid:{user}";

    private const string Disconnect = "[FLog::Network] Time to disconnect replication data: 0.0012";
    private const string Leave = "[FLog::SingleSurfaceApp] leaveUGCGameInternal";

    private static async Task Until(Func<bool> done)
    {
        for (var waited = 0; !done(); waited += 50)
        {
            Assert.True(waited < 10_000, "timed out");
            await Task.Delay(50);
        }
    }

    [Fact]
    public async Task TrackerFollowsThePlayerLogFromJoinToLeave()
    {
        var folder = TestData.NewFolder();
        var log = Path.Combine(folder, "0.650.0.6500716_20250115T123450Z_Player_8F2A1_last.log");
        File.WriteAllLines(log, new[]
        {
            At("12:34:50.100", Launcher()),
            At("12:34:51.200", Joining(JobA, 1818, "10.1.2.3")),
            At("12:34:51.900", Udmux("203.0.113.7")),
            At("12:34:58.000", LoadTime(1818, 13058, 424242)),
        });
        // Newer, but Studio's: not the player's log.
        File.WriteAllLines(Path.Combine(folder, "0.650.0.6500716_20250115T123455Z_Studio_8F2A1_last.log"),
            new[] { At("12:34:59.000", LoadTime(1, 2, 3)) });
        Assert.True(ActivityTracker.IsGameLog(Path.GetFileName(log)));

        var tracker = new ActivityTracker(folder);
        var changes = new List<GameActivity?>();
        tracker.Changed += g => { lock (changes) changes.Add(g); };
        using var stop = new CancellationTokenSource();
        var run = tracker.RunAsync(DateTime.Now, stop.Token);

        await Until(() => { lock (changes) return changes.Count == 1; });
        var game = changes[0]!;
        Assert.Equal((1818L, 13058L, 424242L, JobA, "203.0.113.7"),
            (game.PlaceId, game.UniverseId, game.UserId, game.JobId, game.ServerIp));
        Assert.Equal(new DateTime(2025, 1, 15, 12, 34, 51, 200, DateTimeKind.Utc).ToLocalTime(), game.Joined);
        Assert.Same(game, tracker.Current);

        // Roblox writes on; both leave lines of one leave give one report.
        File.AppendAllLines(log, new[] { At("12:40:00.000", Disconnect), At("12:40:00.100", Leave) });
        await Until(() => { lock (changes) return changes.Count == 2; });
        Assert.Null(changes[1]);
        Assert.Null(tracker.Current);

        stop.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => run);
        Assert.Equal(2, changes.Count);
    }

    [Fact]
    public void TrackerStartsEachJoinAfreshAcrossATeleport()
    {
        var tracker = new ActivityTracker(TestData.NewFolder());
        var changes = new List<GameActivity?>();
        tracker.Changed += changes.Add;

        // A leave outside a game, and lines about nothing, report nothing.
        tracker.Read(At("12:00:00.000", Leave));
        tracker.Read(At("12:00:00.500", "[FLog::Output] Settings Date header was Wed, 15 Jan 2025"));
        Assert.Empty(changes);

        foreach (var line in new[] { Launcher(), Joining(JobA, 1818, "10.1.2.3"), Udmux("203.0.113.7"),
                                     LoadTime(1818, 13058, 424242), Disconnect })
            tracker.Read(At("12:00:01.000", line));
        // The next game has no UDMUX line: its own machine address stands, not the last game's.
        foreach (var line in new[] { Launcher(), Joining(JobB, 606849621, "198.51.100.9"), LoadTime(606849621, 245662005, 424242) })
            tracker.Read(At("12:00:09.000", line));

        Assert.Equal(3, changes.Count);
        Assert.Equal((13058L, "203.0.113.7"), (changes[0]!.UniverseId, changes[0]!.ServerIp));
        Assert.Null(changes[1]);
        Assert.Equal((606849621L, 245662005L, JobB, "198.51.100.9"),
            (changes[2]!.PlaceId, changes[2]!.UniverseId, changes[2]!.JobId, changes[2]!.ServerIp));
        Assert.Same(changes[2], tracker.Current);
        // A UDMUX line after the report replaces the machine address, without a new report.
        tracker.Read(At("12:00:10.000", Udmux("203.0.113.8")));
        Assert.Equal((3, "203.0.113.8"), (changes.Count, tracker.Current!.ServerIp));
    }

    [Fact]
    public void ServerListKeepsTheLastServerAndTheStarredOnes()
    {
        var changed = 0;
        Action count = () => changed++;
        ServerList.Changed += count;
        try
        {
            // The name comes after the join; another game's name doesn't touch it.
            ServerList.Remember(1818, 13058, null, JobA);
            Assert.Equal("Game 13058", ServerList.Last!.Name);
            ServerList.NameLast(999, "Other game");
            ServerList.NameLast(13058, "Crossroads");
            Assert.Equal(("Crossroads", JobA), (ServerList.Last!.Name, ServerList.Last!.JobId));
            // Another server of the same game keeps the name.
            ServerList.Remember(1818, 13058, null, JobB);
            var last = ServerList.Last!;
            Assert.Equal(("Crossroads", $"roblox://experiences/start?placeId=1818&gameInstanceId={JobB}"), (last.Name, last.LaunchLink));

            ServerList.Save(1818, 13058, "Crossroads", JobA, "");
            ServerList.Save(1818, 13058, "Crossroads", JobB, "");
            ServerList.Save(1818, 13058, "Crossroads", JobA, "with friends");
            Assert.Equal(new[] { JobA, JobB }, ServerList.Saved.Select(s => s.JobId));
            Assert.Equal("with friends", ServerList.Saved[0].Note);

            ServerList.Unsave(JobB);
            ServerList.Unsave(JobB);
            Assert.True(ServerList.IsSaved(JobA));
            Assert.False(ServerList.IsSaved(JobB));
            // Two joins, one naming, three saves and one removal; the other game's name and the
            // second Unsave changed nothing.
            Assert.Equal(7, changed);
        }
        finally
        {
            ServerList.Changed -= count;
        }
    }

    [Fact]
    public void SessionEndReadsTheGamesAndAddsPlaytimeWithATitleOnce()
    {
        // Ids of their own, since the playtime file is shared with other tests.
        long a = 8_000_000_000 + Random.Shared.Next(1_000_000), b = a + 1;
        var folder = TestData.NewFolder();
        File.WriteAllLines(Path.Combine(folder, "0.650_20250115T120000Z_Player_1_last.log"), new[]
        {
            At("12:00:05.000", LoadTime(1, a, 7)), At("12:20:00.000", Disconnect),
            At("12:20:10.000", LoadTime(2, b, 7)), At("12:30:00.000", Disconnect),
            At("12:30:10.000", LoadTime(1, a, 7)),
        });
        File.WriteAllLines(Path.Combine(folder, "0.650_20250115T120000Z_Studio_1_last.log"), new[] { At("12:00:05.000", LoadTime(3, b + 1, 7)) });
        Assert.Equal(new[] { a, b, a }, SessionMonitor.ReadGamesFromLogs(DateTime.Now.AddMinutes(-1), folder));

        // As App.EndPlaySegment: the title before and after adding the segment; a toast only on a change.
        (string? NewTitle, double Minutes) End(long universe, double minutes)
        {
            var before = Titles.ForGame(universe).Title;
            Playtime.Add(new PlaySegment { UniverseId = universe, Name = $"Game {universe}", Start = DateTime.Now.AddMinutes(-minutes), Minutes = minutes });
            var (earned, total) = Titles.ForGame(universe);
            return (earned is not null && earned != before ? earned.Name : null, total);
        }

        Assert.Equal((null, 0), End(b, 0.2));
        Assert.Equal((null, 660), End(a, 660));
        Assert.Equal(("Regular", 1260), End(a, 600));
        Assert.Equal((null, 1290), End(a, 30));
    }

    [Fact]
    public void SessionHistoryLeavesAFileItCantReadAsItIs()
    {
        var file = Path.Combine(AppSettings.DataFolder, "sessions.json");
        Directory.CreateDirectory(AppSettings.DataFolder);
        File.WriteAllText(file, "[{\"Minutes\":30},{\"Minu");   // an earlier save cut short
        SessionHistory.Add(new SessionRecord { Minutes = 5 });
        Assert.Equal("[{\"Minutes\":30},{\"Minu", File.ReadAllText(file));

        File.Delete(file);
        SessionHistory.Add(new SessionRecord { Minutes = 5 });
        Assert.Equal(5, Assert.Single(SessionHistory.Load()).Minutes);
        File.Delete(file);
    }
}
