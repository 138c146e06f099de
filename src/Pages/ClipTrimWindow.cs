/*
 * Loads one video into a manually driven MediaElement and, once MediaOpened reports a length,
 * sizes two sliders to it and sets _ready; until then playing, seeking and saving do nothing.
 * Moving either slider keeps at least half a second between start and end, pauses playback, seeks
 * the preview there and refreshes the readouts. Play always begins at the start mark, and a 50 ms
 * timer pauses it once the position reaches the end mark. Saving passes the chosen span and the
 * size option to ClipTrimmer.TrimAsync with a progress reporter and a cancellation source that
 * closing the window cancels, then puts the result on the clipboard.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Branetor.Services;

namespace Branetor.Pages;

/// <summary>
/// Pick the part of a recording worth keeping, play it back while you do, and save just that part
/// somewhere you can hand it to a friend. The original file is never touched, so trimming twice is
/// safe and undoing is just deleting the new file.
/// </summary>
public sealed class ClipTrimWindow : Window
{
    private readonly string _path;
    private readonly MediaElement _video;
    private readonly Slider _start;
    private readonly Slider _end;
    private readonly TextBlock _startText;
    private readonly TextBlock _endText;
    private readonly TextBlock _lengthText;
    private readonly CheckBox _discord;
    private readonly Button _play;
    private readonly Button _save;
    private readonly TextBlock _status;
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// Created anew for each save; Closed cancels the latest one so a trim still running stops with
    /// the window.
    /// </summary>
    private CancellationTokenSource? _work;
    private bool _playing;
    /// <summary>
    /// Set only in MediaOpened once a duration is known, so TogglePlay, Seek and SaveAsync ignore
    /// sliders still at their default 0 to 1 range.
    /// </summary>
    private bool _ready;

    public ClipTrimWindow(string path)
    {
        _path = path;
        Ui.Prepare(this, "Trim clip", 760);

        // With Manual loaded behavior the element plays or pauses only when told to, and
        // ScrubbingEnabled makes a seek while paused show the frame at the new position.
        _video = new MediaElement
        {
            LoadedBehavior = MediaState.Manual,
            UnloadedBehavior = MediaState.Close,
            ScrubbingEnabled = true,
            Stretch = System.Windows.Media.Stretch.Uniform
        };
        _start = MakeSlider();
        _end = MakeSlider();
        _startText = Ui.Muted("", 0);
        _endText = Ui.Muted("", 0);
        _lengthText = Ui.Muted("", 0);
        // Discord only takes videos up to 10 MB, so trimming for a friend means making it this small.
        _discord = new CheckBox { Content = "Fit for Discord (under 10 MB)", IsChecked = true };
        _play = Ui.Ghost("▶  Play");
        _save = Ui.Primary("Save and copy");
        _status = new TextBlock { FontSize = 12.5, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 0) };
        _status.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
        _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(50) };

        _discord.Style = (Style)FindResource("ChipToggle");

        var frame = new Border
        {
            Height = 380,
            CornerRadius = new CornerRadius(14),
            Background = System.Windows.Media.Brushes.Black,
            ClipToBounds = true,
            Margin = new Thickness(0, 16, 0, 0),
            Child = _video
        };

        var controls = new Grid { Margin = new Thickness(0, 14, 0, 0) };
        controls.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        controls.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        controls.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        controls.Children.Add(_play);
        _lengthText.HorizontalAlignment = HorizontalAlignment.Center;
        _lengthText.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(_lengthText, 1);
        controls.Children.Add(_lengthText);
        Grid.SetColumn(_discord, 2);
        _discord.VerticalAlignment = VerticalAlignment.Center;
        controls.Children.Add(_discord);

        var close = Ui.Ghost("Close");
        close.IsCancel = true;

        var panel = new StackPanel { Margin = new Thickness(24, 20, 24, 20) };
        panel.Children.Add(Ui.Heading("Trim clip", 20));
        panel.Children.Add(Ui.Muted($"{Path.GetFileNameWithoutExtension(path)}. Your original stays as it is: the trimmed one is saved next to it.", 4));
        panel.Children.Add(frame);
        panel.Children.Add(Row("Start", _start, _startText));
        panel.Children.Add(Row("End", _end, _endText));
        panel.Children.Add(controls);
        panel.Children.Add(_status);
        panel.Children.Add(Ui.Buttons(close, _save));
        Content = panel;

        _video.MediaOpened += (_, _) =>
        {
            // Without a known duration the sliders keep their 0 to 1 range and _ready stays false,
            // so the window only shows this message.
            if (!_video.NaturalDuration.HasTimeSpan)
            {
                _status.Text = "Couldn't read this clip's length.";
                return;
            }
            var total = _video.NaturalDuration.TimeSpan.TotalSeconds;
            // Maximum is set before the values so _end can take the full length; the ValueChanged
            // handlers fired here skip seeking because _ready is not yet true.
            _start.Maximum = _end.Maximum = total;
            _start.Value = 0;
            _end.Value = total;
            _ready = true;
            UpdateTimes();
            _video.Pause();
        };
        _video.MediaFailed += (_, e) => _status.Text = "Couldn't play this clip: " + e.ErrorException?.Message;

        _start.ValueChanged += (_, _) =>
        {
            // Example: with end at 10, dragging start to 9.8 exceeds 9.5, so start becomes 9.5;
            // that assignment raises ValueChanged again, which now passes the check and seeks. If
            // end is under 0.5, start is held at 0.
            if (_start.Value > _end.Value - 0.5) _start.Value = Math.Max(0, _end.Value - 0.5);
            Seek(_start.Value);
            UpdateTimes();
        };
        _end.ValueChanged += (_, _) =>
        {
            // Example: with start at 4, dragging end to 4.2 sets it to 4.5, but never past the
            // clip's length.
            if (_end.Value < _start.Value + 0.5) _end.Value = Math.Min(_end.Maximum, _start.Value + 0.5);
            Seek(_end.Value);
            UpdateTimes();
        };
        _discord.Click += (_, _) => UpdateTimes();
        _play.Click += (_, _) => TogglePlay();
        _save.Click += async (_, _) => await SaveAsync();
        _timer.Tick += (_, _) =>
        {
            // Stops playback at the end mark; the check runs once per 50 ms tick, so playback can
            // run up to one tick past it.
            if (_playing && _video.Position.TotalSeconds >= _end.Value) TogglePlay();
        };
        // Stops the timer, cancels any trim in progress and releases the media file when the
        // window goes away.
        Closed += (_, _) => { _timer.Stop(); _work?.Cancel(); _video.Close(); };

        _video.Source = new Uri(path);
        // In Manual mode, calling Pause after setting Source is what opens the media, which later
        // raises MediaOpened or MediaFailed.
        _video.Pause();
    }

    /// <summary>Start or stop playback. Playback resumes from the trim's start.</summary>
    private void TogglePlay()
    {
        if (!_ready) return;
        if (_playing)
        {
            _video.Pause();
            _timer.Stop();
            _playing = false;
            _play.Content = "▶  Play";
            return;
        }
        // Position is reset every time, so pausing midway and pressing Play again restarts from
        // the start mark rather than resuming.
        _video.Position = TimeSpan.FromSeconds(_start.Value);
        _video.Play();
        _timer.Start();
        _playing = true;
        _play.Content = "❚❚  Pause";
    }

    /// <summary>Scrubbing only makes sense while paused, hence the pause.</summary>
    private void Seek(double seconds)
    {
        if (!_ready) return;
        // _playing is true here, so TogglePlay acts purely as a pause before the position moves.
        if (_playing) TogglePlay();
        _video.Position = TimeSpan.FromSeconds(seconds);
    }

    /// <summary>Readouts and the rough size of what you'd get, so the Discord limit can't creep up on you.</summary>
    private void UpdateTimes()
    {
        _startText.Text = Time(_start.Value);
        _endText.Text = Time(_end.Value);
        var kept = _end.Value - _start.Value;
        // The estimate scales the file's current size by the share of the length kept. Example: a
        // 200 MB file lasting 100 s with 20 s kept gives 40 MB, shown as 9 MB when the Discord
        // option is on. Max(1, ...) keeps the divisor above zero.
        var size = new FileInfo(_path).Length;
        var bytes = _discord.IsChecked == true ? Math.Min(9 * 1024.0 * 1024, size * kept / Math.Max(1, _end.Maximum)) : size * kept / Math.Max(1, _end.Maximum);
        _lengthText.Text = $"{Time(kept)} long · about {bytes / 1048576.0:0.#} MB";
    }

    private async Task SaveAsync()
    {
        if (!_ready) return;
        // Playback is paused first so the preview is not running while the trim works.
        if (_playing) TogglePlay();
        _save.IsEnabled = false;
        _work = new CancellationTokenSource();
        try
        {
            // Progress created here posts each report back to the UI thread, so the handler can
            // set _status.Text directly.
            var output = await ClipTrimmer.TrimAsync(_path, TimeSpan.FromSeconds(_start.Value), TimeSpan.FromSeconds(_end.Value), _discord.IsChecked == true,
                new Progress<double>(p => _status.Text = $"Trimming… {p:0}%"), _work.Token);
            var size = new FileInfo(output).Length;
            // Put it on the clipboard too, because the next thing the trim is for is pasting
            // it into a chat, and saving a file and then hunting for it through Explorer
            // again is the friction we're removing.
            try
            {
                Clipboard.SetFileDropList(new System.Collections.Specialized.StringCollection { output });
                _status.Text = $"Saved and copied ({Cleaner.FormatSize(size)}). Paste it into Discord with Ctrl+V.";
            }
            catch
            {
                // Copying is a bonus; the save already worked, so don't look like a failure.
                _status.Text = $"Saved as \"{Path.GetFileName(output)}\" ({Cleaner.FormatSize(size)}).";
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { _status.Text = ex.Message; }
        finally { _save.IsEnabled = true; }
    }

    private static string Time(double seconds)
    {
        var t = TimeSpan.FromSeconds(seconds);
        // The hour field appears only from one hour on: 75.25 s gives "1:15.2" and 3725 s gives
        // "1:02:05.0".
        return t.ToString(seconds >= 3600 ? @"h\:mm\:ss\.f" : @"m\:ss\.f");
    }

    /// <summary>
    /// The 0 to 1 range is a placeholder until MediaOpened sets the real length; arrow keys move
    /// 0.1 s and page keys 1 s.
    /// </summary>
    private static Slider MakeSlider() => new()
    {
        Minimum = 0,
        Maximum = 1,
        SmallChange = 0.1,
        LargeChange = 1,
        Style = (Style)Application.Current.Resources["SoftSlider"],
        VerticalAlignment = VerticalAlignment.Center
    };

    /// <summary>A labelled slider with a readout, kept aligned whatever the time strings' width.</summary>
    private static FrameworkElement Row(string label, Slider slider, TextBlock value)
    {
        var row = new Grid { Margin = new Thickness(0, 12, 0, 0) };
        // The fixed 60 and 70 pixel side columns give the Start and End sliders the same width and
        // position whatever their label and time text.
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(60) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(70) });

        var name = Ui.Label(label, 0);
        name.VerticalAlignment = VerticalAlignment.Center;
        row.Children.Add(name);
        Grid.SetColumn(slider, 1);
        row.Children.Add(slider);
        value.HorizontalAlignment = HorizontalAlignment.Right;
        value.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(value, 2);
        row.Children.Add(value);
        return row;
    }
}
