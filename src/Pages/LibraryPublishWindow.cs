using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using Branetor.Services;

namespace Branetor.Pages;

/// <summary>
/// The developer's form that adds a mod to the library: it builds the pack, the previews and the
/// index entry in a local copy of the library's ModLibrary folder (<see cref="ModLibrary.Publish"/>).
/// Uploading that folder is what publishes it.
/// </summary>
public sealed class LibraryPublishWindow : Window
{
    /// <summary>The name of the mod that was added, once the window closes with true.</summary>
    public string? Published { get; private set; }

    private readonly TextBox _library = Field();
    private readonly TextBox _source = Field();
    private readonly TextBox _name = Field();
    private readonly TextBox _author = Field();
    private readonly TextBox _category = Field("Other");
    private readonly TextBox _version = Field("1.0");
    private readonly TextBox _description = Field();
    private readonly TextBox _image = Field();
    private readonly TextBox _sound = Field();
    private readonly TextBlock _error = new()
    {
        Foreground = Brushes.IndianRed,
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 10, 0, 0)
    };

    public LibraryPublishWindow()
    {
        Ui.Prepare(this, "Add to the mod library", 560);

        _author.Text = RobloxAccount.Current?.Username ?? "";
        _description.AcceptsReturn = true;
        _description.TextWrapping = TextWrapping.Wrap;
        _description.MinHeight = 60;

        var panel = new StackPanel { Margin = new Thickness(24, 20, 24, 20) };
        panel.Children.Add(Ui.Heading("Add to the mod library"));
        panel.Children.Add(Ui.Muted("The pack, its previews and the index entry are written into your copy of the ModLibrary folder. Upload that folder to GitHub to publish it."));

        panel.Children.Add(Ui.Label("ModLibrary folder"));
        panel.Children.Add(Browse(_library, () => PickFolder("Choose the ModLibrary folder")));
        panel.Children.Add(Ui.Label("Mod files"));
        panel.Children.Add(Ui.Muted("A folder laid out like Roblox's own, for example content/textures/…", 2));
        panel.Children.Add(Browse(_source, () => PickFolder("Choose the folder with the mod's files")));

        panel.Children.Add(Ui.Label("Name"));
        panel.Children.Add(_name);
        var details = new Grid();
        details.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        details.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        details.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(90) });
        AddColumn(details, 0, "Author", _author);
        AddColumn(details, 1, "Category", _category);
        AddColumn(details, 2, "Version", _version);
        panel.Children.Add(details);
        panel.Children.Add(Ui.Label("Description"));
        panel.Children.Add(_description);

        panel.Children.Add(Ui.Label("Preview image (optional)"));
        panel.Children.Add(Browse(_image, () => PickFile("Choose a preview image", "Images (*.png;*.jpg)|*.png;*.jpg;*.jpeg")));
        panel.Children.Add(Ui.Label("Preview sound (optional)"));
        panel.Children.Add(Browse(_sound, () => PickFile("Choose a preview sound", "Wave sound (*.wav)|*.wav")));
        panel.Children.Add(_error);

        var cancel = Ui.Ghost("Cancel");
        cancel.IsCancel = true;
        var publish = Ui.Primary("Add to the library");
        publish.IsDefault = true;
        publish.Click += (_, _) => Publish();
        panel.Children.Add(Ui.Buttons(cancel, publish));

        Content = panel;
    }

    private void Publish()
    {
        if (string.IsNullOrWhiteSpace(_library.Text) || !Directory.Exists(_library.Text.Trim()))
        {
            _error.Text = "Choose the ModLibrary folder to write into.";
            return;
        }
        if (string.IsNullOrWhiteSpace(_source.Text) || !Directory.Exists(_source.Text.Trim()))
        {
            _error.Text = "Choose the folder with the mod's files.";
            return;
        }

        var mod = new LibraryMod
        {
            Name = _name.Text.Trim(),
            Author = _author.Text.Trim(),
            Category = string.IsNullOrWhiteSpace(_category.Text) ? "Other" : _category.Text.Trim(),
            Version = string.IsNullOrWhiteSpace(_version.Text) ? "1.0" : _version.Text.Trim(),
            Description = _description.Text.Trim(),
        };
        try
        {
            var added = ModLibrary.Publish(_library.Text.Trim(), _source.Text.Trim(), mod,
                Optional(_image.Text), Optional(_sound.Text));
            Published = added.Name;
            DialogResult = true;
        }
        catch (Exception ex)
        {
            // The window stays open with the reason, so the form can be fixed and tried again.
            Log.Warn("Library publish failed: " + ex.Message);
            _error.Text = "Couldn't add it: " + ex.Message;
        }
    }

    private static string? Optional(string text) => string.IsNullOrWhiteSpace(text) ? null : text.Trim();

    private static TextBox Field(string text = "") => new()
    {
        Text = text,
        Style = (Style)Application.Current.Resources["Field"],
        Margin = new Thickness(0, 6, 0, 0),
    };

    private static void AddColumn(Grid grid, int column, string label, TextBox box)
    {
        var stack = new StackPanel { Margin = new Thickness(0, 0, column < 2 ? 8 : 0, 0) };
        stack.Children.Add(Ui.Label(label));
        stack.Children.Add(box);
        Grid.SetColumn(stack, column);
        grid.Children.Add(stack);
    }

    /// <summary>A path box with a Browse button that fills it.</summary>
    private static FrameworkElement Browse(TextBox box, Func<string?> pick)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.Children.Add(box);
        var button = Ui.Ghost("Browse…");
        button.Margin = new Thickness(8, 6, 0, 0);
        button.Click += (_, _) => { if (pick() is { } path) box.Text = path; };
        Grid.SetColumn(button, 1);
        grid.Children.Add(button);
        return grid;
    }

    private string? PickFolder(string title)
    {
        var dialog = new OpenFolderDialog { Title = title };
        return dialog.ShowDialog(this) == true ? dialog.FolderName : null;
    }

    private string? PickFile(string title, string filter)
    {
        var dialog = new OpenFileDialog { Title = title, Filter = filter };
        return dialog.ShowDialog(this) == true ? dialog.FileName : null;
    }
}
