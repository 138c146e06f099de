using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Branetor.Services;
using Branetor.Settings;

namespace Branetor.Pages;

/// <summary>
/// The first page: a greeting, Play, a player lookup, Roblox's status, the play streak, the game being played with Roblox's
/// live load, and the pinned and recent games to launch again, each with its private note.
/// </summary>
public partial class HomePage : UserControl
{
    private readonly DispatcherTimer _liveTimer = new() { Interval = TimeSpan.FromSeconds(2) };
    private readonly List<TextBox> _noteBoxes = [];
    private MainWindow? _main;
    private LiveMonitor? _monitor;
    private Task<LiveSample?> _sampling = Task.FromResult<LiveSample?>(null);
    private LiveSample? _live;
    private string? _iconUrl;

    public HomePage()
    {
        InitializeComponent();
        _liveTimer.Tick += LiveTick;
        // The stores raise their events on any thread and the page may be closed: it listens
        // only while it is shown, and catches up when it is shown again.
        Loaded += (_, _) =>
        {
            _main = Window.GetWindow(this) as MainWindow;
            if (_main is not null) _main.RobloxStatusChanged += ShowStatus;
            RecentGames.Changed += OnGamesChanged;
            Favorites.Changed += OnGamesChanged;
            GameNotes.Changed += OnNotesChanged;
            ServerList.Changed += OnServersChanged;
            Playtime.Changed += OnPlaytimeChanged;
            App.CurrentGameChanged += OnCurrentGameChanged;
            RobloxAccount.Changed += OnAccountChanged;

            ShowGreeting();
            ShowStatus();
            ShowStreak();
            ShowCurrentGame();
            RefreshRejoin();
            RefreshGames();
            _monitor ??= new LiveMonitor();
            _liveTimer.Start();
        };
        Unloaded += (_, _) =>
        {
            if (_main is not null) _main.RobloxStatusChanged -= ShowStatus;
            RecentGames.Changed -= OnGamesChanged;
            Favorites.Changed -= OnGamesChanged;
            GameNotes.Changed -= OnNotesChanged;
            ServerList.Changed -= OnServersChanged;
            Playtime.Changed -= OnPlaytimeChanged;
            App.CurrentGameChanged -= OnCurrentGameChanged;
            RobloxAccount.Changed -= OnAccountChanged;

            _liveTimer.Stop();
            foreach (var box in _noteBoxes) SaveNote(box);
            // A sample may still be running on the pool; the monitor is let go once it is done.
            var monitor = _monitor;
            _monitor = null;
            _sampling.ContinueWith(_ => monitor?.Dispose(), TaskScheduler.Default);
        };
    }

    private void OnGamesChanged() => Dispatcher.InvokeAsync(RefreshGames);
    private void OnNotesChanged() => Dispatcher.InvokeAsync(RefreshNotes);
    private void OnServersChanged() => Dispatcher.InvokeAsync(RefreshRejoin);
    private void OnPlaytimeChanged() => Dispatcher.InvokeAsync(ShowStreak);
    private void OnCurrentGameChanged() => Dispatcher.InvokeAsync(ShowCurrentGame);
    private void OnAccountChanged() => Dispatcher.InvokeAsync(ShowGreeting);

    private void Play_Click(object sender, RoutedEventArgs e) => Launch("");

    private void LookUp_Click(object sender, RoutedEventArgs e) => new ProfileWindow { Owner = Window.GetWindow(this) }.Show();

    /// <summary>Launches from the main window with its progress, or from wherever this page is.</summary>
    private void Launch(string link)
    {
        if (Window.GetWindow(this) is MainWindow main) main.LaunchRoblox(link);
        else App.LaunchFromAnywhere(link);
    }

    /// <summary>Greets the signed-in account, else the saved or Windows name.</summary>
    private void ShowGreeting() => GreetingText.Text = UserIdentity.Greeting(AppSettings.Current);

    private void ShowStatus() => StatusText.Text = _main?.RobloxStatus ?? "";

    private void ShowStreak()
    {
        var (count, playedToday) = Streak.Current();
        StreakText.Visibility = count > 0 ? Visibility.Visible : Visibility.Collapsed;
        StreakText.Text = $"{count}-day play streak" + (playedToday ? "" : ": play today to keep it going");
    }

    private void RefreshRejoin()
    {
        RejoinHost.Children.Clear();
        if (PlusUi.RejoinCard() is { } card) RejoinHost.Children.Add(card);
    }

    // ---- Now playing -------------------------------------------------

