/*
 * Shows a borderless startup window with theme-matched artwork and pulsing loading dots, and lets
 * callers await its first paint or its closing. CreateAsync chooses dark or light from the given
 * or stored preference and decodes the embedded image on a worker thread. It then builds the
 * window on the calling thread. High contrast skips both steps. OfferSavedMail stores a callback
 * that the button runs at most once, and closing stops the animations, clears the callback and
 * completes Dismissed.
 */
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using SelveNex.Themes;

namespace SelveNex.Shell;

/// <summary>Borderless first-frame surface showing the mail stationery artwork while the app starts.</summary>
public partial class MailLaunchSplash : Window
{
    /// <summary>
    /// Completed by OnContentRendered; asynchronous continuations keep awaiting code from running
    /// inline inside the render callback.
    /// </summary>
    private readonly TaskCompletionSource _painted = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly TaskCompletionSource _closed = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Set by OfferSavedMail and taken by the click handler, so one offer runs its action at most
    /// once.
    /// </summary>
    private Action? _openSaved;

    internal Task Dismissed => _closed.Task;

    internal static async Task<MailLaunchSplash> CreateAsync(MailThemePreference? preference = null)
    {
        BitmapSource? artwork = null;
        var dark = false;
        if (!SystemParameters.HighContrast)
        {
            // Disk read and image decode stay off the UI thread.
            (dark, artwork) = await Task.Run(() =>
            {
                var resolved = preference ?? new MailThemePreferenceStore(null).LoadOrDefault(MailThemeManager.DetectWindowsPreference());
                // Both dark variants get the dark artwork; every other preference gets the light
                // one.
                var isDark = resolved is MailThemePreference.Dark or MailThemePreference.NeutralDark;
                return (isDark, LoadArtwork(isDark));
            });
        }
        // Under high contrast, artwork stays null and dark stays false, so the constructor uses
        // the plain system-colored layout.
        return new MailLaunchSplash(dark, artwork, SystemParameters.HighContrast, SystemParameters.ClientAreaAnimation);
    }

    internal static BitmapSource? LoadArtwork(bool dark)
    {
        var resource = dark ? "SelveNex.Startup.Dark.png" : "SelveNex.Startup.Light.png";
        using var input = typeof(MailLaunchSplash).Assembly.GetManifestResourceStream(resource);
        // A missing resource yields null, which the constructor treats like high contrast.
        if (input is null) return null;
        try
        {
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            // OnLoad reads the whole stream during EndInit, so the bitmap outlives the disposed
            // stream. Freeze lets this worker-thread bitmap be used on the UI thread.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.StreamSource = input;
            bitmap.EndInit();
            bitmap.Freeze();
            return bitmap;
        }
        catch (Exception ex) when (ex is IOException or NotSupportedException or FileFormatException)
        {
            return null;
        }
    }

    internal MailLaunchSplash(bool dark, BitmapSource? image, bool highContrast, bool animate)
    {
        InitializeComponent();
        // Simple mode uses system brushes, hides the artwork, shows the text title and leaves the
        // dots static and fully opaque.
        var simple = highContrast || image is null;
        Background = simple ? SystemColors.WindowBrush : dark ? Rgb(7, 21, 33) : Rgb(247, 250, 252);
        Foreground = simple ? SystemColors.WindowTextBrush : dark ? Rgb(167, 198, 216) : Rgb(77, 107, 128);
        LaunchStatus.Foreground = Foreground;
        if (simple)
        {
            Stationery.Visibility = Visibility.Collapsed;
            AccessibleTitle.Visibility = Visibility.Visible;
        }
        else
        {
            Stationery.Source = image;
        }

        var dotBrush = simple ? SystemColors.WindowTextBrush : dark ? Rgb(77, 200, 243) : Rgb(20, 159, 231);
        for (var i = 0; i < LoadingDots.Children.Count; i++)
        {
            var dot = (System.Windows.Shapes.Ellipse)LoadingDots.Children[i];
            dot.Fill = dotBrush;
            if (simple) dot.Opacity = 1;
            else if (animate)
            {
                // Dot at index i holds 0.4 opacity for its delay, so the pulses form a wave. Dot 1
                // holds until 0.24 s, eases to 0.98 by 0.471 s and returns to 0.4 by 0.81 s. It
                // then holds until the 1.8 s cycle repeats.
                var delay = TimeSpan.FromSeconds(0.07 + (0.17 * i));
                var pulse = new DoubleAnimationUsingKeyFrames { Duration = TimeSpan.FromSeconds(1.8), RepeatBehavior = RepeatBehavior.Forever };
                pulse.KeyFrames.Add(new LinearDoubleKeyFrame(0.4, KeyTime.FromTimeSpan(TimeSpan.Zero)));
                pulse.KeyFrames.Add(new LinearDoubleKeyFrame(0.4, KeyTime.FromTimeSpan(delay)));
                pulse.KeyFrames.Add(new SplineDoubleKeyFrame(0.98, KeyTime.FromTimeSpan(delay + TimeSpan.FromSeconds(0.231)), new KeySpline(0.42, 0, 0.58, 1)));
                pulse.KeyFrames.Add(new SplineDoubleKeyFrame(0.4, KeyTime.FromTimeSpan(delay + TimeSpan.FromSeconds(0.57)), new KeySpline(0.42, 0, 0.58, 1)));
                dot.BeginAnimation(OpacityProperty, pulse);
            }
        }

        // Keep the authored 786x502 composition on displays, but never exceed the primary work area.
        var work = SystemParameters.WorkArea;
        // A 1280x480 work area gives min(1, 1.63, 0.956) = 0.956, shrinking the window to about
        // 751x480 with its aspect ratio kept.
        var scale = Math.Min(1, Math.Min(work.Width / Width, work.Height / Height));
        if (scale is > 0 and < 1)
        {
            Width *= scale;
            Height *= scale;
        }
    }

    private static System.Windows.Media.Brush Rgb(byte r, byte g, byte b) => new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(r, g, b));

    internal async Task ShowFirstFrameAsync()
    {
        Show();
        // Also returns if the window closes before painting, so the caller cannot wait forever.
        await Task.WhenAny(_painted.Task, Dismissed);
    }

    protected override void OnContentRendered(EventArgs e)
    {
        base.OnContentRendered(e);
        _painted.TrySetResult();
    }

    internal void OfferSavedMail(Action openSaved)
    {
        _openSaved = openSaved;
        LaunchStatus.Text = "Checking Inbox read status…";
        OpenSavedButton.Visibility = Visibility.Visible;
    }

    private void OpenSaved_Click(object sender, RoutedEventArgs e)
    {
        // Captured and cleared before invoking, so a second click finds nothing to run.
        var open = _openSaved;
        _openSaved = null;
        OpenSavedButton.Visibility = Visibility.Collapsed;
        LaunchStatus.Text = "Opening saved mail…";
        open?.Invoke();
    }

    protected override void OnClosed(EventArgs e)
    {
        foreach (System.Windows.Shapes.Ellipse dot in LoadingDots.Children)
            dot.BeginAnimation(OpacityProperty, null);
        _openSaved = null;
        _closed.TrySetResult();
        base.OnClosed(e);
    }
}
