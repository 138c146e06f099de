using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Branetor.Services;

namespace Branetor;

/// <summary>
/// A small notification in the bottom-right corner that closes by itself. It never takes focus from
/// the game, and several stack upwards, newest on top.
/// </summary>
public partial class ToastWindow : Window
{
    private const int MaxOpen = 4;
    private const double Gap = 4;
    private static readonly TimeSpan ShownFor = TimeSpan.FromSeconds(5.5);
    private static readonly List<ToastWindow> Open = [];

    private readonly DispatcherTimer _timer = new() { Interval = ShownFor };
    private bool _closing;

    private ToastWindow(string title, string heading, string? detail, string? image, string icon)
    {
        InitializeComponent();
        // WPF makes the first window of the app its MainWindow; a toast must never be that, or closing
        // it could end the app.
        if (Application.Current is { } app && app.MainWindow == this) app.MainWindow = null;

        TitleText.Text = title;
        HeadingText.Text = heading;
        DetailText.Text = detail ?? "";
        DetailText.Visibility = string.IsNullOrEmpty(detail) ? Visibility.Collapsed : Visibility.Visible;
        GlyphText.Text = icon;
        if (!string.IsNullOrEmpty(image)) ShowImage(image);

        _timer.Tick += (_, _) => FadeOut();
        // Reading a toast with the mouse on it keeps it up.
        MouseEnter += (_, _) => _timer.Stop();
        MouseLeave += (_, _) => { if (!_closing) _timer.Start(); };
        SourceInitialized += (_, _) => MakeNonActivating();
        SizeChanged += (_, _) => Arrange();
        Closed += (_, _) =>
        {
            Open.Remove(this);
            Arrange();
        };
    }

    /// <summary>Shows a toast; callable from any thread. <paramref name="image"/> is an optional picture URL (a game icon), <paramref name="icon"/> a Segoe MDL2 glyph.</summary>
    public static void Show(string title, string heading, string? detail = null, string? image = null, string icon = "\uE7E7")
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null) return;
        if (!dispatcher.CheckAccess())
        {
            dispatcher.InvokeAsync(() => Show(title, heading, detail, image, icon));
            return;
        }

        try
        {
            var toast = new ToastWindow(title, heading, detail, image, icon);
            Open.Add(toast);
            // The oldest go first, so the stack never climbs off the screen.
            while (Open.Count(t => !t._closing) > MaxOpen) Open.First(t => !t._closing).FadeOut();
            toast.Left = SystemParameters.WorkArea.Right - toast.Width;
            toast.Top = SystemParameters.WorkArea.Bottom;
            ((Window)toast).Show();
            Arrange();
            toast.BeginAnimation(OpacityProperty, new DoubleAnimation(1, TimeSpan.FromMilliseconds(200)));
            toast._timer.Start();
        }
        catch (Exception ex)
        {
            Log.Warn("Toast not shown: " + ex.Message);
        }
    }

    /// <summary>Places the open toasts from the bottom of the work area upwards, oldest lowest.</summary>
    private static void Arrange()
    {
        var area = SystemParameters.WorkArea;
        var bottom = area.Bottom - Gap;
        foreach (var toast in Open)
        {
            var height = toast.ActualHeight > 0 ? toast.ActualHeight : 90;
            toast.Left = area.Right - toast.Width - Gap;
            toast.Top = bottom - height;
            bottom -= height + Gap;
        }
    }

    private void ShowImage(string url)
    {
        try
        {
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.UriSource = new Uri(url, UriKind.Absolute);
            bitmap.DecodePixelWidth = 88;
            bitmap.EndInit();
            // A picture that fails to download leaves the glyph showing.
            bitmap.DownloadFailed += (_, _) => Picture.Visibility = Visibility.Collapsed;
            Picture.Background = new ImageBrush(bitmap) { Stretch = Stretch.UniformToFill };
            Picture.Visibility = Visibility.Visible;
        }
        catch (Exception ex)
        {
            Log.Info("Toast image not shown: " + ex.Message);
        }
    }

    private void FadeOut()
    {
        if (_closing) return;
        _closing = true;
        _timer.Stop();
        var fade = new DoubleAnimation(0, TimeSpan.FromMilliseconds(250));
        fade.Completed += (_, _) => Close();
        BeginAnimation(OpacityProperty, fade);
    }

    private void Card_MouseLeftButtonUp(object sender, MouseButtonEventArgs e) => FadeOut();

    private const int GwlExStyle = -20;
    private const int WsExNoActivate = 0x08000000;
    private const int WsExToolWindow = 0x00000080;

    /// <summary>A no-activate tool window: clicking it doesn't pull focus from Roblox, and Alt+Tab leaves it out.</summary>
    private void MakeNonActivating()
    {
        var handle = new WindowInteropHelper(this).Handle;
        SetWindowLong(handle, GwlExStyle, GetWindowLong(handle, GwlExStyle) | WsExNoActivate | WsExToolWindow);
    }

    [DllImport("user32.dll")]
    private static extern int GetWindowLong(IntPtr hWnd, int index);

    [DllImport("user32.dll")]
    private static extern int SetWindowLong(IntPtr hWnd, int index, int newLong);
}
