using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Branetor.Controls;
using Branetor.Services;
using Branetor.Settings;

namespace Branetor.Pages;

/// <summary>
/// The shareable <b>Branetor Wrapped</b> card: a monthly or yearly recap built entirely from the
/// session history the tracker already keeps, rendered to an image on demand. Drawn with Branetor's
/// own palette, so it is theme-aware.
/// </summary>
public static class WrappedCard
{
    private const double Width = 600;

    /// <summary>
    /// Lay the card out at its natural size and rasterise it. The same tree is measured and arranged
    /// by hand because it's never shown anywhere; it only exists to be photographed.
    /// </summary>
    public static BitmapSource Render(WrappedStats stats)
    {
        var root = Build(stats);
        // An infinite height lets the card report how tall its content actually wants to be, so
        // the image is never cropped.
        root.Measure(new Size(Width, double.PositiveInfinity));

        // Rounded up to a whole pixel so the bitmap, which takes integer sizes, never cuts off a
        // fractional last row.
        var height = Math.Ceiling(root.DesiredSize.Height);
        root.Arrange(new Rect(0, 0, Width, height));
        // Forces any pending layout to finish before capture, since the tree is never attached to
        // a window that would do it.
        root.UpdateLayout();

        // At 192 DPI a 600-unit-wide card becomes a 1200-pixel-wide image; the pixel sizes below
        // are doubled to match.
        const double dpi = 192; // 2x, so it stays sharp when uploaded or shown full size
        var bitmap = new RenderTargetBitmap(
            (int)(Width * 2), (int)(height * 2), dpi, dpi, PixelFormats.Pbgra32);

        bitmap.Render(root);
        // Frozen so the finished image can be handed to other threads and cannot be changed
        // afterwards.
        bitmap.Freeze();
        return bitmap;
    }

    // Styling lives in the app's own resources, so the card follows whichever theme is active.

    private static Brush B(string key) =>
        Application.Current.Resources[key] is SolidColorBrush brush ? new SolidColorBrush(brush.Color) : Brushes.Gray;

    private static FontFamily UiFont => (FontFamily)Application.Current.Resources["UiFont"];
    private static FontFamily DisplayFont => (FontFamily)Application.Current.Resources["DisplayFont"];

    private static TextBlock Text(string text, double size, string brush, bool bold = false, bool display = false) => new()
    {
        Text = text,
        FontSize = size,
        Foreground = B(brush),
        FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
        FontFamily = display ? DisplayFont : UiFont,
        TextTrimming = TextTrimming.CharacterEllipsis,
    };

