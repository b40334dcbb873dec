/*
 * Turns a list of mail work items into AI-made translations or reply drafts that the user reviews,
 * edits and then sends or inserts. For each row, generation reads the source message, asks the AI
 * service for text and, for standalone replies, creates a composer draft whose body holds that
 * text above the original message. Edits are saved after a short pause through each row's
 * SaveGate, so at most one draft save per row runs at a time. Generating, sending and inserting
 * share the _busy flag and the _activeOperation task, and every token derives from _lifetime.
 * ShutdownAsync cancels that token, waits for running work, saves unsent drafts once more and
 * disposes them.
 */
using SelveNex.Composition;
using SelveNex.Intelligence;
using SelveNex.Preview;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace SelveNex.Shell;

public partial class MailAiReviewWindow : Window
{
    internal IReadOnlyList<MailAiReviewRow> Rows => _rows;
    private readonly MailApplicationServices _services;
    private readonly MailAiOperation _operation;
    /// <summary>
    /// Holds null when no callback was passed, despite the null-forgiving assignment, so each use
    /// checks it against null first.
    /// </summary>
    private readonly Func<string, Task> _insert;
    private readonly ObservableCollection<MailAiReviewRow> _rows;
    /// <summary>
    /// Cancelled only in StopAndSaveAsync; generation and edit-save tokens are linked to it, and
    /// sends use its token directly.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Non-null only while a generation runs; Present shows the Stop button from this.
    /// </summary>
    private CancellationTokenSource? _generation;
    private bool _busy;
    /// <summary>
    /// True while PresentSelection writes into the editor, so Draft_Changed ignores those
    /// programmatic text changes.
    /// </summary>
    private bool _showing;
    private bool _closed;
    private bool _sendingBatch;
    /// <summary>
    /// The latest generate or send task, which shutdown awaits before it saves and disposes drafts.
    /// </summary>
    private Task _activeOperation = Task.CompletedTask;
    private Task? _shutdown;

    internal MailAiReviewWindow(MailApplicationServices services, MailAiOperation operation,
        IReadOnlyList<MailAiWorkItem> items, Func<string, Task>? insert = null)
    {
        _services = services; _operation = operation; _insert = insert!;
        _rows = new(items.Select(item => new MailAiReviewRow(item)));
        InitializeComponent();
        // Translate mode hides both send buttons and locks the editor; reply mode with an insert
        // callback keeps only the single button, relabelled to hand text back to the open reply.
        if (operation == MailAiOperation.Translate)
        {
            Title = CaptionText.Text = "Translate message";
            HeadingText.Text = "Read it in your language";
            SendAllButton.Visibility = SendSelectedButton.Visibility = Visibility.Collapsed;
            DraftEditor.IsReadOnly = true;
        }
        else if (insert is not null)
        {
            SendAllButton.Visibility = Visibility.Collapsed;
            SendSelectedButton.Content = "Insert into reply";
        }
        MessageList.ItemsSource = _rows;
        MessageList.SelectedIndex = _rows.Count == 0 ? -1 : 0;
        // Math.Max keeps the progress bar maximum at 1 or more, so an empty list still has a valid
        // range.
        Progress.Maximum = Math.Max(1, _rows.Count);
        Present();
    }

