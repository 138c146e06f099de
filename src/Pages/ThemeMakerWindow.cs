using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Branetor.Services;
using Branetor.Settings;
using Branetor.Theming;

namespace Branetor.Pages;

/// <summary>
/// A theme made in a few clicks. Four colours go in and Branetor draws the
/// rest. A second accent can be switched on so the accent glides between two
/// colours. The result is previewed live, can be shared as a code, and is
/// saved to the settings.
/// </summary>
public sealed class ThemeMakerWindow : Window
{
    private readonly ThemeDesign _design;
    private readonly TextBox _name;
    private readonly Dictionary<string, (TextBox box, Border swatch)> _colors = new();
    private readonly CheckBox _animate;
    private readonly FrameworkElement _accent2Row;
    private readonly TextBox _code;
    private readonly TextBlock _note;
    private readonly Border _preview;
    private bool _loading;

    /// <summary>
    /// Start points, named after what they look like.
    /// </summary>
    private static readonly (string id, ThemeDesign design)[] Starts =
    {
        ("Midnight", new ThemeDesign { Name = "Midnight", Background = "#0E1020", Surface = "#171A30", Text = "#EEF0FF", Accent = "#6C8CFF" }),
        ("Forest",   new ThemeDesign { Name = "Forest",   Background = "#0F1612", Surface = "#18231C", Text = "#ECF5EE", Accent = "#4ADE80" }),
        ("Ember",    new ThemeDesign { Name = "Ember",    Background = "#170F0D", Surface = "#241815", Text = "#FFF1EA", Accent = "#FF7A3D", Accent2 = "#F43F5E" }),
        ("Paper",    new ThemeDesign { Name = "Paper",    Background = "#F6F3EE", Surface = "#FFFFFF", Text = "#1F1B16", Accent = "#C2410C" }),
        ("Candy",    new ThemeDesign { Name = "Candy",    Background = "#1A1022", Surface = "#261732", Text = "#FFF0FA", Accent = "#FF6FD8", Accent2 = "#7DD3FC" }),
    };

    public ThemeMakerWindow()
    {
        Ui.Prepare(this, "Theme maker", 760);

        // Edit a copy of what the user already has, so opening this page and
        // closing it with the cross cannot quietly change their theme.
        _design = AppSettings.Current.MadeTheme?.Copy() ?? FromCurrentTheme();

        _name = new TextBox { Margin = new Thickness(0, 6, 0, 0) };

        _animate = new CheckBox { Content = "Glide between two accent colours" };
        _code = new TextBox { Margin = new Thickness(0, 6, 8, 0) };

        _note = new TextBlock
        {
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 8, 0, 0),
        };

        _preview = new Border { Width = 300, CornerRadius = new CornerRadius(16), Padding = new Thickness(18), ClipToBounds = true };

        _name.Style     = (Style)FindResource("Field");
        _code.Style     = (Style)FindResource("Field");
        _code.FontFamily = new FontFamily("Consolas");
        _animate.Style  = (Style)FindResource("ChipToggle");
        _note.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");

        // Left: the controls. Right: a window that looks like a Branetor window.
        var controls = new StackPanel();
        controls.Children.Add(Ui.Label("Name"));
        controls.Children.Add(_name);

        controls.Children.Add(Ui.Label("Start from", 18));
        var starts = new WrapPanel { Margin = new Thickness(-3, 6, 0, 0) };
        foreach (var (id, design) in Starts)
        {
            var b = Ui.Ghost(id);
            b.Margin = new Thickness(3);
            b.Padding = new Thickness(12, 5, 12, 6);
            // A copy is loaded, although Load copies field by field into _design anyway, so the shared
            // preset in Starts is never the object being edited.
            b.Click += (_, _) => { Load(design.Copy()); _note.Text = ""; };
            starts.Children.Add(b);
        }
        controls.Children.Add(starts);

