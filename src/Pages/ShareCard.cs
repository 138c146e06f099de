/*
 * Builds an off-screen WPF element tree that summarises a week of playtime, then draws it into a
 * frozen bitmap. Render asks Build for the tree, lays it out at 640x340 and draws it at 192 DPI,
 * so the image is twice the layout size. Build reads theme brushes and fonts from
 * Application.Current.Resources, the display name from RobloxAccount or AppSettings, and header
 * badges from Showcase. The card is a two-column grid: the header, headline figure, comparison
 * line and sparkline are on the left, and the most-played games are on the right.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Branetor.Controls;
using Branetor.Services;
using Branetor.Settings;
using Point = System.Windows.Point;
using Size = System.Windows.Size;

namespace Branetor.Pages;

/// <summary>
/// Renders the playtime share card to an image, drawn at 1280x680.
/// </summary>
public static class ShareCard
{
    // Laid out at this size; the renderer scales it 2x.
    private const double Width = 640, Height = 340;

    public static BitmapSource Render(PlaytimeStats stats)
    {
        // The tree is never added to a window, so it gets no layout pass of its own. The next
        // three calls supply one before anything is drawn.
        FrameworkElement card = Build(stats);
        // Measure and Arrange at the fixed logical size give every element its final bounds.
        // UpdateLayout settles any pending layout work before the bitmap is rendered.
        card.Measure(new Size(Width, Height));
        card.Arrange(new Rect(0, 0, Width, Height));
        card.UpdateLayout();

        // 192 DPI is twice the 96 DPI default, so 640x340 layout units fill the bitmap exactly:
        // 640 * 192 / 96 = 1280 and 340 * 192 / 96 = 680.
        RenderTargetBitmap bitmap = new(1280, 680, 192, 192, PixelFormats.Pbgra32);
        bitmap.Render(card);
        // Freezing makes the bitmap read-only, so it can be handed to other threads.
        bitmap.Freeze();
        return bitmap;
    }

    /// <summary>
    /// Falls back to gray when the key is missing or does not hold a SolidColorBrush. Otherwise it
    /// returns a new brush that carries only the resource's colour, not the resource instance
    /// itself.
    /// </summary>
    private static Brush B(string key)
    {
        if (Application.Current.Resources[key] is not SolidColorBrush brush)
        {
            return Brushes.Gray;
        }
        return new SolidColorBrush(brush.Color);
    }

    /// <summary>
    /// Bold text uses SemiBold rather than Bold, and the font defaults to the UiFont resource.
    /// Every block trims with an ellipsis, so a long game name stays inside its column.
    /// </summary>
    private static TextBlock Text(string text, double size, string brush, bool bold = false, FontFamily? font = null)
        => new()
        {
            Text = text, FontSize = size, Foreground = B(brush),
            FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
            FontFamily = font ?? (FontFamily)Application.Current.Resources["UiFont"],
            TextTrimming = TextTrimming.CharacterEllipsis
        };

    /// <summary>A badge chip for the card's header row, nudged down level with the wordmark.</summary>
    private static FrameworkElement Badge(FrameworkElement badge)
    {
        // The left margin spaces each chip from the item before it in the header row.
        badge.Margin = new Thickness(10, 0, 0, 0);
        badge.VerticalAlignment = VerticalAlignment.Center;
        return badge;
    }

    private static FrameworkElement Build(PlaytimeStats stats)
    {
        FontFamily display = (FontFamily)Application.Current.Resources["DisplayFont"];
        AppSettings settings = AppSettings.Current;
        // The signed-in account's name is preferred over the saved setting. For a name N the
        // eyebrow reads "N's week on Roblox". An empty or whitespace name gives "My week on
        // Roblox".
        string name = RobloxAccount.Current?.DisplayName ?? settings.RobloxDisplayName;
        string who = string.IsNullOrWhiteSpace(name) ? "My" : name + "'s";

        var root = new Grid
        {
            Width = Width,
            Height = Height,
            Background = B("BackgroundBrush")
        };
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // The right column is fixed at 250, so the star column on the left takes the remaining 390
        // of the 640 width.
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(250) });

        // A wash of accent behind the headline figure, so the card has somewhere to focus the eye.
        Ellipse wash = new()
        {
            Width = 360,
            Height = 360,
            Fill = B("AccentBrush"),
            Opacity = 0.14,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, -170, -150, 0),
            Effect = new BlurEffect { Radius = 60 }
        };
        // Spanning both columns lets the right-aligned wash reach the card's right edge, and the
        // negative margins push it partly past the top-right corner. It is added first, so
        // everything added later draws over it.
        Grid.SetColumnSpan(wash, 2);
        root.Children.Add(wash);

        // Left: the header, the week's headline and the sparkline.
        StackPanel left = new() { Margin = new Thickness(36, 32, 16, 28) };

        StackPanel header = new() { Orientation = Orientation.Horizontal };
        header.Children.Add(new LogoMark { Width = 26, Height = 26 });
        TextBlock wordmark = Text("Branetor", 15, "TextBrush", true, display);
        wordmark.Margin = new Thickness(9, 0, 0, 0);
        wordmark.VerticalAlignment = VerticalAlignment.Center;
        header.Children.Add(wordmark);
        // The featured badges sit inside the same header row.
        if (Titles.Showing(settings))
        {
            // At most two badges are shown, followed by the title chip if there is one. Animation
            // is off because the card is captured as a single still frame.
            foreach (SoulBadge badge in Showcase.Badges().Take(2))
            {
                header.Children.Add(Badge(FlexBadge.Role(badge, 10.5, animate: false)));
            }
            // The property pattern matches only when a title is returned, and binds it.
            if (Showcase.Title() is { } title)
            {
                header.Children.Add(Badge(FlexBadge.Title(title.Title, null, 10.5, animate: false)));
            }
        }
        left.Children.Add(header);

        TextBlock eyebrow = Text(who + " week on Roblox", 14, "TextMutedBrush");
        eyebrow.Margin = new Thickness(0, 26, 0, 0);
        left.Children.Add(eyebrow);

        TextBlock headline = Text(Playtime.Hours(stats.ThisWeekMinutes), 46, "TextBrush", true, display);
        left.Children.Add(headline);

        // Comparison line: this week's play against last week's, as a percentage.
        if (stats.LastWeekMinutes >= 1)
        {
            double change = (stats.ThisWeekMinutes - stats.LastWeekMinutes) / stats.LastWeekMinutes * 100;
            left.Children.Add(Text(
                $"{(change >= 0 ? "▲" : "▼")} {Math.Abs(change):0}% vs last week",
                13,
                "AccentBrush"));
        }

        // The sparkline. Bars share one height ceiling so a quiet week looks quiet rather than full.
        UniformGrid bars = new() { Rows = 1, Columns = 7, Height = 64, Margin = new Thickness(0, 22, 40, 0) };
        UniformGrid labels = new() { Rows = 1, Columns = 7, Margin = new Thickness(0, 6, 40, 0) };
        // The ceiling never drops below 30. If the busiest day has 15 minutes, it gets 64 * 15 /
        // 30 = 32 px instead of a full bar. Max needs a non-empty list, and the loop reads indexes
        // 0 to 6, so LastSevenDays must hold at least seven entries.
        double ceiling = Math.Max(30, stats.LastSevenDays.Max());
        // Index 6 is today: i - 6 turns each index into a day offset, so i = 0 is six days ago.
        for (int i = 0; i < 7; i++)
        {
            double minutes = stats.LastSevenDays[i];
            // Each bar has a minimum height of 4, so an empty day still shows a stub, drawn in the
            // hover colour. Today's bar is fully opaque and the others are dimmed to 0.6.
            bars.Children.Add(new Border
            {
                Width = 18,
                CornerRadius = new CornerRadius(5),
                VerticalAlignment = VerticalAlignment.Bottom,
                Height = Math.Max(4, 64 * minutes / ceiling),
                Background = minutes > 0 ? B("AccentBrush") : B("SurfaceHoverBrush"),
                Opacity = i == 6 ? 1 : 0.6
            });
            // "ddd" gives the current culture's abbreviated day name, and only its first two
            // characters are kept.
            TextBlock day = Text(DateTime.Today.AddDays(i - 6).ToString("ddd")[..2], 10.5, "TextMutedBrush");
            day.HorizontalAlignment = HorizontalAlignment.Center;
            labels.Children.Add(day);
        }
        left.Children.Add(bars);
        left.Children.Add(labels);

        root.Children.Add(left);

        // Right: what they played.
        Border games = new()
        {
            Margin = new Thickness(0, 28, 28, 28),
            CornerRadius = new CornerRadius(20),
            Background = B("SurfaceBrush"),
            Padding = new Thickness(20, 18, 20, 18)
        };

        StackPanel list = new();
        // When nothing was played this week, the heading and the list both fall back to all-time
        // figures.
        list.Children.Add(Text(stats.TopThisWeek.Count > 0 ? "Most played this week" : "Most played", 12.5, "TextMutedBrush"));
        // Only the first four games of the chosen list become rows.
        List<GameTime> top = (stats.TopThisWeek.Count > 0 ? stats.TopThisWeek : stats.TopAllTime).Take(4).ToList();
        int rank = 1;
        foreach (GameTime game in top)
        {
            Grid row = new() { Margin = new Thickness(0, 12, 0, 0) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(22) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // The post-increment numbers the rows 1, 2, 3 and 4.
            TextBlock number = Text($"{rank++}", 13, "AccentBrush", true);
            row.Children.Add(number);

            StackPanel info = new();
            info.Children.Add(Text(game.Name, 13.5, "TextBrush", true));
            info.Children.Add(Text(Playtime.Hours(game.Minutes), 12, "TextMutedBrush"));
            Grid.SetColumn(info, 1);
            row.Children.Add(info);

            list.Children.Add(row);
        }

        TextBlock totalLine = Text("All time: " + Playtime.Hours(stats.TotalMinutes), 12, "TextMutedBrush");
        totalLine.Margin = new Thickness(0, 16, 0, 0);
        list.Children.Add(totalLine);

        games.Child = list;
        // Column 1 is the fixed 250-wide column.
        Grid.SetColumn(games, 1);
        root.Children.Add(games);

        return root;
    }
}
