/*
 * Lists a place's public servers one page at a time. GetPageAsync builds the request URL, fetches
 * it through the shared, replaceable Fetch delegate and passes the JSON to Parse, which builds the
 * ServerInfo records and the next-page cursor. PlaceIdFrom turns typed input into a place id, and
 * JoinLink turns a place and server id into a launch URI. Replacing Fetch changes every later page
 * request.
 */
using System.Text.RegularExpressions;

namespace Branetor.Services;

/// <summary>One page of Roblox's public server list for a place.</summary>
public sealed record ServerPage(List<ServerInfo> Servers, string? NextCursor);

/// <summary>
/// Ping and Fps are null when the entry has no numeric value for them, so that case stays distinct
/// from a reported zero.
/// </summary>
public sealed record ServerInfo(
    string Id,       // gameInstanceId -- what the join link needs
    int Playing,
    int MaxPlayers,
    double? Ping,
    double? Fps);

/// <summary>
/// Lists a place's public servers from Roblox's own web API, with the FPS and ping it reports
/// for each one.
/// </summary>
public static partial class ServerFinder
{
    /// <summary>
    /// The default sends a plain GET through RobloxDeployment.Http, and any other delegate assigned
    /// here is used for every page request from then on.
    /// </summary>
    public static Func<string, CancellationToken, Task<string>> Fetch { get; set; } =
        (url, ct) => RobloxDeployment.Http.GetStringAsync(url, ct);

    /// <summary>Roblox sorts two ways here: "Desc" and "Asc".</summary>
    public static async Task<ServerPage> GetPageAsync(long placeId, string? cursor, bool fullestFirst, CancellationToken ct)
    {
        // A null cursor asks for the first page. A cursor is escaped because it is opaque text
        // that may contain URL-reserved characters.
        var url = $"https://games.roblox.com/v1/games/{placeId}/servers/Public" +
                  $"?sortOrder={(fullestFirst ? "Desc" : "Asc")}&excludeFullGames=true&limit=100" +
                  (cursor is null ? "" : "&cursor=" + Uri.EscapeDataString(cursor));

        string json;
        try
        {
            json = await Fetch(url, ct);
        }
        catch (HttpRequestException ex) when (ex.StatusCode == System.Net.HttpStatusCode.TooManyRequests)
        {
            // Only a 429 response is turned into this message; other HTTP failures and
            // cancellation pass through unchanged.
            throw new InvalidOperationException("Roblox is limiting how fast servers can be listed. Wait a few seconds and try again.");
        }

        return Parse(json);
    }

    public static ServerPage Parse(string json)
    {
        using var doc = System.Text.Json.JsonDocument.Parse(json);
        var root = doc.RootElement;
        var servers = new List<ServerInfo>();

        if (root.TryGetProperty("data", out var data) && data.ValueKind == System.Text.Json.JsonValueKind.Array)
        {
            foreach (var s in data.EnumerateArray())
            {
                var id = s.TryGetProperty("id", out var idEl) ? idEl.GetString() : null;
                // Entries without an id that parses as a Guid are dropped, so every Id passed to
                // JoinLink has Guid form.
                if (string.IsNullOrEmpty(id) || !Guid.TryParse(id, out _))
                {
                    continue;
                }

                // A missing or non-integer count becomes 0 rather than failing the whole page.
                servers.Add(new ServerInfo(
                    id,
                    s.TryGetProperty("playing", out var p) && p.TryGetInt32(out var playing) ? playing : 0,
                    s.TryGetProperty("maxPlayers", out var m) && m.TryGetInt32(out var max) ? max : 0,
                    s.TryGetProperty("ping", out var ping) && ping.ValueKind == System.Text.Json.JsonValueKind.Number ? ping.GetDouble() : null,
                    s.TryGetProperty("fps", out var fps) && fps.ValueKind == System.Text.Json.JsonValueKind.Number ? fps.GetDouble() : null));
            }
        }

        var next = root.TryGetProperty("nextPageCursor", out var c) && c.ValueKind == System.Text.Json.JsonValueKind.String
            ? c.GetString() : null;
        // An empty cursor is turned into null, so callers only have to check for null to know they
        // are on the last page.
        return new ServerPage(servers, string.IsNullOrEmpty(next) ? null : next);
    }

    /// <summary>Roblox's own join link for a specific server.</summary>
    public static string JoinLink(long placeId, string serverId) =>
        $"roblox://experiences/start?placeId={placeId}&gameInstanceId={serverId}";

    /// <summary>Digits, a games/{id} URL, or anything <see cref="GameProfiles.PlaceIdFromLink"/> knows.</summary>
    public static long? PlaceIdFrom(string input)
    {
        if (string.IsNullOrWhiteSpace(input))
        {
            return null;
        }

        input = input.Trim();
        // A bare positive number is taken as the id. "0" or "-5" fall through to the URL match and
        // then to GameProfiles.
        if (long.TryParse(input, out var id) && id > 0)
        {
            return id;
        }

        var web = GamesUrl().Match(input);
        // If the digits overflow a long, the match is ignored and the input still goes to
        // GameProfiles.PlaceIdFromLink.
        if (web.Success && long.TryParse(web.Groups[1].Value, out id))
        {
            return id;
        }

        return GameProfiles.PlaceIdFromLink(input);
    }

    /// <summary>
    /// The optional locale segment means "roblox.com/en-us/games/123/x" and "roblox.com/games/123"
    /// both give 123.
    /// </summary>
    [GeneratedRegex(@"roblox\.com/(?:[a-z]{2}(?:-[a-z]{2})?/)?games/([0-9]+)", RegexOptions.IgnoreCase)]
    private static partial Regex GamesUrl();
}
