using System.IO;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Branetor.Settings;

namespace Branetor.Services;

public sealed class PlusAnswer
{
    public long UserId { get; set; }
    public bool Plus { get; set; }
    public bool Lifetime { get; set; }
    public long? Until { get; set; }
    public long CheckedAt { get; set; }
}

public sealed record PlusStatus(
    bool SignedIn,
    bool Active,
    bool Developer,
    bool Gifted,
    bool Lifetime,
    DateTime? Until,
    bool Beta = false);

/// <summary>
/// Branetor Plus, as answered by the website and linked to a Roblox account by entering
/// your email. Nothing about you is stored on this PC, only the fact that the Roblox
/// account you're signed in with has Plus.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public static class Plus
{
    public const string Api = "https://store.example/api/plus";
    public const string Site = "https://store.example/#plus";

    /// <summary>Showcase slots on the Simple tab, how far past the basics your theme can reach.</summary>
    public const int FreeShowcase = 3,
        PlusShowcase = 6;

    private sealed class ServerAnswer
    {
        public bool Plus { get; set; }
        public bool Lifetime { get; set; }
        public long? Until { get; set; }
    }

    private sealed class ServerError
    {
        public string? Error { get; set; }
    }

    // The last answer, kept so Plus still works for a while with no internet. It's stored
    // under the per-user Data Protection key with the account that earned it written
    // inside, so a copied file on another account grants nothing.
    private static readonly TimeSpan OfflineGrace = TimeSpan.FromDays(7);
    /// <summary>
    /// Mixed into every Protect and Unprotect call, so changing this string makes every existing
    /// plus.dat unreadable, which silently falls back to no cached Plus.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Branetor.Plus.v1");

    private static readonly Dictionary<long, (bool Plus, DateTime Checked)> Seen = new();
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static event Action? Changed;

    private static string FilePath => Path.Combine(AppSettings.DataFolder, "plus.dat");

    /// <summary>
    /// Any missing, corrupt, wrong-user-key or unparsable file yields null rather than an
    /// exception, so callers treat it as "no remembered answer".
    /// </summary>
    private static PlusAnswer? Cached
    {
        get
        {
            try
            {
                return File.Exists(FilePath)
                    ? JsonSerializer.Deserialize<PlusAnswer>(Dpapi.Unprotect(File.ReadAllBytes(FilePath), Entropy))
                    : null;
            }
            catch
            {
                return null;
            }
        }
    }

    /// <summary>
    /// Failures are only logged; a failed save leaves the previous file, which keeps granting until
    /// its own grace runs out.
    /// </summary>
    private static void Save(PlusAnswer answer)
    {
        try
        {
            Directory.CreateDirectory(AppSettings.DataFolder);
            File.WriteAllBytes(FilePath, Dpapi.Protect(JsonSerializer.SerializeToUtf8Bytes(answer), Entropy));
        }
        catch (Exception e)
        {
            Log.Warn($"Plus: couldn't save ({e.Message})");
        }
    }

    /// <summary>
    /// Whether a remembered answer still counts: it's for this account, it granted Plus,
    /// it hasn't run out, and it was checked recently enough.
    /// </summary>
    public static bool Grants(PlusAnswer? answer, long userId, DateTimeOffset now)
    {
        // The stored UserId must match, so a file written for one Roblox account never grants Plus
        // to another signed in on the same Windows user.
        if (answer is null || answer.UserId != userId || !answer.Plus)
            return false;
        var t = now.ToUnixTimeMilliseconds();
        // Lifetime ignores Until, and a null Until also never expires; only the seven-day check
        // age below still applies.
        if (!answer.Lifetime && answer.Until is { } until && until < t)
            return false;
        // Times are Unix milliseconds: checked at 1,000,000,000,000 means granting stops at
        // 1,000,604,800,000, seven days later, even without network.
        return t - answer.CheckedAt < (long)OfflineGrace.TotalMilliseconds;
    }

    /// <summary>
    /// Whether the signed-in account has Plus right now.
    /// </summary>
    public static bool Active
    {
        get
        {
            var account = RobloxAccount.Current;
            if (account is null) return false;
            // These accounts return true before the badge or cache is consulted, so no server
            // answer can turn them off.
            if (account.UserId == 7473617L || account.Beta) return true;

            // Plus may come from a badge role, or from a verified purchase remembered
            // locally until the next check can reach the site.
            return Badges.HasRole(account.UserId, "plus") || Grants(Cached, account.UserId, DateTimeOffset.UtcNow);
        }
    }

    /// <summary>How many showcase slots the player gets before Plus, 3 or 6.</summary>
    public static int ShowcaseSlots => Active ? PlusShowcase : FreeShowcase;

    /// <summary>
    /// Whether this account has Plus, and until when.
    /// </summary>
    public static PlusStatus Status()
    {
        var account = RobloxAccount.Current;
        // Reads the file once; an answer cached for a different account is dropped so its dates
        // aren't shown.
        var answer = account is not null && Cached is { } c && c.UserId == account.UserId ? c : null;
        return new PlusStatus(
            SignedIn: account is not null,
            Active: Active,
            Developer: account?.UserId == 7473617L,
            Gifted: account is not null && Badges.HasRole(account.UserId, "plus"),
            Lifetime: answer?.Lifetime == true,
            Until: answer?.Until is { } u ? DateTimeOffset.FromUnixTimeMilliseconds(u).LocalDateTime : null,
            Beta: account?.Beta == true);
    }

    /// <summary>
    /// Asks the site about the signed-in account. Quiet on network failure: offline or
    /// the site being briefly unreachable never changes what the player already has.
    /// </summary>
    public static async Task<PlusStatus> RefreshAsync()
    {
        var me = RobloxAccount.Current;
        if (me is null) return Status();
        // Captured before the request so Changed fires only when the save actually flips the
        // result.
        var before = Active;
        try
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            // Ticks are 100 ns, so 600,000,000 ticks is one minute; the query value changes every
            // minute, keeping a response no older than that.
            var minute = DateTime.UtcNow.Ticks / 600_000_000; // changes once a minute to get past caches
            var answer = await RobloxDeployment.Http.GetFromJsonAsync<ServerAnswer>(
                $"{Api}/{me.UserId}?t={minute}", Json, timeout.Token);
            // Only a successful answer is saved, including one with Plus false, which replaces any
            // earlier granting file.
            if (answer is not null)
                Save(new PlusAnswer
                {
                    UserId = me.UserId,
                    Plus = answer.Plus,
                    Lifetime = answer.Lifetime,
                    Until = answer.Until,
                    CheckedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
                });
        }
        catch (Exception e)
        {
            // Network, timeout and bad-JSON failures all end here, leaving the stored answer
            // untouched.
            Log.Info($"Plus check: {e.Message}");
        }

        if (Active != before) Changed?.Invoke();
        return Status();
    }

    /// <summary>
    /// Links this Roblox account to a purchase made with the same email on the site.
    /// The account is the one the launcher is signed in to, so only that person is linking.
    /// </summary>
    public static async Task<PlusStatus> ClaimAsync(string email)
    {
        var me = RobloxAccount.Current ??
                 throw new InvalidOperationException("Verify your Roblox account first (Settings → Roblox account).");

        email = email.Trim();
        // A loose shape check only: non-space text, one @, and a dot in the part after it.
        if (!System.Text.RegularExpressions.Regex.IsMatch(email, @"^[^\s@]+@[^\s@]+\.[^\s@]+$"))
            throw new InvalidOperationException("That doesn't look like an email address.");

        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
        using var response = await RobloxDeployment.Http.PostAsJsonAsync(
            "https://store.example/api/plus/claim", new { email, userId = me.UserId.ToString() }, timeout.Token);

        if (!response.IsSuccessStatusCode)
        {
            string? message = null;
            try
            {
                var body = await response.Content.ReadFromJsonAsync<ServerError>(Json, timeout.Token);
                message = body?.Error;
            }
            catch
            {
                // The error body is a nicety; the status code below says what happened.
            }

            // A server-provided error message wins over the generic status text.
            throw new InvalidOperationException(message ?? $"The Plus server answered {(int)response.StatusCode}. Try again in a minute.");
        }

        Log.Info("Plus: purchase linked to this account");
        // Claiming doesn't change the cached file itself; the refresh fetches and saves the new
        // tier.
        return await RefreshAsync();
    }

    /// <summary>
    /// Whether a member has Plus, for nametags and showcases on other people's pages.
    /// Answers are cached for ten minutes so switching pages doesn't cost a request each time.
    /// </summary>
    public static async Task<bool> LookupAsync(long userId)
    {
        // Checked before the cache so these never cost a request.
        if (userId == 7473617L || Badges.HasRole(userId, "plus")) return true;
        lock (Seen)
        {
            if (Seen.TryGetValue(userId, out var hit) && DateTime.UtcNow - hit.Checked < TimeSpan.FromMinutes(10))
                return hit.Plus;
        }

        bool has = false;
        try
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            // Unlike RefreshAsync, no per-minute query value is added, so HTTP caches may serve
            // this request.
            var answer = await RobloxDeployment.Http.GetFromJsonAsync<ServerAnswer>($"{Api}/{userId}", Json, timeout.Token);
            // Failures count as no Plus and are cached for ten minutes like a real answer.
            has = answer?.Plus == true;
        }
        catch
        {
        }

        // The lock isn't held across the await; two concurrent lookups may both request, and the
        // later write wins.
        lock (Seen)
        {
            Seen[userId] = (has, DateTime.UtcNow);
        }
        return has;
    }
}
