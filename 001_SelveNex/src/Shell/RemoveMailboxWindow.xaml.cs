using System.Windows;
using SelveNex.Providers;

namespace SelveNex.Shell;

/// <summary>
/// Asks before a mailbox is removed from this PC, then runs the removal it was given and closes
/// when it finishes. A failure keeps the window open with the reason; closing it while the removal
/// runs stops the removal.
/// </summary>
public partial class RemoveMailboxWindow : Window
{
    readonly ProviderMailbox _mailbox;
    readonly Func<ProviderMailbox, CancellationToken, Task> _remove;
    readonly CancellationTokenSource _lifetime = new();
    bool _removing;
    bool _closed;

    internal RemoveMailboxWindow(ProviderMailbox mailbox, Func<ProviderMailbox, CancellationToken, Task> remove)
    {
        _mailbox = mailbox;
        _remove = remove;
        InitializeComponent();
        Heading.Text = $"Remove {mailbox.DisplayLabel}?";
        Loaded += (_, _) => CancelButton.Focus();
    }

    async void Remove_Click(object sender, RoutedEventArgs args)
    {
        // Blocks a second start while a removal runs, and any click that arrives after the window
        // has closed.
        if (_removing || _closed) return;
        _removing = true;
        RemoveButton.IsEnabled = false;
        CancelButton.Content = "Stop";
        StatusText.Text = "Removing the mailbox…";
        try
        {
            await _remove(_mailbox, _lifetime.Token);
            // The user may have closed the window during the await, and a closed window is not
            // closed again.
            if (!_closed) Close();
        }
        catch (OperationCanceledException)
        {
            if (!_closed) StatusText.Text = "Removal stopped. The mailbox list shows what is still connected.";
        }
        catch (ProviderMailboxException exception) when (exception.Code == "removal_busy")
        {
            if (!_closed) StatusText.Text = "Another mailbox is being removed. Try again when it has finished.";
        }
        catch
        {
            if (!_closed) StatusText.Text = "The mailbox could not be removed. Server mail and saved originals are unchanged; try again.";
        }
        finally
        {
            // This is cleared even when the window has closed, so a later Cancel closes the window
            // instead of only stopping a removal.
            _removing = false;
            if (!_closed)
            {
                RemoveButton.IsEnabled = true;
                CancelButton.Content = "Cancel";
            }
        }
    }

    void Cancel_Click(object sender, RoutedEventArgs args)
    {
        if (_removing)
        {
            // While a removal runs, Cancel and Escape only ask it to stop. The window stays open
            // until the removal finishes.
            _lifetime.Cancel();
            return;
        }
        Close();
    }

    void Window_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs args)
    {
        if (args.Key != System.Windows.Input.Key.Escape) return;
        args.Handled = true;
        Cancel_Click(sender, args);
    }

    void Window_Closed(object? sender, EventArgs args)
    {
        _closed = true;
        // Closing the window mid-removal cancels the token the removal was given, so the removal
        // does not outlive the window.
        _lifetime.Cancel();
    }

    void Caption_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs args)
    {
        if (args.LeftButton == System.Windows.Input.MouseButtonState.Pressed) DragMove();
    }
}
