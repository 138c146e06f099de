using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.Windows.Threading;
using Branetor.Controls;
using Branetor.Pages;
using Branetor.Services;
using Branetor.Settings;

namespace Branetor;

/// <summary>
/// The full launcher window: a sidebar of pages, the open page with the seasonal decor over it,
/// Roblox's status, and the progress of a launch started from here.
/// </summary>
public partial class MainWindow : Window
{
    private const double SidebarWidth = 220;
    private const double CollapsedSidebarWidth = 72;

    /// <summary>What's new opens once per run after a self-update, from whichever home window opens first.</summary>
    private static bool _whatsNewShown;

    /// <summary>Each page is built the first time it is opened and kept for the window's life.</summary>
    private readonly Dictionary<string, UserControl> _pages = [];
    private CancellationTokenSource? _launch;
    private DispatcherTimer? _installWatch;
    private bool _preinstalling;

    public MainWindow()
    {
        InitializeComponent();
        ApplySidebar();
        UpdateBadges();
        AppSettings.Current.PropertyChanged += OnSettingChanged;
        Loaded += (_, _) =>
        {
            // New Roblox builds and game updates are reported while the launcher is open too.
            App.StartRobloxUpdateAlerts();
            RefreshRobloxStatus();
            ShowWhatsNewOnce(this);
        };
        Closed += (_, _) =>
        {
            // The pages' switches write AppSettings through their bindings; this keeps them.
            AppSettings.Save();
            AppSettings.Current.PropertyChanged -= OnSettingChanged;
            _installWatch?.Stop();
        };
        NavigateTo("home");
    }

    /// <summary>The line that describes Roblox's install, as the sidebar shows it.</summary>
    public string RobloxStatus { get; private set; } = "";

    /// <summary>Raised on the UI thread whenever <see cref="RobloxStatus"/> changes.</summary>
    public event Action? RobloxStatusChanged;

    /// <summary>Opens a page by its key: home, servers, mods, performance, sessions, integrations or settings.</summary>
    public void NavigateTo(string page)
    {
        var item = NavList.Children.OfType<NavItem>().FirstOrDefault(n => (string)n.Tag == page);
        if (item is null)
        {
            Log.Warn("No page called " + page);
            return;
        }
        // Checking the item raises Nav_Checked, which shows the page.
        item.IsChecked = true;
    }

    /// <summary>Opens the Servers page on <paramref name="game"/>'s public servers.</summary>
    public void ShowServers(RecentGame game)
    {
        NavigateTo("servers");
        if (_pages.GetValueOrDefault("servers") is ServersPage servers) servers.Load(game);
    }

    private void Nav_Checked(object sender, RoutedEventArgs e)
    {
        if (sender is not NavItem { Tag: string key }) return;
        if (!_pages.TryGetValue(key, out var page))
        {
            page = key switch
            {
                "home" => new HomePage(),
                "servers" => new ServersPage(),
                "mods" => new ModsPage(),
                "performance" => new PerformancePage(),
                "sessions" => new SessionsPage(),
                "integrations" => new IntegrationsPage(),
                "settings" => new SettingsPage(),
                _ => throw new ArgumentException("No page called " + key),
            };
            _pages[key] = page;
        }
        PageHost.Content = page;
    }

    // ---- Sidebar -----------------------------------------------------

    private void Collapse_Click(object sender, RoutedEventArgs e)
    {
        AppSettings.Current.SidebarCollapsed = !AppSettings.Current.SidebarCollapsed;
        AppSettings.Save();
        ApplySidebar();
    }

    /// <summary>A collapsed sidebar keeps only the icons, the status dot and the buttons.</summary>
    private void ApplySidebar()
    {
        var collapsed = AppSettings.Current.SidebarCollapsed;
        var shown = collapsed ? Visibility.Collapsed : Visibility.Visible;
        Sidebar.Width = collapsed ? CollapsedSidebarWidth : SidebarWidth;
        Resources["NavLabelVisibility"] = shown;
        LogoBox.Visibility = shown;
        BrandText.Visibility = shown;
        StatusText.Visibility = shown;
        CollapseButton.ToolTip = collapsed ? "Expand the sidebar" : "Collapse the sidebar";
    }

