using System.Windows;
using Branetor.Services;

namespace Branetor;

/// <summary>
/// The offer to install Branetor when it was started from somewhere else (a download, say).
/// Installed is true once the copy is in place; App then starts the installed copy and exits.
/// </summary>
public partial class InstallWindow : Window
{
    public bool Installed { get; private set; }

    public InstallWindow()
    {
        InitializeComponent();
        FolderText.Text = (File.Exists(SelfInstaller.InstalledExe) ? "Replaces the copy in " : "Installs to ")
                          + SelfInstaller.InstallFolder;
    }

    private void Install_Click(object sender, RoutedEventArgs e)
    {
        InstallButton.IsEnabled = false;
        try
        {
            SelfInstaller.Install(DesktopShortcut.IsChecked == true);
            Installed = true;
            Close();
        }
        catch (Exception ex)
        {
            Log.Error("Install failed", ex);
            ErrorText.Text = "Branetor couldn't be installed: " + ex.Message
                             + (ex is IOException ? "\nIf Branetor is already open, close it and try again." : "");
            ErrorText.Visibility = Visibility.Visible;
            InstallButton.IsEnabled = true;
        }
    }

    private void RunOnly_Click(object sender, RoutedEventArgs e) => Close();
}
