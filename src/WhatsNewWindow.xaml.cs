/*
 * Builds the changelog list from the entries it is given: each version gets a muted header, then
 * one row per change with an accent dot and wrapped text. Every colour is bound by resource key
 * rather than set directly, so the window follows ThemeManager when it swaps the brushes under
 * those keys.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Branetor.Services;
using Branetor.Theming;
using WpfTextBlock = System.Windows.Controls.TextBlock;

namespace Branetor;

public partial class WhatsNewWindow : Window
{
    public WhatsNewWindow(IReadOnlyList<(string version, string[] changes)> entries)
    {
        InitializeComponent();
        VersionText.Text = "Branetor " + Changelog.Short(AppInfo.Version);
        // Only the first header drops its top margin so the list starts flush; later headers sit
        // 14 below the previous block.
        var first = true;
        foreach (var (version, changes) in entries)
        {
            var header = new WpfTextBlock
            {
                Text = "Version " + version,
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(2, first ? 0 : 14, 0, 6),
            };
            header.SetResourceReference(WpfTextBlock.ForegroundProperty, ThemeManager.TextMutedKey);
            Changes.Children.Add(header);
            first = false;
            foreach (var change in changes)
            {
                var row = new Grid { Margin = new Thickness(0, 3, 0, 3) };
                // A fixed 18-wide dot column leaves the star column the rest of the width, which
                // lets long changes wrap.
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(18) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                var dot = new System.Windows.Shapes.Ellipse
                {
                    Width = 6,
                    Height = 6,
                    VerticalAlignment = VerticalAlignment.Top,
                    Margin = new Thickness(2, 7, 0, 0),
                };
                // The accent key may hold a cycling brush, so the dots animate with the theme.
                dot.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, ThemeManager.AccentKey);
                row.Children.Add(dot);
                var text = new WpfTextBlock { Text = change, TextWrapping = TextWrapping.Wrap, FontSize = 13.5 };
                text.SetResourceReference(WpfTextBlock.ForegroundProperty, ThemeManager.TextKey);
                Grid.SetColumn(text, 1);
                row.Children.Add(text);
                Changes.Children.Add(row);
            }
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
