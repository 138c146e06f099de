using System.Buffers;
using System.Diagnostics;
using System.IO;
using System.Runtime.Versioning;
using System.Text;
using Branetor.Settings;

namespace Branetor.Services;

/// <summary>
/// "Record your last 30 seconds." FFmpeg records the screen (and, if enabled, the PC's sound)
/// while Roblox is open, in small rotating chunks. Saving joins the last chunks that cover
/// the chosen length into one clip; disposing ends the recording.
/// </summary>
public sealed class ReplayBuffer : IAsyncDisposable
{
    private readonly string _ffmpeg;
    private readonly string _segments;
    private readonly int _clipSeconds;
    private Process? _process;
    private AudioLoopback? _audio;
    private System.Threading.Mutex? _single;

    public bool Running => _process is { HasExited: false };
    private int ChunkCount()
    {
        // Zero-length files are skipped because FFmpeg creates a chunk before writing to it, and
        // an empty one proves nothing.
        try { return Directory.EnumerateFiles(_segments, "seg*.ts").Count(f => new FileInfo(f).Length > 0); }
        catch { return 0; }
    }

    /// <summary>
    /// The recorder is still running but hasn't written a chunk for more than 15 seconds.
    /// </summary>
    public bool Stalled
    {
        get
        {
            if (!Running) return false;
            try
            {
                // DefaultIfEmpty turns an empty folder into default(DateTime), which the next line
                // treats as "not stalled" rather than as a very old write.
                var latest = new DirectoryInfo(_segments).EnumerateFiles("seg*.ts").Select(f => f.LastWriteTimeUtc).DefaultIfEmpty().Max();
                return latest != default && DateTime.UtcNow - latest > TimeSpan.FromSeconds(15);
            }
            catch { return false; }
        }
    }

    public string StopReason
    {
        get
        {
            string code;
            // ExitCode throws if the process has not exited or its handle is gone, so any failure
            // just leaves the code out of the message.
            try { code = _process is { HasExited: true } p ? $"exit code {p.ExitCode}. " : ""; }
            catch { code = ""; }
            return $"{code}FFmpeg said: {RecorderProcess.Last(LogText, 600)}";
        }
    }

    /// <summary>
    /// What FFmpeg writes to its error output, kept for diagnostics.
    /// </summary>
    private readonly StringBuilder _log = new();

    private ReplayBuffer(string ffmpeg, string segments, int clipSeconds)
    {
        _ffmpeg = ffmpeg;
        _segments = segments;
        _clipSeconds = clipSeconds;
    }

