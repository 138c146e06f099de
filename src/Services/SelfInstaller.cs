using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Runtime.Versioning;
using Microsoft.Win32;
using Branetor.Settings;

namespace Branetor.Services;

/// <summary>
/// Installs Branetor into the user's own folder (%LocalAppData%\Programs\Branetor, no admin prompt),
/// with an entry in Apps &amp; features and a Start menu shortcut, and removes it again.
/// </summary>
public static class SelfInstaller
{
    private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Branetor";
    private const string ShortcutDescription = "Launch Roblox with Branetor";

    public static string InstallFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Branetor");

    public static string InstalledExe => Path.Combine(InstallFolder, "Branetor.exe");

    private static string StartMenuShortcut =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Branetor.lnk");

    private static string DesktopShortcut =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Branetor.lnk");

    public static bool IsRunningInstalled => IsInstalledPath(Environment.ProcessPath);

    /// <summary>A Debug build run from its own build output (or under dotnet run), which may claim links without installing.</summary>
    public static bool IsDevBuild => IsDevPath(Environment.ProcessPath);

    /// <summary>What desktop shortcuts start: the installed copy when there is one, else this one.</summary>
    public static string ShortcutTarget =>
        File.Exists(InstalledExe) ? InstalledExe : ProtocolHandler.ExePath ?? InstalledExe;

    public static bool ShouldOfferInstall(string[] args) => ShouldOfferInstall(args, Environment.ProcessPath);

    /// <summary>
    /// The install offer is for a copy started by hand from somewhere else (a download, say). A restart
    /// after an update or a link must run at once, and the installed copy and a dev build
    /// never ask.
    /// </summary>
    public static bool ShouldOfferInstall(string[] args, string? exePath)
    {
        if (args.Any(a => a.Equals("--updated", StringComparison.OrdinalIgnoreCase)
                          || ProtocolHandler.IsRobloxLink(a) || ProtocolHandler.IsStudioLink(a)))
            return false;
        return !IsDevPath(exePath) && !IsInstalledPath(exePath);
    }

    public static bool IsInstalledPath(string? exePath) =>
        exePath is not null && Path.GetFullPath(exePath).Equals(Path.GetFullPath(InstalledExe), StringComparison.OrdinalIgnoreCase);

    /// <summary>dotnet itself (dotnet run), or an exe under a bin\Debug build folder; a Release build is what ships.</summary>
    public static bool IsDevPath(string? exePath)
    {
        if (string.IsNullOrEmpty(exePath)) return true;
        var name = Path.GetFileNameWithoutExtension(exePath);
        if (name.Equals("dotnet", StringComparison.OrdinalIgnoreCase)) return true;
        var parts = exePath.Split('\\', '/');
        for (var i = 0; i + 1 < parts.Length; i++)
            if (parts[i].Equals("bin", StringComparison.OrdinalIgnoreCase)
                && parts[i + 1].Equals("Debug", StringComparison.OrdinalIgnoreCase))
                return true;
        return false;
    }

    /// <summary>Copies this exe into the install folder and registers it. Throws when the copy fails (an installed copy still running, say).</summary>
    [SupportedOSPlatform("windows")]
    public static void Install(bool desktopShortcut)
    {
        var source = Environment.ProcessPath ?? throw new InvalidOperationException("Branetor couldn't find its own file.");
        Directory.CreateDirectory(InstallFolder);
        File.Copy(source, InstalledExe, overwrite: true);
        RefreshRegistration();
        if (desktopShortcut) WriteShortcut(DesktopShortcut, InstalledExe, "", InstalledExe, ShortcutDescription);
        Log.Info("Installed to " + InstallFolder);
    }

