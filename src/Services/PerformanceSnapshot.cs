using Branetor.Settings;

namespace Branetor.Services;

/// <summary>
/// Every per-game setting in one object. This is the single place that knows what an
/// FPS boost is — profiles, presets, sync and import all use it instead of copying
/// bool lists around and drifting apart.
/// </summary>
public sealed class PerformanceSnapshot
{
    // Roblox quality
    public int RobloxGraphicsQuality { get; set; } = -1;
    public int RobloxFpsCap { get; set; }
    public bool ReducedMotion { get; set; }
    public bool NoTextures { get; set; }
    public bool GreySky { get; set; }

    // Windows
    public bool UseHighPerformanceGpu { get; set; }
    public bool DisableFullscreenOptimizations { get; set; }
    public bool HighProcessPriority { get; set; }
    public bool MaxPowerPlan { get; set; }
    public bool EnableGameMode { get; set; }
    public bool DisableGameDvr { get; set; }
    public bool CalmBackgroundApps { get; set; }
    public bool NoPowerThrottling { get; set; }
    public bool DisableTransparency { get; set; }

    public static PerformanceSnapshot Capture(AppSettings s) => new()
    {
        RobloxGraphicsQuality = s.RobloxGraphicsQuality,
        RobloxFpsCap = s.RobloxFpsCap,
        ReducedMotion = s.ReducedMotion,
        NoTextures = s.NoTextures,
        GreySky = s.GreySky,
        UseHighPerformanceGpu = s.UseHighPerformanceGpu,
        DisableFullscreenOptimizations = s.DisableFullscreenOptimizations,
        HighProcessPriority = s.HighProcessPriority,
        MaxPowerPlan = s.MaxPowerPlan,
        EnableGameMode = s.EnableGameMode,
        DisableGameDvr = s.DisableGameDvr,
        CalmBackgroundApps = s.CalmBackgroundApps,
        NoPowerThrottling = s.NoPowerThrottling,
        DisableTransparency = s.DisableTransparency
    };

    public void ApplyTo(AppSettings s)
    {
        // Clamps before copying, so out-of-range values never reach the settings.
        Clamp();
        s.RobloxGraphicsQuality = RobloxGraphicsQuality;
        s.RobloxFpsCap = RobloxFpsCap;
        s.ReducedMotion = ReducedMotion;
        s.NoTextures = NoTextures;
        s.GreySky = GreySky;
        s.UseHighPerformanceGpu = UseHighPerformanceGpu;
        s.DisableFullscreenOptimizations = DisableFullscreenOptimizations;
        s.HighProcessPriority = HighProcessPriority;
        s.MaxPowerPlan = MaxPowerPlan;
        s.EnableGameMode = EnableGameMode;
        s.DisableGameDvr = DisableGameDvr;
        s.CalmBackgroundApps = CalmBackgroundApps;
        s.NoPowerThrottling = NoPowerThrottling;
        s.DisableTransparency = DisableTransparency;
    }

    /// <summary>Clamp values read from backups, presets or sync codes into their valid ranges.</summary>
    public void Clamp()
    {
        // -1 is the lowest value kept here; ProfileAdvisor treats both -1 and 0 as unset quality.
        RobloxGraphicsQuality = Math.Clamp(RobloxGraphicsQuality, -1, 10);
        // FPS cap: 0 (none) or 15–9999.
        RobloxFpsCap = RobloxFpsCap <= 0 ? 0 : Math.Clamp(RobloxFpsCap, 15, 9999);
    }

    /// <summary>What Roblox does out of the box.</summary>
    public static PerformanceSnapshot RobloxDefaults => new()
    {
        RobloxGraphicsQuality = 0,
        RobloxFpsCap = 60
    };

    /// <summary>A short summary of what's switched on, for per-game profiles.</summary>
    public string Describe()
    {
        // Describe writes into a throwaway AppSettings, so the live settings are not touched, but
        // it does clamp this snapshot.
        var temp = new AppSettings();
        ApplyTo(temp);
        return SessionMonitor.DescribeBoosts(temp);
    }
}
