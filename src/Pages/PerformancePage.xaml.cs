/*
 * Drives the performance settings page, where every control reads and writes the shared
 * AppSettings.Current, and each change is saved and, where it affects the look, followed by a
 * theme re-apply. The Roblox graphics and FPS dropdowns are filled from option lists built here,
 * and presets, Auto-Tune results and pasted config codes all write settings first and then go
 * through RefreshFpsOptions so the FPS dropdown can show the new value. Per-game profiles and
 * suggestions are rebuilt from GameProfiles, RecentGames and SessionHistory whenever the page
 * loads or those stores raise Changed. The storage section measures Roblox's disk use, clears
 * categories on request and measures again after each clear or repair.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Branetor.Services;
using Branetor.Settings;
using Branetor.Theming;
using Microsoft.Win32;

namespace Branetor.Pages;

public partial class PerformancePage : UserControl
{
    /// <summary>The dropdown's "no limit" entry.</summary>
    public const int Uncapped = 9999;
    /// <summary>The caps the dropdown always offers.</summary>
    private static readonly int[] StandardCaps = [30, 60, 75, 120, 144, 165, 240, 360];
    /// <summary>
    /// Values follow the settings' meaning: -1 leaves the game's quality alone, 0 is automatic, and
    /// 1 to 10 are fixed levels, with only the two ends getting an extra label.
    /// </summary>
    private static readonly Option[] QualityOptions =
        [new("Don't change", -1), new("Automatic", 0), .. Enumerable.Range(1, 10).Select(i => new Option(i == 1 ? "1 (fastest)" : i == 10 ? "10 (best looking)" : i.ToString(), i))];

    /// <summary>
    /// The standard caps plus the current one, between "Don't change" and "Uncapped".
    /// The options are built from the data instead of being a list to maintain.
    /// </summary>
    private static Option[] BuildFpsOptions(int current) =>
    [
        new("Don't change", 0),
        .. StandardCaps.Append(current).Where(fps => fps > 0 && fps < Uncapped).Distinct().Order()
            .Select(fps => new Option($"{fps} FPS", fps)),
        new("Uncapped", Uncapped),
    ];

    public PerformancePage()
    {
        InitializeComponent();
        // Items are set before DataContext, so the bound selected values can be matched against
        // existing options when the binding first resolves.
        QualityBox.ItemsSource = QualityOptions;
        FpsBox.ItemsSource = BuildFpsOptions(AppSettings.Current.RobloxFpsCap);
        DataContext = AppSettings.Current;
        // Profiles and storage are filled on Loaded rather than in the constructor. The storage
        // task is started without being awaited, so measuring doesn't hold up the page.
        Loaded += (_, _) => { RefreshProfiles(); RefreshStorageAsync(); };
        // The handler goes through Dispatcher.InvokeAsync, so the rebuild runs on the UI thread
        // whichever thread raised Changed.
        GameProfiles.Changed += () => Dispatcher.InvokeAsync(RefreshProfiles);
        RecentGames.Changed += () => Dispatcher.InvokeAsync(RefreshProfiles);
    }

    /// <summary>Rebuilds the cap list so the current cap is in it, then re-reads the selection.</summary>
    private void RefreshFpsOptions()
    {
        // A new list is needed whenever the cap changes from outside the dropdown. A value such as
        // 100 would otherwise have no matching item, and the combo would show nothing.
        FpsBox.ItemsSource = BuildFpsOptions(AppSettings.Current.RobloxFpsCap);
        // Replacing ItemsSource can leave the selection empty, so the SelectedValue binding is
        // pushed to the control again from the setting.
        FpsBox.GetBindingExpression(Selector.SelectedValueProperty)?.UpdateTarget();
    }

    private void Dropdown_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Selection also changes while the page is being set up and bound; the IsLoaded check
        // keeps those changes from triggering a save.
        if (IsLoaded) AppSettings.Save();
    }

    private void Lightweight_Click(object sender, RoutedEventArgs e)
    {
        // Re-applying the current theme makes the lightweight setting take effect without
        // switching themes.
        ThemeManager.Apply(ThemeManager.Current);
    }

    private void CalmApps_LostFocus(object sender, RoutedEventArgs e)
    {
        // Saving on focus loss, rather than on every keystroke, writes the edited field once the
        // user leaves it.
        AppSettings.Save();
    }

    // ---------- Auto-Tune ----------

    private sealed record Option(string Label, int Value) { public override string ToString() => Label; }

    /// <summary>The last scan. Held so "Apply" writes the same plan that was shown on screen.</summary>
    private TuneResult? _tune;

    /// <summary>
    /// async void as an event handler; every exception is caught below, so none escapes to the
    /// dispatcher.
    /// </summary>
    private async void Scan_Click(object sender, RoutedEventArgs e)
    {
        ScanButton.IsEnabled = false;
        ScanButtonText.Text = "Scanning…";
        try
        {
            // Hardware detection runs on the thread pool, and the continuation returns to the UI
            // thread, which is why the controls can be set directly afterwards.
            var hardware = await Task.Run(HardwareInfo.Detect);
            // _tune is only replaced when detection succeeds. If the scan fails, an earlier result
            // is kept.
            _tune = AutoTune.Recommend(hardware);
            Log.Info($"Auto-Tune scan: {hardware.Summary} → {_tune.Tier}");

            HardwareText.Text = hardware.Summary;
            TierText.Text = $"{_tune.Tier} PC";
            TierDescription.Text = _tune.TierDescription;
            TuneSteps.ItemsSource = _tune.Steps;
            TuneTip.Text = _tune.Tip ?? "";
            // The tip box is hidden when the recommendation has no tip, instead of showing an
            // empty line.
            TuneTip.Visibility = _tune.Tip == null ? Visibility.Collapsed : Visibility.Visible;
            TuneResults.Visibility = Visibility.Visible;
            TuneSubtitle.Text = "Here's what Branetor recommends for your hardware.";
        }
        catch (Exception ex)
        {
            Log.Error("Auto-Tune scan failed", ex);
            TuneSubtitle.Text = "The scan didn't finish: " + ex.Message;
        }
        finally
        {
            // The finally block re-enables the button whether the scan succeeded or failed, so a
            // failed scan can be retried.
            ScanButtonText.Text = "Scan again";
            ScanButton.IsEnabled = true;
        }
    }

    private void ApplyTune_Click(object sender, RoutedEventArgs e)
    {
        // Nothing to apply until a scan has completed.
        if (_tune == null) return;
        var s = AppSettings.Current;
        // Each recommended step changes the settings itself, and the save only happens after all
        // of them have run.
        foreach (var step in _tune.Steps) step.Apply(s);
        RefreshFpsOptions();          // a pick outside the cap list must exist before the combo shows it
        AppSettings.Save();
        ThemeManager.Apply(ThemeManager.Current);     // reflect lightweight mode immediately

        // The results panel is hidden once applied, so the same plan isn't applied twice by
        // accident.
        TuneResults.Visibility = Visibility.Collapsed;
        TuneSubtitle.Text = $"Tuned for your {_tune.Tier.ToLowerInvariant()} PC. It all applies next time you play.";
    }

    private void DismissTune_Click(object sender, RoutedEventArgs e)
    {
        TuneResults.Visibility = Visibility.Collapsed;
        TuneSubtitle.Text = "Scans your CPU, RAM, graphics card and display, then picks the right settings and tells you why.";
    }

    // ---------- Presets ----------

    private void PotatoPreset_Click(object sender, RoutedEventArgs e)
    {
        // Sets the lowest graphics level, a 60 FPS cap, every visual reduction, the system boosts,
        // cleanup on launch and the lightweight launcher.
        var s = AppSettings.Current;
        s.RobloxGraphicsQuality = 1;
        s.RobloxFpsCap = 60;
        s.ReducedMotion = true;
        s.NoTextures = true;
        s.GreySky = true;
        SetSystemBoosts(s, on: true);
        s.ClearCacheOnLaunch = true;
        s.ClearLogsOnLaunch = true;
        s.RemoveOldVersions = true;
        s.LightweightLauncher = true;
        s.CalmBackgroundApps = true;
        s.DisableTransparency = true;
        Applied("Potato PC preset on. Lowest graphics, everything that helps switched on.");
    }

    private void MaxFpsPreset_Click(object sender, RoutedEventArgs e)
    {
        var s = AppSettings.Current;
        // Level 1 graphics with no cap. Texture, sky and motion reductions are turned off, and the
        // cleanup and launcher flags keep whatever values they already had.
        s.RobloxGraphicsQuality = 1;
        s.RobloxFpsCap = Uncapped;
        s.ReducedMotion = false;
        s.NoTextures = false;
        s.GreySky = false;
        SetSystemBoosts(s, on: true);
        s.CalmBackgroundApps = true;
        s.RemoveOldVersions = true;
        Applied("Max FPS preset on. Graphics level 1, uncapped FPS and every Windows boost.");
    }

    private void ResetPreset_Click(object sender, RoutedEventArgs e)
    {
        var s = AppSettings.Current;
        // -1 and 0 are the "Don't change" values of the two dropdowns. This preset also releases
        // LockRobloxSettings, which the other presets don't touch.
        s.RobloxGraphicsQuality = -1;
        s.RobloxFpsCap = 0;
        s.ReducedMotion = false;
        s.LockRobloxSettings = false;
        s.NoTextures = false;
        s.GreySky = false;
        SetSystemBoosts(s, on: false);
        s.ClearCacheOnLaunch = false;
        s.ClearLogsOnLaunch = false;
        s.LightweightLauncher = false;
        s.CalmBackgroundApps = false;
        s.DisableTransparency = false;
        Applied("All boosts off. They're undone on your next launch.");
    }

    /// <summary>
    /// The seven Windows-level switches that the three presets always toggle as a group.
    /// </summary>
    private static void SetSystemBoosts(AppSettings s, bool on)
    {
        s.NoPowerThrottling = on;
        s.MaxPowerPlan = on;
        s.EnableGameMode = on;
        s.DisableGameDvr = on;
        s.HighProcessPriority = on;
        s.UseHighPerformanceGpu = on;
        s.DisableFullscreenOptimizations = on;
    }

    /// <summary>Presets move the dropdowns too, so make sure they carry the new values.</summary>
    private void Applied(string message)
    {
        // The refresh comes before the save and theme re-apply, so the dropdown has an item for
        // the new cap before anything else reads it.
        RefreshFpsOptions();
        AppSettings.Save();
        ThemeManager.Apply(ThemeManager.Current);
        PresetNote.Text = message;
        PresetNote.Visibility = Visibility.Visible;
    }

    // ---------- Per-game profiles ----------

    private void RefreshProfiles()
    {
        // Profiles and recent games are reloaded from their stores each time, not cached on the
        // page.
        var profiles = GameProfiles.Load();
        var recent = RecentGames.Load();
        ProfileGameBox.ItemsSource = recent;
        // Picks the first recent game only when nothing is selected, so a refresh keeps the user's
        // current choice.
        if (ProfileGameBox.SelectedIndex < 0 && recent.Count > 0) ProfileGameBox.SelectedIndex = 0;
        // With no recent games there is nothing to attach a profile to, so the picker and save
        // button are disabled and the empty note is shown instead.
        ProfileGameBox.IsEnabled = SaveProfileButton.IsEnabled = recent.Count > 0;
        ProfileEmptyNote.Visibility = recent.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        RefreshSuggestions(profiles, recent);

        // The whole list is rebuilt, so each profile gets a fresh row whose buttons capture that
        // profile.
        ProfileList.Children.Clear();
        foreach (var profile in profiles)
        {
            // A profile without mods shows only its settings description.
            var mods = profile.Mods;
            var name = new TextBlock { Text = profile.Name, FontSize = 13.5, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis };
            name.SetResourceReference(ForegroundProperty, "TextBrush");
            var detail = new TextBlock
            {
                Text = profile.Settings.Describe() + (mods != null ? " · Mods: " + mods.Describe() : ""),
                Style = (Style)FindResource("MutedText"),
            };

            // The name owns the strip's left edge and takes whatever width is left, so a long name ellipses against the
            // buttons instead of pushing them clear off the card's right edge.
            var info = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            info.Children.Add(name);
            info.Children.Add(detail);

            var update = new Button { Content = "Update", Style = (Style)FindResource("GhostButton"),
                                          ToolTip = "Replace this profile with the settings on this page" };
            // Overwrites the existing profile in place with snapshots of the current settings and
            // mods, then saves it.
            update.Click += (_, _) => { profile.Settings = PerformanceSnapshot.Capture(AppSettings.Current); profile.Mods = ModSnapshot.Capture(AppSettings.Current); GameProfiles.Save(profile); };
            var remove = new Button { Content = "Remove", Style = (Style)FindResource("GhostButton"), Margin = new Thickness(8, 0, 0, 0) };
            // Removal is by UniverseId, so it targets the game rather than this row object.
            remove.Click += (_, _) => GameProfiles.Remove(profile.UniverseId);

            var actions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0) };
            actions.Children.Add(update);
            actions.Children.Add(remove);

            // The left cell fills what the buttons leave free.
            var row = new DockPanel { Margin = new Thickness(0, 10, 0, 0) };
            // The dock must be set before the children are added: the last child, info, fills the
            // space the actions panel leaves.
            DockPanel.SetDock(actions, Dock.Right);
            row.Children.Add(actions);
            row.Children.Add(info);
            // A divider is added before every row, including the first.
            ProfileList.Children.Add(new Border { Style = (Style)FindResource("Divider"), Margin = new Thickness(0, 10, 0, 0) });
            ProfileList.Children.Add(row);
        }
    }

    private void SaveProfile_Click(object sender, RoutedEventArgs e)
    {
        // No selection, or a selection that isn't a RecentGame, saves nothing.
        if (ProfileGameBox.SelectedItem is not RecentGame game) return;
        GameProfiles.Save(new GameProfile
        {
            UniverseId = game.UniverseId,
            PlaceId = game.PlaceId,
            Name = game.Name,
            Settings = PerformanceSnapshot.Capture(AppSettings.Current),
            Mods = ModSnapshot.Capture(AppSettings.Current),     // each game can load its own mods, FPS cap and all
        });
    }

    /// <summary>Up to three suggested profiles for games that have none yet.</summary>
    private void RefreshSuggestions(List<GameProfile> profiles, List<RecentGame> games)
    {
        SuggestionList.Children.Clear();
        var settings = AppSettings.Current;
        // The advisor receives session history, existing profiles, recent games and settings; at
        // most the first three of its suggestions are shown.
        foreach (var suggestion in ProfileAdvisor.Suggest(SessionHistory.Load(), profiles, games, settings).Take(3))
        {
            var name = new TextBlock { Text = "Suggestion for " + suggestion.Name, FontSize = 13, FontWeight = FontWeights.SemiBold };
            name.SetResourceReference(ForegroundProperty, "TextBrush");
            var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            text.Children.Add(name);
            text.Children.Add(new TextBlock { Text = suggestion.Reason, Style = (Style)FindResource("MutedText") });

            var create = new Button { Content = "Create profile", Style = (Style)FindResource("PrimaryButton"), Padding = new Thickness(14, 6, 14, 6) };
            // The suggested settings come from the advisor, but the mods are captured from the
            // settings object read when the list was built.
            create.Click += (_, _) => GameProfiles.Save(new GameProfile
            {
                UniverseId = suggestion.UniverseId,
                PlaceId = suggestion.PlaceId,
                Name = suggestion.Name,
                Settings = suggestion.Settings,
                Mods = ModSnapshot.Capture(settings),
            });
            var dismiss = new Button { Content = "No thanks", Style = (Style)FindResource("GhostButton"), Padding = new Thickness(12, 6, 12, 6), Margin = new Thickness(0, 0, 8, 0) };
            // The dismissal is recorded under the game's UniverseId and saved, then the whole
            // profiles section is rebuilt.
            dismiss.Click += (_, _) => { settings.DismissedSuggestions.Add(suggestion.UniverseId); AppSettings.Save(); RefreshProfiles(); };

            var actions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0) };
            actions.Children.Add(dismiss);
            actions.Children.Add(create);

            // The text takes whatever width is left instead of dividing it equally with the actions, so nothing is
            // stretched to its column.
            var layout = new DockPanel();
            // Same docking rule as the profile rows: the actions go to the right and the text
            // fills the rest.
            DockPanel.SetDock(actions, Dock.Right);
            layout.Children.Add(actions);
            layout.Children.Add(text);

            var card = new Border { CornerRadius = new CornerRadius(14), Padding = new Thickness(14, 12, 14, 12), Margin = new Thickness(0, 10, 0, 0), Child = layout };
            card.SetResourceReference(BackgroundProperty, "AccentSoftBrush");
            SuggestionList.Children.Add(card);
        }
    }

    // ---------- Config codes ----------

    private async void CopyCode_Click(object sender, RoutedEventArgs e)
    {
        // The code encodes only the performance snapshot; mods aren't included in it.
        var code = PresetCode.Encode(PerformanceSnapshot.Capture(AppSettings.Current));
        var copied = true;
        // If the clipboard throws, the code is put in the box instead, so the user can still copy
        // it by hand.
        try { Clipboard.SetText(code); } catch { CodeBox.Text = code; copied = false; }       // clipboard can be busy or unavailable
        CodeNote.Text = (copied ? "Copied: " : "The clipboard is busy, so the code is in the box: ") + code;
        CodeNote.Visibility = Visibility.Visible;
        CopyCodeText.Text = copied ? "Copied!" : "Copy my code";
        // After 1.8 seconds the button label returns to its normal text; the note stays visible.
        await Task.Delay(1800);
        CopyCodeText.Text = "Copy my code";
    }

    private void ApplyCode_Click(object sender, RoutedEventArgs e)
    {
        // The note is shown before decoding so a format error is visible as soon as it is written.
        CodeNote.Visibility = Visibility.Visible;
        try
        {
            // Decode reports bad input as a FormatException, whose message is shown as it is;
            // other exceptions aren't caught here.
            var snapshot = PresetCode.Decode(CodeBox.Text);
            snapshot.ApplyTo(AppSettings.Current);
            // Applied refreshes the FPS list, saves and shows the preset note; the code note is
            // then set with the decoded details.
            Applied("Code applied.");
            CodeNote.Text = "Applied: " + snapshot.Describe();
            // The box is cleared only on success, so bad input stays there to be corrected.
            CodeBox.Clear();
        }
        catch (FormatException ex) { CodeNote.Text = ex.Message; }
    }

    // ---------- Storage & cleaner ----------

    private bool _measuring, _measureAgain;

    private async Task RefreshStorageAsync()
    {
        // A second call while one is still measuring returns at once, so a clear and a repair
        // finishing together don't both rebuild StorageList. The running one then measures once
        // more, so what the skipped call cleared still shows.
        if (_measuring) { _measureAgain = true; return; }
        // The flag is cleared in finally, so a failed scan doesn't block later ones.
        _measuring = true;
        try
        {
            var items = await Storage.MeasureAsync();
            var total = items.Sum(i => i.Bytes);
            // Only categories that Storage allows to be cleared count towards the reclaimable
            // total and the Clear all button.
            var reclaimable = items.Where(i => Storage.CanClear(i.Key)).Sum(i => i.Bytes);

            StorageTotal.Text = Cleaner.FormatSize(total) + " used";
            StorageNote.Text = reclaimable > 0
                ? $"{Cleaner.FormatSize(reclaimable)} of it can be cleared safely."
                : "Nothing to clear right now.";
            ClearAllButton.IsEnabled = reclaimable > 0;

            // The floor of 1 keeps the bar calculation from dividing by zero when every category
            // is empty.
            var biggest = Math.Max(1, items.Max(i => i.Bytes));
            StorageList.Children.Clear();
            // Empty categories that can't be cleared are left out. Clearable ones stay even at
            // zero, with their button disabled.
            foreach (var item in items.Where(i => i.Bytes > 0 || Storage.CanClear(i.Key)))
                StorageList.Children.Add(BuildStorageRow(item, biggest));
        }
        catch (Exception ex)
        {
            Log.Warn("Storage scan failed: " + ex.Message);
            StorageTotal.Text = "Couldn't measure storage";
        }
        finally { _measuring = false; }
        // The repeat runs after the flag is cleared, so it measures instead of being skipped, and
        // it clears _measureAgain first so it runs only once.
        if (_measureAgain) { _measureAgain = false; await RefreshStorageAsync(); }
    }

    /// <summary>One row per storage category, with a bar showing its share of the biggest one.</summary>
    private UIElement BuildStorageRow(StorageItem item, long biggest)
    {
        var grid = new Grid { Margin = new Thickness(0, 8, 0, 8) };
        // Three columns: the text takes the remaining width, then 90 units for the size and 80 for
        // the Clear button.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(90) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(80) });

        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        var name = new TextBlock { Text = item.Name, FontSize = 13.5 };
        name.SetResourceReference(ForegroundProperty, "TextBrush");
        text.Children.Add(name);
        text.Children.Add(new TextBlock { Text = item.Description, Style = (Style)FindResource("MutedText") });
        var bar = new Border { Height = 4, CornerRadius = new CornerRadius(2), Margin = new Thickness(0, 7, 0, 0), HorizontalAlignment = HorizontalAlignment.Left,
                               Opacity = Storage.CanClear(item.Key) ? 1 : 0.45 };
        bar.SetResourceReference(BackgroundProperty, "AccentBrush");
        text.Children.Add(bar);
        // Bar width is 80% of the text column scaled by this item's share of the biggest. For
        // example, 400 wide with 50 MB against 200 MB gives 400 × 0.8 × 0.25 = 80, and the floor
        // of 4 keeps tiny items visible.
        text.SizeChanged += (_, s) => bar.Width = Math.Max(4, s.NewSize.Width * 0.8 * item.Bytes / biggest);
        grid.Children.Add(text);

        var size = new TextBlock { Text = Cleaner.FormatSize(item.Bytes), FontSize = 13, FontWeight = FontWeights.SemiBold,
                                   HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
        size.SetResourceReference(ForegroundProperty, "TextBrush");
        Grid.SetColumn(size, 1);
        grid.Children.Add(size);

        if (Storage.CanClear(item.Key))
        {
            var clear = new Button { Content = "Clear", Style = (Style)FindResource("GhostButton"), Padding = new Thickness(14, 6, 14, 6),
                                     HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center,
                                     IsEnabled = item.Bytes > 0 };
            clear.Click += async (_, _) =>
            {
                // The button is disabled while clearing and is never re-enabled here, because the
                // re-measure that follows rebuilds every row.
                clear.IsEnabled = false;
                clear.Content = "…";
                try
                {
                    var freed = await Storage.ClearAsync(item.Key);
                    Log.Info($"Cleared {item.Name}: {Cleaner.FormatSize(freed)}");
                }
                catch (Exception ex) { Log.Warn($"Couldn't clear {item.Name}: " + ex.Message); }
                await RefreshStorageAsync();
            };
            Grid.SetColumn(clear, 2);
            grid.Children.Add(clear);
        }
        return grid;
    }

    /// <summary>Throws away the Roblox folder the launcher has on disk and downloads it again.</summary>
    private async void Repair_Click(object sender, RoutedEventArgs e)
    {
        // Anything other than OK, including closing the dialog, cancels the repair.
        if (MessageBox.Show(
                "Download a fresh copy of Roblox and replace the one you have? This takes a minute or two. "
                + "Your settings, mods and profiles aren't affected.",
                "Branetor", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;

        RepairButton.IsEnabled = false;
        // Progress is created on the UI thread, so its callback can set the button text directly.
        // Reports without a percent show a generic label.
        var progress = new Progress<LaunchProgress>(p => RepairText.Text = p.Percent is { } pct ? $"{pct:0}%" : "Working…");
        try
        {
            var version = await RobloxRepair.RepairAsync(progress);
            // The version's prefix is removed before it is shown.
            RepairRow.Description = "Done. Roblox " + version.Replace("version-", "") + " is fresh and verified. "
                                    + "Mods go back on next time you play.";
        }
        catch (Exception ex)
        {
            Log.Warn("Repair failed: " + ex.Message);
            // InvalidOperationException messages are shown as they are; every other error is
            // wrapped in a general message.
            RepairRow.Description = (ex is InvalidOperationException
                ? ex.Message
                : "Couldn't repair right now (" + ex.Message + "). Your old copy is still in place.");
        }
        finally
        {
            RepairText.Text = "Repair";
            RepairButton.IsEnabled = true;
            // Storage is measured again after every repair attempt, without waiting for it.
            RefreshStorageAsync();
        }
    }

    /// <summary>Clears every category that is safe to clear, then measures again.</summary>
    private async void ClearAll_Click(object sender, RoutedEventArgs e)
    {
        ClearAllButton.IsEnabled = false;
        long freed = 0;
        string? failed = null;
        try
        {
            // Categories are cleared one by one in this order. The first failure stops the loop,
            // and freed then counts only the ones that finished.
            foreach (var key in new[] { "old", "downloads", "cache", "logs" })
                freed += await Storage.ClearAsync(key);
        }
        catch (Exception ex) { Log.Warn("Clear all stopped: " + ex.Message); failed = ex.Message; }
        // The storage note is set after the re-measure because RefreshStorageAsync writes its own
        // text there. The button is re-enabled by that re-measure, and only if something is left
        // to clear.
        await RefreshStorageAsync();
        StorageNote.Text = failed is not null ? $"Freed {Cleaner.FormatSize(freed)} before clearing stopped ({failed})."
            : freed > 0 ? $"Freed {Cleaner.FormatSize(freed)}. Files Roblox is using right now were skipped." : "Already clean.";
    }
}
