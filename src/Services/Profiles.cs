/*
 * Turns a typed username or numeric ID into a Roblox user ID, fetches the base user record, then
 * runs the count, thumbnail, past-name, community and badge requests in parallel and folds them
 * into one RobloxProfile. The base record and the name lookup report failure as exceptions with a
 * user-facing message. The extras go through GetJsonAsync, which turns a bad status, timeout or
 * network error into null, so the profile shows null counts, null images or empty lists instead.
 * Each successful load is pushed onto a recent list kept as JSON in the data folder, newest first
 * and capped at eight.
 */
using System.IO;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Branetor.Settings;

namespace Branetor.Services;

/// <summary>Looks up a Roblox player by username or user ID: who they are,
///  how long they've been around, their status, counts, past names, the
///  communities they've joined and a few badges, all pulled from Roblox's
///  public APIs. The last few lookups are remembered.</summary>
public static class Profiles
{
    private static string RecentPath => Path.Combine(AppSettings.DataFolder, "profiles-recent.json");
    private const int KeepRecent = 8;

    public static async Task<RobloxProfile> LoadAsync(string usernameOrId, CancellationToken ct)
    {
        // a number is taken as a user ID, anything else as a username
        var input = usernameOrId.Trim().TrimStart('@');
        // Input made only of spaces or a leading @, such as " @ ", is empty after trimming and is
        // rejected before any request.
        if (input.Length == 0) throw new InvalidOperationException("Type a Roblox username or user ID.");

        long id;
        // Any input that parses as a long, such as "12345", is used as the ID directly without a
        // lookup, so an all-digit username is treated as an ID; "@Builder" goes through
        // FindIdAsync as "Builder".
        if (!long.TryParse(input, out id))
            id = await FindIdAsync(input, ct);

        // base profile first: if that fails, nothing else means anything
        using var user = await GetJsonAsync($"https://users.roblox.com/v1/users/{id}", ct)
                         ?? throw new InvalidOperationException("Roblox couldn't find that player.");
        // A non-success reply, such as an unknown ID, gives null from GetJsonAsync, and the ??
        // above turns that into the "couldn't find" message.
        var u = user.RootElement;
        var username = u.GetProperty("name").GetString() ?? $"User {id}";
        var display = u.TryGetProperty("displayName", out var d) ? d.GetString() ?? username : username;
        // DateTime.MinValue marks a missing or unparsable creation date; a parsed date is shown in
        // local time.
        var created = u.TryGetProperty("created", out var c)
            && c.TryGetDateTime(out var createdDate) ? createdDate.ToLocalTime() : DateTime.MinValue;
        // Only a JSON true counts; false, null or a missing field all give false, and the same
        // holds for isBanned below.
        var verified = u.TryGetProperty("hasVerifiedBadge", out var v) && v.ValueKind == JsonValueKind.True;
        var banned = u.TryGetProperty("isBanned", out var b) && b.ValueKind == JsonValueKind.True;

        // the extras are independent: a slow or failing one mustn't cost the rest
        var friendsT = CountAsync($"https://friends.roblox.com/v1/users/{id}/friends/count", ct);
        var followersT = CountAsync($"https://friends.roblox.com/v1/users/{id}/followers/count", ct);
        var followingT = CountAsync($"https://friends.roblox.com/v1/users/{id}/followings/count", ct);
        var avatarT = ThumbAsync($"https://thumbnails.roblox.com/v1/users/avatar?userIds={id}&size=420x420&format=Png&isCircular=false", ct);
        var headshotT = ThumbAsync($"https://thumbnails.roblox.com/v1/users/avatar-headshot?userIds={id}&size=150x150&format=Png&isCircular=false", ct);
        var namesT = PastNamesAsync(id, ct);
        var communitiesT = CommunitiesAsync(id, ct);
        var badgesT = BadgesAsync(id, ct);
        // The extras swallow their own errors, so WhenAll normally finishes and the .Result reads
        // below don't block.
        await Task.WhenAll(friendsT, followersT, followingT, avatarT, headshotT, namesT, communitiesT, badgesT);

        // The history list drops the current name, ignoring case, so an old "builder" entry is
        // hidden when the current name is "Builder".
        var profile = new RobloxProfile(id, username, display, created, verified, banned,
            friendsT.Result, followersT.Result, followingT.Result, avatarT.Result, headshotT.Result,
            namesT.Result.Where(n => !n.Equals(username, StringComparison.OrdinalIgnoreCase)).ToList(),
            communitiesT.Result, badgesT.Result);
        // Runs only after the whole load succeeds, so a failed lookup never enters the recent
        // list.
        Remember(profile);
        return profile;
    }

