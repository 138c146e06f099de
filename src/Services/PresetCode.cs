using System;
using System.Globalization;
using Branetor.Settings;

namespace Branetor.Services;

// The whole performance setup as one short line, so a tuned setup can be copied by hand,
// into a message, or onto another installation of Branetor.
//
// When you add a boost, append its flag to Flags at the bottom. Never move or remove one.
public static class PresetCode
{
    private const string Prefix = "SOUL1-";

    public static string Encode(PerformanceSnapshot snapshot)
    {
        // Clamps the caller's snapshot in place, so the code always carries values that are in
        // range.
        snapshot.Clamp();

        var flags = 0;
        // The bit position is the index in Flags. That is why entries may only be appended.
        for (var i = 0; i < Flags.Length; i++)
            if (Flags[i].Get(snapshot)) flags |= 1 << i;

        // Only the flags bitmask is hex.
        // Invariant, so a negative quality reads back on a machine with another minus sign.
        return string.Create(CultureInfo.InvariantCulture, $"{Prefix}{snapshot.RobloxGraphicsQuality}.{snapshot.RobloxFpsCap}.{flags:x}");
    }

    public static PerformanceSnapshot Decode(string code)
    {
        code = (code ?? "").Trim();

        // Accepts prefixes in any letter case. The length limit rejects pasted junk before any
        // parsing.
        if (!code.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase) || code.Length > 64)
            throw new FormatException("That isn't a Branetor preset code (they start with SOUL1-).");

        var parts = code[Prefix.Length..].Split('.');

        // The FPS cap allows no sign, but quality may be negative. Clamp brings both back into
        // range.
        if (parts.Length != 3
            || !int.TryParse(parts[0], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var gq)
            || !int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out var fps)
            || !int.TryParse(parts[2], NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var flags))
        {
            throw new FormatException("That code is damaged or incomplete. Copy the whole thing and try again.");
        }

        var snapshot = new PerformanceSnapshot { RobloxGraphicsQuality = gq, RobloxFpsCap = fps };
        // Bits beyond Flags.Length are ignored, so a code from a build with more flags still
        // decodes.
        for (var i = 0; i < Flags.Length; i++)
            Flags[i].Set(snapshot, (flags & (1 << i)) != 0);

        snapshot.Clamp();
        return snapshot;
    }

    private static readonly (Func<PerformanceSnapshot, bool> Get, Action<PerformanceSnapshot, bool> Set)[] Flags =
    [
        (s => s.ReducedMotion, (s, v) => s.ReducedMotion = v),
        (s => s.NoTextures, (s, v) => s.NoTextures = v),
        (s => s.GreySky, (s, v) => s.GreySky = v),
        (s => s.UseHighPerformanceGpu, (s, v) => s.UseHighPerformanceGpu = v),
        (s => s.DisableFullscreenOptimizations, (s, v) => s.DisableFullscreenOptimizations = v),
        (s => s.HighProcessPriority, (s, v) => s.HighProcessPriority = v),
        (s => s.MaxPowerPlan, (s, v) => s.MaxPowerPlan = v),
        (s => s.EnableGameMode, (s, v) => s.EnableGameMode = v),
        (s => s.DisableGameDvr, (s, v) => s.DisableGameDvr = v),
        (s => s.CalmBackgroundApps, (s, v) => s.CalmBackgroundApps = v),
        (s => s.NoPowerThrottling, (s, v) => s.NoPowerThrottling = v),
        (s => s.DisableTransparency, (s, v) => s.DisableTransparency = v),
    ];
}