    private static FrameworkElement Build(WrappedStats w)
    {
        var settings = AppSettings.Current;
        // The signed-in account's name wins; the saved setting is only the fallback when there is
        // no current account.
        var name = RobloxAccount.Current?.DisplayName ?? settings.RobloxDisplayName;
        // "My" when nobody's asked for the name yet, so the card reads naturally without it.
        var owner = string.IsNullOrWhiteSpace(name) ? "My" : $"{name}'s";

        // "November" for a month; a year uses its own label.
        var period = w.Period.IsYear ? w.Period.Label : w.Period.From.ToString("MMMM");
        var showTitles = Titles.Showing(settings);

        // The card is opaque from edge to edge, with soft colour blooms as the background.

        var root = new Grid { Width = Width, Background = B("BackgroundBrush"), ClipToBounds = true };

        // The sheen: two soft blooms, top-right in the accent colour and bottom-left in the active
        // banner's colours (or the accent when there is no banner).
        var banner = Showcase.Banner;
        // The banner's gradient stands in for the second bloom; without a banner both blooms use
        // the accent colour.
        var splash = banner != null ? FlexBadge.GradientOf(banner.Colors, 255) : B("AccentBrush");
        // Negative margins push each 420-unit bloom partly off the card, and ClipToBounds on the
        // root trims what overhangs.
        root.Children.Add(Glow(B("AccentBrush"), new Thickness(0, -200, -180, 0), HorizontalAlignment.Right, VerticalAlignment.Top));
        root.Children.Add(Glow(splash, new Thickness(-220, 0, 0, -160), HorizontalAlignment.Left, VerticalAlignment.Bottom));

        var stack = new StackPanel { Margin = new Thickness(36, 32, 36, 30) };
        root.Children.Add(stack);

        // Header: the mark and wordmark, and the period it's for.
        var header = new Grid();
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var mark = new StackPanel { Orientation = Orientation.Horizontal };
        mark.Children.Add(new LogoMark { Width = 26, Height = 26 });
        var wordmark = Text("Branetor Wrapped", 15, "TextBrush", bold: true, display: true);
        wordmark.Margin = new Thickness(9, 0, 0, 0);
        wordmark.VerticalAlignment = VerticalAlignment.Center;
        mark.Children.Add(wordmark);
        header.Children.Add(mark);

        var pill = new Border
        {
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(12, 4, 12, 5),
            Background = B("SurfaceBrush"),
            Child = Text(w.Period.Label, 12.5, "TextMutedBrush", bold: true),
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(pill, 1);
        header.Children.Add(pill);
        stack.Children.Add(header);

        // The whole point of the card.
        var headline = Text(owner + " " + period + " on Roblox", 15, "TextMutedBrush");
        headline.Margin = new Thickness(0, 30, 0, 0);
        stack.Children.Add(headline);

        stack.Children.Add(Text(Playtime.Hours(w.TotalMinutes), 58, "TextBrush", bold: true, display: true));

        // How this period compares with the one before, once there's something to compare to.
        if (w.PreviousMinutes >= 1)
        {
            // For example, 300 minutes against 200 before gives (300 - 200) / 200 * 100 = 50,
            // shown as "▲ 50%".
            var change = (w.TotalMinutes - w.PreviousMinutes) / w.PreviousMinutes * 100;
            // For a year the previous period is labelled by the prior year number; for a month it
            // is the month before, so January compares with December.
            var previous = w.Period.IsYear
                ? $"{w.Period.From.Year - 1}"
                : w.Period.From.AddMonths(-1).ToString("MMMM");
            stack.Children.Add(Text($"{(change >= 0 ? "▲" : "▼")} {Math.Abs(change):0}% vs {previous}", 13.5, "AccentBrush", bold: true));
        }

        // The badges and title currently on show.
        if (showTitles)
        {
            var roles = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) };
            // At most two badges, so the row stays short beside the title.
            foreach (var badge in Showcase.Badges().Take(2))
            {
                roles.Children.Add(Spaced(FlexBadge.Role(badge, 11, animate: false)));
            }
            if (Showcase.Title() is (var title, var game))
            {
                roles.Children.Add(Spaced(FlexBadge.Title(title, game, 11, animate: false)));
            }
            if (roles.Children.Count > 0) stack.Children.Add(roles);
        }

        var stats = new UniformGrid { Rows = 1, Columns = 4, Margin = new Thickness(-5, 22, -5, 0) };
        stats.Children.Add(Tile("Days played", $"{w.DaysPlayed}", $"of {w.DaysInPeriod}"));
        stats.Children.Add(Tile("Games", $"{w.Games}", w.NewGames > 0 ? $"{w.NewGames} new" : "all old favourites"));
        stats.Children.Add(Tile("Longest sitting", Playtime.Hours(w.LongestSittingMinutes), w.LongestSittingGame ?? ""));
        // The strip shows the first three letters of the day name, such as "Mon" for Monday, with
        // the full name underneath; with no favourite day it shows a dash and an empty line.
        stats.Children.Add(Tile("Favourite day", w.FavouriteDay?.ToString()[..3] ?? "—", w.FavouriteDay?.ToString() ?? ""));
        stack.Children.Add(stats);

        if (w.TopGames.Count > 0)
        {
            var games = new StackPanel();
            games.Children.Add(Text("Top games", 12.5, "TextMutedBrush"));

            // Bars measured against the card's own #1, so the leader reads as a full bar.
            var biggest = w.TopGames[0].Minutes;
            var rank = 1;

            foreach (var game in w.TopGames)
            {
                var row = new Grid { Margin = new Thickness(0, 11, 0, 0) };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(24) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(78) });

                row.Children.Add(Text($"{rank++}", 14, "AccentBrush", bold: true));

                var middle = new StackPanel();
                middle.Children.Add(Text(game.Name, 14, "TextBrush", bold: true));

