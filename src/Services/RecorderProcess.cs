using System.Diagnostics;
using System.Linq;

namespace Branetor.Services;

/// <summary>FFmpeg plus the bits of it every part of the recorder repeats.</summary>
public static class RecorderProcess
{
    public static ProcessStartInfo Info(string exe, string args, bool stdin = false) => new(exe, args)
    {
        UseShellExecute = false,
        CreateNoWindow = true,
        RedirectStandardError = true,
        // Piped and drained alongside standard error, so neither pipe fills and blocks FFmpeg.
        RedirectStandardOutput = true,
        RedirectStandardInput = stdin,
    };

    /// <summary>FFmpeg's exit code, or -1 if it ran past the timeout.</summary>
    public static async Task<int> RunAsync(string exe, string args, TimeSpan timeout,
                                           CancellationToken ct, bool quiet = false)
    {
        using var p = Process.Start(Info(exe, args))!;
        // Both pipes are read before waiting; otherwise FFmpeg could block on a full pipe and
        // never exit.
        var errors = p.StandardError.ReadToEndAsync(ct);
        var output = p.StandardOutput.ReadToEndAsync(ct); // discarded — just so neither pipe fills
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
        limit.CancelAfter(timeout);
        try
        {
            // The linked token fires on either the caller's cancellation or the timeout.
            await p.WaitForExitAsync(limit.Token);
            string error = await errors;
            if (p.ExitCode != 0 && error.Length > 0 && !quiet) Log.Warn("FFmpeg: " + Last(error));
            return p.ExitCode;
        }
        catch (OperationCanceledException)
        {
            try { p.Kill(entireProcessTree: true); } catch { }
            // Caller cancellation is rethrown; only the timeout becomes -1.
            if (ct.IsCancellationRequested) throw;
            return -1;
        }
    }

    public static string Last(string text, int max = 300)
    {
        var lines = text.Trim().Split('\n');
        var tail = string.Join(" | ", lines.TakeLast(3)).Trim();
        // Keeps the end of the text, where FFmpeg puts the actual failure.
        return tail.Length <= max ? tail : tail[^max..];
    }
}
