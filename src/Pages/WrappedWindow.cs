/*
 * Shows a shareable recap card for one chosen period of play history, with copy-to-clipboard and
 * save-as-PNG actions. The constructor lists the periods from Services.Wrapped.Choices in a
 * dropdown and selects one, and each selection runs ShowPeriod. ShowPeriod computes that period's
 * stats, renders the card bitmap and stores it with its period, and Copy and Save work only from
 * that stored bitmap. The note beside the buttons reports what the last action did.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Branetor.Pages;

/// <summary>
/// Wrapped: a shareable stats card for a chosen period of play history,
/// copied to the clipboard so it drops straight into Discord, or saved as a PNG.
/// </summary>
public sealed class WrappedWindow : Window
{
    private readonly ComboBox _period = Ui.Dropdown();
    private readonly Image _image = new() { Stretch = Stretch.Uniform, MaxHeight = 640 };
    private readonly TextBlock _empty = Ui.Muted("Nothing played in this stretch yet.", 30);
    private readonly TextBlock _note = new() { FontSize = 12, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) };
    private readonly Button _copy = Ui.Primary("Copy");
    private readonly Button _save = Ui.Ghost("Save image");
    private readonly List<Services.WrappedPeriod> _choices;
    /// <summary>
    /// Set together with _shown by ShowPeriod; null when the period had no play, which also
    /// disables both buttons.
    /// </summary>
    private BitmapSource? _card;
    private Services.WrappedPeriod? _shown;

    public WrappedWindow(int start = 0)
    {
        Ui.Prepare(this, "Branetor Wrapped", 560);
        // Smooths the card when Stretch.Uniform and MaxHeight scale it down.
        RenderOptions.SetBitmapScalingMode(_image, BitmapScalingMode.HighQuality);
        _note.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
        _empty.HorizontalAlignment = HorizontalAlignment.Center;

        _choices = Services.Wrapped.Choices(DateTime.Now);
        _period.ItemsSource = _choices.Select(c => c.Label).ToList();
        _period.HorizontalAlignment = HorizontalAlignment.Right;
        _period.MinWidth = 170d;
        _period.Margin = new Thickness(0);
        _period.SelectionChanged += (_, _) => ShowPeriod();

        var header = new Grid();
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.Children.Add(new StackPanel
        {
            Children =
            {
                Ui.Heading("Branetor Wrapped", 20),
                Ui.Muted("Your Roblox recap. Copy it straight into Discord.", 4),
            },
        });
        Grid.SetColumn(_period, 1);
        header.Children.Add(_period);

        var stage = new Border { CornerRadius = new CornerRadius(14), Margin = new Thickness(0, 16, 0, 0), ClipToBounds = true };
        stage.Child = new Grid { Children = { _image, _empty } };

        _copy.Click += (_, _) => Copy();
        _save.Click += (_, _) => Save();

        var close = Ui.Ghost("Close");
        // Lets Escape close the window through this button.
        close.IsCancel = true;
        var buttons = Ui.Buttons(close, _save, _copy);
        // Index 0 puts the status note ahead of the buttons in the row.
        buttons.Children.Insert(0, _note);

        Content = new StackPanel
        {
            Margin = new Thickness(24, 20, 24, 20),
            Children = { header, stage, buttons },
        };
        // Setting the index raises SelectionChanged, so this renders the first card; it runs last
        // so the handler and layout already exist. The clamp keeps a bad start in range: start 5
        // with three choices selects index 2.
        _period.SelectedIndex = Math.Clamp(start, 0, _choices.Count - 1);
    }

    private void ShowPeriod()
    {
        // An index of -1 means nothing is selected, so there is no period to show.
        if (_period.SelectedIndex < 0) return;
        _shown = _choices[_period.SelectedIndex];
        var stats = Services.Wrapped.Compute(_shown);
        _card = stats.Empty ? null : WrappedCard.Render(stats);
        _image.Source = _card;
        _image.Visibility = _card == null ? Visibility.Collapsed : Visibility.Visible;
        _empty.Visibility = _card == null ? Visibility.Visible : Visibility.Collapsed;
        _copy.IsEnabled = _save.IsEnabled = _card != null;
        // A new card clears any note left from the previous one.
        _note.Text = "";
    }

    private async void Copy()
    {
        if (_card == null) return;
        try
        {
            // Failures from the clipboard land in the catch, which points the user to saving
            // instead.
            Clipboard.SetImage(_card);
            _note.Text = "Copied! Paste it with Ctrl+V";
        }
        catch (Exception ex)
        {
            Services.Log.Warn($"Wrapped copy failed: {ex.Message}");
            _note.Text = "Couldn't copy. Try Save image";
        }
        // Clear the confirmation so it doesn't sit there all day.
        await Task.Delay(4000);
        _note.Text = "";
    }

    private void Save()
    {
        // Both are needed: the bitmap to write and the period label for the default file name.
        if (_card == null || _shown == null) return;
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Save your Wrapped",
            FileName = $"Branetor Wrapped {_shown.Label}.png",
            Filter = "PNG image (*.png)|*.png",
            DefaultExt = ".png",
        };
        // ShowDialog returns a nullable bool, so only an explicit true goes on to save.
        if (dlg.ShowDialog(this) != true) return;
        try
        {
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(_card));
            // File.Create overwrites any file already at the chosen path.
            using var file = File.Create(dlg.FileName);
            encoder.Save(file);
            _note.Text = "Saved";
        }
        catch (Exception ex)
        {
            Services.Log.Warn($"Wrapped save failed: {ex.Message}");
            _note.Text = $"Couldn't save: {ex.Message}";
        }
    }
}
