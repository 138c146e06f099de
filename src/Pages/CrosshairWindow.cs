/*
 * A WPF dialog that edits one crosshair design, previews it and saves it as either the global
 * crosshair or one game's own crosshair. The constructor builds the whole layout in code, lists
 * targets from GameCrosshairs and RecentGames, then loads the selected target's design into one
 * shared CrosshairDesign. Slider, checkbox, hex box, chip and swatch handlers all write into that
 * instance and call Refresh, which rebuilds the shape chips and colour swatches and renders both
 * previews again. Whenever controls are filled from the design, _loading must be true so their
 * change events don't write partial values back. Save and TurnOff close the dialog by setting
 * DialogResult.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Branetor.Services;
using Branetor.Settings;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using ComboBox = System.Windows.Controls.ComboBox;
using Grid = System.Windows.Controls.Grid;
using Image = System.Windows.Controls.Image;
using Orientation = System.Windows.Controls.Orientation;
using Slider = System.Windows.Controls.Slider;
using Cursors = System.Windows.Input.Cursors;
using Panel = System.Windows.Controls.Panel;
using StackPanel = System.Windows.Controls.StackPanel;

namespace Branetor.Pages;

/// <summary>Make your own crosshair.</summary>
public sealed class CrosshairWindow : Window
{
    /// <summary>
    /// Only TurnOff sets this to true, just before closing. Save leaves it false, so a true
    /// DialogResult alone doesn't tell which button closed the window.
    /// </summary>
    public bool TurnedOff { get; private set; }

    /// <summary>
    /// The single design that every handler reads and writes. It starts from a copy of the saved
    /// global crosshair, or from a default design when none is saved.
    /// </summary>
    private readonly CrosshairDesign _design;

    private readonly WrapPanel _shapes = new() { Margin = new Thickness(-3, 6, 0, 0) };
    private readonly WrapPanel _colors = new() { Margin = new Thickness(-3, 6, 0, 0) };
    private readonly TextBox _hex = new() { Width = 110, Margin = new Thickness(0, 6, 0, 0) };
    /// <summary>
    /// The ranges are size 2 to 26, thickness 1 to 6, gap 0 to 12 and opacity 20 to 100 percent.
    /// MakeSlider snaps each one to whole steps.
    /// </summary>
    private readonly Slider _size = MakeSlider(2, 26);
    private readonly Slider _thickness = MakeSlider(1, 6);
    private readonly Slider _gap = MakeSlider(0, 12);
    private readonly Slider _opacity = MakeSlider(20, 100);
    /// <summary>
    /// Kept as a field so Refresh can hide the whole gap row for shapes that have no gap.
    /// </summary>
    private readonly FrameworkElement _gapRow;
    private readonly CheckBox _outline = new() { Content = "Outline (shows on any background)" };
    private readonly CheckBox _forShiftLock = new() { Content = "Shift-lock cursor" };
    private readonly CheckBox _forCursor = new() { Content = "Normal cursor" };
    private readonly Image _big = new() { Width = 256, Height = 256 };
    private readonly Image _actual = new() { Width = 64, Height = 64 };
    private readonly Border _scene = new()
    {
        Width = 300,
        Height = 300,
        CornerRadius = new CornerRadius(16),
        ClipToBounds = true
    };
    private readonly TextBlock _error = new()
    {
        Foreground = Brushes.IndianRed,
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 10, 0, 0)
    };
    /// <summary>
    /// Index into Scenes. It wraps back to 0 after the last backdrop.
    /// </summary>
    private int _sceneIndex;

    /// <summary>
    /// Each backdrop holds two hex colour stops for the preview gradient, which Refresh parses with
    /// ColorConverter.
    /// </summary>
    private static readonly (string Name, string A, string B)[] Scenes =
    {
        ("Sky", "#5AA9E6", "#BFE3FF"),
        ("Grass", "#5FAF4F", "#2E6B2A"),
        ("Dark", "#1A1A22", "#2C2C3A"),
        ("Snow", "#F4F7FB", "#D9E2EC"),
    };

    /// <summary>Crosshairs by where they apply: all games, then games with their own, then recent games.</summary>
    private readonly List<(long? Universe, long Place, string Name)> _targets = new();
    /// <summary>
    /// The dropdown's labels are built in the same order as _targets, so SelectedIndex indexes
    /// _targets directly.
    /// </summary>
    private readonly ComboBox _for = Ui.Dropdown();
    private readonly TextBlock _forNote = Ui.Muted("", 4);
    private readonly Button _turnOff = Ui.Ghost("Turn off");
    /// <summary>
    /// The constructor starts with this true so that setting the sliders, checkbox and hex box from
    /// the design doesn't write back into _design while the window is still being built.
    /// </summary>
    private bool _loading = true;

    /// <summary>The selected target: a game (its own crosshair), or all games when Universe is null.</summary>
    private (long? Universe, long Place, string Name) Target =>
        _targets[Math.Max(0, _for.SelectedIndex)];

    public CrosshairWindow()
    {
        Ui.Prepare(this, "Crosshair maker", 760);

        var cfg = AppSettings.Current;
        // A null saved crosshair falls back to a default design.
        _design = cfg.Crosshair?.Copy() ?? new CrosshairDesign();

        // If the rendered bitmap's size differs from the fixed Image box, it is scaled without
        // smoothing, so crosshair pixels keep hard edges.
        RenderOptions.SetBitmapScalingMode(_big, BitmapScalingMode.NearestNeighbor);
        RenderOptions.SetBitmapScalingMode(_actual, BitmapScalingMode.NearestNeighbor);

        foreach (var cb in new[] { _outline, _forShiftLock, _forCursor })
            cb.Style = (Style)FindResource("ChipToggle");
        _hex.Style = (Style)FindResource("Field");
        // TargetChanged overwrites these first values at the end of the constructor, using the
        // same rules.
        _forShiftLock.IsChecked = true;
        // The normal-cursor box starts checked only when the custom cursor in use is this
        // crosshair, not some other cursor.
        _forCursor.IsChecked = cfg.UseCustomCursor && cfg.CustomCursorName == "your crosshair";
        _forShiftLock.Margin = new Thickness(0, 6, 8, 0);
        _forCursor.Margin = new Thickness(0, 6, 0, 0);

        // Where they can apply: everywhere, or a chosen game.
        _targets.Add((null, 0, "All games"));
        foreach (var g in GameCrosshairs.Load())
            _targets.Add((g.UniverseId, g.PlaceId, g.Name));
        // Recent games are added only if their universe isn't already listed with its own
        // crosshair, so no game appears twice.
        foreach (var r in RecentGames.Load().Where(r => _targets.All(t => t.Universe != r.UniverseId)))
            _targets.Add((r.UniverseId, r.PlaceId, r.Name));

        // Games that already have a saved crosshair get a check mark after their name.
        _for.ItemsSource = _targets
            .Select(t => t.Universe is { } u && GameCrosshairs.For(u) is not null ? t.Name + "  ✓" : t.Name)
            .ToList();
        // The selection is set before SelectionChanged is subscribed, so no TargetChanged runs
        // here. The constructor calls it once at its end.
        _for.SelectedIndex = 0;
        _for.HorizontalAlignment = HorizontalAlignment.Left;
        _for.MinWidth = 260;
        _for.SelectionChanged += (_, _) => TargetChanged();

        var left = new StackPanel();
        left.Children.Add(Ui.Label("For"));
        left.Children.Add(_for);
        left.Children.Add(_forNote);
        left.Children.Add(Ui.Label("Shape", 18));
        left.Children.Add(_shapes);
        left.Children.Add(Ui.Label("Colour", 18));
        var colourRow = new StackPanel();
        colourRow.Children.Add(_colors);
        _hex.HorizontalAlignment = HorizontalAlignment.Left;
        _hex.ToolTip = "Any colour as hex, like #FF8800";
        colourRow.Children.Add(_hex);
        left.Children.Add(colourRow);
        left.Children.Add(SliderRow("Size", _size));
        left.Children.Add(SliderRow("Thickness", _thickness));
        _gapRow = SliderRow("Gap", _gap);
        left.Children.Add(_gapRow);
        left.Children.Add(SliderRow("Opacity", _opacity));
        _outline.Margin = new Thickness(0, 16, 0, 0);
        _outline.HorizontalAlignment = HorizontalAlignment.Left;
        left.Children.Add(_outline);

        left.Children.Add(Ui.Label("Use it as", 18));
        left.Children.Add(new WrapPanel
        {
            Children = { _forShiftLock, _forCursor }
        });
        left.Children.Add(Ui.Muted(
            "Shift lock is where crosshairs matter most. As your normal cursor it replaces the arrow everywhere, including menus.", 4));

        // Big preview on a gradient backdrop, click it to cycle the background.
        var right = new StackPanel { Margin = new Thickness(26, 0, 0, 0) };
        _scene.Child = new Grid { Children = { _big } };
        _scene.Cursor = Cursors.Hand;
        _scene.ToolTip = "Click to change the background";
        // With four scenes the index runs 0, 1, 2, 3, then back to 0.
        _scene.MouseLeftButtonUp += (_, _) => { _sceneIndex = (_sceneIndex + 1) % Scenes.Length; Refresh(); };
        right.Children.Add(_scene);

        var actual = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 12, 0, 0) };
        var actualFrame = new Border { CornerRadius = new CornerRadius(10),
            Width = 64, Height = 64, Child = _actual };
        // Refresh assigns a new gradient brush on each pass. The binding follows each replacement,
        // so the small frame always shows the big preview's backdrop.
        actualFrame.SetBinding(Border.BackgroundProperty, new System.Windows.Data.Binding("Background") { Source = _scene });
        actual.Children.Add(actualFrame);
        var actualNote = Ui.Muted("Actual size in Roblox. Click the big preview to try other backgrounds.", 0);
        actualNote.Width = 210;
        actualNote.Margin = new Thickness(12, 0, 0, 0);
        actualNote.VerticalAlignment = VerticalAlignment.Center;
        actual.Children.Add(actualNote);
        right.Children.Add(actual);

        var body = new Grid { Margin = new Thickness(0, 18, 0, 0) };
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        body.Children.Add(left);
        Grid.SetColumn(right, 1);
        body.Children.Add(right);

        var panel = new StackPanel { Margin = new Thickness(24, 20, 24, 20) };
        panel.Children.Add(Ui.Heading("Crosshair maker"));
        panel.Children.Add(Ui.Muted("Design your own crosshair. It's used from the next time Roblox launches.", 4));
        panel.Children.Add(body);
        panel.Children.Add(_error);

        // Turn off goes away from Save and Cancel so it's not the default by accident.
        _turnOff.Click += (_, _) => TurnOff();
        var cancel = Ui.Ghost("Cancel");
        // Esc closes the dialog through this button without saving.
        cancel.IsCancel = true;
        var save = Ui.Primary("Save and use");
        // Enter triggers Save.
        save.IsDefault = true;
        save.Click += (_, _) => Save();

        var buttons = Ui.Buttons(_turnOff, cancel, save);
        _turnOff.Margin = new Thickness(0, 0, 24, 0);
        panel.Children.Add(buttons);
        Content = panel;

        // These values are set before the change handlers below are attached, so none of these
        // assignments reaches Changed.
        _size.Value = _design.Size;
        _thickness.Value = _design.Thickness;
        _gap.Value = _design.Gap;
        // The design keeps opacity as a fraction and the slider shows percent, so 0.75 shows as
        // 75.
        _opacity.Value = _design.Opacity * 100;
        _outline.IsChecked = _design.Outline;
        _hex.Text = _design.Color;
        foreach (var s in new[] { _size, _thickness, _gap, _opacity })
            s.ValueChanged += (_, _) => Changed();
        _outline.Click += (_, _) => Changed();
        _hex.TextChanged += (_, _) =>
        {
            // Typing is applied only once it forms a full six-digit hex colour. A half-typed value
            // leaves the last good colour in _design, and Refresh never overwrites the box.
            if (_loading) return;
            var text = _hex.Text.Trim();
            // Input works with or without the hash. For example, "ff8800" becomes "#ff8800",
            // matches, and is stored as "#FF8800".
            if (!text.StartsWith('#')) text = "#" + text;
            // Three-digit shorthand such as #F80 doesn't match, so it never changes the design.
            if (System.Text.RegularExpressions.Regex.IsMatch(text, "^#[0-9A-Fa-f]{6}$"))
            {
                _design.Color = text.ToUpperInvariant();
                Refresh();
            }
        };
        _loading = false;
        // This loads the selected target (All games at this point) through Show, which replaces
        // the values set above and then refreshes.
        TargetChanged();
    }

    /// <summary>Everything shows the selected target's crosshair (global or per game).</summary>
    private void TargetChanged()
    {
        var cfg = AppSettings.Current;
        var t = Target;
        if (t.Universe is { } universe)
        {
            var existing = GameCrosshairs.For(universe);
            // The fallback order is the game's own design, then the global one, then a default. A
            // game's first crosshair therefore starts as a copy of the normal one.
            Show(existing?.Design ?? cfg.Crosshair ?? new CrosshairDesign());
            // A game with no saved crosshair defaults to shift lock on and normal cursor off.
            _forShiftLock.IsChecked = existing?.ShiftLock ?? true;
            _forCursor.IsChecked = existing?.Cursor ?? false;
            _forNote.Text = existing is null
                ? $"Only for {t.Name}: used instead of your normal crosshair when you launch it through Branetor."
                : $"{t.Name} has its own crosshair. It's used instead of your normal one when you launch it.";
            // Only a game that already has a saved crosshair has anything to remove.
            _turnOff.IsEnabled = existing is not null;
            _turnOff.ToolTip = $"Remove {t.Name}'s crosshair (it goes back to your normal one)";
        }
        else
        {
            Show(cfg.Crosshair ?? new CrosshairDesign());
            _forShiftLock.IsChecked = true;
            _forCursor.IsChecked = cfg.UseCustomCursor && cfg.CustomCursorName == "your crosshair";
            _forNote.Text = "Your normal crosshair. Pick a game to give it a different one.";
            // Turn off is enabled when either custom shift lock is on or the normal cursor is this
            // crosshair.
            _turnOff.IsEnabled = cfg.UseCustomShiftLock || _forCursor.IsChecked == true;
            _turnOff.ToolTip = "Go back to Roblox's own cursors";
        }
        // Clears any error from a failed save on the previously selected target.
        _error.Text = "";
    }

    private void Show(CrosshairDesign design)
    {
        // Setting the slider values raises ValueChanged, which calls Changed. Without this flag,
        // Changed would round and copy every slider into _design while only some have the new design's
        // values, mixing old and new.
        _loading = true;
        // Each field is copied into the same _design instead of assigning a new object, because every
        // handler reads and writes this one instance.
        _design.Shape = design.Shape;
        _design.Color = design.Color;
        _design.Size = design.Size;
        _design.Thickness = design.Thickness;
        _design.Gap = design.Gap;
        _design.Outline = design.Outline;
        _design.Opacity = design.Opacity;
        _size.Value = _design.Size;
        _thickness.Value = _design.Thickness;
        _gap.Value = _design.Gap;
        _opacity.Value = _design.Opacity * 100;
        _outline.IsChecked = _design.Outline;
        // The hex box is set while _loading is still true, so its TextChanged handler returns
        // early.
        _hex.Text = _design.Color;
        _loading = false;
        // Shape has no slider or box, so the chips show the new design's shape only once this
        // Refresh rebuilds them.
        Refresh();
    }

    private void Changed()
    {
        if (_loading) return;
        // Rounding stores whole numbers whatever fractional value the slider reports.
        _design.Size = Math.Round(_size.Value);
        _design.Thickness = Math.Round(_thickness.Value);
        _design.Gap = Math.Round(_gap.Value);
        // The slider works in percent (20 to 100) but the design stores a fraction. For example,
        // 75 becomes 0.75, and Show multiplies by 100 to reverse it.
        _design.Opacity = Math.Round(_opacity.Value) / 100.0;
        // IsChecked is a nullable bool, and comparing with true treats null as unchecked.
        _design.Outline = _outline.IsChecked == true;
        Refresh();
    }

    private void Refresh()
    {
        // The chips and swatches are rebuilt on every refresh instead of toggled, so exactly one
        // chip stays checked and one swatch stays outlined, matching _design.
        _shapes.Children.Clear();
        foreach (var (id, label) in Crosshair.Shapes)
        {
            // Each chip's lambda captures its own id, because a foreach variable is new on every
            // pass.
            var chip = new CheckBox { Content = label, IsChecked = _design.Shape == id };
            chip.Style = (Style)FindResource("ChipToggle");
            chip.Margin = new Thickness(3);
            // The click sets the shape and then rebuilds every chip, which discards the clicked
            // one along with the rest.
            chip.Click += (_, _) => { _design.Shape = id; Refresh(); };
            _shapes.Children.Add(chip);
        }
        // The gap row is hidden for dot, ring and ring-dot. The stored Gap value stays as it was.
        _gapRow.Visibility = _design.Shape is "dot" or "ring" or "ring-dot" ? Visibility.Collapsed : Visibility.Visible;

        _colors.Children.Clear();
        foreach (var hex in Crosshair.Colors)
        {
            // The comparison ignores case, so a stored "#ff8800" still outlines the "#FF8800"
            // swatch.
            var selected = string.Equals(hex, _design.Color, StringComparison.OrdinalIgnoreCase);
            var swatch = new Border
            {
                Width = 30,
                Height = 30,
                CornerRadius = new CornerRadius(15),
                Background = Ui.Hex(hex),
                Margin = new Thickness(3),
                BorderThickness = new Thickness(selected ? 3 : 1),
                Cursor = Cursors.Hand
            };
            // A resource reference, unlike a fixed brush, follows changes to the theme brushes.
            swatch.SetResourceReference(Border.BorderBrushProperty,
                selected ? "TextBrush" : "BorderBrush");
            swatch.MouseLeftButtonUp += (_, _) =>
            {
                _design.Color = hex;
                // Without the flag, the hex TextChanged handler would set the colour again and
                // call Refresh a second time.
                _loading = true;
                _hex.Text = hex;
                _loading = false;
                Refresh();
            };
            _colors.Children.Add(swatch);
        }

        var scene = Scenes[_sceneIndex];
        _scene.Background = new LinearGradientBrush(
            (Color)ColorConverter.ConvertFromString(scene.A),
            (Color)ColorConverter.ConvertFromString(scene.B), 90);
        // The same design is rendered at scale 4 for the big preview and at scale 1 for the
        // actual-size one.
        _big.Source = Crosshair.Render(_design, 4);
        _actual.Source = Crosshair.Render(_design, 1);
    }

    private void Save()
    {
        var forLock = _forShiftLock.IsChecked == true;
        var forCursor = _forCursor.IsChecked == true;
        // A save needs at least one use. Otherwise the window stays open and shows the message.
        if (!forLock && !forCursor)
        {
            _error.Text = "Pick at least one: shift-lock cursor or normal cursor.";
            return;
        }
        try
        {
            // Any exception while storing is shown in _error, and the window stays open so the
            // user can retry.
            var t = Target;
            if (t.Universe is { } universe)
            {
                // A per-game save gets its own copy of _design, so later edits in this window can't
                // change what was stored.
                GameCrosshairs.Save(new GameCrosshair
                {
                    UniverseId = universe, PlaceId = t.Place, Name = t.Name,
                    Design = _design.Copy(), ShiftLock = forLock, Cursor = forCursor
                });
            }
            else
            {
                // The global path passes _design itself, not a copy.
                Crosshair.Install(_design, forLock, forCursor);
            }
            // This runs only if the save above didn't throw.
            Achievements.Unlock("designer");
            // Setting DialogResult closes a window opened with ShowDialog.
            DialogResult = true;
        }
        catch (Exception ex)
        {
            _error.Text = "Couldn't save it: " + ex.Message;
        }
    }

    /// <summary>Remove the selected target: one game's, or the everywhere one if Roblox's cursors are active.</summary>
    private void TurnOff()
    {
        var t = Target;
        if (t.Universe is { } universe)
        {
            // Only this game's entry is removed, and the global settings are left as they were.
            GameCrosshairs.Remove(universe);
            TurnedOff = true;
            DialogResult = true;
            return;
        }
        var cfg = AppSettings.Current;
        cfg.UseCustomShiftLock = false;
        // The normal cursor is turned off only when it is this crosshair, so a different custom
        // cursor stays in use.
        if (cfg.CustomCursorName == "your crosshair") cfg.UseCustomCursor = false;
        AppSettings.Save();
        TurnedOff = true;
        DialogResult = true;
    }

    /// <summary>
    /// This helper must be static because the field initialisers call it. It reads the style from
    /// Application resources, since the window's own FindResource can't be used there.
    /// </summary>
    private static Slider MakeSlider(double min, double max) => new()
    {
        Minimum = min,
        Maximum = max,
        IsSnapToTickEnabled = true,
        TickFrequency = 1,
        Style = (Style)Application.Current.Resources["SoftSlider"],
        VerticalAlignment = VerticalAlignment.Center
    };

    private static FrameworkElement SliderRow(string label, Slider slider)
    {
        var grid = new Grid { Margin = new Thickness(0, 14, 0, 0) };
        // There are three columns: a fixed 84-pixel label, a slider that stretches, and a 36-pixel
        // readout.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(84) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(36) });
        var name = Ui.Label(label);
        name.VerticalAlignment = VerticalAlignment.Center;
        grid.Children.Add(name);
        Grid.SetColumn(slider, 1);
        grid.Children.Add(slider);
        var value = Ui.Muted("", 0);
        value.HorizontalAlignment = HorizontalAlignment.Right;
        value.VerticalAlignment = VerticalAlignment.Center;
        // The readout is bound to the slider's Value with format "0", so it shows whole numbers.
        // For example, 12.0 shows as "12".
        value.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding("Value")
        { Source = slider, StringFormat = "0" });
        Grid.SetColumn(value, 2);
        grid.Children.Add(value);
        return grid;
    }
}
