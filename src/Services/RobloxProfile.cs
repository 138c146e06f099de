/*
 * Immutable records hold a Roblox user's profile, with nullable counts and image fields for values
 * that may be absent, plus a smaller record carrying only id and names.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Channels;

namespace Branetor.Services;

public sealed record RobloxProfile(
    long Id,
    string Username,
    string DisplayName,
    DateTime Created,
    bool Verified,
    bool Banned,
    int? Friends,
    int? Followers,
    int? Following,
    string? Avatar,
    string? Headshot,
    IReadOnlyList<string> PastNames,
    IReadOnlyList<RobloxCommunity> Communities,
    IReadOnlyList<RobloxBadge> Badges
)
{
    /// <summary>
    /// Built from Id alone on each access.
    /// </summary>
    public string ProfileUrl => $"https://www.roblox.com/users/{Id}/profile";
}

public sealed record RecentProfile(long Id, string Username, string DisplayName);
