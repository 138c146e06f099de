using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Branetor.Services;

namespace Branetor.Pages;

/// <summary>Looks up a Roblox player by username or ID, with the recent lookups to open again.</summary>
public sealed class ProfileWindow : Window
{
    private readonly TextBox _query = new() { Style = (Style)Application.Current.Resources["Field"] };
    private readonly TextBlock _message = Ui.Muted("", 8);
    private readonly WrapPanel _recent = new() { Margin = new Thickness(-4, 6, 0, 0) };
    private readonly StackPanel _profile = new();
    private CancellationTokenSource? _lookup;

    public ProfileWindow()
    {
        Ui.Prepare(this, "Look up a player", 560);
        MaxHeight = 760;

        var body = new StackPanel { Margin = new Thickness(24, 20, 24, 20) };
        body.Children.Add(Ui.Heading("Look up a player"));
        body.Children.Add(Ui.Muted("A Roblox username or user ID.", 4));

        var search = new DockPanel { Margin = new Thickness(0, 12, 0, 0) };
        var go = Ui.Primary("Look up");
        go.IsDefault = true;
        go.Margin = new Thickness(8, 0, 0, 0);
        go.Click += async (_, _) => await LookUpAsync(_query.Text);
        DockPanel.SetDock(go, Dock.Right);
        search.Children.Add(go);
        search.Children.Add(_query);
        body.Children.Add(search);
        body.Children.Add(_message);
        body.Children.Add(_recent);
        body.Children.Add(_profile);

        Content = new ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        Closed += (_, _) => _lookup?.Cancel();
        ShowRecent();
    }

    private async Task LookUpAsync(string query)
    {
        _lookup?.Cancel();
        var lookup = _lookup = new CancellationTokenSource();
        _message.Text = "Looking up…";
        try
        {
            var profile = await Profiles.LoadAsync(query, lookup.Token);
            var plus = await Plus.LookupAsync(profile.Id);
            if (lookup.IsCancellationRequested) return;
            _message.Text = "";
            ShowProfile(profile, plus);
        }
        catch (Exception ex)
        {
            // A newer lookup replaced this one: its message is the one that counts.
            if (lookup.IsCancellationRequested) return;
            _message.Text = ex.Message;
        }
        ShowRecent();
    }

    private void ShowRecent()
    {
        _recent.Children.Clear();
        var recent = Profiles.Recent();
        foreach (var r in recent)
        {
            var chip = Chip(r.DisplayName);
            chip.ToolTip = "@" + r.Username;
            chip.Click += async (_, _) =>
            {
                _query.Text = r.Username;
                await LookUpAsync(r.Id.ToString());
            };
        }
        if (recent.Count > 0)
            Chip("Clear recent").Click += (_, _) => { Profiles.ClearRecent(); ShowRecent(); };

        Button Chip(string text)
        {
            var chip = Ui.Ghost(text);
            chip.Padding = new Thickness(10, 3, 10, 4);
            chip.Margin = new Thickness(4);
            _recent.Children.Add(chip);
            return chip;
        }
    }

    private void ShowProfile(RobloxProfile p, bool plus)
    {
        _profile.Children.Clear();

        var top = new DockPanel { Margin = new Thickness(0, 18, 0, 0) };
        var picture = new Border { Width = 96, Height = 96, CornerRadius = new CornerRadius(12),
                                   Margin = new Thickness(0, 0, 16, 0), VerticalAlignment = VerticalAlignment.Top };
        picture.SetResourceReference(Border.BackgroundProperty, "SurfaceHoverBrush");
        if (HomePage.Picture(p.Avatar ?? p.Headshot) is { } image)
            picture.Background = new ImageBrush(image) { Stretch = Stretch.UniformToFill };
        DockPanel.SetDock(picture, Dock.Left);
        top.Children.Add(picture);

        var who = new StackPanel();
        var name = new StackPanel { Orientation = Orientation.Horizontal };
        name.Children.Add(Ui.Heading(p.DisplayName));
        if (plus) name.Children.Add(new TextBlock
        {
            Text = "✚ Plus", FontSize = 13, FontWeight = FontWeights.Bold,
            Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
            Foreground = PlusUi.FlowingGradient(PlusUi.Gradient),
        });
        who.Children.Add(name);
        who.Children.Add(Ui.Muted("@" + p.Username + (p.Verified ? " · Verified" : "") + (p.Banned ? " · Banned" : ""), 2));
        who.Children.Add(Ui.Muted(p.Created == DateTime.MinValue ? "Join date unknown" : $"Joined {p.Created:d MMMM yyyy}", 2));
        who.Children.Add(Ui.Muted($"{Count(p.Friends, "friends")} · {Count(p.Followers, "followers")} · {Count(p.Following, "following")}", 2));
        var open = Ui.Ghost("Open on Roblox");
        open.HorizontalAlignment = HorizontalAlignment.Left;
        open.Margin = new Thickness(0, 10, 0, 0);
        open.Click += (_, _) => PlusUi.Open(p.ProfileUrl);
        who.Children.Add(open);
        top.Children.Add(who);
        _profile.Children.Add(top);

        if (p.PastNames.Count > 0)
        {
            _profile.Children.Add(Ui.Label("Past names"));
            _profile.Children.Add(Ui.Muted(string.Join(", ", p.PastNames)));
        }
        if (p.Communities.Count > 0)
        {
            _profile.Children.Add(Ui.Label($"Communities · {p.Communities.Count}"));
            foreach (var c in p.Communities)
                _profile.Children.Add(Ui.Muted($"{c.Name} · {c.Role} · {c.Members:#,0} members", 2));
        }
        if (p.Badges.Count > 0)
        {
            _profile.Children.Add(Ui.Label("Badges"));
            var badges = new WrapPanel { Margin = new Thickness(-4, 6, 0, 0) };
            foreach (var b in p.Badges)
            {
                var tile = new Border { Width = 48, Height = 48, CornerRadius = new CornerRadius(8), Margin = new Thickness(4), ToolTip = b.Name };
                tile.SetResourceReference(Border.BackgroundProperty, "SurfaceHoverBrush");
                if (HomePage.Picture(b.Icon) is { } icon) tile.Background = new ImageBrush(icon) { Stretch = Stretch.UniformToFill };
                badges.Children.Add(tile);
            }
            _profile.Children.Add(badges);
        }
    }

    private static string Count(int? count, string what) => count is { } n ? $"{n:#,0} {what}" : what + " unknown";
}