    private async void Window_Loaded(object sender, RoutedEventArgs args) => await GenerateAsync();
    /// <summary>
    /// When busy or closed it returns a completed task and leaves _activeOperation alone, so
    /// shutdown still awaits the run already in progress.
    /// </summary>
    internal Task GenerateAsync() => !_busy && !_closed ? _activeOperation = GenerateCoreAsync() : Task.CompletedTask;
    private async Task GenerateCoreAsync()
    {
        if (_busy || _closed) return;
        _busy = true;
        // Linked so that either Stop, which cancels _generation, or shutdown, which cancels
        // _lifetime, ends the run.
        _generation = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        Present();
        try
        {
            var settings = await _services.Ai.Settings.LoadAsync(_generation.Token);
            // The account subject is captured once and compared before each row, so an account
            // switch partway through the run stops it.
            var owner = _services.AccountSession.Profile?.Subject;
            if (settings.Mode == MailAiMode.ChatGPT) throw new MailAiException("ChatGPT sign-in is awaiting registration. Choose another connection in AI settings.");
            if (settings.Mode == MailAiMode.OpenAIKey && string.IsNullOrWhiteSpace(settings.ApiKey)) throw new MailAiException("Add your OpenAI API key in AI settings to continue.");
            if (settings.Mode == MailAiMode.IxberexAI && owner is null) throw new MailAiException("Connect your IxberexAI account in AI settings to continue.");
            ConnectionText.Text = settings.Mode switch
            {
                MailAiMode.OpenAIKey => "Using your OpenAI key · Selected message text is sent to OpenAI",
                MailAiMode.ChatGPT => "ChatGPT account connection requires registration",
                _ => "Using IxberexAI · Selected message text is processed by the AI service"
            };
            // Only rows without text that are not sent are processed, so running Generate again
            // retries failed rows and skips prepared ones.
            foreach (var row in _rows.Where(row => row.Text.Length == 0 && !row.Sent))
            {
                _generation.Token.ThrowIfCancellationRequested();
                if (settings.Mode == MailAiMode.IxberexAI && _services.AccountSession.Profile?.Subject != owner) throw new MailAiException("The IxberexAI account changed. Check AI settings before continuing.");
                row.Status = "Reading message…";
                try
                {
                    // The source is cached on the row, so a retry does not read the message again.
                    row.Source ??= await row.Item.ReadAsync(_generation.Token);
                    var request = new MailAiRequest(Guid.NewGuid(), _operation, row.Source.Subject, row.Source.Sender, row.Source.Text, settings.ReplyInstructions, settings.TranslationLanguage);
                    row.Status = _operation == MailAiOperation.Translate ? "Translating…" : "Preparing reply…";
                    var result = await _services.Ai.GenerateAsync(request, _generation.Token, settings);
                    // A draft is made only for standalone replies, not translations or insert
                    // mode, and only once per row; recipients come from its snapshot, preferring
                    // the canonical address over the raw text.
                    if (_operation == MailAiOperation.Reply && _insert is null && row.Draft is null)
                    {
                        row.Draft = (await row.Item.ReplyAsync(_generation.Token)).Create(ComposerPreviewScenario.FreshBlank); row.Draft.Session.Start();
                        row.Recipients = string.Join(", ", row.Draft.Session.Workspace.CreateSnapshot().Recipients.Select(recipient => recipient.CanonicalAddress ?? recipient.RawText));
                    }
                    row.Text = result.Text; row.Notes = result.Notes; row.Language = result.DetectedLanguage; await SaveDraftTextAsync(row, row.Text, _generation.Token);
                    row.Status = _operation == MailAiOperation.Translate ? "Translated" : "Ready for review";
                }
                catch (OperationCanceledException) when (_generation.IsCancellationRequested)
                {
                    row.Status = "Stopped";
                    throw;
                }
                catch (Exception exception) { row.Text = ""; row.Status = exception is MailAiException ? exception.Message : "Could not prepare this message. Try again."; }
                // Counts every row that has text, not just rows done in this run, so a retry
                // continues from earlier progress.
                Progress.Value = _rows.Count(item => item.Text.Length > 0);
                if (ReferenceEquals(row, Selected)) PresentSelection();
            }
            // For example, with 5 rows of which 3 got text the reply status reads "3 of 5 replies
            // prepared."
            StatusText.Text = _operation == MailAiOperation.Translate ? "Translation ready. Use View original to compare." : $"{_rows.Count(row => row.Text.Length > 0):N0} of {_rows.Count:N0} replies prepared. Review recipients and wording before sending.";
        }
        catch (OperationCanceledException) { if (!_closed) StatusText.Text = "Generation stopped. Prepared drafts are saved."; }
        catch (MailAiException exception) { if (!_closed) StatusText.Text = exception.Message; }
        catch { if (!_closed) StatusText.Text = "Open AI settings to check your connection."; }
        finally
        {
            // Clearing _generation hides the Stop button and makes Stop_Click do nothing.
            _generation?.Dispose(); _generation = null; _busy = false;
            if (!_closed) Present();
        }
    }
    /// <summary>
    /// Returns at once for rows without a draft; otherwise it writes the text followed by the
    /// original message into both HTML and plain bodies, keeping the draft's current signature id.
    /// </summary>
    private static async Task SaveDraftTextAsync(MailAiReviewRow row, string text, CancellationToken token)
    {
        var draft = row.Draft;
        if (draft is null) return;
        // The per-row gate keeps edit saves, the save before sending and the shutdown save from
        // writing over each other.
        await row.SaveGate.WaitAsync(token);
        try
        {
            await Task.Run(() =>
            {
                token.ThrowIfCancellationRequested();
                var snapshot = draft.Session.Workspace.CreateSnapshot();
                var body = text + "\r\n\r\n--- Original message ---\r\n" + row.Source?.Text;
                // The whole body is HTML-encoded inside a pre-wrap pre element, so line breaks
                // survive and message text is shown literally rather than as markup.
                draft.Session.Workspace.SetBodiesAndSignature("<html><body><pre style=\"white-space:pre-wrap;font-family:Segoe UI,sans-serif\">" + WebUtility.HtmlEncode(body) + "</pre></body></html>", body, snapshot.SignatureId, "signature");
            }, token);
            await draft.Session.FlushAsync(token);
        }
        finally { row.SaveGate.Release(); }
    }
    private async Task SaveEditAsync(MailAiReviewRow row, string text, CancellationToken token)
    {
        try
        {
            // A 300 ms debounce: a newer keystroke cancels this token, the delay throws and the
            // save is dropped silently, so only the last edit in a burst is written.
            await Task.Delay(300, token);
            await SaveDraftTextAsync(row, text, token);
        }
        catch (OperationCanceledException) { }
        catch
        {
            // Other save failures flag the row and status line, but only while the window is still
            // open.
            if (!_closed)
            {
                row.Status = "Changes need saving";
                StatusText.Text = "Draft changes could not be saved. Try again before closing.";
            }
        }
    }
    private void PresentSelection()
    {
        _showing = true;
        try
        {
            var row = Selected;
            SubjectText.Text = row?.Subject ?? "Select a message";
            RecipientText.Text = row is null ? "" : (row.Recipients.Length > 0 ? "To " + row.Recipients + " · " : "") + (row.Language.Length > 0 ? "Detected language · " + row.Language : "");
            ReviewNote.Text = row?.Notes ?? "";
            DraftEditor.Text = row?.Text ?? "";
            // The editor is locked during a batch send, in translate mode, and once a row is
            // sending, sent or attempted, so the text cannot drift from what was sent.
            DraftEditor.IsReadOnly = _sendingBatch || _operation == MailAiOperation.Translate || row?.Sent == true || row?.Sending == true || row?.SendAttempted == true;
            // A null row gives null here, which compares false, so the editor is disabled with no
            // selection.
            DraftEditor.IsEnabled = row?.Text.Length > 0;
        }
        finally { _showing = false; }
        Present();
    }
    private void Present()
    {
        GenerateButton.IsEnabled = !_busy && _rows.Any(row => row.Text.Length == 0 && !row.Sent);
        StopButton.Visibility = _generation is null ? Visibility.Collapsed : Visibility.Visible;
        SendAllButton.IsEnabled = !_busy && _rows.Any(row => row.Ready);
        SendAllButton.Content = $"Send All ({_rows.Count(row => row.Ready):N0})";
        // Enabled for a ready row, or in insert mode for any selected row that has text.
        SendSelectedButton.IsEnabled = !_busy && (Selected?.Ready == true || (_insert is not null && Selected?.Text.Length > 0));
        OriginalButton.IsEnabled = Selected?.Source is not null;
    }
    internal Task SendAsync(IEnumerable<MailAiReviewRow> selected) => !_busy && !_closed ? _activeOperation = SendCoreAsync(selected) : Task.CompletedTask;
    private async Task SendCoreAsync(IEnumerable<MailAiReviewRow> selected)
    {
        if (_busy) return;
        // Setting _sendingBatch before PresentSelection locks the editor for the whole batch.
        _busy = true; _sendingBatch = true; PresentSelection();
        try
        {
            // ToArray fixes the set of ready rows before sending starts changing their state.
            foreach (var row in selected.Where(row => row.Ready).ToArray())
            {
                // Once shutdown has started, the remaining rows are not sent.
                if (_closed) break;
                var draft = row.Draft;
                if (draft is null) continue;
                row.Sending = true;
                row.Status = "Preparing to send…";
                if (ReferenceEquals(row, Selected)) PresentSelection();
                try
                {
                    // The pending debounced save is cancelled and awaited, then the current text
                    // is saved once through the gate, so the send uses the latest edit.
                    row.EditSave?.Cancel();
                    await row.PendingSave;
                    await SaveDraftTextAsync(row, row.Text, _lifetime.Token);
                    // Marked before sending, so an exception mid-send leaves the row locked and
                    // skipped by the shutdown save; only a Failed, Busy or Canceled result clears
                    // it.
                    row.SendAttempted = true;
                    var result = await draft.Session.SendAsync(_lifetime.Token);
                    if (result.Status is Ixberex.Editor.Email.Composer.EmailComposerActionStatus.Failed or Ixberex.Editor.Email.Composer.EmailComposerActionStatus.Busy or Ixberex.Editor.Email.Composer.EmailComposerActionStatus.Canceled) row.SendAttempted = false;
                    // Queued and Sent each require a successful result with the matching terminal
                    // state; any other outcome shows the result message or a Saved drafts hint.
                    row.Queued = result.Succeeded && result.TerminalReceipt?.TerminalState == Ixberex.Editor.Email.Composer.EmailDraftTerminalState.Queued;
                    row.Sent = result.Succeeded && result.TerminalReceipt?.TerminalState == Ixberex.Editor.Email.Composer.EmailDraftTerminalState.Sent;
                    row.Status = row.Queued ? "Queued in Outbox" : row.Sent ? "Sent" : result.Message ?? "Needs review in Saved drafts";
                }
                catch { row.Status = "Delivery needs checking in Saved drafts before retrying."; }
                finally { row.Sending = false; }
            }
            // Counts cover all rows, not just this batch: 2 queued and 0 sent gives "2 queued in
            // Outbox."
            var sent = _rows.Count(row => row.Sent);
            var queued = _rows.Count(row => row.Queued);
            StatusText.Text = queued == 0 ? $"{sent:N0} sent. Each remaining draft keeps its own status." : sent == 0 ? $"{queued:N0} queued in Outbox."
                : $"{queued:N0} queued in Outbox · {sent:N0} sent.";
        }
        finally { _busy = false; _sendingBatch = false; if (!_closed) PresentSelection(); }
    }
    private void Draft_Changed(object sender, TextChangedEventArgs args)
    {
        // Only user edits in reply mode count, and only on a selected row that was neither sent
        // nor attempted.
        if (_showing || _operation != MailAiOperation.Reply || Selected is not { Sent: false, SendAttempted: false } row) return;
        row.Text = DraftEditor.Text;
        // The previous debounce is cancelled and replaced, so its save sees cancellation and exits
        // quietly.
        row.EditSave?.Cancel(); row.EditSave?.Dispose();
        row.EditSave = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        row.PendingSave = SaveEditAsync(row, row.Text, row.EditSave.Token);
        Present();
    }
    /// <summary>
    /// Ignores selection changes that arrive while DraftEditor is still null.
    /// </summary>
    private void Message_Selected(object sender, SelectionChangedEventArgs args) { if (DraftEditor is not null) PresentSelection(); }
    private async void Generate_Click(object sender, RoutedEventArgs args) => await GenerateAsync();
    /// <summary>
    /// Stops generation only; a send in progress keeps running.
    /// </summary>
    private void Stop_Click(object sender, RoutedEventArgs args) => _generation?.Cancel();
    private async void SendAll_Click(object sender, RoutedEventArgs args) => await SendAsync(_rows);
    private async void SendSelected_Click(object sender, RoutedEventArgs args)
    {
        if (_busy) return;
        // In insert mode the text goes to the callback and the window closes on success; otherwise
        // the selected row is sent on its own.
        if (_insert is not null && Selected is { Text.Length: > 0 } inserted)
        {
            _busy = true; Present();
            try { await _insert(inserted.Text); Close(); }
            catch { if (!_closed) StatusText.Text = "The reply editor is unavailable. Copy your prepared response or reopen the reply."; }
            finally { _busy = false; if (!_closed) Present(); }
        }
        else if (Selected is { } row) await SendAsync([row]);
    }
    private void Original_Click(object sender, RoutedEventArgs args) { if (Selected?.Source is { } source) new MailInformationWindow(source.Subject, source.Text) { Owner = this }.Show(); }
    private void Settings_Click(object sender, RoutedEventArgs args) => new MailAiSettingsWindow(_services) { Owner = this }.ShowDialog();
    private void Caption_Drag(object sender, MouseButtonEventArgs args) { if (args.LeftButton == MouseButtonState.Pressed) DragMove(); }
    private void Close_Click(object sender, RoutedEventArgs args) => Close();
    private void Window_Closing(object sender, CancelEventArgs args)
    {
        // Closing is refused while any row is sending, since its outcome is not known yet.
        if (_rows.Any(row => row.Sending))
        {
            args.Cancel = true;
            StatusText.Text = "Wait for the current send to finish.";
        }
    }
    private async void Window_Closed(object sender, EventArgs args) => await ShutdownAsync();
    /// <summary>
    /// The ??= makes the Closed handler and any other caller share a single shutdown run.
    /// </summary>
    internal Task ShutdownAsync() => _shutdown ??= StopAndSaveAsync();
    private async Task StopAndSaveAsync()
    {
        // Set first so running loops stop, status writes are skipped and new generate or send
        // calls are refused.
        _closed = true;
        _lifetime.Cancel();
        try { await _activeOperation; }
        catch { }
        foreach (var row in _rows)
        {
            row.EditSave?.Cancel();
            try
            {
                await row.PendingSave;
                if (row.Draft is not null)
                {
                    // Uses CancellationToken.None because _lifetime is already cancelled; sent or
                    // attempted drafts are not rewritten.
                    if (!row.Sent && !row.SendAttempted) await SaveDraftTextAsync(row, row.Text, CancellationToken.None);
                    // Drafts are disposed whether or not the final save ran, and failures are
                    // ignored so every row is still handled.
                    await row.Draft.DisposeAsync();
                }
            }
            catch { }
            row.EditSave?.Dispose();
        }
        _lifetime.Dispose();
    }
    private MailAiReviewRow? Selected => MessageList.SelectedItem as MailAiReviewRow;
}
