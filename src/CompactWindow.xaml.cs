using System.Windows;
using Branetor.Pages;

namespace Branetor;

/// <summary>
/// The small home for those who start compact (AppSettings.StartCompact): Play, the game being
/// played, and the way back to the full window.
/// </summary>
public partial class CompactWindow : Window
{
    public CompactWindow()
    {
        InitializeComponent();
        ShowCurrentGame();
        // The game changes on the session's threads; the window stops listening once closed.
        App.CurrentGameChanged += OnCurrentGameChanged;
        Closed += (_, _) => App.CurrentGameChanged -= OnCurrentGameChanged;
        Loaded += (_, _) => MainWindow.ShowWhatsNewOnce(this);
    }

    private void OnCurrentGameChanged() => Dispatcher.InvokeAsync(ShowCurrentGame);

    private void ShowCurrentGame()
    {
        var game = App.CurrentGame;
        GameText.Text = game is null ? "Nothing right now" : App.CurrentGameDetails?.Name ?? "Game " + game.UniverseId;
        ServerText.Text = game is null
            ? "Press Play to start Roblox"
            : "Joined " + HomePage.Ago(game.Joined) + (App.CurrentServerLocation is { } place ? " · server in " + place : "");
    }

    private void Play_Click(object sender, RoutedEventArgs e) => App.LaunchFromAnywhere("");

    // A page is named so ShowMainWindow opens the full window instead of focusing this compact one,
    // which SwitchToFull then closes.
    private void Full_Click(object sender, RoutedEventArgs e) => App.SwitchToFull("home");
}
