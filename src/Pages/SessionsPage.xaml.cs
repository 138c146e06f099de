/*
 * Code-behind for a WPF page with three panels: recorded play time, saved session reports, and an
 * A/B comparison of two runs of one game. Each panel has a refresh method that reloads its data
 * from a static service (Playtime, SessionHistory, AbTest, RecentGames) and rebuilds its controls.
 * The refresh methods run when the page loads and again whenever a service raises Changed. Button
 * handlers mostly call into those services rather than editing the page directly.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Branetor.Services;
using Branetor.Settings;

namespace Branetor.Pages
{
    public partial class SessionsPage : UserControl
    {
        public SessionsPage()
        {
            InitializeComponent();

            // Places the FPS history section directly before LastPanel in the page layout.
            PlusUi.InsertBefore(LastPanel, PlusUi.FpsHistorySection());
            DataContext = AppSettings.Current;

            // Every load reruns all three refreshes, so a page shown again after data changed
            // elsewhere starts current.
            Loaded += (_, _) => { Refresh(); RefreshAbTest(); RefreshPlaytime(); };

            // Changed can be raised off the UI thread, so each handler marshals onto the
            // Dispatcher before touching controls.
            Playtime.Changed += () => Dispatcher.InvokeAsync(RefreshPlaytime);
            // Unlike its neighbours this uses Invoke, which blocks whoever raised the event until
            // Refresh has finished.
            SessionHistory.Changed += () => Dispatcher.Invoke(Refresh);
            AbTest.Changed += () => Dispatcher.InvokeAsync(RefreshAbTest);

            // The A/B picker lists recent games, so a change there must also redraw the test
            // panel.
            RecentGames.Changed += () => Dispatcher.InvokeAsync(RefreshAbTest);
        }

        /// <summary>Fills in the play time stats from the recorded play time.</summary>
        private void RefreshPlaytime()
        {
            var stats = Playtime.Compute(Playtime.Load(), DateTime.Now);

            PlayEmpty.Visibility = stats.Empty ? Visibility.Visible : Visibility.Collapsed;
            PlayStats.Visibility = stats.Empty ? Visibility.Collapsed : Visibility.Visible;
            if (stats.Empty)
                return;

            PlayWeek.Text = Playtime.Hours(stats.ThisWeekMinutes);

            var limit = AppSettings.Current.DailyLimitMinutes;
            // Slot 6 is today, matching the chart loop below where day = Today.AddDays(i - 6).
            double today = stats.LastSevenDays[6];
            // A limit of zero or less means no daily limit, so the "of" part is dropped.
            PlayToday.Text = limit > 0 ? $"Today: {Playtime.Hours(today)} of {Playtime.Hours(limit)}" : $"Today: {Playtime.Hours(today)}";

            PlayTotal.Text = Playtime.Hours(stats.TotalMinutes);

            // Below one minute last week the ratio would explode or divide by zero. Example: 90
            // this week, 60 last gives ▲ |90-60|/60*100 = 50%.
            PlayChange.Text = stats.LastWeekMinutes < 1
                ? "Nothing last week"
                : $"{(stats.ThisWeekMinutes >= stats.LastWeekMinutes ? "▲" : "▼")} {Math.Abs(stats.ThisWeekMinutes - stats.LastWeekMinutes) / stats.LastWeekMinutes * 100:0}% vs last week ({Playtime.Hours(stats.LastWeekMinutes)})";

            PlayLongest.Text = stats.Longest is { } longest ? $"Longest: {Playtime.Hours(longest.Minutes)} of {longest.Name}" : "";
            PlayLongest.ToolTip = stats.Longest is { } l ? $"{l.Start:dddd d MMMM, h:mm tt}" : null;

            DayBars.Children.Clear();
            DayLabels.Children.Clear();
            // The scale is at least 30 minutes so a short day is not drawn full height. Example: a
            // best day of 15 gives top 30, so 15 minutes becomes a 31px bar and 0 minutes the 4px
            // nub.
            var top = Math.Max(30, stats.LastSevenDays.Max());
            for (int i = 0; i < 7; i++)
            {
                // i runs 0..6 from six days ago up to today.
                var day = DateTime.Today.AddDays(i - 6);
                double mins = stats.LastSevenDays[i];

                var bar = new Border
                {
                    Width = 16,
                    CornerRadius = new CornerRadius(5),
                    VerticalAlignment = VerticalAlignment.Bottom,
                    // Keep a nub on days you did not play so the row still
                    // reads as seven slots at a glance.
                    Height = Math.Max(4, 62 * mins / top),
                    Opacity = i == 6 ? 1 : 0.55,
                    ToolTip = $"{day:dddd}: {Playtime.Hours(mins)}",
                };
                // A resource reference rather than a fixed brush keeps the bar following theme
                // brush changes.
                bar.SetResourceReference(Border.BackgroundProperty, mins > 0 ? "AccentBrush" : "SurfaceHoverBrush");
                DayBars.Children.Add(bar);

                // The label is at most two characters; Math.Min guards a shorter day abbreviation.
                var dayName = day.ToString("ddd");
                var label = new TextBlock
                {
                    Text = i == 6 ? "Today" : dayName.Substring(0, Math.Min(2, dayName.Length)),
                    FontSize = 10.5,
                    HorizontalAlignment = HorizontalAlignment.Center,
                };
                label.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
                DayLabels.Children.Add(label);
            }

            // Falls back to all time until something has been played this week.
            bool fresh = stats.TopThisWeek.Count > 0;
            TopTitle.Text = fresh ? "Most played this week" : "Most played";

            var games = fresh ? stats.TopThisWeek : stats.TopAllTime;
            // Widths are relative to the first entry's minutes. The fallback of 1 only matters
            // when the list is empty and no rows are built.
            double most = games.Count > 0 ? games[0].Minutes : 1;
            TopGames.Children.Clear();
            foreach (var game in games)
            {
                var row = new Grid { Margin = new Thickness(0, 5, 0, 5) };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(180) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(70) });

                var name = new TextBlock { Text = game.Name, FontSize = 13, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
                name.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
                row.Children.Add(name);

                // The bar sizes to the row once the grid has laid out.
                var bar = new Border { Height = 8, CornerRadius = new CornerRadius(4), HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(12, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center };
                bar.SetResourceReference(Border.BackgroundProperty, "AccentBrush");
                var track = new Grid();
                track.Children.Add(bar);
                // The 24 subtracts the bar's 12px left and right margins. Example: a 324px track,
                // a game with 30 minutes and most = 60 gives (324-24)*30/60 = 150px. The 8px floor
                // keeps tiny totals visible.
                track.SizeChanged += (_, e) => bar.Width = Math.Max(8, (e.NewSize.Width - 24) * game.Minutes / most);
                Grid.SetColumn(track, 1);
                row.Children.Add(track);

                var mins = new TextBlock { Text = Playtime.Hours(game.Minutes), FontSize = 12.5, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
                mins.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
                Grid.SetColumn(mins, 2);
                row.Children.Add(mins);

                TopGames.Children.Add(row);
            }
        }

        /// <summary>Gets the week onto Discord without a save-file dialog in the way.</summary>
        private async void CopyCard_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Stats are recomputed at click time, so the card matches the present moment
                // rather than the last refresh. Any exception, including a busy clipboard, falls
                // to the catch below.
                Clipboard.SetImage(ShareCard.Render(Playtime.Compute(Playtime.Load(), DateTime.Now)));
                ShareNote.Text = "Copied! Paste it into Discord with Ctrl+V";
            }
            catch (Exception ex)
            {
                Log.Warn("Share card copy failed: " + ex.Message);
                ShareNote.Text = "Couldn't copy. Try Save image instead";
            }
            // The note clears after four seconds. Because the handler is async, the UI stays
            // responsive while it waits.
            await System.Threading.Tasks.Task.Delay(4000);
            ShareNote.Text = "";
        }

        /// <summary>Opens the Wrapped recap.</summary>
        private void Wrapped_Click(object sender, RoutedEventArgs e)
        {
            // During the first seven days of the month, WrappedWindow opens on last month (1);
            // otherwise on this month (0).
            var lastMonth = DateTime.Now.Day <= 7;
            // The WrappedWindow dialog is modal and owned by this page's window. Example: on the
            // 5th it opens on last month (1); on the 8th, on this month (0).
            new WrappedWindow(lastMonth ? 1 : 0) { Owner = Window.GetWindow(this) }.ShowDialog();
        }

        /// <summary>Renders the live stats onto the branded card and offers it as a picture to save.</summary>
        private void SaveCard_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new SaveFileDialog
            {
                Title = "Save your playtime card",
                FileName = $"Branetor week {DateTime.Now:yyyy-MM-dd}.png",
                Filter = "PNG image (*.png)|*.png",
                DefaultExt = ".png",
            };
            // ShowDialog returns bool?, so both cancel and null skip saving.
            if (dialog.ShowDialog(Window.GetWindow(this)) != true)
                return;

            try
            {
                var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
                encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(
                    ShareCard.Render(Playtime.Compute(Playtime.Load(), DateTime.Now))));
                // File.Create overwrites an existing file of that name. The using declaration
                // closes the stream at the end of the try block.
                using var stream = System.IO.File.Create(dialog.FileName);
                encoder.Save(stream);
                ShareNote.Text = "Saved";
            }
            catch (Exception ex)
            {
                Log.Warn("Share card save failed: " + ex.Message);
                // Unlike the copy path, the exception text is shown to the user as well as logged.
                ShareNote.Text = "Couldn't save: " + ex.Message;
            }
        }

        /// <summary>Picks between starting a test, running one, and showing the verdict.</summary>
        private void RefreshAbTest()
        {
            var test = AbTest.Load();
            // No stored test means none is in progress, so the game picker is shown instead of the
            // run panel.
            if (test is null)
            {
                var games = RecentGames.Load();
                AbPicker.Visibility = Visibility.Visible;
                AbRunning.Visibility = Visibility.Collapsed;
                AbGameBox.ItemsSource = games;
                // An existing selection survives repeated refreshes; the first game is chosen only
                // when nothing is selected.
                if (AbGameBox.SelectedIndex < 0 && games.Count > 0)
                    AbGameBox.SelectedIndex = 0;
                // With no recent games there is nothing to test, so the box and Start button are
                // disabled and the empty note is shown.
                AbGameBox.IsEnabled = AbStartButton.IsEnabled = games.Count > 0;
                AbEmptyNote.Visibility = games.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
                return;
            }

            AbPicker.Visibility = Visibility.Collapsed;
            AbEmptyNote.Visibility = Visibility.Collapsed;
            AbRunning.Visibility = Visibility.Visible;
            AbGameName.Text = test.Name;

            AbAText.Text = RunSummary(test.A, isNext: test.NextVariant == "A");
            // B is labelled "Up next" only once run A has a result.
            AbBText.Text = RunSummary(test.B, isNext: test.NextVariant == "B" && test.A is not null);

            // A finished test shows the computed verdict; otherwise Note is shown, and it may be
            // null.
            string note = test.Done ? AbTest.Verdict(test) : test.Note;
            AbNote.Text = note ?? "";
            // A null note gives a null length, which compares as false, so the note is hidden.
            AbNote.Visibility = note?.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

            AbPlayButton.Visibility = test.Done ? Visibility.Collapsed : Visibility.Visible;
            AbPlayText.Text = "Play run " + test.NextVariant;
            // Once done, the same button reads "Done" and still calls AbTest.Cancel to dismiss the
            // test.
            AbCancelButton.Content = test.Done ? "Done" : "Cancel test";
        }

        /// <summary>The one line under each label on the compare page.</summary>
        private static string RunSummary(SessionRecord? run, bool isNext)
            => run is { } r
                ? $"{SessionFormat.Percent(r.AvgCpu)} CPU · {SessionFormat.Ram(r.AvgRamMb)} RAM · {SessionFormat.Duration(r.Minutes)}"
                : isNext ? "Up next" : "Waiting";

        private void AbStart_Click(object sender, RoutedEventArgs e)
        {
            // Does nothing when no game is selected.
            if (AbGameBox.SelectedItem is RecentGame game)
                AbTest.Start(game);
        }

        private void AbPlay_Click(object sender, RoutedEventArgs e)
        {
            var test = AbTest.Load();
            // Launching needs the host MainWindow, so the handler quietly returns if hosted
            // elsewhere or if the test is missing or finished.
            if (test is null || test.Done || Window.GetWindow(this) is not MainWindow main)
                return;

            string variant = test.NextVariant;
            string uri = $"roblox://experiences/start?placeId={test.PlaceId}";

            // The variant is recorded before the launch call is made.
            AbTest.PendingVariant = variant;
            // Only run B passes the settings from AbTest.SettingsFor; run A passes null.
            main.LaunchRoblox(uri, variant == "B" ? AbTest.SettingsFor("B", AppSettings.Current) : null);
        }

        private void AbCancel_Click(object sender, RoutedEventArgs e)
        {
            AbTest.Cancel();
        }

        private void Refresh()
        {
            // history[0] is treated as the latest session for the top panel; the rest feed the
            // list.
            var history = SessionHistory.Load();
            bool any = history.Count > 0;

            EmptyState.Visibility = any ? Visibility.Collapsed : Visibility.Visible;
            LastPanel.Visibility = any ? Visibility.Visible : Visibility.Collapsed;
            HistoryPanel.Visibility = any ? Visibility.Visible : Visibility.Collapsed;
            // The history card needs a second session, because the first is already shown above.
            HistoryCard.Visibility = history.Count > 1 ? Visibility.Visible : Visibility.Collapsed;

            if (!any)
                return;

            var last = history[0];
            LastGame.Text = SessionFormat.Game(last);
            LastMeta.Text = $"{SessionFormat.When(last.Start)} · {SessionFormat.Duration(last.Minutes)}";
            AvgCpuText.Text = SessionFormat.Percent(last.AvgCpu);
            PeakCpuText.Text = SessionFormat.Percent(last.PeakCpu);
            AvgRamText.Text = SessionFormat.Ram(last.AvgRamMb);
            PeakRamText.Text = SessionFormat.Ram(last.PeakRamMb);
            CompareText.Text = SessionFormat.Compare(history);
            LastBoosts.Text = "Boosts: " + last.Boosts;

            // Skip(1) leaves out the session shown in the last panel. ToList builds the rows once,
            // not on every enumeration by the binding.
            HistoryList.ItemsSource = history.Skip(1).Select(s => new HistoryRow(
                SessionFormat.Game(s),
                SessionFormat.When(s.Start),
                s.Boosts,
                SessionFormat.Duration(s.Minutes),
                SessionFormat.Percent(s.AvgCpu),
                SessionFormat.Ram(s.PeakRamMb))).ToList();
        }

        private void Clear_Click(object sender, RoutedEventArgs e)
        {
            // Nothing is deleted unless the user answers Yes. This handler does not call Refresh
            // itself.
            if (MessageBox.Show("Delete all saved session reports?", "Branetor",
                    MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
                SessionHistory.Clear();
        }

        /// <summary>
        /// Rows hold strings already formatted by SessionFormat, so HistoryList binds text without
        /// converters.
        /// </summary>
        public sealed record HistoryRow(string Game, string When, string Boosts, string Duration, string AvgCpu, string PeakRam);
    }
}
