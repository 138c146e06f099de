/*
 * Code-behind for the settings page: it fills the account, achievements, theme, update, backup and
 * sync sections and writes each change to AppSettings.Current, then saves. Account verification is
 * a two-step flow that shares _pending, _busy and _checking. GetCode_Click starts a
 * PendingVerification that names a target skin tone. CheckAvatar_Click polls Roblox until the
 * avatar shows that tone, and CancelVerify_Click stops the polling through the token. _loading
 * keeps ThemeList_SelectionChanged from acting on selections that the code itself sets. Account,
 * playtime and achievement events are posted back through the Dispatcher to refresh the panels.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Branetor.Controls;
using Branetor.Services;
using Branetor.Settings;
using Branetor.Theming;

namespace Branetor.Pages;

public partial class SettingsPage : UserControl
{
    /// <summary>
    /// Starts true so that selections made while the constructor builds the theme list are ignored.
    /// RefreshThemeList raises it again each time it rebinds the list, and the constructor clears
    /// it as its last step.
    /// </summary>
    private bool _loading = true;

    // Account verification state.
    private PendingVerification? _pending;
    /// <summary>
    /// Shared by GetCode_Click and CheckAvatar_Click, which are async void and yield at each await.
    /// While either one runs, a click on the other, a second click or an Enter press returns at
    /// once.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Non-null only while a CheckAvatar_Click loop is running. CancelVerify_Click cancels it, and
    /// the loop's finally disposes it and sets it back to null.
    /// </summary>
    private CancellationTokenSource? _checking;

    public SettingsPage()
    {
        // Must run first, because every named element used below (SignedOutPanel, ThemeList,
        // CustomHexBox…) is created here.
        InitializeComponent();

        // Branetor Plus card and its section label go straight after the sign-in card.
        if (SignedOutPanel.Parent is FrameworkElement cardStack && cardStack.Parent is FrameworkElement signInCard)
        {
            // SignedOutPanel's grandparent is treated as the sign-in card. If the visual tree
            // doesn't have that parent/grandparent shape, the Plus card and label are not inserted
            // at all.
            PlusUi.InsertAfter(signInCard, PlusUi.SettingsCard(), 1);
            PlusUi.InsertAfter(signInCard, PlusUi.Section("Branetor Plus", 28), 1);
        }
        // Bindings in the XAML work on the live settings object, so the toggle handlers below,
        // such as Protocol_Click, read the new value without setting it themselves.
        DataContext = AppSettings.Current;
        // Runs while _loading is still true, so setting the current theme as the selection does
        // not re-apply or re-save it.
        RefreshThemeList();
        BuildSwatches();
        CustomHexBox.Text = AppSettings.Current.CustomAccent;
        CustomLightBox.IsChecked = AppSettings.Current.CustomLightBase;
        RefreshAccount();
        // The work is posted onto this page's Dispatcher, so the UI is touched on the page's
        // thread whichever thread raises the event.
        RobloxAccount.Changed += () => Dispatcher.InvokeAsync(() => { RefreshAccount(); RefreshThemeList(); });
        Playtime.Changed += () => Dispatcher.InvokeAsync(() => RefreshAccount());
        Achievements.Unlocked += _ => Dispatcher.InvokeAsync(() => RefreshAchievements());
        AboutRow.Title = "Branetor " + AppInfo.Version;
        // ToString(2) keeps major and minor only, so runtime 8.0.x shows as "8.0".
        AboutRow.Description = "A clean Roblox launcher. Built on .NET " + Environment.Version.ToString(2) + ".";
        // From here on, theme selections come from the user and are applied.
        _loading = false;
    }

    // ── Account ─────────────────────────────────────────────────

    private void RefreshAccount()
    {
        // Runs first so that the achievement tiles update in both the signed-out and the signed-in
        // branch.
        RefreshAchievements();
        var account = RobloxAccount.Current;
        SignedOutPanel.Visibility = account is null ? Visibility.Visible : Visibility.Collapsed;
        SignedInPanel.Visibility = account is null ? Visibility.Collapsed : Visibility.Visible;

        // Signed out: show the username step, or the code step while a verification is pending.
        if (account is null)
        {
            UsernameStep.Visibility = _pending is null ? Visibility.Visible : Visibility.Collapsed;
            CodeStep.Visibility = _pending is null ? Visibility.Collapsed : Visibility.Visible;

            // Keep the remembered account filled in, so all that's left is the skin-tone step.
            if (_pending is null && UsernameBox.Text.Length == 0 && AppSettings.Current.RobloxUserId is { } id)
                UsernameBox.Text = id.ToString();
            // Nothing below applies without an account.
            return;
        }

        // Once an account exists, any pending verification is dropped, so after a later sign-out
        // the username step shows instead of a stale code.
        _pending = null;
        // Compared ignoring case, so a display name that differs from the username only in letter
        // case gets no "@username" prefix.
        bool nameDiffers = !account.DisplayName.Equals(account.Username, StringComparison.OrdinalIgnoreCase);
        AccountRow.Title = "Verified as " + account.DisplayName;
        // The "d MMM yyyy" format gives the day without padding, the short month name and a
        // four-digit year.
        AccountRow.Description = (nameDiffers ? $"@{account.Username} · " : "")
            + $"Since {account.SignedInAt:d MMM yyyy}. Signing out only removes it from this PC.";

        // LightweightLauncher turns the last FlexBadge argument to false for every badge and title
        // built on this page.
        bool compact = AppSettings.Current.LightweightLauncher;
        // The code treats earned[0] as the best title: it supplies the minutes below and the
        // "Best" text. Only the first three are shown as badges.
        var earned = Titles.Earned();

        AccountBadges.Children.Clear();
        foreach (var b in Badges.Mine())
            AccountBadges.Children.Add(Spaced(FlexBadge.Role(b, 12.5, !compact)));
        foreach (var e in earned.Take(3))
            AccountBadges.Children.Add(Spaced(FlexBadge.Title(e.Title, e.Name, 12, !compact)));
        AccountBadges.Visibility = AccountBadges.Children.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

        // Minutes used for the ladder and the next target: the best title's minutes, or else the
        // largest lifetime minutes of any game, or 0 when there is no playtime at all.
        double minutes = earned.Count > 0
            ? earned[0].Minutes
            : Playtime.Lifetime().Values.Select(v => v.Minutes).DefaultIfEmpty(0).Max();

        LadderPanel.Children.Clear();
        foreach (var t in Titles.Ladder)
        {
            var badge = Spaced(FlexBadge.Title(t, $"{t.Hours}h", 11.5, !compact));
            // Ladder titles not yet reached at those minutes are dimmed to 35% rather than hidden.
            if (!Titles.Unlocked(t, minutes)) badge.Opacity = 0.35;
            LadderPanel.Children.Add(badge);
        }

        // The ladder is still built for developers; only the progress line is replaced.
        if (Titles.IsDeveloper)
        {
            ProgressText.Text = "Developer: every badge and title is unlocked for you.";
            return;
        }
        var next = Titles.Next(minutes);
        // With no earned titles, top is the default value and its Title is null, which is why the
        // first message uses ?. on it.
        var top = earned.Count > 0 ? earned[0] : default;
        // Example: with no titles and 900 minutes in the most played game, the last message asks
        // for Playtime.Hours(1200 - 900), that is 300 minutes still to go. With a best title at
        // 1530 minutes, "(25h)" comes from (int)(1530 / 60).
        ProgressText.Text = next is null
            ? $"You've reached the top: {top.Title?.Name} in {top.Name}."
            : earned.Count > 0
                ? $"Best: {top.Title!.Name} in {top.Name} ({(int)(top.Minutes / 60)}h). {next.Name} at {next.Hours}h: {Playtime.Hours(next.Hours * 60 - minutes)} to go."
                : $"Play any game for 20 hours to earn your first title ({Playtime.Hours(20 * 60 - minutes)} to go in your most played).";
    }

    // Every achievement: its icon (a silhouette while locked), its name, and the day it was earned
    // or how far along it is.
    private void RefreshAchievements()
    {
        // One read of the history serves the count and the tiles.
        var status = Achievements.Status();
        // Counts the unlocked entries against the total, for example "Achievements · 4 of 12".
        AchievementsHeader.Text = $"Achievements · {status.Count(a => a.Unlocked)} of {status.Count}";
        AchievementsPanel.Children.Clear();
        foreach (var s in status)
        {
            var text = new StackPanel { Margin = new Thickness(8, 0, 0, 0) };
            text.Children.Add(Ui.Label(s.Achievement.Name, 0));
            // Unlocked with a date shows that date; unlocked without one shows "Unlocked"; locked
            // shows Fraction as a rounded percent, so 0.426 becomes "43%".
            text.Children.Add(Ui.Muted(s.Unlocked ? (s.When is { } when ? $"{when:d MMM yyyy}" : "Unlocked")
                : $"{s.Fraction * 100:0}%", 2));
            // A fixed width lines the tiles up. The description is only reachable through the
            // tooltip.
            var tile = new DockPanel { Width = 190, ToolTip = s.Achievement.Description };
            // Added first, so it docks on the left by DockPanel's default, and the text, as the
            // last child, fills the rest.
            tile.Children.Add(FlexBadge.AchievementIcon(s.Achievement, s.Unlocked, 32));
            tile.Children.Add(text);
            AchievementsPanel.Children.Add(Spaced(tile));
        }
    }

    /// <summary>
    /// Changes the margin of the element passed in and returns that same element, leaving an
    /// 8-pixel gap to its right and below it.
    /// </summary>
    private static FrameworkElement Spaced(FrameworkElement badge)
    {
        badge.Margin = new Thickness(0, 0, 8, 8);
        return badge;
    }

    /// <summary>
    /// An empty string hides the note, which is how the handlers clear it.
    /// </summary>
    private void ShowSignInNote(string text)
    {
        SignInNote.Text = text;
        SignInNote.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
    }

    private void UsernameBox_KeyDown(object sender, KeyEventArgs e)
    {
        // Enter goes through the button handler, so the _busy guard and the button state apply to
        // it too.
        if (e.Key == Key.Enter) GetCode_Click(sender, e);
    }

    private async void GetCode_Click(object sender, RoutedEventArgs e)
    {
        // Ignored while a start or a check is already running.
        if (_busy) return;
        _busy = true;
        GetCodeButton.IsEnabled = false;
        ShowSignInNote("");
        try
        {
            // If this throws, _pending keeps its earlier value and the catch shows the error.
            _pending = await RobloxAccount.StartAsync(UsernameBox.Text);
            CodeFor.Text = $"Verifying {_pending.DisplayName} (@{_pending.Username})";
            ColorName.Text = _pending.Target.Name;
            // Original is optional; when it is known, the hint names the tone to switch back to.
            ColorHint.Text = _pending.Original is { } orig
                ? "Set your skin tone to this. You're " + orig.Name + " now, so switch back to that after."
                : "Set your skin tone to this, then switch back after.";
            try
            {
                // ColorConverter throws on a Hex string it can't parse. The empty catch leaves the
                // previous swatch colour in place rather than failing the whole start.
                ColorSwatch.Background = new System.Windows.Media.SolidColorBrush(
                    (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(_pending.Target.Hex));
            }
            catch
            {
                // Swatch colour stays unchanged.
            }
        }
        catch (Exception ex)
        {
            Log.Warn("Verification couldn't start: " + ex.Message);
            // Network failures get a fixed connection message; any other exception's own message
            // is shown as it is.
            ShowSignInNote(ex is HttpRequestException
                ? "Couldn't reach Roblox. Check your internet and try again."
                : ex.Message);
        }
        finally
        {
            _busy = false;
            GetCodeButton.IsEnabled = true;
            // On success _pending is set, so the refresh swaps the username step for the code
            // step.
            RefreshAccount();
        }
    }

    private void OpenAvatarEditor_Click(object sender, RoutedEventArgs e)
    {
        // The button only does something while a verification is pending.
        if (_pending is null) return;
        try
        {
            // UseShellExecute must be true for a URL to open in the default browser instead of
            // being run as an executable.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(PendingVerification.AvatarEditorUrl)
            { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            ShowSignInNote("Couldn't open your browser: " + ex.Message);
        }
    }

    private async void CheckAvatar_Click(object sender, RoutedEventArgs e)
    {
        // Needs a pending verification and no other start or check in flight.
        if (_busy || _pending is null) return;
        _busy = true;
        CheckButton.IsEnabled = false;
        // Each check run gets its own source; CancelVerify_Click reaches it through the field.
        _checking = new CancellationTokenSource();
        // Copied to a local so the loop keeps its verification even if Cancel sets _pending to
        // null during an await.
        var pending = _pending;
        var ct = _checking.Token;
        try
        {
            // Roblox can take a while to show the new skin tone, so this keeps checking by itself
            // every 10 seconds before asking you to check again.
            for (int attempt = 1; attempt <= 13; attempt++)
            {
                // Attempt 1 shows plain "Checking…", later ones show the count, such as "Checking…
                // (2/13)".
                CheckText.Text = attempt == 1 ? "Checking…" : $"Checking… ({attempt}/13)";
                // A non-null result means Roblox now shows the target tone and the account is
                // verified.
                var account = await RobloxAccount.CheckAsync(pending, ct);
                if (account is not null)
                {
                    ShowSignInNote(pending.Original is { } orig
                        ? "Verified! You can change your skin back to " + orig.Name + " now."
                        : "Verified! You can change your skin colour back now.");
                    ToastWindow.Show("Account verified", "Welcome, " + account.DisplayName,
                        Titles.IsDeveloper ? "Soul badge unlocked" : "Your titles are on Home",
                        null, "\uE77B");
                    // Runs on the thread pool without being awaited, so the success path returns
                    // at once.
                    _ = Task.Run(Achievements.CheckForNew);
                    // The finally block still runs after this return, which resets the button and
                    // refreshes the panels.
                    return;
                }
                // The last attempt skips the wait and falls through to the "still can't see" note.
                if (attempt == 13) break;
                ShowSignInNote("Waiting to see " + pending.Target.Name + " on your avatar. Branetor keeps checking by itself; Roblox can take a minute to update.");
                // The delay takes the token, so Cancel cuts the 10-second wait short. At most 12
                // waits happen across the 13 attempts.
                await Task.Delay(TimeSpan.FromSeconds(10), ct);
            }
            // Reached only after all 13 checks come back empty.
            ShowSignInNote("Still can't see " + pending.Target.Name + " on your avatar. Make sure you picked it under Body → Skin tone, then press Check my avatar again.");
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // The Cancel button cleaned up already.
        }
        catch (Exception ex)
        {
            // Any OperationCanceledException that isn't from this page's own token, such as one
            // from an internal timeout, also lands here.
            Log.Warn("Verification check failed: " + ex.Message);
            // Clearing _pending makes the closing RefreshAccount show the username step again.
            if (ex is TimeoutException) _pending = null; // expired; start over with a new code
            ShowSignInNote(ex is HttpRequestException
                ? "Couldn't reach Roblox. Check your internet and try again."
                : ex.Message);
        }
        finally
        {
            // Disposed only here, after the loop has stopped using the token.
            _checking.Dispose();
            _checking = null;
            _busy = false;
            CheckButton.IsEnabled = true;
            CheckText.Text = "Check my avatar";
            // Runs after success, failure or cancel, so the steps match the final _pending and
            // account state.
            RefreshAccount();
        }
    }

    private void CancelVerify_Click(object sender, RoutedEventArgs e)
    {
        // Null when no check is running. The running loop then ends through its cancellation
        // catch, and its finally resets the button.
        _checking?.Cancel();
        _pending = null;
        ShowSignInNote("");
        RefreshAccount();
    }

    private void SignOut_Click(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show("Sign out of your Roblox account in Branetor? Your playtime stays; titles just stop showing until you verify again.",
                "Branetor", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;
        // Unlike the other account actions, this handler does not call RefreshAccount itself.
        RobloxAccount.SignOut();
    }

    private void Showcase_Click(object sender, RoutedEventArgs e)
    {
        // The account panel is rebuilt only when the showcase dialog returns true.
        if (new ShowcaseWindow { Owner = Window.GetWindow(this) }.ShowDialog() == true) RefreshAccount();
    }

    // ── Appearance ──────────────────────────────────────────────

    private void Flexes_Click(object sender, RoutedEventArgs e) => RefreshAccount();

    private void ThemeList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Skips selections set by code while _loading is true, and any item that isn't a
        // ThemePreset.
        if (_loading || ThemeList.SelectedItem is not ThemePreset theme) return;
        if (theme.IsLocked)
        {
            // A dev-only theme is never applied. RefreshThemeList puts the selection back on the
            // current theme.
            if (theme.DevOnly)
            {
                ThemeNote.Text = theme.Name + " is the Branetor developer's own theme. :3";
                ThemeNote.Visibility = Visibility.Visible;
                RefreshThemeList();
                return;
            }
            // Ctrl-click previews a seasonal theme for this session.
            if (!Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
            {
                // The plural is picked from days, so 1 reads "1 day" and 3 reads "3 days".
                int days = ThemePresets.DaysUntilOpen(theme, DateTime.Now);
                ThemeNote.Text = $"{theme.Name} is a seasonal theme. It unlocks on {ThemePresets.OpensOn(theme, DateTime.Now)} ({days} day{(days == 1 ? "" : "s")} to go).";
                ThemeNote.Visibility = Visibility.Visible;
                RefreshThemeList();
                return;
            }
            // Adding the id to Previewing comes before the theme is fetched again below.
            ThemePresets.Previewing.Add(theme.Id);
            ThemeNote.Text = $"Previewing {theme.Name} until you close Branetor. It unlocks for real on {ThemePresets.OpensOn(theme, DateTime.Now)}.";
            ThemeNote.Visibility = Visibility.Visible;
            // The preset is read again after the preview id is added, and that object, not the
            // list item, is applied.
            theme = ThemePresets.Get(theme.Id)!;
        }
        else ThemeNote.Visibility = Visibility.Collapsed;
        // Applied first, then the id is stored and saved, so the choice persists.
        ThemeManager.Apply(theme);
        AppSettings.Current.Theme = theme.Id;
        AppSettings.Save();
        CustomPanel.Visibility = theme.Id == "custom" ? Visibility.Visible : Visibility.Collapsed;
    }

    private void RefreshThemeMaker()
    {
        bool unlocked = ThemeMaker.Unlocked;
        double hours = ThemeMaker.HoursPlayed;
        MakerButton.IsEnabled = unlocked;
        MakerLockText.Text = unlocked
            ? (hours < ThemeMaker.HoursNeeded && ThemeMaker.EarlyAccess is { } tag ? tag + " early access" : "Unlocked")
            : "100 hours";
        MakerText.Text = unlocked
            ? "Make your own theme from scratch: background, cards, text and accent. Share it with a code, or paste a friend's."
            : $"Make your own theme from scratch. Unlocks at 100 hours played in total (testers and beta users get it straight away): you're at {hours:0}h, {ThemeMaker.HoursNeeded - hours:0}h to go.";

        MakerProgress.Visibility = unlocked ? Visibility.Collapsed : Visibility.Visible;
        // Removed before adding, so repeated refreshes leave exactly one handler attached.
        MakerProgress.SizeChanged -= SizeMakerProgress;
        MakerProgress.SizeChanged += SizeMakerProgress;
        // Sizes the bar right away from the current width, without waiting for a resize.
        SizeMakerProgress(null, null);
    }

    private void SizeMakerProgress(object? sender, SizeChangedEventArgs? e)
    {
        // Fill equals the bar width times the played fraction, clamped to 0–1, with a 6-pixel
        // minimum. Width 300 at 40 of 100 hours gives 120; 0 hours gives 6.
        MakerProgressFill.Width = Math.Max(6, MakerProgress.ActualWidth * Math.Clamp(ThemeMaker.HoursPlayed / ThemeMaker.HoursNeeded, 0, 1));
    }

    private void ThemeMaker_Click(object sender, RoutedEventArgs e)
    {
        // The button is disabled while locked; this repeats the check in case the handler is
        // invoked anyway.
        if (!ThemeMaker.Unlocked) return;
        var window = new ThemeMakerWindow { Owner = Window.GetWindow(this) };
        // Nothing changes unless the dialog returns true.
        if (window.ShowDialog() != true) return;
        // Stored under the fixed id "made", which the next line applies.
        AppSettings.Current.Theme = "made";
        AppSettings.Save();
        ThemeManager.Apply(ThemePresets.Get("made")!);
        RefreshThemeList();
    }

    private void RefreshThemeList()
    {
        RefreshThemeMaker();
        // Saves and restores the old flag instead of clearing it, so a call made during
        // construction keeps _loading true.
        bool was = _loading; _loading = true;
        var themes = ThemePresets.WithCustom();
        ThemeList.ItemsSource = themes;
        // Selects the active theme by id; if no list entry matches, the selection is null.
        ThemeList.SelectedItem = themes.FirstOrDefault(t => t.Id == ThemeManager.Current.Id);
        CustomPanel.Visibility = ThemeManager.Current.Id == "custom" ? Visibility.Visible : Visibility.Collapsed;
        _loading = was;
    }

    private void BuildSwatches()
    {
        Swatches.Children.Clear();
        foreach (var hex in ThemePresets.Swatches)
        {
            // The ! assumes every swatch string parses; a null there would throw.
            var (r, g, b) = ColorText.Parse(hex)!.Value;
            var swatch = new Button
            {
                Width = 30, Height = 30, Margin = new Thickness(0, 0, 8, 8),
                Cursor = Cursors.Hand, ToolTip = hex, FocusVisualStyle = null,
                Template = (ControlTemplate)FindResource("SwatchTemplate"),
                Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(r, g, b)),
            };
            // Each lambda captures its own hex, because a foreach variable is new on each
            // iteration.
            swatch.Click += (_, _) => SetCustomAccent(hex);
            Swatches.Children.Add(swatch);
        }
    }

    private void SetCustomAccent(string hex)
    {
        // Text that doesn't parse, such as a half-typed value, is ignored and the theme stays as
        // it is.
        if (ColorText.Parse(hex) is not var (r, g, b)) return;
        var settings = AppSettings.Current;
        // Stored in ToHex's form, not as typed.
        settings.CustomAccent = ColorText.ToHex(r, g, b);
        settings.Theme = "custom";
        AppSettings.Save();
        // Leaves the box alone while the user is typing in it, so their text isn't overwritten
        // mid-edit.
        if (!CustomHexBox.IsKeyboardFocused) CustomHexBox.Text = settings.CustomAccent;
        ThemeManager.Apply(ThemePresets.Get("custom")!);
        // The rebind happens under _loading, so selecting "custom" here does not re-run the
        // selection handler.
        RefreshThemeList();
    }

    // Only the player's own typing: text set from code arrives while the box isn't focused.
    private void CustomHex_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Code-set text arrives while the box isn't focused, so it won't loop back into
        // SetCustomAccent.
        if (CustomHexBox.IsKeyboardFocused) SetCustomAccent(CustomHexBox.Text);
    }

    private void CustomLight_Click(object sender, RoutedEventArgs e)
    {
        // The light-base flag is stored first; re-applying the current accent then rebuilds and
        // selects the custom theme with it.
        AppSettings.Current.CustomLightBase = CustomLightBox.IsChecked == true;
        SetCustomAccent(AppSettings.Current.CustomAccent);
    }

    private void Protocol_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Failures are logged only; the toggle value is saved either way.
            if (AppSettings.Current.RegisterProtocol) ProtocolHandler.Register();
            else ProtocolHandler.Unregister();
        }
        catch (Exception ex) { Log.Error("Changing Roblox link handler failed", ex); }
        AppSettings.Save();
    }

    private async void CheckUpdates_Click(object sender, RoutedEventArgs e)
    {
        // Without a release source, only a note is shown.
        if (!SelfUpdater.Enabled)
        {
            AboutRow.Description = "Updates aren't set up for this build yet (no release source).";
            return;
        }
        // Updates are offered only when running the installed copy.
        if (!SelfInstaller.IsRunningInstalled)
        {
            AboutRow.Description = "Install Branetor (open the built Branetor.exe and press Install) to get updates.";
            return;
        }

        UpdateButton.IsEnabled = false;
        UpdateButtonText.Text = "Checking…";
        try
        {
            // One 5-minute limit covers both the check and the download.
            using var cts = new CancellationTokenSource(TimeSpan.FromMinutes(5));
            var update = await SelfUpdater.CheckAsync(cts.Token);
            if (update is null)
            {
                AboutRow.Description = "You're on the latest version (" + AppInfo.Version + ").";
                return;
            }
            AboutRow.Description = $"Downloading v{update.Version}…";
            // Progress<double> is created on the UI thread, so each report runs there. The value
            // is shown as a whole percent.
            var progress = new Progress<double>(p => AboutRow.Description = $"Downloading v{update.Version}… {p:0}%");
            string path = await SelfUpdater.DownloadAsync(update, progress, cts.Token);
            AboutRow.Description = "Restarting to finish the update…";
            await Task.Delay(600);
            // When Apply returns true, the app shuts down so the update can finish.
            if (SelfUpdater.Apply(path, cancelIfStudioRunning: true))
            {
                Application.Current.Shutdown();
            }
            else
            {
                AboutRow.Description = "Couldn't apply the update. It'll be tried again next time Branetor opens.";
            }
        }
        catch (Exception ex)
        {
            Log.Warn("Manual update check failed: " + ex.Message);
            AboutRow.Description = "Couldn't check for updates. Are you online?";
        }
        finally
        {
            UpdateButtonText.Text = "Check for updates";
            UpdateButton.IsEnabled = true;
        }
    }

    private void StudioProtocol_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Same pattern as Protocol_Click, applied to Studio links.
            if (AppSettings.Current.RegisterStudioProtocol) ProtocolHandler.RegisterStudio();
            else ProtocolHandler.UnregisterStudio();
        }
        catch (Exception ex) { Log.Error("Changing Studio link handler failed", ex); }
        AppSettings.Save();
    }

    private void Backup_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Back up Branetor",
            FileName = $"Branetor backup {DateTime.Now:yyyy-MM-dd}.zip",
            Filter = "Branetor backup (*.zip)|*.zip",
            DefaultExt = ".zip",
        };
        if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;
        try
        {
            // Create returns how many files went into the archive, and that count is shown.
            int count = Backup.Create(dialog.FileName);
            BackupRow.Description = $"Saved {count} files to {Path.GetFileName(dialog.FileName)}.";
        }
        catch (Exception ex)
        {
            Log.Error("Backup failed", ex);
            MessageBox.Show("Couldn't create the backup: " + ex.Message, "Branetor", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void Restore_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Restore a Branetor backup",
            Filter = "Branetor backup (*.zip)|*.zip",
        };
        if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;
        // Asked only after a file is picked, because restoring overwrites settings, profiles and
        // mods.
        if (MessageBox.Show("This replaces your current settings, profiles and mods with the ones in the backup. Branetor restarts afterwards.",
                "Branetor", MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK) return;
        try { Backup.Restore(dialog.FileName); }
        catch (Exception ex)
        {
            Log.Error("Restore failed", ex);
            MessageBox.Show("Couldn't restore that backup: " + ex.Message, "Branetor", MessageBoxButton.OK, MessageBoxImage.Warning);
            // A failed restore keeps the app running and does not restart.
            return;
        }
        string? exe = Environment.ProcessPath;
        // Starts a fresh copy, then Exit ends this process at once. If ProcessPath is null, the
        // app exits without restarting.
        if (exe is not null) System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(exe) { UseShellExecute = false });
        Environment.Exit(0);
    }

    private void Compact_Click(object sender, RoutedEventArgs e)
    {
        // Saved before switching, so the compact view starts from the stored settings.
        AppSettings.Save();
        if (AppSettings.Current.StartCompact) App.SwitchToCompact();
    }

    private async void CopySync_Click(object sender, RoutedEventArgs e)
    {
        string code = SyncCode.Create(AppSettings.Current, Favorites.Load(), GameProfiles.Load());
        // Clipboard access can throw; the code then goes into SyncBox for manual copying.
        try { Clipboard.SetText(code); CopySyncText.Text = "Copied!"; }
        catch { SyncBox.Text = code; CopySyncText.Text = "Copy it from the box"; }
        // After two seconds the button label returns to "Copy my code".
        await Task.Delay(2000);
        CopySyncText.Text = "Copy my code";
    }

    private void ApplySync_Click(object sender, RoutedEventArgs e)
    {
        SyncNote.Visibility = Visibility.Visible;
        try
        {
            // Only FormatException is caught, and its message is shown in the note.
            var payload = SyncCode.Read(SyncBox.Text);
            SyncCode.Apply(payload, AppSettings.Current);
            // The synced settings may change the theme id, so the theme is applied and the list is
            // reselected.
            ThemeManager.Apply(ThemePresets.Get(AppSettings.Current.Theme)!);
            RefreshThemeList();
            SyncBox.Clear();
            // Missing lists count as 0.
            SyncNote.Text = $"Applied: theme, performance and mod settings, {payload.Pinned?.Count ?? 0} pinned games and {payload.Profiles?.Count ?? 0} game profiles.";
        }
        catch (FormatException ex) { SyncNote.Text = ex.Message; }
    }

    private void MultiInstance_Click(object sender, RoutedEventArgs e)
    {
        if (AppSettings.Current.MultiInstance)
        {
            MultiInstance.Enable();
            // An instance already running is unaffected, so warn rather than let the toggle
            // read as broken.
            if (MultiInstance.RobloxWindows() > 0)
                MessageBox.Show("Close every Roblox window, then launch through Branetor again. " +
                    "Roblox windows that were open before this was turned on still only allow one at a time.",
                    "Branetor", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        else MultiInstance.Disable();
        // Saved whether the feature was turned on or off.
        AppSettings.Save();
    }

    private void OpenData_Click(object sender, RoutedEventArgs e) => HomePage.OpenFolder(AppSettings.DataFolder);
}
