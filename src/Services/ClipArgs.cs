namespace Branetor.Services;

/// <summary>An audio source, as FFmpeg sees raw samples.</summary>
public sealed record AudioInput(string Path, string SampleFormat, int Rate, int Channels);

/// <summary>
/// The recorder's command lines — a replay buffer that only writes to disk when asked.
/// Kept dependency-free so the commands can be tested without capturing anything.
/// Screen capture uses ddagrab, with gdigrab's desktop capture as the fallback.
/// </summary>
public static class ClipArgs
{
    /// <summary>What a clip is stitched from — the shortest a save can be.</summary>
    public const int SegmentSeconds = 2;

    /// <summary>Marks the gdigrab desktop capture fallback.</summary>
    public const string GdiSource = "gdigrab";

    /// <summary>ddagrab on one monitor.</summary>
    public static string ScreenSource(int monitor, int fps) =>
        $"ddagrab=output_idx={monitor}:framerate={fps}:draw_mouse=1";

    /// <summary>Room for the clip length — otherwise a save keeps nothing from the start.</summary>
    public static int Wrap(int clipSeconds) => clipSeconds / SegmentSeconds + 4;

    /// <summary>
    /// ddagrab's frames live on the GPU. NVENC and AMF take them as they are, or download
    /// them first when convertFrames is set; x264 always needs them downloaded; QSV maps
    /// them to its own device. Frames from gdigrab are only converted to the encoder's format.
    /// </summary>
    public static string Capture(string videoSource, bool screenFrames, string encoder, int fps,
                                 int kbps, AudioInput? audio, string segmentFolder, int clipSeconds,
                                 bool convertFrames = false)
    {
        var args = new List<string> { "-hide_banner", "-loglevel warning", "-y" };

        // ddagrab runs through the filter graph; gdigrab is an input device of its own.
        if (videoSource == GdiSource) { args.Add($"-f gdigrab -framerate {fps} -draw_mouse 1 -i desktop"); screenFrames = false; }
        else args.Add($"-f lavfi -i \"{videoSource}\"");
        if (audio is not null) args.Add($"-f {audio.SampleFormat} -ar {audio.Rate} -ac {audio.Channels} -i \"{audio.Path}\"");
        args.Add("-map 0:v");
        // Audio is input 1 only because video is always added first.
        if (audio is not null) args.Add("-map 1:a");

        // The (true, _) arm passes unknown encoders through with no filter, because they can't
        // take GPU frames anyway.
        var convert = (screenFrames, encoder) switch
        {
            (true, "h264_nvenc" or "h264_amf") => convertFrames ? "-vf hwdownload,format=bgra,format=nv12" : "",
            (true, "h264_qsv") => "-vf hwmap=derive_device=qsv,format=qsv",
            (true, "libx264") => "-vf hwdownload,format=bgra,format=yuv420p",
            (true, _) => "",
            (false, "libx264") => "-vf format=yuv420p",
            _ => "-vf format=nv12",
        };
        if (convert.Length > 0) args.Add(convert);

        args.Add(encoder switch
        {
            "h264_nvenc" => $"-c:v h264_nvenc -preset p4 -tune ll -rc cbr -b:v {kbps}k -maxrate {kbps}k -bufsize {kbps * 2}k",
            "h264_amf" => $"-c:v h264_amf -usage lowlatency -rc cbr -b:v {kbps}k -maxrate {kbps}k -forced_idr 1",
            "h264_qsv" => $"-c:v h264_qsv -preset veryfast -b:v {kbps}k -maxrate {kbps}k",
            _ => $"-c:v libx264 -preset ultrafast -tune zerolatency -b:v {kbps}k -maxrate {kbps}k -bufsize {kbps * 2}k",
        });

        // A keyframe every SegmentSeconds lets the segment muxer cut exactly on its boundary, so
        // each segment starts decodable and stitches cleanly. For example, 60 fps gives -g 120.
        args.Add($"-g {fps * SegmentSeconds} -force_key_frames \"expr:gte(t,n_forced*{SegmentSeconds})\"");
        // aresample async=1 stretches or pads audio to follow timestamps, keeping it in step with
        // video across segment cuts.
        if (audio is not null) args.Add("-c:a aac -b:a 160k -ac 2 -af aresample=async=1");

        var segments = Path.Combine(segmentFolder, "seg%03d.ts");
        // Segment files are reused in a ring of Wrap(clipSeconds) names, so disk use stays
        // bounded.
        args.Add($"-f segment -segment_time {SegmentSeconds} -segment_wrap {Wrap(clipSeconds)} -segment_format mpegts \"{segments}\"");

        return string.Join(" ", args);
    }

    /// <summary>
    /// The newest segment may still be being written, so it's dropped; of the rest, the
    /// most recent ones covering the requested seconds are kept, oldest first.
    /// </summary>
    public static List<string> PickSegments(IEnumerable<(string Path, DateTime Written)> segments, int seconds)
    {
        var all = segments.OrderBy(s => s.Written).ToList();
        if (all.Count > 0) all.RemoveAt(all.Count - 1);
        // For example, 31 seconds gives Ceiling(15.5) = 16 segments. Fewer segments than that
        // means everything that remains is returned.
        var keep = (int)Math.Ceiling(seconds / (double)SegmentSeconds);
        return all.Skip(Math.Max(0, all.Count - keep)).Select(s => s.Path).ToList();
    }

    /// <summary>Instant — re-mux, no re-encode.</summary>
    public static string Stitch(string listFile, string output) =>
        $"-hide_banner -loglevel error -y -f concat -safe 0 -i \"{listFile}\" -c copy -movflags +faststart \"{output}\"";
}
