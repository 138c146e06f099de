using Branetor.Settings;

namespace Branetor.Services;

/// <summary>
/// Watches for a new build of Roblox *behind Branetor's back*.
///
/// Roblox updates itself constantly. The game still starts, but it runs the
/// new build with the old mods. This notices it within twenty minutes
/// instead of when you next open Branetor.
///
/// Deliberately cheap: it only asks for the latest version string every
/// twenty minutes, and reacts only to a *different* one — never to what was
/// already reported. A failed check is logged and the next one tries again.
///
/// Does nothing unless update alerts are turned on in the settings.
/// </summary>
public static class RobloxUpdateWatcher
{
    public static readonly TimeSpan CheckEvery = TimeSpan.FromMinutes(20);

    private static readonly TimeSpan FirstCheck = TimeSpan.FromMinutes(1);

    private static CancellationTokenSource? _stop;

    /// <summary>Roblox version we've already reported. Without it the
    /// watcher would report it again on every check once a new build is live.</summary>
    private static string? _lastAlerted;

    public static bool Running => _stop is not null;

    /// <param name="onNewVersion">Called on a worker thread, once per new build.</param>
    public static void Start(Action<string> onNewVersion)
    {
        // A second Start while running is ignored, so only one loop and one callback ever exist.
        if (_stop is not null) return;
        _stop = new CancellationTokenSource();
        _ = LoopAsync(onNewVersion, _stop.Token);
    }

    public static void Stop()
    {
        // The loop's token is cancelled, so its pending delay throws and the loop ends quietly; a
        // later Start gets a fresh source.
        _stop?.Cancel();
        _stop = null;
    }

    private static async Task LoopAsync(Action<string> onNewVersion, CancellationToken ct)
    {
        try
        {
            // The first check waits a minute instead of running at once, leaving startup
            // uncontested.
            await Task.Delay(FirstCheck, ct);
            while (!ct.IsCancellationRequested)
            {
                // A check that fails returns null, so the loop keeps its twenty-minute rhythm
                // either way.
                string? fresh = await CheckAsync(ct);
                if (fresh is not null) onNewVersion(fresh);
                await Task.Delay(CheckEvery, ct);
            }
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>A Roblox version the player hasn't been told about, or null.</summary>
    public static async Task<string?> CheckAsync(CancellationToken ct)
    {
        var s = AppSettings.Current;

        // Checked on every pass, so switching alerts off takes effect without restarting the
        // watcher.
        if (!s.RobloxUpdateAlerts)
            return null;

        string? installed = s.InstalledVersion;

        // Nothing installed, or a client we don't manage — either way there's
        // no promise to be broken.
        if (!Installer.IsInstalled(installed))
            return null;

        string latest;
        try
        {
            latest = await RobloxDeployment.GetLatestVersionAsync(ct);
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            // No internet is the watcher's normal starting state, not a
            // fault worth a banner.
            Log.Warn($"Roblox update check failed: {ex.Message}");
            return null;
        }

        // Matching the last alerted build keeps one new release from re-firing every twenty
        // minutes; a second, newer build still alerts.
        if (latest == installed || latest == _lastAlerted)
            return null;

        _lastAlerted = latest;
        Log.Info($"Roblox update available: {installed} → {latest}");
        return latest;
    }
}