    /// <summary>Samples Roblox's CPU, memory and GPU off the UI thread, one sample at a time.</summary>
    private async void LiveTick(object? sender, EventArgs e)
    {
        if (_monitor is not { } monitor || !_sampling.IsCompleted) return;
        try
        {
            _sampling = Task.Run(monitor.Sample);
            _live = await _sampling;
        }
        catch (Exception ex)
        {
            Log.Warn("Live monitor: " + ex.Message);
            _live = null;
        }
        ShowCurrentGame();
    }

    /// <summary>The card shows while Roblox runs or a game is known; the live line, with how long Roblox has run, only while it runs.</summary>
    private void ShowCurrentGame()
    {
        var game = App.CurrentGame;
        var details = App.CurrentGameDetails;
        NowPlayingCard.Visibility = game is not null || _live is not null ? Visibility.Visible : Visibility.Collapsed;

        NowPlayingName.Text = details?.Name ?? (game is null ? "Roblox is open" : "Game " + game.UniverseId);
        NowPlayingServer.Text = game is null
            ? "Not in a game yet"
            : "Joined " + Ago(game.Joined) + (App.CurrentServerLocation is { } place ? " · server in " + place : "");
        if (details?.Icon != _iconUrl)
        {
            _iconUrl = details?.Icon;
            NowPlayingIcon.Source = Picture(_iconUrl);
        }

        LiveText.Visibility = _live is null ? Visibility.Collapsed : Visibility.Visible;
        if (_live is { } live)
            LiveText.Text = $"CPU {live.Cpu:0}%  ·  RAM {live.RamMb:#,0} MB" + (live.Gpu is { } gpu ? $"  ·  GPU {gpu:0}%" : "")
                + "  ·  running for " + SessionFormat.Duration((DateTime.Now - live.StartedAt).TotalMinutes);
    }

    // ---- Games -------------------------------------------------------

    /// <summary>Pinned games first, then recent ones, as Favorites.HomeList orders them.</summary>
    private void RefreshGames()
    {
        // A note still being typed is kept before its box is replaced.
        foreach (var box in _noteBoxes) SaveNote(box);
        _noteBoxes.Clear();
        GameList.Children.Clear();

        var games = Favorites.HomeList(12);
        GamesEmpty.Visibility = games.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        var notes = GameNotes.Load();
        foreach (var (game, pinned) in games)
            GameList.Children.Add(GameCard(game, pinned, notes.GetValueOrDefault(game.UniverseId, "")));
    }

    private Border GameCard(RecentGame game, bool pinned, string note)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var icon = new Border { Width = 44, Height = 44, CornerRadius = new CornerRadius(8), VerticalAlignment = VerticalAlignment.Top };
        icon.SetResourceReference(Border.BackgroundProperty, "SurfaceHoverBrush");
        if (Picture(game.Icon) is { } picture) icon.Child = new Image { Source = picture, Stretch = Stretch.UniformToFill };
        grid.Children.Add(icon);

        var info = new StackPanel { Margin = new Thickness(12, 0, 12, 0) };
        var name = new TextBlock { Text = game.Name, FontSize = 14, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis };
        name.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
        info.Children.Add(name);
        var meta = new TextBlock
        {
            Text = (pinned ? "Pinned · " : "") + "played " + Ago(game.LastPlayed) + " · " + (game.Plays == 1 ? "1 play" : $"{game.Plays} plays"),
            Style = (Style)FindResource("MutedText"),
        };
        info.Children.Add(meta);
        info.Children.Add(NoteBox(game.UniverseId, note));
        Grid.SetColumn(info, 1);
        grid.Children.Add(info);

