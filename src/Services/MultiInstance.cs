using System.Runtime.Versioning;
using System.Threading;

namespace Branetor.Services;

/// <summary>
/// Roblox makes its player a singleton through a named mutex and event. Holding that mutex from
/// here, before any player starts, lets several game windows run side by side.
/// </summary>
[SupportedOSPlatform("windows")]
public static class MultiInstance
{
    /// <summary>
    /// These names have to match the ones the player itself opens, or the lock has no effect.
    /// </summary>
    private const string MutexName = "ROBLOX_singletonMutex";
    private const string EventName = "ROBLOX_singletonEvent";

    private static Thread? _holder;
    private static ManualResetEventSlim? _stop;

    /// <summary>True once <see cref="Enable"/> has acquired the mutex.</summary>
    public static bool Holding { get; private set; }

    /// <summary>
    /// Acquires the mutex on a background thread and keeps it until <see cref="Disable"/> (or exit) -
    /// a mutex only holds while its owning thread is alive. Safe to call twice.
    /// </summary>
    public static void Enable()
    {
        // A second Enable does nothing until Disable clears _holder.
        if (_holder != null) return;
        // The thread captures this local copy, so Disable setting _stop to null doesn't take the
        // event away from it.
        var stop = _stop = new ManualResetEventSlim(false);
        using var ready = new ManualResetEventSlim(false);
        _holder = new Thread(() =>
        {
            Mutex? mutex = null;
            EventWaitHandle? wake = null;
            var owned = false;
            try
            {
                // If the mutex already exists, owned is false, but the open handle still keeps the
                // named mutex alive.
                mutex = new Mutex(true, MutexName, out owned);
                Holding = true;
                // The game's singleton event is created alongside the mutex, so it exists before any
                // player starts.
                try { wake = new EventWaitHandle(false, EventResetMode.ManualReset, EventName); }
                catch (Exception ex) { Log.Warn("Multi-instance event unavailable: " + ex.Message); }
                Log.Info(owned
                    ? "Multi-instance on: holding Roblox's single-window lock"
                    : "Multi-instance on: the lock already exists (another Branetor, or a Roblox that was open first)");
            }
            catch (Exception ex) { Log.Warn("Multi-instance unavailable: " + ex.Message); }
            finally { ready.Set(); }
            // The thread blocks here. Ownership would end if the thread exited.
            stop.Wait();
            // ReleaseMutex must run on the owning thread, and only if this thread owns the mutex.
            try { if (owned) mutex?.ReleaseMutex(); } catch { }
            mutex?.Dispose();
            wake?.Dispose();
            // An Enable that came after this thread's Disable holds the lock again, so Holding
            // stays as that one set it.
            if (_stop is null) Holding = false;
        })
        { IsBackground = true, Name = "Branetor multi-instance" };
        _holder.Start();
        // The wait is capped at two seconds, so Holding can still be false when Enable returns.
        ready.Wait(TimeSpan.FromSeconds(2));
    }

    /// <summary>Releases the mutex (when held) and lets the holder thread finish.</summary>
    public static void Disable()
    {
        _stop?.Set();
        // Disable doesn't wait for the thread, so Holding turns false a moment later.
        _holder = null;
        _stop = null;
    }

    /// <summary>How many Roblox game windows are up right now (process-name based).</summary>
    public static int RobloxWindows()
    {
        var processes = System.Diagnostics.Process.GetProcessesByName("RobloxPlayerBeta");
        // Only the count is needed, so each process handle is released right away.
        foreach (var process in processes) process.Dispose();
        return processes.Length;
    }
}
