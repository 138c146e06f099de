/*
 * Lists public servers for a chosen game, keeps saved private server links, and measures the
 * connection to Roblox, each from its own section of the page. A public search starts in
 * SearchAsync, which resets the shared state (_placeId, _cursor, _servers). LoadPageAsync then
 * fetches one page through ServerFinder, merges it into _servers by server Id, and hands off to
 * Render to rebuild the rows. Every fetch owns a fresh CancellationTokenSource kept in _cts. A
 * finishing request compares its own source to _cts to tell whether it is still the latest before
 * touching the UI. The game picker and private list are rebuilt on Loaded and whenever the
 * favourites, recent-games or private-server stores raise Changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Branetor.Services;

namespace Branetor.Pages
{
    /// <summary>Public servers for a game, saved private server links, and a check of the connection to Roblox.</summary>
    public partial class ServersPage : UserControl
    {
        /// <summary>
        /// Zero until the first search; SortBox_SelectionChanged uses that to skip re-sorting when
        /// nothing has loaded.
        /// </summary>
        private long _placeId;
        /// <summary>
        /// Paging token for the next page; null both before the first page and once the last page
        /// has arrived, which is what hides the More button.
        /// </summary>
        private string? _cursor;
        private Sort _sort = Sort.Room;
        private bool _loading;
        /// <summary>
        /// Raised around code that sets GameBox's items or selection, so GameBox_SelectionChanged
        /// doesn't start a search for those changes.
        /// </summary>
        private bool _choosing;
        /// <summary>
        /// Source of the newest request; older requests compare their own captured source against
        /// it to learn they were replaced.
        /// </summary>
        private CancellationTokenSource? _cts;
        /// <summary>
        /// Servers gathered across every page of the current search, with no repeated Id.
        /// </summary>
        private readonly List<ServerInfo> _servers = new();

        /// <summary>
        /// Order matters: SortBox_SelectionChanged casts the box's SelectedIndex straight to this
        /// enum.
        /// </summary>
        private enum Sort { Room, Fullest }

        public ServersPage()
        {
            InitializeComponent();
            PlusUi.InsertBefore(Results, PlusUi.SavedServersPanel());
            // Index 0 casts to Sort.Room, the same as _sort's starting value, so this selection is
            // not treated as a change.
            SortBox.SelectedIndex = 0;
            Loaded += (_, _) => { RefreshGames(); RefreshPrivate(); };
            // InvokeAsync queues the refresh on this control's dispatcher, so these events can be
            // raised from any thread.
            PrivateServers.Changed += () => Dispatcher.InvokeAsync(RefreshPrivate);
            RecentGames.Changed += () => Dispatcher.InvokeAsync(RefreshGames);
            Favorites.Changed += () => Dispatcher.InvokeAsync(RefreshGames);
        }

        /// <summary>
        /// Null when the page isn't hosted in a MainWindow; every launch goes through ?., so Join
        /// does nothing then.
        /// </summary>
        private MainWindow? Main => Window.GetWindow(this) as MainWindow;

        /// <summary>Fills the game picker with favourites and recently played games.</summary>
        private void RefreshGames()
        {
            // The selection is kept by UniverseId, so the same game stays picked after the list is
            // replaced; if it has gone, the first game is picked, or nothing when the list is
            // empty.
            var selected = (GameBox.SelectedItem as RecentGame)?.UniverseId;
            var games = Favorites.HomeList(12).Select(g => g.Game).ToList();

            // ItemsSource and SelectedItem both raise SelectionChanged, and the flag stops them
            // from starting a search.
            _choosing = true;
            GameBox.ItemsSource = games;
            GameBox.SelectedItem = games.FirstOrDefault(g => g.UniverseId == selected) ?? games.FirstOrDefault();
            _choosing = false;

            GameBox.IsEnabled = games.Count > 0;
        }

        /// <summary>Show a game's servers, whether it's the one being played now or one picked in the list.</summary>
        public void Load(RecentGame game)
        {
            // If the game isn't in the refreshed list, the picker keeps whatever RefreshGames
            // chose, but the search below still runs for the given game.
            RefreshGames();
            _choosing = true;
            if ((GameBox.ItemsSource as IEnumerable<RecentGame>)?.FirstOrDefault(g => g.UniverseId == game.UniverseId) is { } match)
                GameBox.SelectedItem = match;
            _choosing = false;

            // The task is discarded; LoadPageAsync catches its own failures and reports them
            // through the status text.
            _ = SearchAsync(game.PlaceId, game.Name);
        }

        private void GameBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // IsLoaded blocks searches raised while the page is still being built.
            if (!_choosing && IsLoaded && GameBox.SelectedItem is RecentGame game)
                _ = SearchAsync(game.PlaceId, game.Name);
        }

        private void Find_Click(object sender, RoutedEventArgs e)
        {
            // Any text in the link box takes priority over the picked game.
            if (LinkBox.Text.Trim().Length > 0) FindFromLink();
            else if (GameBox.SelectedItem is RecentGame game) _ = SearchAsync(game.PlaceId, game.Name);
        }

        private void LinkBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter) return;
            // Marks Enter as handled, so it goes no further.
            e.Handled = true;
            FindFromLink();
        }

        private void FindFromLink()
        {
            // A null result means the text held neither a link nor a place ID that ServerFinder
            // recognises.
            if (ServerFinder.PlaceIdFrom(LinkBox.Text) is not long placeId)
            {
                ShowStatus("That doesn't look like a Roblox game link or place ID.");
                return;
            }
            // The title comes from the picker's games when the place matches one; otherwise it
            // falls back to, say, "Place 12345".
            var name = Favorites.HomeList(12).Select(g => g.Game)
                .FirstOrDefault(g => g.PlaceId == placeId)?.Name ?? $"Place {placeId}";
            _ = SearchAsync(placeId, name);
        }

        private void SortBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectedIndex is -1 when nothing is selected; Math.Max maps that to 0, Sort.Room.
            var sort = (Sort)Math.Max(0, SortBox.SelectedIndex);
            if (sort == _sort) return;
            // The server fetch itself takes fullestFirst, so crossing to or from Fullest needs a
            // new fetch rather than a local re-sort. With only Room and Fullest, any real change
            // crosses Fullest, so this is true whenever the line above didn't return.
            var needsAll = (sort == Sort.Fullest) != (_sort == Sort.Fullest);
            _sort = sort;
            if (_placeId == 0) return;
            // The shown title is reused as the name, since no other copy of it is kept.
            if (needsAll) _ = SearchAsync(_placeId, GameTitle.Text);
            else Render();
        }

        private void More_Click(object sender, RoutedEventArgs e)
        {
            if (_cursor != null) _ = LoadPageAsync();
        }

        /// <summary>Starts a new search, throwing away the old one.</summary>
        private async Task SearchAsync(long placeId, string name)
        {
            // Cancels the request in flight first, so its late results can't land in the list
            // cleared below.
            _cts?.Cancel();
            _placeId = placeId;
            _cursor = null;
            _servers.Clear();
            GameTitle.Text = name;
            ServerList.Children.Clear();
            Results.Visibility = Visibility.Collapsed;
            await LoadPageAsync();
        }

        private async Task LoadPageAsync()
        {
            // Ignores a repeat request while a live load already has results, such as a second
            // click on More. SearchAsync empties _servers beforehand, so a new search always gets
            // past this check and cancels the older request.
            if (_loading && _cts is { IsCancellationRequested: false } && _servers.Count > 0) return;

            _cts?.Cancel();
            // The request gives up after 20 seconds. The local copy lets the code below tell
            // whether this request is still the newest.
            var cts = _cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));

            _loading = true;
            FindButton.IsEnabled = MoreButton.IsEnabled = false;
            // "Looking for servers…" shows only for the first page; later pages clear the status.
            ShowStatus(_servers.Count == 0 ? "Looking for servers…" : null);
            try
            {
                var page = await ServerFinder.GetPageAsync(_placeId, _cursor, fullestFirst: _sort == Sort.Fullest, cts.Token);
                // Drops a page that came back after its token was cancelled, whether by a newer
                // request or by the timeout.
                if (cts.IsCancellationRequested) return;

                _cursor = page.NextCursor;
                // Pages can overlap, so any server whose Id is already held is skipped; each new
                // server is checked against the whole list.
                _servers.AddRange(page.Servers.Where(s => _servers.All(x => x.Id != s.Id)));

                // Counts everything gathered so far, so an empty later page doesn't hide servers
                // already shown.
                if (_servers.Count == 0)
                {
                    ShowStatus("No open public servers right now. The game might be empty, private-only, or every server is full.");
                    return;
                }
                ShowStatus(null);
                Render();
            }
            catch (OperationCanceledException) when (cts != _cts)
            {
                // A new search replaced this one.
            }
            catch (Exception e)
            {
                // The message picks the case. InvalidOperationException text is shown as it is. A
                // cancellation caught here belongs to the current request, since the filter above
                // excludes replaced ones, so its 20-second timeout ran out.
                Log.Warn($"Server list failed: {e.Message}");
                ShowStatus(e is InvalidOperationException ? e.Message
                    : e is OperationCanceledException ? "Roblox took too long to answer. Try again."
                    : "Couldn't get the server list. Check your connection and try again.");
            }
            finally
            {
                // Only the newest request restores the buttons. A replaced one leaves them to its
                // replacement, which disabled them when it started.
                if (cts == _cts)
                {
                    _loading = false;
                    FindButton.IsEnabled = true;
                    MoreButton.IsEnabled = _cursor != null;
                    // Once the last page has arrived the cursor is null, and More is hidden rather
                    // than only disabled.
                    MoreButton.Visibility = _cursor == null ? Visibility.Collapsed : Visibility.Visible;
                }
            }
        }

        private void ShowStatus(string? text)
        {
            StatusText.Text = text ?? "";
            // Passing null hides the status line entirely.
            StatusText.Visibility = text == null ? Visibility.Collapsed : Visibility.Visible;
        }

        private void Render()
        {
            // Room sorts fewest players first; Fullest sorts most players first.
            var ordered = _sort == Sort.Room
                ? _servers.OrderBy(s => s.Playing)
                : _servers.OrderByDescending(s => s.Playing);

            Results.Visibility = Visibility.Visible;
            // For example, "1 open server so far" while more pages remain, and "14 open servers"
            // once paging is done.
            CountText.Text = $"{_servers.Count} open server{(_servers.Count == 1 ? "" : "s")}" +
                             (_cursor == null ? "" : " so far");

            ServerList.Children.Clear();
            var rows = 0;
            // At most 200 rows are drawn, but the count above still reports every server held.
            foreach (var server in ordered.Take(200))
            {
                // rows++ puts a divider before every row except the first. Afterwards rows is 1
                // for the first server, which is the row that gets the tag under Room sort.
                if (rows++ > 0)
                    ServerList.Children.Add(new Border
                    {
                        Style = (Style)FindResource("Divider"),
                        Margin = new Thickness(12, 0, 12, 0),
                    });
                ServerList.Children.Add(BuildRow(server, best: rows == 1 && _sort == Sort.Room));
            }
        }

        private UIElement BuildRow(ServerInfo server, bool best)
        {
            // Columns are: players (taking the free width), ping at 110, FPS at 90, and the
            // buttons at their natural width.
            var grid = new Grid { Margin = new Thickness(12, 9, 8, 9) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(90) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // Player count, with a thin bar of how full the server is.
            var fill = server.MaxPlayers > 0 ? (double)server.Playing / server.MaxPlayers : 0;
            // A 90-pixel track with the fill bar laid over it, both in the same cell.
            var bar = new Grid { Width = 90, Height = 5, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 6, 0, 0) };
            var track = new Border { CornerRadius = new CornerRadius(2.5) };
            track.SetResourceReference(Border.BackgroundProperty, "SurfaceHoverBrush");
            // With 12 of 50 players, fill is 0.24 and the bar is 21.6 pixels wide. An empty
            // server, or one with MaxPlayers 0 (where the line above gives 0), still gets a
            // 5-pixel stub.
            var fillBar = new Border { CornerRadius = new CornerRadius(2.5), Width = Math.Max(5, 90 * fill), HorizontalAlignment = HorizontalAlignment.Left };
            fillBar.SetResourceReference(Border.BackgroundProperty, "AccentBrush");
            bar.Children.Add(track);
            bar.Children.Add(fillBar);

            var left = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            // The "Most room" tag only goes on the first row under Room sort, beside the count.
            var count = Text($"{server.Playing} / {server.MaxPlayers} players", 13.5, bold: true);
            if (best)
            {
                var countLine = new StackPanel { Orientation = Orientation.Horizontal };
                countLine.Children.Add(count);
                var tag = new Border
                {
                    CornerRadius = new CornerRadius(6),
                    Padding = new Thickness(7, 1, 7, 2),
                    Margin = new Thickness(8, 0, 0, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                    Child = Text("Most room", 11, bold: true),
                };
                tag.SetResourceReference(Border.BackgroundProperty, "AccentSoftBrush");
                countLine.Children.Add(tag);
                left.Children.Add(countLine);
            }
            else
            {
                left.Children.Add(count);
            }
            left.Children.Add(bar);
            grid.Children.Add(left);

            // An em dash stands in when ping is unknown; otherwise the value is rounded to whole
            // milliseconds.
            var ping = Labelled(server.Ping is double p ? $"{p:0} ms" : "—", "players' ping");
            ping.ToolTip = "The average ping of the players already in this server, not yours. Very high numbers can mean a laggy server.";
            Grid.SetColumn(ping, 1);
            grid.Children.Add(ping);

            var fps = Labelled(server.Fps is double f ? $"{f:0}" : "—", "server FPS");
            Grid.SetColumn(fps, 2);
            grid.Children.Add(fps);

            var join = new Button
            {
                Content = "Join",
                Style = (Style)FindResource("PrimaryButton"),
                Padding = new Thickness(18, 7, 18, 7),
                VerticalAlignment = VerticalAlignment.Center,
            };
            // _placeId is read at click time. This is sound because SearchAsync clears these rows
            // whenever the place changes.
            join.Click += (_, _) => Main?.LaunchRoblox(ServerFinder.JoinLink(_placeId, server.Id));

            // Save this server, or join it.
            var actions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            // The star saves this server under the current game title; 0 goes in as the universe
            // ID, which this page doesn't keep.
            actions.Children.Add(PlusUi.StarButton(_placeId, 0, GameTitle.Text, server.Id));
            // The star comes first, then Join at the row's right edge.
            actions.Children.Add(join);
            Grid.SetColumn(actions, 3);
            grid.Children.Add(actions);

            return grid;
        }

        /// <summary>A value with a small label under it, for the columns after players.</summary>
        private static StackPanel Labelled(string value, string label)
        {
            // Value on top in bold, with the smaller muted label underneath.
            var stack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            stack.Children.Add(Text(value, 13.5, bold: true));
            stack.Children.Add(Text(label, 11.5, muted: true));
            return stack;
        }

        private static TextBlock Text(string text, double size, bool bold = false, bool muted = false)
        {
            var t = new TextBlock { Text = text, FontSize = size, FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal };
            // A resource reference, not a fixed brush, so the text follows theme brush changes.
            t.SetResourceReference(TextBlock.ForegroundProperty, muted ? "TextMutedBrush" : "TextBrush");
            return t;
        }

        // ----- Private servers -------------------------------------------

        /// <summary>Reads the private server link and fills in its game's name and icon.</summary>
        private async Task<PrivateServer?> ReadPrivateAsync()
        {
            // A null from Parse fails the deconstruction pattern. A place ID of 0 is possible;
            // RefreshPrivate labels those entries as share links.
            if (PrivateServers.Parse(PrivateLinkBox.Text) is not var (link, placeId))
            {
                ShowPrivateNote("That isn't a private server link. Copy the link from the private server's page on Roblox (it has privateServerLinkCode= in it), or a roblox.com/share link for a server.");
                return null;
            }

            var server = new PrivateServer { Link = link, PlaceId = placeId, Added = DateTime.Now };
            // The game lookup needs a place ID, so share links skip both network calls and keep no
            // icon or universe.
            if (placeId > 0 && await RobloxApi.UniverseForPlaceAsync(placeId) is long universe)
            {
                server.UniverseId = universe;
                var game = await RobloxApi.GetGameAsync(universe);
                server.Icon = game?.Icon;
                // When the game lookup returns nothing, the name stays empty so the fallback below
                // applies.
                server.Name = game?.Name is { } gameName ? gameName + " (private)" : "";
            }
            var name = PrivateNameBox.Text.Trim();
            // A typed name overrides the game name; with neither, the entry is called "Private
            // server".
            if (name.Length > 0) server.Name = name;
            if (server.Name.Length == 0) server.Name = "Private server";
            return server;
        }

        private void ShowPrivateNote(string? text)
        {
            PrivateNote.Text = text ?? "";
            PrivateNote.Visibility = text == null ? Visibility.Collapsed : Visibility.Visible;
        }

        private async void PrivateJoin_Click(object sender, RoutedEventArgs e)
        {
            // A link that doesn't parse leaves the note from ReadPrivateAsync showing, and nothing
            // launches.
            if (await ReadPrivateAsync() is { } server)
            {
                ShowPrivateNote(null);
                Main?.LaunchRoblox(server.Link);
            }
        }

        private async void PrivateSave_Click(object sender, RoutedEventArgs e)
        {
            if (await ReadPrivateAsync() is not { } server) return;
            // The boxes are cleared only after a successful read and save; a bad link keeps them
            // filled for correcting.
            PrivateServers.Save(server);
            PrivateLinkBox.Clear();
            PrivateNameBox.Clear();
            ShowPrivateNote($"Saved \"{server.Name}\".");
        }

        private async void PrivateDesktop_Click(object sender, RoutedEventArgs e)
        {
            if (await ReadPrivateAsync() is not { } server) return;
            // The link is saved before the shortcut is made, so it stays in the list even if the
            // shortcut fails.
            PrivateServers.Save(server);
            await AddPrivateShortcutAsync(server);
        }

        private async Task AddPrivateShortcutAsync(PrivateServer server)
        {
            try
            {
                await GameShortcuts.CreateAsync(server.Name, server.Link, server.UniverseId, $"Join {server.Name} with Branetor");
                // The note shows the name as SafeFileName turns it, matching the shortcut's name
                // on the desktop.
                ShowPrivateNote($"Added \"{GameShortcuts.SafeFileName(server.Name)}\" to your desktop. Double-click it to join.");
                ToastWindow.Show("Shortcut added", server.Name, "Double-click it on your desktop to join", server.Icon);
            }
            catch (Exception e)
            {
                Log.Warn($"Private server shortcut failed: {e.Message}");
                // The exception message is shown to the user as it is.
                ShowPrivateNote("Couldn't add the shortcut: " + e.Message);
            }
        }

        private void RefreshPrivate()
        {
            // The whole list is rebuilt on every change. Unlike Render, a divider goes before
            // every entry, including the first.
            PrivateList.Children.Clear();
            foreach (var server in PrivateServers.Load())
            {
                PrivateList.Children.Add(new Border
                {
                    Style = (Style)FindResource("Divider"),
                    Margin = new Thickness(0, 10, 0, 6),
                });

                var grid = new Grid();
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                var icon = new Border { Width = 38, Height = 38, CornerRadius = new CornerRadius(10) };
                icon.SetResourceReference(Border.BackgroundProperty, "AccentSoftBrush");
                // Only an absolute URI loads an image; any failure while building it is swallowed
                // and leaves the accent background.
                if (server.Icon is { } url && Uri.TryCreate(url, UriKind.Absolute, out var iconUri))
                {
                    try
                    {
                        var image = new BitmapImage();
                        image.BeginInit();
                        image.UriSource = iconUri;
                        // 76 is twice the 38-pixel box. OnLoad caching reads the image fully when
                        // it loads.
                        image.DecodePixelWidth = 76;
                        image.CacheOption = BitmapCacheOption.OnLoad;
                        image.EndInit();
                        icon.Background = new ImageBrush(image) { Stretch = Stretch.UniformToFill };
                    }
                    catch { }
                }
                else
                {
                    // Entries without a usable icon URL show this glyph from the Icon style
                    // instead.
                    var glyph = new TextBlock { Text = "\uE72E", Style = (Style)FindResource("Icon"), FontSize = 15 };
                    glyph.SetResourceReference(TextBlock.ForegroundProperty, "AccentBrush");
                    icon.Child = glyph;
                }
                grid.Children.Add(icon);

                var info = new StackPanel { Margin = new Thickness(12, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center };
                var nameText = Text(server.Name, 13.5, bold: true);
                nameText.TextTrimming = TextTrimming.CharacterEllipsis;
                info.Children.Add(nameText);
                // PlaceId > 0 is what separates a private server link from a share link.
                info.Children.Add(Text(server.PlaceId > 0 ? "Private server link" : "Share link", 11.5, muted: true));
                Grid.SetColumn(info, 1);
                grid.Children.Add(info);

                var actions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
                var desktop = new Button { Content = "Desktop", Style = (Style)FindResource("GhostButton"), Padding = new Thickness(12, 6, 12, 6), ToolTip = "Add a shortcut to your desktop" };
                // Each button's handler captures the server from its own loop pass.
                desktop.Click += async (_, _) => await AddPrivateShortcutAsync(server);
                var remove = new Button { Content = "Remove", Style = (Style)FindResource("GhostButton"), Padding = new Thickness(12, 6, 12, 6), Margin = new Thickness(6, 0, 6, 0) };
                // Removal is by link, so any saved entry with the same link is affected.
                remove.Click += (_, _) => PrivateServers.Remove(server.Link);
                var join = new Button { Content = "Join", Style = (Style)FindResource("PrimaryButton"), Padding = new Thickness(18, 6, 18, 6) };
                join.Click += (_, _) => Main?.LaunchRoblox(server.Link);
                actions.Children.Add(desktop);
                actions.Children.Add(remove);
                actions.Children.Add(join);
                Grid.SetColumn(actions, 2);
                grid.Children.Add(actions);

                PrivateList.Children.Add(grid);
            }
        }

        // ----- Connection check ------------------------------------------

        private async void ConnCheck_Click(object sender, RoutedEventArgs e)
        {
            // The button stays disabled for the whole check and is re-enabled in finally.
            ConnButton.IsEnabled = false;
            ConnResults.Children.Clear();
            // Progress posts to the thread it was made on, here the UI thread, so the button text
            // can be set directly.
            var progress = new Progress<double>(pct => ConnButtonText.Text = $"{pct:0}%");

            try
            {
                var results = await ConnectionCheck.RunAsync(progress: progress);
                // Picks the worst verdict. Unreachable ranks 0, Poor 1, Okay 2 and anything else
                // 3, and First takes the lowest; Good, Okay, Good gives Okay. An empty result list
                // makes First throw, which lands in the catch below.
                var verdict = results.Select(r => r.Verdict).OrderBy(v => v switch
                {
                    "Unreachable" => 0, "Poor" => 1, "Okay" => 2, _ => 3
                }).First();

                // Any verdict not named here, Unreachable included, gets the "Couldn't reach
                // Roblox" text.
                ConnTitle.Text = verdict switch
                {
                    "Good" => "Your connection looks good",
                    "Okay" => "Your connection is okay",
                    "Poor" => "Your connection is struggling",
                    _ => "Couldn't reach Roblox",
                };
                ConnSummary.Text = verdict switch
                {
                    "Good" => "If a game still lags, it's probably that server or the game itself. Try another server.",
                    "Okay" => "Playable, with the odd spike. A wired connection or being closer to the router helps.",
                    "Poor" => "Lag is likely on your side: packet loss or big spikes. Restart the router, use a cable, or pause downloads.",
                    _ => "Check you're online. A firewall or VPN might be blocking Roblox.",
                };

                foreach (var r in results)
                {
                    ConnResults.Children.Add(new Border { Style = (Style)FindResource("Divider"), Margin = new Thickness(0, 10, 0, 8) });

                    var grid = new Grid();
                    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                    // After the name column come ping at 90, jitter at 90, loss at 80 and the
                    // verdict tag at 100.
                    foreach (var w in new[] { 90, 90, 80, 100 })
                        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(w) });
                    grid.Children.Add(Text(r.Name, 13.5, bold: true));
                    AddCell(grid, 1, r.AverageMs is double a ? $"{a:0} ms" : "—", "ping");
                    AddCell(grid, 2, r.JitterMs is double j ? $"{j:0} ms" : "—", "jitter");
                    // Loss is always shown, rounded to a whole percent; ping and jitter fall back
                    // to a dash when missing.
                    AddCell(grid, 3, $"{r.LossPercent:0}%", "loss");

                    var tag = new Border
                    {
                        CornerRadius = new CornerRadius(8),
                        Padding = new Thickness(10, 3, 10, 4),
                        HorizontalAlignment = HorizontalAlignment.Right,
                        VerticalAlignment = VerticalAlignment.Center,
                        Child = Text(r.Verdict, 12, bold: true),
                    };
                    // Only a Good verdict gets the accent-tinted tag; every other verdict shares
                    // the neutral surface colour.
                    tag.SetResourceReference(Border.BackgroundProperty, r.Verdict == "Good" ? "AccentSoftBrush" : "SurfaceHoverBrush");
                    Grid.SetColumn(tag, 4);
                    grid.Children.Add(tag);

                    ConnResults.Children.Add(grid);
                }

                // A note under the table says what was measured, so the numbers aren't read as
                // game-server ping.
                ConnResults.Children.Add(new TextBlock
                {
                    Text = "Measured to Roblox's website and download servers. Game servers can only be measured once you're in them.",
                    Style = (Style)FindResource("MutedText"),
                    Margin = new Thickness(0, 12, 0, 0),
                });
            }
            catch (Exception ex)
            {
                Log.Warn($"Connection check failed: {ex.Message}");
                // Only the summary changes here; the title keeps its earlier text, and the results
                // were cleared at the start.
                ConnSummary.Text = "The check couldn't run. Try again in a moment.";
            }
            finally
            {
                // Replaces the percentage written by the progress callback, whether or not the
                // check succeeded.
                ConnButtonText.Text = "Check again";
                ConnButton.IsEnabled = true;
            }
        }

        private static void AddCell(Grid row, int column, string value, string label)
        {
            // Places a Labelled value in the given column of a connection-check row.
            var cell = Labelled(value, label);
            Grid.SetColumn(cell, column);
            row.Children.Add(cell);
        }
    }
}
