using System.Text.Json.Nodes;
using System.Threading.Channels;
using Branetor.Settings;

namespace Branetor.Services;

/// <summary>
/// Shows the game the player is in on their Discord profile, via Rich Presence.
/// It watches <see cref="ActivityTracker"/> for joins and leaves and sends each change
/// to Discord through <see cref="DiscordIpc"/>.
/// </summary>
public static class RichPresence
{
    /// <summary>
    /// The Discord application the presence shows under.
    /// </summary>
    private const string ApplicationId = AppInfo.DiscordAppId;

    /// <summary>
    /// True when a Discord application ID is set.
    /// </summary>
    public static bool Configured => !string.IsNullOrWhiteSpace(ApplicationId);

    /// <summary>
    /// Runs until cancelled: turning Rich Presence off cancels this and clears the profile
    /// via its own finally.
    ///
    /// <paramref name="pipePrefix"/> is for tests alone.
    /// </summary>
    public static async Task RunAsync(AppSettings s, ActivityTracker tracker, CancellationToken ct,
        string pipePrefix = "discord-ipc-")
    {
        await using var discord = new DiscordIpc(ApplicationId, pipePrefix);

        // Unbounded: join and leave arrive as events from the tracker and are never
        // dropped. The reader below acts on the newest state and lets the older ones go.
        var changes = Channel.CreateUnbounded<GameActivity>();
        void OnChange(GameActivity game) => changes.Writer.TryWrite(game);
        tracker.Changed += OnChange;
        try
        {
            await foreach (var game in changes.Reader.ReadAllAsync(ct))
            {
                // Start from the item that woke the loop, then drain whatever queued behind it so
                // only the newest state reaches Discord; stale joins and leaves are skipped.
                var latest = game;
                while (changes.Reader.TryRead(out var newer)) latest = newer;

                // A null item means play ended, so no lookup is made and null is sent to clear the
                // profile.
                var details = latest is null
                    ? null
                    : await RobloxApi.GetGameAsync(latest.UniverseId, ct);

                var activity = latest is null
                    ? null
                    : await BuildAsync(latest, details, s, ct);

                // Null clears the presence; a failure just means Discord isn't
                // running right now and the next change retries.
                await SendAsync(discord, activity, ct);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            return;
        }
        finally
        {
            // Unhook before clearing so a late event can't queue work for a loop that has stopped.
            tracker.Changed -= OnChange;
            try
            {
                // Clearing uses CancellationToken.None because ct is already cancelled here; any
                // failure is swallowed so shutdown still completes.
                if (discord.IsConnected)
                    await discord.SetActivityAsync(null, CancellationToken.None);
            }
            catch { }
        }
    }

    private static async Task SendAsync(DiscordIpc discord, JsonObject? activity, CancellationToken ct)
    {
        // One reconnect-and-retry, for a pipe that went away since the last update.
        for (int attempt = 1; attempt <= 2; attempt++)
        {
            try
            {
                if (!discord.IsConnected && !await discord.ConnectAsync(ct))
                {
                    // Discord isn't running: a state that's expected, not an error.
                    Log.Info("Discord isn't open; skipping Rich Presence");
                    break;
                }

                await discord.SetActivityAsync(activity, ct);
                break;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Cancellation passes straight out so RunAsync can end; every other exception
                // counts as a failed attempt.
                throw;
            }
            catch (Exception ex)
            {
                Log.Warn($"Rich Presence update failed (attempt {attempt}): {ex.Message}");
                // Dropping the pipe makes the second attempt reconnect instead of reusing a broken
                // connection.
                await discord.DisconnectAsync();
            }
        }
    }

    /// <summary>
    /// Assembles what a friend sees under the game name: the lines, the thumbnail,
    /// an avatar, and the buttons.
    /// </summary>
    private static async Task<JsonObject> BuildAsync(
        GameActivity game, GameDetails? details, AppSettings s, CancellationToken ct)
    {
        // When preset is true the lines come as they are, with no game icon and no buttons added
        // below.
        var (line1, line2, preset) = PresenceText.For(game, details, s);

        var activity = new JsonObject
        {
            // Playing
            ["type"] = 0,
            ["details"] = Clip(line1, 128),
            ["state"] = Clip(line2, 128),

            // The elapsed timer counts from joining this server.
            ["timestamps"] = new JsonObject
            {
                ["start"] = new DateTimeOffset(game.Joined).ToUnixTimeSeconds()
            },

            ["instance"] = false
        };

        var assets = new JsonObject();

        // The game icon is used only when the details lookup returned one; otherwise the presence
        // shows without a large image.
        if (!preset && details?.Icon is { } iconUrl)
        {
            assets["large_image"] = iconUrl;
            assets["large_text"] = Clip(line1, 128);
        }

        // A UserId of zero or less means no account is known, so no avatar lookup is made.
        if (s.DiscordShowAccount && game.UserId > 0)
        {
            var avatarUrl = await RobloxApi.AvatarAsync(game.UserId, ct);
            if (avatarUrl is not null)
            {
                assets["small_image"] = avatarUrl;

                // small_text shows on hovering the avatar:
                //   "Name · Badge · Title"   when flexing is on and there's something to show
                //   "Playing as Name"        for the signed-in account
                //   "Playing on Roblox"      for someone else's account
                assets["small_text"] = FlexText(game, s)
                    ?? (game.UserId == s.RobloxUserId && !string.IsNullOrWhiteSpace(s.RobloxDisplayName)
                        ? Clip($"Playing as {s.RobloxDisplayName}", 128)
                        : "Playing on Roblox");
            }
        }

        // Discord gets an assets object only when it holds something, so none is sent empty.
        if (assets.Count > 0)
            activity["assets"] = assets;

        if (preset)
            return activity;

        var buttons = new JsonArray();

        // An empty JobId means no server to join, so only the game page button is added.
        if (s.DiscordShowJoinButton && game.JobId.Length > 0)
        {
            buttons.Add(new JsonObject
            {
                ["label"] = "Join server",
                ["url"] = $"roblox://experiences/start?placeId={game.PlaceId}&gameInstanceId={game.JobId}"
            });
        }

        buttons.Add(new JsonObject
        {
            ["label"] = "See game page",
            ["url"] = $"https://www.roblox.com/games/{game.PlaceId}"
        });

        activity["buttons"] = buttons;
        return activity;
    }

    /// <summary>
    /// What hovering over the avatar says about the player: "Name", "Name · Badge", or
    /// "Name · Badge · Title". Only for the signed-in account, and only when showing the
    /// title on Discord is on.
    /// </summary>
    private static string? FlexText(GameActivity game, AppSettings s)
    {
        if (!s.ShowTitleOnDiscord || !Titles.Showing(s)) return null;

        var account = RobloxAccount.Current;
        // Flex text is only for the signed-in account; a different UserId falls back to the plain
        // hover text.
        if (game.UserId != account.UserId) return null;

        var parts = new List<string> { account.DisplayName };

        // The same top badge Showcase shows first.
        if (Showcase.Badges().FirstOrDefault() is { } top) parts.Add(top.Name);

        var (match, store) = Titles.ForGame(game.UniverseId);
        if (match is not null) parts.Add((match.Special ? "✦ " : "") + Titles.Describe(match, store));

        // The display name alone isn't enough; at least a badge or title must be added, or the
        // caller's fallback is used.
        return parts.Count > 1 ? Clip(string.Join(" · ", parts), 128) : null;
    }

    /// <summary>
    /// Keeps the result within max characters counting the ellipsis: a 130-character line with max
    /// 128 becomes 127 characters plus "…".
    /// </summary>
    private static string Clip(string text, int max) =>
        text.Length <= max ? text : text[..(max - 1)] + "…";
}
