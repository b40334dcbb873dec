/*
 * Builds the context menu for a mail folder and hosts a window that shows and changes that
 * folder's database archive saving. FolderContextMenus.Create wires each menu entry to a callback
 * from the caller, and Container walks up from a clicked element to its tree item.
 * FolderDatabaseWindow reads cached archive state in Present, refreshes it from the archive on
 * load and on request, and changes the folder setting through SetEnabledAsync. A _busy flag keeps
 * changes from overlapping, and the lifetime token with the _closed flag stops work once the
 * window closes.
 */
using SelveNex.Accounts;
using SelveNex.ArchiveUpload;
using SelveNex.Composition;
using SelveNex.Providers;
using WpfClipboard = System.Windows.Clipboard;

namespace SelveNex.Shell;

internal static class FolderContextMenus
{
    internal static System.Windows.Controls.ContextMenu Create(
        string name, string path, bool canOpen, bool hasChildren, Func<Task> open, Func<Task> refresh,
        Func<MailMessageAction, Task> change, Action<bool> expand, Action<string> status, Func<Task>? search = null, Func<Task>? deleteFolder = null)
    {
        var menu = new System.Windows.Controls.ContextMenu
        { FontSize = 14.666666666666666 };  // 11pt at Windows’ 96-dpi baseline
        // Gives assistive technology a name for the whole menu, because the visible heading is a
        // disabled item.
        System.Windows.Automation.AutomationProperties.SetName(menu, "Folder actions for " + name);
        // The heading is disabled so it only shows the folder name; names wider than 340 units are
        // cut with an ellipsis.
        var heading = new System.Windows.Controls.MenuItem
        { Header = new System.Windows.Controls.TextBlock { Text = name, MaxWidth = 340, TextTrimming = System.Windows.TextTrimming.CharacterEllipsis }, IsEnabled = false, FontWeight = System.Windows.FontWeights.SemiBold };
        menu.Items.Add(heading);
        // Each entry keeps its key in Tag. A click awaits the action; cancellation is ignored, and
        // any other exception becomes a status message instead of escaping the async void handler.
        void item(string key, string label, bool enabled, Func<Task> invoke)
        {
            var entry = new System.Windows.Controls.MenuItem { Tag = key, Header = label, IsEnabled = enabled, FontSize = 14.666666666666666 };
            entry.Click += async (_, args) =>
            {
                // Marks the routed click as handled so parent menu items do not also react to it.
                args.Handled = true;
                try { await invoke(); }
                catch (OperationCanceledException) { }
                catch { status("This folder action could not start. Try again when the mailbox is available."); }
            };
            menu.Items.Add(entry);
        }
        item("folder-open", "_Open folder", canOpen, open);
        if (search is not null) item("folder-search", "_Search this folder…", canOpen, search);
        item("folder-refresh", "_Refresh folder", canOpen, refresh);
        menu.Items.Add(new System.Windows.Controls.Separator());
        item("folder-mark-read", "Mark all as _read", canOpen, () => change(MailMessageAction.MarkRead));
        item("folder-mark-unread", "Mark all as _unread", canOpen, () => change(MailMessageAction.MarkUnread));
        // A path that looks like a deleted-items folder gets Empty folder in place of Delete all
        // messages, so exactly one of the two appears.
        if (MailFolderPresentation.LooksLikeDeletedFolder(path))
            item("folder-empty", "_Empty folder…", canOpen, () => change(MailMessageAction.EmptyFolder));
        else item("folder-delete-all", "_Delete all messages", canOpen, () => change(MailMessageAction.Delete));
        if (deleteFolder is not null)
            item("folder-delete", "Delete _folder…", canOpen && !hasChildren && FolderDeletionPolicy.IsEligiblePath(path), deleteFolder);
        menu.Items.Add(new System.Windows.Controls.Separator());
        // Expand and collapse run synchronously and are wrapped in completed tasks to fit the
        // helper's signature.
        item("folder-expand", "_Expand folder", hasChildren, () => { expand(true); return System.Threading.Tasks.Task.CompletedTask; });
        item("folder-collapse", "_Collapse folder", hasChildren, () => { expand(false); return System.Threading.Tasks.Task.CompletedTask; });
        // Copy path stays enabled even when the folder cannot be opened.
        item("folder-copy-path", "Copy folder _path", true, () => { WpfClipboard.SetText(path); status("Folder path copied."); return Task.CompletedTask; });
        return menu;
    }

