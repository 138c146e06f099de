using System.Windows;

namespace Branetor;

/// <summary>The offer to rejoin after Roblox crashed mid-game; Rejoin is true when the player takes it.</summary>
public partial class RejoinWindow : Window
{
    public bool Rejoin { get; private set; }

    public RejoinWindow(string gameName)
    {
        InitializeComponent();
        Message.Text = "Roblox stopped while you were playing " + gameName + ". Jump back in?";
    }

    private void Rejoin_Click(object sender, RoutedEventArgs e)
    {
        Rejoin = true;
        Close();
    }

    private void NotNow_Click(object sender, RoutedEventArgs e) => Close();
}
