using System.Text.Json;

namespace Branetor.Services;

/// <summary>
/// Roblox's public web APIs for games and avatars, and an IP-location lookup for servers. Each
/// call is quiet: a failure is logged and gives null, since every caller carries on without it.
/// Cancelling the caller's token still throws.
/// </summary>
public static class RobloxApi
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

    /// <summary>A game's name, icon URL and root place, or null.</summary>
    public static async Task<GameDetails?> GetGameAsync(long universeId, CancellationToken ct = default)
    {
        using var game = await GetJsonAsync($"https://games.roblox.com/v1/games?universeIds={universeId}", ct);
        if (game is null || First(game) is not { } g) return null;
        var name = g.TryGetProperty("name", out var n) ? n.GetString() : null;
        var root = g.TryGetProperty("rootPlaceId", out var r) && r.TryGetInt64(out var place) ? place : 0;
        // The icon is a separate call; a game without one is still a game.
        var icon = await IconUrlAsync(universeId, "512x512", ct);
        return new GameDetails(universeId, name, icon, root);
    }

    /// <summary>The universe (game) a place belongs to, or null.</summary>
    public static async Task<long?> UniverseForPlaceAsync(long placeId)
    {
        using var doc = await GetJsonAsync($"https://apis.roblox.com/universes/v1/places/{placeId}/universe", default);
        return doc is not null && doc.RootElement.TryGetProperty("universeId", out var u) && u.TryGetInt64(out var id)
            ? id
            : null;
    }

    /// <summary>The game's icon as PNG bytes, 256×256 (the largest an .ico holds), or null.</summary>
    public static async Task<byte[]?> GameIconPngAsync(long universeId, CancellationToken ct)
    {
        if (await IconUrlAsync(universeId, "256x256", ct) is not { } url) return null;
        try
        {
            using var cts = Limit(ct);
            return await RobloxDeployment.Http.GetByteArrayAsync(url, cts.Token);
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            Log.Warn($"Game icon for {universeId} unavailable: {ex.Message}");
            return null;
        }
    }

    /// <summary>The URL of the player's avatar headshot, or null.</summary>
    public static async Task<string?> AvatarAsync(long userId, CancellationToken ct)
    {
        using var doc = await GetJsonAsync(
            $"https://thumbnails.roblox.com/v1/users/avatar-headshot?userIds={userId}&size=150x150&format=Png&isCircular=false", ct);
        return ImageUrl(doc);
    }

    /// <summary>Where a server is, as "City, Country", or null when the lookup doesn't know.</summary>
    public static async Task<string?> ServerLocationAsync(string serverIp)
    {
        using var doc = await GetJsonAsync($"https://ipwho.is/{Uri.EscapeDataString(serverIp)}?fields=success,city,country", default);
        if (doc is null) return null;
        var root = doc.RootElement;
        // A private or unknown address answers success: false.
        if (!root.TryGetProperty("success", out var ok) || ok.ValueKind != JsonValueKind.True) return null;
        var city = root.TryGetProperty("city", out var c) ? c.GetString() : null;
        var country = root.TryGetProperty("country", out var k) ? k.GetString() : null;
        var parts = new[] { city, country }.Where(p => !string.IsNullOrWhiteSpace(p)).ToList();
        return parts.Count > 0 ? string.Join(", ", parts) : null;
    }

    private static async Task<string?> IconUrlAsync(long universeId, string size, CancellationToken ct)
    {
        using var doc = await GetJsonAsync(
            $"https://thumbnails.roblox.com/v1/games/icons?universeIds={universeId}&returnPolicy=PlaceHolder&size={size}&format=Png&isCircular=false", ct);
        return ImageUrl(doc);
    }

    /// <summary>The imageUrl of the first entry of a thumbnails answer.</summary>
    private static string? ImageUrl(JsonDocument? doc) =>
        doc is not null && First(doc) is { } t && t.TryGetProperty("imageUrl", out var url)
            && url.GetString() is { Length: > 0 } u
            ? u
            : null;

    private static JsonElement? First(JsonDocument doc) =>
        doc.RootElement.TryGetProperty("data", out var data) && data.ValueKind == JsonValueKind.Array
            && data.GetArrayLength() > 0
            ? data[0]
            : null;

    private static CancellationTokenSource Limit(CancellationToken ct)
    {
        var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(Timeout);
        return cts;
    }

    private static async Task<JsonDocument?> GetJsonAsync(string url, CancellationToken ct)
    {
        try
        {
            using var cts = Limit(ct);
            using var res = await RobloxDeployment.Http.GetAsync(url, cts.Token);
            if (!res.IsSuccessStatusCode)
            {
                Log.Warn($"{new Uri(url).Host} answered {(int)res.StatusCode}");
                return null;
            }
            return JsonDocument.Parse(await res.Content.ReadAsStringAsync(cts.Token));
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            Log.Warn($"Lookup failed ({new Uri(url).Host}): {ex.Message}");
            return null;
        }
    }
}