    /// <summary>
    /// Content elements are reached through Parent because they are not visuals. Visuals use their
    /// visual parent and fall back to the logical parent. The method returns null if no
    /// TreeViewItem is found up to the root.
    /// </summary>
    internal static System.Windows.Controls.TreeViewItem? Container(System.Windows.DependencyObject? origin)
    {
        while (origin is not null)
        {
            if (origin is System.Windows.Controls.TreeViewItem item) return item;
            origin = origin is System.Windows.FrameworkContentElement content ? content.Parent
                : origin is System.Windows.Media.Visual ? System.Windows.Media.VisualTreeHelper.GetParent(origin) ?? System.Windows.LogicalTreeHelper.GetParent(origin)
                : System.Windows.LogicalTreeHelper.GetParent(origin);
        }
        return null;
    }
}

public partial class FolderDatabaseWindow : System.Windows.Window
{
    private readonly SelveNex.ArchiveUpload.IMailboxDatabaseArchive _archive;
    private readonly SelveNex.Accounts.IMailAccountSession _account;
    private readonly SelveNex.Accounts.IMailCaptureAuthorizationSession _authorization;
    private readonly ProviderMailbox _mailbox;
    private readonly string _folder;
    /// <summary>
    /// When set, the window applies this enable or pause once, after the first refresh on load.
    /// </summary>
    private readonly bool? _initialChange;
    private readonly CancellationTokenSource _lifetime = new();
    private bool _busy;
    private bool _closed;

    internal FolderDatabaseWindow(MailApplicationServices services, ProviderMailbox mailbox, string folder, bool? initialChange = null)
        : this(services.DatabaseArchive, services.AccountSession, services.CaptureAuthorization, mailbox, folder, initialChange)
    {
    }

    internal FolderDatabaseWindow(
        SelveNex.ArchiveUpload.IMailboxDatabaseArchive archive,
        SelveNex.Accounts.IMailAccountSession account,
        SelveNex.Accounts.IMailCaptureAuthorizationSession authorization,
        ProviderMailbox mailbox, string folder, bool? initialChange = null)
    {
        _archive = archive; _account = account; _authorization = authorization;
        _mailbox = mailbox; _folder = folder; _initialChange = initialChange;
        InitializeComponent();
        FolderHeading.Text = folder;
        MailboxText.Text = mailbox.Address;
        // Unsubscribed in Window_Closed.
        _archive.Changed += ArchiveChanged;
        Present();
    }

    /// <summary>
    /// Shows the sign-in dialog modally by default; SetEnabledAsync passes whatever is assigned
    /// here to the authorization check.
    /// </summary>
    internal Func<MailSignInWindow, bool?> AuthorizationDialogPresenter { get; set; } =
        dialog => dialog.ShowDialog();

    /// <summary>
    /// BeginInvoke queues the redraw on the window's dispatcher, and the _closed check runs when
    /// the queued call executes.
    /// </summary>
    private void ArchiveChanged(object? sender, EventArgs args) =>
        Dispatcher.BeginInvoke(new Action(() => { if (!_closed) Present(); }));

    private void Present()
    {
        var state = _archive.CachedFolderState(_mailbox.Id, _folder);
        StateText.Text = state.Summary.Replace("Database archive · ", "", StringComparison.Ordinal);
        // When a projected count exists, the text shows saved counts, for example 1200 as "1,200
        // saved in database" under an English culture. Otherwise it shows server-retained and
        // queued counts with a background note.
        CountsText.Text = state.Projected is { } saved
            ? $"{saved:N0} saved in database\n{state.Retained:N0} originals retained · {state.Queued:N0} waiting"
            : $"{state.Retained:N0} originals saved on server · {state.Queued:N0} waiting to upload\nDatabase processing status updates in the background.";
        if (state.KeptLocal.Total > 0)
            CountsText.Text += "\n" + MailboxDatabaseArchiveService.KeptLocalNotice(state.KeptLocal);
        // A needed authorization takes priority over the folder's own enabled state for the button
        // label.
        EnableButton.Content = _archive.CachedState(_mailbox.Id).AuthorizationNeeded
            ? "Authorize database storage"
            : state.Enabled ? "Pause this folder" : "Enable for this folder";
        // The button stays disabled while a change runs or when the archive is not configured.
        EnableButton.IsEnabled = !_busy && _archive.IsConfigured;
        if (_busy) NoticeText.Text = _archive.CachedState(_mailbox.Id).Notice;
    }

