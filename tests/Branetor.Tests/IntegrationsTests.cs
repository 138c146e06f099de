using System.Buffers.Binary;
using System.IO.Pipes;
using System.Reflection;
using System.Text;
using System.Text.Json.Nodes;
using Branetor.Services;
using Branetor.Settings;
using Xunit;

namespace Branetor.Tests;

public class IntegrationsTests
{
    private static readonly GameActivity Game = new(PlaceId: 920587237, UniverseId: 383310974, UserId: 0,
        JobId: "5c6b6e3a-job", Joined: new DateTime(2025, 1, 31, 18, 0, 0));

    [Fact]
    public async Task RichPresence_JoinSetsTheActivity_LeavingClearsIt()
    {
        // A stand-in Discord under this test's own pipe prefix (a Unix socket here).
        var prefix = "bt-ipc-" + Guid.NewGuid().ToString("N")[..8] + "-";
        await using var discord = new NamedPipeServerStream(prefix + "0", PipeDirection.InOut, 1,
            PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        var tracker = new ActivityTracker();
        var settings = new AppSettings { DiscordShowAccount = false, DiscordShowJoinButton = true };
        using var stop = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        // Roblox's games API answers here, not from the internet.
        var http = RobloxDeployment.Http;
        RobloxDeployment.Http = new HttpClient(new Answer(request => request.RequestUri!.Host == "games.roblox.com"
            ? new HttpResponseMessage { Content = new StringContent("""{"data":[{"name":"Adopt Me!","rootPlaceId":920587237}]}""") }
            : new HttpResponseMessage(System.Net.HttpStatusCode.NotFound)));
        try
        {
            var run = RichPresence.RunAsync(settings, tracker, stop.Token, prefix);

            Raise(tracker, Game);
            await discord.WaitForConnectionAsync(stop.Token);
            var (op, hello) = await ReadFrame(discord, stop.Token);
            Assert.Equal(0, op);
            Assert.Equal(1, (int)hello!["v"]!);
            await WriteFrame(discord, 1, new JsonObject { ["cmd"] = "DISPATCH", ["evt"] = "READY" }, stop.Token);

            var joined = await NextActivity(discord, stop.Token);
            Assert.NotNull(joined);
            Assert.Equal(0, (int)joined["type"]!);
            Assert.Equal("Adopt Me!", (string?)joined["details"]);
            Assert.Equal(new DateTimeOffset(Game.Joined).ToUnixTimeSeconds(), (long)joined["timestamps"]!["start"]!);
            var links = joined["buttons"]!.AsArray().Select(b => (string)b!["url"]!).ToList();
            Assert.Contains(Game.ServerLink, links);
            Assert.Contains($"https://www.roblox.com/games/{Game.PlaceId}", links);

            Raise(tracker, null);
            Assert.Null(await NextActivity(discord, stop.Token));

            // Turning it off clears the profile once more on the way out.
            using var wait = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            var closing = NextActivity(discord, wait.Token);
            stop.Cancel();
            await run;
            Assert.Null(await closing);
        }
        finally { RobloxDeployment.Http = http; }
    }

    internal sealed class Answer(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            Task.FromResult(answer(request));
    }

    [Fact]
    public void PresenceText_HiddenGameAndCustomStatus_NameNoGame()
    {
        var details = new GameDetails(Game.UniverseId, "Adopt Me!", "https://example.invalid/icon.png", Game.PlaceId);

        Assert.Equal(("Adopt Me!", PresenceText.InGame, false), PresenceText.For(Game, details, new AppSettings()));
        // A failed lookup still shows the presence, with the game's links.
        Assert.Equal((PresenceText.Playing, PresenceText.InGame, false), PresenceText.For(Game, null, new AppSettings()));

        var hidden = new AppSettings { DiscordHiddenGames = [Game.UniverseId] };
        Assert.Equal((PresenceText.Playing, PresenceText.InGame, true), PresenceText.For(Game, details, hidden));
        Assert.Equal((PresenceText.Playing, PresenceText.InGame, true),
            PresenceText.For(Game, details, new AppSettings { DiscordHideGame = true }));

        // The player's own words win, even over a hidden game.
        hidden.DiscordCustomStatus = "  Grinding for the trophy ";
        Assert.Equal(("Grinding for the trophy", PresenceText.Playing, true), PresenceText.For(Game, details, hidden));
    }

    [Fact]
    public void Clips_TaggedClipsGroupByGame_UntaggedByFileName()
    {
        // Videos exists on Windows; here the folder is only found once it exists under the test's home.
        Directory.CreateDirectory(Path.Combine(TestData.Root, "Videos"));
        Assert.StartsWith(TestData.Root, Clips.Folder);
        Directory.CreateDirectory(Clips.Folder);
        string Clip(string name)
        {
            var path = Path.Combine(Clips.Folder, name);
            File.WriteAllBytes(path, [0]);
            return path;
        }
        Clips.Tag(Clip("Adopt Me 2025-01-31 18-00-00.mp4"), 383310974, "Adopt Me!");
        // Saved while the name was still unknown, so the file says Roblox; the tag knows better.
        Clips.Tag(Clip("Roblox 2025-01-31 18-10-00.mp4"), 383310974, "Adopt Me!");
        Clip("Adopt Me! 2025-01-31 18-20-00 (trimmed).mp4");
        Clip("Brookhaven RP 2025-01-31 19-00-00.mp4");
        Clips.Tag(Clip("Roblox 2025-01-31 20-00-00.mp4"), 0, null);

        var groups = Clips.Gallery(100).ToDictionary(g => g.Name, g => g.Clips.Count);
        Assert.Equal(new Dictionary<string, int> { ["Adopt Me!"] = 3, ["Brookhaven RP"] = 1, ["Roblox"] = 1 }, groups);
        Assert.Equal(5, Clips.Recent(10).Count);
        Assert.Equal(2, Clips.Recent(2).Count);
    }

    [Fact]
    public void Clips_LengthTextAndThePageChoices()
    {
        Assert.Equal("15 seconds", Clips.LengthText(15));
        Assert.Equal("1 minute", Clips.LengthText(60));
        Assert.Equal("1 minute 30 seconds", Clips.LengthText(90));
        Assert.Equal("2 minutes", Clips.LengthText(120));
        // The page shows the saved setting by finding it among the choices; the defaults must be there.
        var defaults = new AppSettings();
        Assert.Contains(defaults.ClipSeconds, Clips.LengthChoices);
        Assert.Contains(Clips.Qualities, q => q.Key == defaults.ClipQuality);
        // The keys are the ones ClipEncoders.Bitrate tells apart.
        Assert.Equal(3, Clips.Qualities.Select(q => ClipEncoders.Bitrate(q.Key, 60)).Distinct().Count());
    }

    /// <summary>The tracker's Changed event, as its log reading raises it on a join (a game) or a leave (null).</summary>
    private static void Raise(ActivityTracker tracker, GameActivity? game) =>
        ((Action<GameActivity?>?)typeof(ActivityTracker)
            .GetField(nameof(ActivityTracker.Changed), BindingFlags.Instance | BindingFlags.NonPublic)!
            .GetValue(tracker))?.Invoke(game);

    /// <summary>Reads the next SET_ACTIVITY, answers it as Discord does, and returns its activity.</summary>
    private static async Task<JsonObject?> NextActivity(Stream pipe, CancellationToken ct)
    {
        var (op, frame) = await ReadFrame(pipe, ct);
        Assert.Equal(1, op);
        Assert.Equal("SET_ACTIVITY", (string?)frame!["cmd"]);
        Assert.True((int)frame["args"]!["pid"]! > 0);
        await WriteFrame(pipe, 1, new JsonObject { ["cmd"] = "SET_ACTIVITY", ["evt"] = null, ["nonce"] = (string?)frame["nonce"] }, ct);
        return frame["args"]!["activity"] as JsonObject;
    }

    private static async Task<(int Op, JsonObject? Body)> ReadFrame(Stream pipe, CancellationToken ct)
    {
        var header = new byte[8];
        await pipe.ReadExactlyAsync(header, ct);
        var body = new byte[BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(4))];
        await pipe.ReadExactlyAsync(body, ct);
        return (BinaryPrimitives.ReadInt32LittleEndian(header), JsonNode.Parse(body) as JsonObject);
    }

    private static async Task WriteFrame(Stream pipe, int op, JsonObject body, CancellationToken ct)
    {
        var bytes = Encoding.UTF8.GetBytes(body.ToJsonString());
        var header = new byte[8];
        BinaryPrimitives.WriteInt32LittleEndian(header, op);
        BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(4), bytes.Length);
        await pipe.WriteAsync(header, ct);
        await pipe.WriteAsync(bytes, ct);
        await pipe.FlushAsync(ct);
    }
}
