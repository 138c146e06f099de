using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Branetor.Pages;

/// <summary>
/// Shared chrome for the small auxiliary windows (updater, performance, health, finish setup), so
/// they feel like parts of the same app rather than plain grey dialogs. Nothing here is clever on
/// purpose: it just restyles the native controls.
/// </summary>
internal static class Ui
{
    /// <summary>
    /// Frame an auxiliary window consistently: the app font, the theme colours, and a fixed width
    /// with a height that follows the content.
    /// </summary>
    public static void Prepare(Window window, string title, double width)
    {
        window.Title = title;
        window.Width = width;
        // Height follows the content, so a window built from these helpers grows with whatever is
        // added to it; only the width is fixed by the caller.
        window.SizeToContent = SizeToContent.Height;
        window.ResizeMode = ResizeMode.NoResize;
        // CenterOwner only centres when the caller sets an Owner before showing the window;
        // without one, WPF falls back to its default placement.
        window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        window.ShowInTaskbar = false;
        // A flat surface that follows the active theme.
        window.SetResourceReference(Control.BackgroundProperty, "BackgroundBrush");
        // A direct cast of a resource lookup, so a missing "UiFont" key throws here rather than
        // falling back to a system font.
        window.FontFamily = (FontFamily)Application.Current.Resources["UiFont"];
        TextOptions.SetTextFormattingMode(window, TextFormattingMode.Ideal);
    }

    /// <summary>A titled body heading.</summary>
    public static TextBlock Heading(string text, double size = 20)
    {
        var block = new TextBlock
        {
            Text = text,
            FontSize = size,
            FontWeight = FontWeights.SemiBold,
            FontFamily = (FontFamily)Application.Current.Resources["DisplayFont"],
        };
        // A resource reference rather than a fixed brush, so the text recolours live when the
        // theme swaps "TextBrush".
        block.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
        return block;
    }

    /// <summary>The line above a form control.</summary>
    public static TextBlock Label(string text, double top = 18)
    {
        var block = new TextBlock
        {
            Text = text,
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, top, 0, 0),
        };
        block.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
        return block;
    }

    /// <summary>Secondary, explanatory copy.</summary>
    public static TextBlock Muted(string text, double top = 4)
    {
        var block = new TextBlock
        {
            Text = text,
            FontSize = 12.5,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, top, 0, 0),
        };
        block.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
        return block;
    }

    /// <summary>The accent call-to-action - a pill, like everything else in the app now.</summary>
    public static Button Primary(string text) => new()
    {
        Content = text,
        Style = (Style)Application.Current.Resources["PrimaryButton"],
    };

    /// <summary>A quiet secondary action.</summary>
    public static Button Ghost(string text) => new()
    {
        Content = text,
        Style = (Style)Application.Current.Resources["GhostButton"],
    };
    /// <summary>The app's own pill-shaped dropdown rather than a stock combo box.</summary>
    public static ComboBox Dropdown() => new()
    {
        Style = (Style)Application.Current.Resources["Dropdown"],
        Margin = new Thickness(0, 6, 0, 0),
    };
    /// <summary>A right-aligned row for a window's primary actions.</summary>
    public static StackPanel Buttons(params Button[] buttons)
    {
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Margin = new Thickness(0, 22, 0, 0),
        };
        for (var i = 0; i < buttons.Length; i++)
        {
            // Only the gaps between buttons get a right margin, so the last button sits flush with
            // the window's right edge. With no buttons the row is simply empty.
            if (i < buttons.Length - 1)
            {
                buttons[i].Margin = new Thickness(0, 0, 8, 0);
            }

            panel.Children.Add(buttons[i]);
        }

        return panel;
    }

    /// <summary>A solid brush from a hex colour.</summary>
    public static Brush Hex(string hex) => new SolidColorBrush(
        (Color)ColorConverter.ConvertFromString(hex)!);
}
