using System.Net.NetworkInformation;

namespace Branetor.Services;

/// <summary>How one target answered: null timings when nothing came back.</summary>
/// <param name="Verdict">"Good", "Okay", "Poor" or "Unreachable" (see <see cref="ConnectionCheck.Judge"/>).</param>
public sealed record ConnectionResult(string Name, double? AverageMs, double? JitterMs, double LossPercent, string Verdict);

/// <summary>
/// The Servers page's connection check: a short series of pings to Roblox's website and its
/// download servers. Game servers can't be pinged from outside a game, so these stand in for
/// "your side" of the line.
/// </summary>
public static class ConnectionCheck
{
    private static readonly (string Name, string Host)[] Targets =
    [
        ("Roblox website", "www.roblox.com"),
        ("Download servers", "setup.rbxcdn.com"),
    ];

    private const int PingsPerTarget = 10;
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(1);
    private static readonly TimeSpan Gap = TimeSpan.FromMilliseconds(150);

    /// <summary>Pings each target in turn; progress goes from 0 to 100.</summary>
    public static async Task<IReadOnlyList<ConnectionResult>> RunAsync(CancellationToken ct = default, IProgress<double>? progress = null)
    {
        var results = new List<ConnectionResult>();
        var done = 0;
        using var ping = new Ping();
        foreach (var (name, host) in Targets)
        {
            var times = new List<double?>();
            for (var i = 0; i < PingsPerTarget; i++)
            {
                times.Add(await PingOnceAsync(ping, host, ct));
                progress?.Report(++done * 100.0 / (Targets.Length * PingsPerTarget));
                await Task.Delay(Gap, ct);
            }
            results.Add(Summarize(name, times));
        }
        return results;
    }

    /// <summary>The round trip in ms, or null for a lost or refused ping.</summary>
    private static async Task<double?> PingOnceAsync(Ping ping, string host, CancellationToken ct)
    {
        try
        {
            var reply = await ping.SendPingAsync(host, Timeout, cancellationToken: ct);
            return reply.Status == IPStatus.Success ? reply.RoundtripTime : null;
        }
        catch (PingException ex)
        {
            // No DNS, no network or ICMP refused: counts as lost.
            Log.Warn($"Ping {host} failed: {ex.InnerException?.Message ?? ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Average, jitter (the mean change between consecutive replies) and loss of one target's
    /// round trips, null for each ping that got no reply, with its verdict.
    /// </summary>
    public static ConnectionResult Summarize(string name, IReadOnlyList<double?> times)
    {
        var replies = times.OfType<double>().ToList();
        double? average = replies.Count > 0 ? replies.Average() : null;
        double? jitter = replies.Count > 1 ? replies.Zip(replies.Skip(1), (a, b) => Math.Abs(b - a)).Average() : null;
        var loss = times.Count > 0 ? (times.Count - replies.Count) * 100.0 / times.Count : 100;
        return new ConnectionResult(name, average, jitter, loss, Judge(average, jitter, loss));
    }

    /// <summary>
    /// The verdict rules. Unreachable: no reply at all. Poor: 20% loss or more, over 150 ms on
    /// average, or over 50 ms of jitter. Okay: any loss, over 80 ms, or over 20 ms of jitter.
    /// Good otherwise.
    /// </summary>
    private static string Judge(double? averageMs, double? jitterMs, double lossPercent)
    {
        if (averageMs is not double average) return "Unreachable";
        var jitter = jitterMs ?? 0;
        if (lossPercent >= 20 || average > 150 || jitter > 50) return "Poor";
        if (lossPercent > 0 || average > 80 || jitter > 20) return "Okay";
        return "Good";
    }
}
