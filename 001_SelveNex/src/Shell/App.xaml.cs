/*
 * Starts the WPF application in one of two ways: as a windowless self-test when the smoke argument
 * is present, or as the mail client. For the mail client, a splash paints its first frame, the
 * service graph is built, the stored theme is applied and the main window is shown before
 * background services start. The window's Closed event, and a startup failure before any window
 * exists, both lead into ShutdownAsync, which caches its task so the tray, the services and
 * diagnostics are released by one run. Hiding to the tray creates the tray icon on first use, and
 * background startup notices reach the window through the dispatcher.
 */
using System.Windows;
using SelveNex.Composition;
using SelveNex.Themes;

namespace SelveNex.Shell;

/// <summary>
/// The WPF application: the splash, the service graph, the main window, the tray icon and the
/// theme; on exit it releases every service once.
/// </summary>
public partial class App : Application
{
    /// <summary>
    /// Compared case-insensitively with each argument; when present, no diagnostics, splash or
    /// window are created.
    /// </summary>
    private const string SmokeArgument = "--background-startup-smoke";
    private readonly string[] _arguments;
    private LocalUiDiagnostics? _diagnostics;
    private MailApplicationServices? _services;
    private MailWindow? _window;
    private MailSystemTray? _tray;
    /// <summary>
    /// Holds the first shutdown task so every later call shares it instead of releasing the
    /// services a second time.
    /// </summary>
    private Task? _shutdown;

    /// <summary>
    /// Private: Start is the only way to create and run the application.
    /// </summary>
    private App(string[] arguments) => _arguments = arguments;

    /// <summary>Runs the application on this (STA) thread and returns its exit code.</summary>
    internal static int Start(string[] arguments)
    {
        var app = new App(arguments);
        app.InitializeComponent();
        return app.Run();
    }

    /// <summary>Merges the theme's dictionary in place of the current one; DynamicResource users follow.</summary>
    internal static void ApplyTheme(MailThemePreference theme)
    {
        // The enum name becomes the file name in the URI below, so an undefined value would name
        // no theme file; it falls back to NeutralLight.
        if (!Enum.IsDefined(theme)) theme = MailThemePreference.NeutralLight;
        var dictionaries = Current.Resources.MergedDictionaries;
        // Clearing first leaves exactly one theme dictionary merged, so keys from the previous
        // theme cannot linger.
        dictionaries.Clear();
        dictionaries.Add(new ResourceDictionary
        {
            Source = new Uri($"/SelveNex;component/src/Themes/{theme}.xaml", UriKind.Relative),
        });
    }

    /// <summary>
    /// async void because the override cannot return a Task; each step awaits the previous one, and
    /// any failure must be caught here.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        if (_arguments.Contains(SmokeArgument, StringComparer.OrdinalIgnoreCase))
        {
            // The self-test's 0 or 1 becomes the process exit code.
            Shutdown(await RunSmokeAsync());
            return;
        }
        _diagnostics = new LocalUiDiagnostics(this);
        MailLaunchSplash? splash = null;
        try
        {
            splash = await MailLaunchSplash.CreateAsync();
            // The splash is painted before the service graph is built, so something is on screen
            // during composition.
            await splash.ShowFirstFrameAsync();
            _services = await MailCompositionRoot.CreateForStartupAsync(_arguments);
            ApplyTheme(_services.ThemePreferences.LoadOrDefault(MailThemeManager.DetectWindowsPreference()));
            _window = new MailWindow(_services, verificationOnly: false, splash, startWithBottomReader: false);
            MainWindow = _window;
            // Handlers are attached before Show, so a close or hide during startup is not missed.
            _window.Closed += Window_Closed;
            _window.HiddenToTray += Window_HiddenToTray;
            _services.BackgroundStartupChanged += BackgroundStartupChanged;
            _window.Show();
            StartupForegroundActivator.TryActivate(_window);
            // Background services start only once the window is visible.
            await _services.StartBackgroundServicesAsync();
        }
        catch (Exception)
        {
            _diagnostics.StartupFault();
            splash?.Close();
            // Only a failure before the window exists ends the process with code 1; a failure in
            // background startup leaves the open window running.
            if (_window is null)
            {
                MessageBox.Show("SelveNex could not start. Saved mail is preserved; try starting it again.",
                    "SelveNex", MessageBoxButton.OK, MessageBoxImage.Error);
                await ShutdownAsync(1);
            }
        }
    }

    /// <summary>The windowless self-test over the preview services: 0 when it passes, 1 when not.</summary>
    private async Task<int> RunSmokeAsync()
    {
        try
        {
            // await using disposes the preview services before the exit code is returned, on
            // success and on failure.
            await using var services = await MailCompositionRoot.CreateForStartupAsync(_arguments);
            ApplyTheme(services.ThemePreferences.LoadOrDefault());
            await WindowlessStartupSmoke.VerifyAsync();
            return 0;
        }
        catch (Exception exception)
        {
            Console.Error.WriteLine("Background startup verification failed: " + exception.Message);
            return 1;
        }
    }

    /// <summary>The notice arrives from a background task; the window shows it on the UI thread.</summary>
    private void BackgroundStartupChanged(object? sender, EventArgs e) =>
        Dispatcher.BeginInvoke(() => { if (_services?.BackgroundStartupNotice is { } notice) _window?.ShowNotice(notice); });

    /// <summary>
    /// The tray icon is created on the first hide and reused afterwards, so its command handler is
    /// attached only once.
    /// </summary>
    private void Window_HiddenToTray(object? sender, EventArgs e)
    {
        if (_tray is null)
        {
            _tray = new MailSystemTray();
            _tray.CommandRequested += Tray_CommandRequested;
        }
        _tray.Visible = true;
    }

    private void Tray_CommandRequested(object? sender, MailTrayCommand command)
    {
        if (_window is null) return;
        // Open hides the tray icon and restores the window; any other command closes the window
        // for exit.
        if (command == MailTrayCommand.Open)
        {
            if (_tray is not null) _tray.Visible = false;
            _window.RestoreFromTray();
        }
        else _window.CloseForExit();
    }

    /// <summary>
    /// Closing the main window ends the application with exit code 0.
    /// </summary>
    private async void Window_Closed(object? sender, EventArgs e) => await ShutdownAsync(0);

    /// <summary>
    /// ??= lets the first caller's code win: a later call, such as startup's code 1 after a close,
    /// gets the same running task.
    /// </summary>
    private Task ShutdownAsync(int code) => _shutdown ??= ShutdownCoreAsync(code);

    private async Task ShutdownCoreAsync(int code)
    {
        _tray?.Dispose();
        if (_services is not null)
        {
            // The notice handler is detached before the services are disposed, so no notice is
            // dispatched to a window being torn down.
            _services.BackgroundStartupChanged -= BackgroundStartupChanged;
            try { await _services.DisposeAsync(); }
            catch (AggregateException) { }
        }
        _diagnostics?.Dispose();
        Shutdown(code);
    }
}