        controls.Children.Add(ColorRow("Background", "Background", "Behind everything"));
        controls.Children.Add(ColorRow("Surface", "Cards", "Cards and the sidebar"));
        controls.Children.Add(ColorRow("Text", "Text", "Grey text is blended from this and the background"));
        controls.Children.Add(ColorRow("Accent", "Accent", "Buttons, switches and highlights"));

        _animate.Margin = new Thickness(0, 14, 0, 0);
        _animate.HorizontalAlignment = HorizontalAlignment.Left;
        _animate.Click += (_, _) =>
        {
            // Unticking clears Accent2 so the saved theme has no second accent. Ticking keeps any
            // earlier second accent and falls back to the same default colour that Load shows in
            // the hidden row.
            _design.Accent2 = _animate.IsChecked == true ? (_design.Accent2 ?? "#5EF2FF") : null;
            // Load is used rather than a plain Preview so the row's visibility and the box text
            // follow the new Accent2.
            Load(_design);
        };
        controls.Children.Add(_animate);
        _accent2Row = ColorRow("Accent2", "Second accent", "The accent glides to this and back");
        controls.Children.Add(_accent2Row);

        var right = new StackPanel { Margin = new Thickness(26, 0, 0, 0) };
        right.Children.Add(_preview);

        right.Children.Add(Ui.Label("Share", 18));
        right.Children.Add(Ui.Muted("Copy your code to send it, or paste a friend's and press Load.", 4));
        var codebar = new Grid();
        codebar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        codebar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        codebar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        codebar.Children.Add(_code);
        var load = Ui.Ghost("Load");
        load.Margin = new Thickness(0, 6, 6, 0);
        load.Click += (_, _) => LoadCode();
        Grid.SetColumn(load, 1);
        codebar.Children.Add(load);
        var copy = Ui.Ghost("Copy mine");
        copy.Margin = new Thickness(0, 6, 0, 0);
        copy.Click += (_, _) => CopyCode();
        Grid.SetColumn(copy, 2);
        codebar.Children.Add(copy);
        right.Children.Add(codebar);
        right.Children.Add(_note);

