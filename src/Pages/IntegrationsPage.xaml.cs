/*
 * Code-behind for a settings page covering clip recording, voice clips, break reminders, daily
 * limits, the in-game overlay and which games stay off the Discord status. The constructor fills
 * each combo box from a static choice array under the `_loading` flag. Each SelectionChanged
 * handler then maps the chosen index back into that same array and calls AppSettings.Save, since
 * AppSettings.Current is the state every handler shares. Two key-capture boxes record the clip and
 * overlay hotkeys, and each refuses the other's combination. Download buttons install the
 * recorder, the speech library and the FPS tool, reporting progress through Progress<T> and
 * rebuilding their sections afterwards.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Branetor.Controls;
using Branetor.Services;
using Branetor.Settings;

namespace Branetor.Pages;

public partial class IntegrationsPage : UserControl
{
    /// <summary>
    /// True while FpsSetup_Click awaits the setup. It stops a second setup from starting and makes
    /// RefreshFpsSetup leave the progress text alone.
    /// </summary>
    private bool _settingUpFps;
    /// <summary>
    /// True while the constructor sets ItemsSource and SelectedIndex in code. The SelectionChanged
    /// handlers return early on it, so filling a box doesn't write its first entry back to the
    /// settings and save.
    /// </summary>
    private bool _loading;

    public IntegrationsPage()
    {
        InitializeComponent();
        // Must run after InitializeComponent, because it inserts new rows next to EncoderRow.
        AddPlusClipOptions();
        DataContext = AppSettings.Current;
        _loading = true;
        BreakBox.ItemsSource = BreakReminder.Choices
            .Select(m => m == 0 ? "Off" : "Every " + Playtime.Hours(m)).ToList();
        // IndexOf gives -1 when the saved value isn't in Choices, and Math.Max turns that into
        // index 0. The box then shows the first choice, but nothing is saved until the user picks
        // one.
        BreakBox.SelectedIndex = Math.Max(0, Array.IndexOf(BreakReminder.Choices, AppSettings.Current.BreakReminderMinutes));
        ClipLengthBox.ItemsSource = Clips.LengthChoices.Select(Clips.LengthText).ToList();
        ClipLengthBox.SelectedIndex = Math.Max(0, Array.IndexOf(Clips.LengthChoices, AppSettings.Current.ClipSeconds));
        HotkeyBox.Text = (Hotkey.Parse(AppSettings.Current.ClipHotkey) ?? Hotkey.Default).ToString();
        ClipQualityBox.ItemsSource = Clips.Qualities.Select(q => q.Name).ToList();
        ClipQualityBox.SelectedIndex = Math.Max(0, Array.FindIndex(Clips.Qualities, q => q.Key == AppSettings.Current.ClipQuality));
        // Index 80 asks for the monitor count. Math.Max keeps at least one entry if the call
        // returns 0.
        int screens = Math.Max(1, GetSystemMetrics(80));      // SM_CMONITORS
        ClipMonitorBox.ItemsSource = Enumerable.Range(1, screens)
            .Select(n => n == 1 ? "Main screen" : $"Screen {n}").ToList();
        // Clamps a saved screen index to the last one present. For example, a saved 2 with two
        // screens selects index 1, "Screen 2".
        ClipMonitorBox.SelectedIndex = Math.Min(AppSettings.Current.ClipMonitor, screens - 1);
        // Labels come from whole hours. For example, 60 gives "1 hour a day" and 120 gives "2
        // hours a day".
        LimitBox.ItemsSource = DailyLimit.Choices
            .Select(m => m == 0 ? "Off" : $"{m / 60} hour{(m == 60 ? "" : "s")} a day").ToList();
        LimitBox.SelectedIndex = Math.Max(0, Array.IndexOf(DailyLimit.Choices, AppSettings.Current.DailyLimitMinutes));
        _loading = false;
        // Called after `_loading` is cleared; InitOverlay sets and restores the flag itself.
        InitOverlay();
        // Loaded can fire each time the page re-enters the visual tree, so these lists are rebuilt
        // from current data on every visit.
        Loaded += (_, _) =>
        {
            RefreshHiddenGames();
            RefreshClips();
            RefreshFpsSetup();
        };
        // Runs the rebuild through the page's Dispatcher, so controls are only touched on the UI
        // thread, whichever thread raises Changed.
        RecentGames.Changed += () => Dispatcher.InvokeAsync(RefreshHiddenGames);
        // Without RichPresence configured, the Discord switch is disabled and its options are
        // hidden.
        if (!RichPresence.Configured)
        {
            DiscordToggle.IsEnabled = false;
            DiscordOptions.Visibility = Visibility.Collapsed;
            DiscordNote.Text = "Not set up in this build yet: it needs a Discord application ID (see DiscordAppId in AppInfo.cs).";
        }
    }

    private void BreakBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading || BreakBox.SelectedIndex < 0) return;
        // The index maps straight into Choices because ItemsSource was built from the same array
        // in the same order.
        AppSettings.Current.BreakReminderMinutes = BreakReminder.Choices[BreakBox.SelectedIndex];
        AppSettings.Save();
    }

    /// <summary>
    /// Saves whatever the bound fields have written into AppSettings.Current, once focus leaves
    /// them.
    /// </summary>
    private void Field_LostFocus(object sender, RoutedEventArgs e) => AppSettings.Save();

    private void Clips_Click(object sender, RoutedEventArgs e)
    {
        AppSettings.Save();
        RefreshClips();
    }

    /// <summary>
    /// Saves the toggle state first. A download starts only when the switch was turned on and
    /// SpeechTool isn't installed yet; turning it off, or having the library already, just hides
    /// the note.
    /// </summary>
    private async void VoiceClip_Click(object sender, RoutedEventArgs e)
    {
        AppSettings.Save();
        if (!AppSettings.Current.VoiceClipEnabled || SpeechTool.Installed)
        {
            ShowVoiceNote(null);
            return;
        }
        var toggle = (CheckBox)sender;
        // The toggle stays disabled during the download, so a second click can't start another
        // install.
        toggle.IsEnabled = false;
        try
        {
            // The Progress was created on the UI thread, so each report is posted back to it and
            // can update the note. For example, 42.7 shows as "43%".
            await SpeechTool.InstallAsync(new Progress<double>(p => ShowVoiceNote($"Downloading Microsoft's speech library… {p:0}%")), CancellationToken.None);
            ShowVoiceNote("Ready. Say \"Branetor, clip that\" in game.");
        }
        catch (Exception ex)
        {
            Log.Warn("Speech download failed: " + ex.Message);
            AppSettings.Current.VoiceClipEnabled = false;     // nothing to listen with, say so
            AppSettings.Save();
            // Only a network failure gets the friendly text; any other exception shows its own
            // message.
            ShowVoiceNote(ex is HttpRequestException ? "Couldn't download the speech library. Check your internet and try again." : ex.Message);
        }
        finally
        {
            // Runs on success and on failure, so the toggle never stays disabled.
            toggle.IsEnabled = true;
        }
    }

    /// <summary>
    /// A null or empty text hides the note instead of leaving a blank line.
    /// </summary>
    private void ShowVoiceNote(string? text)
    {
        VoiceClipNote.Text = text ?? "";
        VoiceClipNote.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
    }

    private async void DownloadRecorder_Click(object sender, RoutedEventArgs e)
    {
        RecorderButton.IsEnabled = false;
        // The button text shows the download percentage in place of its label.
        var progress = new Progress<double>(pct => RecorderButtonText.Text = $"{pct:0}%");
        try
        {
            await FfmpegTool.InstallAsync(progress, CancellationToken.None);
            RecorderButtonText.Text = "Checking…";
            var settings = AppSettings.Current;
            // Once installed, the encoder is probed with the new executable. The result goes into
            // ClipEncoder, which RefreshClips then describes.
            settings.ClipEncoder = await ClipEncoders.DetectAsync(FfmpegTool.ExePath, CancellationToken.None);
            AppSettings.Save();
        }
        catch (Exception ex)
        {
            Log.Warn("Recorder download failed: " + ex.Message);
            // This message stays, because the RefreshClips in finally changes RecorderSetup's
            // visibility and EncoderRow, not RecorderRow.
            RecorderRow.Description = $"Download failed: {ex.Message}";
        }
        finally
        {
            // Resets the button on every outcome. RefreshClips hides the whole setup section once
            // FfmpegTool reports installed.
            RecorderButtonText.Text = "Download";
            RecorderButton.IsEnabled = true;
            RefreshClips();
        }
    }

    private async void DetectEncoder_Click(object sender, RoutedEventArgs e)
    {
        // There is nothing to probe until the recorder exists.
        if (!FfmpegTool.Installed) return;
        EncoderRow.Description = "Checking…";
        try
        {
            var settings = AppSettings.Current;
            settings.ClipEncoder = await ClipEncoders.DetectAsync(FfmpegTool.ExePath, CancellationToken.None);
            AppSettings.Save();
        }
        catch (Exception ex)
        {
            // A failure is only logged. The RefreshClips below replaces "Checking…" with the
            // description of the encoder already saved.
            Log.Warn("Encoder detection failed: " + ex.Message);
        }
        RefreshClips();
    }

    private void ClipQuality_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading || ClipQualityBox.SelectedIndex < 0) return;
        AppSettings.Current.ClipQuality = Clips.Qualities[ClipQualityBox.SelectedIndex].Key;
        AppSettings.Save();
    }

    private void ClipMonitor_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading || ClipMonitorBox.SelectedIndex < 0) return;
        AppSettings.Current.ClipMonitor = ClipMonitorBox.SelectedIndex;
        AppSettings.Save();
    }

    /// <summary>
    /// The box shows a prompt while it waits for a combination.
    /// </summary>
    private void HotkeyBox_GotFocus(object sender, KeyboardFocusChangedEventArgs e) => HotkeyBox.Text = "Press keys…";

    /// <summary>
    /// Restores the saved key, falling back to Hotkey.Default when the stored string doesn't parse.
    /// </summary>
    private void HotkeyBox_LostFocus(object sender, KeyboardFocusChangedEventArgs e) =>
        HotkeyBox.Text = (Hotkey.Parse(AppSettings.Current.ClipHotkey) ?? Hotkey.Default).ToString();

    private void HotkeyBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Marks every key handled, so nothing is typed into the box and no other shortcut fires
        // while capturing.
        e.Handled = true;
        // Alt combinations arrive as Key.System, with the real key in SystemKey.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        if (key is Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt or Key.LeftShift
            or Key.RightShift or Key.LWin or Key.RWin)
            return;                                           // still waiting for the rest of the combo
        // Backspace resets the clip key to Hotkey.Default.
        if (key == Key.Back)
        {
            SaveHotkey(Hotkey.Default);
            return;
        }
        // Escape alone cancels capture; Escape with a modifier is treated as a combination.
        if (key == Key.Escape && Keyboard.Modifiers == ModifierKeys.None)
        {
            Keyboard.ClearFocus();
            return;
        }
        var mods = HotkeyMods.None;
        var pressed = Keyboard.Modifiers;
        if (pressed.HasFlag(ModifierKeys.Alt)) mods |= HotkeyMods.Alt;
        if (pressed.HasFlag(ModifierKeys.Control)) mods |= HotkeyMods.Ctrl;
        if (pressed.HasFlag(ModifierKeys.Shift)) mods |= HotkeyMods.Shift;
        if (pressed.HasFlag(ModifierKeys.Windows)) mods |= HotkeyMods.Win;
        // Number-row keys become digits; for example, Key.D7 becomes "7". Three keys get
        // friendlier names, and the rest use the enum name.
        string name = key switch
        {
            >= Key.D0 and <= Key.D9 => ((int)key - (int)Key.D0).ToString(),
            Key.Snapshot => "PrintScreen",
            Key.Prior => "PageUp",
            Key.Next => "PageDown",
            _ => key.ToString(),
        };
        // The key is written out and parsed back, and a null result means Hotkey.Parse won't
        // accept the combination.
        var candidate = Hotkey.Parse(new Hotkey(mods, name).ToString());
        if (candidate is null)
        {
            var rejected = new Hotkey(mods, name);
            // Shows Hotkey.Problem's specific reason when it gives one, else a generic hint.
            ShowHotkeyNote(Hotkey.Problem(rejected) ?? name + " can't be used as a clip key. Try a letter, number or F-key.");
            return;
        }
        // The overlay's key is refused here as the overlay refuses the clip key, so one press
        // cannot trigger both.
        if (candidate == OverlayKey())
        {
            ShowHotkeyNote(candidate + " already shows the overlay. Try another combination.");
            return;
        }
        SaveHotkey(candidate);
    }

    /// <summary>
    /// The setting holds the hotkey's string form. The note says it applies from the next game
    /// launch.
    /// </summary>
    private void SaveHotkey(Hotkey hotkey)
    {
        AppSettings.Current.ClipHotkey = hotkey.ToString();
        AppSettings.Save();
        HotkeyBox.Text = hotkey.ToString();
        ShowHotkeyNote($"Saved. {hotkey} saves a clip next time you launch a game.");
        // Clearing focus fires HotkeyBox_LostFocus, which re-reads the value just saved.
        Keyboard.ClearFocus();
    }

    private void ShowHotkeyNote(string text)
    {
        HotkeyNote.Text = text;
        HotkeyNote.Visibility = Visibility.Visible;
    }

    private void ClipLength_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading || ClipLengthBox.SelectedIndex < 0) return;
        AppSettings.Current.ClipSeconds = Clips.LengthChoices[ClipLengthBox.SelectedIndex];
        AppSettings.Save();
    }

    private void OpenClips_Click(object sender, RoutedEventArgs e) => HomePage.OpenFolder(Clips.Folder);

    /// <summary>
    /// Rebuilds the whole clips section from current state: recorder setup visibility, the encoder
    /// description and the list of recent clips.
    /// </summary>
    private void RefreshClips()
    {
        RecorderSetup.Visibility = FfmpegTool.Installed ? Visibility.Collapsed : Visibility.Visible;
        // An encoder of "libx264" is the CPU fallback; any other value is described as
        // graphics-card encoding.
        EncoderRow.Description = !FfmpegTool.Installed ? "Picked after the recorder is downloaded."
            : ClipEncoders.NameOf(AppSettings.Current.ClipEncoder)
              + (AppSettings.Current.ClipEncoder == "libx264" ? ": no graphics-card encoder found, so clips use the CPU (heavier)." : ": encoding on your graphics card.");
        ClipList.Children.Clear();
        // At most five clips are listed; with none, the empty placeholder shows.
        var recent = Clips.Recent(5);
        ClipEmpty.Visibility = recent.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        foreach (var file in recent)
        {
            var row = new Grid { Margin = new Thickness(0, 6, 0, 0) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            var title = new TextBlock
            {
                Text = Path.GetFileNameWithoutExtension(file.Name), FontSize = 13, TextTrimming = TextTrimming.CharacterEllipsis,
            };
            title.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
            text.Children.Add(title);
            text.Children.Add(new TextBlock
                { Text = $"{HomePage.Ago(file.CreationTime)} · {Cleaner.FormatSize(file.Length)}", Style = (Style)FindResource("MutedText") });
            row.Children.Add(text);
            var buttons = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            // Copied into a per-iteration local, so each row's handlers use their own file.
            string path = file.FullName;
            var play = new Button { Content = "Play", Style = (Style)FindResource("GhostButton"),
                Padding = new Thickness(12, 6, 12, 6), Margin = new Thickness(0, 0, 6, 0) };
            // UseShellExecute opens the file with whatever app the system associates with it.
            play.Click += (_, _) =>
            {
                // A clip deleted or moved since the list was built can't open; the list is built
                // again without it.
                try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); }
                catch (Exception ex) { Log.Warn("Couldn't play clip: " + ex.Message); RefreshClips(); }
            };
            var copy = new Button { Content = "Copy", Style = (Style)FindResource("PrimaryButton"),
                Padding = new Thickness(14, 6, 14, 6), ToolTip = "Copies the video file: paste it into Discord with Ctrl+V" };
            copy.Click += (_, _) =>
            {
                try
                {
                    // SetFileDropList puts the file itself on the clipboard, not its path as text,
                    // so it can be pasted as an attachment.
                    var files = new System.Collections.Specialized.StringCollection { path };
                    System.Windows.Clipboard.SetFileDropList(files);
                    // The label stays "Copied!" until the list is rebuilt; any exception shows
                    // "Try again" instead.
                    copy.Content = "Copied!";
                }
                catch { copy.Content = "Try again"; }
            };
            var trim = new Button { Content = "Trim", Style = (Style)FindResource("GhostButton"),
                Padding = new Thickness(12, 6, 12, 6), Margin = new Thickness(0, 0, 6, 0), ToolTip = "Cut it down to the good part, and shrink it to fit Discord" };
            trim.Click += (_, _) =>
            {
                // ShowDialog blocks until the trim window closes. The list is then rebuilt, so any
                // file the window wrote or changed shows up.
                var window = new ClipTrimWindow(path) { Owner = System.Windows.Window.GetWindow(this) };
                window.ShowDialog();
                RefreshClips();
            };
            // Buttons sit left to right as Play, Trim, Copy, in the auto-width second column.
            buttons.Children.Add(play);
            buttons.Children.Add(trim);
            buttons.Children.Add(copy);
            Grid.SetColumn(buttons, 1);
            row.Children.Add(buttons);
            ClipList.Children.Add(row);
        }
    }

    private void LimitBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading || LimitBox.SelectedIndex < 0) return;
        AppSettings.Current.DailyLimitMinutes = DailyLimit.Choices[LimitBox.SelectedIndex];
        AppSettings.Save();
    }

    private void RefreshHiddenGames()
    {
        var settings = AppSettings.Current;
        // Up to twelve games from the home list are offered as chips.
        var games = Favorites.HomeList(12).Select(g => g.Game).ToList();
        HiddenGames.Children.Clear();
        HiddenGamesEmpty.Visibility = games.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        foreach (var game in games)
        {
            var chip = new CheckBox
            {
                Content = game.Name,
                IsChecked = settings.DiscordHiddenGames.Contains(game.UniverseId),
                Margin = new Thickness(0, 0, 8, 8),
                Style = (Style)FindResource("ChipToggle"),
            };
            chip.Click += (_, _) =>
            {
                // The id is removed first and added back only when checked, so repeated clicks
                // never leave it in twice.
                settings.DiscordHiddenGames.Remove(game.UniverseId);
                if (chip.IsChecked == true) settings.DiscordHiddenGames.Add(game.UniverseId);
                AppSettings.Save();
            };
            HiddenGames.Children.Add(chip);
        }
    }

    /// <summary>
    /// Builds the 120 FPS switch and the gallery button in code and places them under EncoderRow.
    /// The rows show even without Plus, but clicking them then shows an upsell.
    /// </summary>
    private void AddPlusClipOptions()
    {
        var fps120 = new CheckBox
        {
            Style = (Style)FindResource("ToggleSwitch"),
            IsChecked = AppSettings.Current.Clip120Fps && Plus.Active,
        };
        fps120.Click += (_, _) =>
        {
            // Without Plus, the click is undone and the stored Clip120Fps setting is left
            // untouched.
            if (!Plus.Active)
            {
                fps120.IsChecked = false;
                PlusUi.ShowUpsell(this, "120 FPS clips are part of Branetor Plus.");
                return;
            }
            AppSettings.Current.Clip120Fps = fps120.IsChecked == true;
            AppSettings.Save();
        };
        var fpsRow = new SettingRow
        {
            Title = Plus.Active ? "120 FPS clips" : "120 FPS clips (Plus)",
            Description = "The smoothest clips, for fast games. Uses more of your graphics card. Takes over from the 60 FPS switch above.",
            Content = fps120,
        };
        var gallery = new Button
        {
            Style = (Style)FindResource("GhostButton"),
            Content = Plus.Active ? "Open gallery" : "Open gallery (Plus)",
        };
        gallery.Click += (_, _) =>
        {
            if (!Plus.Active)
            {
                PlusUi.ShowUpsell(this, "The clip gallery is part of Branetor Plus.");
                return;
            }
            new ClipGalleryWindow { Owner = System.Windows.Window.GetWindow(this) }.Show();
        };
        var galleryRow = new SettingRow
        {
            Title = "Clip gallery",
            Description = "Your clips with thumbnails, sorted by game.",
            Content = gallery,
        };
        // All four calls insert at the same offset after EncoderRow, so later calls land above
        // earlier ones. Read bottom-up, the result is divider, 120 FPS row, divider, gallery row.
        PlusUi.InsertAfter(EncoderRow, galleryRow, 1);
        PlusUi.InsertAfter(EncoderRow, new Border { Style = (Style)FindResource("Divider") }, 1);
        PlusUi.InsertAfter(EncoderRow, fpsRow, 1);
        PlusUi.InsertAfter(EncoderRow, new Border { Style = (Style)FindResource("Divider") }, 1);
    }

    /// <summary>
    /// Key is the value stored in OverlayCorner and Name is the text shown. The box indexes follow
    /// this array's order.
    /// </summary>
    private static readonly (string Key, string Name)[] Corners =
    {
        ("TopLeft", "Top left"), ("TopRight", "Top right"),
        ("BottomLeft", "Bottom left"), ("BottomRight", "Bottom right"),
    };

    /// <summary>
    /// Used when no overlay key is saved or the saved one doesn't parse.
    /// </summary>
    private static readonly Hotkey DefaultOverlayKey = new Hotkey(HotkeyMods.Alt, "O");

    private void InitOverlay()
    {
        // Saves and restores `_loading` rather than clearing it, so this works during constructor
        // setup or on its own.
        bool wasLoading = _loading;
        _loading = true;
        OverlayCornerBox.ItemsSource = Corners.Select(c => c.Name).ToList();
        OverlayCornerBox.SelectedIndex = Math.Max(0, Array.FindIndex(Corners, c => c.Key == AppSettings.Current.OverlayCorner));
        OverlayKeyBox.Text = OverlayKey().ToString();
        _loading = wasLoading;
    }

    private static Hotkey OverlayKey() => Hotkey.Parse(AppSettings.Current.OverlayHotkey) ?? DefaultOverlayKey;

    private void OverlayCorner_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading || OverlayCornerBox.SelectedIndex < 0) return;
        AppSettings.Current.OverlayCorner = Corners[OverlayCornerBox.SelectedIndex].Key;
        AppSettings.Save();
    }

    /// <summary>
    /// Maps FpsTool.Status to the button text, the button's enabled state and the note.
    /// </summary>
    private void RefreshFpsSetup()
    {
        if (_settingUpFps) return;            // keep the setup progress on screen
        switch (FpsTool.Status)
        {
            case FpsTool.State.NeedsSignOut:
                FpsSetupText.Text = "Almost there";
                FpsSetupButton.IsEnabled = false;
                ShowFpsNote("Sign out of Windows and back in (or restart) once to finish. Until then the overlay shows ping only.");
                break;
            case FpsTool.State.Ready:
                FpsSetupText.Text = "Ready";
                FpsSetupButton.IsEnabled = false;
                ShowFpsNote(null);
                break;
            // Any state other than the two above leaves the button enabled for a new setup.
            default:
                FpsSetupText.Text = "Set up FPS";
                FpsSetupButton.IsEnabled = true;
                ShowFpsNote(null);
                break;
        }
    }

    private void ShowFpsNote(string? text)
    {
        FpsSetupNote.Text = text ?? "";
        FpsSetupNote.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
    }

    private async void FpsSetup_Click(object sender, RoutedEventArgs e)
    {
        // A second click while setup is awaiting does nothing.
        if (_settingUpFps) return;
        _settingUpFps = true;
        FpsSetupButton.IsEnabled = false;
        try
        {
            // Each status string from the setup replaces the button text.
            await FpsTool.SetUpAsync(new Progress<string>(text => FpsSetupText.Text = text), CancellationToken.None);
            // The flag is cleared before RefreshFpsSetup, which would otherwise return early and
            // leave the progress text.
            _settingUpFps = false;
            RefreshFpsSetup();
        }
        catch (Exception ex)
        {
            Log.Warn("FPS setup failed: " + ex.Message);
            _settingUpFps = false;
            RefreshFpsSetup();
            // Set after RefreshFpsSetup, because that call clears the note for every state except
            // NeedsSignOut.
            ShowFpsNote(ex is HttpRequestException ? "Couldn't download PresentMon. Check your internet and try again." : ex.Message);
        }
    }

    private void OverlayKeyBox_GotFocus(object sender, KeyboardFocusChangedEventArgs e) =>
        OverlayKeyBox.Text = "Press keys…";

    private void OverlayKeyBox_LostFocus(object sender, KeyboardFocusChangedEventArgs e) =>
        OverlayKeyBox.Text = OverlayKey().ToString();

    /// <summary>
    /// Captures the overlay key the same way HotkeyBox_PreviewKeyDown does. Here problems are shown
    /// in the box itself rather than in a note.
    /// </summary>
    private void OverlayKeyBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        e.Handled = true;
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        if (key is Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt or Key.LeftShift
            or Key.RightShift or Key.LWin or Key.RWin)
            return;
        if (key == Key.Back)
        {
            SaveOverlayKey(DefaultOverlayKey);
            return;
        }
        if (key == Key.Escape && Keyboard.Modifiers == ModifierKeys.None)
        {
            Keyboard.ClearFocus();
            return;
        }
        var mods = HotkeyMods.None;
        var pressed = Keyboard.Modifiers;
        if (pressed.HasFlag(ModifierKeys.Alt)) mods |= HotkeyMods.Alt;
        if (pressed.HasFlag(ModifierKeys.Control)) mods |= HotkeyMods.Ctrl;
        if (pressed.HasFlag(ModifierKeys.Shift)) mods |= HotkeyMods.Shift;
        if (pressed.HasFlag(ModifierKeys.Windows)) mods |= HotkeyMods.Win;
        string name = key switch
        {
            >= Key.D0 and <= Key.D9 => ((int)key - (int)Key.D0).ToString(),
            Key.Snapshot => "PrintScreen",
            Key.Prior => "PageUp",
            Key.Next => "PageDown",
            _ => key.ToString(),
        };
        var candidate = Hotkey.Parse(new Hotkey(mods, name).ToString());
        if (candidate is null)
        {
            // The message stays until focus leaves, when OverlayKeyBox_LostFocus shows the saved
            // key again.
            OverlayKeyBox.Text = "Try another…";
            return;
        }
        // Refuses the clip key, mirroring the clip box's check, so one press can't do both.
        if (candidate == Hotkey.Parse(AppSettings.Current.ClipHotkey))
        {
            OverlayKeyBox.Text = "That's the clip key";
            return;
        }
        SaveOverlayKey(candidate);
    }

    private void SaveOverlayKey(Hotkey hotkey)
    {
        AppSettings.Current.OverlayHotkey = hotkey.ToString();
        AppSettings.Save();
        OverlayKeyBox.Text = hotkey.ToString();
        Keyboard.ClearFocus();
    }

    /// <summary>
    /// Native call from user32, used only to count monitors for the screen list.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int index);
}
