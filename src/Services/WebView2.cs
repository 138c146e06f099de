using Microsoft.Win32;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;

namespace Branetor.Services;

/// <summary>
/// Roblox needs Microsoft Edge WebView2 for parts of its UI. This checks whether it is
/// installed and, when it is missing, installs Microsoft's own redistributable.
/// </summary>
public static class WebView2
{
    const string InstallerUrl = "https://go.microsoft.com/fwlink/p/?LinkId=2124703"; // evergreen bootstrapper
    const string ClientKey = @"Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}";

    static readonly object Gate = new();
    // Shared, so two callers never run two installers at once.
    static Task<bool>? _running;

    // Evergreen clients report their version under "pv", per Microsoft:
    // https://learn.microsoft.com/en-us/microsoft-edge/webview2/concepts/installation
    public static bool IsInstalled =>
        HasVersion(Registry.LocalMachine, @"SOFTWARE\WOW6432Node\" + ClientKey)
        || HasVersion(Registry.LocalMachine, @"SOFTWARE\" + ClientKey)
        || HasVersion(Registry.CurrentUser, @"Software\" + ClientKey);

    static bool HasVersion(RegistryKey hive, string path)
    {
        // Any registry error counts as not installed, which at worst leads to an install attempt.
        try
        {
            using RegistryKey? key = hive.OpenSubKey(path);
            var version = key?.GetValue("pv") as string;
            return version is { Length: > 0 } && version != "0.0.0.0";
        }
        catch { return false; }
    }

    /// <summary>
    /// Installs WebView2 if it is missing. Safe to call more than once: a second caller
    /// waits on a running install instead of starting another. Returns whether it is
    /// installed afterwards. <paramref name="status"/> receives a short message before any
    /// step that takes real time (download, then install).
    /// </summary>
    public static Task<bool> EnsureAsync(IProgress<string>? status = null)
    {
        // This fast path reads the registry outside the lock, so an installed machine never waits
        // on Gate.
        if (IsInstalled)
            return Task.FromResult(true);
        lock (Gate)
        {
            // A finished task is replaced, so a failed install can be tried again by a later call.
            // Callers that overlap share the one running task.
            if (_running == null || _running.IsCompleted)
                _running = InstallAsync(status);
            return _running;
        }
    }

    static async Task<bool> InstallAsync(IProgress<string>? status)
    {
        var dir = Path.Combine(Path.GetTempPath(), "Branetor");
        var setup = Path.Combine(dir, "MicrosoftEdgeWebview2Setup.exe");
        try
        {
            Directory.CreateDirectory(dir);
            status?.Report("Downloading Microsoft WebView2 (Roblox needs it)…");
            Log.Info("WebView2 isn't installed: downloading Microsoft's installer");
            // The two-minute limit covers both the download and writing the file to disk.
            using (var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(2)))
            {
                byte[] payload = await RobloxDeployment.Http.GetByteArrayAsync(InstallerUrl, timeout.Token);
                await File.WriteAllBytesAsync(setup, payload, timeout.Token);
            }

            // The file is checked after it is written and before it is started, so an unsigned
            // download is deleted without ever being run.
            if (!SignedByMicrosoft(setup))
            {
                // Don't run an executable we can't tie back to Microsoft.
                File.Delete(setup);
                Log.Warn("WebView2: the installer wasn't signed by Microsoft, so it wasn't run");
                return false;
            }

            status?.Report("Installing Microsoft WebView2 (Roblox needs it)…");
            var psi = new ProcessStartInfo(setup, "/silent /install") { UseShellExecute = false, CreateNoWindow = true };
            using Process? process = Process.Start(psi);
            if (process is null) return false;
            // On timeout the installer is left running. The result is then judged from the
            // registry alone.
            using (var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(5)))
            {
                try { await process.WaitForExitAsync(timeout.Token); }
                catch (OperationCanceledException)
                { Log.Warn("WebView2: the installer is taking over 5 minutes; carrying on"); }
            }

            // Success is read from the registry, not from the exit code.
            bool ok = IsInstalled;
            // -1 stands for an installer that was still running when the wait timed out.
            Log.Info(ok ? "WebView2 installed" : $"WebView2: the installer finished (code {(process.HasExited ? process.ExitCode : -1)}) but it isn't showing as installed");
            return ok;
        }
        catch (Exception ex)
        {
            Log.Warn("WebView2 install failed: " + ex.Message);
            return false;
        }
        finally
        {
            // Runs on every path, including success, failure and a rejected signature. A failed
            // delete is ignored.
            try { if (File.Exists(setup)) File.Delete(setup); } catch { }
        }
    }

    /// <summary>
    /// Only run what Microsoft signed: the signature check is what stops a redirected
    /// download from running anyone's code.
    /// </summary>
    static bool SignedByMicrosoft(string path)
    {
        try
        {
            // WinTrust checks that the signature is valid. The subject check below ties the
            // signature to Microsoft, and both must pass.
            if (!FpsTool.WinTrust.Verify(path)) return false;
            X509Certificate cert = X509Certificate.CreateFromSignedFile(path);
            // A case-insensitive substring match against the certificate subject.
            return cert.Subject.Contains("O=Microsoft Corporation", StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex)
        {
            Log.Warn("WebView2: signature check failed: " + ex.Message);
            return false;
        }
    }

}
