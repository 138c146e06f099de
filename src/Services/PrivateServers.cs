using System.Text.RegularExpressions;

using Branetor.Settings;

namespace Branetor.Services;

/// <summary>A saved private server.</summary>
public sealed class PrivateServer
{
    public string Name { get; set; } = "";
    public string Link { get; set; } = "";
    public long PlaceId { get; set; }
    public long UniverseId { get; set; }
    public string? Icon { get; set; }
    public DateTime Added { get; set; }

    public override string ToString() => Name;
}

/// <summary>
/// Saved private-server links, keyed by the link itself.
/// </summary>
public static partial class PrivateServers
{
    public static event Action? Changed;

    /// <summary>
    /// The list is kept newest first, with no lock; two saves at the same moment can lose one of
    /// them.
    /// </summary>
    private static string FilePath => Path.Combine(AppSettings.DataFolder, "privateservers.json");

    public static List<PrivateServer> Load() =>
        JsonStore.Load<List<PrivateServer>>(FilePath) ?? new List<PrivateServer>();

    public static void Save(PrivateServer server)
    {
        var all = Load();
        // A link already saved is replaced and moved to the front, so links never repeat.
        all.RemoveAll(s => s.Link == server.Link);
        all.Insert(0, server);
        JsonStore.Save(FilePath, all);
        Changed?.Invoke();
    }

    public static void Remove(string link)
    {
        var all = Load();
        all.RemoveAll(s => s.Link == link);
        JsonStore.Save(FilePath, all);
        Changed?.Invoke();
    }

    /// <summary>
    /// A join-able launch URI plus the place it belongs to. Accepts a link carrying a linkCode,
    /// or a share link with a code and a Server type -- also when the whole thing has been
    /// percent-encoded.
    /// </summary>
    public static (string Link, long PlaceId)? Parse(string input)
    {
        if (string.IsNullOrWhiteSpace(input))
        {
            return null;
        }

        var trimmed = input.Trim();

        // Decode up to twice -- a link may have been percent-encoded more than once.
        for (var i = 0; i < 2 && trimmed.Contains('%'); i++)
        {
            // Each pass removes one layer of percent-encoding. "%2526" becomes "%26" and then "&".
            trimmed = Uri.UnescapeDataString(trimmed);
        }

        var code = LinkCode().Match(trimmed);
        if (code.Success)
        {
            var placeId = ServerFinder.PlaceIdFrom(trimmed);
            // A linkCode link is kept only if a place id can also be found in it; without one the
            // input is rejected.
            return placeId is { } p ? ($"roblox://experiences/start?placeId={p}&linkCode={code.Groups[1].Value}", p) : null;
        }

        // Only server-typed share links are private servers.
        var share = ShareCode().Match(trimmed);
        var type = ShareType().Match(trimmed);
        // A share code alone is not enough; type=Server must also be present, in any case.
        if (share.Success && type is not null && type.Success && type.Groups[1].Value.Equals("Server", StringComparison.OrdinalIgnoreCase))
        {
            // Share links carry no place id, so 0 is returned for it.
            return ("roblox://navigation/share_links?code=" + share.Groups[1].Value + "&type=Server", 0);
        }

        return null;
    }

    [GeneratedRegex(@"(?:privateServerLinkCode|linkCode)=([A-Za-z0-9_\-]{6,100})")]
    private static partial Regex LinkCode();

    [GeneratedRegex(@"[?&]code=([A-Za-z0-9_\-]{6,100})")]
    private static partial Regex ShareCode();

    [GeneratedRegex(@"[?&]type=([A-Za-z]+)")]
    private static partial Regex ShareType();
}