    /// <summary>Writes the Apps &amp; features entry (with this version) and the Start menu shortcut. Failures are logged.</summary>
    [SupportedOSPlatform("windows")]
    public static void RefreshRegistration()
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(UninstallKey);
            key.SetValue("DisplayName", "Branetor");
            key.SetValue("DisplayVersion", AppInfo.Version);
            key.SetValue("Publisher", "Branetor");
            key.SetValue("DisplayIcon", InstalledExe + ",0");
            key.SetValue("InstallLocation", InstallFolder);
            key.SetValue("UninstallString", $"\"{InstalledExe}\" --uninstall");
            key.SetValue("NoModify", 1, RegistryValueKind.DWord);
            key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            if (File.Exists(InstalledExe))
                key.SetValue("EstimatedSize", (int)(new FileInfo(InstalledExe).Length / 1024), RegistryValueKind.DWord);
        }
        catch (Exception ex)
        {
            Log.Warn("Uninstall entry not written: " + ex.Message);
        }

        try
        {
            WriteShortcut(StartMenuShortcut, InstalledExe, "", InstalledExe, ShortcutDescription);
        }
        catch (Exception ex)
        {
            Log.Warn("Start menu shortcut not written: " + ex.Message);
        }
    }

    /// <summary>
    /// Removes the links, shortcuts and uninstall entry now; the install folder (and with
    /// <paramref name="removeData"/> the data folder: the Roblox copy, mods and settings) once this process has exited.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static void Uninstall(bool removeData)
    {
        try
        {
            ProtocolHandler.Unregister();
            ProtocolHandler.UnregisterStudio();
            SystemTweaks.RemoveAll();
            Bootstrapper.UnlockRobloxSettings();
        }
        catch (Exception ex)
        {
            Log.Warn("Links not unregistered: " + ex.Message);
        }

        foreach (var shortcut in new[] { StartMenuShortcut, DesktopShortcut })
            if (File.Exists(shortcut)) File.Delete(shortcut);
        Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, throwOnMissingSubKey: false);

        // The running exe (and the log in the data folder) can't be deleted from inside, so a hidden
        // PowerShell waits for this process to end and removes the folders then.
        var folders = new List<string> { InstallFolder };
        if (removeData) folders.Add(AppSettings.DataFolder);
        var remove = string.Join("; ", folders.Select(f =>
            $"Remove-Item -LiteralPath '{f.Replace("'", "''")}' -Recurse -Force -ErrorAction SilentlyContinue"));
        var script = $"Wait-Process -Id {Environment.ProcessId} -Timeout 60 -ErrorAction SilentlyContinue; Start-Sleep -Milliseconds 500; {remove}";
        var start = new ProcessStartInfo("powershell.exe") { UseShellExecute = false, CreateNoWindow = true };
        foreach (var arg in new[] { "-NoProfile", "-NonInteractive", "-WindowStyle", "Hidden", "-Command", script })
            start.ArgumentList.Add(arg);
        Process.Start(start)?.Dispose();
        Log.Info("Uninstalled" + (removeData ? " (data removed)" : ""));
    }

    /// <summary>Writes a .lnk through the Shell's IShellLink, overwriting one at the same path.</summary>
    [SupportedOSPlatform("windows")]
    public static void WriteShortcut(string path, string target, string arguments, string? iconPath, string description)
    {
        var link = (IShellLinkW)new ShellLink();
        try
        {
            link.SetPath(target);
            link.SetArguments(arguments);
            link.SetWorkingDirectory(Path.GetDirectoryName(target) ?? "");
            link.SetDescription(description);
            if (iconPath is not null) link.SetIconLocation(iconPath, 0);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            ((IPersistFile)link).Save(path, true);
        }
        finally
        {
            Marshal.FinalReleaseComObject(link);
        }
    }

    [ComImport, Guid("00021401-0000-0000-C000-000000000046")]
    private class ShellLink;

    /// <summary>The Shell's link object; the members are declared in vtable order, the unused ones with plain pointers.</summary>
    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("000214F9-0000-0000-C000-000000000046")]
    private interface IShellLinkW
    {
        void GetPath(IntPtr file, int max, IntPtr findData, uint flags);
        void GetIDList(out IntPtr idList);
        void SetIDList(IntPtr idList);
        void GetDescription(IntPtr name, int max);
        void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string name);
        void GetWorkingDirectory(IntPtr dir, int max);
        void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string dir);
        void GetArguments(IntPtr args, int max);
        void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string args);
        void GetHotkey(out short hotkey);
        void SetHotkey(short hotkey);
        void GetShowCmd(out int showCmd);
        void SetShowCmd(int showCmd);
        void GetIconLocation(IntPtr iconPath, int max, out int icon);
        void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string iconPath, int icon);
        void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string relativePath, int reserved);
        void Resolve(IntPtr hwnd, int flags);
        void SetPath([MarshalAs(UnmanagedType.LPWStr)] string file);
    }
}
