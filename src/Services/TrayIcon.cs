using System.Windows.Threading;
using Forms = System.Windows.Forms;

namespace Branetor.Services;

/// <summary>
/// The notification-area icon during a play session: shows the game being played, starts a few of
/// the player's games from its menu, and opens the main window on a click or from its menu. Lives on
/// the UI thread; calls from elsewhere are passed there.
/// </summary>
public sealed class TrayIcon : IDisposable
{
    private readonly Dispatcher _dispatcher;
    private readonly Forms.NotifyIcon _icon;
    private readonly Forms.ContextMenuStrip _menu;
    private readonly Forms.ToolStripMenuItem _game;
    private bool _disposed;

    public TrayIcon()
    {
        _dispatcher = System.Windows.Application.Current.Dispatcher;
        _game = new Forms.ToolStripMenuItem("Not in a game") { Enabled = false };
        _menu = new Forms.ContextMenuStrip();
        _menu.Items.Add(_game);
        _menu.Items.Add(new Forms.ToolStripSeparator());
        // Quick launch: the first games of the home page's list.
        foreach (var (game, _) in Favorites.HomeList(5).Take(5))
            _menu.Items.Add("Play " + game.Name, null, (_, _) => App.LaunchFromAnywhere(game.LaunchLink));
        _menu.Items.Add("Open Branetor", null, (_, _) => App.ShowMainWindow());
        _icon = new Forms.NotifyIcon
        {
            Icon = LoadIcon(),
            Text = "Branetor",
            ContextMenuStrip = _menu,
            Visible = true,
        };
        _icon.MouseClick += (_, e) =>
        {
            if (e.Button == Forms.MouseButtons.Left) App.ShowMainWindow();
        };
    }

    /// <summary>The exe's own icon, or Windows' generic one.</summary>
    private static System.Drawing.Icon LoadIcon()
    {
        try
        {
            if (Environment.ProcessPath is { } exe && System.Drawing.Icon.ExtractAssociatedIcon(exe) is { } icon) return icon;
        }
        catch (Exception ex)
        {
            Log.Info("Tray icon image: " + ex.Message);
        }
        return System.Drawing.SystemIcons.Application;
    }

    /// <summary>Shows the game in the tooltip and menu; null clears it.</summary>
    public void SetGame(string? gameName)
    {
        if (!_dispatcher.CheckAccess())
        {
            _dispatcher.InvokeAsync(() => SetGame(gameName));
            return;
        }
        if (_disposed) return;
        _game.Text = gameName is null ? "Not in a game" : "Playing " + gameName;
        var tip = gameName is null ? "Branetor" : "Branetor · " + gameName;
        // The notification area cuts tooltips off at 63 characters.
        _icon.Text = tip.Length > 63 ? tip[..62] + "…" : tip;
    }

    public void Dispose()
    {
        if (!_dispatcher.CheckAccess())
        {
            _dispatcher.Invoke(Dispose);
            return;
        }
        if (_disposed) return;
        _disposed = true;
        // Hidden first, so no stale icon stays in the tray until the mouse passes over it.
        _icon.Visible = false;
        _icon.Dispose();
        _menu.Dispose();
    }
}