    private void OnSettingChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Settings change on any thread; the tallies are raised with every change.
        if (e.PropertyName == nameof(AppSettings.EnabledMods))
            Dispatcher.InvokeAsync(UpdateBadges);
    }

    /// <summary>The Mods and Performance entries count what is switched on; nothing on shows no badge.</summary>
    private void UpdateBadges()
    {
        var s = AppSettings.Current;
        ModsNav.Badge = s.EnabledMods > 0 ? s.EnabledMods.ToString() : null;
        PerformanceNav.Badge = s.EnabledPerformanceTweaks > 0 ? s.EnabledPerformanceTweaks.ToString() : null;
    }

    private void Compact_Click(object sender, RoutedEventArgs e) => App.SwitchToCompact();

    // ---- Roblox's status ---------------------------------------------

    /// <summary>
    /// Shows whether Roblox is installed, up to date, has an update waiting, or is installing one in
    /// the background. With PreinstallRobloxUpdates on, a waiting update is installed here in the
    /// background. Safe to call from any thread.
    /// </summary>
    public void RefreshRobloxStatus()
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.InvokeAsync(RefreshRobloxStatus);
            return;
        }
        _ = RefreshRobloxStatusAsync();
    }

    private async Task RefreshRobloxStatusAsync()
    {
        if (Installer.IsBusy)
        {
            SetStatus("Installing a Roblox update in the background", ready: false);
            WatchInstall();
            return;
        }

        var installed = AppSettings.Current.InstalledVersion;
        if (!Installer.IsInstalled(installed))
        {
            SetStatus("Roblox installs when you press Play", ready: false);
            return;
        }
        SetStatus("Roblox " + installed.Replace("version-", "") + " is installed", ready: true);

        string latest;
        try
        {
            latest = await RobloxDeployment.GetLatestVersionAsync();
        }
        catch (Exception ex)
        {
            // Offline: what is installed is all there is to say.
            Log.Warn("Roblox status check failed: " + ex.Message);
            return;
        }

        if (latest == installed)
            SetStatus("Roblox is up to date", ready: true);
        else if (Installer.IsInstalled(latest))
            SetStatus("Roblox update ready: it starts with your next Play", ready: true);
        else if (AppSettings.Current.PreinstallRobloxUpdates)
            await PreinstallAsync(latest);
        else
            SetStatus("Roblox update ready: it installs when you press Play", ready: true);
    }

    /// <summary>Installs a new Roblox version ahead of the next Play. A launch meanwhile waits for it.</summary>
    private async Task PreinstallAsync(string version)
    {
        if (_preinstalling) return;
        _preinstalling = true;
        SetStatus("Installing a Roblox update in the background", ready: false);
        try
        {
            await Task.Run(() => Installer.InstallAsync(version, new Progress<LaunchProgress>(), CancellationToken.None));
            Log.Info("Installed Roblox " + version + " in the background");
            _preinstalling = false;
            RefreshRobloxStatus();
        }
        catch (Exception ex)
        {
            // Not retried from here, so a failing download can't loop; Play installs it instead.
            Log.Warn("Background Roblox install failed: " + ex.Message);
            _preinstalling = false;
            SetStatus("Roblox update ready: it installs when you press Play", ready: true);
        }
    }

    /// <summary>While another install holds the installer, checks every few seconds until it is done.</summary>
    private void WatchInstall()
    {
        if (_installWatch is not null) return;
        _installWatch = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        _installWatch.Tick += (_, _) =>
        {
            if (Installer.IsBusy) return;
            _installWatch.Stop();
            _installWatch = null;
            RefreshRobloxStatus();
        };
        _installWatch.Start();
    }

    private void SetStatus(string text, bool ready)
    {
        StatusText.Text = text;
        StatusDot.ToolTip = text;
        StatusDot.SetResourceReference(Shape.FillProperty, ready ? "AccentBrush" : "TextMutedBrush");
        RobloxStatus = text;
        RobloxStatusChanged?.Invoke();
    }

    // ---- Launch ------------------------------------------------------

    /// <summary>
    /// Installs or updates Roblox as needed and starts it with <paramref name="link"/> ("" is a plain
    /// Play), showing the progress at the foot of this window, then watches the session. Only one
    /// launch runs at a time; an error stays on screen until closed.
    /// </summary>
    public async void LaunchRoblox(string link, AppSettings? settings = null)
    {
        if (_launch is not null)
        {
            LaunchPanel.Visibility = Visibility.Visible;
            return;
        }

        using var launch = new CancellationTokenSource();
        _launch = launch;
        LaunchStatus.Text = "Starting Roblox…";
        LaunchBar.IsIndeterminate = true;
        LaunchBar.Visibility = Visibility.Visible;
        LaunchButton.Content = "Cancel";
        LaunchPanel.Visibility = Visibility.Visible;
        var progress = new Progress<LaunchProgress>(p =>
        {
            LaunchStatus.Text = p.Status;
            LaunchBar.IsIndeterminate = p.Percent is null;
            if (p.Percent is { } percent) LaunchBar.Value = percent;
        });

        try
        {
            var roblox = await Bootstrapper.LaunchAsync(link, settings, progress, launch.Token, studio: false);
            _launch = null;
            LaunchPanel.Visibility = Visibility.Collapsed;
            App.WatchRobloxSession(roblox);
            RefreshRobloxStatus();
            // The session watch keeps the app running once this window is closed.
            if (AppSettings.Current.CloseLauncherOnLaunch) Close();
        }
        catch (OperationCanceledException) when (launch.IsCancellationRequested)
        {
            LaunchPanel.Visibility = Visibility.Collapsed;
        }
        catch (Exception ex)
        {
            Log.Error("Launch failed", ex);
            LaunchStatus.Text = "Roblox didn't start: " + ex.Message;
            LaunchBar.Visibility = Visibility.Collapsed;
            LaunchButton.Content = "Close";
        }
        finally
        {
            _launch = null;
        }
    }

    /// <summary>Cancels the launch in progress, or closes the panel once it shows an error.</summary>
    private void LaunchButton_Click(object sender, RoutedEventArgs e)
    {
        if (_launch is { } launch) launch.Cancel();
        else LaunchPanel.Visibility = Visibility.Collapsed;
    }

    // ---- What's new --------------------------------------------------

    /// <summary>After a self-update, the first home window to open shows the changelog, once per run.</summary>
    internal static void ShowWhatsNewOnce(Window owner)
    {
        if (!App.JustUpdated || _whatsNewShown) return;
        _whatsNewShown = true;
        new WhatsNewWindow(Changelog.Entries) { Owner = owner }.Show();
    }
}