    public static string ClipsFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "Branetor Clips");

    /// <summary>
    /// One way of recording: the capture source, the encoder, whether sound is recorded,
    /// a label for the log, and whether frames are converted before encoding.
    /// </summary>
    public sealed record Attempt(string Source, string Encoder, bool Audio, string Label, bool Convert = false);

    public static List<Attempt> Attempts(string screenSource, string encoder, bool audio)
    {
        // Order is the order of preference, and StartAsync uses the first entry that produces
        // chunks.
        var all = new List<Attempt>
        {
            new(screenSource, encoder, audio, "graphics-card capture"),
        };
        // Trying the same source and encoder without sound first means a sound-only failure
        // doesn't push the recording down to a slower capture or encoder.
        if (audio)
            all.Add(new(screenSource, encoder, false, "graphics-card capture, no sound"));
        if (encoder is "h264_nvenc" or "h264_amf")
        {
            all.Add(new(screenSource, encoder, audio, "graphics-card capture, converted frames", Convert: true));
        }
        all.Add(new("gdigrab", encoder, audio, "basic capture"));
        if (encoder != "libx264")
        {
            all.Add(new(screenSource, "libx264", audio, "graphics-card capture, CPU encoder"));
        }
        if (encoder != "libx264")
        {
            all.Add(new("gdigrab", "libx264", audio, "basic capture, CPU encoder"));
        }
        all.Add(new("gdigrab", "libx264", false, "basic capture, CPU encoder, no sound"));
        // Records compare by value, so Distinct drops duplicate tries, such as the two libx264 "no
        // sound" entries when the chosen encoder is already libx264 and sound is off.
        return [.. all.Distinct()];
    }

    /// <summary>
    /// Starts recording with the first way that works on this PC. Returns null when the
    /// recorder isn't downloaded, another instance is already recording, or nothing works.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static async Task<ReplayBuffer?> StartAsync(AppSettings s, CancellationToken ct)
    {
        if (!FfmpegTool.Installed)
        {
            Log.Warn("Clips: recorder not downloaded yet");
            return null;
        }
        // One recording at a time: a second Branetor doesn't record.
        var single = new System.Threading.Mutex(true, @"Branetor_ReplayBuffer", out var first);
        // The mutex is created already owned, so only the first process gets first == true; a
        // later one drops its handle without touching the owner's lock.
        if (!first)
        {
            single.Dispose();
            Log.Info("Clips: another Branetor is already recording");
            return null;
        }
        // Each process keeps its chunks in a folder of its own.
        var folder = Path.Combine(AppSettings.DataFolder, "ReplayBuffer", Environment.ProcessId.ToString());
        // A failed detection or save gives up before any recording begins, and the mutex is
        // released so another start can try.
        try
        {
            // The encoder this PC supports is detected once and kept in the settings.
            s.ClipEncoder ??= await ClipEncoders.DetectAsync(FfmpegTool.ExePath, ct);
            AppSettings.Save();
        }
        catch (Exception e) { Log.Warn($"Clips: {e.Message}"); single.Dispose(); return null; }

        // 30 FPS by default; 60 if chosen; 120 only with Plus.
        var fps = s.Clip120Fps && Plus.Active ? 120 : s.Clip60Fps ? 60 : 30;
        var attemptNo = 0;
        var attempts = Attempts(ClipArgs.ScreenSource(s.ClipMonitor, fps), s.ClipEncoder, s.ClipAudio);
        foreach (var attempt in attempts)
        {
            // A cancelled start lets the mutex go, so a later start can record.
            if (ct.IsCancellationRequested) single.Dispose();
            ct.ThrowIfCancellationRequested();
            // Anything left in the folder belongs to a try that didn't work.
            try { if (Directory.Exists(folder)) Directory.Delete(folder, true); } catch { }
            Directory.CreateDirectory(folder);
            var buffer = new ReplayBuffer(FfmpegTool.ExePath, folder, s.ClipSeconds);
            bool started;
            // Cancelled mid-try, the try's FFmpeg and sound are stopped and the mutex let go
            // before the cancellation goes on to the caller.
            try { started = await buffer.TryStartAsync(attempt, s, fps, ++attemptNo, ct); }
            catch { await buffer.DisposeAsync(); single.Dispose(); throw; }
            if (started)
            {
                // The mutex passes to the buffer only on success; failed buffers are disposed with
                // _single still null, so they never release it.
                buffer._single = single;
                Log.Info($"Clips: recording with {attempt.Label} ({ClipEncoders.NameOf(attempt.Encoder)}, {fps} FPS{(attempt.Audio ? ", sound" : "")}, last {s.ClipSeconds}s kept)");
                return buffer;
            }
            await buffer.DisposeAsync();
        }
        Log.Warn("Clips: every way of recording failed on this PC (details above)");
        // Clearing the stored encoder makes the next start detect it again instead of retrying one
        // that just failed on every way.
        s.ClipEncoder = null;
        AppSettings.Save();
        single.Dispose();
        return null;
    }

    [SupportedOSPlatform("windows")]
    private async Task<bool> TryStartAsync(Attempt attempt, AppSettings s, int fps, int number, CancellationToken ct)
    {
        System.IO.Pipes.NamedPipeServerStream? pipe = null;
        AudioInput? sound = null;
        try
        {
            if (attempt.Audio)
            {
                try
                {
                    // The PC's sound is captured here and handed to FFmpeg through a named pipe.
                    _audio = AudioLoopback.Open();
                    // The attempt number makes each pipe name unique, because a pipe from an
                    // earlier failed try may still be closing.
                    var pipeName = $"branetor-audio-{Environment.ProcessId}-{number}";
                    pipe = new System.IO.Pipes.NamedPipeServerStream(pipeName, System.IO.Pipes.PipeDirection.Out, 1,
                        System.IO.Pipes.PipeTransmissionMode.Byte, System.IO.Pipes.PipeOptions.Asynchronous, 0, 1 << 20);
                    sound = new AudioInput(@"\\.\pipe\" + pipeName, _audio.FfmpegFormat, _audio.Rate, _audio.Channels);
                }
                catch (Exception e) { Log.Warn($"Clips: sound unavailable ({e.Message})"); return false; }
            }
            var args = ClipArgs.Capture(attempt.Source, true, attempt.Encoder, fps, ClipEncoders.Bitrate(s.ClipQuality, fps), sound, _segments, s.ClipSeconds, attempt.Convert);
            _process = Process.Start(RecorderProcess.Info(_ffmpeg, args, true));
            // Recording beside a running game competes with it for the graphics card.
            try { _process!.PriorityClass = ProcessPriorityClass.BelowNormal; } catch { }
            // Lines can arrive on a thread-pool thread while LogText reads, so both sides lock
            // _log.
            _process.ErrorDataReceived += (_, e) => { if (e.Data is { } line) lock (_log) _log.AppendLine(line); };
            _process.BeginErrorReadLine();
            _process.BeginOutputReadLine();
            // Wait up to 10 seconds for FFmpeg to connect to the sound pipe (or to exit),
            // then start feeding it the sound.
            if (pipe != null && _audio != null)
            {
                using var wait = CancellationTokenSource.CreateLinkedTokenSource(ct);
                wait.CancelAfter(TimeSpan.FromSeconds(10));
                // Both waits share one token, so whichever loses is cancelled once the ten seconds
                // run out or wait.Cancel runs below.
                var connected = pipe.WaitForConnectionAsync(wait.Token);
                var exits = _process.WaitForExitAsync(wait.Token);
                await Task.WhenAny(connected, exits);
                // Fails if FFmpeg exits first, the ten seconds run out, or the connect throws.
                if (!connected.IsCompletedSuccessfully)
                {
                    wait.Cancel();
                    return Failed(attempt, _process.HasExited ? "FFmpeg stopped while starting" : "FFmpeg never opened the sound");
                }
                _audio.Start(pipe);
                // Setting pipe to null keeps the finally block from disposing a stream the
                // AudioLoopback is now writing to.
                pipe = null; // the AudioLoopback owns it now
            }
            // Give it a few seconds to produce chunks: only then is the capture method known
            // to work on this PC (it fails in seconds if something's off).
            var deadline = DateTime.UtcNow.AddSeconds(12);
            while (DateTime.UtcNow < deadline)
            {
                // Cancellation here throws OperationCanceledException, which the filtered catch
                // rethrows instead of treating it as a failed try.
                await Task.Delay(500, ct);
                if (_process.HasExited) return Failed(attempt, $"FFmpeg stopped (exit code {_process.ExitCode})");
                // Two chunks means FFmpeg has finished at least one and moved on to the next.
                if (ChunkCount() >= 2) return true;
            }
            // A single chunk means FFmpeg is writing but never finished a segment, so saving would
            // have nothing complete to join.
            return Failed(attempt, ChunkCount() == 1 ? "video came through, but it never split into chunks" : "no video came through");
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception e)
        {
            return Failed(attempt, e.Message);
        }
        finally
        {
            pipe?.Dispose();
        }
    }

    private bool Failed(Attempt attempt, string why)
    {
        Log.Warn($"Clips: {attempt.Label} didn't work: {why}. FFmpeg said: {RecorderProcess.Last(LogText, 600)}");
        return false;
    }

    private string LogText { get { lock (_log) return _log.ToString(); } }

    /// <summary>
    /// Saves the last <see cref="AppSettings.ClipSeconds"/>. Waits a moment first so the clip
    /// ends a little after the moment it shows (you press save a beat late). Hands back the
    /// finished clip's path, or null if there's nothing to save yet.
    /// </summary>
    public async Task<string?> SaveAsync(string? gameName, CancellationToken ct = default)
    {
        if (!Running) return null;
        // 2.4 seconds here; the length of the clip itself is decided by PickSegments.
        await Task.Delay(TimeSpan.FromSeconds(2.4), ct);
        return await StitchAsync(_ffmpeg, _segments, _clipSeconds, gameName, ClipsFolder, ct);
    }

    /// <summary>
    /// Joins the last chunks in <paramref name="segmentFolder"/> that cover the last
    /// <paramref name="seconds"/> into one mp4 in <paramref name="outFolder"/>, named after
    /// the game and the time. Works while the recording keeps going (it copies what's
    /// there).
    /// </summary>
    public static async Task<string?> StitchAsync(string ffmpeg, string segmentFolder, int seconds, string? gameName, string outFolder, CancellationToken ct)
    {
        var chunks = new DirectoryInfo(segmentFolder).EnumerateFiles("seg*.ts").Where(f => f.Length > 0).Select(f => (f.FullName, f.LastWriteTimeUtc));
        var files = ClipArgs.PickSegments(chunks, seconds);
        // Null when no non-empty chunk exists yet, for example just after recording starts.
        if (files.Count == 0) return null;
        Directory.CreateDirectory(outFolder);
        var name = $"{GameShortcuts.SafeFileName(gameName ?? "Roblox")} {DateTime.Now:yyyy-MM-dd HH-mm-ss}.mp4";
        var output = Path.Combine(outFolder, name);
        // Stitch from a private copy of the chunks: FFmpeg can still be writing other
        // chunks in segmentFolder and keeps rotating, so present it a list that won't move.
        var work = Path.Combine(segmentFolder, "save-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(work);
        try
        {
            var list = new List<string>();
            for (var i = 0; i < files.Count; i++)
            {
                // Zero-padded names keep the copies in their order; the list file gives the real
                // order in any case.
                var dest = Path.Combine(work, $"{i:000}.ts");
                File.Copy(files[i], dest);
                list.Add(dest);
            }
            var listFile = Path.Combine(work, "list.txt");
            // The concat list quotes each path in single quotes, so every ' inside a path becomes
            // '\'' to close, escape and reopen the quote.
            await File.WriteAllLinesAsync(listFile, list.Select(c => $"file '{c.Replace("'", @"'\''")}'"), ct);
            var code = await RecorderProcess.RunAsync(ffmpeg, ClipArgs.Stitch(listFile, output), TimeSpan.FromSeconds(30), ct, false);
            // Exit code 0 alone isn't trusted; the output file has to exist as well.
            return code == 0 && File.Exists(output) ? output : null;
        }
        finally { try { Directory.Delete(work, true); } catch { } }
    }

    public async ValueTask DisposeAsync()
    {
        // Sound stops first, so FFmpeg sees its input pipe end before it is asked to quit.
        _audio?.Dispose();
        var p = _process;
        if (p is { HasExited: false })
        {
            try
            {
                // Sending "q" on standard input lets FFmpeg finish the current chunk cleanly; if
                // it doesn't exit within 3 seconds, the cancelled wait throws and the whole tree
                // is killed.
                await p.StandardInput.WriteAsync("q");
                await p.StandardInput.FlushAsync();
                using var wait = new CancellationTokenSource(TimeSpan.FromSeconds(3));
                await p.WaitForExitAsync(wait.Token);
            }
            catch { try { p.Kill(entireProcessTree: true); } catch { } }
        }
        p?.Dispose();
        try { Directory.Delete(_segments, true); } catch { }
        // Done recording: let the next recording start.
        try { _single?.ReleaseMutex(); } catch { }
        _single?.Dispose();
    }
}
