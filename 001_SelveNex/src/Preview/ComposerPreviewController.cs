/*
 * Connects an email composer view and its body and document editors to a draft workspace and
 * composer session. Typing goes one way and workspace changes go the other. Editor and view events
 * are gathered as flags in _pendingEdits, and a background dispatcher timer debounces them.
 * PublishPendingEdits then copies the current editor text into the workspace. Workspace change
 * events trigger either a full RefreshView or a lighter RefreshDeliveryState on the UI thread, and
 * the synchronous refresh is skipped while the controller is publishing. Save, send and schedule
 * first prepare the HTML projection and publish pending edits before calling the session, and
 * DisposeAsync tries a final draft save before disposing the scope and the view.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Net;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using Microsoft.Win32;
using Ixberex.Documents;
using Ixberex.Editor.Email.Composer;
using SelveNex.Composition;

namespace SelveNex.Preview;

/// <summary>
/// Disposal is recorded in the integer _disposed, so event handlers and code resuming after an
/// await can check it with Volatile.Read and stop touching the view.
/// </summary>
internal sealed class ComposerPreviewController : IAsyncDisposable
{
    public event EventHandler<string>? StatusChanged;
    internal event EventHandler<string>? MessageSent;
    public event EventHandler? FindRequested;
    public event EventHandler<string>? SubjectChanged;
    /// <summary>
    /// Raised with true before a send, schedule or discard starts, and with false in
    /// RunTerminalAsync's finally block, so each true is paired with a false even when the action
    /// throws.
    /// </summary>
    internal event Action<bool>? TerminalBusyChanged;
    /// <summary>
    /// SaveAsync awaits this after the session flush, and a false result changes the status
    /// message. RunTerminalAsync awaits it before the action and ignores the result.
    /// </summary>
    internal Func<Task<bool>>? SaveReferenceNotesBeforeAction { get; set; }
    /// <summary>
    /// Awaited only by discard, after the edit timer is stopped and before the session's discard
    /// call.
    /// </summary>
    internal Func<Task>? QuiesceReferenceNotesForDiscard { get; set; }

    /// <summary>
    /// Sentinel attachment id for the generated-document row that RefreshView puts at the top of
    /// the attachment list. Remove and open requests with this id are routed to
    /// HideGeneratedDocumentAsync and FocusGeneratedDocumentAsync instead of the session.
    /// </summary>
    private const string GeneratedDocumentPreviewId = "generated-document-preview";
    private readonly IEmailComposerHost _host;
    private readonly MailComposerSession _scope;
    private readonly ComposerPreviewScenario _scenario;
    private readonly EmailDraftWorkspace _workspace;
    private readonly EmailComposerSession _session;
    /// <summary>
    /// Runs on the view's dispatcher at Background priority. Each tick stops it first, so it acts
    /// as a one-shot timer that RestartEditTimer re-arms.
    /// </summary>
    private readonly DispatcherTimer _editTimer;
    /// <summary>
    /// Editor parts changed since the last publish. While a flag is set, RefreshView does not
    /// overwrite that part of the view, so unpublished typing survives workspace echoes.
    /// </summary>
    private EditorChanges _pendingEdits;
    /// <summary>
    /// Stopwatch timestamp of the first edit in the current batch. It caps the total debounce delay
    /// at MaximumEditDelay.
    /// </summary>
    private long _firstPendingEdit;
    /// <summary>
    /// True while PublishPendingEdits writes to the workspace. Workspace_Changed skips its
    /// synchronous refresh during that window, and PublishPendingEdits calls RefreshDeliveryState
    /// once at the end.
    /// </summary>
    private bool _publishingEdits;
    /// <summary>
    /// Stops a second timer tick from starting while an earlier tick is still awaiting
    /// PrepareHtmlProjectionAsync.
    /// </summary>
    private bool _preparingProjection;
    /// <summary>
    /// Fingerprint of the document currently loaded in DocumentEditor. RefreshView reloads the
    /// editor only when the snapshot's fingerprint differs from it.
    /// </summary>
    private string? _displayedDocumentFingerprint;
    /// <summary>
    /// 0 while live and 1 once DisposeAsync has begun. It is set only by Interlocked.Exchange.
    /// </summary>
    private int _disposed;
    /// <summary>
    /// Identities and signatures are cached here. InitializeAsync loads them and
    /// ChangeIdentityAsync replaces the signatures, and RefreshView reads both without awaiting the
    /// session.
    /// </summary>
    private IReadOnlyList<EmailComposerIdentity> _identities = [];
    private IReadOnlyList<EmailComposerSignature> _signatures = [];

    /// <summary>
    /// pickEmoji defaults to ComposerEmojiEditing.Pick. The view, editors and timer are created
    /// before Subscribe, so no handler can run against half-built state.
    /// </summary>
    public ComposerPreviewController(
        MailComposerSession scope,
        ComposerPreviewScenario scenario,
        Func<Window, string?>? pickEmoji = null)
    {
        _scope = scope ?? throw new ArgumentNullException(nameof(scope));
        _scenario = scenario;
        _session = scope.Session;
        _workspace = _session.Workspace;
        _host = _session.Host;
        BodyEditor = new ComposerPreviewBodyEditor();
        DocumentEditor = new ComposerPreviewDocumentEditor();
        View = new EmailComposerView(BodyEditor, DocumentEditor, null, null, BodyEditor.FocusActiveEditor, DocumentEditor.FocusEditor);
        foreach (var textBox in new[]
        {
            View.SubjectTextBox,
            View.ToEntryTextBox,
            View.CcEntryTextBox,
            View.BccEntryTextBox,
            View.ReplyToEntryTextBox,
            View.PlainTextBodyEditor
        })
        {
            // SetResourceReference resolves the brushes dynamically, so the caret and selection
            // colours follow resource changes without rebuilding the text boxes.
            textBox.SetResourceReference(TextBoxBase.CaretBrushProperty, "Mail.CaretBrush");
            textBox.SetResourceReference(TextBoxBase.SelectionBrushProperty, "TextSelectionBrush");
            textBox.SetResourceReference(TextBoxBase.SelectionTextBrushProperty, "TextSelectionForegroundBrush");
            // An opacity of 1 draws the selection brush at full strength instead of WPF's default
            // translucent overlay.
            textBox.SelectionOpacity = 1;
        }
        pickEmoji ??= ComposerEmojiEditing.Pick;
        // Evaluated on every call rather than captured once, so each emoji attachment sees
        // disposal and terminal-state changes as they happen.
        bool DraftActive() => Volatile.Read(ref _disposed) == 0 && _workspace.TerminalState == EmailDraftTerminalState.Active;
        ComposerEmojiEditing.Attach(View.SubjectTextBox, pickEmoji, DraftActive);
        ComposerEmojiEditing.Attach(BodyEditor.VisualEditor, pickEmoji, DraftActive);
        ComposerEmojiEditing.Attach(BodyEditor.HtmlEditor, pickEmoji, DraftActive);
        ComposerEmojiEditing.Attach(View.PlainTextBodyEditor, pickEmoji, DraftActive);
        ComposerEmojiEditing.Attach(DocumentEditor.DocumentEditor, pickEmoji, DraftActive);
        View.SetPopOutAvailable(_host.Capabilities.CanPopOut);
        // The timer is bound to the view's dispatcher, so ticks run on the thread that owns the
        // editors.
        _editTimer = new DispatcherTimer(DispatcherPriority.Background, View.Dispatcher);
        _editTimer.Tick += EditorEdits_Tick;
        Subscribe();
    }

    public EmailComposerView View { get; }
    public ComposerPreviewBodyEditor BodyEditor { get; }
    public ComposerPreviewDocumentEditor DocumentEditor { get; }
    public EmailDraftWorkspace Workspace => _workspace;

    internal bool IsPreview => _scope.IsPreview;
    internal IComposerReferenceNotes ReferenceNotes => _scope.ReferenceNotes;
    /// <summary>
    /// Example: in a host that can save drafts, an active draft at generation 0 with no pending
    /// edits needs no save, even when HasUnacknowledgedChanges is true. Preview, an unsupported
    /// host or a non-active draft always returns false.
    /// </summary>
    internal bool NeedsDraftSave => !IsPreview && _host.Capabilities.CanSaveDraft
        && _workspace.TerminalState == EmailDraftTerminalState.Active
        && (_pendingEdits != EditorChanges.None || (_workspace.Generation > 0 && _workspace.HasUnacknowledgedChanges));

    /// <summary>
    /// Returns at once when the host has already acknowledged a revision, or in preview. Otherwise
    /// it prepares the projection, publishes pending edits and flushes the session only when
    /// publishing succeeded.
    /// </summary>
    internal async Task EnsureReferenceNotesDraftSavedAsync()
    {
        if (_workspace.AcknowledgedHostRevision is not null || IsPreview)
        {
            return;
        }

        await BodyEditor.PrepareHtmlProjectionAsync();
        if (PublishPendingEdits())
        {
            await _session.FlushAsync();
        }
    }

    /// <summary>
    /// Returns true when nothing needs saving and false when pending edits cannot be published.
    /// Otherwise it flushes and reports whether the flush left nothing unsaved.
    /// </summary>
    internal async Task<bool> SaveDraftBeforeCloseAsync()
    {
        if (!NeedsDraftSave)
        {
            return true;
        }

        await BodyEditor.PrepareHtmlProjectionAsync();
        if (!PublishPendingEdits())
        {
            return false;
        }

        await _session.FlushAsync();
        return !NeedsDraftSave;
    }

    /// <summary>
    /// Publishing first makes the snapshot include typing the debounce timer has not sent yet. The
    /// publish result is ignored, so edits rejected by the workspace are missing from the snapshot.
    /// </summary>
    internal EmailDraftSnapshot CaptureDraftSnapshot()
    {
        PublishPendingEdits();
        return _workspace.CreateSnapshot();
    }

    /// <summary>
    /// The view stays disabled while editor content, identities and signatures load from a single
    /// snapshot. The finally block re-enables it after cancellation or failure.
    /// </summary>
    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        View.IsEnabled = false;
        try
        {
            var snapshot = _workspace.CreateSnapshot();
            await BodyEditor.SetInitialContentAsync(snapshot.HtmlBody, snapshot.PlainTextBody, cancellationToken);
            DocumentEditor.SetDocument(snapshot.DocumentPart.Document);
            _displayedDocumentFingerprint = snapshot.DocumentPart.Document.Fingerprint;
            _identities = await _session.GetIdentitiesAsync(cancellationToken);
            // Signatures depend on the sender identity, so a draft with no sender starts with an
            // empty signature list.
            _signatures = snapshot.SenderIdentityId is null
                ? []
                : await _session.GetSignaturesAsync(snapshot.SenderIdentityId, cancellationToken);
            // Cancellation is checked after the last await, so a cancelled start never refreshes
            // the view or starts the session.
            cancellationToken.ThrowIfCancellationRequested();
            // If disposal happened during the awaits, refresh and session start are skipped, but
            // the finally block still re-enables the view.
            if (Volatile.Read(ref _disposed) != 0)
            {
                return;
            }
            RefreshView();
            _session.Start();
            // ApplyScenario runs after RefreshView, so the scenario's busy, status and terminal
            // overlays replace what the refresh set.
            if (IsPreview)
            {
                ApplyScenario();
            }
        }
        finally
        {
            View.IsEnabled = true;
        }
    }

    /// <summary>
    /// Pending edits are published first, so the body this method prepends to is current. A publish
    /// failure leaves the body untouched.
    /// </summary>
    internal async Task InsertAiReplyAsync(string text)
    {
        if (Volatile.Read(ref _disposed) != 0)
        {
            return;
        }
        View.IsEnabled = false;
        try
        {
            await BodyEditor.PrepareHtmlProjectionAsync();
            if (!PublishPendingEdits())
            {
                return;
            }

            var current = _workspace.CreateSnapshot();
            // The text is HTML-encoded, so markup characters appear literally, and pre-wrap keeps
            // its line breaks. Example: text "Thanks" over body "<p>Hi</p>" gives a div holding
            // "Thanks", then "<br><p>Hi</p>". The plain body becomes "Thanks", a blank line, then
            // the old plain text.
            var html = "<div style=\"white-space:pre-wrap\">" + WebUtility.HtmlEncode(text) + "</div><br>" + current.HtmlBody;
            var plain = text + "\r\n\r\n" + current.PlainTextBody;
            await BodyEditor.SetInitialContentAsync(html, plain, CancellationToken.None);
            // The editor and the workspace receive the same two strings, and the current signature
            // id is carried over unchanged.
            _workspace.SetBodiesAndSignature(html, plain, current.SignatureId, "ai-reply-insert");
        }
        finally
        {
            // After disposal the view is not re-enabled, because DisposeAsync may already be
            // disposing it.
            if (Volatile.Read(ref _disposed) == 0)
            {
                View.IsEnabled = true;
            }
        }
    }

    public void FindNext(string query)
    {
        // The document editor is searched only when it is the active formatting target and the
        // document part is enabled. Otherwise the search goes to the plain-text box in Text mode,
        // or to the body editor.
        var documentTarget = View.ActiveFormattingTarget == EmailComposerFormattingTarget.GeneratedDocument
            && _workspace.CreateSnapshot().DocumentPart.IsEnabled;
        var found = documentTarget
            ? DocumentEditor.FindNext(query)
            : View.BodyMode == EmailComposerBodyMode.Text ? View.FindNextPlainText(query) : BodyEditor.FindNext(query);
        PublishStatus(found
            ? $"Found “{query}” in the {(documentTarget ? "document" : "message body")}."
            : $"No match for “{query}”.");
    }

    public void FocusBody()
    {
        View.SetActiveFormattingTarget(EmailComposerFormattingTarget.EmailNote);
        View.FocusActiveFormattingEditor();
    }

    public void FocusActiveEditor()
    {
        View.FocusActiveFormattingEditor();
    }

    public void FocusDocument()
    {
        DocumentEditor.FocusEditor();
    }

    public void SetDocumentOutput(EmailDraftDocumentOutputFormat outputFormat)
    {
        _workspace.SetDocumentOutput(outputFormat, "document-output");
    }

    public void SetDocumentBaseName(string? value)
    {
        _workspace.SetDocumentBaseName(value, "document-file-name");
    }

    public void ApplyDocumentFormatting(EmailComposerFormattingCommand command)
    {
        DocumentEditor.ApplyFormatting(command, null);
    }

    /// <summary>
    /// A second call returns at once. The timer and all handlers are detached before the save, so
    /// the final publish and flush cannot refresh the view.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }
        _editTimer.Stop();
        _editTimer.Tick -= EditorEdits_Tick;
        Unsubscribe();
        try
        {
            // QueueEdits now rejects new edits because _disposed is already 1, but edits pending
            // before disposal are still published and flushed here.
            await SaveDraftBeforeCloseAsync();
        }
        finally
        {
            // The nested finally blocks dispose the scope even if the save throws, and dispose the
            // view even if the scope's disposal throws.
            try
            {
                await _scope.DisposeAsync();
            }
            finally
            {
                await View.DisposeAsync();
            }
        }
    }

    /// <summary>
    /// Each handler added here has a matching removal in Unsubscribe. Keep the two lists paired
    /// when adding an event.
    /// </summary>
    private void Subscribe()
    {
        _workspace.Changed += Workspace_Changed;
        _session.Notice += Session_Notice;
        BodyEditor.ContentChanged += BodyEditor_ContentChanged;
        DocumentEditor.ContentChanged += DocumentEditor_ContentChanged;
        View.SubjectChanged += View_SubjectChanged;
        View.PlainTextBodyChanged += View_PlainTextBodyChanged;
        View.RecipientEntryCommitted += View_RecipientEntryCommitted;
        View.RecipientRemoved += View_RecipientRemoved;
        View.IdentityChanged += View_IdentityChanged;
        View.SignatureChanged += View_SignatureChanged;
        View.ImportanceChanged += View_ImportanceChanged;
        View.SensitivityChanged += View_SensitivityChanged;
        View.DocumentOutputChanged += View_DocumentOutputChanged;
        View.DocumentFileNameChanged += View_DocumentFileNameChanged;
        View.BodyModeChanged += View_BodyModeChanged;
        View.FormattingRequested += View_FormattingRequested;
        View.SaveDraftRequested += View_SaveDraftRequested;
        View.SendRequested += View_SendRequested;
        View.ScheduleRequested += View_ScheduleRequested;
        View.DiscardRequested += View_DiscardRequested;
        View.PopOutRequested += View_PopOutRequested;
        View.AddAttachmentRequested += View_AddAttachmentRequested;
        View.AddInlineImageRequested += View_AddInlineImageRequested;
        View.RemoveAttachmentRequested += View_RemoveAttachmentRequested;
        View.OpenAttachmentRequested += View_OpenAttachmentRequested;
        View.FindRequested += View_FindRequested;
    }

    private void Unsubscribe()
    {
        _workspace.Changed -= Workspace_Changed;
        _session.Notice -= Session_Notice;
        BodyEditor.ContentChanged -= BodyEditor_ContentChanged;
        DocumentEditor.ContentChanged -= DocumentEditor_ContentChanged;
        View.SubjectChanged -= View_SubjectChanged;
        View.PlainTextBodyChanged -= View_PlainTextBodyChanged;
        View.RecipientEntryCommitted -= View_RecipientEntryCommitted;
        View.RecipientRemoved -= View_RecipientRemoved;
        View.IdentityChanged -= View_IdentityChanged;
        View.SignatureChanged -= View_SignatureChanged;
        View.ImportanceChanged -= View_ImportanceChanged;
        View.SensitivityChanged -= View_SensitivityChanged;
        View.DocumentOutputChanged -= View_DocumentOutputChanged;
        View.DocumentFileNameChanged -= View_DocumentFileNameChanged;
        View.BodyModeChanged -= View_BodyModeChanged;
        View.FormattingRequested -= View_FormattingRequested;
        View.SaveDraftRequested -= View_SaveDraftRequested;
        View.SendRequested -= View_SendRequested;
        View.ScheduleRequested -= View_ScheduleRequested;
        View.DiscardRequested -= View_DiscardRequested;
        View.PopOutRequested -= View_PopOutRequested;
        View.AddAttachmentRequested -= View_AddAttachmentRequested;
        View.AddInlineImageRequested -= View_AddInlineImageRequested;
        View.RemoveAttachmentRequested -= View_RemoveAttachmentRequested;
        View.OpenAttachmentRequested -= View_OpenAttachmentRequested;
        View.FindRequested -= View_FindRequested;
    }

    /// <summary>
    /// Rebuilds the view from a fresh snapshot. Text parts are set only when they differ and no
    /// edit of that kind is pending, which avoids resetting the caret on echoes of the user's own
    /// typing.
    /// </summary>
    private void RefreshView()
    {
        if (Volatile.Read(ref _disposed) != 0)
        {
            return;
        }
        var snapshot = _workspace.CreateSnapshot();
        if (!_pendingEdits.HasFlag(EditorChanges.Subject) && !string.Equals(View.Subject, snapshot.Subject, StringComparison.Ordinal))
        {
            View.SetSubject(snapshot.Subject);
        }
        // The plain-text box is synced only in Text mode. View_BodyModeChanged loads it on the
        // switch into that mode.
        if (View.BodyMode == EmailComposerBodyMode.Text
            && !_pendingEdits.HasFlag(EditorChanges.PlainBody)
            && !string.Equals(View.PlainTextBody, snapshot.PlainTextBody, StringComparison.Ordinal))
        {
            View.SetPlainTextBody(snapshot.PlainTextBody);
        }
        // The document is reloaded only when its fingerprint changed and no document edit is
        // pending. The stored fingerprint is then updated to match.
        if (!_pendingEdits.HasFlag(EditorChanges.Document)
            && !string.Equals(_displayedDocumentFingerprint, snapshot.DocumentPart.Document.Fingerprint, StringComparison.Ordinal))
        {
            DocumentEditor.SetDocument(snapshot.DocumentPart.Document);
            _displayedDocumentFingerprint = snapshot.DocumentPart.Document.Fingerprint;
        }

        View.SetIdentities(_identities.Select(identity => new EmailComposerIdentityDisplayItem(
            identity.IdentityId,
            identity.DisplayName,
            identity.Address,
            $"{identity.DisplayName}, {identity.Address}")), snapshot.SenderIdentityId);
        // Every recipient field is set, including empty ones, so removed recipients disappear from
        // their lane.
        foreach (var lane in Enum.GetValues<EmailRecipientField>())
        {
            View.SetRecipients(lane, snapshot.GetRecipients(lane).Select(CreateRecipientDisplay));
        }
        // Example detail text: a 2048-byte inline PDF shows "2.0 KB · PDF document · inline". The
        // final false marks an ordinary attachment, not the generated document.
        var attachments = snapshot.Attachments.Select(attachment => new EmailComposerAttachmentDisplayItem(
            attachment.AttachmentId,
            attachment.FileName,
            FormatBytes(attachment.Length) + " · " + GetContentTypeLabel(attachment.ContentType) + (attachment.IsInline ? " · inline" : string.Empty),
            attachment.FileName + ", " + FormatBytes(attachment.Length),
            false)).ToList();
        // The generated-document row goes first and is marked true. Its name falls back to
        // AttachmentBaseName when no generated file name exists.
        if (snapshot.DocumentPart.IsEnabled)
        {
            var generatedFileName = snapshot.DocumentPart.GeneratedFileName ?? snapshot.DocumentPart.AttachmentBaseName;
            attachments.Insert(0, new EmailComposerAttachmentDisplayItem(
                GeneratedDocumentPreviewId,
                generatedFileName,
                snapshot.DocumentPart.Document.IsEmpty ? "Write the document before sending" : "Will be generated on Send · Document content current",
                "Generated document attachment, " + generatedFileName,
                true));
        }
        View.SetAttachments(attachments);
        // An empty-id "No signature" choice is always listed before the identity's signatures.
        View.SetSignatures(new[] { new EmailComposerChoiceDisplayItem(string.Empty, "No signature") }
            .Concat(_signatures.Select(signature => new EmailComposerChoiceDisplayItem(signature.SignatureId, signature.DisplayName))), snapshot.SignatureId);
        // The selected id is the enum name in lower case. View_ImportanceChanged maps "high" and
        // "low" back and treats any other id as Normal.
        View.SetImportanceOptions(new[]
        {
            new EmailComposerChoiceDisplayItem("normal", "Normal"),
            new EmailComposerChoiceDisplayItem("high", "High"),
            new EmailComposerChoiceDisplayItem("low", "Low")
        }, snapshot.Importance.ToString().ToLowerInvariant());
        View.SetSensitivity(snapshot.Sensitivity);
        // These ids must match those in DocumentOutputOptions and in View_DocumentOutputChanged.
        // An unlisted format shows as "none".
        View.SetDocumentOutputOptions(DocumentOutputOptions(_host.Capabilities), snapshot.DocumentPart.OutputFormat switch
        {
            EmailDraftDocumentOutputFormat.Pdf => "pdf",
            EmailDraftDocumentOutputFormat.WordOpenXml => "word",
            EmailDraftDocumentOutputFormat.Markdown => "markdown",
            EmailDraftDocumentOutputFormat.Html => "html",
            EmailDraftDocumentOutputFormat.PlainText => "text",
            _ => "none"
        });
        BodyEditor.SetTwoPartLayout(snapshot.DocumentPart.IsEnabled);
        DocumentEditor.SetTwoPartLayout(snapshot.DocumentPart.IsEnabled);
        View.SetDocumentPart(snapshot.DocumentPart);
        View.SetScheduledTime(snapshot.RequestedSendAt);
        RefreshDeliveryState();
    }

    /// <summary>Email only, and each document output the host's capabilities say it can generate.</summary>
    internal static IEnumerable<EmailComposerChoiceDisplayItem> DocumentOutputOptions(EmailComposerHostCapabilities capabilities) => new[]
    {
        (true, new EmailComposerChoiceDisplayItem("none", "Email only")),
        (capabilities.CanGeneratePdfDocument, new EmailComposerChoiceDisplayItem("pdf", "PDF document")),
        (capabilities.CanGenerateWordDocument, new EmailComposerChoiceDisplayItem("word", "Word document")),
        (capabilities.CanGenerateMarkdownDocument, new EmailComposerChoiceDisplayItem("markdown", "Markdown document")),
        (capabilities.CanGenerateHtmlDocument, new EmailComposerChoiceDisplayItem("html", "HTML document")),
        (capabilities.CanGeneratePlainTextDocument, new EmailComposerChoiceDisplayItem("text", "Text document"))
    }.Where(option => option.Item1).Select(option => option.Item2);

    /// <summary>
    /// In preview the workspace terminal state is not pushed to the view, so scenario overlays from
    /// ApplyScenario remain. Send is enabled only for an active draft that passes validation, and
    /// the first issue's message is shown as the reason.
    /// </summary>
    private void RefreshDeliveryState()
    {
        if (Volatile.Read(ref _disposed) != 0)
        {
            return;
        }
        if (!IsPreview)
        {
            View.SetTerminalState(_workspace.TerminalState);
        }
        var validation = _workspace.ValidateForDelivery();
        View.SetSendEnabled(_workspace.TerminalState == EmailDraftTerminalState.Active && validation.CanDeliver, validation.Issues.FirstOrDefault()?.Message);
        // While edits are pending the status reads "Draft", whatever the persistence state is.
        View.SetStatus(_pendingEdits != EditorChanges.None ? "Draft" : _workspace.PersistenceState switch
        {
            EmailDraftPersistenceState.Saving => "Saving…",
            EmailDraftPersistenceState.Saved => "Saved just now",
            EmailDraftPersistenceState.SaveFailed => "Not saved — retry",
            EmailDraftPersistenceState.Conflict => "Updated elsewhere — review",
            _ => "Draft"
        });
    }

    /// <summary>
    /// Called only in preview, after RefreshView. Each case changes only what the view displays,
    /// never the workspace, and an unlisted scenario leaves the refreshed view as it is.
    /// </summary>
    private void ApplyScenario()
    {
        switch (_scenario)
        {
            case ComposerPreviewScenario.PreparingDraft:
                View.SetBusy(true, "Preparing draft…");
                break;
            case ComposerPreviewScenario.Autosaving:
                View.SetStatus("Saving…", "Preview memory only");
                break;
            case ComposerPreviewScenario.OfflineDraftSafe:
                View.SetStatus("Offline — draft safe", "Nothing will leave this computer");
                break;
            case ComposerPreviewScenario.InvalidRecipient:
                View.SetValidationMessage("Finish Elena’s email address before sending.");
                break;
            case ComposerPreviewScenario.AttachmentStaging:
                View.SetBusy(true, "Preparing attachment…");
                break;
            case ComposerPreviewScenario.AttachmentFailed:
                View.SetStatus("Attachment not added", "The draft itself is safe.", true);
                View.SetValidationMessage("The selected attachment could not be staged.");
                break;
            case ComposerPreviewScenario.SendFailed:
                View.SetStatus("Not sent — retry", "The editable draft is unchanged.", true);
                View.SetValidationMessage("The preview host simulated a delivery failure.");
                break;
            case ComposerPreviewScenario.Sent:
                View.SetTerminalState(EmailDraftTerminalState.Sent, "Sent beautifully. Preview only — nothing was delivered.");
                break;
            case ComposerPreviewScenario.Scheduled:
                View.SetTerminalState(EmailDraftTerminalState.Scheduled, "Scheduled for tomorrow at 9:00 AM. Preview only.");
                break;
            case ComposerPreviewScenario.Discarded:
                View.SetTerminalState(EmailDraftTerminalState.Discarded, "Draft discarded in the preview. Reset to continue.");
                break;
        }
    }

    private void Workspace_Changed(object? sender, EmailDraftWorkspaceChangedEventArgs args)
    {
        // A semantic change rebuilds the whole view. Any other change only updates send
        // availability and the status text.
        Action refresh = args.SemanticChange ? RefreshView : RefreshDeliveryState;
        if (View.Dispatcher.CheckAccess())
        {
            // On the UI thread, the refresh is skipped while PublishPendingEdits is writing. Calls
            // marshalled from other threads run later through BeginInvoke and are not checked
            // against _publishingEdits.
            if (!_publishingEdits)
            {
                refresh();
            }
        }
        else
        {
            View.Dispatcher.BeginInvoke(refresh);
        }
    }

    private void Session_Notice(object? sender, EmailComposerSessionNoticeEventArgs args)
    {
        // Notices may arrive off the UI thread, so the status is raised on the view's dispatcher.
        View.Dispatcher.BeginInvoke(() => PublishStatus(args.Message));
    }

    private void BodyEditor_ContentChanged(object? sender, EventArgs args) => QueueEdits(EditorChanges.Body);
    private void DocumentEditor_ContentChanged(object? sender, EventArgs args) => QueueEdits(EditorChanges.Document);
    private void View_SubjectChanged(object? sender, EmailComposerTextChangedEventArgs args)
    {
        QueueEdits(EditorChanges.Subject);
        // Listeners get the typed subject at once, while the workspace receives it only when the
        // debounced edits are published.
        SubjectChanged?.Invoke(this, args.Value);
    }

    private void View_PlainTextBodyChanged(object? sender, EmailComposerTextChangedEventArgs args) => QueueEdits(EditorChanges.PlainBody);

    /// <summary>
    /// Ignored after disposal or once the draft leaves the Active state. The first edit of a batch
    /// records its time and shows "Draft" at once.
    /// </summary>
    private void QueueEdits(EditorChanges edits)
    {
        if (Volatile.Read(ref _disposed) != 0 || _workspace.TerminalState != EmailDraftTerminalState.Active)
        {
            return;
        }
        if (_pendingEdits == EditorChanges.None)
        {
            _firstPendingEdit = Stopwatch.GetTimestamp();
            View.SetStatus("Draft");
        }
        // Body and PlainBody are exclusive, so the most recent editor becomes the body source at
        // publish. Example: pending Body|Subject followed by PlainBody leaves Subject|PlainBody.
        if (edits is EditorChanges.Body or EditorChanges.PlainBody)
        {
            _pendingEdits &= ~(EditorChanges.Body | EditorChanges.PlainBody);
        }
        _pendingEdits |= edits;
        RestartEditTimer();
    }

    /// <summary>
    /// The quiet time shrinks as the batch nears MaximumEditDelay, never going below 1 ms. Example:
    /// first edit 0.5 s ago gives 1000 ms, clamped to 200. At 1.4 s it gives 100 ms, and past 1.5 s
    /// the remainder is negative, so 1 ms.
    /// </summary>
    private void RestartEditTimer()
    {
        _editTimer.Stop();
        var remainingMaximum = MaximumEditDelay - Stopwatch.GetElapsedTime(_firstPendingEdit);
        _editTimer.Interval = TimeSpan.FromMilliseconds(Math.Clamp(remainingMaximum.TotalMilliseconds, 1, EditQuietTime.TotalMilliseconds));
        _editTimer.Start();
    }

    /// <summary>
    /// async void because it is an event handler, which is why every exception is caught below.
    /// Stopping the timer first makes each tick fire once.
    /// </summary>
    private async void EditorEdits_Tick(object? sender, EventArgs args)
    {
        _editTimer.Stop();
        if (_preparingProjection || _pendingEdits == EditorChanges.None)
        {
            return;
        }

        _preparingProjection = true;
        try
        {
            var readyToPublish = await BodyEditor.PrepareHtmlProjectionAsync();
            // After the await, give up if disposed, if another path already published, or if a new
            // edit re-armed the timer, since that later tick will publish.
            if (Volatile.Read(ref _disposed) != 0 || _pendingEdits == EditorChanges.None || _editTimer.IsEnabled)
            {
                return;
            }

            if (readyToPublish)
            {
                PublishPendingEdits();
            }
            else
            {
                // A projection that is not ready yet is retried through the timer instead of
                // publishing stale HTML.
                RestartEditTimer();
            }
        }
        catch (Exception)
        {
            // Pending flags stay set, so a later tick, save or close still publishes these edits.
            View.SetValidationMessage("The latest edits could not be prepared. Save the draft to try again.");
        }
        finally
        {
            _preparingProjection = false;
        }
    }

    /// <summary>
    /// Returns true when nothing was pending or everything was written. Returns false when the
    /// draft is no longer active, with flags kept, or when the workspace throws ArgumentException,
    /// with flags restored.
    /// </summary>
    private bool PublishPendingEdits()
    {
        _editTimer.Stop();
        var edits = _pendingEdits;
        if (edits == EditorChanges.None)
        {
            return true;
        }
        if (_workspace.TerminalState != EmailDraftTerminalState.Active)
        {
            return false;
        }
        // Flags are cleared before writing and OR'd back on failure, so edits queued during the
        // write are not lost.
        _pendingEdits = EditorChanges.None;
        _publishingEdits = true;
        try
        {
            if (edits.HasFlag(EditorChanges.Subject))
            {
                _workspace.SetSubject(View.Subject, "subject-typing");
            }
            if ((edits & (EditorChanges.Body | EditorChanges.PlainBody)) != 0)
            {
                // In Text mode the plain-text box is authoritative and is also pushed into the
                // body editor as its projection. Otherwise the visual editor's text becomes the
                // plain body. The current signature id is kept.
                var plainText = edits.HasFlag(EditorChanges.PlainBody) ? View.PlainTextBody : null;
                if (plainText is not null)
                {
                    BodyEditor.SetPlainTextProjection(plainText);
                }
                var signatureId = _workspace.CreateSnapshot().SignatureId;
                _workspace.SetBodiesAndSignature(BodyEditor.HtmlSource, plainText ?? BodyEditor.VisualText, signatureId, plainText is null ? "email-body-typing" : "plain-body-typing");
                BodyEditor.UpdatePlaceholder();
            }
            if (edits.HasFlag(EditorChanges.Document))
            {
                var document = DocumentEditor.CreateDocument();
                _workspace.SetDocumentContent(document, "document-body-typing");
                // Recording the fingerprint stops the next RefreshView from reloading the document
                // that was just written.
                _displayedDocumentFingerprint = document.Fingerprint;
                // Set directly because Workspace_Changed skipped its refresh while
                // _publishingEdits was true.
                View.SetDocumentPart(_workspace.CreateSnapshot().DocumentPart);
            }
            View.SetValidationMessage(null);
        }
        catch (ArgumentException exception)
        {
            // Earlier parts, such as the subject, may already be in the workspace. All flags come
            // back, so every part is written again next time.
            _pendingEdits |= edits;
            View.SetValidationMessage(exception.Message);
            return false;
        }
        finally
        {
            _publishingEdits = false;
        }
        // One delivery-state refresh covers all the change events suppressed during publishing.
        RefreshDeliveryState();
        return true;
    }

    private void View_RecipientEntryCommitted(object? sender, EmailComposerRecipientEntryEventArgs args)
    {
        try
        {
            // The raw entry text goes to the workspace unparsed. CreateRecipientDisplay later
            // splits it for display.
            _workspace.AddRecipient(EmailRecipientToken.CreateRaw(args.Lane, args.Value), "recipient-add");
            View.SetValidationMessage(null);
        }
        catch (ArgumentException exception)
        {
            // A rejected entry is reported in the view, and no recipient is added.
            View.SetValidationMessage(exception.Message);
        }
    }

    private void View_RecipientRemoved(object? sender, EmailComposerRecipientRemovedEventArgs args)
    {
        _workspace.RemoveRecipient(args.TokenId, "recipient-remove");
    }

    /// <summary>
    /// Observe turns a fault from the async change into a status message.
    /// </summary>
    private void View_IdentityChanged(object? sender, EmailComposerSelectionChangedEventArgs args) => Observe(ChangeIdentityAsync(args.Id));

    private async Task ChangeIdentityAsync(string? identityId)
    {
        // The sender is set before signatures are fetched, and a null identity clears the
        // signature list without calling the session.
        _workspace.SetSenderIdentity(identityId, "sender-identity");
        _signatures = identityId is null ? [] : await _session.GetSignaturesAsync(identityId);
        RefreshView();
    }

    private void View_SignatureChanged(object? sender, EmailComposerSelectionChangedEventArgs args)
    {
        _workspace.SetSignature(args.Id, "signature");
    }

    private void View_ImportanceChanged(object? sender, EmailComposerSelectionChangedEventArgs args)
    {
        // Any id other than "high" or "low" becomes Normal.
        _workspace.SetImportance(args.Id switch { "high" => EmailDraftImportance.High, "low" => EmailDraftImportance.Low, _ => EmailDraftImportance.Normal }, "importance");
    }

    private void View_SensitivityChanged(object? sender, EmailComposerSelectionChangedEventArgs args)
    {
        // Any id not listed becomes Normal.
        _workspace.SetSensitivity(args.Id switch
        {
            "personal" => EmailDraftSensitivity.Personal,
            "private" => EmailDraftSensitivity.Private,
            "confidential" => EmailDraftSensitivity.Confidential,
            _ => EmailDraftSensitivity.Normal
        }, "sensitivity");
    }

    private void View_DocumentOutputChanged(object? sender, EmailComposerSelectionChangedEventArgs args)
    {
        // An unrecognised id, including "none", becomes None.
        _workspace.SetDocumentOutput(args.Id switch
        {
            "pdf" => EmailDraftDocumentOutputFormat.Pdf,
            "word" => EmailDraftDocumentOutputFormat.WordOpenXml,
            "markdown" => EmailDraftDocumentOutputFormat.Markdown,
            "html" => EmailDraftDocumentOutputFormat.Html,
            "text" => EmailDraftDocumentOutputFormat.PlainText,
            _ => EmailDraftDocumentOutputFormat.None
        }, "document-output");
    }

    private void View_DocumentFileNameChanged(object? sender, EmailComposerTextChangedEventArgs args)
    {
        _workspace.SetDocumentBaseName(args.Value, "document-file-name");
    }

    private void View_BodyModeChanged(object? sender, EmailComposerBodyModeChangedEventArgs args)
    {
        // Publishing first saves the outgoing editor's text. Only when that succeeds, and no
        // PlainBody flag remains, is the plain-text box loaded from the workspace for Text mode.
        PublishPendingEdits();
        if (args.Mode == EmailComposerBodyMode.Text && !_pendingEdits.HasFlag(EditorChanges.PlainBody))
        {
            View.SetPlainTextBody(_workspace.CreateSnapshot().PlainTextBody);
        }
        BodyEditor.SetMode(args.Mode);
    }

    private void View_FormattingRequested(object? sender, EmailComposerFormattingEventArgs args)
    {
        if (args.Target == EmailComposerFormattingTarget.GeneratedDocument)
        {
            DocumentEditor.ApplyFormatting(args.Command, args.Value);
        }
        else
        {
            BodyEditor.ApplyFormatting(args.Command, args.Value);
        }
    }

    /// <summary>
    /// Each async handler runs through Observe, so a fault becomes a status message instead of an
    /// unobserved task exception.
    /// </summary>
    private void View_SaveDraftRequested(object? sender, EventArgs args) => Observe(SaveAsync());
    private void View_SendRequested(object? sender, EventArgs args) => Observe(SendAsync());
    private void View_ScheduleRequested(object? sender, EmailComposerScheduleRequestedEventArgs args) => Observe(ScheduleAsync(args.ScheduledAt));
    private void View_DiscardRequested(object? sender, EventArgs args) => Observe(DiscardAsync());
    private void View_PopOutRequested(object? sender, EventArgs args) => PublishStatus("This composer is already open in its own window.");
    private void View_AddAttachmentRequested(object? sender, EventArgs args) => Observe(AddAttachmentAsync(false));
    private void View_AddInlineImageRequested(object? sender, EventArgs args) => Observe(AddAttachmentAsync(true));
    private void View_RemoveAttachmentRequested(object? sender, EmailComposerAttachmentEventArgs args)
    {
        // The generated-document row is not a session attachment, so removing it hides the
        // document output and opening it focuses the document editor.
        Observe(args.AttachmentId == GeneratedDocumentPreviewId
            ? HideGeneratedDocumentAsync()
            : RemoveAttachmentAsync(args.AttachmentId));
    }
    private void View_OpenAttachmentRequested(object? sender, EmailComposerAttachmentEventArgs args)
    {
        Observe(args.AttachmentId == GeneratedDocumentPreviewId
            ? FocusGeneratedDocumentAsync()
            : OpenAttachmentAsync(args.AttachmentId));
    }
    private void View_FindRequested(object? sender, EventArgs args) => FindRequested?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// A publish failure returns silently, because PublishPendingEdits already showed the reason.
    /// Notes are saved only after the session flush succeeds, and the finally block clears busy and
    /// refreshes in every case.
    /// </summary>
    private async Task SaveAsync()
    {
        View.SetBusy(true, "Saving…");
        try
        {
            await BodyEditor.PrepareHtmlProjectionAsync();
            if (!PublishPendingEdits())
            {
                return;
            }
            await _session.FlushAsync();
            if (SaveReferenceNotesBeforeAction is { } saveNotes && !await saveNotes())
            {
                PublishStatus("Draft saved. Private notes need attention.");
                return;
            }
            PublishStatus(IsPreview ? "Saved in preview memory. Nothing was written to disk." : "Draft saved.");
        }
        finally
        {
            View.SetBusy(false);
            RefreshView();
        }
    }

    /// <summary>
    /// Send uses its own busy text, schedule uses the default, and only discard sets discardNotes.
    /// </summary>
    private async Task SendAsync() => await RunTerminalAsync(() => _session.SendAsync(), "Saving to Outbox…");
    private async Task ScheduleAsync(DateTimeOffset sendAt) => await RunTerminalAsync(() => _session.ScheduleAsync(sendAt));
    private async Task DiscardAsync() => await RunTerminalAsync(() => _session.DiscardAsync(), discardNotes: true);

    /// <summary>
    /// Runs a send, schedule or discard with the view busy and TerminalBusyChanged paired around
    /// the action. The finally block always clears busy and refreshes, and MessageSent is raised
    /// only after a completed send or queue.
    /// </summary>
    private async Task RunTerminalAsync(Func<Task<EmailComposerActionResult>> action, string busyStatus = "Completing action…", bool discardNotes = false)
    {
        View.SetValidationMessage(null);
        View.SetBusy(true, IsPreview ? "Previewing action…" : busyStatus);
        TerminalBusyChanged?.Invoke(true);
        EmailComposerActionResult result;
        try
        {
            // Discard skips publishing. The timer is stopped so no debounced publish runs during
            // the discard, and notes are quiesced first.
            if (discardNotes)
            {
                _editTimer.Stop();
                if (QuiesceReferenceNotesForDiscard is { } quiesceNotes)
                {
                    await quiesceNotes();
                }
            }
            else
            {
                await BodyEditor.PrepareHtmlProjectionAsync();
                if (!PublishPendingEdits())
                {
                    // Returning here leaves result unassigned, but the code after the finally
                    // block is skipped along with it.
                    return;
                }
                if (SaveReferenceNotesBeforeAction is { } saveNotes)
                {
                    await saveNotes();
                }
            }
            result = await action();
            // A successful discard drops unpublished edits. A failed one re-arms the timer that
            // was stopped above, so pending edits are still published.
            if (discardNotes && result.Succeeded)
            {
                _pendingEdits = EditorChanges.None;
            }
            else if (discardNotes && _pendingEdits != EditorChanges.None)
            {
                RestartEditTimer();
            }
            PublishStatus(result.Message ?? "Preview action complete.");
            if (!result.Succeeded)
            {
                View.SetValidationMessage(result.Message);
            }
        }
        finally
        {
            View.SetBusy(false);
            TerminalBusyChanged?.Invoke(false);
            RefreshView();
        }
        // Only outside preview, while not disposed, and for a completed receipt ending in Sent or
        // Queued. The message falls back from the receipt to the result to a fixed text.
        if (!IsPreview && Volatile.Read(ref _disposed) == 0 && result.TerminalReceipt is { Completion: EmailComposerOperationCompletion.Completed } receipt
            && receipt.TerminalState is EmailDraftTerminalState.Sent or EmailDraftTerminalState.Queued)
        {
            MessageSent?.Invoke(this, receipt.Message ?? result.Message ?? "Message sent.");
        }
    }

    private async Task AddAttachmentAsync(bool inline)
    {
        // true requests inline images and false ordinary attachments. The session's result message
        // becomes the status.
        var result = await _session.AddAttachmentsAsync(inline);
        PublishStatus(result.Message ?? "Attachment preview complete.");
    }

    private async Task RemoveAttachmentAsync(string? attachmentId)
    {
        var result = await _session.RemoveAttachmentAsync(attachmentId!);
        PublishStatus(result.Message ?? "Attachment preview complete.");
    }

    private Task HideGeneratedDocumentAsync()
    {
        // Only the output format changes. The document content in the workspace is not cleared
        // here.
        _workspace.SetDocumentOutput(EmailDraftDocumentOutputFormat.None, "document-output");
        PublishStatus("Generated document hidden. Its draft content is preserved.");
        return Task.CompletedTask;
    }

    private Task FocusGeneratedDocumentAsync()
    {
        DocumentEditor.FocusEditor();
        PublishStatus("Generated document editor focused.");
        return Task.CompletedTask;
    }

    private async Task OpenAttachmentAsync(string? attachmentId)
    {
        var result = await _session.OpenAttachmentAsync(attachmentId!, EmailAttachmentOpenDisposition.Automatic);
        PublishStatus(result.Message ?? "Attachment preview complete.");
    }

    private void Observe(Task task)
    {
        // The continuation runs only on fault, on the thread pool, and marshals the base
        // exception's message to the UI thread.
        _ = task.ContinueWith(completed => View.Dispatcher.BeginInvoke(() => PublishStatus(completed.Exception?.GetBaseException().Message ?? "Preview action failed.")), CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.Default);
    }

    /// <summary>
    /// Null messages are passed through to listeners unchanged.
    /// </summary>
    private void PublishStatus(string? message) => StatusChanged?.Invoke(this, message!);

    private static EmailComposerRecipientDisplayItem CreateRecipientDisplay(EmailRecipientToken recipient)
    {
        // The display name is the trimmed text before the last '<', and the address is the text
        // between the last '<' and the last '>'. A '<' at index 0 gives an empty name. With no '>'
        // after the '<', the whole source is the address.
        var source = recipient.CanonicalAddress ?? recipient.RawText;
        var angleStart = source.LastIndexOf('<');
        var angleEnd = source.LastIndexOf('>');
        var name = angleStart > 0 ? source[..angleStart].Trim() : string.Empty;
        var address = angleStart >= 0 && angleEnd > angleStart ? source[(angleStart + 1)..angleEnd] : source;
        // Valid needs an '@' that is not the last character, so "x@" is flagged for completion and
        // text without '@' is flagged too.
        var valid = address.Contains('@') && !address.EndsWith('@');
        return new EmailComposerRecipientDisplayItem(
            recipient.TokenId,
            name,
            address,
            string.IsNullOrEmpty(name) ? address : $"{name}, {address}",
            valid,
            valid ? null : "Finish this recipient before delivery");
    }

    /// <summary>
    /// Binary units with culture-dependent formatting. Example: 1023 gives "1,023 B", 1536 gives
    /// "1.5 KB" and 3145728 gives "3.0 MB" in an English culture.
    /// </summary>
    private static string FormatBytes(long bytes) => bytes switch
    {
        < 1024 => $"{bytes:N0} B",
        < 1024 * 1024 => $"{bytes / 1024d:N1} KB",
        _ => $"{bytes / (1024d * 1024):N1} MB"
    };

    /// <summary>
    /// Types not listed are shown as their raw content type.
    /// </summary>
    private static string GetContentTypeLabel(string contentType) => contentType switch
    {
        "application/pdf" => "PDF document",
        "image/png" => "PNG image",
        "application/vnd.openxmlformats-officedocument.wordprocessingml.document" => "Word document",
        _ => contentType
    };
    /// <summary>
    /// Quiet period after the latest edit before publishing.
    /// </summary>
    private static readonly TimeSpan EditQuietTime = TimeSpan.FromMilliseconds(200);
    /// <summary>
    /// Upper bound from the first edit of a batch to its publish, even while typing continues.
    /// </summary>
    private static readonly TimeSpan MaximumEditDelay = TimeSpan.FromSeconds(1.5);
    /// <summary>
    /// Parts combine as bits, but QueueEdits never keeps Body and PlainBody set together.
    /// </summary>
    [Flags]
    private enum EditorChanges
    {
        None = 0,
        Body = 1,
        PlainBody = 2,
        Document = 4,
        Subject = 8
    }
}
