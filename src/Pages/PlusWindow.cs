/*
 * Builds two WPF windows entirely in code, with no XAML. The first explains Plus with a list of
 * perks, three price cards and three buttons: dismiss, go to settings, or open the Plus site. The
 * second is a resizable clip gallery that gets its clip groups once the window has loaded. It then
 * adds a card per clip and fills in each thumbnail as it becomes available.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using Branetor.Services;

namespace Branetor.Pages;

/// <summary>A small, honest window that explains Plus, shows the price points, and gets out of the way.</summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal sealed class PlusWindow : Window
{
    /// <summary>
    /// When reason is null, only the general explanation is shown under the heading.
    /// </summary>
    public PlusWindow(string? reason)
    {
        Ui.Prepare(this, "Branetor Plus", 520);

        var body = new StackPanel { Margin = new Thickness(24, 20, 24, 20) };

        var header = new StackPanel { Orientation = Orientation.Horizontal };
        header.Children.Add(Ui.Heading("Branetor Plus", 20));
        body.Children.Add(header);

        if (reason != null) body.Children.Add(Ui.Label(reason, 10));
        body.Children.Add(Ui.Muted(
            "Everything in Branetor stays free. Plus adds more on top and keeps the website and downloads running.", 8));

        // Each perk becomes one wrapped line made of three runs: an accent marker, the name in
        // semibold and the detail in the muted colour.
        var perks = new (string Name, string Detail)[]
        {
            ("Rejoin and saved servers", "get back into a server in one click, any time"),
            ("FPS history", "a graph of every session"),
            ("Clip gallery", "thumbnails, sorted by game"),
            ("Smoother clips", "record at 120 FPS"),
            ("Show it off", "Plus badge, 6 showcase achievements, animated banners"),
            ("Early access", "new versions before everyone else"),
        };
        foreach (var (name, detail) in perks)
        {
            var line = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 0), FontSize = 13 };
            line.Inlines.Add(new System.Windows.Documents.Run("✚  ") { Foreground = Ui.Hex("#FF8A5B"), FontWeight = FontWeights.Bold });
            var strong = new System.Windows.Documents.Run(name) { FontWeight = FontWeights.SemiBold };
            // A resource reference, unlike a fixed brush, keeps the run following whatever
            // TextBrush the application resources currently hold.
            strong.SetResourceReference(TextElement.ForegroundProperty, "TextBrush");
            line.Inlines.Add(strong);
            var meta = new System.Windows.Documents.Run("  " + detail);
            meta.SetResourceReference(TextElement.ForegroundProperty, "TextMutedBrush");
            line.Inlines.Add(meta);
            body.Children.Add(line);
        }

        // Three columns hold the three price pairs below, so each price gets an equal-width card
        // on one row.
        var prices = new UniformGrid { Columns = 3, Margin = new Thickness(0, 18, 0, 0) };
        foreach (var (amount, note) in new[] { ("$1", "a month"), ("$10", "a year"), ("$60", "once") })
        {
            var stack = new StackPanel { HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
            stack.Children.Add(new TextBlock
            {
                Text = amount, FontSize = 24, FontWeight = FontWeights.Bold,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                Foreground = PlusUi.GradientBrush(),
            });
            var noteText = Ui.Muted(note, 0);
            noteText.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
            stack.Children.Add(noteText);
            prices.Children.Add(new Border
            {
                Style = (Style)Application.Current.Resources["Card"],
                Margin = new Thickness(4, 0, 4, 0),
                Padding = new Thickness(8, 10, 8, 10),
                Child = stack,
            });
        }
        body.Children.Add(prices);

        var later = Ui.Ghost("Not now");
        later.Click += (_, _) => Close();

        var already = Ui.Ghost("I already paid");
        already.ToolTip = "Settings → Branetor Plus: enter the email you paid with";
        // The window closes first, then the main window is asked to show settings; if the main
        // window is not a MainWindow, the cast yields null and nothing is navigated.
        already.Click += (_, _) =>
        {
            Close();
            var mainWindow = Application.Current.MainWindow as MainWindow;
            mainWindow?.NavigateTo("settings");
        };

        var buy = Ui.Primary("Get Plus");
        buy.Click += (_, _) => PlusUi.Open(Plus.Site);

        // The buttons are passed in display order, ending with the primary purchase button.
        body.Children.Add(Ui.Buttons(later, already, buy));
        Content = body;
    }
}

/// <summary>Saved clips, as a grid of thumbnails grouped by game.</summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal sealed class ClipGalleryWindow : Window
{
    private readonly StackPanel _body = new();

    public ClipGalleryWindow()
    {
        Ui.Prepare(this, "Clip gallery", 900);
        // Manual sizing with a fixed height bounds the ScrollViewer, so long galleries scroll
        // instead of growing the window.
        SizeToContent = SizeToContent.Manual;
        Height = 640;
        ResizeMode = ResizeMode.CanResize;

        var page = new DockPanel { Margin = new Thickness(24, 20, 24, 20) };

        var top = new DockPanel { Margin = new Thickness(0, 0, 0, 12) };
        var open = Ui.Ghost("Open folder");
        open.Click += (_, _) => PlusUi.Open(Clips.Folder);
        // The button is docked right before the heading is added; as the last child, the heading
        // fills the remaining width.
        DockPanel.SetDock(open, Dock.Right);
        top.Children.Add(open);
        top.Children.Add(Ui.Heading("Clip gallery", 20));
        DockPanel.SetDock(top, Dock.Top);
        page.Children.Add(top);

        // Added last, the ScrollViewer fills the space left under the docked top bar.
        page.Children.Add(new ScrollViewer { Content = _body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        Content = page;

        // Filling waits for Loaded, so the window appears first and cards then arrive as
        // thumbnails are awaited.
        Loaded += async (_, _) => await FillAsync();
    }

    private async Task FillAsync()
    {
        var groups = Clips.Gallery(200);
        // With no groups the window shows a single hint and builds no grid.
        if (groups.Count == 0)
        {
            _body.Children.Add(Ui.Muted("No clips yet. Save one while you play."));
            return;
        }
        // The listing still continues without the recorder; this line only explains why cards may
        // stay black.
        if (!FfmpegTool.Installed) _body.Children.Add(Ui.Muted("Thumbnails appear once the clip recorder is set up (Integrations → Clips)."));

        foreach (var group in groups)
        {
            _body.Children.Add(Ui.Label($"{group.Name} · {group.Clips.Count}"));
            // The −6 left margin cancels the 6 margin on each card, so the first card lines up
            // with the group label.
            var grid = new WrapPanel { Margin = new Thickness(-6, 4, 0, 0) };
            _body.Children.Add(grid);

            foreach (var clip in group.Clips)
            {
                // The border starts black and stands in as the image; its background is swapped
                // for the thumbnail later.
                var image = new Border
                {
                    Width = 200, Height = 112, CornerRadius = new CornerRadius(10),
                    Background = System.Windows.Media.Brushes.Black,
                    Cursor = System.Windows.Input.Cursors.Hand,
                    ToolTip = clip.Name + "\nClick to open",
                };
                image.MouseLeftButtonUp += (_, _) => PlusUi.Open(clip.FullName);

                var card = new StackPanel { Width = 200, Margin = new Thickness(6) };
                card.Children.Add(image);
                var caption = new DockPanel { Margin = new Thickness(0, 6, 0, 0) };
                var trim = Ui.Ghost("Trim");
                trim.Padding = new Thickness(10, 3, 10, 4);
                // The trim window opens modally and is owned by the gallery, so it stays on top of
                // it.
                trim.Click += (_, _) => new ClipTrimWindow(clip.FullName) { Owner = this }.ShowDialog();
                DockPanel.SetDock(trim, Dock.Right);
                caption.Children.Add(trim);
                // A clip created on 5 March at 15:07 shows as "5 Mar, 3:07 PM" in an English
                // culture.
                caption.Children.Add(Ui.Muted($"{clip.CreationTime:d MMM, h:mm tt}", 4));
                card.Children.Add(caption);
                grid.Children.Add(card);

                // The card is already in the grid before this await, so it is visible with a black
                // box while its thumbnail loads; clips are processed one at a time.
                var thumb = await Clips.ThumbnailAsync(clip);
                if (thumb != null)
                {
                    try
                    {
                        var bitmap = new System.Windows.Media.Imaging.BitmapImage();
                        bitmap.BeginInit();
                        // OnLoad reads the whole file during EndInit, so the bitmap does not keep
                        // the thumbnail file open afterwards.
                        bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                        bitmap.UriSource = new Uri(thumb);
                        bitmap.EndInit();
                        image.Background = new System.Windows.Media.ImageBrush(bitmap) { Stretch = System.Windows.Media.Stretch.UniformToFill };
                    }
                    catch { /* a broken thumbnail is fine, the click still opens it */ }
                }
            }
        }
    }
}
