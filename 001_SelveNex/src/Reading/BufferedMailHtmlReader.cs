/*
 * Double-buffers two HTML mail readers, so each new message loads in a hidden view and is swapped
 * in only once it is ready. Both readers share one lazily created WebView2 environment. ShowAsync
 * loads into the back reader. Its Ready event arms a one-shot rendering callback that, after the
 * next frame, moves it to the front, hides and clears the old front, raises Ready and prewarms the
 * hidden reader. A generation counter, bumped by CancelPending, drops swaps queued for loads that
 * were replaced or cancelled.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;

namespace SelveNex.Reading;

internal sealed class BufferedMailHtmlReader : Grid, IMailHtmlReader
{
    private readonly MailHtmlReader _first;
    private readonly MailHtmlReader _second;

    private MailHtmlReader? _front;
    private MailHtmlReader? _back;
    private bool _disposed;
    private Task? _prewarm;
    private long _generation;
    private EventHandler? _beforeSwap;

    public FrameworkElement Surface => this;
    public bool IsReady { get; private set; }

    public event EventHandler? Ready;
    public event EventHandler<string>? Unavailable;

    internal MailHtmlReader? Front => _front;

    internal BufferedMailHtmlReader(string? profile = null)
    {
        // Lazy creates the environment once, and only when a reader first asks for it, so both
        // readers share it.
        var environment = new Lazy<Task<CoreWebView2Environment>>(
            () => MailHtmlReader.CreateEnvironmentAsync(profile));
        _first = new MailHtmlReader(environment: () => environment.Value);
        _second = new MailHtmlReader(environment: () => environment.Value);

        foreach (var reader in new[] { _first, _second })
        {
            // Both readers start hidden; which one is in front is decided only when a document
            // becomes ready.
            SetFront(reader, isFront: false);
            reader.Ready += BackReady;
            reader.Unavailable += ReaderUnavailable;
            Children.Add(reader);
        }
    }

    /// <summary>
    /// Only the front reader is visible, on top, hit-testable and reachable by Tab. Hiding a reader
    /// leaves its Opacity alone, because ShowAsync sets the back reader's Opacity itself.
    /// </summary>
    private static void SetFront(MailHtmlReader reader, bool isFront)
    {
        Panel.SetZIndex(reader, isFront ? 1 : 0);
        reader.Visibility = isFront ? Visibility.Visible : Visibility.Collapsed;
        if (isFront)
        {
            reader.Opacity = 1;
        }

        reader.IsHitTestVisible = isFront;
        KeyboardNavigation.SetTabNavigation(
            reader,
            isFront ? KeyboardNavigationMode.Continue : KeyboardNavigationMode.None);
    }

    public void Prewarm()
    {
        // Does nothing until the control is loaded into a presentation source, and runs at most
        // once, because _prewarm is never reset.
        if (_disposed || !IsLoaded || PresentationSource.FromVisual(this) is null ||
            _prewarm is not null)
        {
            return;
        }

        _prewarm = PrewarmViewsAsync();
    }

    private async Task PrewarmViewsAsync()
    {
        await _first.PrewarmAsync();
        if (_disposed || Dispatcher.HasShutdownStarted)
        {
            return;
        }

        // Serialise the secondary view's independent navigation/script warm-up
        // behind the visible reader instead of making both compete at startup.
        await Dispatcher.Yield(DispatcherPriority.Background);
        if (!_disposed)
        {
            await _second.PrewarmAsync();
        }
    }

    /// <summary>
    /// Applies to the reader that is still loading if there is one, otherwise to the shown one.
    /// </summary>
    public void SetOriginalColors(bool originalColors)
    {
        (_back ?? _front)?.SetOriginalColors(originalColors);
    }

    public Task ShowAsync(HtmlMailDocument document) =>
        ShowAsync(document, originalColors: false);

    public Task ShowAsync(HtmlMailDocument document, bool originalColors)
    {
        if (_disposed)
        {
            return Task.CompletedTask;
        }

        CancelPending();
        // Alternates between the two readers: the back is whichever one is not in front, and
        // _first is used when nothing is in front yet.
        _back = ReferenceEquals(_front, _first) ? _second : _first;
        _back.Visibility = Visibility.Visible;
        // When nothing is shown yet, the back reader is visible but transparent, so a half-loaded
        // page stays hidden until SetFront restores Opacity 1.
        _back.Opacity = _front is null ? 0 : 1;
        return _back.ShowAsync(document, originalColors);
    }

    private void BackReady(object? sender, EventArgs args)
    {
        // Ignores Ready from the front reader, or from a back reader that has since been cancelled
        // or replaced.
        if (_disposed || sender is not MailHtmlReader reader || !ReferenceEquals(reader, _back))
        {
            return;
        }

        // Captured so that a swap queued before a later ShowAsync or CancelPending is dropped.
        var generation = _generation;
        StopWaitingForFrame();
        // Fires on the next Rendering callback, detaches itself, and queues the swap at Background
        // priority so it runs after that frame.
        _beforeSwap = (_, _) =>
        {
            StopWaitingForFrame();
            _ = Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                if (_disposed || generation != _generation ||
                    !ReferenceEquals(reader, _back) || !reader.IsReady)
                {
                    return;
                }

                var retiring = _front;
                _front = reader;
                _back = null;
                SetFront(reader, isFront: true);
                if (retiring is not null)
                {
                    SetFront(retiring, isFront: false);
                    retiring.Clear();
                }

                IsReady = true;
                Ready?.Invoke(this, EventArgs.Empty);

                // Warm the newly hidden buffer only after the visible swap has
                // been painted, never while that frame is being prepared.
                if (!_disposed)
                {
                    (ReferenceEquals(reader, _first) ? _second : _first).Prewarm();
                }
            }));
        };
        CompositionTarget.Rendering += _beforeSwap;
    }

    private void ReaderUnavailable(object? sender, string reason)
    {
        if (_disposed)
        {
            return;
        }

        // A failing back reader only cancels the pending load. A failing front reader that is
        // showing clears everything. Any other failure is ignored and raises no Unavailable.
        if (ReferenceEquals(sender, _back))
        {
            CancelPending();
        }
        else if (ReferenceEquals(sender, _front) && IsReady)
        {
            Clear();
        }
        else
        {
            return;
        }

        Unavailable?.Invoke(this, reason);
    }

    private void StopWaitingForFrame()
    {
        if (_beforeSwap is null)
        {
            return;
        }

        CompositionTarget.Rendering -= _beforeSwap;
        _beforeSwap = null;
    }

    public void CancelPending()
    {
        // Bumping the counter invalidates any queued swap that captured the old value.
        _generation++;
        IsReady = false;
        StopWaitingForFrame();
        var back = _back;
        _back = null;
        if (back is not null)
        {
            SetFront(back, isFront: false);
            back.Clear();
        }
    }

    public void Clear()
    {
        CancelPending();
        var front = _front;
        if (front is null)
        {
            return;
        }

        _front = null;
        SetFront(front, isFront: false);
        front.Clear();
    }

    public Task<bool> UpdateImagesAsync(HtmlMailDocument expected, HtmlMailDocument updated) =>
        IsReady && _front is { } front
            ? front.UpdateImagesAsync(expected, updated)
            : Task.FromResult(false);

    public bool TryPrint() =>
        IsReady && _front is { } front && ((IMailHtmlReader)front).TryPrint();

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // Set first, so events and queued swaps raised during Clear return early.
        _disposed = true;
        Clear();
        _first.Dispose();
        _second.Dispose();
        Children.Clear();
    }
}
