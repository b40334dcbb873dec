/*
 * Wraps a host-supplied body editor and document editor with header fields, option boxes,
 * recipient token lanes, attachments and action buttons, and turns user input into events that
 * carry text, ids, lanes or commands. The owner pushes values in through the Set* methods. The
 * methods that write to inputs with change handlers wrap those writes in Update, which raises
 * _updating so the handlers stay silent. Enabling of the action buttons is recomputed in one
 * place, UpdateActions, from the _active, _busy and _sendEnabled flags. Recipient lanes remember
 * the last items they were given, so a click on a token's remove button can be traced back to its
 * lane.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Ixberex.Editor.Email.Composer;

/// <summary>
/// The composer's fields, options, attachments and actions around a host-supplied body editor and
/// document editor. The view holds no draft state: its owner fills it through the Set* methods and
/// turns its events into workspace and session calls.
/// </summary>
internal sealed partial class EmailComposerView : UserControl, IAsyncDisposable
{
    /// <summary>
    /// Called by FocusActiveFormattingEditor to put focus inside the hosted body or document
    /// editor, whose inner controls this view does not reach.
    /// </summary>
    private readonly Action _focusBody;
    private readonly Action _focusDocument;
    /// <summary>
    /// Last items passed to SetRecipients for each lane; RemoveRecipient_Click searches it to learn
    /// which lane a token id belongs to. A lane that was never set has no entry here.
    /// </summary>
    private readonly Dictionary<EmailRecipientField, IReadOnlyList<EmailComposerRecipientDisplayItem>> _recipients = [];
    /// <summary>
    /// True while the view itself writes into a control; the change handlers check it so the
    /// owner's own values do not come back as user edits.
    /// </summary>
    private bool _updating;
    /// <summary>
    /// These three flags are combined only in UpdateActions; _sendEnabled and _active start true,
    /// so all actions are enabled until the owner says otherwise.
    /// </summary>
    private bool _busy;
    private bool _sendEnabled = true;
    private bool _active = true;

    public EmailComposerView(
        FrameworkElement body,
        FrameworkElement document,
        FrameworkElement? leadingAccessory,
        FrameworkElement? trailingAccessory,
        Action focusBody,
        Action focusDocument)
    {
        ArgumentNullException.ThrowIfNull(body);
        ArgumentNullException.ThrowIfNull(document);
        _focusBody = focusBody ?? throw new ArgumentNullException(nameof(focusBody));
        _focusDocument = focusDocument ?? throw new ArgumentNullException(nameof(focusDocument));
        // Creates the named elements from the XAML, so it must run before any host or box below is
        // touched.
        InitializeComponent();
        BodyHost.Content = body;
        DocumentHost.Content = document;
        LeadingAccessoryHost.Content = leadingAccessory;
        TrailingAccessoryHost.Content = trailingAccessory;
        // Raised so the initial selections below produce no BodyModeChanged or SensitivityChanged
        // events; the body-mode handler still runs and swaps editor visibility.
        _updating = true;
        // SelectedIndex is cast to and from EmailComposerBodyMode, so the order of the items in
        // BodyModeBox must match the enum's values.
        BodyModeBox.SelectedIndex = (int)EmailComposerBodyMode.Visual;
        // These ids are lowercase enum names because SetSensitivity selects by
        // sensitivity.ToString().ToLowerInvariant(); for example, Confidential selects
        // "confidential".
        SensitivityBox.ItemsSource = new[]
        {
            new EmailComposerChoiceDisplayItem("normal", "Normal"),
            new EmailComposerChoiceDisplayItem("personal", "Personal"),
            new EmailComposerChoiceDisplayItem("private", "Private"),
            new EmailComposerChoiceDisplayItem("confidential", "Confidential")
        };
        SensitivityBox.SelectedValue = "normal";
        _updating = false;
        // Called after _updating is cleared; it only writes the schedule box and so needs no
        // suppression.
        SetScheduledTime(null);
    }

    public event EventHandler<EmailComposerTextChangedEventArgs>? SubjectChanged;
    public event EventHandler<EmailComposerTextChangedEventArgs>? PlainTextBodyChanged;
    public event EventHandler<EmailComposerRecipientEntryEventArgs>? RecipientEntryCommitted;
    public event EventHandler<EmailComposerRecipientRemovedEventArgs>? RecipientRemoved;
    public event EventHandler<EmailComposerSelectionChangedEventArgs>? IdentityChanged;
    public event EventHandler<EmailComposerSelectionChangedEventArgs>? SignatureChanged;
    public event EventHandler<EmailComposerSelectionChangedEventArgs>? ImportanceChanged;
    public event EventHandler<EmailComposerSelectionChangedEventArgs>? SensitivityChanged;
    public event EventHandler<EmailComposerSelectionChangedEventArgs>? DocumentOutputChanged;
    public event EventHandler<EmailComposerTextChangedEventArgs>? DocumentFileNameChanged;
    public event EventHandler<EmailComposerBodyModeChangedEventArgs>? BodyModeChanged;
    public event EventHandler<EmailComposerFormattingEventArgs>? FormattingRequested;
    public event EventHandler? SaveDraftRequested;
    public event EventHandler? SendRequested;
    public event EventHandler<EmailComposerScheduleRequestedEventArgs>? ScheduleRequested;
    public event EventHandler? DiscardRequested;
    public event EventHandler? PopOutRequested;
    public event EventHandler? AddAttachmentRequested;
    public event EventHandler? AddInlineImageRequested;
    public event EventHandler<EmailComposerAttachmentEventArgs>? RemoveAttachmentRequested;
    public event EventHandler<EmailComposerAttachmentEventArgs>? OpenAttachmentRequested;
    public event EventHandler? FindRequested;

    public string Subject => SubjectTextBox.Text;

    public string PlainTextBody => PlainTextBodyEditor.Text;

    /// <summary>
    /// Changed only in BodyMode_SelectionChanged, from BodyModeBox's index.
    /// </summary>
    public EmailComposerBodyMode BodyMode { get; private set; } = EmailComposerBodyMode.Visual;

    /// <summary>
    /// Decides which editor FormattingRequested names and which one FocusActiveFormattingEditor
    /// focuses. It is changed by keyboard focus entering either host, by SetActiveFormattingTarget,
    /// and by SetDocumentPart when the document part is turned off.
    /// </summary>
    public EmailComposerFormattingTarget ActiveFormattingTarget { get; private set; } = EmailComposerFormattingTarget.EmailNote;

    /// <summary>
    /// Inside Update, so Subject_TextChanged raises no SubjectChanged for the owner's own value.
    /// </summary>
    public void SetSubject(string subject) => Update(() => SubjectTextBox.Text = subject);

    public void SetPlainTextBody(string plainTextBody) => Update(() => PlainTextBodyEditor.Text = plainTextBody);

    public void SetIdentities(IEnumerable<EmailComposerIdentityDisplayItem> identities, string? selectedId)
        => Update(() =>
        {
            // ToArray takes a snapshot, so the box shows the items as they were at this call and a
            // lazy sequence is enumerated only once.
            IdentityBox.ItemsSource = identities.ToArray();
            IdentityBox.SelectedValue = selectedId;
        });

    public void SetRecipients(EmailRecipientField lane, IEnumerable<EmailComposerRecipientDisplayItem> recipients)
    {
        var items = recipients.ToArray();
        // Stored before binding so a remove click on any token now shown can find this lane; any
        // field other than Cc, Bcc and ReplyTo goes to the To tokens.
        _recipients[lane] = items;
        (lane switch
        {
            EmailRecipientField.Cc => CcTokens,
            EmailRecipientField.Bcc => BccTokens,
            EmailRecipientField.ReplyTo => ReplyToTokens,
            _ => ToTokens
        }).ItemsSource = items;
    }

    public void SetAttachments(IEnumerable<EmailComposerAttachmentDisplayItem> attachments)
        => AttachmentList.ItemsSource = attachments.ToArray();

    public void SetSignatures(IEnumerable<EmailComposerChoiceDisplayItem> signatures, string? selectedId)
        => SetChoices(SignatureBox, signatures, selectedId ?? string.Empty);

    public void SetImportanceOptions(IEnumerable<EmailComposerChoiceDisplayItem> options, string selectedId)
        => SetChoices(ImportanceBox, options, selectedId);

    public void SetSensitivity(EmailDraftSensitivity sensitivity)
        => Update(() => SensitivityBox.SelectedValue = sensitivity.ToString().ToLowerInvariant());

    public void SetDocumentOutputOptions(IEnumerable<EmailComposerChoiceDisplayItem> options, string selectedId)
        => SetChoices(DocumentOutputBox, options, selectedId);

    public void SetDocumentPart(EmailDraftDocumentPart documentPart)
    {
        ArgumentNullException.ThrowIfNull(documentPart);
        // Collapsing the host alone would leave its star-sized row taking space; a zero row height
        // hands that space to the other rows.
        DocumentHost.Visibility = documentPart.IsEnabled ? Visibility.Visible : Visibility.Collapsed;
        DocumentRow.Height = documentPart.IsEnabled ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
        DocumentFileNameTextBox.IsEnabled = documentPart.IsEnabled;
        // The name being typed is left alone; it is handed on when the box loses focus.
        if (!DocumentFileNameTextBox.IsKeyboardFocusWithin)
            DocumentFileNameTextBox.Text = documentPart.AttachmentBaseName;
        // A null generated name blanks the label rather than leaving the previous file's name.
        DocumentFileText.Text = documentPart.GeneratedFileName ?? string.Empty;
        // Without this, formatting commands and FocusActiveFormattingEditor would keep aiming at
        // the document editor after it has been hidden.
        if (!documentPart.IsEnabled && ActiveFormattingTarget == EmailComposerFormattingTarget.GeneratedDocument)
            ActiveFormattingTarget = EmailComposerFormattingTarget.EmailNote;
    }

    /// <summary>Shows the requested delivery time, or tomorrow at 9:00 as the suggestion.</summary>
    public void SetScheduledTime(DateTimeOffset? scheduledAt)
    {
        // For null, DateTime.Today has local kind, so the offset is the local one; called at 17:30
        // on any day, this shows the next day at 09:00. The "g" format has no seconds, so a time
        // passed in loses them once Schedule_Click parses the box back.
        var shown = scheduledAt?.ToLocalTime() ?? new DateTimeOffset(DateTime.Today.AddDays(1).AddHours(9));
        ScheduleTextBox.Text = shown.ToString("g", CultureInfo.CurrentCulture);
    }

    public void SetTerminalState(EmailDraftTerminalState state, string? message = null)
    {
        _active = state == EmailDraftTerminalState.Active;
        // The conditional binds loosest, so an Active state clears the text and ignores the
        // message; otherwise the message wins, and any state not listed shows its name followed by
        // a full stop.
        TerminalText.Text = _active ? string.Empty : message ?? state switch
        {
            EmailDraftTerminalState.Sending => "Sending…",
            EmailDraftTerminalState.Scheduling => "Scheduling…",
            EmailDraftTerminalState.Discarding => "Discarding…",
            EmailDraftTerminalState.Queued => "Queued in Outbox.",
            _ => $"{state}."
        };
        TerminalText.Visibility = _active ? Visibility.Collapsed : Visibility.Visible;
        // Disabling the editor area covers the fields and hosted editors; UpdateActions then turns
        // off the action buttons through _active.
        EditorArea.IsEnabled = _active;
        UpdateActions();
    }

    public void SetSendEnabled(bool enabled, string? reason = null)
    {
        _sendEnabled = enabled;
        // The reason is shown on both Send and Schedule only while they are disabled, and cleared
        // when they are enabled again.
        SendButton.ToolTip = ScheduleButton.ToolTip = enabled ? null : reason;
        UpdateActions();
    }

    public void SetStatus(string status, string? detail = null, bool isError = false)
    {
        StatusText.Text = status;
        StatusText.FontWeight = isError ? FontWeights.SemiBold : FontWeights.Normal;
        StatusDetailText.Text = detail ?? string.Empty;
    }

    public void SetBusy(bool busy, string? message = null)
    {
        _busy = busy;
        // The busy text appears only while busy and only for a non-empty message; a busy state
        // with no message still disables actions through UpdateActions.
        BusyText.Text = busy ? message ?? string.Empty : string.Empty;
        BusyText.Visibility = busy && !string.IsNullOrEmpty(message) ? Visibility.Visible : Visibility.Collapsed;
        UpdateActions();
    }

    public void SetValidationMessage(string? message)
    {
        ValidationText.Text = message ?? string.Empty;
        // A whitespace-only message is stored but hidden.
        ValidationText.Visibility = string.IsNullOrWhiteSpace(message) ? Visibility.Collapsed : Visibility.Visible;
    }

    public void SetPopOutAvailable(bool available)
        => PopOutButton.Visibility = available ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Holds until keyboard focus next enters one of the two hosts, which overwrites it.
    /// </summary>
    public void SetActiveFormattingTarget(EmailComposerFormattingTarget target) => ActiveFormattingTarget = target;

    public void FocusSubject() => SubjectTextBox.Focus();

    public void FocusActiveFormattingEditor()
    {
        // The document target wins whatever the body mode; otherwise Text mode focuses the
        // plain-text editor and the other modes call the host's body callback.
        if (ActiveFormattingTarget == EmailComposerFormattingTarget.GeneratedDocument) _focusDocument();
        else if (BodyMode == EmailComposerBodyMode.Text) PlainTextBodyEditor.Focus();
        else _focusBody();
    }

    /// <summary>Selects the next match after the selection, wrapping to the start once.</summary>
    public bool FindNextPlainText(string query)
    {
        if (string.IsNullOrWhiteSpace(query)) return false;
        var text = PlainTextBodyEditor.Text;
        // The search starts at the end of the current selection, so repeated calls step forward.
        // For example, with text "ab ab", query "ab" and "ab" at 0 selected, from is 2 and the
        // match at 3 is selected. The next call starts at 5, finds nothing and wraps to 0.
        var from = PlainTextBodyEditor.SelectionStart + PlainTextBodyEditor.SelectionLength;
        var index = text.IndexOf(query, from, StringComparison.CurrentCultureIgnoreCase);
        // The wrap search starts from the beginning, so a lone match is found and selected again.
        if (index < 0) index = text.IndexOf(query, StringComparison.CurrentCultureIgnoreCase);
        // No match leaves the selection and focus where they were.
        if (index < 0) return false;
        PlainTextBodyEditor.Focus();
        PlainTextBodyEditor.Select(index, query.Length);
        return true;
    }

    public ValueTask DisposeAsync()
    {
        // The hosted editors belong to the owner; releasing them lets it reuse or drop them.
        BodyHost.Content = null;
        DocumentHost.Content = null;
        LeadingAccessoryHost.Content = null;
        TrailingAccessoryHost.Content = null;
        return ValueTask.CompletedTask;
    }

    private void Update(Action change)
    {
        _updating = true;
        // The finally clears the flag even when the change throws, so later user edits still raise
        // their events. Calls must not be nested, because an inner call would clear the flag for
        // the rest of the outer one.
        try { change(); }
        finally { _updating = false; }
    }

    private void SetChoices(ComboBox box, IEnumerable<EmailComposerChoiceDisplayItem> choices, string selectedId)
        => Update(() =>
        {
            box.ItemsSource = choices.ToArray();
            box.SelectedValue = selectedId;
        });

    private void UpdateActions()
    {
        // Send and Schedule need all three flags, while Save, Discard, Attach and Inline image
        // ignore _sendEnabled, so a draft that cannot be sent can still be saved or discarded.
        SendButton.IsEnabled = ScheduleButton.IsEnabled = _active && !_busy && _sendEnabled;
        SaveButton.IsEnabled = DiscardButton.IsEnabled = AttachButton.IsEnabled = InlineImageButton.IsEnabled = _active && !_busy;
    }

    private EmailRecipientField LaneOf(object textBox)
        => textBox == CcEntryTextBox ? EmailRecipientField.Cc
            : textBox == BccEntryTextBox ? EmailRecipientField.Bcc
            : textBox == ReplyToEntryTextBox ? EmailRecipientField.ReplyTo
            : EmailRecipientField.To;

    private void CommitRecipientEntry(TextBox entry)
    {
        var value = entry.Text.Trim();
        // A blank or whitespace-only entry raises nothing and is left in the box.
        if (value.Length == 0) return;
        // Cleared before the event, so the focus loss that follows Enter finds an empty box and
        // does not commit the same address twice.
        entry.Clear();
        RecipientEntryCommitted?.Invoke(this, new EmailComposerRecipientEntryEventArgs(LaneOf(entry), value));
    }

    private void RecipientEntry_KeyDown(object sender, KeyEventArgs args)
    {
        if (args.Key != Key.Enter) return;
        // Marked handled so the Enter key travels no further once it has committed the entry.
        args.Handled = true;
        CommitRecipientEntry((TextBox)sender);
    }

    private void RecipientEntry_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs args)
        => CommitRecipientEntry((TextBox)sender);

    private void RemoveRecipient_Click(object sender, RoutedEventArgs args)
    {
        // The remove button's Tag carries the token id; a button without a string tag is ignored.
        if (((FrameworkElement)sender).Tag is not string tokenId) return;
        foreach (var (lane, items) in _recipients)
        {
            // Only the first lane holding the id raises an event; an id found in no lane raises
            // nothing.
            if (items.Any(item => item.TokenId == tokenId))
            {
                RecipientRemoved?.Invoke(this, new EmailComposerRecipientRemovedEventArgs(lane, tokenId));
                return;
            }
        }
    }

    private void Subject_TextChanged(object sender, TextChangedEventArgs args)
    {
        // Raised on each user keystroke with the whole current text.
        if (!_updating) SubjectChanged?.Invoke(this, new EmailComposerTextChangedEventArgs(SubjectTextBox.Text));
    }

    private void PlainTextBody_TextChanged(object sender, TextChangedEventArgs args)
    {
        if (!_updating) PlainTextBodyChanged?.Invoke(this, new EmailComposerTextChangedEventArgs(PlainTextBodyEditor.Text));
    }

    private void RaiseSelection(ComboBox box, EventHandler<EmailComposerSelectionChangedEventArgs>? handler)
    {
        // A cleared selection gives a null SelectedValue, so it raises nothing.
        if (!_updating && box.SelectedValue is string id)
            handler?.Invoke(this, new EmailComposerSelectionChangedEventArgs(id));
    }

    private void Identity_SelectionChanged(object sender, SelectionChangedEventArgs args) => RaiseSelection(IdentityBox, IdentityChanged);
    private void Signature_SelectionChanged(object sender, SelectionChangedEventArgs args) => RaiseSelection(SignatureBox, SignatureChanged);
    private void Importance_SelectionChanged(object sender, SelectionChangedEventArgs args) => RaiseSelection(ImportanceBox, ImportanceChanged);
    private void Sensitivity_SelectionChanged(object sender, SelectionChangedEventArgs args) => RaiseSelection(SensitivityBox, SensitivityChanged);
    private void DocumentOutput_SelectionChanged(object sender, SelectionChangedEventArgs args) => RaiseSelection(DocumentOutputBox, DocumentOutputChanged);

    private void CommitDocumentFileName()
    {
        // Enter and then leaving the box raises this twice with the same text, because this box
        // keeps its text, unlike the recipient entries.
        if (!_updating) DocumentFileNameChanged?.Invoke(this, new EmailComposerTextChangedEventArgs(DocumentFileNameTextBox.Text));
    }

    private void DocumentFileName_KeyDown(object sender, KeyEventArgs args)
    {
        if (args.Key != Key.Enter) return;
        args.Handled = true;
        CommitDocumentFileName();
    }

    private void DocumentFileName_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs args) => CommitDocumentFileName();

    private void BodyMode_SelectionChanged(object sender, SelectionChangedEventArgs args)
    {
        // An index of -1, meaning no selection, keeps the previous mode and editor visibility.
        if (BodyModeBox.SelectedIndex < 0) return;
        BodyMode = (EmailComposerBodyMode)BodyModeBox.SelectedIndex;
        var plain = BodyMode == EmailComposerBodyMode.Text;
        // The visibility swap runs even during updates, so the constructor's initial selection
        // shows the matching editor; only the event below is suppressed.
        PlainTextBodyEditor.Visibility = plain ? Visibility.Visible : Visibility.Collapsed;
        BodyHost.Visibility = plain ? Visibility.Collapsed : Visibility.Visible;
        if (!_updating) BodyModeChanged?.Invoke(this, new EmailComposerBodyModeChangedEventArgs(BodyMode));
    }

    private void Formatting_Click(object sender, RoutedEventArgs args)
    {
        // Each formatting button's Tag is an enum member name; Enum.Parse here is case-sensitive
        // and throws for a tag that names no member.
        var command = Enum.Parse<EmailComposerFormattingCommand>((string)((FrameworkElement)sender).Tag);
        // Only the Link command carries a value, the trimmed text of the link address box; every
        // other command sends null.
        var value = command == EmailComposerFormattingCommand.Link ? LinkAddressTextBox.Text.Trim() : null;
        FormattingRequested?.Invoke(this, new EmailComposerFormattingEventArgs(command, ActiveFormattingTarget, value));
    }

    private void BodyHost_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs args)
        => ActiveFormattingTarget = EmailComposerFormattingTarget.EmailNote;

    private void DocumentHost_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs args)
        => ActiveFormattingTarget = EmailComposerFormattingTarget.GeneratedDocument;

    private void Send_Click(object sender, RoutedEventArgs args) => SendRequested?.Invoke(this, EventArgs.Empty);

    private void Schedule_Click(object sender, RoutedEventArgs args)
    {
        // Parsed with the same culture that SetScheduledTime formats with; AssumeLocal reads text
        // with no offset as local time.
        if (DateTimeOffset.TryParse(ScheduleTextBox.Text, CultureInfo.CurrentCulture, DateTimeStyles.AssumeLocal, out var scheduledAt))
            ScheduleRequested?.Invoke(this, new EmailComposerScheduleRequestedEventArgs(scheduledAt));
        else
            SetValidationMessage("Enter a date and time for the scheduled delivery.");
    }

    private void Save_Click(object sender, RoutedEventArgs args) => SaveDraftRequested?.Invoke(this, EventArgs.Empty);
    private void Discard_Click(object sender, RoutedEventArgs args) => DiscardRequested?.Invoke(this, EventArgs.Empty);
    private void PopOut_Click(object sender, RoutedEventArgs args) => PopOutRequested?.Invoke(this, EventArgs.Empty);
    private void Attach_Click(object sender, RoutedEventArgs args) => AddAttachmentRequested?.Invoke(this, EventArgs.Empty);
    private void InlineImage_Click(object sender, RoutedEventArgs args) => AddInlineImageRequested?.Invoke(this, EventArgs.Empty);
    private void Find_Click(object sender, RoutedEventArgs args) => FindRequested?.Invoke(this, EventArgs.Empty);

    private void OpenAttachment_Click(object sender, RoutedEventArgs args)
    {
        // The Tag carries the attachment id; a button without a string tag raises nothing.
        if (((FrameworkElement)sender).Tag is string id)
            OpenAttachmentRequested?.Invoke(this, new EmailComposerAttachmentEventArgs(id));
    }

    private void RemoveAttachment_Click(object sender, RoutedEventArgs args)
    {
        if (((FrameworkElement)sender).Tag is string id)
            RemoveAttachmentRequested?.Invoke(this, new EmailComposerAttachmentEventArgs(id));
    }
}
