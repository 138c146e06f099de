using System.Collections.ObjectModel;
using System.Globalization;
using System.Speech.Recognition;

namespace Branetor.Services;

/// <summary>
/// "Clip that" by voice. Windows' own speech recogniser hears the phrase and calls back
/// to make the clip. No audio leaves this machine.
/// </summary>
public sealed class VoiceClip : IDisposable
{
    // The lowest confidence a heard phrase needs before it makes a clip. An English
    // recogniser is held to .4; a recogniser in another language, hearing English
    // phrases, gets the lower bar of .3.
    const float MinConfidence = 0.4f;
    const float MinConfidenceOtherLanguage = 0.3f;

    // The phrases listened for, with the name said as one word or as two.
    static readonly string[] Phrases = ["Branetor clip that", "Soul strap clip that",
        "Branetor clip it", "Soul strap clip it", "Branetor clip this", "Soul strap clip this",
        "Branetor clip", "Soul strap clip"];

    // One hearing becomes one clip.
    static readonly TimeSpan Cooldown = TimeSpan.FromSeconds(5);

    readonly IDisposable _engine;
    readonly Action _stop;

    VoiceClip(IDisposable engine, Action stop)
    {
        _engine = engine;
        _stop = stop;
    }

    /// <summary>
    /// Starts listening, or returns the reason it could not.
    /// </summary>
    public static async Task<(VoiceClip? Clip, string? Problem)> StartAsync(Action onPhrase, CancellationToken ct)
    {
        // Cancellation is not caught here, so it reaches the caller. Any other download failure
        // returns a message instead, and the next start tries the download again.
        try
        {
            if (!SpeechTool.Installed)
            {
                Log.Info("Voice clip: downloading the speech library");
                await SpeechTool.InstallAsync(null, ct);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Log.Warn("Voice clip: speech download failed: " + ex.Message);
            return (null, "Couldn't download Windows' speech library. Check your internet; it tries again next time.");
        }

        // Anything Listen throws becomes a user-facing problem string rather than an exception.
        try
        {
            return Listen(onPhrase);
        }
        catch (Exception ex)
        {
            Log.Warn("Voice clip couldn't start: " + ex.Message);
            return (null, "Windows speech recognition couldn't start. "
                + "Check that apps can use your microphone in Windows Settings → Privacy → Microphone.");
        }
    }

    // NoInlining: SpeechRecognitionEngine lives in System.Speech.dll, which should only
    // be resolved when this method is jitted, not while the caller's method is.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    static (VoiceClip? Clip, string? Problem) Listen(Action onPhrase)
    {
        ReadOnlyCollection<RecognizerInfo> installed = SpeechRecognitionEngine.InstalledRecognizers();
        Log.Info("Voice clip: recognisers installed: "
            + string.Join(", ", installed.Select(r => r.Culture.Name)));

        // Prefer an English recogniser: the user's own English culture, then en-US, then
        // any English one. Without English, take the user's own culture, then anything.
        List<RecognizerInfo> candidates = [.. installed.Where(r => r.Culture.TwoLetterISOLanguageName == "en")];
        RecognizerInfo? info =
            candidates.FirstOrDefault(r => r.Culture.Name == CultureInfo.CurrentUICulture.Name)
            ?? candidates.FirstOrDefault(r => r.Culture.Name == "en-US")
            ?? candidates.FirstOrDefault()
            ?? installed.FirstOrDefault(r => r.Culture.Name == CultureInfo.CurrentUICulture.Name)
            ?? installed.FirstOrDefault();
        if (info == null)
        {
            Log.Warn("Voice clip: no speech recogniser installed");
            return (null, "Windows has no speech recognition installed. "
                + "Add English in Windows Settings → Time & language → Language & region (tick Speech), then try again.");
        }

        // The bar follows the language of the recogniser actually chosen, not the user's culture.
        float minConfidence = info.Culture.TwoLetterISOLanguageName == "en"
            ? MinConfidence : MinConfidenceOtherLanguage;

        var engine = new SpeechRecognitionEngine(info);
        var builder = new GrammarBuilder(new Choices(Phrases)) { Culture = info.Culture };
        // Anything that throws before the engine passes to a VoiceClip disposes it first.
        try { engine.LoadGrammar(new Grammar(builder) { Name = "Branetor clip" }); }
        catch { engine.Dispose(); throw; }
        try
        {
            // With no input device this throws InvalidOperationException. The engine has not yet
            // passed to a VoiceClip, so it is disposed here.
            engine.SetInputToDefaultAudioDevice();
        }
        catch (InvalidOperationException)
        {
            engine.Dispose();
            return (null, "No microphone found. Plug one in, or check Windows' sound settings.");
        }

        // Captured by the handler below. Starting at MinValue means the first phrase is never held
        // back by the cooldown.
        var last = DateTime.MinValue;
        engine.SpeechRecognized += (_, e) =>
        {
            // Logged before the checks, so a phrase that made no clip shows whether it
            // fell below the bar.
            Log.Info($"Voice clip: heard \"{e.Result.Text}\" ({e.Result.Confidence:0.00})");
            // Cooldown example: a clip at 10 s means a phrase at 13 s is ignored and one at 15.1 s
            // makes a clip. A rejected phrase does not reset the timer, because last only changes
            // after a clip.
            if (e.Result.Confidence < minConfidence || DateTime.Now - last < Cooldown)
            {
                return;
            }

            last = DateTime.Now;
            onPhrase();
        };
        engine.SpeechRecognitionRejected += (_, e) =>
        {
            // Heard something, but the recogniser rejected it: worth logging.
            if (e.Result?.Text is { Length: > 0 } almost)
            {
                Log.Info($"Voice clip: almost heard \"{almost}\" ({e.Result.Confidence:0.00})");
            }
        };
        // Multiple keeps the engine listening after each phrase instead of stopping at the first
        // one.
        try { engine.RecognizeAsync(RecognizeMode.Multiple); }
        catch { engine.Dispose(); throw; }
        Log.Info("Voice clip: listening (" + info.Culture.Name + ")");
        // The stop action cancels the running recognition. Dispose calls it before it disposes the
        // engine.
        return (new VoiceClip(engine, () => engine.RecognizeAsyncCancel()), null);
    }

    public void Dispose()
    {
        // A failure to cancel is swallowed so the engine is always disposed.
        try { _stop(); } catch { }
        _engine.Dispose();
    }
}
