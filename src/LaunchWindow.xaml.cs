using System.Windows;
using Branetor.Services;
using Branetor.Settings;

namespace Branetor;

/// <summary>
/// The small window of a launch that doesn't come from the main window (a link, a shortcut, a rejoin): it shows the
/// launch's progress, hands a started player to the session watch and closes. A failure stays on screen.
/// </summary>
public partial class LaunchWindow : Window
{
    private readonly string _link;
    private readonly AppSettings? _settings;
    private readonly bool _studio;
    /// <summary>Closing the window mid-launch stops the launch.</summary>
    private readonly CancellationTokenSource _cancel = new();

    public LaunchWindow(string link, AppSettings? settings, bool studio = false)
    {
        InitializeComponent();
        _link = link;
        _settings = settings;
        _studio = studio;
        if (studio) TitleText.Text = "Starting Roblox Studio";
        Loaded += async (_, _) => await LaunchAsync();
        Closed += (_, _) => _cancel.Cancel();
    }

    private async Task LaunchAsync()
    {
        var progress = new Progress<LaunchProgress>(p =>
        {
            StatusText.Text = p.Status;
            Bar.IsIndeterminate = p.Percent is null;
            if (p.Percent is { } pct) Bar.Value = pct;
        });
        try
        {
            var process = await Bootstrapper.LaunchAsync(_link, _settings, progress, _cancel.Token, _studio);
            // The watch switches the app to explicit shutdown first, so closing this window doesn't end it.
            if (!_studio) App.WatchRobloxSession(process);
            Close();
        }
        catch (OperationCanceledException) when (_cancel.IsCancellationRequested)
        {
            // The window was closed; nothing to show.
        }
        catch (Exception ex)
        {
            Log.Error("Launch failed", ex);
            TitleText.Text = _studio ? "Roblox Studio didn't start" : "Roblox didn't start";
            StatusText.Visibility = Visibility.Collapsed;
            Bar.Visibility = Visibility.Collapsed;
            ErrorText.Text = ex.Message;
            ErrorText.Visibility = Visibility.Visible;
            CloseButton.Visibility = Visibility.Visible;
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
