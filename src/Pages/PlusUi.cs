/*
 * Builds the WPF pieces of the paid tier as code rather than markup: the gradient tag and brushes,
 * a settings card for buying or linking a purchase, a rejoin card, the saved-server list and star,
 * and a per-session frame-rate history with a graph. Every builder returns a ready element that
 * the caller places on its page, and the shared helpers (Card, Section, Title, Pill, ShowUpsell)
 * give them one look and one path to the upsell window. Sections whose content can change keep a
 * local Build function that clears and refills a host panel. They call it once at creation and
 * again from Plus.Changed, ServerList.Changed, FpsHistory.Changed or RobloxAccount.Changed through
 * the host's Dispatcher, so the rebuild runs on that element's UI thread.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using Branetor.Services;
using Application = System.Windows.Application;

namespace Branetor.Pages;

/// <summary>
/// The pieces of the Plus UI: the gradient "Plus" badge, the card in Settings,
/// rejoin, saved servers, the star to save a server and the FPS history.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal static class PlusUi
{
    /// <summary>
    /// Colour stops in left-to-right order, shared by GradientBrush and passed to FlowingGradient
    /// by callers.
    /// </summary>
    public static readonly string[] Gradient = ["#FFD36B", "#FF8A5B", "#FF4FD8"];

    public static Brush GradientBrush()
    {
        var brush = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(1, 0) };
        // Offsets are spread evenly by index over Length - 1, so the three colours land at 0, 0.5
        // and 1.
        for (int i = 0; i < Gradient.Length; i++)
            brush.GradientStops.Add(new GradientStop((Color)ColorConverter.ConvertFromString(Gradient[i])!,
                                                      i / (double)(Gradient.Length - 1)));
        return brush;
    }

    /// <summary>The small gradient "Plus" tag.</summary>
    public static Border Pill(string text = "Plus") => new()
    {
        Background = GradientBrush(),
        CornerRadius = new CornerRadius(999),
        Padding = new Thickness(9, 2, 10, 3),
        VerticalAlignment = VerticalAlignment.Center,
        Margin = new Thickness(8, 0, 0, 0),
        Child = new TextBlock
        {
            Text = "✚ " + text,
            FontSize = 11.5,
            FontWeight = FontWeights.Bold,
            // Dark so it reads on every gradient colour, both themes.
            Foreground = Ui.Hex("#1A1020"),
        },
    };

    /// <summary>
    /// A gradient that keeps moving, for text that should read as premium. The
    /// stops drift back and forth, so it never holds still for long.
    /// </summary>
    public static Brush FlowingGradient(string[] colors)
    {
        // Reflect mirrors the colours beyond the 0 to 1 range, so the area left uncovered while
        // the gradient slides is still filled.
        var brush = new LinearGradientBrush
        {
            StartPoint = new Point(0, 0),
            EndPoint = new Point(1, 0),
            SpreadMethod = GradientSpreadMethod.Reflect,
        };
        // Math.Max(1, …) stops a single colour from dividing by zero; it sits at offset 0 and
        // fills the whole brush.
        for (int i = 0; i < colors.Length; i++)
            brush.GradientStops.Add(new GradientStop(
                (Color)ColorConverter.ConvertFromString(colors[i])!,
                i / (double)Math.Max(1, colors.Length - 1)));

        // One pass takes 9 seconds, and AutoReverse makes each full back-and-forth cycle 18
        // seconds.
        var length = new Duration(TimeSpan.FromSeconds(9));
        var ease = new SineEase { EasingMode = EasingMode.EaseInOut };
        // Start and end move together by -1 on X, so the gradient keeps its width of one and only
        // slides left, then back.
        brush.BeginAnimation(LinearGradientBrush.StartPointProperty, new PointAnimation(
            new Point(0, 0), new Point(-1, 0), length)
        { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever, EasingFunction = ease });
        brush.BeginAnimation(LinearGradientBrush.EndPointProperty, new PointAnimation(
            new Point(1, 0), new Point(0, 0), length)
        { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever, EasingFunction = ease });
        return brush;
    }

    /// <summary>
    /// Gives content the shared "Card" style from application resources; only the top margin
    /// changes between uses.
    /// </summary>
    public static Border Card(UIElement content, double top = 10)
    {
        return new Border
        {
            Style = (Style)Application.Current.Resources["Card"],
            Margin = new Thickness(0, top, 0, 0),
            Child = content,
        };
    }

    /// <summary>
    /// Uppercases with the invariant culture, so the header text does not depend on the user's
    /// locale.
    /// </summary>
    public static TextBlock Section(string text, double top = 28) => new()
    {
        Text = text.ToUpperInvariant(),
        Margin = new Thickness(2, top, 0, 10),
        Style = (Style)Application.Current.Resources["SectionHeader"],
    };

    public static TextBlock Title(string text) => Ui.Label(text, 0);

    /// <summary>
    /// A heading with the Plus pill in the corner, for the features behind
    /// Plus. The pill disappears for anyone who already has it, because
    /// saying "Plus" next to something they already own is just noise.
    /// </summary>
    public static StackPanel TitleWithPill(string text)
    {
        // Plus.Active is read once here, so the pill only appears or goes away when the caller
        // builds the heading again.
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        panel.Children.Add(Title(text));
        if (!Plus.Active) panel.Children.Add(Pill());
        return panel;
    }

    /// <summary>
    /// UseShellExecute hands the URL to the shell's default handler; a failure is logged and not
    /// rethrown, so a button that calls this never crashes the page.
    /// </summary>
    public static void Open(string url)
    {
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Exception ex) { Log.Warn($"Couldn't open {url}: {ex.Message}"); }
    }

    /// <summary>
    /// Inserts element into the nearest ancestor Panel at the index of the anchor's row plus
    /// offset, and returns false when there is no such panel. With the row at index 2, offset 1
    /// inserts at 3, directly after it. The index is clamped to 0..Count, so an offset past the end
    /// appends.
    /// </summary>
    public static bool InsertAfter(FrameworkElement anchor, UIElement element, int offset = 1)
    {
        // Walk up to the nearest parent that's a panel, then place the
        // element against the child of that panel the anchor sits in.
        DependencyObject item = anchor;
        var parent = VisualOrLogicalParent(item);
        while (parent is not null && parent is not Panel)
        {
            item = parent;
            parent = VisualOrLogicalParent(item);
        }
        // item is the direct child of the panel that holds the anchor; it is the anchor itself
        // when the anchor's parent is already the panel.
        if (parent is not Panel panel || item is not UIElement row) return false;
        var i = panel.Children.IndexOf(row);
        // The row must be one of the panel's Children; an element placed through a template has a
        // panel parent without being in its collection.
        if (i < 0) return false;
        panel.Children.Insert(Math.Min(panel.Children.Count, Math.Max(0, i + offset)), element);
        return true;
    }

    /// <summary>
    /// Offset 0 inserts at the row's own index, so the row and everything after it move down one
    /// place.
    /// </summary>
    public static bool InsertBefore(FrameworkElement anchor, UIElement element) =>
        InsertAfter(anchor, element, 0);

    /// <summary>
    /// Falls back to the visual tree, because not every element has a logical
    /// parent.
    /// </summary>
    private static DependencyObject? VisualOrLogicalParent(DependencyObject child)
    {
        // The logical parent is tried first; the visual parent is used only when there is no
        // logical one and the child is a Visual or Visual3D, because VisualTreeHelper accepts only
        // those.
        var parent = LogicalTreeHelper.GetParent(child);
        if (parent is null && child is System.Windows.Media.Visual or System.Windows.Media.Media3D.Visual3D)
            parent = System.Windows.Media.VisualTreeHelper.GetParent(child);
        return parent;
    }

    /// <summary>
    /// Opens the upsell window modally and blocks until it closes. The owner is the window that
    /// holds from, or the main window when from is null, so the dialog centres and stays above the
    /// right window.
    /// </summary>
    public static void ShowUpsell(DependencyObject from, string? reason = null)
    {
        var win = new PlusWindow(reason)
        {
            Owner = from is null ? Application.Current.MainWindow : Window.GetWindow(from),
        };
        win.ShowDialog();
    }

    // ---- Settings card ----------------------------------------------

    public static Border SettingsCard()
    {
        var body = new StackPanel();
        Border card = Card(body, 0);

        // Clears and refills body from a status, so any event handler can call it again with a
        // newer status without leaving old rows behind.
        void Build(PlusStatus st)
        {
            body.Children.Clear();

            if (st.Active)
            {
                var panel = new DockPanel();
                var refresh = Ui.Ghost("Check again");
                // The button is disabled for the duration of the request; it is not re-enabled
                // here, because the Build that follows replaces it.
                refresh.Click += async (_, _) => { refresh.IsEnabled = false; Build(await Plus.RefreshAsync()); };
                var what = Ui.Ghost("What you get");
                what.Margin = new Thickness(0, 0, 8, 0);
                // card is captured so the upsell dialog gets the window holding this card as its
                // owner.
                what.Click += (_, _) => ShowUpsell(card);

                var buttons = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
                buttons.Children.Add(what);
                buttons.Children.Add(refresh);
                DockPanel.SetDock(buttons, Dock.Right);
                panel.Children.Add(buttons);

                var text = new StackPanel();
                var heading = new StackPanel { Orientation = Orientation.Horizontal };
                var pill = Pill();
                pill.Margin = new Thickness(0, 0, 8, 0);
                heading.Children.Add(pill);
                heading.Children.Add(Title("Thanks for supporting Branetor"));
                text.Children.Add(heading);

                // The first matching pattern wins, so a status with both Beta and Until set shows
                // the beta text. Until matches only when it is non-null, and prints as the day,
                // the full month name and the year.
                string say = st switch
                {
                    { Developer: true } => "You made Branetor, so Plus is always on.",
                    { Beta: true } => "You're a beta member, so you have Plus for good. Thanks for being here early!",
                    { Gifted: true } => "Plus was given to you by the developer.",
                    { Lifetime: true } => "Lifetime Plus. Thank you!",
                    { Until: { } until } => $"Plus is on until {until:d MMMM yyyy}. Renewals extend it by themselves.",
                    _ => "Plus is on.",
                };
                text.Children.Add(Ui.Muted(say, 6));

                panel.Children.Add(text);
                body.Children.Add(panel);
                return;
            }

            // Free user, or one we can't confirm.
            var row = new DockPanel();
            // Free or unconfirmed: a purchase button that opens Plus.Site in the browser, plus the
            // same catalog button as in the active branch.
            var get = Ui.Primary("Get Plus");
            get.Click += (_, _) => Open(Plus.Site);
            var catalog = Ui.Ghost("What you get");
            catalog.Margin = new Thickness(0, 0, 8, 0);
            catalog.Click += (_, _) => ShowUpsell(card);

            var actions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center,
                                           Margin = new Thickness(12, 0, 0, 0) };
            actions.Children.Add(catalog);
            actions.Children.Add(get);
            DockPanel.SetDock(actions, Dock.Right);
            row.Children.Add(actions);

            var pitch = new StackPanel();
            pitch.Children.Add(Title("More tools, and keeps Branetor going"));
            pitch.Children.Add(Ui.Muted(
                "Rejoin any time and saved servers, FPS history, a clip gallery, 120 FPS clips, a Plus badge and early access. "
                + "$1 a month, $10 a year or $60 once. Free for good if you verify your Roblox account while Branetor is in beta.", 4));
            row.Children.Add(pitch);
            body.Children.Add(row);

            // Already paid? Link the Ko-fi email to the verified Roblox account.
            body.Children.Add(new Border { Style = (Style)Application.Current.Resources["Divider"] });
            body.Children.Add(Ui.Label("Already paid?", 4));
            body.Children.Add(Ui.Muted(
                st.SignedIn
                    ? "Enter the email you used on Ko-fi to turn Plus on for your Roblox account. It works on Windows and Linux."
                    : "Verify your Roblox account above first: Plus belongs to your account, not this PC.", 4));

            // The email box and the link button are both disabled until the user is signed in,
            // matching the hint text shown above them.
            var claim = new DockPanel { Margin = new Thickness(0, 10, 0, 0) };
            var link = Ui.Primary("Link purchase");
            link.Margin = new Thickness(8, 0, 0, 0);
            DockPanel.SetDock(link, Dock.Right);
            var email = new TextBox { Style = (Style)Application.Current.Resources["Field"], IsEnabled = st.SignedIn };
            var note = Ui.Muted("", 6);
            link.IsEnabled = st.SignedIn;

            // Shared by the button and the Enter key. A blank or whitespace-only email does
            // nothing, and the button stays off while the request runs.
            async Task Claim()
            {
                if (email.Text.Trim().Length == 0) return;
                link.IsEnabled = false;
                note.Text = "Checking…";
                try
                {
                    var result = await Plus.ClaimAsync(email.Text);
                    // On success the card rebuilds from the returned status, which replaces this
                    // form, so the early return skips re-enabling a button that is no longer
                    // shown.
                    if (result.Active)
                    {
                        ToastWindow.Show("Branetor Plus is on", "Thanks for supporting Branetor!", null, null, "\uE734");
                        Build(result);
                        return;
                    }
                    // The claim went through but the returned status is inactive, so the form
                    // stays for a later retry.
                    note.Text = "Linked, but your Plus has run out. Renew on Ko-fi and it comes back by itself.";
                }
                catch (Exception ex) { note.Text = ex.Message; }
                link.IsEnabled = true;
            }

            link.Click += async (_, _) => await Claim();
            email.KeyDown += async (_, k) => { if (k.Key == System.Windows.Input.Key.Enter) await Claim(); };

            claim.Children.Add(link);
            claim.Children.Add(email);
            body.Children.Add(claim);
            body.Children.Add(note);
        }

        // The first build uses the cached status. Later changes come in through the two events,
        // and InvokeAsync runs the rebuild on the card's UI thread whichever thread raised them.
        Build(Plus.Status());
        Plus.Changed += () => card.Dispatcher.InvokeAsync(() => Build(Plus.Status()));
        // Signing in or out changes what the card offers, and the new account's Plus is asked for.
        RobloxAccount.Changed += () => card.Dispatcher.InvokeAsync(async () => Build(await Plus.RefreshAsync()));
        return card;
    }

    // ---- Rejoin -----------------------------------------------------

    /// <summary>
    /// Join the last server Branetor launched you into. Shown to everyone,
    /// but the button opens the sheet for anyone without Plus.
    /// </summary>
    public static Border? RejoinCard()
    {
        // Returns null when no server has been recorded, so callers must skip adding the card.
        SavedServer? last = ServerList.Last;
        if (last is null) return null;

        var body = new DockPanel();
        // Only the button's look depends on Plus at build time; the click handler checks
        // Plus.Active again when clicked.
        var join = Plus.Active ? Ui.Primary("Rejoin") : Ui.Ghost("Rejoin");
        join.VerticalAlignment = VerticalAlignment.Center;
        join.Margin = new Thickness(12, 0, 0, 0);
        DockPanel.SetDock(join, Dock.Right);
        body.Children.Add(join);

        var text = new StackPanel();
        text.Children.Add(TitleWithPill("Rejoin " + last.Name));
        var ago = DateTime.Now - last.At;
        // Under an hour shows whole minutes with a floor of 1, so 20 seconds reads "1 min". Under
        // a day shows whole hours, so 90 minutes reads "1 h". Anything longer shows whole days, so
        // 50 hours reads "2 days".
        string when = ago.TotalMinutes < 60 ? $"{Math.Max(1, (int)ago.TotalMinutes)} min"
                    : ago.TotalHours < 24 ? $"{(int)ago.TotalHours} h"
                    : $"{(int)ago.TotalDays} days";
        text.Children.Add(Ui.Muted($"The server you were last in, {when} ago. If it has closed, Roblox puts you in a new one.", 4));
        body.Children.Add(text);

        var card = Card(body, 14);
        join.Click += (_, _) =>
        {
            // Users without Plus get the upsell with this reason and no launch.
            if (!Plus.Active) { ShowUpsell(card, "Rejoin is part of Branetor Plus. (Rejoining after a crash stays free.)"); return; }
            App.LaunchFromAnywhere(last.LaunchLink);
        };
        return card;
    }

    /// <summary>
    /// Saved servers, shown at the top of the Servers page, one row each.
    /// </summary>
    public static StackPanel SavedServersPanel()
    {
        var host = new StackPanel();

        // Leaves host empty, with no header, when nothing is saved, so the Servers page shows
        // nothing extra.
        void Build()
        {
            host.Children.Clear();
            var saved = ServerList.Saved;
            if (saved.Count == 0) return;

            host.Children.Add(Section($"Saved servers · {saved.Count}", 18));

            var column = new StackPanel();
            foreach (var s in saved)
            {
                var row = new DockPanel { Margin = new Thickness(0, 6, 0, 6) };

                var actions = new StackPanel { Orientation = Orientation.Horizontal,
                                               VerticalAlignment = VerticalAlignment.Center };
                var forget = Ui.Ghost("Forget");
                forget.Margin = new Thickness(8, 0, 0, 0);
                // Forget is not gated by Plus. After removal the list rebuilds at once rather than
                // waiting for ServerList.Changed.
                forget.Click += (_, _) => { ServerList.Unsave(s.JobId); Build(); };
                var join = Ui.Primary("Join");
                join.Margin = new Thickness(8, 0, 0, 0);
                join.Click += (_, _) =>
                {
                    // host is the dialog's owner reference, because the row it sits in is rebuilt
                    // and replaced.
                    if (!Plus.Active) { ShowUpsell(host, "Saved servers are part of Branetor Plus."); return; }
                    App.LaunchFromAnywhere(s.LaunchLink);
                };
                actions.Children.Add(forget);
                actions.Children.Add(join);
                DockPanel.SetDock(actions, Dock.Right);
                row.Children.Add(actions);

                var text = new StackPanel();
                // The note is appended after a separator only when it is non-empty.
                text.Children.Add(Title(s.Note.Length > 0 ? s.Name + " · " + s.Note : s.Name));
                // Shows at most the first 8 characters of the job id; Math.Min keeps the range
                // valid for shorter ids, which show in full.
                text.Children.Add(Ui.Muted($"Saved {s.At:d MMM} · server {s.JobId[..Math.Min(8, s.JobId.Length)]}…", 2));

                row.Children.Add(text);
                column.Children.Add(row);
            }
            host.Children.Add(Card(column, 0));
        }

        Build();
        ServerList.Changed += () => host.Dispatcher.InvokeAsync(Build);
        return host;
    }

    /// <summary>
    /// The star on a server in the public browser. Filled when it's saved.
    /// </summary>
    public static Button StarButton(long placeId, long universeId, string gameName, string jobId)
    {
        // The tooltip is fixed when the star is created, while the fill colour is repainted after
        // each click.
        var star = new Button
        {
            Content = "★",
            FontSize = 15,
            Width = 32, Height = 30,
            Margin = new Thickness(0, 0, 8, 0),
            Cursor = System.Windows.Input.Cursors.Hand,
            ToolTip = Plus.Active ? "Save this server" : "Save this server (Plus)",
            Style = (Style)Application.Current.Resources["GhostButton"],
            Padding = new Thickness(0),
        };
        // Reads the saved state afresh on each call: yellow when this job id is saved, and the
        // theme's muted text brush otherwise.
        void Paint() => star.Foreground = ServerList.IsSaved(jobId)
            ? Ui.Hex("#FACC15")
            : (Brush)Application.Current.Resources["TextMutedBrush"];
        Paint();

        // With Plus the click toggles the server. Saving stores an empty note and shows a toast
        // pointing to the Servers page; unsaving is silent.
        star.Click += (_, _) =>
        {
            if (!Plus.Active) { ShowUpsell(star, "Saved servers are part of Branetor Plus."); return; }
            if (ServerList.IsSaved(jobId)) ServerList.Unsave(jobId);
            else
            {
                ServerList.Save(placeId, universeId, gameName, jobId, "");
                ToastWindow.Show("Server saved", gameName, "Find it at the top of the Servers page", null, "\uE734");
            }
            Paint();
        };
        return star;
    }

    // ---- FPS history -------------------------------------------------

    public static StackPanel FpsHistorySection()
    {
        var host = new StackPanel();

        // Rebuilds the whole section, including its header, so a change in Plus switches between
        // the teaser and the real history.
        void Build()
        {
            host.Children.Clear();
            host.Children.Add(Section("FPS history"));
            var all = new StackPanel();
            host.Children.Add(Card(all, 0));

            // Without Plus only a teaser row is shown, and the stored history is not loaded.
            if (!Plus.Active)
            {
                var row = new DockPanel();
                var btn = Ui.Ghost("What is Plus?");
                btn.VerticalAlignment = VerticalAlignment.Center;
                btn.Click += (_, _) => ShowUpsell(host);
                DockPanel.SetDock(btn, Dock.Right);
                row.Children.Add(btn);

                var text = new StackPanel();
                text.Children.Add(TitleWithPill("See how smooth every session was"));
                text.Children.Add(Ui.Muted("Average FPS, 1% lows and a graph for each session, so you can tell whether a game or a settings change made things better.", 4));
                row.Children.Add(text);
                all.Children.Add(row);
                return;
            }

            var sessions = FpsHistory.Load();
            if (sessions.Count == 0)
            {
                // The empty message depends on whether the frame-rate tool is Ready, so a user who
                // has not set it up is told how to.
                all.Children.Add(Ui.Muted(FpsTool.Status == FpsTool.State.Ready
                    ? "Nothing yet. Play a game and your first session shows up here."
                    : "Set up the FPS counter first (Integrations → In-game overlay → Set up FPS). It's what measures your frame rate.", 0));
                return;
            }

            // The newest session opens as the detail, and each of the latest
            // sessions is a row you can open the same way, so the page doesn't
            // grow with however many sessions you've had.
            var detail = new StackPanel();
            // Show is a local function declared further down; calling it here fills detail before
            // detail is added to the card.
            Show(sessions[0]);
            all.Children.Add(detail);
            // At most 8 rows are shown, starting from index 0, so the session already open in the
            // detail also has a row.
            foreach (var session in sessions.Take(8))
            {
                var row = new Button { Style = (Style)Application.Current.Resources["GhostButton"],
                                       HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch,
                                       Margin = new Thickness(0, 6, 0, 0) };
                var content = new DockPanel();
                var figures = new TextBlock { Text = $"{session.Avg} avg  ·  {session.Low1} low", VerticalAlignment = VerticalAlignment.Center };
                // SetResourceReference keeps the text colour tied to the resource key, so it
                // follows a theme switch without a rebuild.
                figures.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
                DockPanel.SetDock(figures, Dock.Right);
                content.Children.Add(figures);
                var name = new TextBlock { Text = $"{session.Game}  ·  {session.At:d MMM}" };
                name.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
                content.Children.Add(name);
                row.Content = content;
                row.Click += (_, _) => Show(session);
                all.Children.Add(row);
            }

            // Swaps the detail view to one session: three stats in a WrapPanel, the game and time
            // beside them, and the graph below.
            void Show(FpsSession session)
            {
                detail.Children.Clear();
                var stats = new WrapPanel();
                stats.Children.Add(Stat("Average", $"{session.Avg} FPS"));
                stats.Children.Add(Stat("1% low", $"{session.Low1} FPS"));
                stats.Children.Add(Stat("Best", $"{session.Max} FPS"));
                var right = new StackPanel { Margin = new Thickness(18, 0, 0, 0) };
                right.Children.Add(Title(session.Game));
                right.Children.Add(Ui.Muted($"{session.At:d MMM, h:mm tt} · {session.Seconds / 60} min", 2));
                stats.Children.Add(right);
                detail.Children.Add(stats);
                detail.Children.Add(Graph(session.Graph));
            }
        }

        Build();
        FpsHistory.Changed += () => host.Dispatcher.InvokeAsync(Build);
        Plus.Changed += () => host.Dispatcher.InvokeAsync(Build);
        return host;
    }

    /// <summary>
    /// A muted label stacked over a large value; the right margin of 22 spaces the stats apart
    /// inside the WrapPanel.
    /// </summary>
    private static StackPanel Stat(string label, string value) =>
        new() { Margin = new Thickness(0, 0, 22, 0), Children =
        {
            Ui.Muted(label, 0),
            Ui.Heading(value, 22),
        }};

    /// <summary>
    /// Draws samples as a filled line on a fixed 640 by 110 canvas. With fewer than 2 points the
    /// canvas stays empty but still takes up its space.
    /// </summary>
    private static FrameworkElement Graph(List<int> points)
    {
        var canvas = new Canvas { Width = 640, Height = 110 };
        if (points.Count >= 2)
        {
            // Headroom of 10% above the highest sample keeps the peak off the top edge: a max of
            // 144 gives a scale of 158.4, so the peak sits about 10 units below the top. The floor
            // of 1 keeps a run of all-zero samples a flat line along the bottom.
            double max = Math.Max(1, points.Max()) * 1.1;
            var line = new PointCollection();
            // X spreads samples evenly across the width: 5 points land at 0, 160, 320, 480 and
            // 640. Y is flipped because canvas Y grows downward, so higher FPS draws higher.
            for (int i = 0; i < points.Count; i++)
                line.Add(new Point(i / (double)(points.Count - 1) * 640, 110 - points[i] / max * 110));

            // Copies the line and adds the bottom-right and bottom-left corners, which closes the
            // shape under the curve for the fill.
            var area = new PointCollection(line) { new Point(640, 110), new Point(0, 110) };
            var fill = new Polygon { Points = area, Opacity = 0.16 };
            fill.SetResourceReference(Shape.FillProperty, "AccentBrush");
            var stroke = new Polyline { Points = line, StrokeThickness = 2, StrokeLineJoin = PenLineJoin.Round };
            stroke.SetResourceReference(Shape.StrokeProperty, "AccentBrush");
            // The fill is added before the stroke, so the line draws on top of the faint area.
            canvas.Children.Add(fill);
            canvas.Children.Add(stroke);
        }
        // Stretched to fill the available width at a fixed height.
        return new Viewbox { Stretch = Stretch.Fill, Height = 110, Margin = new Thickness(0, 14, 0, 4), Child = canvas };
    }
}
