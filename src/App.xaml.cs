/*
 * Starts and runs the launcher. On startup it loads settings and theme, handles uninstall, ban
 * checks, the install offer and pending updates, and registers link handlers. It then opens a
 * launch window for a passed link, or the home window with an optional splash. Once Roblox is
 * launched, WatchRobloxSession holds the app open while WatchRobloxAsync follows the session: it
 * tracks the joined game, records playtime segments, and runs clips, hotkeys, reminders and
 * overlays, then tears them down when the session monitor returns. The static fields are shared by
 * the watch loop, the clip methods and windows opened mid-session, and FinishOrCarryOn decides
 * afterwards whether the app keeps running.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Branetor.Services;
using Branetor.Settings;
using Branetor.Theming;

namespace Branetor
{
    public partial class App : Application
    {
        /// <summary>
        /// Set by WatchRobloxSession and cleared in the watch loop's finally block. While it is
        /// true, a second watch request is ignored and FinishOrCarryOn leaves the shutdown mode
        /// alone.
        /// </summary>
        static bool _watchingRoblox;
        /// <summary>
        /// The current session's replay recorder, or null when none is running. The watchdog and
        /// the watch loop's cleanup both set it to null before disposing it, so later reads find no
        /// recorder instead of a disposed one.
        /// </summary>
        static ReplayBuffer _replay;
        /// <summary>
        /// Stops saves from overlapping. While it is set, SaveClipAsync returns at once and the
        /// watchdog skips its health check.
        /// </summary>
        static bool _savingClip;
        /// <summary>
        /// Playtime for the game currently joined. It is opened when the tracker reports a game and
        /// closed by EndPlaySegment, and its live minutes also feed the daily-limit check.
        /// </summary>
        static PlaySegment _openSegment;
        /// <summary>
        /// Kept in a field so the six-hourly Plus refresh keeps running, because an unreferenced
        /// Timer can be garbage collected.
        /// </summary>
        static Timer _plusTimer;
        /// <summary>
        /// Universe id to game name, filled by OnGameJoinedAsync. A segment that ends before its
        /// name arrives is saved as "Game {id}".
        /// </summary>
        static readonly Dictionary<long, string> GameNames = [];

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            // A UI-thread exception is reported and then ends the app with exit code 1 instead of
            // letting it carry on.
            DispatcherUnhandledException += (_, args) =>
            {
                ReportCrash(args.Exception);
                args.Handled = true;
                Shutdown(1);
            };
            // Exceptions from other threads can't be marked handled, so these are only reported.
            // ExceptionObject may not be an Exception, and ReportCrash accepts null.
            AppDomain.CurrentDomain.UnhandledException += (_, args) => ReportCrash(args.ExceptionObject as Exception);

            // Settings must load first, because the theme, multi-instance and every branch below
            // read AppSettings.Current.
            AppSettings.Load();
            ThemeManager.Initialize(AppSettings.Current.Theme);
            try
            {
                // A failure here is only logged, so startup continues.
                SessionTweaks.RestoreLeftovers();
            }
            catch (Exception ex)
            {
                Log.Error("Restoring leftover boosts failed", ex);
            }
            if (AppSettings.Current.MultiInstance) MultiInstance.Enable();

            try
            {
                // The uninstall path returns before ban checks, updates or link handling run.
                if (e.Args.Contains("--uninstall", StringComparer.OrdinalIgnoreCase))
                {
                    RunUninstall();
                    return;
                }

                if (Bans.CheckAtStartup())
                {
                    // With explicit shutdown, only the Shutdown call below ends the app, whatever
                    // windows Enforce opens or closes.
                    ShutdownMode = ShutdownMode.OnExplicitShutdown;
                    Bans.Enforce();
                    Shutdown();
                    return;
                }

                // These refreshes are started and not awaited. Plus waits 3 seconds first, and the
                // timer's first tick comes after 6 hours, then every 6 hours.
                Bans.RefreshAsync();
                Badges.RefreshAsync();
                Task.Run(async () =>
                {
                    await Task.Delay(TimeSpan.FromSeconds(3));
                    await Plus.RefreshAsync();
                });
                _plusTimer = new Timer(_ => _ = Plus.RefreshAsync(), null, TimeSpan.FromHours(6), TimeSpan.FromHours(6));
                SpeechTool.RegisterLoader();
                WebView2.EnsureAsync(null);

                // Achievements are marshalled to the dispatcher because CheckForNew runs on the
                // thread pool. At most three toasts are shown per batch.
                Achievements.Unlocked += list => Current.Dispatcher.InvokeAsync(() =>
                {
                    foreach (var achievement in list.Take(3))
                        ToastWindow.Show("Achievement unlocked", achievement.Name, achievement.Description, icon: "\uE734");
                });
                // Each playtime change re-checks achievements off the UI thread, and one check
                // also runs at startup.
                Playtime.Changed += () => Task.Run(Achievements.CheckForNew);
                Task.Run(Achievements.CheckForNew);
                Task.Delay(TimeSpan.FromSeconds(4)).ContinueWith(_ => Current.Dispatcher.InvokeAsync(Wrapped.NotifyIfReady));

                // When the user installs, OfferInstall has already started the installed copy and
                // shut this one down.
                if (SelfInstaller.ShouldOfferInstall(e.Args) && OfferInstall()) return;

                // Worked out before update handling, so a pending update, which shuts the app
                // down, isn't applied when the user opened a link.
                var opensLink = e.Args.Any(ProtocolHandler.IsRobloxLink);
                if (SelfInstaller.IsRunningInstalled)
                {
                    SelfUpdater.Cleanup();
                    // "--updated" marks the relaunch after an update. JustUpdated then stops the
                    // splash and the background download from looking for another update.
                    if (e.Args.Contains("--updated", StringComparer.OrdinalIgnoreCase))
                    {
                        JustUpdated = true;
                        SelfInstaller.RefreshRegistration();
                    }
                    if (!opensLink && AppSettings.Current.AutoUpdate && SelfUpdater.TryApplyPending())
                    {
                        Shutdown();
                        return;
                    }
                }

                // Handlers are registered only for an installed copy or a dev build. A failure is
                // logged and startup goes on.
                if (AppSettings.Current.RegisterProtocol && (SelfInstaller.IsRunningInstalled || SelfInstaller.IsDevBuild))
                {
                    try
                    {
                        ProtocolHandler.Register();
                    }
                    catch (Exception ex)
                    {
                        Log.Error("Couldn't register Roblox links", ex);
                    }
                }

                if (AppSettings.Current.RegisterStudioProtocol && (SelfInstaller.IsRunningInstalled || SelfInstaller.IsDevBuild))
                {
                    try
                    {
                        ProtocolHandler.RegisterStudio();
                    }
                    catch (Exception ex)
                    {
                        Log.Error("Couldn't register Studio links", ex);
                    }
                }

                // Studio links are checked before player links, and only the first matching
                // argument is used. The third LaunchWindow argument separates the two cases.
                var studioLink = e.Args.FirstOrDefault(ProtocolHandler.IsStudioLink);
                if (studioLink is not null)
                {
                    var studioWindow = new LaunchWindow(studioLink, null, true);
                    MainWindow = studioWindow;
                    studioWindow.Show();
                    return;
                }

                var link = e.Args.FirstOrDefault(ProtocolHandler.IsRobloxLink);
                if (link is not null)
                {
                    var launchWindow = new LaunchWindow(link, null, false);
                    MainWindow = launchWindow;
                    launchWindow.Show();
                    return;
                }

                // The splash path returns at once. ShowWithSplashAsync opens the home window
                // itself and handles any update.
                if (AppSettings.Current.StartupAnimation && !AppSettings.Current.LightweightLauncher)
                {
                    _ = ShowWithSplashAsync();
                    return;
                }

                var home = CreateHomeWindow();
                MainWindow = home;
                home.Show();
                // Started and not awaited. Its errors are logged inside it.
                _ = DownloadUpdateInBackgroundAsync();
            }
            catch (Exception ex)
            {
                // Any other startup failure is reported and ends the app with exit code 1.
                ReportCrash(ex);
                Shutdown(1);
            }
        }

        /// <summary>
        /// Set only when the "--updated" argument is present.
        /// </summary>
        public static bool JustUpdated { get; private set; }

        /// <summary>
        /// All three must hold. For example, a copy that isn't installed never self-updates, even
        /// with AutoUpdate on.
        /// </summary>
        static bool CanSelfUpdate =>
            AppSettings.Current.AutoUpdate && SelfUpdater.Enabled && SelfInstaller.IsRunningInstalled;

        /// <summary>Animated splash, then the window. Checks and downloads an update behind it; applies it if there is one.</summary>
        async Task ShowWithSplashAsync()
        {
            // No window-close may end the app while the splash is the only window. The mode goes
            // back to OnMainWindowClose once the home window is shown.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            var splash = new SplashWindow();
            Window main = null;
            // Stays null unless an update was fully downloaded. When it is set, no home window is
            // built, because the app is meant to restart.
            string updateReady = null;

            try
            {
                await splash.RunAsync(async status =>
                {
                    if (JustUpdated) status.Report("Updated to v" + AppInfo.Version);

                    status.Report("Checking Roblox");
                    try
                    {
                        var latest = await RobloxDeployment.GetLatestVersionAsync();
                        var installed = AppSettings.Current.InstalledVersion;
                        // With nothing installed it reports an install. Otherwise it compares the
                        // latest version string with the installed one, and a lookup failure
                        // counts as offline.
                        status.Report(!Installer.IsInstalled(installed)
                            ? "Ready to install Roblox"
                            : latest == installed ? "Roblox is up to date" : "Roblox update ready");
                    }
                    catch
                    {
                        status.Report("Offline. Using what's installed");
                    }

                    // No update check runs right after an update or when self-update isn't
                    // allowed.
                    if (!CanSelfUpdate || JustUpdated) return;

                    try
                    {
                        // The check gets 8 seconds and the download gets 5 minutes, so a slow
                        // network delays the splash by a bounded amount.
                        using var checkTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(8));
                        var update = await SelfUpdater.CheckAsync(checkTimeout.Token);
                        if (update is null) return;

                        splash.HoldOpen = true;
                        var label = "Updating Branetor to v" + update.Version;
                        status.Report(label);
                        using var downloadTimeout = new CancellationTokenSource(TimeSpan.FromMinutes(5));
                        // Progress is shown with no decimals, so 42.7 appears as "Updating
                        // Branetor to v…  43%".
                        updateReady = await SelfUpdater.DownloadAsync(update,
                            new Progress<double>(p => status.Report(label + $"  {p:0}%")),
                            downloadTimeout.Token);
                        // If this fails the catch below lets the window open, so the next launch tries again.
                        status.Report("Restarting to finish the update");
                    }
                    catch (Exception e)
                    {
                        Log.Warn("Self-update skipped: " + e.Message);
                        status.Report("Update failed. Carrying on");
                    }
                });

                // The home window is built before the outro only when no update is pending. If
                // anything above throws, it is built after the catch.
                if (updateReady is null) main = CreateHomeWindow();
                await splash.PlayOutroAsync();
            }
            catch (Exception ex)
            {
                Log.Error("Startup animation failed", ex);
            }

            // If Apply returns false, the code falls through and opens the home window as usual.
            if (updateReady is not null && SelfUpdater.Apply(updateReady, announce: true))
            {
                Shutdown();
                return;
            }

            // Covers both a failed Apply and a splash that threw before the window was built.
            main ??= CreateHomeWindow();
            MainWindow = main;
            ShutdownMode = ShutdownMode.OnMainWindowClose;
            main.Show();
            splash.Close();
        }

        /// <summary>Downloads an update while the user sits on the launcher, ready to apply on exit.</summary>
        static async Task DownloadUpdateInBackgroundAsync()
        {
            // Follows the same rule as the splash. One 5-minute token covers both the check and
            // the download, and errors are only logged.
            if (!CanSelfUpdate || JustUpdated) return;
            try
            {
                using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(5));
                var update = await SelfUpdater.CheckAsync(timeout.Token);
                if (update is not null) await SelfUpdater.DownloadAsync(update, ct: timeout.Token);
            }
            catch (Exception ex)
            {
                Log.Warn("Background update skipped: " + ex.Message);
            }
        }

        /// <summary>Stays in the background after Roblox starts and tidies up once it exits.</summary>
        public static void WatchRobloxSession(Process roblox = null)
        {
            // A second call while a session is being watched is ignored, including its process.
            if (_watchingRoblox) return;
            _watchingRoblox = true;

            var app = (App)Current;
            // Closing launcher windows must not end the app during play. FinishOrCarryOn sets the
            // mode again when the watch ends.
            app.ShutdownMode = ShutdownMode.OnExplicitShutdown;

            StartRobloxUpdateAlerts();

            // Not awaited. The current time is passed as the launch time the tracker follows from.
            app.WatchRobloxAsync(DateTime.Now, roblox);
        }

        /// <summary>Watches for new Roblox versions and game updates.</summary>
        public static void StartRobloxUpdateAlerts()
        {
            RobloxUpdateWatcher.Start(OnRobloxUpdate);
            GameUpdates.Start(game => ToastWindow.Show("Game updated",
                game.Name + " just updated", "Rejoin to get the new version", game.Icon, "\uE895"));
        }

        static void OnRobloxUpdate(string version)
        {
            // Only the "version-" prefix is removed, so "version-1234" becomes "1234".
            var clean = version.Replace("version-", "");
            var playing = Process.GetProcessesByName("RobloxPlayerBeta").Length > 0;
            // While RobloxPlayerBeta is running, only the plain notice is shown and nothing is
            // preinstalled.
            if (playing)
            {
                ToastWindow.Show("Roblox update", "A new Roblox version is out",
                    "It installs next time you press Play", icon: "\uE895");
                return;
            }

            var preinstall = AppSettings.Current.PreinstallRobloxUpdates;
            ToastWindow.Show("Roblox update", "A new Roblox version is out",
                preinstall ? "Downloading " + clean + " in the background" : "It installs next time you press Play",
                icon: "\uE895");

            // The status is refreshed only when the full window is the loaded main window.
            if (preinstall && Current.MainWindow is MainWindow main && main.IsLoaded)
                main.RefreshRobloxStatus();
        }

        async Task WatchRobloxAsync(DateTime launchedAt, Process roblox)
        {
            var saved = AppSettings.Current;
            // The settings the last launch used, handed to SessionMonitor once the session ends.
            var asked = Bootstrapper.LastLaunchSettings;

            // One token for everything bound to this session. It is cancelled on a ban, after the
            // monitor returns, or when the loop fails.
            using var stop = new CancellationTokenSource();
            var tracker = new ActivityTracker();
            FpsHistory.Begin();
            GameActivity lastGame = null;
            TrayIcon tray = null;
            tracker.Changed += game =>
            {
                // A banned player: close Roblox at once and show the ban notice.
                if (game is not null && Bans.IsBanned(game.UserId))
                {
                    Bans.Mark(game.UserId);
                    stop.Cancel();
                    Current.Dispatcher.InvokeAsync(() =>
                    {
                        Bans.Enforce();
                        Current.Shutdown();
                    });
                    return;
                }

                // The previous game's segment is closed before CurrentGame changes, and the
                // details and location are cleared so windows don't show the old game's data.
                EndPlaySegment();
                CurrentGame = game;
                CurrentGameDetails = null;
                CurrentServerLocation = null;
                CurrentGameChanged?.Invoke();
                // A null game means the player left. The tray is cleared and no segment is opened.
                if (game is null) { tray?.SetGame(null); return; }
                lastGame = game;
                _openSegment = new PlaySegment { UniverseId = game.UniverseId, Start = DateTime.Now };
                // Uses the cached name when there is one, otherwise null. OnGameJoinedAsync fills
                // it in later through NameLast and SetGame.
                ServerList.Remember(game.PlaceId, game.UniverseId, GameNames.TryGetValue(game.UniverseId, out var gameName) ? gameName : null, game.JobId);
                FpsHistory.SetGame(game.UniverseId, GameNames.TryGetValue(game.UniverseId, out var fpsGameName) ? fpsGameName : null);
                _ = OnGameJoinedAsync(game, tray, tracker);
            };
            // Kept so it can be awaited after the session monitor returns.
            var following = tracker.RunAsync(launchedAt, stop.Token);

            // A completed task stands in when Rich Presence is off or not configured, so the later
            // await always has something to wait on.
            var discord = saved.DiscordRichPresence && RichPresence.Configured
                ? RichPresence.RunAsync(saved, tracker, stop.Token)
                : Task.CompletedTask;

            GlobalHotkey clipKey = null;
            GlobalHotkey overlayHotkey = null;
            Task<(VoiceClip listener, string error)> voiceClip = null;
            if (saved.ClipsEnabled)
            {
                if (!FfmpegTool.Installed)
                    ToastWindow.Show("Clips", "The recorder isn't downloaded yet", "Integrations → Clips: one-time download", icon: "\uE714");
                else
                {
                    // Not awaited. Recording begins about 3 seconds later, on the same token.
                    _ = StartReplayAsync(stop.Token);

                    var chord = Hotkey.Parse(saved.ClipHotkey);
                    if (chord is not null)
                    {
                        clipKey = GlobalHotkey.TryRegister(chord, () => SaveClipAsync());
                        // The toast for a taken key is skipped when ClipSignal reports another
                        // instance recording.
                        if (clipKey is null && !ClipSignal.SomeoneIsRecording())
                            ToastWindow.Show("Clips", $"{chord} is taken by another app", "Pick a different clip key in Integrations", icon: "\uE714");
                    }

                    if (saved.VoiceClipEnabled)
                    {
                        // StartAsync yields either a listener or an error. The continuation warns
                        // only when the task succeeded but produced no listener, so a faulted task
                        // shows nothing.
                        voiceClip = VoiceClip.StartAsync(() => Current.Dispatcher.InvokeAsync(SaveClipAsync), stop.Token);
                        _ = voiceClip.ContinueWith(t =>
                        {
                            if (t.IsCompletedSuccessfully && t.Result.listener is null)
                                Current.Dispatcher.InvokeAsync(() => ToastWindow.Show("Voice clipping", "Couldn't start listening", t.Result.error, icon: "\uE720"));
                        }, TaskScheduler.Default);
                    }
                }
            }

            if (saved.ShowTrayIcon)
            {
                try
                {
                    // A tray failure is only logged, and every later use checks tray for null.
                    tray = new TrayIcon();
                }
                catch (Exception ex)
                {
                    Log.Warn("Tray icon unavailable: " + ex.Message);
                }
            }

            var crashed = false;
            try
            {
                _ = BreakRemindersAsync(DateTime.Now, stop.Token);
                int? launchedPid = null;
                // roblox may be null, and reading Id can throw. In either case launchedPid stays
                // null and the pid-bound tasks below are skipped.
                try { launchedPid = roblox?.Id; } catch { }
                if (launchedPid is { } sessionPid) _ = BackgroundSaver.RunAsync(sessionPid, stop.Token);
                _ = AntiAfk.RunAsync(stop.Token);
                // The overlay asks the tracker for the server address each time it needs it, so a
                // changed server is picked up.
                if (launchedPid is { } overlayPid) _ = OverlaySession.RunAsync(overlayPid, () => tracker.Current?.ServerIp, stop.Token);
                if (saved.OverlayEnabled && Hotkey.Parse(saved.OverlayHotkey) is { } overlayChord)
                    overlayHotkey = GlobalHotkey.TryRegister(overlayChord, OverlaySession.Toggle);
                // The session is over once this returns, and everything below is cleanup.
                var record = await SessionMonitor.RunAsync(asked, launchedPid);

                // A real game did run, and Roblox ended with an error code: a crash, not a normal quit.
                int? exitCode = null;
                try { if (roblox is { HasExited: true }) exitCode = roblox.ExitCode; } catch { }
                // A crash needs a game in progress and a known non-zero exit code. A missing exit
                // code or 0 counts as a normal quit. ExitCode is read only after HasExited,
                // because it throws before the process ends.
                crashed = tracker.Current is not null && exitCode is { } code && code != 0;
                if (crashed)
                    Log.Warn($"Roblox exited with code {exitCode} mid-game");

                // Cancelled before the awaits below, so Rich Presence and the tracker actually
                // stop.
                stop.Cancel();
                try { await discord; } catch (Exception ex) { Log.Warn("Rich Presence stopped: " + ex.Message); }
                try { await following; } catch { }

                // Only undo the boosts if no other Roblox window is still open.
                if (MultiInstance.RobloxWindows() == 0)
                {
                    SessionTweaks.End();
                }
                else
                {
                    Log.Info("Another Roblox window is still open; keeping boosts on");
                }
                // Closes the segment in case the tracker never reported leaving. It does nothing
                // if the segment is already closed.
                EndPlaySegment();
                try { FpsHistory.End(); } catch (Exception ex) { Log.Warn("FPS history: " + ex.Message); }
                CurrentGame = null;
                CurrentGameDetails = null;
                CurrentServerLocation = null;
                // Open windows are told the session has no game any more.
                CurrentGameChanged?.Invoke();

                // A null record means nothing is stored.
                if (record is not null)
                {
                    // Names are resolved before the record reaches history or the A/B test.
                    await SessionMonitor.ResolveGameNamesAsync(record);

                    if (saved.SessionReports) SessionHistory.Add(record);
                    AbTest.OnSessionEnded(record);

                    await UserIdentity.RefreshAsync(saved);

                    Log.Info($"Session ended: {record.Minutes:0.0} min, avg CPU {record.AvgCpu:0}%, peak RAM {record.PeakRamMb:0} MB");
                }
            }
            catch (Exception ex)
            {
                Log.Error("Watching Roblox failed", ex);
                // A faulted loop would leave every hotkey and watcher running with nobody reading them.
                stop.Cancel();
                try { SessionTweaks.End(); } catch { }
            }
            finally
            {
                // Hotkeys and listeners are released even when the loop failed. A voice listener
                // still starting gets a continuation that disposes it when it arrives.
                tray?.Dispose();
                clipKey?.Dispose();
                if (voiceClip is { IsCompletedSuccessfully: true }) voiceClip.Result.listener?.Dispose();
                else voiceClip?.ContinueWith(t => { if (t.IsCompletedSuccessfully) t.Result.listener?.Dispose(); }, TaskScheduler.Default);
                overlayHotkey?.Dispose();
                // Cleared before disposal, like the watchdog does, so no one picks up a recorder
                // that is being disposed.
                if (_replay is { } replay) { _replay = null; await replay.DisposeAsync(); }
                // Cleared last in cleanup, so FinishOrCarryOn below sees the watch as over.
                _watchingRoblox = false;
            }

            // Off the cleanup path so an error here can't strand a watcher.
            if (crashed && saved.OfferCrashRejoin && lastGame is not null)
            {
                var details = await RobloxApi.GetGameAsync(lastGame.UniverseId);
                var prompt = new RejoinWindow(details?.Name ?? "your game");
                prompt.ShowDialog();
                if (prompt.Rejoin)
                {
                    // FinishOrCarryOn below keeps the app alive for the window that shows the
                    // launch, so a failed rejoin still ends when that window closes; a started
                    // watch keeps it alive on its own.
                    LaunchFromAnywhere(lastGame.ServerLink);
                }
            }

            // Decides whether the app stays open for a window or exits now.
            FinishOrCarryOn();
        }

        static async Task BreakRemindersAsync(DateTime start, CancellationToken ct)
        {
            // shown holds the last reminder count from BreakReminder.Due and limitWarned the last
            // daily-limit stage. Both are passed back so each reminder or stage is handled against
            // what was already shown.
            var shown = 0;
            var limitWarned = 0;
            try
            {
                while (!ct.IsCancellationRequested)
                {
                    // Checks once a minute. Cancellation throws out of the delay and ends the loop
                    // quietly.
                    await Task.Delay(TimeSpan.FromMinutes(1), ct);
                    var stretch = BreakReminder.Due(DateTime.Now - start, AppSettings.Current.BreakReminderMinutes, shown);
                    if (stretch > 0)
                    {
                        shown = stretch;
                        ToastWindow.Show("Break reminder", BreakReminder.Message(DateTime.Now - start),
                            "Stretch, drink some water, rest your eyes", icon: "\uE916");
                    }

                    var limit = AppSettings.Current.DailyLimitMinutes;
                    if (limit > 0)
                    {
                        // The open segment isn't saved in Playtime yet, so its live minutes are
                        // added. For example, 20 minutes into a game adds 20.
                        var live = _openSegment is { } seg ? (DateTime.Now - seg.Start).TotalMinutes : 0;
                        var total = DailyLimit.TodayMinutes(Playtime.Load(), DateTime.Now, live);
                        var hit = DailyLimit.Check(total, limit, limitWarned);
                        // Stage 1 is the 15-minutes-left warning and stage 2 is the limit reached.
                        // Any hit is stored so the next check knows it was shown.
                        if (hit == 1)
                            ToastWindow.Show("Daily limit", "About 15 minutes left today",
                                "You set " + Playtime.Hours(limit) + " a day", icon: "\uE823");
                        else if (hit == 2)
                            ToastWindow.Show("Daily limit", "You've reached today's playtime",
                                Playtime.Hours(total) + " played. Good time to wrap up", icon: "\uE823");
                        if (hit > 0) limitWarned = hit;
                    }
                }
            }
            catch (OperationCanceledException) { }
        }

        static async Task StartReplayAsync(CancellationToken ct)
        {
            // Give the game a moment to draw before the first frames are captured.
            await Task.Delay(TimeSpan.FromSeconds(3), ct);
            var buffer = await ReplayBuffer.StartAsync(AppSettings.Current, ct);
            // If the session ended during startup, its cleanup has already run, so a recorder
            // started now would never be disposed. It is disposed here instead.
            if (ct.IsCancellationRequested)
            {
                if (buffer is not null) await buffer.DisposeAsync();
                return;
            }
            _replay = buffer;
            // A null buffer means the recorder failed to start, and the user is told once.
            if (_replay is null)
            {
                ToastWindow.Show("Clips", "The recorder couldn't start", "Details are in Branetor's log", icon: "\uE714");
                return;
            }
            // Other instances' clip keys ask this one to save.
            ClipSignal.Listen(() => Current.Dispatcher.InvokeAsync(SaveClipAsync), ct);
            // The watchdog runs until the session token is cancelled.
            await WatchReplayAsync(ct);
        }

        static async Task WatchReplayAsync(CancellationToken ct)
        {
            // Counts recoveries across the whole session. The first and second failures restart
            // the recorder, with the second also switching a hardware encoder to libx264. The
            // third also restarts, and the fourth gives up, since ++restarts then exceeds 3.
            var restarts = 0;
            try
            {
                while (!ct.IsCancellationRequested)
                {
                    await Task.Delay(TimeSpan.FromSeconds(5), ct);
                    var buffer = _replay;
                    // Skipped during a save, so a recorder busy saving isn't treated as stopped.
                    if (buffer is null || _savingClip) continue;
                    // Running alone only catches a process that died; Stalled also catches one that stopped writing.
                    var stalled = buffer.Stalled;
                    if (buffer.Running && !stalled) continue;

                    Log.Warn(stalled
                        ? "Clips: the recorder stopped writing video (nothing new for 15s). " + buffer.StopReason
                        : "Clips: the recorder stopped by itself: " + buffer.StopReason);
                    // Cleared before disposal, so saves started meanwhile see no recorder.
                    _replay = null;
                    await buffer.DisposeAsync();

                    // After a repeat failure, fall back from a hardware encoder to the CPU one.
                    if (restarts >= 1 && AppSettings.Current.ClipEncoder is "h264_amf" or "h264_nvenc" or "h264_qsv")
                    {
                        Log.Warn("Clips: " + ClipEncoders.NameOf(AppSettings.Current.ClipEncoder) + " keeps failing here; switching clips to the CPU encoder");
                        AppSettings.Current.ClipEncoder = "libx264";
                        AppSettings.Save();
                    }

                    if (++restarts > 3)
                    {
                        Log.Warn("Clips: the recorder keeps stopping; leaving it off for this session");
                        ToastWindow.Show("Clips", "The recorder keeps stopping", "Try another encoder in Integrations → Clips", icon: "\uE714");
                        return;
                    }

                    // Restarts with the current settings, which may now name the CPU encoder.
                    var restarted = await ReplayBuffer.StartAsync(AppSettings.Current, ct);
                    // As in StartReplayAsync: a session that ended during the restart has already
                    // run its cleanup, so the new recorder is disposed here rather than kept.
                    if (ct.IsCancellationRequested)
                    {
                        if (restarted is not null) await restarted.DisposeAsync();
                        return;
                    }
                    _replay = restarted;
                    // A restart that returns null ends the watchdog without a toast.
                    if (_replay is null) return;
                    Log.Info($"Clips: recorder restarted ({restarts})");
                }
            }
            catch (OperationCanceledException) { }
        }

        static async Task SaveClipAsync()
        {
            // A second request during a save is dropped.
            if (_savingClip) return;
            var buffer = _replay;
            if (buffer is null || !buffer.Running)
            {
                // Another instance may be the one recording; ask it.
                if (_replay is null && ClipSignal.Send())
                {
                    Log.Info("Clips: asked the Branetor that's recording to save");
                    return;
                }
                Log.Warn("Clips: clip asked for, but not recording (" + (_replay is null ? "recorder not started" : "recorder stopped") + ")");
                ToastWindow.Show("Clips", "Not recording right now", "The recorder starts a few seconds after Roblox", icon: "\uE714");
                return;
            }

            // Set before the first await, so a hotkey pressed again meanwhile returns early.
            _savingClip = true;
            try
            {
                ToastWindow.Show("Clips", "Saving clip…", icon: "\uE714");
                var saved = await buffer.SaveAsync(CurrentGameDetails?.Name);
                if (saved is not null)
                {
                    Log.Info("Clip saved: " + saved);
                    // Tagged with universe 0 and a null name when no game is known.
                    Clips.Tag(saved, CurrentGame?.UniverseId ?? 0, CurrentGameDetails?.Name);
                    ToastWindow.Show("Clip saved", "Last " + Clips.LengthText(AppSettings.Current.ClipSeconds),
                        Path.GetFileName(saved), CurrentGameDetails?.Icon, "\uE714");
                }
                else
                {
                    Log.Warn("Clips: clip asked for, but nothing has been recorded yet");
                    ToastWindow.Show("Clips", "Nothing to save yet", "Give it a few seconds after joining", icon: "\uE714");
                }
            }
            catch (Exception ex)
            {
                Log.Warn("Clip failed: " + ex.Message);
                ToastWindow.Show("Clips", "The clip couldn't be saved", ex.Message, icon: "\uE714");
            }
            finally
            {
                _savingClip = false;
            }
        }

        /// <summary>The game being played in the current session, for windows opened mid-session.</summary>
        public static GameActivity CurrentGame { get; private set; }
        /// <summary>
        /// Filled once the game details arrive after a join. It is null until then and after the
        /// game ends.
        /// </summary>
        public static GameDetails CurrentGameDetails { get; private set; }
        /// <summary>
        /// Filled only after the server address is looked up, and cleared on each game change.
        /// </summary>
        public static string CurrentServerLocation { get; private set; }
        /// <summary>
        /// Raised on each game change, when details or location arrive, and at the end of a
        /// session.
        /// </summary>
        public static event Action CurrentGameChanged;

        static void EndPlaySegment()
        {
            // The segment is taken and cleared first, so a second call, for example from the
            // cleanup after a tracker change, does nothing.
            var segment = _openSegment;
            if (segment is null) return;
            _openSegment = null;
            // Fractional minutes. A 12 min 30 s visit records 12.5.
            segment.Minutes = (DateTime.Now - segment.Start).TotalMinutes;
            segment.Name = GameNames.GetValueOrDefault(segment.UniverseId, $"Game {segment.UniverseId}");
            try
            {
                // The title is compared before and after Add, so a toast appears only when this
                // segment crossed into a new title.
                var before = Titles.ForGame(segment.UniverseId).Title;
                Playtime.Add(segment);
                var (earned, minutes) = Titles.ForGame(segment.UniverseId);
                if (earned is not null && earned != before && Titles.Showing(AppSettings.Current))
                {
                    Log.Info("New title: " + earned.Name + " in " + segment.Name);
                    // Hours are truncated, so 150 minutes shows as "2 hours played".
                    Current.Dispatcher.InvokeAsync(() => ToastWindow.Show(
                        "New title unlocked", earned.Name + " in " + segment.Name,
                        (int)(minutes / 60) + " hours played" + (earned.Special ? " · special colours unlocked" : ""),
                        icon: "\uE734"));
                }
            }
            catch (Exception ex)
            {
                Log.Warn("Playtime not saved: " + ex.Message);
            }
        }

        static async Task OnGameJoinedAsync(GameActivity game, TrayIcon tray, ActivityTracker tracker)
        {
            try
            {
                var details = await RobloxApi.GetGameAsync(game.UniverseId);
                // The name is cached and pushed to Playtime and ServerList. FPS history is renamed
                // only if the player is still in this game.
                if (details?.Name is { } gameName) { GameNames[game.UniverseId] = gameName; Playtime.Rename(game.UniverseId, gameName); ServerList.NameLast(game.UniverseId, gameName); if (CurrentGame == game) FpsHistory.SetGame(game.UniverseId, gameName); }
                // Results from an earlier join must not overwrite a game joined since, so
                // CurrentGame is compared with the game this task started for.
                if (CurrentGame == game) { CurrentGameDetails = details; CurrentGameChanged?.Invoke(); }
                RecentGames.Record(game, details);
                tray?.SetGame(details?.Name);

                // A UDMUX line after the join may have replaced the machine address by now.
                var ip = tracker.Current is { } now && now.JobId == game.JobId ? now.ServerIp : game.ServerIp;
                // An empty address skips the location lookup. The tray and windows keep the plain
                // name.
                if (ip.Length == 0)
                {
                    Log.Warn("Server location: no server address in Roblox's log");
                    return;
                }

                var place = await RobloxApi.ServerLocationAsync(ip);
                if (place is not null)
                {
                    Log.Info("Server location: " + ip + " → " + place);
                    if (CurrentGame == game) { CurrentServerLocation = place; CurrentGameChanged?.Invoke(); }
                    tray?.SetGame((details?.Name ?? "a game") + " (" + place + ")");
                }
                else
                {
                    Log.Warn("Server location: no location found for " + ip);
                }
                // The toast depends on the setting, but the location is stored for windows either
                // way.
                if (place is not null && AppSettings.Current.ShowServerLocation)
                    ToastWindow.Show("Connected to server", place, details?.Name, details?.Icon);
            }
            catch (Exception ex)
            {
                Log.Warn("Join follow-up failed: " + ex.Message);
            }
        }

        /// <summary>The main window launches directly (with its progress); wherever else we are, use a small one.</summary>
        public static void LaunchFromAnywhere(string link, AppSettings settings = null)
        {
            // A visible full window runs the launch itself, with its own progress.
            if (Current.MainWindow is MainWindow main && main.IsVisible)
            {
                main.LaunchRoblox(link, settings);
                return;
            }

            var window = new LaunchWindow(link, settings);
            // When this small window closes, FinishOrCarryOn either exits or keeps the app running
            // for whatever is still open.
            window.Closed += (_, _) => ((App)Current).FinishOrCarryOn();
            window.Show();
        }

        /// <summary>Picks the window to show at launch from the settings.</summary>
        static Window CreateHomeWindow() => AppSettings.Current.StartCompact
            ? new CompactWindow()
            : new MainWindow();

        /// <summary>Remembers the choice and swaps now.</summary>
        public static void SwitchToCompact()
        {
            var app = (App)Current;
            AppSettings.Current.StartCompact = true;
            AppSettings.Save();
            // The new window becomes MainWindow and is shown before the old one closes, so closing
            // the old window doesn't trigger OnMainWindowClose.
            var old = app.MainWindow;
            var compact = new CompactWindow();
            app.MainWindow = compact;
            compact.Show();
            old?.Close();
        }

        /// <summary>Remembers the choice, opens the full window and closes the compact ones.</summary>
        public static void SwitchToFull(string page = null)
        {
            AppSettings.Current.StartCompact = false;
            AppSettings.Save();
            // The compact windows are listed before the full window opens and closed only
            // afterwards.
            var compacts = Current.Windows.OfType<CompactWindow>().ToList();
            ShowMainWindow(page);
            foreach (var compact in compacts) compact.Close();
        }

        /// <summary>Opens or focuses the full window, optionally on a specific tab.</summary>
        public static void ShowMainWindow(string page = null)
        {
            var app = (App)Current;

            // With no page asked for, a loaded compact main window is focused instead of opening
            // the full one.
            if (page is null && app.MainWindow is CompactWindow existing && existing.IsLoaded)
            {
                if (!existing.IsVisible) existing.Show();
                if (existing.WindowState == WindowState.Minimized) existing.WindowState = WindowState.Normal;
                existing.Activate();
                return;
            }

            // A MainWindow that isn't loaded, for example one already closed, is replaced with a
            // new one.
            if (app.MainWindow is not MainWindow window || !window.IsLoaded)
            {
                window = new MainWindow();
                app.MainWindow = window;
                window.Show();
            }
            else
            {
                if (!window.IsVisible) window.Show();
                if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
                window.Activate();
            }

            if (page is not null) window.NavigateTo(page);
        }

        void FinishOrCarryOn()
        {
            // During a watch nothing changes, because the watch loop calls this again when it
            // ends.
            if (_watchingRoblox) return;
            // A visible main window keeps the app until it closes. Otherwise any visible window
            // keeps it until the last one closes. With none, the app exits now.
            if (MainWindow is { IsVisible: true })
            {
                ShutdownMode = ShutdownMode.OnMainWindowClose;
                return;
            }
            if (Windows.OfType<Window>().Any(w => w.IsVisible))
            {
                ShutdownMode = ShutdownMode.OnLastWindowClose;
                return;
            }
            Shutdown();
        }

        /// <summary>Returns true when the app is exiting to relaunch the installed copy.</summary>
        bool OfferInstall()
        {
            // The install window is the first window, so WPF makes it MainWindow. Explicit mode
            // stops its closing from ending the app, and MainWindow is cleared afterwards.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            var window = new InstallWindow();
            window.ShowDialog();
            MainWindow = null;
            ShutdownMode = ShutdownMode.OnMainWindowClose;
            if (!window.Installed) return false;

            // The installed copy is started through the shell before this instance shuts down.
            Process.Start(new ProcessStartInfo(SelfInstaller.InstalledExe) { UseShellExecute = true });
            Shutdown();
            return true;
        }

        void RunUninstall()
        {
            // Explicit mode keeps the message boxes from affecting shutdown. The app always shuts
            // down at the end, whatever the answers.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            if (MessageBox.Show(
                    "Uninstall Branetor?\n\nThis removes Branetor and its shortcuts. To play without it afterwards, reinstall Roblox from roblox.com.",
                    "Branetor", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                // The second answer decides whether Uninstall also removes data. A failure is
                // logged and shown instead of thrown.
                var removeData = MessageBox.Show(
                    "Also delete the copy of Roblox that Branetor installed, plus your mods and settings?",
                    "Branetor", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
                try
                {
                    SelfInstaller.Uninstall(removeData);
                    MessageBox.Show("Branetor has been uninstalled.", "Branetor", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                catch (Exception ex)
                {
                    Log.Error("Uninstall failed", ex);
                    MessageBox.Show("Uninstall didn't finish:\n\n" + ex.Message, "Branetor", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            Shutdown();
        }

        static void ReportCrash(Exception ex)
        {
            // A null exception is recorded as "Unknown error". Each crash overwrites crash.log.
            var details = ex?.ToString() ?? "Unknown error";
            var path = Path.Combine(AppSettings.DataFolder, "Logs", "crash.log");
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.WriteAllText(path, $"{DateTime.Now}\n{details}");
            }
            catch
            {
                // Best-effort: if the log can't be written, the dialog still explains what happened.
            }
            Console.Error.WriteLine(details);
            // With a null exception the message part is empty, but the path is still shown.
            MessageBox.Show(
                $"Branetor hit an error:\n\n{ex?.Message}\n\nFull details saved to:\n{path}",
                "Branetor", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
