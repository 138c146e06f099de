/*
 * Runs the mods page: a "Your mods" half that applies local files (cursor, death sound, font, mod
 * pack, crosshair) and a "Library" half that lists online mods to install, update or remove. Each
 * picker hands the file to ModManager, and only if that succeeds records the name and on-switch in
 * AppSettings, saves, and calls UpdateRows, which rebuilds every row from the files actually on
 * disk. The library is fetched when the page first loads, or on refresh, and stored in _library.
 * ShowLibrary then rebuilds all chips and cards from that object and from _category and _busy
 * whenever anything changes. Preview sounds go through one shared temp file played with winmm's
 * PlaySound.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using Branetor.Services;
using Branetor.Settings;

namespace Branetor.Pages
{
    public partial class ModsPage : UserControl
    {
        /// <summary>
        /// The selected category chip; "All" means no filter, and ShowLibrary falls back to it when
        /// the chosen category disappears after a reload.
        /// </summary>
        private string _category = "All";
        /// <summary>
        /// Holds mod ids; BuildModCard reads it so a card rebuilt mid-install still shows
        /// "Working…" disabled, and InstallModAsync's Add refuses a second install of the same id.
        /// </summary>
        private readonly HashSet<string> _busy = new HashSet<string>();   // mods with an install going on
        /// <summary>
        /// Stays null until a load succeeds; the Loaded handler uses that null to decide whether to
        /// fetch again.
        /// </summary>
        private LibraryIndex? _library;
        /// <summary>
        /// Set for the whole of LoadAsync so repeated refresh clicks or Loaded events can't start
        /// overlapping fetches.
        /// </summary>
        private bool _libraryLoading;

        public ModsPage()
        {
            InitializeComponent();
            DataContext = AppSettings.Current;
            UpdateRows();
            InitLibrary();
        }

        #region Your mods

        /// <summary>
        /// One fixed temp path shared by every preview, so each new preview overwrites the last.
        /// </summary>
        private static readonly string PreviewFile = Path.Combine(Path.GetTempPath(), "branetor-mod-preview.wav");

        private void ChooseCursor_Click(object sender, RoutedEventArgs e)
        {
            var picked = PickFile("Choose a cursor image", "Images (*.png)|*.png");
            if (picked is null) return;
            // On failure nothing in settings changes, so the toggle never points at a cursor that
            // wasn't written.
            try { FitCursor(picked, ModManager.CustomCursorPath); }
            catch (Exception ex) { ShowProblem("Couldn't use that image:\n\n" + ex.Message); return; }

            var settings = AppSettings.Current;
            settings.CustomCursorName = Path.GetFileNameWithoutExtension(picked);
            settings.UseCustomCursor = true;
            AppSettings.Save();
            UpdateRows();
        }

        private static void FitCursor(string source, string destination)
        {
            // The picture goes in the bottom-right 32x32 corner of a 64x64 image,
            // shrunk to fit there, never grown.
            var original = new BitmapImage();
            original.BeginInit();
            original.CacheOption = BitmapCacheOption.OnLoad;   // read now, so we don't hold the source file open
            original.UriSource = new Uri(source);
            original.EndInit();

            // Shrink factor, capped at 1: a 64x128 picture gives min(1, 0.5, 0.25) = 0.25, drawn
            // 16x32; a 16x16 picture gives 1 and stays 16x16.
            double scale = Math.Min(1.0, Math.Min(32.0 / original.PixelWidth, 32.0 / original.PixelHeight));

            var visual = new DrawingVisual();
            // High-quality scaling on the visual, so the downscale isn't blocky.
            RenderOptions.SetBitmapScalingMode(visual, BitmapScalingMode.HighQuality);
            using (var drawing = visual.RenderOpen())
                drawing.DrawImage(original, new Rect(32, 32, original.PixelWidth * scale, original.PixelHeight * scale));

            // 96 DPI makes device-independent units equal pixels, so the 64x64 canvas and the rect
            // above line up one to one.
            var canvas = new RenderTargetBitmap(64, 64, 96, 96, PixelFormats.Pbgra32);
            canvas.Render(visual);

            var png = new PngBitmapEncoder();
            png.Frames.Add(BitmapFrame.Create(canvas));
            // The mods folder may not exist yet; File.Create would throw without it.
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            using (var stream = File.Create(destination)) png.Save(stream);
        }

        private void ChooseDeathSound_Click(object sender, RoutedEventArgs e)
        {
            var picked = PickFile("Choose a death sound", "Ogg Vorbis audio (*.ogg)|*.ogg");
            if (picked is null) return;
            try { ModManager.SetCustomDeathSound(picked); }
            catch (Exception ex) { ShowProblem("Couldn't use that sound:\n\n" + ex.Message); return; }

            var settings = AppSettings.Current;
            settings.CustomDeathSoundName = Path.GetFileNameWithoutExtension(picked);
            settings.UseCustomDeathSound = true;
            AppSettings.Save();
            UpdateRows();
        }

        private void ChooseFont_Click(object sender, RoutedEventArgs e)
        {
            var picked = PickFile("Choose a font", "Fonts (*.ttf, *.otf)|*.ttf;*.otf");
            if (picked is null) return;
            try { ModManager.SetCustomFont(picked); }
            catch (Exception ex) { ShowProblem("Couldn't use that font:\n\n" + ex.Message); return; }

            var settings = AppSettings.Current;
            settings.CustomFontName = Path.GetFileNameWithoutExtension(picked);
            settings.UseCustomFont = true;
            AppSettings.Save();
            UpdateRows();
        }

        private void InstallPack_Click(object sender, RoutedEventArgs e)
        {
            var picked = PickFile("Choose a mod pack", "Mod packs (*.zip)|*.zip");
            if (picked is null) return;
            try
            {
                int count = ModManager.ImportModPack(picked);
                // Pluralises from the returned count: 1 gives "1 file", 3 gives "3 files".
                PackRow.Description = $"Installed {count} file{(count == 1 ? "" : "s")} from {Path.GetFileName(picked)}. They apply next time you play.";
            }
            catch (Exception ex) { ShowProblem("Couldn't install that mod pack:\n\n" + ex.Message); }
        }

        private void OpenCrosshairMaker_Click(object sender, RoutedEventArgs e)
        {
            var window = new CrosshairWindow { Owner = Window.GetWindow(this) };
            // Any result but true, such as closing the window, leaves the rows as they were.
            if (window.ShowDialog() != true) return;
            UpdateRows();
            // Unless they turned it off, it's now in use. We can't put the pixels in Roblox
            // ourselves; the launcher does that the next time Roblox starts.
            if (!window.TurnedOff)
                ToastWindow.Show("Crosshair saved", "Your crosshair is ready", "It's used next time Roblox launches", icon: "\uE70F");
        }

        private void OpenMods_Click(object sender, RoutedEventArgs e) => HomePage.OpenFolder(ModManager.ModsFolder);

        private void UpdateRows()
        {
            var settings = AppSettings.Current;

            // Each toggle is enabled only when its file exists, so a switch can't be turned on
            // with nothing behind it.
            bool hasCursor = File.Exists(ModManager.CustomCursorPath);
            CursorToggle.IsEnabled = hasCursor;
            CursorPreviewBox.Visibility = hasCursor ? Visibility.Visible : Visibility.Collapsed;
            if (hasCursor)
            {
                var source = new BitmapImage();
                source.BeginInit();
                // OnLoad reads the file at once and lets it go, so FitCursor or the crosshair
                // maker can overwrite it later.
                source.CacheOption = BitmapCacheOption.OnLoad;
                // The path never changes while the picture does, so skipping WPF's image cache
                // keeps an old cursor from showing.
                source.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                source.UriSource = new Uri(ModManager.CustomCursorPath);
                source.EndInit();
                // A crosshair fills the middle of its 64x64 image, so the crop starts at 16,16; a
                // picked image was placed at 32,32 by FitCursor.
                CursorPreview.Source = settings.CustomCursorName is "your crosshair"
                    ? new CroppedBitmap(source, new Int32Rect(16, 16, 32, 32))
                    : new CroppedBitmap(source, new Int32Rect(32, 32, 32, 32));
                CursorRow.Description = "Using " + (settings.CustomCursorName ?? "your image") + ". Turns off the classic cursor while on.";
            }

            bool hasShiftLock = File.Exists(Crosshair.ShiftLockPath);
            ShiftLockToggle.IsEnabled = hasShiftLock;
            // The crosshair preview shows only when a design is saved in settings, whether or not
            // the shift-lock file exists.
            CrosshairPreviewBox.Visibility = settings.Crosshair is null ? Visibility.Collapsed : Visibility.Visible;

            // The row shows the normal state, which is the drawn mark at its natural size.
            if (settings.Crosshair is { } design)
                CrosshairPreview.Source = new CroppedBitmap(Crosshair.Render(design, 1.0), new Int32Rect(16, 16, 32, 32));
            CrosshairRow.Description = hasShiftLock
                ? "Your crosshair is ready. The switch uses it for shift lock; open the maker to change it or use it as your normal cursor."
                : "Design your own crosshair: shape, colour, size and more. Use it for shift lock, your normal cursor, or both.";

            bool hasDeathSound = File.Exists(ModManager.CustomDeathSoundPath);
            DeathSoundToggle.IsEnabled = hasDeathSound;
            if (hasDeathSound) DeathSoundRow.Description = "Using " + (settings.CustomDeathSoundName ?? "your sound") + " when your character dies.";

            // The font counts as present when FindCustomFont finds something, not by one fixed
            // path like the others.
            bool hasFont = ModManager.FindCustomFont() != null;
            FontToggle.IsEnabled = hasFont;
            if (hasFont) FontRow.Description = "Using " + (settings.CustomFontName ?? "your font") + " for all text in Roblox.";
        }

        private string? PickFile(string title, string filter)
        {
            var dialog = new OpenFileDialog { Title = title, Filter = filter };
            // ShowDialog returns bool?, so a cancelled or closed dialog gives null here.
            return dialog.ShowDialog(Window.GetWindow(this)) == true ? dialog.FileName : null;
        }

        private static void ShowProblem(string message) => MessageBox.Show(message, "Branetor", MessageBoxButton.OK, MessageBoxImage.Warning);

        #endregion

        #region Library

        private void InitLibrary()
        {
            // Loaded can fire each time the page is put back into view; the publish button is
            // rechecked every time, but the library is fetched only if none is held.
            Loaded += (_, _) =>
            {
                PublishButton.Visibility = Titles.IsDeveloper ? Visibility.Visible : Visibility.Collapsed;
                if (_library is null) LoadLibraryAsync();
            };
            // Leaving the page cuts off any preview still playing.
            Unloaded += (_, _) => StopSound();

            // Dispatcher.InvokeAsync moves the visibility change onto this control's UI thread,
            // whichever thread raises Changed.
            RobloxAccount.Changed += () => Dispatcher.InvokeAsync(() =>
                PublishButton.Visibility = Titles.IsDeveloper ? Visibility.Visible : Visibility.Collapsed);
        }

        /// <summary>
        /// Not awaited; the _libraryLoading guard absorbs repeat clicks.
        /// </summary>
        private void RefreshLibrary_Click(object sender, RoutedEventArgs e) => LoadLibraryAsync();

        private async Task LoadLibraryAsync()
        {
            if (_libraryLoading) return;
            _libraryLoading = true;
            LibraryStatus.Visibility = Visibility.Visible;

            // This early return is outside the try, so the flag must be cleared by hand here.
            if (!ModLibrary.Configured)
            {
                LibraryStatus.Text = "The mod library isn't switched on in this build yet (it needs the GitHub repo in AppInfo.cs).";
                _libraryLoading = false;
                return;
            }

            LibraryStatus.Text = "Loading the library…";
            try
            {
                _library = await ModLibrary.LoadAsync(CancellationToken.None);
                ShowLibrary();
            }
            catch (Exception ex)
            {
                Log.Warn("Mod library didn't load: " + ex.Message);
                // Network failures and timeouts get a retry hint; any other error is shown as a
                // read problem with its message.
                LibraryStatus.Text = ex is HttpRequestException or TaskCanceledException
                    ? "Couldn't reach the mod library. Check your internet, then press refresh."
                    : "The mod library couldn't be read: " + ex.Message;
            }
            finally
            {
                // Cleared even after a failure, so the refresh button can try again.
                _libraryLoading = false;
            }
        }

        private void ShowLibrary()
        {
            if (_library is null) return;
            // Maps mod id to installed record; cards use it to choose between Install, Update and
            // Remove.
            var installed = ModLibrary.Installed();

            // Categories are de-duplicated ignoring case, keeping the first spelling, then sorted:
            // "Sounds", "sounds", "Cursors" become All, Cursors, Sounds.
            var categories = new[] { "All" }.Concat(_library.Mods.Select(m => m.Category)
                .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(c => c)).ToList();
            if (!categories.Contains(_category)) _category = "All";

            CategoryPanel.Children.Clear();
            foreach (var category in categories)
            {
                var chip = new Button { Content = category, Style = (Style)FindResource(category == _category ? "PrimaryButton" : "GhostButton"), Padding = new Thickness(14, 5, 14, 5), Margin = new Thickness(0, 0, 8, 8) };
                // Each chip captures its own category; a click stores it and rebuilds the whole
                // view, chips included, so the highlight moves.
                chip.Click += (_, _) => { _category = category; ShowLibrary(); };
                CategoryPanel.Children.Add(chip);
            }

            // Matching ignores case, to agree with the de-duplication above.
            var shown = _library.Mods.Where(m => _category == "All" || m.Category.Equals(_category, StringComparison.OrdinalIgnoreCase)).ToList();
            LibraryGrid.Children.Clear();
            // GetValueOrDefault gives null for mods that aren't installed.
            foreach (var mod in shown) LibraryGrid.Children.Add(BuildModCard(mod, installed.GetValueOrDefault(mod.Id)));

            // The status line is collapsed unless the library is empty; the "Loading" text is
            // cleared here.
            LibraryStatus.Text = _library.Mods.Count == 0 ? "The library is empty for now. Check back soon." : "";
            LibraryStatus.Visibility = LibraryStatus.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private Border BuildModCard(LibraryMod mod, InstalledMod? installed)
        {
            var grid = new Grid { Height = 112 };

            var hero = new Border { CornerRadius = new CornerRadius(12) };
            hero.SetResourceReference(Border.BackgroundProperty, "SurfaceHoverBrush");
            if (!string.IsNullOrEmpty(mod.Preview))
            {
                var image = LoadImage(ModLibrary.Resolve(mod.Preview));
                // Replaces the theme brush only when the image loaded; otherwise the plain surface
                // stays.
                if (image != null) hero.Background = new ImageBrush(image) { Stretch = Stretch.UniformToFill };
            }
            grid.Children.Add(hero);

            if (!string.IsNullOrEmpty(mod.PreviewSound))
            {
                var play = new Button { Style = (Style)FindResource("PrimaryButton"), Padding = new Thickness(10, 7, 10, 7), HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, 8, 8), ToolTip = "Hear it" };
                play.Content = new TextBlock { Text = "\uE768", Style = (Style)FindResource("Icon"), FontSize = 12 };
                ((TextBlock)play.Content).SetResourceReference(TextBlock.ForegroundProperty, "OnAccentBrush");
                // The task isn't awaited; PlayPreviewAsync catches and logs its own errors.
                play.Click += (_, _) => PlayPreviewAsync(mod);
                grid.Children.Add(play);
            }

            var name = Text(mod.Name, 14.0, "TextBrush", bold: true);
            name.Margin = new Thickness(2, 10, 2, 0);
            // Reads like "Sounds · by name · v1.2 installed", with the version part only for
            // installed mods.
            var detail = Text(mod.Category + " · by " + mod.Author + (installed != null ? " · v" + installed.Version + " installed" : ""), 11.5, "TextMutedBrush");
            detail.Margin = new Thickness(2, 1, 2, 0);
            var summary = Text(mod.Description, 12.0, "TextMutedBrush");
            summary.TextWrapping = TextWrapping.Wrap;
            summary.TextTrimming = TextTrimming.CharacterEllipsis;
            summary.MaxHeight = 34;
            summary.Margin = new Thickness(2, 6, 2, 0);

            // Any version difference counts as an update, not just a newer one: installed 1.2
            // against library 1.1 still offers "Update to v1.1".
            bool update = installed != null && installed.Version != mod.Version;
            var action = new Button
            {
                Style = (Style)FindResource(installed == null || update ? "PrimaryButton" : "GhostButton"),
                Margin = new Thickness(0, 12, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Left,
                Content = _busy.Contains(mod.Id) ? "Working…"
                    : installed == null ? "Install" : update ? "Update to v" + mod.Version : "Remove",
                IsEnabled = !_busy.Contains(mod.Id)
            };
            // Conflicts are only looked up for mods not yet installed; the tooltip names the
            // installed mods this one would replace.
            var conflicts = installed == null ? ModLibrary.Conflicts(mod) : new List<InstalledMod>();
            if (conflicts.Count > 0)
                action.ToolTip = "Replaces " + string.Join(", ", conflicts.Select(c => c.Name));

            action.Click += (_, _) =>
            {
                // Installed at the same version removes; not installed or out of date installs.
                if (installed != null && !update) RemoveMod(mod);
                else InstallModAsync(mod, action);
            };

            var stack = new StackPanel();
            stack.Children.Add(grid);
            stack.Children.Add(name);
            stack.Children.Add(detail);
            stack.Children.Add(summary);
            stack.Children.Add(action);

            var card = new Border { Child = stack, Padding = new Thickness(12), Margin = new Thickness(6, 0, 6, 12), CornerRadius = new CornerRadius(16) };
            card.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");
            // Installed mods get an accent border.
            if (installed != null)
            {
                card.BorderThickness = new Thickness(1.5);
                card.SetResourceReference(Border.BorderBrushProperty, "AccentBrush");
            }
            return card;
        }

        /// <summary>Downloads and fits a mod. The button tells you how far along it is.</summary>
        private async Task InstallModAsync(LibraryMod mod, Button button)
        {
            // Add returns false if this id is already installing, so a double click starts only
            // one download.
            if (!_busy.Add(mod.Id)) return;
            button.IsEnabled = false;
            // Conflicts reflects what is installed now; after InstallAsync the replaced mods would
            // no longer show, so the toast couldn't name them.
            var conflicts = ModLibrary.Conflicts(mod);   // note it before installing, not after

            try
            {
                // Progress created here reports back on the UI thread, so setting the button text
                // is allowed; 42.7 shows as "Installing 43%".
                await ModLibrary.InstallAsync(mod, new Progress<double>(p => button.Content = $"Installing {p:0}%"), CancellationToken.None);
                ToastWindow.Show("Mod installed", mod.Name,
                    conflicts.Count > 0 ? "Replaced " + string.Join(", ", conflicts.Select(c => c.Name)) + " · applies next launch"
                                        : "Applies next time Roblox launches",
                    icon: "\uE74C");
                // Achievement checks run on the thread pool without being awaited, so the install
                // finishes without waiting on them.
                _ = Task.Run(Achievements.CheckForNew);
            }
            catch (Exception ex)
            {
                Log.Warn("Library install of " + mod.Id + " failed: " + ex.Message);
                ShowProblem(ex is HttpRequestException or TaskCanceledException
                    ? "Couldn't download that mod. Check your internet and try again."
                    : "Couldn't install " + mod.Name + ":\n\n" + ex.Message);
            }
            finally
            {
                // Success or failure, the busy mark is cleared and all cards are rebuilt, so this
                // button is replaced by one that shows the new state.
                _busy.Remove(mod.Id);
                ShowLibrary();
            }
        }

        private void RemoveMod(LibraryMod mod)
        {
            // The list is rebuilt even when removal throws, so the card shows whatever state
            // remains.
            try { ModLibrary.Remove(mod.Id); }
            catch (Exception ex) { ShowProblem("Couldn't remove " + mod.Name + ":\n\n" + ex.Message); }
            ShowLibrary();
        }

        /// <summary>Downloads a mod's preview sound and plays it.</summary>
        private async Task PlayPreviewAsync(LibraryMod mod)
        {
            try
            {
                // The download happens before stopping the current preview, so a sound keeps
                // playing until the new one is ready.
                var bytes = await RobloxDeployment.Http.GetByteArrayAsync(ModLibrary.Resolve(mod.PreviewSound));
                // Stops the last preview before its shared temp file is overwritten.
                StopSound();
                await File.WriteAllBytesAsync(PreviewFile, bytes);
                // Async returns at once, NoDefault skips the system beep when playback fails, and
                // Filename makes the string a file path.
                if (!PlaySound(PreviewFile, IntPtr.Zero, SoundAsync | SoundNoDefault | SoundFilename))
                    Log.Warn("Windows couldn't play the preview for " + mod.Id);
            }
            catch (Exception ex)
            {
                Log.Warn("Couldn't play the preview for " + mod.Id + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Passing a null sound to PlaySound stops whatever it is currently playing.
        /// </summary>
        private static void StopSound() => PlaySound(null, IntPtr.Zero, 0);

        private void Publish_Click(object sender, RoutedEventArgs e)
        {
            // Checked again here, not only through the button's visibility.
            if (!Titles.IsDeveloper) return;
            var window = new LibraryPublishWindow { Owner = Window.GetWindow(this) };
            if (window.ShowDialog() == true)
                ToastWindow.Show("Added to the library", window.Published ?? "", "Upload the ModLibrary folder to GitHub to publish it", icon: "\uE898");
        }

        [DllImport("winmm.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool PlaySound(string? sound, IntPtr module, uint flags);
        /// <summary>
        /// Standard winmm PlaySound flag values: SND_ASYNC, SND_NODEFAULT and SND_FILENAME.
        /// </summary>
        private const uint SoundAsync = 0x0001, SoundNoDefault = 0x0002, SoundFilename = 0x00020000;

        private static TextBlock Text(string text, double size, string brush, bool bold = false)
        {
            var tb = new TextBlock { Text = text, FontSize = size, FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal, TextTrimming = TextTrimming.CharacterEllipsis };
            // A resource reference, not a fixed brush, so the text follows theme changes.
            tb.SetResourceReference(TextBlock.ForegroundProperty, brush);
            return tb;
        }

        private static BitmapImage? LoadImage(string url)
        {
            // Relative or malformed addresses give null, and the card keeps its plain background.
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return null;
            try
            {
                var image = new BitmapImage();
                image.BeginInit();
                image.UriSource = uri;
                // Decoding at 480 pixels wide keeps memory down for a 112-pixel-tall card; the
                // height scales to keep the aspect ratio.
                image.DecodePixelWidth = 480;
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.EndInit();
                return image;
            }
            catch { return null; }
        }

        #endregion
    }
}
