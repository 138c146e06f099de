using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Branetor.Settings
{
    /// <summary>
    /// The launcher's settings, saved to and loaded from settings.json.
    /// </summary>
    public sealed class AppSettings : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>Named setter that fires change notifications.</summary>
        private void Set<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string? name = null)
        {
            // Equal values return before anything fires, so rebinding the same value raises no
            // events and leaves the object quiet.
            if (EqualityComparer<T>.Default.Equals(field, value)) return;
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
            // the footer tally reads both of these lists
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(EnabledPerformanceTweaks)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(EnabledMods)));
        }

        /// <summary>
        /// Resolved once per process from the current user's local app data; settings and anything
        /// else stored beside them share this folder.
        /// </summary>
        public static string DataFolder { get; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Branetor");

        /// <summary>
        /// Indented output only; the same options are not passed to Clone or Load, which use the
        /// defaults.
        /// </summary>
        private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
        /// <summary>
        /// One gate shared by every instance, since all saves write the same file.
        /// </summary>
        private static readonly object SaveGate = new();
        /// <summary>
        /// Recomputed on each access from DataFolder, so it always points at settings.json inside
        /// that folder.
        /// </summary>
        private static string FilePath => Path.Combine(DataFolder, "settings.json");

        /// <summary>
        /// Replaced wholesale by Load; code holding an earlier reference keeps the old instance and
        /// sees no later changes.
        /// </summary>
        public static AppSettings Current { get; private set; } = new();

        // ------------------------------------------------------------
        // Launcher
        // ------------------------------------------------------------
        private string _theme = "soul";
        public string Theme { get => _theme; set => Set(ref _theme, value); }

        private bool _closeLauncherOnLaunch = true;
        public bool CloseLauncherOnLaunch { get => _closeLauncherOnLaunch; set => Set(ref _closeLauncherOnLaunch, value); }

        private bool _registerProtocol = true;
        public bool RegisterProtocol { get => _registerProtocol; set => Set(ref _registerProtocol, value); }

        private bool _discordRichPresence = true;
        public bool DiscordRichPresence { get => _discordRichPresence; set => Set(ref _discordRichPresence, value); }

        private bool _discordShowJoinButton;
        public bool DiscordShowJoinButton { get => _discordShowJoinButton; set => Set(ref _discordShowJoinButton, value); }

        private bool _showFlexes = true;
        public bool ShowFlexes { get => _showFlexes; set => Set(ref _showFlexes, value); }

        private bool _showTitleOnDiscord = true;
        public bool ShowTitleOnDiscord { get => _showTitleOnDiscord; set => Set(ref _showTitleOnDiscord, value); }

        private bool _discordShowAccount = true;
        public bool DiscordShowAccount { get => _discordShowAccount; set => Set(ref _discordShowAccount, value); }

        private bool _showServerLocation = true;
        public bool ShowServerLocation { get => _showServerLocation; set => Set(ref _showServerLocation, value); }

        /// <summary>
        /// Settings revision the user has been upgraded to. Lets new defaults
        /// land for existing users without overriding anything they've chosen
        /// since - each upgrade step runs exactly once, ever.
        /// </summary>
        public int SettingsRevision { get; set; }

        /// <summary>
        /// Raise this together with a new step in Upgrade; a user already at or above it skips
        /// every step.
        /// </summary>
        private const int LatestRevision = 1;

        /// <summary>Applies default-changes added after a user's last launch.</summary>
        private static void Upgrade(AppSettings settings)
        {
            // A file saved by a newer revision also returns here, so its values are left
            // untouched.
            if (settings.SettingsRevision >= LatestRevision) return;

            // Each step checks the revision it was introduced at, so a user several revisions
            // behind runs every missed step in order.
            if (settings.SettingsRevision < 1)
                settings.ShowServerLocation = true;   // readout ships on; the flex toggle stays theirs

            // Stamped before saving so the steps above never run again for this file.
            settings.SettingsRevision = LatestRevision;
            // Save writes Current, not the argument, so this persists the upgrade only because
            // Load passes Current in.
            Save();
        }

        // ------------------------------------------------------------
        // Customizations
        // ------------------------------------------------------------

        private bool _useOldCursor;
        public bool UseOldCursor { get => _useOldCursor; set => Set(ref _useOldCursor, value); }

        private bool _useCustomCursor;
        public bool UseCustomCursor { get => _useCustomCursor; set => Set(ref _useCustomCursor, value); }

        private string? _customCursorName;
        public string? CustomCursorName { get => _customCursorName; set => Set(ref _customCursorName, value); }

        private bool _useCustomDeathSound;
        public bool UseCustomDeathSound { get => _useCustomDeathSound; set => Set(ref _useCustomDeathSound, value); }

        private string? _customDeathSoundName;
        public string? CustomDeathSoundName { get => _customDeathSoundName; set => Set(ref _customDeathSoundName, value); }

        private bool _useCustomFont;
        public bool UseCustomFont { get => _useCustomFont; set => Set(ref _useCustomFont, value); }

        private string? _customFontName;
        public string? CustomFontName { get => _customFontName; set => Set(ref _customFontName, value); }

        // ------------------------------------------------------------
        // Performance
        // ------------------------------------------------------------

        private int _robloxGraphicsQuality = -1;
        public int RobloxGraphicsQuality { get => _robloxGraphicsQuality; set => Set(ref _robloxGraphicsQuality, value); }

        private int _robloxFpsCap;
        public int RobloxFpsCap { get => _robloxFpsCap; set => Set(ref _robloxFpsCap, value); }

        private bool _reducedMotion;
        public bool ReducedMotion { get => _reducedMotion; set => Set(ref _reducedMotion, value); }

        private bool _lockRobloxSettings;
        /// <summary>Keep Roblox's own settings screen tuned by Branetor.</summary>
        public bool LockRobloxSettings { get => _lockRobloxSettings; set => Set(ref _lockRobloxSettings, value); }

        /// <summary>Where ReducedMotion and LockRobloxSettings last wrote - so we can undo.</summary>
        public bool ReducedMotionApplied { get; set; }
        public bool LockApplied { get; set; }

        private bool _noTextures;
        public bool NoTextures { get => _noTextures; set => Set(ref _noTextures, value); }

        private bool _maxPowerPlan;
        public bool MaxPowerPlan { get => _maxPowerPlan; set => Set(ref _maxPowerPlan, value); }

        private bool _enableGameMode;
        public bool EnableGameMode { get => _enableGameMode; set => Set(ref _enableGameMode, value); }

        private bool _disableGameDvr;
        public bool DisableGameDvr { get => _disableGameDvr; set => Set(ref _disableGameDvr, value); }

        private bool _noPowerThrottling;
        public bool NoPowerThrottling { get => _noPowerThrottling; set => Set(ref _noPowerThrottling, value); }

        private bool _disableTransparency;
        public bool DisableTransparency { get => _disableTransparency; set => Set(ref _disableTransparency, value); }

        private bool _calmBackgroundApps;
        public bool CalmBackgroundApps { get => _calmBackgroundApps; set => Set(ref _calmBackgroundApps, value); }

        public List<string> CalmApps { get; set; } =
        [
            "chrome", "msedge", "firefox", "opera", "brave", "Spotify", "steam", "steamwebhelper",
            "EpicGamesLauncher", "EpicWebHelper", "OneDrive", "Teams", "ms-teams", "Dropbox", "GoogleDriveFS",
        ];

        /// <summary>
        /// Excluded from JSON because CalmApps already holds the same data; this is only the
        /// editable text form.
        /// </summary>
        [JsonIgnore]
        public string CalmAppsText
        {
            // Example: the list ["chrome", "steam"] shows as "chrome, steam".
            get => string.Join(", ", CalmApps);
            set
            {
                // Splits on comma, semicolon or newline, trims, drops blanks, strips a trailing
                // ".exe" in any case, then removes case-insensitive duplicates. Example:
                // "Chrome.exe; chrome,\n steam" becomes ["Chrome", "steam"]. A null value throws
                // here.
                CalmApps = value.Split(new[] { ',', ';', '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                    .Select(v => v.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? v[..^4] : v)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
                // Raised by hand because this setter bypasses Set; no equality check, so it fires
                // even when the list is unchanged, and the tallies are not re-announced.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CalmAppsText)));
            }
        }

        private bool _sessionReports = true;
        public bool SessionReports { get => _sessionReports; set => Set(ref _sessionReports, value); }

        private bool _autoUpdate = true;
        public bool AutoUpdate { get => _autoUpdate; set => Set(ref _autoUpdate, value); }

        private bool _preinstallRobloxUpdates = true;
        public bool PreinstallRobloxUpdates { get => _preinstallRobloxUpdates; set => Set(ref _preinstallRobloxUpdates, value); }

        private bool _startupAnimation = true;
        public bool StartupAnimation { get => _startupAnimation; set => Set(ref _startupAnimation, value); }

        private bool _sidebarCollapsed;
        public bool SidebarCollapsed { get => _sidebarCollapsed; set => Set(ref _sidebarCollapsed, value); }

        private bool _lightweightLauncher;
        public bool LightweightLauncher { get => _lightweightLauncher; set => Set(ref _lightweightLauncher, value); }

        private bool _greySky;
        public bool GreySky { get => _greySky; set => Set(ref _greySky, value); }

        private bool _useHighPerformanceGpu;
        public bool UseHighPerformanceGpu { get => _useHighPerformanceGpu; set => Set(ref _useHighPerformanceGpu, value); }

        private bool _disableFullscreenOptimizations;
        public bool DisableFullscreenOptimizations { get => _disableFullscreenOptimizations; set => Set(ref _disableFullscreenOptimizations, value); }

        private bool _highProcessPriority;
        public bool HighProcessPriority { get => _highProcessPriority; set => Set(ref _highProcessPriority, value); }

        private bool _clearLogsOnLaunch;
        public bool ClearLogsOnLaunch { get => _clearLogsOnLaunch; set => Set(ref _clearLogsOnLaunch, value); }

        private bool _clearCacheOnLaunch;
        /// <summary>Strips the largest disposable folders (webcache) from the Roblox install.</summary>
        public bool ClearCacheOnLaunch { get => _clearCacheOnLaunch; set => Set(ref _clearCacheOnLaunch, value); }

        private bool _removeOldVersions = true;
        /// <summary>Deletes Roblox install folders no client is using - recovers real disk space.</summary>
        public bool RemoveOldVersions { get => _removeOldVersions; set => Set(ref _removeOldVersions, value); }

        /// <summary>Roblox account the user last launched with (set automatically).</summary>
        public long? RobloxUserId { get; set; }
        public string? RobloxDisplayName { get; set; }

        private bool _registerStudioProtocol;
        /// <summary>Own the roblox-studio: scheme too, so Studio's open-place buttons come here.</summary>
        public bool RegisterStudioProtocol { get => _registerStudioProtocol; set => Set(ref _registerStudioProtocol, value); }

        /// <summary>Roblox Studio version last installed through the studio probe/repair.</summary>
        public string? InstalledStudioVersion { get; set; }

        private bool _offerCrashRejoin = true;
        /// <summary>Asks about rejoining when a game stops while we're still logged in.</summary>
        public bool OfferCrashRejoin { get => _offerCrashRejoin; set => Set(ref _offerCrashRejoin, value); }

        private bool _showTrayIcon = true;
        /// <summary>Tray icon with quick-launch entries.</summary>
        public bool ShowTrayIcon { get => _showTrayIcon; set => Set(ref _showTrayIcon, value); }

        private bool _robloxUpdateAlerts = true;
        /// <summary>Native notice when a new Roblox client version appears.</summary>
        public bool RobloxUpdateAlerts { get => _robloxUpdateAlerts; set => Set(ref _robloxUpdateAlerts, value); }

        private bool _batterySaver = true;
        /// <summary>Calms background work while on battery.</summary>
        public bool BatterySaver { get => _batterySaver; set => Set(ref _batterySaver, value); }

        private int _breakReminderMinutes;
        /// <summary>Gentle prompt after this long in one session (0 = off).</summary>
        public int BreakReminderMinutes { get => _breakReminderMinutes; set => Set(ref _breakReminderMinutes, value); }

        private bool _autoCleanWeekly = true;
        /// <summary>Once a week, tidy old Roblox client versions on its own.</summary>
        public bool AutoCleanWeekly { get => _autoCleanWeekly; set => Set(ref _autoCleanWeekly, value); }
        public DateTime LastAutoClean { get; set; }

        private bool _discordHideGame;
        /// <summary>Show no game name on Discord at all.</summary>
        public bool DiscordHideGame { get => _discordHideGame; set => Set(ref _discordHideGame, value); }

        private string _discordCustomStatus = "";
        /// <summary>Free text that replaces the game name on Discord.</summary>
        public string DiscordCustomStatus { get => _discordCustomStatus; set => Set(ref _discordCustomStatus, value ?? ""); }

        public List<long> DiscordHiddenGames { get; set; } = [];
        /// <summary>
        /// Plain auto-properties like this one raise no PropertyChanged; bindings to them won't
        /// refresh on change.
        /// </summary>
        public string CustomAccent { get; set; } = "#8B6CFF";
        /// <summary>Which base the computed light palette blends over.</summary>
        public bool CustomLightBase { get; set; }

        private bool _multiInstance;
        /// <summary>Lift Roblox's one-running-copy lock so several accounts can play (mutex trick - test per account).</summary>
        public bool MultiInstance { get => _multiInstance; set => Set(ref _multiInstance, value); }

        private bool _backgroundSaver = true;
        /// <summary>While in a game, drop Branetor's own footprint; back off when our window takes focus.</summary>
        public bool BackgroundSaver { get => _backgroundSaver; set => Set(ref _backgroundSaver, value); }

        private bool _gameUpdateAlerts = true;
        /// <summary>Native notice when a favorited game publishes an update.</summary>
        public bool GameUpdateAlerts { get => _gameUpdateAlerts; set => Set(ref _gameUpdateAlerts, value); }

        private int _dailyLimitMinutes;
        /// <summary>Hard daily cap for the kid profile - 0 leaves it off.</summary>
        public int DailyLimitMinutes { get => _dailyLimitMinutes; set => Set(ref _dailyLimitMinutes, value); }

        private bool _startCompact;
        public bool StartCompact { get => _startCompact; set => Set(ref _startCompact, value); }

        private bool _clipsEnabled;
        /// <summary>Master switch for Clipper - the only thing that creates its buffer process.</summary>
        public bool ClipsEnabled { get => _clipsEnabled; set => Set(ref _clipsEnabled, value); }

        private string _clipHotkey = "Alt+C";
        /// <summary>Chord that saves the clip buffer (e.g. "Alt+C", "Ctrl+Shift+F9").</summary>
        public string ClipHotkey { get => _clipHotkey; set => Set(ref _clipHotkey, value); }

        private bool _antiAfkEnabled;
        /// <summary>Soft anti-AFK - sparse WASD taps inside Roblox's own 20-minute idle window.</summary>
        public bool AntiAfkEnabled { get => _antiAfkEnabled; set => Set(ref _antiAfkEnabled, value); }

        private bool _voiceClipEnabled;
        /// <summary>Local speech recognition - say "branetor clip" to save. Off by default.</summary>
        public bool VoiceClipEnabled { get => _voiceClipEnabled; set => Set(ref _voiceClipEnabled, value); }

        private int _clipSeconds = 30;
        /// <summary>How far back a saved clip reaches.</summary>
        public int ClipSeconds { get => _clipSeconds; set => Set(ref _clipSeconds, value); }

        private bool _clipAudio = true;
        /// <summary>Capture the game's own audio (never the microphone).</summary>
        public bool ClipAudio { get => _clipAudio; set => Set(ref _clipAudio, value); }

        private bool _clip60Fps = true;
        /// <summary>Record clips at 60fps. Off falls back to 30fps - cheaper to record, half the video.</summary>
        public bool Clip60Fps { get => _clip60Fps; set => Set(ref _clip60Fps, value); }

        private bool _clip120Fps;
        /// <summary>
        /// Record clips at 120fps - smoother, but the file is double the size,
        /// the encoder has half the time per frame, and not every machine can
        /// run it. For high-refresh displays and people who want it.
        /// </summary>
        public bool Clip120Fps { get => _clip120Fps; set => Set(ref _clip120Fps, value); }

        private bool _fpsHistoryEnabled = true;
        /// <summary>Record each play's average FPS (from the overlay's meter) for per-game "best FPS".</summary>
        public bool FpsHistoryEnabled { get => _fpsHistoryEnabled; set => Set(ref _fpsHistoryEnabled, value); }

        public string ClipQuality { get; set; } = "medium";
        /// <summary>Preferred capture adapter (-1 = Windows picks). Saved automatically.</summary>
        public int ClipMonitor { get; set; }
        /// <summary>Last winning encoder - cached so clips don't re-score every launch.</summary>
        public string? ClipEncoder { get; set; }

        private bool _overlayEnabled;
        /// <summary>Master switch for the play-time overlay - off, nothing runs, nothing is hooked.</summary>
        public bool OverlayEnabled { get => _overlayEnabled; set => Set(ref _overlayEnabled, value); }

        private string _overlayCorner = "BottomRight";
        /// <summary>Corner the overlay docks to - it never overlaps anything.</summary>
        public string OverlayCorner { get => _overlayCorner; set => Set(ref _overlayCorner, value); }

        private string _overlayHotkey = "Alt+O";
        /// <summary>Toggles the overlay on or off while in game.</summary>
        public string OverlayHotkey { get => _overlayHotkey; set => Set(ref _overlayHotkey, value); }

        private bool _overlayShowLow = true;
        public bool OverlayShowLow { get => _overlayShowLow; set => Set(ref _overlayShowLow, value); }

        private bool _overlayShowTimer;
        /// <summary>Elapsed time in the current session. Off by default - the number is mild discouragement, and a kid offered the option leaves it off.</summary>
        public bool OverlayShowTimer { get => _overlayShowTimer; set => Set(ref _overlayShowTimer, value); }

        private bool _overlayShowClock;
        /// <summary>Local clock for people who'd rather not alt-tab.</summary>
        public bool OverlayShowClock { get => _overlayShowClock; set => Set(ref _overlayShowClock, value); }

        private bool _overlayShowCpu;
        public bool OverlayShowCpu { get => _overlayShowCpu; set => Set(ref _overlayShowCpu, value); }

        private bool _overlayShowGpu;
        public bool OverlayShowGpu { get => _overlayShowGpu; set => Set(ref _overlayShowGpu, value); }

        /// <summary>Universe id whose game furnishes the profile end-title (null = default line).</summary>
        public long? ShowcaseTitleGame { get; set; }
        /// <summary>Primary achievement id shown beside the user's name on the showcase.</summary>
        public string? ShowcaseBadge { get; set; }
        /// <summary>Profile background style: "none" | "t1" (aurora) | "t2" (rarity waveform).</summary>
        public string ShowcaseBanner { get; set; } = "none";
        /// <summary>Saved achievement ids shown in the showcase strip, in order, max 5.</summary>
        public List<string> ShowcaseAchievements { get; set; } = [];
        /// <summary>Play suggestions this person closed - never suggested again.</summary>
        public List<long> DismissedSuggestions { get; set; } = [];

        private bool _useCustomShiftLock;
        public bool UseCustomShiftLock { get => _useCustomShiftLock; set => Set(ref _useCustomShiftLock, value); }

        /// <summary>The in-game crosshair. Null falls back to the default reticle.</summary>
        public Services.CrosshairDesign? Crosshair { get; set; }

        /// <summary>The theme the user made and chose. Applied in place of the presets.</summary>
        public Theming.ThemeDesign? MadeTheme { get; set; }

        /// <summary>Per-game crosshair that takes precedence over the global one. Session-only.</summary>
        [JsonIgnore]
        public Services.GameCrosshair? LaunchCrosshair { get; set; }

        /// <summary>What Roblox was before wrapping it, so we can put it back.</summary>
        public string? LastWrappedNotice { get; set; }

        public bool FpsAccessGranted { get; set; }

        /// <summary>Optional remote mod list - only the admin app sets this; clients never edit it.</summary>
        public string? AdminServerUrl { get; set; }

        /// <summary>User-chosen folder the mod library downloads into (blank = default).</summary>
        public string? ModLibraryFolder { get; set; }

        /// <summary>Last client version Branetor was installed against - spots a new official release.</summary>
        public string? LastSeenVersion { get; set; }

        private string _installedVersion = "";
        /// <summary>
        /// The Roblox client version Branetor is currently installed against.
        /// Tracked precisely so we can tell a *new* version has landed (and
        /// should be reapplied to), without polling Roblox while it's in game.
        /// </summary>
        public string InstalledVersion { get => _installedVersion; set => Set(ref _installedVersion, value); }

        // ------------------------------------------------------------
        // Derived (footer tally)
        // ------------------------------------------------------------

        /// <summary>Fires PropertyChanged too, so the sidebar counter stays live.</summary>
        [JsonIgnore]
        public int EnabledPerformanceTweaks => new[]
        {
            RobloxGraphicsQuality >= 0, RobloxFpsCap > 0, ReducedMotion, LockRobloxSettings,
            NoTextures, GreySky, UseHighPerformanceGpu, DisableFullscreenOptimizations, HighProcessPriority,
            MaxPowerPlan, EnableGameMode, DisableGameDvr, CalmBackgroundApps, NoPowerThrottling,
            DisableTransparency, ClearLogsOnLaunch, ClearCacheOnLaunch, RemoveOldVersions, LightweightLauncher,
        }.Count(on => on);

        /// <summary>
        /// Counts the five customization toggles; the name fields beside them don't count. A fresh
        /// instance reports 0.
        /// </summary>
        [JsonIgnore]
        public int EnabledMods => new[]
        {
            UseOldCursor, UseCustomCursor, UseCustomShiftLock, UseCustomDeathSound, UseCustomFont,
        }.Count(on => on);

        public static void Load()
        {
            try
            {
                // A missing file or a JSON literal null both fall back to a fresh instance with
                // default values.
                Current = File.Exists(FilePath)
                    ? JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath)) ?? new AppSettings()
                    : new AppSettings();
                // Runs on new instances too, so a first launch starts at revision 0, is upgraded
                // and saved, which creates the file.
                Upgrade(Current);
            }
            catch
            {
                // Any read, parse or upgrade failure drops to defaults marked as already upgraded,
                // so the upgrade steps don't run over these defaults. Nothing is written here; the
                // unreadable file stays until the next Save overwrites it.
                Current = new AppSettings { SettingsRevision = LatestRevision };
            }
        }

        public static void Save()
        {
            // serialized; Save() is hit from many places (overlay/clip hotkey
            // handlers, startup, the settings page) on different threads
            lock (SaveGate)
            {
                try
                {
                    // No-op when the folder already exists; needed on first run before the write.
                    Directory.CreateDirectory(DataFolder);
                    // Writes the whole file in one call; a failure part-way can leave a truncated
                    // file, which the next Load treats as unreadable.
                    File.WriteAllText(FilePath, JsonSerializer.Serialize(Current, Json));
                }
                catch
                {
                    // tolerable: Branetor works without persistence
                }
            }
        }

        /// <summary>
        /// Deep copy through a JSON round trip, so JsonIgnore members (CalmAppsText,
        /// LaunchCrosshair and the tallies) are not carried over and the copy has no event
        /// subscribers.
        /// </summary>
        public AppSettings Clone() => JsonSerializer.Deserialize<AppSettings>(JsonSerializer.Serialize(this))!;
    }
}