        var body = new Grid { Margin = new Thickness(0, 16, 0, 0) };
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(344) });
        body.Children.Add(controls);
        Grid.SetColumn(right, 1);
        body.Children.Add(right);

        var cancel = Ui.Ghost("Cancel");
        cancel.IsCancel = true;
        var save = Ui.Primary("Save and use");
        save.IsDefault = true;
        save.Click += (_, _) => Save();

        var root = new StackPanel { Margin = new Thickness(24, 20, 24, 20) };
        root.Children.Add(Ui.Heading("Theme maker"));
        root.Children.Add(Ui.Muted("Pick four colours and Branetor works out the rest. Your theme appears in Settings → Theme."));
        root.Children.Add(body);
        root.Children.Add(Ui.Buttons(cancel, save));

        // The form is tall. It scrolls rather than shrinking.
        Content = new ScrollViewer { Content = root, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MaxHeight = 820 };

        // Name edits update the design and the preview, but not while Load is setting the box
        // itself.
        _name.TextChanged += (_, _) => { if (!_loading) { _design.Name = _name.Text; Preview(); } };

        // Fills every box, swatch and the preview from the starting design. This must run after
        // every ColorRow has been added, since Set looks each key up in _colors.
        Load(_design);
    }

    /// <summary>Today's look, so the maker opens on something true to the app rather than blank.</summary>
    private static ThemeDesign FromCurrentTheme()
    {
        // Alpha is dropped; only R, G and B go into the hex code.
        static string Hex(Color c) => ColorText.ToHex(c.R, c.G, c.B);
        var t = ThemeManager.Current;
        return new ThemeDesign { Name = "My theme", Background = Hex(t.Background), Surface = Hex(t.Surface), Text = Hex(t.Text), Accent = Hex(t.Accent) };
    }

    // Row building

    /// <summary>One colour: a swatch, its name and a box to type a hex code into.</summary>
    private FrameworkElement ColorRow(string key, string label, string hint)
    {
        var box = new TextBox { Width = 110, Style = (Style)FindResource("Field"), FontFamily = new FontFamily("Consolas") };
        var swatch = new Border
        {
            Width = 34,
            Height = 34,
            CornerRadius = new CornerRadius(10),
            BorderThickness = new Thickness(1),
            Margin = new Thickness(0, 0, 10, 0),
        };
        swatch.SetResourceReference(Border.BorderBrushProperty, "BorderBrush");

        // The key is the name Load and the switch below look the row up by; a row added with a new
        // key would need a matching case there.
        _colors[key] = (box, swatch);

        box.TextChanged += (_, _) =>
        {
            // Text that does not parse leaves the design and the swatch as they were, so a
            // half-typed code such as "#6C8" never reaches the theme. What is stored is the
            // normalised form from ToHex, not what was typed.
            if (_loading || ColorText.Parse(box.Text) is not { } rgb) return;
            var hex = ColorText.ToHex(rgb.r, rgb.g, rgb.b);
            switch (key)
            {
                case "Background": _design.Background = hex; break;
                case "Surface": _design.Surface = hex; break;
                case "Text": _design.Text = hex; break;
                case "Accent": _design.Accent = hex; break;
                case "Accent2": _design.Accent2 = hex; break;
            }
            // The swatch only changes here and in Load, so it always shows the last colour that
            // parsed, not the raw text.
            swatch.Background = Ui.Hex(hex);
            Preview();
        };

        var grid = new Grid { Margin = new Thickness(0, 14, 0, 0) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        grid.Children.Add(swatch);
        var words = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        words.Children.Add(Ui.Label(label));
        words.Children.Add(Ui.Muted(hint, 1));
        Grid.SetColumn(words, 1);
        grid.Children.Add(words);

        box.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(box, 2);
        grid.Children.Add(box);
        return grid;
    }

    private void Load(ThemeDesign design)
    {
        // Set for the whole refill so the TextChanged handlers on the name and colour boxes return
        // early and do not write half-loaded values back into _design or call Preview once per field.
        _loading = true;
        // The second-accent checkbox calls Load(_design) to refresh the rows, and copying a design onto
        // itself would be wasted work, so that case skips straight to updating the controls.
        if (!ReferenceEquals(design, _design))
        {
            // Copy field by field rather than swapping the object out, since
            // the colour rows write into this one.
            _design.Name = design.Name;
            _design.Background = design.Background;
            _design.Surface = design.Surface;
            _design.Text = design.Text;
            _design.Accent = design.Accent;
            _design.Accent2 = design.Accent2;
        }
        _name.Text = _design.Name;
        void Set(string key, string hex)
        {
            var (box, swatch) = _colors[key];
            box.Text = hex;
            if (ColorText.Parse(hex) is { } rgb) swatch.Background = Ui.Hex(ColorText.ToHex(rgb.r, rgb.g, rgb.b));
        }
        Set("Background", _design.Background);
        Set("Surface", _design.Surface);
        Set("Text", _design.Text);
        Set("Accent", _design.Accent);
        // The second-accent box always shows a colour, even when the theme has none, so ticking
        // the checkbox later reveals a row that is already filled in.
        Set("Accent2", _design.Accent2 ?? "#5EF2FF");
        // The checkbox and the row's visibility both follow whether Accent2 is null, so the
        // checkbox state and the design cannot disagree after a preset or a code is loaded.
        _animate.IsChecked = _design.Accent2 != null;
        _accent2Row.Visibility = _design.Accent2 != null ? Visibility.Visible : Visibility.Collapsed;
        // Cleared before Preview so later typing is handled again; nothing between here and the
        // set above throws on the paths shown, which keeps the flag from sticking on.
        _loading = false;

        Preview();
    }

    /// <summary>A small scene drawn in a theme, so what is made can be seen before it is used.</summary>
    private void Preview()
    {
        static Brush B(Color color) => new SolidColorBrush(color);
        // The preview is rebuilt in full from _design on every change, so it is the only place where
        // the derived colours, such as the border, muted text and text on the accent, are seen
        // before saving.
        var t = ThemeMaker.Build(_design);
        _preview.Background = B(t.Background);
        _preview.BorderBrush = B(t.Border);
        _preview.BorderThickness = new Thickness(1);
        var accentCycle = t.AccentCycle;
        // With two or more accent colours, the button and the toggle show the first two as a
        // horizontal gradient, hinting at the glide; otherwise they use the plain accent.
        Brush accentFill = accentCycle is { Length: > 1 }
            ? new LinearGradientBrush(accentCycle[0], accentCycle[1], 0)
            : B(t.Accent);

        var stack = new StackPanel();
        stack.Children.Add(new TextBlock { Text = "Good evening", FontSize = 12, Foreground = B(t.TextMuted) });
        stack.Children.Add(new TextBlock { Text = "Ready to play", FontSize = 24, FontWeight = FontWeights.SemiBold, Foreground = B(t.Text), Margin = new Thickness(0, 2, 0, 12) });

        var button = new Border { CornerRadius = new CornerRadius(12), Padding = new Thickness(18, 9, 18, 10), Background = accentFill, HorizontalAlignment = HorizontalAlignment.Left };
        button.Child = new TextBlock { Text = "▶  Play Roblox", FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = B(t.OnAccent) };
        stack.Children.Add(button);

        var row = new Grid();
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var label = new StackPanel();
        label.Children.Add(new TextBlock { Text = "Anti-AFK", FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = B(t.Text) });
        label.Children.Add(new TextBlock { Text = "Stay in the server", FontSize = 11.5, Foreground = B(t.TextMuted) });
        row.Children.Add(label);
        var toggle = new Border { Width = 38, Height = 21, CornerRadius = new CornerRadius(11), Background = accentFill, VerticalAlignment = VerticalAlignment.Center };
        toggle.Child = new Border { Width = 15, Height = 15, CornerRadius = new CornerRadius(8), Background = B(t.OnAccent), HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 0, 3, 0) };
        Grid.SetColumn(toggle, 1);
        row.Children.Add(toggle);
        stack.Children.Add(new Border { Margin = new Thickness(0, 16, 0, 0), Padding = new Thickness(14, 12, 14, 12), CornerRadius = new CornerRadius(12), Background = B(t.Surface), BorderBrush = B(t.Border), BorderThickness = new Thickness(1), Child = row });

        stack.Children.Add(new TextBlock { Text = t.Name, FontSize = 11, Foreground = B(t.TextMuted), Margin = new Thickness(0, 12, 0, 0), HorizontalAlignment = HorizontalAlignment.Right });
        _preview.Child = stack;
    }

    // Code, copy, save

    private void CopyCode()
    {
        // The code is always made from the current design, so any text in the box, including a
        // friend's pasted code, is replaced.
        _code.Text = ThemeMaker.ToCode(_design);
        try
        {
            Clipboard.SetText(_code.Text);
            _note.Text = "Copied. Friends paste it here and press Load (they need 100 hours too).";
        }
        catch
        {
            _note.Text = "Couldn't reach the clipboard: copy the code from the box.";
        }
    }

    private void LoadCode()
    {
        // A null result means the text was not read as a theme code; the design and the controls
        // stay as they were.
        var loaded = ThemeMaker.FromCode(_code.Text);
        if (loaded is null)
        {
            _note.Text = "That isn't a Branetor theme code. They start with SOUL-.";
            return;
        }

        // The loaded design replaces every field, including Accent2, so an old second accent does
        // not carry over.
        Load(loaded);
        _note.Text = $"Loaded \"{loaded.Name}\". Save and use it, or tweak it first.";
    }

    private void Save()
    {
        // A copy goes in, so later edits here don't touch the saved theme.
        AppSettings.Current.MadeTheme = _design.Copy();
        // The dialog is only marked as accepted once saving has been called; Cancel or the cross
        // leaves MadeTheme as it was.
        AppSettings.Save();
        DialogResult = true;
    }
}
