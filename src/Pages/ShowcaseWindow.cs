/*
 * A dialog for editing the profile showcase: banner, featured title, featured badge and the picked
 * achievements. The constructor copies the saved values into fields, and clicks change only those
 * fields. Save writes them back to AppSettings.Current and persists them; Cancel closes the window
 * without touching settings. After each click, BuildSwatches and BuildAchievements rebuild their
 * panels from scratch, so outlines, opacity and the pick count always match the fields. The first
 * entry of each combo box is an "Automatic" choice, stored as no value.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Branetor.Controls;
using Branetor.Services;
using Branetor.Settings;

namespace Branetor.Pages;

/// <summary>The profile customisation.</summary>
public sealed class ShowcaseWindow : Window
{
    // Every choice starts at its current value; picking a Plus banner on the
    // free build shows the upsell rather than writing the value.
    private string? _banner;
    private readonly WrapPanel _swatches = new() { Margin = new Thickness(-4, 6, 0, 0) };
    private readonly ComboBox _title = Ui.Dropdown();
    private readonly ComboBox _badge = Ui.Dropdown();
    private readonly WrapPanel _achievements = new() { Margin = new Thickness(-4, 6, 0, 0) };
    /// <summary>
    /// A working copy of the saved achievement ids. Tile clicks add to and remove from it in place.
    /// </summary>
    private readonly List<string> _picked;
    private readonly TextBlock _pickedNote = Ui.Muted("", top: 4);
    // Parallel to the combo boxes, so a selection maps back to its id.
    private readonly List<(long Id, string Name)> _titleChoices = [];
    /// <summary>
    /// A null id marks the Automatic entry, and Save stores it as null.
    /// </summary>
    private readonly List<(string? Id, string Name)> _badgeChoices = [];

    public ShowcaseWindow()
    {
        Ui.Prepare(this, "Customise your profile", width: 560);

        AppSettings settings = AppSettings.Current;
        _banner = settings.ShowcaseBanner;
        // The spread builds a new list, so edits do not reach the settings until Save.
        _picked = [.. settings.ShowcaseAchievements];

        StackPanel stack = new() { Margin = new Thickness(24, 20, 24, 20) };
        stack.Children.Add(Ui.Heading("Customise your profile"));
        stack.Children.Add(Ui.Muted(
            "Shows on Home, your profile, your share cards and Wrapped. " +
            "Your featured badge also shows on Discord. Other Branetor users will see the rest once Branetor has a server.",
            top: 4));

        stack.Children.Add(Ui.Label("Banner colour"));
        BuildSwatches();
        stack.Children.Add(_swatches);

        stack.Children.Add(Ui.Label("Featured title"));
        stack.Children.Add(Ui.Muted("Your name takes its colour.", top: 4));
        // An id of 0 marks the Automatic entry, and Save turns it back into null.
        _titleChoices.Add((0, "Automatic (your best)"));
        foreach ((long id, string name, double minutes, PlayTitle title) in Titles.Earned())
        {
            // The cast truncates the hours, so 150 minutes is shown as "(2h)".
            _titleChoices.Add((id, $"{title.Name} · {name} ({(int)(minutes / 60)}h)"));
        }
        _title.ItemsSource = _titleChoices.Select(c => c.Name).ToList();
        // A saved null is compared as 0 and selects Automatic. If the saved game is no longer
        // earned, FindIndex returns -1 and Math.Max falls back to index 0.
        _title.SelectedIndex = Math.Max(0, _titleChoices.FindIndex(c => c.Id == (settings.ShowcaseTitleGame ?? 0)));
        // With only the Automatic entry there is nothing to choose, so the box is disabled and the
        // hint below is shown.
        _title.IsEnabled = _titleChoices.Count > 1;
        stack.Children.Add(_title);
        if (_titleChoices.Count == 1)
        {
            stack.Children.Add(Ui.Muted("Play a game for 20 hours to earn your first title.", top: 4));
        }

        stack.Children.Add(Ui.Label("Featured badge"));
        stack.Children.Add(Ui.Muted("Shown first, and the one on your Discord status.", top: 4));
        _badgeChoices.Add((null, "Automatic (your highest)"));
        foreach (SoulBadge badge in Badges.Mine())
        {
            _badgeChoices.Add((badge.Id, badge.Name));
        }
        _badge.ItemsSource = _badgeChoices.Select(c => c.Name).ToList();
        // A null saved badge matches the null Automatic id. A badge that is no longer owned gives
        // -1, which falls back to index 0.
        _badge.SelectedIndex = Math.Max(0,
            _badgeChoices.FindIndex(c => c.Id == settings.ShowcaseBadge));
        _badge.IsEnabled = _badgeChoices.Count > 1;
        stack.Children.Add(_badge);

        stack.Children.Add(Ui.Label($"Show off achievements (up to {Showcase.MaxAchievements})"));
        stack.Children.Add(_pickedNote);
        BuildAchievements();
        stack.Children.Add(_achievements);

        Button cancel = Ui.Ghost("Cancel");
        // Escape or Cancel closes the dialog without calling Save, and Enter triggers Save.
        cancel.IsCancel = true;
        Button save = Ui.Primary("Save");
        save.IsDefault = true;
        save.Click += (_, _) => Save();
        stack.Children.Add(Ui.Buttons(cancel, save));

        // The panel scrolls rather than pushing Save off a short screen.
        Content = new ScrollViewer
        {
            Content = stack,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            MaxHeight = 760
        };
    }

    // The profile banner picker. The current banner is outlined, and a Plus
    // banner shows the upsell when picked on the free build.
    private void BuildSwatches()
    {
        // The click handler calls this again after every pick, so the old tiles are removed first.
        _swatches.Children.Clear();
        foreach (Banner banner in Showcase.Banners)
        {
            // Selection is read from the _banner field, not from settings, so the outline follows
            // unsaved picks.
            bool selected = banner.Id == _banner;
            Border swatch = new()
            {
                Width = 52,
                Height = 34,
                CornerRadius = new CornerRadius(10),
                Margin = new Thickness(4),
                Cursor = Cursors.Hand,
                ToolTip = banner.Name,
                BorderThickness = new Thickness(selected ? 2.5 : 1)
            };
            if (banner.Colors.Length > 0)
            {
                swatch.Background = FlexBadge.GradientOf(banner.Colors);
            }
            else
            {
                // No colours: a plain tile on the neutral surface.
                swatch.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");
                swatch.Child = new TextBlock
                {
                    Text = "None",
                    FontSize = 11,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
                ((TextBlock)swatch.Child).SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
            }
            swatch.SetResourceReference(Border.BorderBrushProperty, selected ? "TextBrush" : "BorderBrush");
            // The id is copied into a local for the click handler to assign.
            string id = banner.Id;
            // A Plus banner is locked only while Plus is not active.
            bool locked = banner.Plus && !Plus.Active;
            if (banner.Plus)
            {
                swatch.ToolTip = locked ? $"{banner.Name} (Plus)" : banner.Name;
                swatch.Child = new TextBlock
                {
                    Text = "✚",
                    FontSize = 11,
                    Foreground = System.Windows.Media.Brushes.White,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Bottom,
                    Margin = new Thickness(0, 0, 4, 1),
                    // Loud on a locked one
                    Opacity = locked ? 1 : 0.7
                };
                if (locked) swatch.Opacity = 0.75;
            }
            swatch.MouseLeftButtonUp += (_, _) =>
            {
                // A locked banner opens the upsell and leaves _banner unchanged.
                if (locked)
                {
                    PlusUi.ShowUpsell(this, $"The {banner.Name} banner is part of Branetor Plus.");
                    return;
                }
                _banner = id;
                // The rebuild moves the thicker outline to the newly picked swatch.
                BuildSwatches();
            };
            _swatches.Children.Add(swatch);
        }
    }

    private void BuildAchievements()
    {
        _achievements.Children.Clear();
        List<Achievement> unlocked = Achievements.Status()
            .Where(a => a.Unlocked)
            .Select(a => a.Achievement)
            .ToList();

        // Drop any pick that has since become locked.
        _picked.RemoveAll(id => unlocked.All(a => a.Id != id));
        _pickedNote.Text = unlocked.Count == 0
            ? "Unlock achievements by playing. They're listed on your profile."
            : $"{_picked.Count} of {Showcase.MaxAchievements} picked. Click to pick or unpick.";

        foreach (Achievement achievement in unlocked)
        {
            bool chosen = _picked.Contains(achievement.Id);
            FrameworkElement tile = FlexBadge.Achievement(achievement, 11.5, animate: false);
            tile.Margin = new Thickness(4);
            tile.Opacity = chosen ? 1 : 0.45;
            tile.Cursor = Cursors.Hand;
            // The tile has no chrome of its own, so a transparent border under
            // it catches the click.
            Border hit = new() { Child = tile, Background = System.Windows.Media.Brushes.Transparent };
            string id = achievement.Id;
            hit.MouseLeftButtonUp += (_, _) =>
            {
                // Remove returns true when the id was already picked, which unpicks it. Otherwise
                // the id is added only while the list is below MaxAchievements, so clicking
                // another tile at the limit does nothing.
                if (!_picked.Remove(id) && _picked.Count < Showcase.MaxAchievements)
                {
                    _picked.Add(id);
                }
                // The rebuild updates the count note and each tile's opacity.
                BuildAchievements();
            };
            _achievements.Children.Add(hit);
        }
    }

    private void Save()
    {
        AppSettings settings = AppSettings.Current;
        settings.ShowcaseBanner = _banner;
        // With no selection (-1), the title falls back to 0 and is stored as null, the same as
        // Automatic.
        long titleGame = _title.SelectedIndex >= 0 ? _titleChoices[_title.SelectedIndex].Id : 0;
        settings.ShowcaseTitleGame = titleGame == 0 ? null : titleGame;
        settings.ShowcaseBadge = _badge.SelectedIndex >= 0 ? _badgeChoices[_badge.SelectedIndex].Id : null;
        // The spread stores a copy, so the settings do not share the dialog's list.
        settings.ShowcaseAchievements = [.. _picked];
        AppSettings.Save();
        // Setting DialogResult closes a window opened with ShowDialog and reports true to the
        // caller.
        DialogResult = true;
    }
}