    // ---- the recent list ----
    public static List<RecentProfile> Recent() =>
        JsonStore.Load<List<RecentProfile>>(RecentPath) ?? new List<RecentProfile>();

    private static void Remember(RobloxProfile p)
    {
        var list = Recent();
        // Removing any entry with the same ID before inserting moves a repeat lookup to the top
        // instead of listing it twice.
        list.RemoveAll(r => r.Id == p.Id);
        list.Insert(0, new RecentProfile(p.Id, p.Username, p.DisplayName));
        // With eight entries saved, a new ninth one pushes the count to 9 and RemoveRange(8, 1)
        // drops the oldest.
        if (list.Count > KeepRecent) list.RemoveRange(KeepRecent, list.Count - KeepRecent);
        JsonStore.Save(RecentPath, list);
    }

    /// <summary>
    /// Writes an empty list rather than deleting the file, so Recent() then reads back an empty
    /// list.
    /// </summary>
    public static void ClearRecent() => JsonStore.Save(RecentPath, new List<RecentProfile>());

    // ---- the service calls ----
    internal static async Task<long> FindIdAsync(string username, CancellationToken ct)
    {
        // excludeBannedUsers is false, so banned players still resolve to an ID and their profile
        // can show the ban.
        using var res = await RobloxDeployment.Http.PostAsJsonAsync(
            "https://users.roblox.com/v1/usernames/users",
            new { usernames = new[] { username }, excludeBannedUsers = false }, ct);
        // A 429 gets its own message here, before EnsureSuccessStatusCode would throw a generic
        // error for it.
        if (res.StatusCode == HttpStatusCode.TooManyRequests)
            throw new InvalidOperationException("Roblox is asking us to slow down. Try again in a few seconds.");
        res.EnsureSuccessStatusCode();
        using var doc = JsonDocument.Parse(await res.Content.ReadAsStringAsync(ct));
        var data = doc.RootElement.GetProperty("data");
        if (data.GetArrayLength() == 0)
            throw new InvalidOperationException($"There's no Roblox player called \"{username}\".");
        // Only the first match is used.
        return data[0].GetProperty("id").GetInt64();
    }

    /// <summary>One small GET. Failure is normal (rate limits, a sparse page,
    ///  an odd copy of the data) and must never spoil the whole picture: null.</summary>
    private static async Task<JsonDocument?> GetJsonAsync(string url, CancellationToken ct)
    {
        try
        {
            // The linked source ends on the caller's cancellation or after ten seconds, whichever
            // comes first.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(TimeSpan.FromSeconds(10));
            using var res = await RobloxDeployment.Http.GetAsync(url, cts.Token);
            if (!res.IsSuccessStatusCode) return null;
            return JsonDocument.Parse(await res.Content.ReadAsStringAsync(cts.Token));
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            // quiet in the log: the page shows what it could
            Log.Warn($"Profile lookup part failed ({new Uri(url).Host}): {ex.Message}");
            // The catch filter lets a caller cancellation propagate; a timeout from the linked
            // source alone lands here and yields null.
            return null;
        }
    }

    private static async Task<int?> CountAsync(string url, CancellationToken ct)
    {
        using var doc = await GetJsonAsync(url, ct);
        // Null covers a failed request, a missing count field, or a value that doesn't fit an int.
        return doc != null && doc.RootElement.TryGetProperty("count", out var c) && c.TryGetInt32(out var n) ? n : null;
    }