    private async void Window_Loaded(object? sender, System.Windows.RoutedEventArgs args)
    {
        await RefreshAsync();
        // Skips the initial change if the window closed during the refresh or none was requested.
        if (_closed || _initialChange is not { } change) return;
        await SetEnabledAsync(change);
    }

    private async Task RefreshAsync(bool force = false)
    {
        try
        {
            // Refreshes the folder first, then the whole mailbox. _closed is checked after each
            // await because the window may close in between.
            await _archive.RefreshFolderAsync(_mailbox, _folder, _lifetime.Token, force);
            if (_closed) return;
            var database = await _archive.RefreshAsync(_mailbox, _lifetime.Token);
            if (_closed) return;
            // Clears any earlier notice unless the mailbox needs attention or enrollment.
            NoticeText.Text = database.NeedsAttention || database.EnrollmentNeeded
                ? database.Notice : "";
            Present();
        }
        catch (OperationCanceledException) { }
        catch
        {
            if (!_closed) NoticeText.Text = "Status could not be checked. Try Refresh status.";
        }
    }

    private async Task SetEnabledAsync(bool enabled, bool retryExisting = false)
    {
        // Ignores a second request while one is running, or any request after the window has
        // closed.
        if (_busy || _closed) return;
        _busy = true;
        // Redrawing with _busy set disables the button and shows the archive's current notice.
        Present();
        try
        {
            // Only enabling needs authorization. When EnsureAsync returns false, the method
            // returns and finally still clears _busy.
            if (enabled && !await DatabaseArchiveAuthorization.EnsureAsync(
                this, _account, _authorization, () => !_closed, _lifetime.Token, AuthorizationDialogPresenter)) return;
            NoticeText.Text = retryExisting ? "Resuming database saving for your selected folders…"
                : enabled ? "Enabling database saving…"
                : "Pausing database saving…";
            // Resuming calls RetryAsync on the mailbox and leaves this folder's setting unchanged.
            if (retryExisting)
                await _archive.RetryAsync(_mailbox, _lifetime.Token);
            else
                await _archive.SetFolderEnabledAsync(_mailbox, _folder, enabled, _lifetime.Token);
            await RefreshAsync();
        }
        catch (OperationCanceledException) { return; }
        catch (SelveNex.ArchiveUpload.DatabaseArchiveException exception)
        { if (!_closed) NoticeText.Text = MailboxDatabaseArchiveService.Describe(exception.Code); }
        catch
        {
            if (!_closed) NoticeText.Text = "The folder preference could not be saved. Try again.";
        }
        finally { _busy = false; if (!_closed) Present(); }
    }

    private async void Enable_Click(object? sender, System.Windows.RoutedEventArgs args)
    {
        // When authorization is needed, a click always enables, and retries existing saving if the
        // folder was already enabled. Otherwise a click toggles the setting; for example, an
        // enabled folder calls SetEnabledAsync(false) and pauses.
        bool enabled = _archive.CachedFolderState(_mailbox.Id, _folder).Enabled;
        if (_archive.CachedState(_mailbox.Id).AuthorizationNeeded) await SetEnabledAsync(true, enabled);
        else await SetEnabledAsync(!enabled);
    }
    private async void Refresh_Click(object? sender, System.Windows.RoutedEventArgs args) =>
        await RefreshAsync(force: true);
    private void Close_Click(object? sender, System.Windows.RoutedEventArgs args) => Close();
    private void Caption_Drag(object? sender, System.Windows.Input.MouseButtonEventArgs args)
    {
        // Lets the window be dragged by its custom caption while the left button is held.
        if (args.LeftButton == System.Windows.Input.MouseButtonState.Pressed) DragMove();
    }
    private void Window_Closed(object? sender, EventArgs args)
    {
        // Setting _closed first makes pending dispatcher calls and awaits skip UI updates. The
        // token is then cancelled so archive calls stop, and it is disposed.
        _closed = true;
        _archive.Changed -= ArchiveChanged;
        _lifetime.Cancel();
        _lifetime.Dispose();
    }
}
