/*
 * Records UI responsiveness problems and unhandled faults as fixed event codes in a local
 * tab-separated log. The mouse-input hook, the dispatcher fault handler, StartupFault and the
 * static RecordSlow all feed one bounded channel. A single background task started in the
 * constructor drains that channel to disk. The static _current field lets RecordSlow reach the
 * live instance. Dispose unhooks the handlers and completes the channel, so Completion ends once
 * queued entries are written.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading.Channels;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace SelveNex.Shell;

// Local fixed-category responsiveness and exception evidence: no mail, folders, addresses, credentials, or remote upload.
internal sealed class LocalUiDiagnostics : IDisposable {
    internal enum Code {
        SlowClick,
        DispatcherFault,
        StartupFault,
        LocalRemovalReview,
        LocalRemovalCommit,
        ReplyPreparation
    }
    private readonly record struct Entry(DateTimeOffset At, Code Event, long Milliseconds);
    /// <summary>
    /// Only 32 entries are held; when the writer falls behind, new events are dropped, so recording
    /// never blocks the UI thread.
    /// </summary>
    private readonly Channel<Entry> _queue = Channel.CreateBounded<Entry>(
        new BoundedChannelOptions(32) {
            SingleReader = true,
            FullMode = BoundedChannelFullMode.DropWrite
        });
    /// <summary>
    /// Lets static callers reach the live instance, and is null before construction or after
    /// Dispose.
    /// </summary>
    private static LocalUiDiagnostics? _current;
    private readonly Application _app;
    /// <summary>
    /// Allows only one click probe to be queued at a time, so a burst of clicks during a stall
    /// queues a single measurement.
    /// </summary>
    private bool _probePending;
    internal Task Completion { get; }

    internal LocalUiDiagnostics(Application app, string? directory = null) {
        _app = app;
        Completion = Task.Run(() => WriteAsync(directory));
        InputManager.Current.PreProcessInput += OnInput;
        app.DispatcherUnhandledException += OnFault;
        Volatile.Write(ref _current, this);
    }

    /// <summary>
    /// The started value must be a Stopwatch timestamp; for example, 250 ms elapsed is recorded and
    /// 99 ms is dropped, as is any call while no instance is current.
    /// </summary>
    internal static void RecordSlow(Code code, long started) {
        var elapsed = (long)Stopwatch.GetElapsedTime(started).TotalMilliseconds;
        if (elapsed >= 100) Volatile.Read(in _current)?.Record(code, elapsed);
    }
    private void OnInput(object sender, PreProcessInputEventArgs e) {
        if (_probePending || e.StagingItem.Input is not MouseButtonEventArgs input
            || input.ButtonState != MouseButtonState.Released
            || input.RoutedEvent != Mouse.PreviewMouseUpEvent) return;
        _probePending = true;
        var started = Stopwatch.GetTimestamp();
        // The callback runs at Loaded priority after earlier queued dispatcher work, so the
        // elapsed time shows how long the UI thread took to get back to it after the mouse-up.
        _app.Dispatcher.BeginInvoke(() => {
            _probePending = false;
            var elapsed = (long)Stopwatch.GetElapsedTime(started).TotalMilliseconds;
            if (elapsed >= 100) Record(Code.SlowClick, elapsed);
        }, DispatcherPriority.Loaded);
    }
    /// <summary>
    /// Only logs the fault with zero duration; e.Handled is left unchanged.
    /// </summary>
    private void OnFault(object sender, DispatcherUnhandledExceptionEventArgs e) => Record(Code.DispatcherFault, 0);
    internal void StartupFault() => Record(Code.StartupFault, 0);
    private void Record(Code code, long elapsed) => _queue.Writer.TryWrite(new(
        DateTimeOffset.UtcNow, code, elapsed));
    private async Task WriteAsync(string? directory) {
        directory ??= Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData), "SelveNex", "Diagnostics");
        var path = Path.Combine(directory, "ui.log");
        await foreach (var e in _queue.Reader.ReadAllAsync().ConfigureAwait(false)) {
            try {
                Directory.CreateDirectory(directory);
                // Rotates at 128 KiB into a single .1 backup and overwrites the older backup.
                if (File.Exists(path) && new FileInfo(path).Length >= 128 * 1024)
                    File.Move(path, path + ".1", overwrite: true);
                await File.AppendAllTextAsync(path, string.Create(CultureInfo.InvariantCulture,
                    $"{e.At:O}\t{e.Event}\t{e.Milliseconds}\n")).ConfigureAwait(false);
            } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }
    public void Dispose() {
        // Clears _current only if it still points at this instance, so disposing an older instance
        // doesn't unregister a newer one.
        Interlocked.CompareExchange(ref _current, null, this);
        InputManager.Current.PreProcessInput -= OnInput;
        _app.DispatcherUnhandledException -= OnFault;
        // Completing the writer ends ReadAllAsync after the remaining entries, which lets
        // Completion finish.
        _queue.Writer.TryComplete();
    }
}
