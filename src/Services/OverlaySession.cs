using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using Branetor.Pages;
using Branetor.Settings;

namespace Branetor.Services;

/// <summary>
/// The in-game overlay for one play session, as the Integrations page sets it up: FPS (and its 1%
/// low) from <see cref="FpsTool"/>, ping to the server, Roblox's CPU and GPU, the session timer and
/// the clock, in a corner of Roblox's window while it is in front. The overlay key hides and shows it.
///
/// The FPS meter also runs with the overlay off when FPS history is on, since that history is
/// measured by the same meter.
/// </summary>
public static class OverlaySession
{
    private static readonly TimeSpan RefreshEvery = TimeSpan.FromSeconds(1);

    private static bool _hidden;
    private static Action? _refresh;

    /// <summary>Runs until <paramref name="ct"/> is cancelled; call on the UI thread.</summary>
    public static async Task RunAsync(int robloxPid, Func<string?> serverIp, CancellationToken ct)
    {
        var s = AppSettings.Current;
        // Off means nothing runs: no window, no meter.
        if (!s.OverlayEnabled && !s.FpsHistoryEnabled) return;

        using var meter = FpsTool.StartMeter(robloxPid, s.FpsHistoryEnabled);
        try
        {
            if (!s.OverlayEnabled)
            {
                if (meter is not null) await Task.Delay(Timeout.Infinite, ct);
                return;
            }
            await ShowAsync(robloxPid, serverIp, meter, s, ct);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            Log.Warn("Overlay stopped: " + ex.Message);
        }
    }

    /// <summary>Hides or shows the running overlay (the overlay key).</summary>
    public static void Toggle()
    {
        _hidden = !_hidden;
        _refresh?.Invoke();
    }

    private static async Task ShowAsync(int robloxPid, Func<string?> serverIp, FpsTool.Meter? meter, AppSettings s,
        CancellationToken ct)
    {
        var window = new OverlayWindow(s.OverlayCorner);
        using var live = s.OverlayShowCpu || s.OverlayShowGpu ? new LiveMonitor() : null;
        var started = DateTime.Now;
        LiveSample? sample = null;
        long? ping = null;
        Task<long?>? pinging = null;
        var roblox = (nint)0;
        _hidden = false;

        void Refresh()
        {
            // Only over the game itself: not while another window is in front or Roblox is minimised.
            var target = !_hidden && roblox != 0 && GetForegroundWindow() == roblox && !IsIconic(roblox) ? roblox : 0;
            window.Update(Lines(meter, ping, sample, DateTime.Now - started, s), target);
        }

        _refresh = Refresh;
        try
        {
            for (var tick = 0; ; tick++)
            {
                if (roblox == 0 || !IsWindow(roblox)) roblox = MainWindow(robloxPid);

                // A ping every few seconds, without holding up the refresh.
                if (pinging is { IsCompleted: true }) { ping = pinging.Result; pinging = null; }
                if (pinging is null && tick % 3 == 0 && serverIp() is { Length: > 0 } ip) pinging = PingAsync(ip);

                // The GPU counters can take a moment to collect, so they are read off the UI thread.
                if (live is not null) sample = await Task.Run(live.Sample, ct);

                Refresh();
                await Task.Delay(RefreshEvery, ct);
            }
        }
        finally
        {
            _refresh = null;
            window.Close();
        }
    }

    /// <summary>The overlay's lines for the settings chosen; FPS lines only once the meter reads.</summary>
    private static List<string> Lines(FpsTool.Meter? meter, long? ping, LiveSample? sample, TimeSpan played, AppSettings s)
    {
        var lines = new List<string>();
        if (meter?.Fps is { } fps)
            lines.Add(s.OverlayShowLow && meter.Low is { } low ? $"{fps:0} FPS · {low:0} low" : $"{fps:0} FPS");
        if (ping is { } ms) lines.Add($"Ping {ms} ms");
        if (s.OverlayShowCpu && sample is not null) lines.Add($"CPU {sample.Cpu:0}%");
        if (s.OverlayShowGpu && sample?.Gpu is { } gpu) lines.Add($"GPU {gpu:0}%");
        if (s.OverlayShowTimer) lines.Add($"{(int)played.TotalHours}:{played.Minutes:00}:{played.Seconds:00}");
        if (s.OverlayShowClock) lines.Add(DateTime.Now.ToString("t"));
        return lines;
    }

    private static async Task<long?> PingAsync(string ip)
    {
        try
        {
            using var ping = new Ping();
            var reply = await ping.SendPingAsync(ip, 1000);
            return reply.Status == IPStatus.Success ? reply.RoundtripTime : null;
        }
        catch { return null; }
    }

    /// <summary>Roblox's game window, or 0 while it has none.</summary>
    private static nint MainWindow(int pid)
    {
        try
        {
            using var process = Process.GetProcessById(pid);
            return process.MainWindowHandle;
        }
        catch { return 0; }
    }

    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();

    [DllImport("user32.dll")]
    private static extern bool IsIconic(nint hWnd);

    [DllImport("user32.dll")]
    private static extern bool IsWindow(nint hWnd);
}
