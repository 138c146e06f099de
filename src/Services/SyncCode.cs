/*
 * Packs the user's theme, performance and mod settings, pinned games and per-game profiles into a
 * text code, and reads one back. Create serialises a SyncPayload to JSON, deflates it and writes
 * it as unpadded URL-safe Base64 after a fixed prefix. Read reverses each step, caps the input and
 * decompressed sizes, and filters or clamps what it finds. Apply then writes the result into
 * settings, pins and profiles. Any failure in Read reaches the caller as a FormatException
 * carrying a message for the user.
 */
using System.Text.Json;
using Branetor.Settings;

namespace Branetor.Services;

/// <summary>Everything worth carrying between two of a user's own machines.</summary>
public sealed class SyncPayload
{
    public int V { get; set; } = 1;
    public string Theme { get; set; } = "";
    public string? Accent { get; set; }
    public bool LightBase { get; set; }
    public PerformanceSnapshot? Perf { get; set; }
    public ModSnapshot? Mods { get; set; }
    public List<RecentGame>? Pinned { get; set; }
    public List<GameProfile>? Profiles { get; set; }
    public bool? Battery { get; set; }
    public bool? Background { get; set; }
}

/// <summary>
/// A portable code for moving a setup to another machine without accounts or a server.
/// Deliberately NOT encryption — it's a device-to-device transfer, not a secret: the sender
/// pastes it somewhere, and the recipient pastes it here. Values read back are limited and clamped.
/// </summary>
public static class SyncCode
{
    private const string Prefix = "SOULSYNC1-";
    /// <summary>
    /// Null properties are left out of the JSON, which keeps codes shorter.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull };

    public static string Create(AppSettings s, List<RecentGame> pinned, List<GameProfile> profiles)
    {
        var payload = new SyncPayload
        {
            Theme = s.Theme,
            Accent = s.CustomAccent,
            LightBase = s.CustomLightBase,
            Perf = PerformanceSnapshot.Capture(s),
            Mods = ModSnapshot.Capture(s),
            Pinned = pinned.Select(g => new RecentGame { UniverseId = g.UniverseId, PlaceId = g.PlaceId, Name = g.Name, Icon = g.Icon }).ToList(),
            Profiles = profiles,
            Battery = s.BatterySaver,
            Background = s.BackgroundSaver
        };
        byte[] json = JsonSerializer.SerializeToUtf8Bytes(payload, Json);
        using var ms = new MemoryStream();
        // The using block must close before ms.ToArray so the deflate stream writes its final
        // block, and leaveOpen keeps ms usable afterwards.
        using (var z = new System.IO.Compression.DeflateStream(ms, System.IO.Compression.CompressionLevel.SmallestSize, true))
            z.Write(json);
        // '+' and '/' become '-' and '_', and padding is dropped, so the code survives pasting
        // into URLs and chat. Read restores both.
        return Prefix + Convert.ToBase64String(ms.ToArray()).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    public static SyncPayload Read(string code)
    {
        code = (code ?? "").Trim();
        if (!code.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase) || code.Length > 60_000)
            throw new FormatException("That isn't a Branetor sync code (they start with SOULSYNC1-).");
        try
        {
            string b64 = code[Prefix.Length..].Replace('-', '+').Replace('_', '/');
            // Restores the stripped padding: 10 characters leave remainder 2, so (4 - 2) % 4 = 2
            // '=' are added, and a multiple of 4 gets none.
            b64 = b64.PadRight(b64.Length + (4 - b64.Length % 4) % 4, '=');
            using var z = new System.IO.Compression.DeflateStream(new MemoryStream(Convert.FromBase64String(b64)), System.IO.Compression.CompressionMode.Decompress);
            using var ms = new MemoryStream();
            byte[] buffer = new byte[8192]; int n;
            while ((n = z.Read(buffer)) > 0)
            {
                ms.Write(buffer, 0, n);
                // Checked after each chunk, so a short code that inflates hugely stops near a
                // megabyte instead of filling memory.
                if (ms.Length > 1_000_000) throw new FormatException("That code is too large.");
            }
            var p = JsonSerializer.Deserialize<SyncPayload>(ms.ToArray()) ?? throw new FormatException("Empty code.");
            p.Perf?.Clamp();
            // Entries without positive IDs are dropped, and the lists are cut to 12 pins and 100
            // profiles.
            p.Pinned = p.Pinned?.Where(g => g.UniverseId > 0 && g.PlaceId > 0).Take(12).ToList();
            p.Profiles = p.Profiles?.Where(g => g.UniverseId > 0 && g.PlaceId > 0).Take(100).ToList();
            foreach (var g in p.Profiles ?? new()) g.Settings.Clamp();
            // An accent that ColorText.Parse rejects is discarded rather than applied.
            if (p.Accent != null && ColorText.Parse(p.Accent) is null) p.Accent = null;
            return p;
        }
        catch (Exception ex) when (ex is not FormatException)
        {
            // Base64, decompression and JSON errors all become this message, while
            // FormatExceptions thrown above keep their own text.
            throw new FormatException("That code is damaged or incomplete. Copy the whole thing and try again.");
        }
    }

    /// <summary>Applies a read code to the settings, pinned games and profiles.</summary>
    public static void Apply(SyncPayload p, AppSettings s)
    {
        if (!string.IsNullOrEmpty(p.Theme)) s.Theme = p.Theme;
        if (p.Accent != null) s.CustomAccent = p.Accent;
        // Always overwritten, unlike Theme and Accent, which keep the current value when the code
        // leaves them empty or null.
        s.CustomLightBase = p.LightBase;
        p.Perf?.ApplyTo(s);
        p.Mods?.ApplyTo(s);
        if (p.Battery is { } b) s.BatterySaver = b;
        if (p.Background is { } bg) s.BackgroundSaver = bg;
        AppSettings.Save();
        // Only games not already pinned are toggled, so existing pins stay pinned.
        foreach (var g in p.Pinned ?? new()) if (!Favorites.IsPinned(g.UniverseId)) Favorites.Toggle(g);
        foreach (var pr in p.Profiles ?? new()) GameProfiles.Save(pr);
    }
}