    private static async Task<string?> ThumbAsync(string url, CancellationToken ct)
    {
        using var doc = await GetJsonAsync(url, ct);
        if (doc == null || !doc.RootElement.TryGetProperty("data", out var data)
            || data.GetArrayLength() == 0) return null;
        return data[0].TryGetProperty("imageUrl", out var u) ? u.GetString() : null;
    }

    private static async Task<List<string>> PastNamesAsync(long id, CancellationToken ct)
    {
        using var doc = await GetJsonAsync(
            $"https://users.roblox.com/v1/users/{id}/username-history?limit=10&sortOrder=Desc", ct);
        if (doc == null || !doc.RootElement.TryGetProperty("data", out var data)) return new();
        // Entries without a string name are dropped, and case-insensitive duplicates keep their
        // first, newest occurrence, since the request asks for descending order.
        return data.EnumerateArray()
            .Select(n => n.TryGetProperty("name", out var x) ? x.GetString() : null)
            .OfType<string>()
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    private static async Task<List<RobloxCommunity>> CommunitiesAsync(long id, CancellationToken ct)
    {
        using var doc = await GetJsonAsync(
            $"https://groups.roblox.com/v2/users/{id}/groups/roles", ct);
        if (doc == null || !doc.RootElement.TryGetProperty("data", out var data)) return new();
        var groups = new List<RobloxCommunity>();
        foreach (var item in data.EnumerateArray())
        {
            // Entries without a group object are skipped; missing fields fall back to ID 0, name
            // "?", empty role and 0 members.
            if (!item.TryGetProperty("group", out var g)) continue;
            groups.Add(new RobloxCommunity(
                g.TryGetProperty("id", out var gid) ? gid.GetInt64() : 0,
                g.TryGetProperty("name", out var gname) ? gname.GetString() ?? "?" : "?",
                item.TryGetProperty("role", out var r) && r.TryGetProperty("name", out var rn)
                    ? rn.GetString() ?? "" : "",
                g.TryGetProperty("memberCount", out var count) && count.TryGetInt32(out var members) ? members : 0));
        }
        // the biggest communities sort first
        return groups.OrderByDescending(c => c.Members).ToList();
    }

    private static async Task<List<RobloxBadge>> BadgesAsync(long id, CancellationToken ct)
    {
        using var doc = await GetJsonAsync(
            $"https://badges.roblox.com/v1/users/{id}/badges?limit=10&sortOrder=Desc", ct);
        if (doc == null || !doc.RootElement.TryGetProperty("data", out var data)) return new();
        var badges = data.EnumerateArray()
            .Select(x => (Id: x.GetProperty("id").GetInt64(),
                          Name: x.TryGetProperty("name", out var n) ? n.GetString() ?? "?" : "?"))
            .ToList();
        // With no badges, the icon request is skipped entirely.
        if (badges.Count == 0) return new();

        // each badge gets its own icon, fetched in one batch
        var icons = new Dictionary<long, string>();
        // IDs are joined with commas, for example 11,22,33, so one request covers every badge.
        using var art = await GetJsonAsync(
            "https://thumbnails.roblox.com/v1/badges/icons?badgeIds=" +
            string.Join(',', badges.Select(x => x.Id)) + "&size=150x150&format=Png&isCircular=false", ct);
        // Icons are keyed by targetId, so reply order doesn't matter.
        if (art != null && art.RootElement.TryGetProperty("data", out var items))
            foreach (var item in items.EnumerateArray())
                if (item.TryGetProperty("targetId", out var target)
                    && item.TryGetProperty("imageUrl", out var url)
                    && url.GetString() is { } pic) icons[target.GetInt64()] = pic;

        // Badge order follows the badge list; a badge with no icon entry gets a null image.
        return badges.Select(x => new RobloxBadge(x.Id, x.Name, icons.GetValueOrDefault(x.Id))).ToList();
    }
}
