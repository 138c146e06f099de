using System.Globalization;
using System.Text.RegularExpressions;

namespace Branetor.Services;

/// <summary>
/// Follows the game the player is in from Roblox's own log files: the newest player log written
/// since the launch, read as Roblox writes it. Each join is reported through <see cref="Changed"/>
/// as a <see cref="GameActivity"/>, and leaving the game as null.
///
/// A join takes several lines: "! Joining game" names the job, place and machine, the UDMUX line
/// the public address the client connects to, and the game_join_loadtime report (written once the
/// game has loaded) the universe and the user. The join is reported on that last line.
/// </summary>
public sealed partial class ActivityTracker
{
    private static readonly TimeSpan PollEvery = TimeSpan.FromSeconds(1);

    private readonly string _folder;

    // The join being read, until its load-time report completes it.
    private string? _jobId;
    private long _placeId;
    private string _machineIp = "";
    private string _udmuxIp = "";
    private DateTime? _joinedAt;

    /// <summary>Raised on each join, and with null when the player leaves a game.</summary>
    public event Action<GameActivity?>? Changed;

    /// <summary>The game the player is in now; null before the first join and after leaving.</summary>
    public GameActivity? Current { get; private set; }

    /// <summary><paramref name="logsFolder"/> is for tests; Roblox's own logs folder otherwise.</summary>
    public ActivityTracker(string? logsFolder = null) => _folder = logsFolder ?? Cleaner.RobloxLogsFolder;

    /// <summary>The player's log files ("…_Player_…log"); Studio and the launcher write others.</summary>
    public static bool IsGameLog(string fileName) =>
        fileName.Contains("_Player_", StringComparison.OrdinalIgnoreCase)
        && fileName.EndsWith(".log", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Follows the logs until <paramref name="ct"/> is cancelled, which ends it with an
    /// OperationCanceledException. The events come on the caller's context.
    /// </summary>
    public async Task RunAsync(DateTime launchedAt, CancellationToken ct)
    {
        // A minute's slack: the watch may start a moment after Roblox created its log.
        var since = launchedAt.AddMinutes(-1);
        FileInfo? current = null;
        FileStream? stream = null;
        StreamReader? reader = null;
        var partial = "";
        try
        {
            while (true)
            {
                ct.ThrowIfCancellationRequested();
                string? text = null;
                if (reader is not null)
                {
                    try { text = reader.ReadToEnd(); }
                    catch (IOException ex) { Log.Warn($"Couldn't read {current!.Name}: {ex.Message}"); }
                }

                if (!string.IsNullOrEmpty(text))
                {
                    // Only whole lines are read; a line Roblox is still writing waits for the next poll.
                    var lines = (partial + text).Split('\n');
                    partial = lines[^1];
                    foreach (var line in lines[..^1]) Read(line.TrimEnd('\r'));
                }
                else if (Newest(since) is { } newest && newest.FullName != current?.FullName)
                {
                    // Nothing new in the file followed so far, and a newer log exists: Roblox
                    // started again, so its new log is followed from the start.
                    reader?.Dispose();
                    stream?.Dispose();
                    reader = null;
                    stream = null;
                    partial = "";
                    current = newest;
                    try
                    {
                        // Read-shared: Roblox is writing this file while we follow it.
                        stream = newest.Open(FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                        reader = new StreamReader(stream);
                        Log.Info("Following Roblox log " + newest.Name);
                        continue;
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                    {
                        Log.Warn($"Couldn't open {newest.Name}: {ex.Message}");
                    }
                }

                await Task.Delay(PollEvery, ct);
            }
        }
        finally
        {
            reader?.Dispose();
            stream?.Dispose();
        }
    }

    /// <summary>The newest player log created since the launch, or null.</summary>
    private FileInfo? Newest(DateTime since)
    {
        try
        {
            if (!Directory.Exists(_folder)) return null;
            return new DirectoryInfo(_folder).GetFiles("*.log")
                .Where(f => IsGameLog(f.Name) && f.CreationTime >= since)
                .OrderByDescending(f => f.CreationTime)
                .FirstOrDefault();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Takes one line of a player log; a completed join or a leave raises <see cref="Changed"/>.
    /// Lines that say nothing about joining or leaving are passed over.
    /// </summary>
    public void Read(string line)
    {
        if (line.Contains("GameJoinUtil::makePlaceLauncherRequest", StringComparison.Ordinal))
        {
            // A new join starts: nothing of an earlier, unfinished one carries over.
            ForgetJoin();
            return;
        }

        if (JoiningPattern().Match(line) is { Success: true } joining)
        {
            ForgetJoin();
            _jobId = joining.Groups[1].Value;
            long.TryParse(joining.Groups[2].Value, out _placeId);
            _machineIp = joining.Groups[3].Value;
            _joinedAt = TimeOf(line);
            return;
        }

        if (UdmuxPattern().Match(line) is { Success: true } udmux)
        {
            _udmuxIp = udmux.Groups[1].Value;
            // The address can come after the join was reported, with the machine address in its
            // place; the game stays the same, so only the address is changed, without a new report.
            if (Current is { } game && game.JobId == _jobId && game.ServerIp != _udmuxIp)
                Current = game with { ServerIp = _udmuxIp };
            return;
        }

        if (line.Contains("game_join_loadtime", StringComparison.Ordinal))
        {
            var universe = Number(SessionMonitor.UniversePattern().Match(line));
            if (universe <= 0) return;
            var place = Number(PlacePattern().Match(line));
            var game = new GameActivity(
                place > 0 ? place : _placeId,
                universe,
                Number(UserIdentity.UserIdPattern().Match(line)),
                _jobId ?? "",
                _joinedAt ?? TimeOf(line),
                // The UDMUX address is the one the client talks to; the machine address behind
                // it is often a private one.
                _udmuxIp.Length > 0 ? _udmuxIp : _machineIp);
            Current = game;
            Changed?.Invoke(game);
            return;
        }

        if (line.Contains("Time to disconnect replication data", StringComparison.Ordinal)
            || line.Contains("leaveUGCGameInternal", StringComparison.Ordinal))
        {
            ForgetJoin();
            // Both lines can come for one leave; it is reported once.
            if (Current is null) return;
            Current = null;
            Changed?.Invoke(null);
        }
    }

    private void ForgetJoin()
    {
        _jobId = null;
        _placeId = 0;
        _machineIp = "";
        _udmuxIp = "";
        _joinedAt = null;
    }

    private static long Number(Match m) =>
        m.Success && long.TryParse(m.Groups[1].Value, out var n) ? n : 0;

    /// <summary>The time a line was written, from its UTC stamp; now when it has none.</summary>
    private static DateTime TimeOf(string line)
    {
        var m = StampPattern().Match(line);
        return m.Success && DateTime.TryParse(m.Groups[1].Value, CultureInfo.InvariantCulture,
                   DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var utc)
            ? utc.ToLocalTime()
            : DateTime.Now;
    }

    [GeneratedRegex(@"^(\d{4}-\d\d-\d\dT\d\d:\d\d:\d\d(?:\.\d+)?Z)")]
    private static partial Regex StampPattern();

    [GeneratedRegex(@"! Joining game '([^']*)' place ([0-9]+) at ([0-9A-Fa-f.:]+)")]
    private static partial Regex JoiningPattern();

    [GeneratedRegex(@"UDMUX Address = ([0-9A-Fa-f.:]+), Port = [0-9]+")]
    private static partial Regex UdmuxPattern();

    [GeneratedRegex(@"placeid:([0-9]+)", RegexOptions.IgnoreCase)]
    private static partial Regex PlacePattern();
}