        var actions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Top };
        var pin = new Button
        {
            Style = (Style)FindResource("GhostButton"),
            Padding = new Thickness(9, 6, 9, 6),
            Margin = new Thickness(0, 0, 8, 0),
            ToolTip = pinned ? "Unpin" : "Pin to the top",
            Content = new TextBlock { Text = pinned ? "\uE77A" : "\uE718", Style = (Style)FindResource("Icon"), FontSize = 13 },
        };
        // The list rebuilds from Favorites.Changed; a pin refused at the limit changes nothing.
        pin.Click += (_, _) =>
        {
            if (!Favorites.Toggle(game) && !pinned) meta.Text = "You can pin up to 12 games";
        };
        actions.Children.Add(pin);
        IconButton("\uE774", "Servers").Click += (_, _) => _main?.ShowServers(game);
        IconButton("\uE7F4", "Desktop shortcut").Click += async (_, _) =>
        {
            try
            {
                await GameShortcuts.CreateOnDesktopAsync(game);
                ToastWindow.Show("Shortcut added", game.Name, "Double-click it on your desktop to play", game.Icon);
            }
            catch (Exception ex)
            {
                Log.Warn($"Game shortcut failed: {ex.Message}");
                meta.Text = "Couldn't add the shortcut: " + ex.Message;
            }
        };
        var play = new Button { Style = (Style)FindResource("PrimaryButton"), Content = "Play", Padding = new Thickness(16, 6, 16, 6) };
        play.Click += (_, _) => Launch(game.LaunchLink);
        actions.Children.Add(play);
        Grid.SetColumn(actions, 2);
        grid.Children.Add(actions);

        return new Border
        {
            Style = (Style)FindResource("Card"),
            Padding = new Thickness(12),
            Margin = new Thickness(0, 0, 0, 10),
            Child = grid,
        };

        Button IconButton(string glyph, string tip)
        {
            var button = new Button
            {
                Style = (Style)FindResource("GhostButton"),
                Padding = new Thickness(9, 6, 9, 6),
                Margin = new Thickness(0, 0, 8, 0),
                ToolTip = tip,
                Content = new TextBlock { Text = glyph, Style = (Style)FindResource("Icon"), FontSize = 13 },
            };
            actions.Children.Add(button);
            return button;
        }
    }

    /// <summary>The game's private note, saved when the box loses focus; a hint shows while it is empty.</summary>
    private FrameworkElement NoteBox(long universeId, string note)
    {
        var box = new TextBox
        {
            Text = note,
            Tag = universeId,
            MaxLength = 5000,
            TextWrapping = TextWrapping.Wrap,
            FontSize = 12.5,
            Padding = new Thickness(8, 4, 8, 4),
            ToolTip = "Your private note for this game",
        };
        var hint = new TextBlock
        {
            Text = "Add a note: codes, settings, anything",
            Style = (Style)FindResource("MutedText"),
            IsHitTestVisible = false,
            Margin = new Thickness(10, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        void ShowHint() => hint.Visibility = box.Text.Length == 0 && !box.IsKeyboardFocused ? Visibility.Visible : Visibility.Collapsed;
        box.TextChanged += (_, _) => ShowHint();
        box.GotKeyboardFocus += (_, _) => ShowHint();
        box.LostKeyboardFocus += (_, _) =>
        {
            ShowHint();
            SaveNote(box);
        };
        ShowHint();
        _noteBoxes.Add(box);

        var host = new Grid { Margin = new Thickness(0, 8, 0, 0) };
        host.Children.Add(box);
        host.Children.Add(hint);
        return host;
    }

    private static void SaveNote(TextBox box)
    {
        var universeId = (long)box.Tag;
        if (box.Text != GameNotes.Get(universeId)) GameNotes.Set(universeId, box.Text);
    }

    /// <summary>A note saved anywhere shows here; the box being typed in is left alone.</summary>
    private void RefreshNotes()
    {
        var notes = GameNotes.Load();
        foreach (var box in _noteBoxes.Where(b => !b.IsKeyboardFocused))
            box.Text = notes.GetValueOrDefault((long)box.Tag, "");
    }

    /// <summary>A picture from its web address; it downloads by itself, and a bad address shows none.</summary>
    internal static BitmapImage? Picture(string? url)
    {
        if (string.IsNullOrEmpty(url) || !Uri.TryCreate(url, UriKind.Absolute, out var uri)) return null;
        try
        {
            var image = new BitmapImage();
            image.BeginInit();
            image.UriSource = uri;
            image.DecodePixelWidth = 112;
            image.EndInit();
            return image;
        }
        catch (Exception ex)
        {
            Log.Warn("Game icon: " + ex.Message);
            return null;
        }
    }

    // ---- Helpers the other pages use ---------------------------------

    /// <summary>Opens a folder in Explorer, creating it first so a folder not made yet still opens.</summary>
    public static void OpenFolder(string path)
    {
        try
        {
            Directory.CreateDirectory(path);
            Process.Start("explorer.exe", "\"" + path + "\"");
        }
        catch (Exception ex)
        {
            Log.Warn($"Couldn't open {path}: {ex.Message}");
        }
    }

    /// <summary>
    /// How long ago, in short words: "just now", "5 min ago", "3 h ago", "yesterday", "4 days ago",
    /// then the date from 30 days on. A time in the future reads "just now".
    /// </summary>
    public static string Ago(DateTime when)
    {
        var ago = DateTime.Now - when;
        if (ago.TotalMinutes < 1) return "just now";
        if (ago.TotalHours < 1) return $"{(int)ago.TotalMinutes} min ago";
        if (ago.TotalDays < 1) return $"{(int)ago.TotalHours} h ago";
        if (ago.TotalDays < 2) return "yesterday";
        if (ago.TotalDays < 30) return $"{(int)ago.TotalDays} days ago";
        return when.ToString("d MMM yyyy");
    }
}
