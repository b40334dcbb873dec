/*
 * Shows one opened mail message in its own window and runs the actions on it. Loading the window
 * calls LoadAsync, which reads the message through the session and shows it either as HTML in the
 * reader surface or as plain text. The reader's Ready and Unavailable events, and visibility or
 * window-state changes, call ConfirmDisplayed. ConfirmDisplayed reports the message as displayed
 * once, when it is visible, not minimized and its content is shown. TryAutomaticImages starts
 * remote image loading once. All async work shares the _lifetime token, which closing cancels
 * before the reader and image loader are disposed.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Linq;
using SelveNex.Composition;
using SelveNex.Providers;
using SelveNex.Reading;
using SelveNex.Workspace;

namespace SelveNex.Shell;

public partial class MailMessageWindow : Window
{
    /// <summary>
    /// _acting blocks overlapping non-read actions. _confirming and _confirmed make the display
    /// confirmation run at most once. _imagesAttempted limits automatic image loading to one
    /// attempt.
    /// </summary>
    private bool _acting, _closed, _loading, _confirming, _confirmed, _imagesLoading, _imagesAttempted;
    /// <summary>
    /// Each mark read or unread request increments this counter. Completions and ConfirmDisplayed
    /// compare it with the value they captured, so only the newest read-state request updates the
    /// UI.
    /// </summary>
    private long _latestReadCommand;
    /// <summary>
    /// Cancelled and disposed when the window closes; every session, command and image call in this
    /// window passes its token.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    private readonly MailMessageWindowSession _session;
    private readonly IMailHtmlReader _reader;
    private readonly IRemoteMailImageLoader _images;
    private readonly bool _automaticImages;
    /// <summary>
    /// Applied to the message HTML only when automatic images are on.
    /// </summary>
    private readonly Func<HtmlMailDocument, HtmlMailDocument>? _preparedImages;
    private ProviderOpenedMessage? _message;
    /// <summary>
    /// The document currently shown, which can differ from _message.Html because prepared or loaded
    /// images replace it.
    /// </summary>
    private HtmlMailDocument? _html;

    /// <summary>
    /// The reader and image loader fall back to default implementations when none are passed in.
    /// </summary>
    internal MailMessageWindow(MailMessageWindowSession session, bool automaticImages, IMailHtmlReader? reader = null, IRemoteMailImageLoader? images = null, Func<HtmlMailDocument,HtmlMailDocument>? preparedImages = null)
    {
        _session = session;
        _automaticImages = automaticImages;
        _reader = reader ?? new MailHtmlReader();
        _images = images ?? new RemoteMailImageLoader();
        _preparedImages = preparedImages;
        InitializeComponent();
        Title = session.Subject + " · SelveNex";
        SubjectText.Text = session.Subject;
        ReceivedText.Text = session.Received;
        PreviewKeyDown += MessageWindow_PreviewKeyDown;
        HtmlHost.Children.Add(_reader.Surface);
        _reader.Ready += HtmlReady;
        _reader.Unavailable += HtmlUnavailable;
        // Runs before any message is loaded, so buttons that need _message start disabled.
        UpdateActions();
        Loaded += async (_, _) =>
        {
            if (Owner is { } owner) ComposerWindowPlacement.TryApplyCentered(this, owner);
            // Prewarm runs before the message read so the reader can start up while the session
            // fetches.
            _reader.Prewarm(); await LoadAsync();
        };
        IsVisibleChanged += (_, _) =>
        {
            if (IsVisible) { ConfirmDisplayed(); TryAutomaticImages(); }
        };
        // Restoring from minimized can be the first moment the message counts as displayed, so
        // confirmation and images are retried here.
        StateChanged += (_, _) => { ConfirmDisplayed(); TryAutomaticImages(); };
        Closed += (_, _) =>
        {
            // _closed is set first so awaits still pending that resume afterwards skip their UI
            // work.
            _closed = true; _lifetime.Cancel();
            _reader.Ready -= HtmlReady; _reader.Unavailable -= HtmlUnavailable;
            _reader.Dispose();
            (_images as IDisposable)?.Dispose();
            _lifetime.Dispose();
        };
    }

    private async void MessageWindow_PreviewKeyDown(object sender, KeyEventArgs args)
    {
        // Handles the delete gesture only when deletion is allowed and the key came from the
        // message context. Marking it handled stops other handlers from seeing it.
        if (args.Handled || _closed || _acting || _session.Commands?.CanDelete != true ||
            !MailMessageKeyboard.IsDeleteGesture(args.Key, args.KeyboardDevice.Modifiers, args.IsRepeat) ||
            !MailMessageKeyboard.IsMessageContext(args.OriginalSource as DependencyObject, this)) return;
        args.Handled = true;
        await ExecuteMessageActionAsync(MailMessageAction.Delete);
    }

    private void UpdateActions()
    {
        if (_closed || MessageActions is null) return;
        // Every button is disabled while _acting. Delete follows CanDelete, and Flag or Unflag
        // follows CanFlag. All other buttons need a loaded message: untagged ones need nothing
        // more, reply-type tags also need Commands, and any other tag also needs CanChangeServer.
        foreach (var button in MessageActions.Children.OfType<Button>())
            button.IsEnabled = !_acting && (button.Tag is "Delete" ? _session.Commands?.CanDelete == true :
                button.Tag is "Flag" or "Unflag" ? _session.Commands?.CanFlag == true :
                _message is not null && (button.Tag is not string tag || _session.Commands is not null && (tag is "Reply" or "ReplyAll" or "Forward" || _session.Commands.CanChangeServer)));
        // The tag is set to the opposite of the current state, so an unread message gets
        // "MarkRead" and the next click parses to that action.
        var unread = _session.Commands?.IsUnread == true;
        ReadStateButton.Tag = unread ? "MarkRead" : "MarkUnread";
        ReadStateButton.ToolTip = unread ? "Mark read" : "Mark unread";
        // Keeps the accessible name in step with the tooltip text.
        System.Windows.Automation.AutomationProperties.SetName(ReadStateButton, (string)ReadStateButton.ToolTip);
        var flagged = _session.Commands?.IsFlagged == true;
        FlagStateButton.Tag = flagged ? "Unflag" : "Flag";
        FlagStateButton.ToolTip = flagged ? "Remove flag" : "Flag";
        System.Windows.Automation.AutomationProperties.SetName(FlagStateButton, (string)FlagStateButton.ToolTip);
    }

    private async void MessageAction_Click(object sender, RoutedEventArgs args)
    {
        // The button's Tag must be the name of a MailMessageAction value, or the click is ignored.
        if (_session.Commands is null || sender is not Button button || button.Tag is not string action || !Enum.TryParse(action, out MailMessageAction mode) || _acting) return;
        // Move first fetches folders and offers only openable ones in a context menu. The chosen
        // folder path becomes the destination.
        if (mode == MailMessageAction.Move)
        {
            try
            {
                var folders = await _session.Commands.FoldersAsync(_lifetime.Token);
                var menu = new ContextMenu { MaxHeight = 420 };
                foreach (var folder in folders.Where(f => f.CanOpen))
                {
                    var item = new MenuItem { Header = folder.Path };
                    item.Click += async (_, _) => await ExecuteMessageActionAsync(MailMessageAction.Move, folder.Path);
                    menu.Items.Add(item);
                }
                menu.PlacementTarget = button;
                menu.IsOpen = true;
            }
            catch { StatusText.Text = "Folders could not be loaded. Reconnect and retry."; }
            return;
        }
        await ExecuteMessageActionAsync(mode);
    }

    internal async Task ExecuteMessageActionAsync(MailMessageAction action, string? destination = null)
    {
        if (_session.Commands is null || _acting || _closed) return;
        // Read and unread skip the _acting lock, so they can overlap with each other and with
        // other actions; each request gets its own number.
        if (action is MailMessageAction.MarkRead or MailMessageAction.MarkUnread)
        {
            // Setting _confirmed stops a later display confirmation from acting after the user has
            // chosen a read state.
            _confirmed = true; ActionFeedback.Visibility = Visibility.Collapsed;
            var request = ++_latestReadCommand;
            // If Mark read (request 1) is followed by Mark unread (request 2), Current is false
            // when request 1 completes, so its status or error is not shown.
            bool Current() => !_closed && request == _latestReadCommand;
            try
            {
                var command = _session.Commands.ExecuteAsync(action, destination, _lifetime.Token);
                // UpdateActions runs after ExecuteAsync has been called but before it is awaited,
                // so the read button reads IsUnread as it stands once the command has started.
                UpdateActions(); StatusText.Text = action == MailMessageAction.MarkRead ? "Marking as read…" : "Marking as unread…"; await command;
                if (Current()) StatusText.Text = action == MailMessageAction.MarkRead ? "Marked as read." : "Marked as unread.";
            }
            catch (ProviderMailboxException ex) { if (Current()) ShowActionError(ProviderComposerHost.ErrorMessage(ex.Code)); }
            catch (OperationCanceledException) { }
            catch { if (Current()) ShowActionError("Read status could not be saved. Refresh the folder and try again."); }
            finally { if (Current()) UpdateActions(); }
            return;
        }
        // Every other action holds _acting until the finally block clears it, which also
        // re-enables the buttons.
        _acting = true; ActionFeedback.Visibility = Visibility.Collapsed; UpdateActions(); StatusText.Text = "Working…";
        try
        {
            if (action is MailMessageAction.Reply or MailMessageAction.ReplyAll or MailMessageAction.Forward)
            {
                // Reply, ReplyAll and Forward build a composer opening and hand it to the owning
                // MailWindow, or else open a composer owned by this window.
                var opening = await MessageComposerOpening.ForWindowAsync(_session.Commands, action, _lifetime.Token);
                if (_closed) return;
                if (Owner is MailWindow changes) changes.OpenComposer(opening);
                else new ComposerWindow(opening, null, notice => StatusText.Text = notice) { Owner = this }.Show();
                StatusText.Text = "Draft opened.";
                return;
            }
            await _session.Commands.ExecuteAsync(action, destination, _lifetime.Token);
            if (_closed) return;
            StatusText.Text = action is MailMessageAction.Flag or MailMessageAction.Unflag ? "Follow-up flag saved locally." : "Mailbox updated.";
            // These actions take the message out of its folder, so the window closes; flag and
            // read changes keep it open.
            if (action is MailMessageAction.Delete or MailMessageAction.Archive or MailMessageAction.Junk or MailMessageAction.Move) Close();
        }
        catch (ProviderMailboxException ex) { if (!_closed) ShowActionError(ProviderComposerHost.ErrorMessage(ex.Code)); }
        catch (OperationCanceledException) { }
        catch { if (!_closed) ShowActionError("The action could not complete. Your retained original is preserved."); }
        finally { _acting = false; UpdateActions(); }
    }

    /// <summary>
    /// Puts the error in both the status line and the visible feedback banner.
    /// </summary>
    private void ShowActionError(string message) { StatusText.Text = ActionFeedback.Text = message; ActionFeedback.Visibility = Visibility.Visible; }

    private void Print_Click(object sender, RoutedEventArgs args)
    {
        if (_message is null || _closed) return;
        try
        {
            // HTML messages try the reader's own printing first. Plain-text messages, or a failed
            // TryPrint, fall back to a FlowDocument with the subject, addresses, received time and
            // body.
            if (_message.Html is not null && _reader.TryPrint()) return;
            var dialog = new System.Windows.Controls.PrintDialog();
            if (dialog.ShowDialog() != true) return;
            var document = new System.Windows.Documents.FlowDocument(new System.Windows.Documents.Paragraph(new System.Windows.Documents.Run(_message.Subject)) { FontWeight = System.Windows.FontWeights.Bold, FontSize = 20 });
            document.Blocks.Add(new System.Windows.Documents.Paragraph(new System.Windows.Documents.Run($"From {_message.Sender}\nTo {_message.Recipients}\n{_session.Received}")));
            document.Blocks.Add(new System.Windows.Documents.Paragraph(new System.Windows.Documents.Run(_message.Body)));
            document.PagePadding = new Thickness(36);
            // Setting page and column width to the printable width keeps the text in one column
            // across the page.
            document.PageWidth = dialog.PrintableAreaWidth;
            document.ColumnWidth = dialog.PrintableAreaWidth;
            dialog.PrintDocument(((System.Windows.Documents.IDocumentPaginatorSource)document).DocumentPaginator, _message.Subject);
        }
        catch { StatusText.Text = "Printing could not start. Try again."; }
    }

    internal async Task LoadAsync()
    {
        // The _loading guard stops the Loaded handler and Retry from running overlapping reads.
        if (_closed || _loading) return;
        _loading = true; RetryButton.Visibility = Visibility.Collapsed;
        try
        {
            var message = await _session.ReadAsync(_lifetime.Token);
            if (_closed) return;
            _message = message;
            // With no HTML this is null. With automatic images off it is the original HTML. With
            // them on it is the prepared document, or the original when no preparer was passed.
            _html = message.Html is null || !_automaticImages ? message.Html : _preparedImages?.Invoke(message.Html) ?? message.Html;
            SubjectText.Text = message.Subject;
            AddressText.Text = "From " + message.Sender + "\nTo " + message.Recipients;
            StatusText.Text = message.AttachmentCount > 0 ? $"{message.AttachmentCount:N0} attachments" : "";
            ReceivedFilesButton.Visibility = message.Files is null ? Visibility.Collapsed : Visibility.Visible;
            BodyText.Text = message.Body;
            TextHost.Visibility = message.Html is null ? Visibility.Visible : Visibility.Collapsed;
            HtmlHost.Visibility = message.Html is null ? Visibility.Collapsed : Visibility.Visible;
            // The manual image button is shown only when automatic images are off and the HTML has
            // remote images.
            LoadImagesButton.Visibility = _automaticImages || !(message.Html?.RemoteImages.Count > 0) ? Visibility.Collapsed : Visibility.Visible;
            // For HTML, confirmation waits for the reader's Ready event. Plain text is already
            // visible, so it confirms at once.
            if (_html is { } html) await _reader.ShowAsync(html, MessageColors.BeginDisplay(_session.Id, _reader));
            else { MessageColors.ClearDisplay(); ConfirmDisplayed(); }
        }
        catch (OperationCanceledException) { }
        catch { if (!_closed) { StatusText.Text = "This message could not be opened. Saved mail is preserved. Reconnect or retry."; RetryButton.Visibility = Visibility.Visible; } }
        finally { _loading = false; UpdateActions(); }
    }

    private void HtmlReady(object? sender, EventArgs args) { MessageColors.DisplayReady(); ConfirmDisplayed(); TryAutomaticImages(); }

    /// <summary>
    /// When HTML cannot be shown, the window switches to the plain-text body, hides the image
    /// button and shows the reason.
    /// </summary>
    private void HtmlUnavailable(object? sender, string reason)
    {
        if (_closed) return;
        MessageColors.ClearDisplay();
        HtmlHost.Visibility = Visibility.Collapsed; TextHost.Visibility = Visibility.Visible;
        LoadImagesButton.Visibility = Visibility.Collapsed;
        StatusText.Text = reason;
        ConfirmDisplayed();
    }

    private async void ConfirmDisplayed()
    {
        // An HTML message counts as displayed only once the reader is ready, unless the window has
        // fallen back to the text view.
        if (_closed || !IsVisible || WindowState == WindowState.Minimized || _message is null || _confirmed || _confirming ||
            _message.Html is not null && !_reader.IsReady && TextHost.Visibility != Visibility.Visible) return;
        _confirming = true;
        // If a read or unread command starts while confirmation is pending, the captured value no
        // longer matches and the result is ignored.
        var readCommand = _latestReadCommand;
        try
        {
            await _session.ConfirmDisplayedAsync(_lifetime.Token);
            if (_closed || readCommand != _latestReadCommand) return;
            _confirmed = true;
            _session.Commands?.ObserveDisplayedRead();
            UpdateActions();
        }
        catch (OperationCanceledException) { }
        catch { if (!_closed && readCommand == _latestReadCommand) StatusText.Text = "Message displayed, but its read status could not be saved."; }
        finally { _confirming = false; }
    }

    private void TryAutomaticImages()
    {
        // Runs at most once, and only when the window is visible, not minimized and the reader is
        // ready.
        if (_automaticImages && !_imagesAttempted && IsVisible && WindowState != WindowState.Minimized && _reader.IsReady)
        {
            _imagesAttempted = true;
            _ = LoadImagesAsync();
        }
    }

    private async Task LoadImagesAsync()
    {
        // Does nothing while a load is running or when the shown document has no remote images
        // left.
        if (_closed || _imagesLoading || !_reader.IsReady || _html?.RemoteImages is not { Count: > 0 }) return;
        _imagesLoading = true; LoadImagesButton.IsEnabled = false;
        // Captured so that partial and final updates can check they still belong to the same
        // message.
        var html = _html;
        var token = _lifetime.Token;
        try
        {
            // Each partial result is marshalled to the dispatcher at Background priority and
            // applied there; the final document is applied afterwards.
            var result = await _images.LoadAsync(html, async partial => await Dispatcher.InvokeAsync(() => UpdateImages(partial.Document), System.Windows.Threading.DispatcherPriority.Background, token).Task.Unwrap(), token);
            await UpdateImages(result.Document);
            if (_closed) return;
            StatusText.Text = result.Failed > 0 ? $"{result.Loaded} images loaded; {result.Failed} unavailable" : "Images loaded";
            // The button stays visible as "Retry images" only when some images failed.
            LoadImagesButton.Visibility = result.Failed > 0 ? Visibility.Visible : Visibility.Collapsed;
            LoadImagesButton.Content = "Retry images";
        }
        catch (OperationCanceledException) { }
        catch { if (!_closed) { StatusText.Text = "Some images could not be loaded."; LoadImagesButton.Visibility = Visibility.Visible; } }
        finally { _imagesLoading = false; if (!_closed) LoadImagesButton.IsEnabled = true; }

        async Task UpdateImages(HtmlMailDocument updated)
        {
            // Applies only to the same message, and only when the update has fewer remote images
            // than what is shown. For example, with 5 pending, a partial with 3 applies, and a
            // later one with 4 is ignored.
            if (_closed || _html is not { } previous || previous.MessageIdentity != html.MessageIdentity || updated.RemoteImages.Count >= previous.RemoteImages.Count) return;
            var updatedInPlace = await _reader.UpdateImagesAsync(previous, updated);
            if (_closed || !ReferenceEquals(_html, previous)) return;
            // The exception reaches the general catch of LoadImagesAsync, which shows the image
            // failure status.
            if (!updatedInPlace) throw new InvalidOperationException("Image presentation changed before the update completed.");
            _html = updated;
        }
    }

    private async void LoadImages_Click(object sender, RoutedEventArgs args) => await LoadImagesAsync();
    private async void Retry_Click(object sender, RoutedEventArgs args) => await LoadAsync();
    private void ReceivedFiles_Click(object sender, RoutedEventArgs args)
    {
        // Shows the received-files menu only when the message has files; notices go to the status
        // line.
        if (_message?.Files is { } files) ReceivedAttachmentMenu.Show(ReceivedFilesButton, files, _lifetime.Token, notice => StatusText.Text = notice);
    }
    private void Close_Click(object sender, RoutedEventArgs args) => Close();
    private void Minimize_Click(object sender, RoutedEventArgs args) => WindowState = WindowState.Minimized;
    /// <summary>
    /// Toggles between maximized and normal; a minimized window goes to maximized.
    /// </summary>
    private void Maximize_Click(object sender, RoutedEventArgs args) => WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
}
