/*
 * Lets the user reorder mailboxes and choose one main mailbox, then saves both through the
 * manager. ReloadAsync runs when the window loads. It fetches the current presentation preferences
 * and the mailbox list and keeps that preferences snapshot. ApplyAsync later sends the snapshot
 * back with the new order, so a 'mailbox_presentation_changed' error can mark the window stale.
 * The flags _busy, _stale, _closed and _updating gate every handler, and UpdateControls recomputes
 * the enabled state from them after each change. Closing the window cancels the shared token, so
 * pending manager calls stop.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SelveNex.Providers;

namespace SelveNex.Shell;

public partial class MailboxOrderWindow : Window
{
    private readonly ProviderMailboxManager _manager;
    /// <summary>
    /// Every manager call receives this token, so closing the window cancels any load or save still
    /// in flight.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    private readonly ObservableCollection<MailboxOrderItem> _items = [];
    /// <summary>
    /// Selected on the first load, when the list has no selection yet to preserve.
    /// </summary>
    private readonly Guid? _initial;
    /// <summary>
    /// Preferences from the last successful load, passed back on save; while it is null, editing
    /// and Apply stay disabled.
    /// </summary>
    private MailboxPresentationPreferences? _expected;
    private Guid? _main;
    /// <summary>
    /// True while UpdateControls sets the checkbox, so Main_Changed ignores that programmatic
    /// change instead of treating it as a user choice.
    /// </summary>
    private bool _updating;
    private bool _busy;
    private bool _closed;
    /// <summary>
    /// Set by a failed load or a changed-preferences save error; it blocks editing and Apply and
    /// shows Reload until a reload succeeds.
    /// </summary>
    private bool _stale;
    internal MailboxOrderWindow(ProviderMailboxManager manager, Guid? initial = null)
    {
        _manager = manager;
        _initial = initial;
        InitializeComponent();
        MailboxOrderList.ItemsSource = _items;
        UpdateControls();
        Loaded += async (_, _) => await ReloadAsync();
        Closed += (_, _) =>
        {
            // The flag is set before cancelling, so continuations that resume after cancellation
            // already see the window as closed.
            _closed = true;
            _lifetime.Cancel();
        };
    }
    internal async Task ReloadAsync()
    {
        if (_busy || _closed)
            return;
        _busy = true;
        UpdateControls();
        try
        {
            // The selection is captured before the list is rebuilt so it can be restored; on the
            // first load it falls back to the initial mailbox.
            var selected = MailboxOrderList.SelectedItem is MailboxOrderItem selectedItem
                ? selectedItem.Id
                : _initial;
            var current = await _manager.MailboxPresentationAsync(_lifetime.Token);
            var mailboxes = await _manager.MailboxesAsync(_lifetime.Token);
            // The window may have closed during the awaits, and after that no control is touched.
            if (_closed)
                return;
            _expected = current;
            _main = current.MainMailboxId;
            _stale = false;
            _items.Clear();
            foreach (var mailbox in mailboxes)
                _items.Add(new MailboxOrderItem(mailbox) { IsMain = mailbox.Id == _main, Position = _items.Count + 1 });
            // Selection falls back from the previous choice, to the main mailbox, to the first
            // item, and stays null only for an empty list.
            MailboxOrderList.SelectedItem = _items.FirstOrDefault(x => x.Id == selected)
                ?? _items.FirstOrDefault(x => x.Id == _main)
                ?? _items.FirstOrDefault();
            OrderStatus.Text = _items.Count == 0
                ? "Add a mailbox before arranging your mailboxes."
                : "Select a mailbox, then move it up or down. Changes are saved when you choose Apply.";
            OrderStatus.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondaryBrush");
        }
        catch (OperationCanceledException) { }
        catch
        {
            if (!_closed)
            {
                // The previous snapshot is kept, but marking the window stale disables editing
                // until a reload succeeds.
                _stale = true;
                OrderStatus.Text = "Mailbox preferences could not be loaded. Your mail remains available.";
                OrderStatus.SetResourceReference(TextBlock.ForegroundProperty, "DangerBrush");
            }
        }
        finally
        {
            _busy = false;
            if (!_closed)
                UpdateControls();
        }
    }
    private void UpdateControls()
    {
        var selected = MailboxOrderList.SelectedItem as MailboxOrderItem;
        var index = MailboxOrderList.SelectedIndex;
        var editable = !_busy && !_stale && _expected is not null;
        MoveUpButton.IsEnabled = editable && index > 0;
        // With three items, index 2 disables Move Down and index -1 (no selection) disables both
        // move buttons.
        MoveDownButton.IsEnabled = editable && index >= 0 && index < _items.Count - 1;
        MainMailboxCheckBox.IsEnabled = editable && selected is not null;
        ApplyButton.IsEnabled = editable && _items.Count > 0;
        MailboxOrderList.IsEnabled = !_busy;
        ReloadButton.Visibility = _stale ? Visibility.Visible : Visibility.Collapsed;
        ReloadButton.IsEnabled = !_busy;
        _updating = true;
        try
        {
            MainMailboxCheckBox.IsChecked = selected is not null && selected.Id == _main;
        }
        finally
        {
            _updating = false;
        }
    }
    internal void MoveSelected(int delta)
    {
        // Only single steps are accepted; moving index 0 by -1 gives target -1 and returns without
        // change.
        if (_busy || _stale || delta is not (-1 or 1))
            return;
        var selected = MailboxOrderList.SelectedIndex;
        var target = selected + delta;
        if (selected < 0 || target < 0 || target >= _items.Count)
            return;
        var item = _items[selected];
        _items.Move(selected, target);
        // Every position is renumbered after the move; moving index 2 to 1 in three items swaps
        // positions 2 and 3.
        for (var index = 0; index < _items.Count; index++)
            _items[index].Position = index + 1;
        // The item is reselected by reference so the selection follows it to its new index.
        MailboxOrderList.SelectedItem = item;
        MailboxOrderList.ScrollIntoView(item);
        UpdateControls();
    }
    private void Selection_Changed(object sender, SelectionChangedEventArgs args)
    {
        // This guards against the event arriving while the checkbox field is still null, as can
        // happen while the XAML loads.
        if (MainMailboxCheckBox is not null)
            UpdateControls();
    }
    private void Main_Changed(object sender, RoutedEventArgs args)
    {
        if (_updating || _busy || _stale || MailboxOrderList.SelectedItem is not MailboxOrderItem selected)
            return;
        // Checking makes the selected mailbox main; unchecking clears the main choice only if the
        // selected mailbox holds it, otherwise the main choice is unchanged.
        _main = MainMailboxCheckBox.IsChecked == true ? selected.Id
            : _main == selected.Id ? null : _main;
        foreach (var item in _items)
            item.IsMain = _main == item.Id;
        UpdateControls();
    }
    internal async Task ApplyAsync()
    {
        if (_busy || _closed || _stale || _expected is null || _items.Count == 0)
            return;
        _busy = true;
        UpdateControls();
        try
        {
            // The saved order is the displayed order of ids, sent with the loaded snapshot and the
            // main choice, which may be null.
            await _manager.SaveMailboxPresentationAsync(
                _expected,
                _items.Select(x => x.Id).ToArray(),
                _main,
                _lifetime.Token);
            if (!_closed)
                Close();
        }
        catch (OperationCanceledException) { }
        catch (ProviderMailboxException ex) when (ex.Code == "mailbox_presentation_changed")
        {
            if (!_closed)
            {
                _stale = true;
                OrderStatus.Text = "Mailboxes or their preferences changed while this window was open. Reload before applying your changes.";
                OrderStatus.SetResourceReference(TextBlock.ForegroundProperty, "DangerBrush");
            }
        }
        catch
        {
            if (!_closed)
            {
                OrderStatus.Text = "The mailbox preferences could not be saved. Your previous settings are preserved.";
                OrderStatus.SetResourceReference(TextBlock.ForegroundProperty, "DangerBrush");
            }
        }
        finally
        {
            _busy = false;
            if (!_closed)
                UpdateControls();
        }
    }
    private async void Apply_Click(object sender, RoutedEventArgs args) => await ApplyAsync();
    private async void Reload_Click(object sender, RoutedEventArgs args) => await ReloadAsync();
    private void MoveUp_Click(object sender, RoutedEventArgs args) => MoveSelected(-1);
    private void MoveDown_Click(object sender, RoutedEventArgs args) => MoveSelected(1);
    private void Close_Click(object sender, RoutedEventArgs args) => Close();
    private void Window_KeyDown(object sender, KeyEventArgs args)
    {
        if (args.Key == Key.Escape)
        {
            Close();
            args.Handled = true;
            return;
        }
        // While Alt is held, WPF reports Key.System and puts the arrow in SystemKey, so the arrow
        // is read from there.
        var alt = Keyboard.Modifiers == ModifierKeys.Alt;
        if (alt)
            alt = args.SystemKey is Key.Up or Key.Down;
        if (alt)
        {
            MoveSelected(args.SystemKey == Key.Up ? -1 : 1);
            args.Handled = true;
        }
    }
    private void Caption_MouseLeftButtonDown(object sender, MouseButtonEventArgs args)
    {
        if (args.LeftButton == MouseButtonState.Pressed)
            DragMove();
    }
}
