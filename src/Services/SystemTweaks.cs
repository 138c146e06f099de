using Microsoft.Win32;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Branetor.Settings;

namespace Branetor.Services;

/// <summary>
/// The extra knobs that make Roblox behave nicer on a laptop: always use the
/// high-performance GPU, and don't let Windows' "fullscreen optimisations"
/// cap the framerate.
///
/// Both work the same way - per-app entries Windows already reads for Roblox's
/// own executable:
///
///   Software\Microsoft\DirectX\UserGpuPreferences
///     name = "<exe path>"     value = "GpuPreference=2;"   (2 = high performance) -- removed when off
///
///   Software\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Layers
///     name = "<exe path>"     value = "~ DISABLEDXMAXIMIZEDWINDOWEDMODE"       -- removed when off
///
/// So this is just "make sure each key carries what the settings say, and
/// tidy up after version folders we used to write to".
/// </summary>
[SupportedOSPlatform("windows")]
public static class SystemTweaks
{
    private const string GpuKey = @"Software\Microsoft\DirectX\UserGpuPreferences";
    private const string CompatKey = @"Software\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Layers";

    /// <summary>
    /// Make the two registry entries carry exactly what the settings ask for -
    /// set or removed - and tidy up entries left by older version folders.
    /// Touches only the current user, only this app's entries, so it's safe to
    /// call every launch.
    /// </summary>
    public static void Apply(string robloxExe, AppSettings s)
    {
        // Stale entries are removed before the current one is written; the current exe path is
        // always spared either way.
        RemoveStale(GpuKey, robloxExe);
        RemoveStale(CompatKey, robloxExe);

        // Null data means delete, so turning a setting off removes the value rather than writing
        // an empty one.
        SetOrClear(GpuKey, robloxExe, s.UseHighPerformanceGpu ? "GpuPreference=2;" : null);
        SetOrClear(CompatKey, robloxExe, s.DisableFullscreenOptimizations ? "~ DISABLEDXMAXIMIZEDWINDOWEDMODE" : null);
    }

    private static void SetOrClear(string keyPath, string valueName, string? data)
    {
        try
        {
            using RegistryKey key = Registry.CurrentUser.CreateSubKey(keyPath, writable: true)!;
            // Deleting a value that isn't there is not an error, so clearing an already clear
            // setting is harmless.
            if (data == null) key.DeleteValue(valueName, throwOnMissingValue: false);
            else key.SetValue(valueName, data);
        }
        catch (Exception ex)
        {
            // Registry failures are logged and swallowed so a launch is never stopped by a tweak.
            Log.Warn($"Couldn't update {keyPath}: {ex.Message}");
        }
    }

    private static void RemoveStale(string keyPath, string currentExe)
    {
        try
        {
            using RegistryKey? key = Registry.CurrentUser.OpenSubKey(keyPath, writable: true);
            if (key == null) return;
            foreach (string name in key.GetValueNames())
            {
                // Only names under the versions folder are touched, so entries for other programs
                // in these shared keys are never removed.
                if (name.StartsWith(Installer.VersionsFolder, StringComparison.OrdinalIgnoreCase)
                    && !name.Equals(currentExe, StringComparison.OrdinalIgnoreCase))
                    key.DeleteValue(name, throwOnMissingValue: false);
            }
        }
        catch (Exception ex) { Log.Warn($"Couldn't tidy {keyPath}: {ex.Message}"); }
    }

    // --- Power throttling --------------------------------------------------

    private struct PowerThrottlingState
    {
        public uint Version;
        public uint ControlMask;
        public uint StateMask;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetProcessInformation(
        nint process, int infoClass, ref PowerThrottlingState info, uint size);

    /// <summary>
    /// Per-process efficiency mode (EcoQoS) keeps unfocused or hidden games
    /// ticking slowly to save power. Opting the process out keeps the frame
    /// loop at full speed on a laptop running on battery. Done once, right
    /// after launch.
    /// </summary>
    public static void DisablePowerThrottling(Process roblox)
    {
        try
        {
            var state = new PowerThrottlingState
            {
                Version = 1,          // PROCESS_POWER_THROTTLING_CURRENT_VERSION
                ControlMask = 0x1,    // PROCESS_POWER_THROTTLING_EXECUTION_SPEED
                StateMask = 0x0,      // ...turned off
            };
            // The call returns false rather than throwing on failure, so the Win32 error is read
            // here while it is still current.
            if (SetProcessInformation(
                    roblox.Handle, 4 /* ProcessPowerThrottling */, ref state,
                    (uint)Marshal.SizeOf<PowerThrottlingState>()))
                Log.Info("Power throttling off for Roblox");
            else
                Log.Warn($"Couldn't turn off power throttling (error {Marshal.GetLastWin32Error()})");
        }
        catch (Exception ex) { Log.Warn($"Couldn't turn off power throttling: {ex.Message}"); }
    }

    /// <summary>
    /// Switch per-process efficiency mode on the fly - same call as
    /// <see cref="DisablePowerThrottling"/>. Efficient turns ExecutionSpeed
    /// throttling on; otherwise it's turned off when <paramref name="neverThrottle"/>
    /// is set, or handed back to Windows to decide. Returns whether the kernel took it.
    /// </summary>
    public static bool SetEfficiencyMode(Process roblox, bool efficient, bool neverThrottle)
    {
        try
        {
            // The control bit picks which policy is managed: with it set, the state bit turns
            // throttling on or off, and with it clear Windows decides on its own.
            var state = efficient
                ? new PowerThrottlingState { Version = 1, ControlMask = 0x1, StateMask = 0x1 }
                : neverThrottle
                    ? new PowerThrottlingState { Version = 1, ControlMask = 0x1, StateMask = 0x0 }
                    : new PowerThrottlingState { Version = 1, ControlMask = 0x0, StateMask = 0x0 };
            return SetProcessInformation(
                roblox.Handle, 4 /* ProcessPowerThrottling */, ref state,
                (uint)Marshal.SizeOf<PowerThrottlingState>());
        }
        catch { return false; }
    }

    /// <summary>
    /// Remove every entry this app wrote under its versions folder.
    /// </summary>
    public static void RemoveAll()
    {
        // An empty name equals no real exe path, so every entry under the versions folder is
        // removed, including the current one.
        RemoveStale(GpuKey, "");     // "" matches no exe, so every versions-folder entry goes
        RemoveStale(CompatKey, "");  // same
    }
}
