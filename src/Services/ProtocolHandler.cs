using System;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using Microsoft.Win32;
using Branetor.Settings;

namespace Branetor.Services;

/// <summary>
/// Makes Windows hand Roblox links (roblox-player:, roblox:) to this Branetor instead of the
/// official launcher. Registered per-user (HKCU) — no admin prompt, survives reboots.
/// </summary>
[SupportedOSPlatform("windows")]
public static class ProtocolHandler
{
    // "roblox" as well as "roblox-player": the website hands some launches off through
    // roblox: links, so both schemes are claimed here.
    private static readonly string[] Schemes = ["roblox-player", "roblox"];

    /// <summary>This Branetor's own path — null under `dotnet run` (dotnet.exe would be the "app").</summary>
    public static string? ExePath
    {
        get
        {
            // Environment.ProcessPath can be null, and under dotnet run it names dotnet.exe;
            // registering either would hand links to the wrong program, so both count as having no
            // path.
            var path = Environment.ProcessPath;
            return string.IsNullOrEmpty(path) || Path.GetFileName(path).Equals("dotnet.exe", StringComparison.OrdinalIgnoreCase)
                ? null
                : path;
        }
    }

    public static void Register()
    {
        RegisterSchemes(Schemes);
    }

    // Studio's own pair of schemes, registered and removed separately from the player's.
    private static readonly string[] StudioSchemes = ["roblox-studio", "roblox-studio-auth"];

    public static void RegisterStudio() => RegisterSchemes(StudioSchemes);
    public static void UnregisterStudio() => UnregisterSchemes(StudioSchemes);

    private static void RegisterSchemes(string[] schemes)
    {
        var exe = ExePath;
        // With no real path, nothing is written rather than registering a command that launches
        // the wrong program.
        if (exe is null) return;

        foreach (var scheme in schemes)
        {
            // HKCU\Software\Classes is merged into HKEY_CLASSES_ROOT for this user, so no admin
            // rights are needed.
            using var key = Registry.CurrentUser.CreateSubKey(@"Software\Classes\" + scheme);
            key.SetValue("", "URL: Roblox Protocol");
            // An empty "URL Protocol" value is what marks the key as a URL scheme for Windows.
            key.SetValue("URL Protocol", "");
            using (var icon = key.CreateSubKey("DefaultIcon")) icon.SetValue("", $"\"{exe}\",0");
            using var open = key.CreateSubKey(@"shell\open\command");
            // The exe path and %1 are quoted separately so paths with spaces and the full link
            // both arrive as single arguments.
            open.SetValue("", $"\"{exe}\" \"%1\"");
        }
        Log.Info("Registered " + string.Join(", ", schemes) + " → " + exe);
    }

    public static void Unregister() => UnregisterSchemes(Schemes);

    private static void UnregisterSchemes(string[] schemes)
    {
        var exe = ExePath;
        // Without a known path we can't tell whether a registration is ours, so nothing is
        // removed.
        if (exe is null) return;
        foreach (var scheme in schemes)
        {
            // Only remove it if it still points at us — don't trample Bloxstrap/Fishstrap/the official launcher
            string? cmd;
            using (var key = Registry.CurrentUser.OpenSubKey(@$"Software\Classes\{scheme}\shell\open\command"))
                cmd = key?.GetValue("") as string;
            // A case-insensitive substring match, since the stored command wraps the path in
            // quotes and adds "%1".
            if (cmd is not null && cmd.Contains(exe, StringComparison.OrdinalIgnoreCase))
                Registry.CurrentUser.DeleteSubKeyTree(@$"Software\Classes\{scheme}", throwOnMissingSubKey: false);
        }
        Log.Info("Unregistered " + string.Join(", ", schemes));
    }

    /// <summary>
    /// The trailing colon keeps "roblox" from matching "roblox-studio:" links, which belong to
    /// IsStudioLink.
    /// </summary>
    public static bool IsRobloxLink(string arg) =>
        Schemes.Any(s => arg.StartsWith(s + ":", StringComparison.OrdinalIgnoreCase));

    public static bool IsStudioLink(string arg) =>
        StudioSchemes.Any(s => arg.StartsWith(s + ":", StringComparison.OrdinalIgnoreCase));
}
