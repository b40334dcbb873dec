/*
 * Holds the editable state of one email draft and routes edits, undo/redo, host saves and terminal
 * operations (send, schedule, discard) through a single lock. Most public setters check their
 * input, then pass a state-to-state function to Mutate, which ignores changes that leave the
 * fingerprint unchanged, records undo history that can merge rapid edits, advances the generation
 * and recomputes the persistence state. Saves and terminal operations happen in two steps: a
 * Create*Request method snapshots the state and marks the operation pending, and a matching
 * Apply*Receipt call later confirms it or returns the draft to an editable state. Every
 * notification is built while the lock is held, and Changed is raised only after the lock is
 * released.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MimeKit;
using Ixberex.Documents;

namespace Ixberex.Editor.Email.Composer;

/// <summary>
/// All mutable fields are read and written only while holding _gate. Changed handlers run after the
/// lock is released, so a handler does not block other threads from using the workspace.
/// </summary>
public sealed class EmailDraftWorkspace
{
    /// <summary>
    /// Count cap on the undo stack; TrimHistoryUnderLock drops the oldest entries first. The redo
    /// stack has no cap of its own.
    /// </summary>
    public const int MaximumUndoEntries = 100;
    /// <summary>
    /// 64 × 1024 × 1024 = 67,108,864 estimated characters, summed over the Before and After states
    /// of every undo entry.
    /// </summary>
    public const long MaximumUndoCharacters = 64L * 1024L * 1024L;
    /// <summary>
    /// Edits with the same history key merge into one undo entry when each arrives within 850 ms of
    /// the previous merged edit.
    /// </summary>
    private static readonly TimeSpan CoalescingWindow = TimeSpan.FromMilliseconds(850);

    /// <summary>
    /// Used only by CreateScheduleRequest to reject send times that are not in the future.
    /// </summary>
    private readonly TimeProvider _timeProvider;
    private readonly object _gate = new();
    /// <summary>
    /// The last element is the top of the stack. Any newly recorded change clears _redo.
    /// </summary>
    private readonly List<EmailDraftHistoryEntry> _undo = new();
    private readonly List<EmailDraftHistoryEntry> _redo = new();

    /// <summary>
    /// Replaced as a whole by each change, never modified here. Its Fingerprint is the key used for
    /// no-op detection, coalescing and save acknowledgment.
    /// </summary>
    private EmailDraftSemanticState _state;
    /// <summary>
    /// Starts at 0 and increments on every semantic change, including Undo, Redo and hydration,
    /// even when the content returns to an earlier fingerprint.
    /// </summary>
    private long _generation;
    private EmailDraftHostRevision? _acknowledgedHostRevision;
    /// <summary>
    /// Stays -1 until a host has acknowledged some state. A seed that carries a host revision
    /// acknowledges generation 0.
    /// </summary>
    private long _acknowledgedGeneration;
    /// <summary>
    /// Null until something is acknowledged. HasUnacknowledgedChanges and persistence refresh
    /// compare this against the current fingerprint.
    /// </summary>
    private string? _acknowledgedFingerprint;
    private EmailDraftPersistenceState _persistenceState;
    /// <summary>
    /// Never set by the constructor, so it starts at the enum's zero value. Every edit requires it
    /// to equal Active.
    /// </summary>
    private EmailDraftTerminalState _terminalState;
    /// <summary>
    /// True from CreateSaveRequest until ApplySaveReceipt accepts a receipt. While it is set, a
    /// second save, hydration and every terminal request are refused; ordinary edits are still
    /// allowed.
    /// </summary>
    private bool _saveInFlight;
    /// <summary>
    /// Idempotency key for the send, schedule or discard request awaiting its receipt; null when
    /// nothing is pending.
    /// </summary>
    private EmailComposerOperationId? _pendingTerminalOperationId;

    public EmailDraftWorkspace(EmailDraftSeed? seed = null, TimeProvider? timeProvider = null)
    {
        // A null seed is replaced by a default seed, so the workspace always has a DraftId and an
        // initial state.
        seed ??= new EmailDraftSeed();
        _timeProvider = timeProvider ?? TimeProvider.System;
        DraftId = seed.DraftId;
        _state = EmailDraftSemanticState.Create(
            DraftId,
            seed.SenderIdentityId,
            seed.Recipients,
            seed.Subject,
            seed.HtmlBody,
            seed.PlainTextBody,
            seed.Attachments,
            seed.DocumentPart,
            seed.SignatureId,
            seed.Importance,
            seed.Sensitivity,
            seed.RequestedSendAt);
        // When the seed carries a host revision, its content is treated as already saved:
        // generation 0 is acknowledged with the initial fingerprint, and the state starts as
        // Saved.
        _acknowledgedHostRevision = seed.AcknowledgedHostRevision;
        if (_acknowledgedHostRevision is null)
        {
            // Generation starts at 0, so -1 cannot match any snapshot generation produced by this
            // workspace.
            _acknowledgedGeneration = -1;
            _persistenceState = EmailDraftPersistenceState.NeverSaved;
        }
        else
        {
            _acknowledgedGeneration = 0;
            _acknowledgedFingerprint = _state.Fingerprint;
            _persistenceState = EmailDraftPersistenceState.Saved;
        }
    }

    public event EventHandler<EmailDraftWorkspaceChangedEventArgs>? Changed;

    public EmailDraftId DraftId { get; }

    public long Generation
    {
        get
        {
            lock (_gate) return _generation;
        }
    }

    public long AcknowledgedGeneration
    {
        get
        {
            lock (_gate) return _acknowledgedGeneration;
        }
    }

    public EmailDraftHostRevision? AcknowledgedHostRevision
    {
        get
        {
            lock (_gate) return _acknowledgedHostRevision;
        }
    }

    public EmailDraftPersistenceState PersistenceState
    {
        get
        {
            lock (_gate) return _persistenceState;
        }
    }

    public EmailDraftTerminalState TerminalState
    {
        get
        {
            lock (_gate) return _terminalState;
        }
    }

    /// <summary>
    /// Compares fingerprints rather than generations. Example: after editing a saved draft and
    /// undoing the edit, Generation has advanced by 2, but this returns false because the
    /// fingerprint matches the acknowledged one again.
    /// </summary>
    public bool HasUnacknowledgedChanges
    {
        get
        {
            lock (_gate) return !string.Equals(_state.Fingerprint, _acknowledgedFingerprint, StringComparison.Ordinal);
        }
    }

    /// <summary>
    /// Returns false while any terminal operation is pending or finished, even if entries remain on
    /// the stack.
    /// </summary>
    public bool CanUndo
    {
        get
        {
            lock (_gate) return _terminalState == EmailDraftTerminalState.Active && _undo.Count > 0;
        }
    }

    public bool CanRedo
    {
        get
        {
            lock (_gate) return _terminalState == EmailDraftTerminalState.Active && _redo.Count > 0;
        }
    }

    /// <summary>
    /// Reports the raw stack count whatever the terminal state, unlike CanUndo.
    /// </summary>
    public int UndoDepth
    {
        get
        {
            lock (_gate) return _undo.Count;
        }
    }

    public int RedoDepth
    {
        get
        {
            lock (_gate) return _redo.Count;
        }
    }

    /// <summary>
    /// Taken under the lock, so the generation, state and acknowledged values in the snapshot all
    /// belong to the same moment.
    /// </summary>
    public EmailDraftSnapshot CreateSnapshot()
    {
        lock (_gate) return CreateSnapshotUnderLock();
    }

    /// <summary>
    /// Adopts the editor's canonical document only while <c>HtmlBody</c> contains no meaningful content.
    /// This startup hydration deliberately has no undo entry or autosave dirty marker; user-entered or
    /// recovered non-empty HTML is never overwritten by an opportunistic editor callback.
    /// </summary>
    public bool InitializeHtmlBodyIfEmpty(string htmlBody)
    {
        // Validated before taking the lock, so a rejected argument throws without touching state.
        string initial = EmailComposerGuard.HtmlBodyText(htmlBody, nameof(htmlBody), 8388608);
        EmailDraftWorkspaceChangedEventArgs? notification = null;
        lock (_gate)
        {
            EnsureActiveUnderLock();
            EnsureNoSaveInFlightUnderLock();
            // Whitespace-only HTML counts as empty and may be replaced. Any other existing body
            // wins, and the method returns false.
            if (!string.IsNullOrWhiteSpace(_state.HtmlBody))
            {
                return false;
            }

            // Throws whenever any history exists, including when the user typed a body and then
            // deleted it back to empty.
            if (_undo.Count != 0 || _redo.Count != 0)
            {
                throw new InvalidOperationException("Canonical HTML initialization must occur before interactive draft edits.");
            }

            EmailDraftSemanticState next = _state.Copy(htmlBody: initial);
            if (string.Equals(next.Fingerprint, _state.Fingerprint, StringComparison.Ordinal))
            {
                return false;
            }

            _state = next;
            // No history entry is recorded, so Undo cannot revert the hydration. The generation
            // still advances and the notification is marked as a semantic change.
            _generation++;
            RefreshPersistenceAfterSemanticChangeUnderLock();
            notification = CreateChangedUnderLock(semanticChange: true);
        }

        Changed?.Invoke(this, notification);
        return true;
    }

    /// <summary>
    /// Blank or whitespace input becomes null through NormalizeOptionalOpaque; other input is
    /// checked as an opaque value of up to 256 characters.
    /// </summary>
    public void SetSenderIdentity(string? identityId, string? historyKey = "sender-identity")
        => Mutate(state => state.Copy(
            senderIdentityId: NormalizeOptionalOpaque(identityId, nameof(identityId)),
            replaceSenderIdentityId: true),
            historyKey);

    public void SetSubject(string? subject, string? historyKey = "subject-typing")
    {
        // Validated outside Mutate, so invalid input throws before the lock is taken and before
        // history is touched.
        string replacement = EmailComposerGuard.HeaderText(subject, nameof(subject), 65536, true);
        Mutate(state => state.Copy(subject: replacement), historyKey);
    }

    public void SetHtmlBody(string? htmlBody, string? historyKey = "html-body-typing")
    {
        // The default key makes consecutive calls coalesce: three calls at 0, 400 and 800 ms
        // produce one undo entry.
        string replacement = EmailComposerGuard.BodyText(htmlBody, nameof(htmlBody), 8388608);
        Mutate(state => state.Copy(htmlBody: replacement), historyKey);
    }

    public void SetPlainTextBody(string? plainTextBody, string? historyKey = "plain-body-typing")
    {
        string replacement = EmailComposerGuard.BodyText(plainTextBody, nameof(plainTextBody), 8388608);
        Mutate(state => state.Copy(plainTextBody: replacement), historyKey);
    }

    /// <summary>
    /// Stores the document graph used for the generated document part.
    /// Per-keystroke edits use a deterministic coalescing key so consecutive typing collapses into one undo entry.
    /// </summary>
    public void SetDocumentContent(IxberexDocumentGraph document, string? historyKey = "document-body-typing")
    {
        // A document graph that is unchanged by fingerprint is ignored by Mutate and adds no
        // history.
        ArgumentNullException.ThrowIfNull(document);
        Mutate(state => state.Copy(documentPart: state.DocumentPart.With(document: document)), historyKey);
    }

    public void SetDocumentOutput(EmailDraftDocumentOutputFormat outputFormat, string? historyKey = "document-output")
    {
        // Enum.IsDefined also rejects integers cast to the enum that name no member.
        if (!Enum.IsDefined(outputFormat)) throw new ArgumentOutOfRangeException(nameof(outputFormat));
        Mutate(state => state.Copy(documentPart: state.DocumentPart.With(outputFormat: outputFormat)), historyKey);
    }

    public void SetDocumentBaseName(string? attachmentBaseName, string? historyKey = "document-file-name")
    {
        // The name is forwarded as given; this method performs no check of its own.
        Mutate(state => state.Copy(documentPart: state.DocumentPart.With(attachmentBaseName: attachmentBaseName)), historyKey);
    }

    public void SetBodiesAndSignature(string? htmlBody, string? plainTextBody, string? signatureId, string? historyKey = "signature")
    {
        // All three values are checked up front and applied in one Mutate call, so body and
        // signature change together as a single undo entry.
        string html = EmailComposerGuard.HtmlBodyText(htmlBody, nameof(htmlBody), 8388608);
        string plain = EmailComposerGuard.BodyText(plainTextBody, nameof(plainTextBody), 8388608);
        string? signature = NormalizeOptionalOpaque(signatureId, nameof(signatureId));
        Mutate(state => state.Copy(htmlBody: html, plainTextBody: plain, signatureId: signature, replaceSignatureId: true), historyKey);
    }

    public void ReplaceRecipients(EmailRecipientField field, IEnumerable<EmailRecipientToken?> recipients, string? historyKey = "recipient-edit")
    {
        if (!Enum.IsDefined(field)) throw new ArgumentOutOfRangeException(nameof(field));
        ArgumentNullException.ThrowIfNull(recipients);
        // Enumerated exactly once here. The lambda below runs under the lock, so a lazy source is
        // never read again there. Null entries are rejected on the next line.
        EmailRecipientToken[] replacement = recipients.ToArray()!;
        if (replacement.Any(recipient => recipient is null || recipient.Field != field))
        {
            throw new ArgumentException("Every recipient token must belong to the replaced field.", nameof(recipients));
        }

        Mutate(state =>
        {
            // Rebuilds the whole list grouped by field, in the enum's declaration order. The
            // replaced field takes the new tokens, and other fields keep their tokens in their
            // existing relative order. Tokens whose Field is not a defined enum value are dropped.
            EmailRecipientToken[] merged = Enum.GetValues<EmailRecipientField>()
                .SelectMany(candidate => candidate == field
                    ? replacement
                    : state.Recipients.Where(recipient => recipient.Field == candidate))
                .ToArray();
            return state.Copy(recipients: merged);
        }, historyKey);
    }

    public void AddRecipient(EmailRecipientToken? recipient, string? historyKey = "recipient-add")
    {
        ArgumentNullException.ThrowIfNull(recipient);
        // Appends at the end of the list; no check for an existing token with the same TokenId is
        // made here.
        Mutate(state => state.Copy(recipients: [.. state.Recipients, recipient]), historyKey);
    }

    public bool RemoveRecipient(string? tokenId, string? historyKey = "recipient-remove")
    {
        // Checked as an opaque value of up to 160 characters before the lock is taken.
        string id = EmailComposerGuard.Opaque(tokenId!, nameof(tokenId), 160);
        bool removed = false;
        Mutate(state =>
        {
            // Removes every token whose ID matches, not only the first one. ToArray forces the
            // lazy filter to run inside Mutate, so removed is set before the check below.
            EmailRecipientToken[] next = state.Recipients.Where(recipient =>
            {
                if (!string.Equals(recipient.TokenId, id, StringComparison.Ordinal)) return true;
                removed = true;
                return false;
            }).ToArray();
            // Returning the same state when nothing matched makes Mutate see equal fingerprints,
            // so no history is recorded and no event is raised.
            return removed ? state.Copy(recipients: next) : state;
        }, historyKey);
        return removed;
    }

    public void AddAttachments(IEnumerable<EmailDraftAttachment?> attachments, string? historyKey = "attachment-add")
    {
        ArgumentNullException.ThrowIfNull(attachments);
        // Materialized once before the lock, so the caller's sequence is not enumerated under it.
        EmailDraftAttachment[] staged = attachments.ToArray()!;
        if (staged.Any(attachment => attachment is null))
        {
            throw new ArgumentException("Staged attachments cannot contain null entries.", nameof(attachments));
        }

        // New attachments go after the existing ones, in the order given.
        Mutate(state => state.Copy(attachments: [.. state.Attachments, .. staged]), historyKey);
    }

    public bool RemoveAttachment(string? attachmentId, string? historyKey = "attachment-remove")
    {
        string id = EmailComposerGuard.Opaque(attachmentId!, nameof(attachmentId), 160);
        bool removed = false;
        Mutate(state =>
        {
            // Like RemoveRecipient, drops every attachment with the matching ID; the flag is set
            // while ToArray runs.
            EmailDraftAttachment[] next = state.Attachments.Where(attachment =>
            {
                if (!string.Equals(attachment.AttachmentId, id, StringComparison.Ordinal)) return true;
                removed = true;
                return false;
            }).ToArray();
            return removed ? state.Copy(attachments: next) : state;
        }, historyKey);
        return removed;
    }

    public void ReorderAttachments(IEnumerable<string?> attachmentIds, string? historyKey = "attachment-reorder")
    {
        ArgumentNullException.ThrowIfNull(attachmentIds);
        // Each ID is checked eagerly before the lock, so a malformed ID throws before any state is
        // read.
        string[] order = attachmentIds.Select(id => EmailComposerGuard.Opaque(id!, nameof(attachmentIds), 160)).ToArray();
        Mutate(state =>
        {
            // Checked inside the mutation because the checks depend on the current attachments
            // under the lock; a throw leaves the state unchanged. Example: with attachments A and
            // B, [B, A] is accepted, [A, A] fails the distinct check, and [A, C] fails the
            // unknown-ID check below.
            if (order.Length != state.Attachments.Count || order.Distinct(StringComparer.Ordinal).Count() != order.Length)
            {
                throw new ArgumentException("Attachment order must name every staged attachment exactly once.", nameof(attachmentIds));
            }

            // ToDictionary throws if two staged attachments share an AttachmentId.
            Dictionary<string, EmailDraftAttachment> byId = state.Attachments.ToDictionary(attachment => attachment.AttachmentId, StringComparer.Ordinal);
            if (order.Any(id => !byId.ContainsKey(id)))
            {
                throw new ArgumentException("Attachment order contains an unknown attachment ID.", nameof(attachmentIds));
            }

            return state.Copy(attachments: order.Select(id => byId[id]).ToArray());
        }, historyKey);
    }

    public void SetSignature(string? signatureId, string? historyKey = "signature")
        => Mutate(state => state.Copy(signatureId: NormalizeOptionalOpaque(signatureId, nameof(signatureId)), replaceSignatureId: true), historyKey);

    public void SetImportance(EmailDraftImportance importance, string? historyKey = "importance")
    {
        if (!Enum.IsDefined(importance)) throw new ArgumentOutOfRangeException(nameof(importance));
        Mutate(state => state.Copy(importance: importance), historyKey);
    }

    public void SetSensitivity(EmailDraftSensitivity sensitivity, string? historyKey = "sensitivity")
    {
        if (!Enum.IsDefined(sensitivity)) throw new ArgumentOutOfRangeException(nameof(sensitivity));
        Mutate(state => state.Copy(sensitivity: sensitivity), historyKey);
    }

    /// <summary>
    /// Null clears the schedule. Unlike CreateScheduleRequest, this method accepts past times.
    /// </summary>
    public void SetRequestedSendAt(DateTimeOffset? sendAt, string? historyKey = "schedule")
        => Mutate(state => state.Copy(requestedSendAt: sendAt, replaceRequestedSendAt: true), historyKey);

    /// <summary>
    /// Does not check _saveInFlight; while a save is in flight, persistence stays Saving after the
    /// undo.
    /// </summary>
    public bool Undo()
    {
        EmailDraftWorkspaceChangedEventArgs notification;
        lock (_gate)
        {
            EnsureActiveUnderLock();
            if (_undo.Count == 0) return false;
            EmailDraftHistoryEntry entry = _undo[^1];
            _undo.RemoveAt(_undo.Count - 1);
            _redo.Add(entry);
            // A coalesced entry keeps the Before of its first edit, so one Undo reverts a whole
            // burst of typing.
            _state = entry.Before;
            _generation++;
            RefreshPersistenceAfterSemanticChangeUnderLock();
            notification = CreateChangedUnderLock(semanticChange: true);
        }

        Changed?.Invoke(this, notification);
        return true;
    }

    public bool Redo()
    {
        EmailDraftWorkspaceChangedEventArgs notification;
        lock (_gate)
        {
            EnsureActiveUnderLock();
            if (_redo.Count == 0) return false;
            EmailDraftHistoryEntry entry = _redo[^1];
            _redo.RemoveAt(_redo.Count - 1);
            // The entry moves back onto the undo stack unchanged, so Undo and Redo can alternate
            // indefinitely.
            _undo.Add(entry);
            _state = entry.After;
            _generation++;
            RefreshPersistenceAfterSemanticChangeUnderLock();
            notification = CreateChangedUnderLock(semanticChange: true);
        }

        Changed?.Invoke(this, notification);
        return true;
    }

    /// <summary>
    /// The snapshot is taken under the lock, and validation runs outside it on that copy.
    /// </summary>
    public EmailDeliveryValidationResult ValidateForDelivery()
        => ValidateSnapshotForDelivery(CreateSnapshot());

    public EmailDraftSaveRequest CreateSaveRequest()
    {
        EmailDraftSaveRequest request;
        EmailDraftWorkspaceChangedEventArgs notification;
        lock (_gate)
        {
            EnsureActiveUnderLock();
            // One save at a time. The request carries the last acknowledged host revision as its
            // base.
            if (_saveInFlight) throw new InvalidOperationException("A host draft save is already in progress.");
            request = new EmailDraftSaveRequest(CreateSnapshotUnderLock(), _acknowledgedHostRevision);
            // Edits may continue while the save is outstanding;
            // RefreshPersistenceAfterSemanticChangeUnderLock keeps the state at Saving until the
            // receipt arrives.
            _saveInFlight = true;
            _persistenceState = EmailDraftPersistenceState.Saving;
            notification = CreateChangedUnderLock(semanticChange: false);
        }

        Changed?.Invoke(this, notification);
        return request;
    }

    public void ApplySaveReceipt(EmailDraftSaveRequest request, EmailDraftSaveReceipt receipt)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(receipt);
        EmailDraftWorkspaceChangedEventArgs notification;
        lock (_gate)
        {
            // Both the request and the receipt must belong to this draft. The checks run before
            // _saveInFlight, so a foreign receipt does not end the current save.
            if (!DraftId.Equals(request.Snapshot.DraftId) || !DraftId.Equals(receipt.DraftId))
            {
                throw new ArgumentException("The save request or receipt belongs to a different draft.");
            }

            if (!_saveInFlight)
            {
                throw new InvalidOperationException("No host draft save is awaiting completion.");
            }

            if (receipt.Completion == EmailComposerOperationCompletion.Completed)
            {
                // The host must echo exactly the fingerprint that was sent. A mismatch throws and
                // leaves the save in flight.
                if (!string.Equals(receipt.PersistedFingerprint, request.Snapshot.Fingerprint, StringComparison.Ordinal))
                {
                    throw new InvalidOperationException("The durable host receipt does not acknowledge the exact requested draft fingerprint.");
                }

                _acknowledgedHostRevision = receipt.HostRevision;
                // Acknowledges the generation that was sent, not the current one. Example: save at
                // generation 5, user edits to generation 7, receipt arrives;
                // AcknowledgedGeneration becomes 5 and the state becomes Modified.
                _acknowledgedGeneration = request.Snapshot.Generation;
                _acknowledgedFingerprint = request.Snapshot.Fingerprint;
                    _persistenceState = string.Equals(_state.Fingerprint, _acknowledgedFingerprint, StringComparison.Ordinal)
                    ? EmailDraftPersistenceState.Saved
                    : EmailDraftPersistenceState.Modified;
            }
            else
            {
                // Conflict and failure keep the previous acknowledgment. Any other non-completed
                // outcome counts as SaveFailed.
                _persistenceState = receipt.Completion == EmailComposerOperationCompletion.Conflict
                    ? EmailDraftPersistenceState.Conflict
                    : EmailDraftPersistenceState.SaveFailed;
            }

            // Reached only after a receipt has been accepted; every throwing path above leaves the
            // flag set.
            _saveInFlight = false;
            notification = CreateChangedUnderLock(semanticChange: false);
        }

        Changed?.Invoke(this, notification);
    }

    public EmailDraftSendRequest CreateSendRequest()
    {
        EmailDraftSendRequest request;
        EmailDraftWorkspaceChangedEventArgs notification;
        lock (_gate)
        {
            // Validates the current state before the schedule is cleared, and throws with the
            // first issue's message.
            EnsureDeliverableAndActiveUnderLock();
            bool semantic = false;
            if (_state.RequestedSendAt is not null)
            {
                EmailDraftSemanticState before = _state;
                EmailDraftSemanticState after = before.Copy(requestedSendAt: null, replaceRequestedSendAt: true);
                // Clearing a scheduled time is a real, undoable edit under the "send-now", so the
                // sent snapshot carries no RequestedSendAt.
                RecordHistoryUnderLock(before, after, "send-now");
                _state = after;
                _generation++;
                RefreshPersistenceAfterSemanticChangeUnderLock();
                semantic = true;
            }

            // A fresh key on every call. ApplyTerminalReceipt accepts only a receipt that carries
            // this exact ID.
            _pendingTerminalOperationId = EmailComposerOperationId.Create();
            request = new EmailDraftSendRequest(_pendingTerminalOperationId, CreateSnapshotUnderLock(), _acknowledgedHostRevision);
            // Setting Sending blocks all further edits, saves and Undo/Redo until a receipt
            // returns the draft to Active or completes it.
            _terminalState = EmailDraftTerminalState.Sending;
            notification = CreateChangedUnderLock(semantic);
        }

        Changed?.Invoke(this, notification);
        return request;
    }

    public EmailDraftScheduleRequest CreateScheduleRequest(DateTimeOffset sendAt)
    {
        EmailDraftScheduleRequest request;
        EmailDraftWorkspaceChangedEventArgs notification;
        lock (_gate)
        {
            EnsureDeliverableAndActiveUnderLock();
            // A time equal to the current instant is also rejected.
            if (sendAt <= _timeProvider.GetUtcNow())
            {
                throw new ArgumentOutOfRangeException(nameof(sendAt), "Scheduled delivery must be in the future.");
            }

            bool semantic = false;
            // DateTimeOffset equality compares UTC instants, so the same instant written with a
            // different offset records no history.
            if (_state.RequestedSendAt != sendAt)
            {
                EmailDraftSemanticState before = _state;
                EmailDraftSemanticState after = before.Copy(requestedSendAt: sendAt, replaceRequestedSendAt: true);
                RecordHistoryUnderLock(before, after, "schedule");
                _state = after;
                _generation++;
                RefreshPersistenceAfterSemanticChangeUnderLock();
                semantic = true;
            }

            _pendingTerminalOperationId = EmailComposerOperationId.Create();
            request = new EmailDraftScheduleRequest(_pendingTerminalOperationId, CreateSnapshotUnderLock(), _acknowledgedHostRevision, sendAt);
            _terminalState = EmailDraftTerminalState.Scheduling;
            notification = CreateChangedUnderLock(semantic);
        }

        Changed?.Invoke(this, notification);
        return request;
    }

    /// <summary>
    /// Discard skips delivery validation and sends only the draft ID and current fingerprint, not a
    /// full snapshot.
    /// </summary>
    public EmailDraftDiscardRequest CreateDiscardRequest()
    {
        EmailDraftDiscardRequest request;
        EmailDraftWorkspaceChangedEventArgs notification;
        lock (_gate)
        {
            EnsureActiveUnderLock();
            EnsureNoSaveInFlightUnderLock();
            _pendingTerminalOperationId = EmailComposerOperationId.Create();
            request = new EmailDraftDiscardRequest(_pendingTerminalOperationId, DraftId, _state.Fingerprint, _acknowledgedHostRevision);
            _terminalState = EmailDraftTerminalState.Discarding;
            notification = CreateChangedUnderLock(semanticChange: false);
        }

        Changed?.Invoke(this, notification);
        return request;
    }

    public void ApplyTerminalReceipt(string expectedFingerprint, EmailDraftTerminalReceipt receipt)
    {
        // Checked with EmailComposerGuard.Sha256 before the lock; the caller passes the
        // fingerprint from the request it sent.
        string expected = EmailComposerGuard.Sha256(expectedFingerprint, nameof(expectedFingerprint));
        ArgumentNullException.ThrowIfNull(receipt);
        EmailDraftWorkspaceChangedEventArgs notification;
        lock (_gate)
        {
            if (!DraftId.Equals(receipt.DraftId))
            {
                throw new ArgumentException("The terminal receipt belongs to a different draft.", nameof(receipt));
            }

            if (_pendingTerminalOperationId is null || !_pendingTerminalOperationId.Equals(receipt.OperationId))
            {
                throw new InvalidOperationException("The terminal receipt does not match the pending idempotency key.");
            }

            // Maps the reported outcome to the pending state it must follow. For example, Queued
            // is accepted only after a send request; any other reported state throws.
            EmailDraftTerminalState expectedPending = receipt.TerminalState switch
            {
                EmailDraftTerminalState.Sent or EmailDraftTerminalState.Queued => EmailDraftTerminalState.Sending,
                EmailDraftTerminalState.Scheduled => EmailDraftTerminalState.Scheduling,
                EmailDraftTerminalState.Discarded => EmailDraftTerminalState.Discarding,
                _ => throw new ArgumentOutOfRangeException(nameof(receipt))
            };
            if (_terminalState != expectedPending)
            {
                throw new InvalidOperationException("The receipt does not match the pending terminal operation.");
            }

            // Edits are blocked while the operation is pending, so this compares the caller's
            // expected fingerprint with the state that was actually submitted.
            if (!string.Equals(_state.Fingerprint, expected, StringComparison.Ordinal))
            {
                throw new InvalidOperationException("The terminal receipt does not match the requested draft revision.");
            }

            // A non-completed receipt returns the draft to Active with its history intact, so the
            // user can edit and try again.
            _terminalState = receipt.Completion == EmailComposerOperationCompletion.Completed
                ? receipt.TerminalState
                : EmailDraftTerminalState.Active;
            _pendingTerminalOperationId = null;
            notification = CreateChangedUnderLock(semanticChange: false);
        }

        Changed?.Invoke(this, notification);
    }

    /// <summary>
    /// The mutation runs under the lock. An exception from it propagates before any field is
    /// assigned, leaving the state, history and generation unchanged.
    /// </summary>
    private void Mutate(Func<EmailDraftSemanticState, EmailDraftSemanticState> mutation, string? historyKey)
    {
        ArgumentNullException.ThrowIfNull(mutation);
        EmailDraftWorkspaceChangedEventArgs? notification = null;
        lock (_gate)
        {
            EnsureActiveUnderLock();
            EmailDraftSemanticState before = _state;
            EmailDraftSemanticState after = mutation(before);
            ArgumentNullException.ThrowIfNull(after);
            // No-op edits record no history, keep the generation and raise no event.
            if (string.Equals(before.Fingerprint, after.Fingerprint, StringComparison.Ordinal)) return;

            RecordHistoryUnderLock(before, after, historyKey);
            _state = after;
            _generation++;
            RefreshPersistenceAfterSemanticChangeUnderLock();
            notification = CreateChangedUnderLock(semanticChange: true);
        }

        Changed?.Invoke(this, notification);
    }

    /// <summary>
    /// Merges into the top undo entry only when the key is non-blank and matches, nothing has
    /// happened since that entry (its After equals this Before), and no more than 850 ms have
    /// passed. The timestamp is refreshed on each merge, so typing at 0, 600 and 1200 ms forms one
    /// entry.
    /// </summary>
    private void RecordHistoryUnderLock(EmailDraftSemanticState before, EmailDraftSemanticState after, string? historyKey)
    {
        _redo.Clear();
        // Timestamps come from DateTime.UtcNow; the injected TimeProvider is used only for the
        // schedule check.
        DateTime now = DateTime.UtcNow;
        if (!string.IsNullOrWhiteSpace(historyKey) && _undo.Count > 0)
        {
            EmailDraftHistoryEntry previous = _undo[^1];
            if (string.Equals(previous.Key, historyKey, StringComparison.Ordinal) &&
                string.Equals(previous.After.Fingerprint, before.Fingerprint, StringComparison.Ordinal) &&
                now - previous.TimestampUtc <= CoalescingWindow)
            {
                _undo[^1] = previous with { After = after, TimestampUtc = now };
                TrimHistoryUnderLock();
                return;
            }
        }

        _undo.Add(new EmailDraftHistoryEntry(before, after, historyKey, now));
        TrimHistoryUnderLock();
    }

    private void TrimHistoryUnderLock()
    {
        // Removes the oldest entries while there are more than 100, or while the estimated total
        // exceeds the character budget. The newest entry is always kept, even if on its own it
        // exceeds the budget.
        while (_undo.Count > MaximumUndoEntries ||
               (_undo.Count > 1 && _undo.Sum(entry => entry.EstimatedCharacters) > MaximumUndoCharacters))
        {
            _undo.RemoveAt(0);
        }
    }

    private void EnsureDeliverableAndActiveUnderLock()
    {
        EnsureActiveUnderLock();
        EnsureNoSaveInFlightUnderLock();
        // The save check runs before validation, so an in-flight save is reported ahead of any
        // content issue.
        EmailDeliveryValidationResult validation = ValidateSnapshotForDelivery(CreateSnapshotUnderLock());
        if (!validation.CanDeliver)
        {
            throw new InvalidOperationException(validation.Issues[0].Message);
        }
    }

    private static EmailDeliveryValidationResult ValidateSnapshotForDelivery(EmailDraftSnapshot snapshot)
    {
        // Collects every issue rather than stopping at the first one, so a caller can show them
        // all.
        List<EmailDeliveryIssue> issues = [];
        if (string.IsNullOrWhiteSpace(snapshot.SenderIdentityId))
        {
            issues.Add(new EmailDeliveryIssue("SenderIdentityRequired", "Choose a sending identity before delivery."));
        }

        // Only To, Cc and Bcc tokens satisfy this check; tokens in any other field do not count.
        if (snapshot.Recipients.Where(recipient => recipient.Field is EmailRecipientField.To or EmailRecipientField.Cc or EmailRecipientField.Bcc).ToArray().Length == 0)
        {
            issues.Add(new EmailDeliveryIssue("RecipientRequired", "Add at least one To, Cc, or Bcc recipient."));
        }

        // The composer supplies its own strict parser options and address-group depth bound
        // instead of inheriting parser defaults.
        var parserOptions = new ParserOptions
        {
            AddressParserComplianceMode = RfcComplianceMode.Strict,
            MaxAddressGroupDepth = 32
        };
        foreach (EmailRecipientToken recipient in snapshot.Recipients)
        {
            // The canonical address is preferred, with the raw text as a fallback. Every token is
            // checked, whatever its field.
            string source = recipient.CanonicalAddress ?? recipient.RawText;
            // A token fails when it is blank, cannot be parsed, or yields no addresses; a token
            // that yields several addresses passes.
            if (string.IsNullOrWhiteSpace(source) || !InternetAddressList.TryParse(parserOptions, source, out InternetAddressList? parsed) || parsed is null || parsed.Count == 0)
            {
                issues.Add(new EmailDeliveryIssue("IncompleteRecipient", "Finish or choose a valid recipient before delivery.", recipient.Field, recipient.TokenId));
            }
        }

        if (snapshot.DocumentPart.IsEnabled && snapshot.DocumentPart.Document.IsEmpty)
        {
            issues.Add(new EmailDeliveryIssue("GeneratedDocumentContentRequired", "Write the document before sending it as a generated attachment."));
        }

        // The comparison ignores case, so a generated "Report.pdf" conflicts with an attachment
        // named "report.PDF".
        if (snapshot.DocumentPart.GeneratedFileName is { } generatedFileName &&
            snapshot.Attachments.Any(attachment => string.Equals(attachment.FileName, generatedFileName, StringComparison.OrdinalIgnoreCase)))
        {
            issues.Add(new EmailDeliveryIssue(
                "GeneratedDocumentNameConflict",
                "Choose a different document name before sending; an attachment already uses that filename."));
        }

        return new EmailDeliveryValidationResult(issues);
    }

    private void EnsureActiveUnderLock()
    {
        if (_terminalState != EmailDraftTerminalState.Active)
        {
            throw new InvalidOperationException($"The draft cannot change while its terminal state is {_terminalState}.");
        }
    }

    private void EnsureNoSaveInFlightUnderLock()
    {
        if (_saveInFlight)
        {
            throw new InvalidOperationException("Await the in-flight host draft save before starting a terminal operation.");
        }
    }

    /// <summary>
    /// While a save is in flight, the state stays Saving. Otherwise it is Saved when the
    /// fingerprint matches the acknowledged one, NeverSaved when nothing has ever been
    /// acknowledged, and Modified in all other cases. Because of this, a Conflict or SaveFailed
    /// state becomes Modified on the next edit.
    /// </summary>
    private void RefreshPersistenceAfterSemanticChangeUnderLock()
    {
        if (_saveInFlight)
        {
            _persistenceState = EmailDraftPersistenceState.Saving;
            return;
        }

        _persistenceState = string.Equals(_state.Fingerprint, _acknowledgedFingerprint, StringComparison.Ordinal)
            ? EmailDraftPersistenceState.Saved
            : _acknowledgedHostRevision is null && _acknowledgedFingerprint is null
                ? EmailDraftPersistenceState.NeverSaved
                : EmailDraftPersistenceState.Modified;
    }

    /// <summary>
    /// The snapshot holds the current _state reference together with the acknowledged revision and
    /// generation taken under the same lock.
    /// </summary>
    private EmailDraftSnapshot CreateSnapshotUnderLock()
        => new(DraftId, _generation, _state, _acknowledgedHostRevision, _acknowledgedGeneration);

    private EmailDraftWorkspaceChangedEventArgs CreateChangedUnderLock(bool semanticChange)
        => new(_generation, _state.Fingerprint, _persistenceState, _terminalState, semanticChange);

    /// <summary>
    /// Blank or whitespace input maps to null; other input must pass the opaque check with a
    /// 256-character limit.
    /// </summary>
    private static string? NormalizeOptionalOpaque(string? value, string parameterName)
        => string.IsNullOrWhiteSpace(value) ? null : EmailComposerGuard.Opaque(value, parameterName, 256);

    private sealed record EmailDraftHistoryEntry(EmailDraftSemanticState Before, EmailDraftSemanticState After, string? Key, DateTime TimestampUtc)
    {
        /// <summary>
        /// Adds the sizes of both states, so content present in both is counted twice toward
        /// MaximumUndoCharacters.
        /// </summary>
        public long EstimatedCharacters => Before.EstimatedCharacters + After.EstimatedCharacters;
    }
}
