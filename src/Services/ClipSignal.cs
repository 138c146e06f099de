using System.Threading;

namespace Branetor.Services;

// Lets another instance ask the one that's recording to save a clip, through a named event.
public static class ClipSignal
{
    private const string Name = "Branetor_SaveClip";

    /// <summary>Waits for clip requests until cancelled, calling onSignal for each.</summary>
    public static void Listen(Action onSignal, CancellationToken ct)
    {
        Task.Run(() =>
        {
            try
            {
                // Creating the event opens an existing one of the same name, so a second listener
                // shares it. AutoReset means each Set wakes only one wait.
                using var e = new EventWaitHandle(false, EventResetMode.AutoReset, Name);
                // The 500 ms wait lets cancellation be noticed, since WaitOne doesn't take the
                // token.
                while (!ct.IsCancellationRequested)
                    if (e.WaitOne(500)) onSignal();
            }
            catch (Exception ex) { Log.Warn("Clips: can't take clip requests from other Branetors: " + ex.Message); }
        });
    }

    /// <summary>True if someone will take it — nothing else is set to answer otherwise.</summary>
    public static bool Send()
    {
        try
        {
            using var e = EventWaitHandle.OpenExisting(Name);
            // If no instance has created the event, OpenExisting throws and Send returns false.
            return e.Set();
        }
        // Nobody is listening.
        catch { return false; }
    }

    /// <summary>True if the replay buffer's mutex exists, i.e. some instance is recording.</summary>
    public static bool SomeoneIsRecording()
    {
        // Only existence is checked; the mutex is never acquired, so the recording instance is not
        // disturbed.
        if (!Mutex.TryOpenExisting("Branetor_ReplayBuffer", out var m)) return false;
        m.Dispose();
        return true;
    }
}