                // A mini bar: this game's time as a share of the #1 game's.
                var bar = new Grid { Height = 6, Margin = new Thickness(0, 6, 14, 0) };
                bar.Children.Add(new Border { CornerRadius = new CornerRadius(3), Background = B("SurfaceHoverBrush") });
                // Star widths split the bar by proportion: a game with 30 minutes against a
                // leader's 120 gets 0.25 of it filled and 0.75 empty. The 0.02 floor keeps a
                // sliver of fill visible even for tiny shares.
                bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Math.Max(0.02, game.Minutes / biggest), GridUnitType.Star) });
                bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Math.Max(0, 1 - game.Minutes / biggest), GridUnitType.Star) });
                var fill = new Border { CornerRadius = new CornerRadius(3), Background = B("AccentBrush") };
                // The track is the first child and spans both columns, so the fill, added after
                // it, draws on top in the first column only.
                Grid.SetColumnSpan(bar.Children[0], 2);
                bar.Children.Add(fill);
                middle.Children.Add(bar);
                Grid.SetColumn(middle, 1);
                row.Children.Add(middle);

                var hours = Text(Playtime.Hours(game.Minutes), 13, "TextMutedBrush");
                hours.HorizontalAlignment = HorizontalAlignment.Right;
                Grid.SetColumn(hours, 2);
                row.Children.Add(hours);

                games.Children.Add(row);
            }

            stack.Children.Add(Panel(games, top: 22));
        }

        // The vibe.
        var vibe = new StackPanel();
        vibe.Children.Add(Text("Your vibe", 12.5, "TextMutedBrush"));
        var vibeName = Text(w.Vibe, 26, "AccentBrush", bold: true, display: true);
        vibeName.Margin = new Thickness(0, 2, 0, 0);
        vibe.Children.Add(vibeName);
        vibe.Children.Add(Text(w.VibeLine, 13, "TextBrush"));
        stack.Children.Add(Panel(vibe, top: 14));

        // Earned items are hidden along with the showcase whenever the settings turn titles off,
        // even if some were earned.
        if (showTitles && (w.TitlesEarned.Count > 0 || w.AchievementsUnlocked.Count > 0))
        {
            // The titles earned in this period, and the achievements unlocked, shown as badges.
            var earned = new StackPanel();
            earned.Children.Add(Text($"Earned this {(w.Period.IsYear ? "year" : "month")}", 12.5, "TextMutedBrush"));

            var row = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
            foreach (var (title, reason) in w.TitlesEarned.Take(3))
            {
                row.Children.Add(Spaced(FlexBadge.Title(title, reason, 11, animate: false), bottom: 6));
            }
            // The rarest achievements come first, limited to four, so the row shows the most
            // notable ones.
            foreach (var achievement in w.AchievementsUnlocked.OrderByDescending(a => a.Rarity).Take(4))
            {
                row.Children.Add(Spaced(FlexBadge.Achievement(achievement, 11, animate: false), bottom: 6));
            }
            earned.Children.Add(row);
            stack.Children.Add(Panel(earned, top: 14));
        }

        // Credit the tool.
        var credit = Text("Made with Branetor", 11.5, "TextMutedBrush");
        credit.HorizontalAlignment = HorizontalAlignment.Center;
        credit.Margin = new Thickness(0, 20, 0, 0);
        credit.Opacity = 0.7;
        stack.Children.Add(credit);

        return root;
    }

    // ---- Building blocks.

    /// <summary>A soft blurred circle of the given colour.</summary>
    private static FrameworkElement Glow(Brush brush, Thickness margin, HorizontalAlignment h, VerticalAlignment v) => new Ellipse
    {
        Width = 420,
        Height = 420,
        Fill = brush,
        Opacity = 0.16,
        Margin = margin,
        HorizontalAlignment = h,
        VerticalAlignment = v,
        Effect = new System.Windows.Media.Effects.BlurEffect { Radius = 80 },
        IsHitTestVisible = false,
    };

    /// <summary>One cell in the headline's stat strip.</summary>
    private static FrameworkElement Tile(string label, string value, string detail)
    {
        var column = new StackPanel();
        column.Children.Add(Text(label, 11.5, "TextMutedBrush"));
        var big = Text(value, 22, "TextBrush", bold: true, display: true);
        big.Margin = new Thickness(0, 2, 0, 0);
        column.Children.Add(big);
        column.Children.Add(Text(detail, 11.5, "TextMutedBrush"));

        return new Border
        {
            Margin = new Thickness(5),
            Padding = new Thickness(14, 12, 12, 12),
            CornerRadius = new CornerRadius(16),
            Background = B("SurfaceBrush"),
            Child = column,
        };
    }

    private static Border Panel(UIElement content, double top) => new()
    {
        Child = content,
        Margin = new Thickness(0, top, 0, 0),
        Padding = new Thickness(20, 16, 20, 18),
        CornerRadius = new CornerRadius(18),
        Background = B("SurfaceBrush"),
    };

    /// <summary>Space a row item apart without the caller juggling margins.</summary>
    private static FrameworkElement Spaced(FrameworkElement element, double bottom = 0)
    {
        // Only the right and bottom are set, so each item keeps a gap to its neighbour and, in a
        // wrapping row, to the line below.
        element.Margin = new Thickness(0, 0, 8, bottom);
        return element;
    }
}
