/*
 * Connects a compose editor to one provider mailbox. It offers that mailbox as the only sender
 * identity, picks files through a WPF dialog and stages their bytes in the mailbox's draft
 * catalog. It then saves, queues and discards the draft through the mailbox manager. Three maps
 * share state: _picks holds dialog selections until they are staged, _files holds staged files,
 * and _removed marks tokens the editor dropped. The expected order is pick, then stage, then save
 * or send. Data checks every snapshot against the staged files before anything is saved or queued,
 * and BuildMimeAsync reads each staged payload back and checks it before putting it into the
 * message.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using Microsoft.Win32;
using MimeKit;
using Ixberex.Editor.Email.Composer;
using SelveNex.Providers;

namespace SelveNex.Composition;

/// <summary>Closed channel between one Compose tab and its selected mailbox.</summary>
internal sealed class ProviderComposerHost : IEmailComposerHost
{
    private readonly ProviderMailboxManager _manager;
    private readonly ProviderMailbox _box;
    private readonly EmailDraftId _draft;
    private readonly string _messageId;
    private readonly string _inReplyTo;
    private readonly string[] _references;
    /// <summary>
    /// Staged files keyed by host token, seeded from the constructor. Removal never deletes entries
    /// from here, so lookups by token still find removed files.
    /// </summary>
    private readonly ConcurrentDictionary<string, DraftFile> _files;
    /// <summary>
    /// Maps each selection token from the dialog to a local path, so only the token leaves the
    /// host. Staging removes each entry, so a token can be staged once.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _picks = new();
    /// <summary>
    /// Works as a set of removed host tokens, with an unused byte value. Limit checks skip these
    /// tokens.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _removed = new();
    /// <summary>
    /// The single identity id that GetIdentitiesAsync offers and that Data requires a snapshot's
    /// sender to match.
    /// </summary>
    private string Identity => _box.ConnectionId.ToString("N");

    /// <summary>
    /// The single-file and total limits are both 25 MiB, which is 26,214,400 bytes, so one file at
    /// the single limit uses the whole total budget.
    /// </summary>
    public EmailComposerHostCapabilities Capabilities { get; } = new()
    {
        CanSaveDraft = true,
        CanSend = true,
        CanDiscard = true,
        CanAttachFiles = true,
        MaximumAttachmentCount = 24,
        MaximumSingleAttachmentBytes = 25L * 1024 * 1024,
        MaximumTotalAttachmentBytes = 25L * 1024 * 1024,
    };

    internal ProviderComposerHost(
        ProviderMailboxManager manager, ProviderMailbox box, EmailDraftId draft, string messageId,
        string inReplyTo, string[] references, IReadOnlyList<DraftFile> files)
    {
        _manager = manager;
        _box = box;
        _draft = draft;
        _messageId = messageId;
        _inReplyTo = inReplyTo;
        // ToArray copies the array, so later changes to the caller's array do not reach saved
        // drafts.
        _references = references.ToArray();
        // The constructor with a collection throws if two initial files share a Token.
        _files = new ConcurrentDictionary<string, DraftFile>(files.Select(f => new KeyValuePair<string, DraftFile>(f.Token, f)));
    }

    public ValueTask<IReadOnlyList<EmailComposerIdentity>> GetIdentitiesAsync(CancellationToken cancellationToken = default)
        => ValueTask.FromResult<IReadOnlyList<EmailComposerIdentity>>(
            [new EmailComposerIdentity(Identity, _box.Name, _box.Address, true)]);

    public ValueTask<IReadOnlyList<EmailComposerSignature>> GetSignaturesAsync(string identityId, CancellationToken cancellationToken = default)
        => ValueTask.FromResult<IReadOnlyList<EmailComposerSignature>>([]);

    public ValueTask<IReadOnlyList<EmailRecipientSuggestion>> SuggestRecipientsAsync(
        EmailRecipientSuggestionRequest request, CancellationToken cancellationToken = default)
        => ValueTask.FromResult<IReadOnlyList<EmailRecipientSuggestion>>([]);

    public async ValueTask<IReadOnlyList<EmailAttachmentPick>> PickAttachmentsAsync(EmailAttachmentPickRequest request, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Without a running WPF Application there is no dispatcher or owner window, so the method
        // returns no picks instead of opening a dialog.
        return Application.Current is not { } app
            ? Array.Empty<EmailAttachmentPick>()
            : await app.Dispatcher.InvokeAsync<IReadOnlyList<EmailAttachmentPick>>(() =>
            {
                OpenFileDialog d = new()
                {
                    Multiselect = request.AllowMultiple,
                    CheckFileExists = true,
                    Filter = request.Inline
                        ? "Images|*.png;*.jpg;*.jpeg;*.gif;*.webp|All files|*.*"
                        : "All files|*.*"
                };
                // The dialog is owned by the active window, or has no owner if none is active. Any
                // result other than true, including cancel, yields an empty list.
                return d.ShowDialog(app.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive)) != true
                    ? Array.Empty<EmailAttachmentPick>()
                    : d.FileNames.Select(path =>
                    {
                        FileInfo i = new(path);
                        // The size is checked against the file as it is when picked. One oversized
                        // file throws out of the dispatcher call and fails the whole selection.
                        if (i.Length > Capabilities.MaximumSingleAttachmentBytes) throw new InvalidOperationException("The selected file exceeds the 25 MiB attachment limit.");
                        string token = Guid.NewGuid().ToString("N");
                        _picks[token] = path;
                        return new EmailAttachmentPick(token, i.Name, MimeTypes.GetMimeType(i.Name), i.Length);
                    }).ToArray();
            }, System.Windows.Threading.DispatcherPriority.Normal, cancellationToken);
    }

    public async ValueTask<IReadOnlyList<EmailDraftAttachment>> StageAttachmentsAsync(EmailAttachmentStageRequest request, CancellationToken cancellationToken = default)
    {
        List<EmailDraftAttachment> files = [];
        // This pre-check adds the sizes the picks report to the live files that are not removed.
        // For example, 23 live files plus 2 picks gives 25, which is more than 24 and throws. The
        // message names the total limit even when the count is what failed.
        if (request.Picks.Count + _files.Values.Count(f => !_removed.ContainsKey(f.Token)) > Capabilities.MaximumAttachmentCount
            || request.Picks.Sum(p => p.Length) + _files.Values.Where(f => !_removed.ContainsKey(f.Token)).Sum(f => f.Length)
                > Capabilities.MaximumTotalAttachmentBytes)
            throw new InvalidOperationException("Attachments exceed the 25 MiB total limit.");

        try
        {
            foreach (EmailAttachmentPick pick in request.Picks)
            {
                // TryRemove makes each selection token single-use, so a second attempt to stage
                // the same pick fails here.
                if (!_picks.TryRemove(pick.SelectionToken, out string? path))
                    throw new InvalidOperationException("The attachment selection expired. Choose the file again.");

                await using FileStream input = new(path, FileMode.Open, FileAccess.Read, FileShare.Read);
                // The length is measured again from the open stream rather than trusting the
                // length reported at pick time.
                if (input.Length > Capabilities.MaximumSingleAttachmentBytes)
                    throw new InvalidOperationException("The selected file exceeds the attachment limit.");

                // The buffer is sized to the current length. ReadExactlyAsync throws if the file
                // ends before the buffer is filled.
                byte[] bytes = new byte[input.Length];
                await input.ReadExactlyAsync(bytes, cancellationToken);
                try
                {
                    DraftFile file = await StageBytesAsync(pick.FileName, pick.ContentType, bytes, request.Inline, cancellationToken);
                    files.Add(file.Descriptor);
                }
                finally
                {
                    // The plaintext buffer is zeroed once StageBytesAsync has persisted it, or
                    // after it fails.
                    CryptographicOperations.ZeroMemory(bytes);
                }
            }

            return files;
        }
        catch
        {
            // If a later pick fails, files already staged in this batch are marked removed so they
            // stop counting against the limits. Their catalog payloads are not deleted here.
            foreach (EmailDraftAttachment file in files) _removed.TryAdd(file.HostToken, 0);
            throw;
        }
    }

    internal async Task<DraftFile> StageBytesAsync(string name, string type, byte[] bytes, bool inline, CancellationToken token)
    {
        // This check uses >= because one more file is about to be added: with 24 live files the
        // next one is refused. The size checks add this file's bytes to the live total.
        if (_files.Values.Count(f => !_removed.ContainsKey(f.Token)) >= Capabilities.MaximumAttachmentCount
            || bytes.Length > Capabilities.MaximumSingleAttachmentBytes
            || _files.Values.Where(f => !_removed.ContainsKey(f.Token)).Sum(f => f.Length) + bytes.Length
                > Capabilities.MaximumTotalAttachmentBytes)
            throw new InvalidOperationException("Attachments exceed the 25 MiB total limit.");

        // Each file gets a new attachment id and a GUID host token. The file records the uppercase
        // hex SHA-256 of the bytes, which BuildMimeAsync later checks. Only inline files get a
        // content id, formed as a GUID followed by "@ixberex.invalid".
        DraftFile file = new(EmailDraftAttachment.CreateAttachmentId(), Guid.NewGuid().ToString("N"),
            name, type, bytes.Length, inline, inline ? Guid.NewGuid().ToString("N") + "@ixberex.invalid" : null,
            Convert.ToHexString(SHA256.HashData(bytes)));
        // Reading Descriptor before the payload is saved means any exception from building it
        // happens before anything is written.
        _ = file.Descriptor;
        // The catalog key is the draft id, a slash and the token, under kind "draft-file".
        // BuildMimeAsync reads it back with the same key.
        await _manager.DraftCatalog.SavePayloadAsync(_box, "draft-file", _draft.Value + "/" + file.Token, bytes, token);
        // The file is registered only after its payload is saved. A duplicate token throws, and
        // the payload already saved stays in the catalog.
        if (!_files.TryAdd(file.Token, file))
            throw new ProviderMailboxException("attachment_conflict");
        return file;
    }

    public ValueTask<EmailAttachmentMutationReceipt> RemoveAttachmentAsync(EmailDraftId draftId, EmailDraftAttachment attachment, CancellationToken cancellationToken = default)
    {
        // Removal only marks the token, so the entry and its stored payload stay. The receipt is
        // Completed even for a token that was never staged.
        _removed.TryAdd(attachment.HostToken, 0);
        return ValueTask.FromResult(new EmailAttachmentMutationReceipt(
            draftId, attachment.AttachmentId, EmailComposerOperationCompletion.Completed, DateTimeOffset.UtcNow));
    }

    public ValueTask<EmailAttachmentOpenReceipt> OpenAttachmentAsync(EmailAttachmentOpenRequest request, CancellationToken cancellationToken = default)
        => ValueTask.FromResult(new EmailAttachmentOpenReceipt(request.DraftId, request.Attachment.AttachmentId,
            EmailComposerOperationCompletion.Rejected, "Opening staged files is not available here."));

    internal SavedComposerDraft Data(EmailDraftSnapshot snapshot)
    {
        // && binds tighter than ||, so this throws when the draft ids differ both by reference and
        // by Value, or when the sender is not this mailbox's identity.
        if (!ReferenceEquals(snapshot.DraftId, _draft) && snapshot.DraftId.Value != _draft.Value
            || snapshot.SenderIdentityId != Identity)
            throw new ProviderMailboxException("sender_mismatch");
        if (snapshot.DocumentPart.IsEnabled)
            throw new ProviderMailboxException("document_output_unavailable");

        // Each attachment in the snapshot must resolve to a staged file with the same attachment
        // id. The lookup reads _files directly and does not consult _removed.
        DraftFile[] files = snapshot.Attachments.Select(a =>
            _files.TryGetValue(a.HostToken, out DraftFile? f) && f.Descriptor.AttachmentId == a.AttachmentId
                ? f : throw new ProviderMailboxException("attachment_missing")).ToArray();
        // The limits are checked again on exactly the files the snapshot carries.
        if (files.Length > Capabilities.MaximumAttachmentCount || files.Sum(f => f.Length) > Capabilities.MaximumTotalAttachmentBytes)
            throw new ProviderMailboxException("attachment_limit");
        // Message-Id, In-Reply-To and References come from construction, never from the snapshot.
        return new(_draft.Value, Identity, snapshot.Subject, snapshot.HtmlBody, snapshot.PlainTextBody,
            snapshot.Recipients.Select(r => new DraftRecipient(r.TokenId, r.Field, r.RawText, r.Resolution,
                r.CanonicalAddress, r.SuggestionId)).ToArray(),
            files, snapshot.Importance, snapshot.Sensitivity, _messageId, _inReplyTo, _references, snapshot.SignatureId);
    }

    public async ValueTask<EmailDraftSaveReceipt> SaveDraftAsync(EmailDraftSaveRequest request, CancellationToken cancellationToken = default)
    {
        // Data runs before the try block, so a validation exception stops the save before anything
        // is written.
        byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(Data(request.Snapshot));
        try
        {
            // The editor's revision string is parsed with the invariant culture; a null revision
            // passes through as null. Text that is not a number throws FormatException before the
            // catalog is called.
            long? expected = request.ExpectedHostRevision is null
                ? null
                : long.Parse(request.ExpectedHostRevision.Value, CultureInfo.InvariantCulture);
            MailDraftInfo info = await _manager.DraftCatalog.SaveDraftAsync(_box,
                new(_draft.Value, 0, request.Snapshot.Subject, request.Snapshot.Fingerprint, "Draft", _messageId,
                    DateTimeOffset.UtcNow, null, null, false), expected, bytes, cancellationToken);
            // The catalog's numeric revision goes back to the editor as invariant text. A revision
            // of 7 becomes "7" and is parsed back to 7 on the next save.
            return new(_draft, EmailComposerOperationCompletion.Completed, info.UpdatedAt,
                new EmailDraftHostRevision(info.Revision.ToString(CultureInfo.InvariantCulture)),
                request.Snapshot.Fingerprint, Guid.NewGuid().ToString("N"), "Draft saved on this PC.");
        }
        finally
        {
            // The serialized JSON holds the body and recipients, so it is zeroed whether or not
            // the catalog call succeeds.
            CryptographicOperations.ZeroMemory(bytes);
        }
    }

    public async ValueTask<EmailDraftTerminalReceipt> SendAsync(EmailDraftSendRequest request, CancellationToken cancellationToken = default)
    {
        try
        {
            // Data is called only to validate the snapshot and its result is discarded. The queue
            // call receives just the draft id and the fingerprint.
            Data(request.Snapshot);
            MailDraftInfo info = await _manager.QueueOutgoingAsync(_box, _draft.Value,
                request.Snapshot.Fingerprint, cancellationToken);
            return new(request.OperationId, _draft, EmailDraftTerminalState.Queued,
                EmailComposerOperationCompletion.Completed, info.UpdatedAt, info.Receipt, message: "Queued in Outbox.");
        }
        catch (ProviderMailboxException error)
        {
            // Provider error codes are turned into user text. Every exception becomes a Failed
            // receipt instead of reaching the editor.
            return Failed(request, ErrorMessage(error.Code));
        }
        catch (OperationCanceledException)
        {
            return Failed(request, "Adding the message to Outbox stopped. Check Outbox or Drafts for its status.");
        }
        catch
        {
            return Failed(request, "The message could not be added to Outbox. Your draft remains saved.");
        }
    }

    /// <summary>
    /// Builds the outgoing RFC 5322 message from a saved draft and returns its serialized bytes.
    /// </summary>
    internal async Task<byte[]> BuildMimeAsync(SavedComposerDraft data, CancellationToken token)
    {
        using MimeMessage message = new()
        {
            Subject = data.Subject,
            Date = DateTimeOffset.UtcNow,
            MessageId = data.MessageId
        };
        message.From.Add(new MailboxAddress(_box.Name, _box.Address));
        foreach (DraftRecipient r in data.Recipients)
        {
            // The canonical address is used when present, otherwise the raw text. An address that
            // cannot be parsed fails the whole build.
            if (!MailboxAddress.TryParse(r.Canonical ?? r.Raw, out MailboxAddress? address))
                throw new ProviderMailboxException("invalid_recipient");
            // Any field other than To, Cc or Bcc is added to Reply-To.
            InternetAddressList list = r.Field == EmailRecipientField.To ? message.To
                : r.Field == EmailRecipientField.Cc ? message.Cc : r.Field == EmailRecipientField.Bcc ? message.Bcc
                : message.ReplyTo;
            list.Add(address);
        }
        // Reply-To addresses are left out of the count, so a message must have between 1 and 500
        // To, Cc or Bcc recipients.
        int recipients = message.To.Count + message.Cc.Count + message.Bcc.Count;
        if (recipients is < 1 or > 500) throw new ProviderMailboxException("invalid_recipient");
        if (!string.IsNullOrEmpty(data.InReplyTo)) message.InReplyTo = data.InReplyTo;
        // Only the last 100 reference ids are kept. With 130 references, the first 30 are dropped.
        foreach (string id in data.References.TakeLast(100)) message.References.Add(id);
        message.Importance = data.Importance switch
        {
            EmailDraftImportance.Low => MessageImportance.Low,
            EmailDraftImportance.High => MessageImportance.High,
            _ => MessageImportance.Normal
        };
        // The Sensitivity header is added only for values other than Normal. Any value that is not
        // Personal or Private is written as company-confidential.
        if (data.Sensitivity != EmailDraftSensitivity.Normal)
            message.Headers.Add("Sensitivity", data.Sensitivity == EmailDraftSensitivity.Personal ? "personal"
                : data.Sensitivity == EmailDraftSensitivity.Private ? "private" : "company-confidential");

        BodyBuilder body = new()
        {
            TextBody = data.Text,
            HtmlBody = string.IsNullOrWhiteSpace(data.Html) ? null : data.Html
        };
        // Every payload that is read is tracked here so the finally block can zero it, even after
        // a failure partway through.
        List<byte[]> loaded = [];
        try
        {
            foreach (DraftFile f in data.Files)
            {
                byte[] content = await _manager.DraftCatalog.ReadPayloadAsync(_box, "draft-file",
                    _draft.Value + "/" + f.Token, token) ?? throw new ProviderMailboxException("attachment_missing");
                loaded.Add(content);
                // The length and SHA-256 must match what StageBytesAsync recorded, so a changed or
                // truncated stored payload fails the build.
                if (content.Length != f.Length || Convert.ToHexString(SHA256.HashData(content)) != f.Hash)
                    throw new ProviderMailboxException("attachment_corrupt");
                // Inline files become linked resources, and their Content-Id is set to the staged
                // cid so the HTML can refer to them. Other files become ordinary attachments.
                MimeEntity e = (f.Inline ? body.LinkedResources : body.Attachments).Add(f.Name, content, ContentType.Parse(f.Type));
                if (f.Inline) e.ContentId = f.Cid;
            }
            message.Body = body.ToMessageBody();
            using MemoryStream output = new();
            await message.WriteToAsync(output, token);
            // The limit is applied to the fully encoded message: 40 MiB, which is 41,943,040
            // bytes, including the growth from transfer encoding.
            if (output.Length > 40L * 1024 * 1024) throw new ProviderMailboxException("message_size");
            return output.ToArray();
        }
        finally
        {
            // Only the loaded payload buffers are zeroed. The returned message bytes are left to
            // the caller.
            foreach (byte[] b in loaded) CryptographicOperations.ZeroMemory(b);
        }
    }

    /// <summary>
    /// A failure still reports the Queued terminal state, with a Failed completion and the given
    /// text.
    /// </summary>
    private EmailDraftTerminalReceipt Failed(EmailDraftSendRequest request, string message)
        => new(request.OperationId, _draft, EmailDraftTerminalState.Queued,
            EmailComposerOperationCompletion.Failed, DateTimeOffset.UtcNow, message: message);

    /// <summary>
    /// Scheduling is always rejected, with no change to the draft.
    /// </summary>
    public ValueTask<EmailDraftTerminalReceipt> ScheduleAsync(EmailDraftScheduleRequest request, CancellationToken cancellationToken = default)
        => ValueTask.FromResult(new EmailDraftTerminalReceipt(request.OperationId, _draft,
            EmailDraftTerminalState.Scheduled, EmailComposerOperationCompletion.Rejected, DateTimeOffset.UtcNow,
            message: "Scheduling is not available yet."));

    public async ValueTask<EmailDraftTerminalReceipt> DiscardAsync(EmailDraftDiscardRequest request, CancellationToken cancellationToken = default)
    {
        // If the catalog has no record of the draft, the discard reports Completed with a new GUID
        // as its receipt.
        MailDraftInfo? info = await _manager.DraftCatalog.DraftInfoAsync(_box, _draft.Value, cancellationToken);
        if (info is null)
            return new(request.OperationId, _draft, EmailDraftTerminalState.Discarded,
                EmailComposerOperationCompletion.Completed, DateTimeOffset.UtcNow, Guid.NewGuid().ToString("N"));
        // Any state other than "Draft", such as a queued message, is refused so that its delivery
        // record stays.
        if (info.State != "Draft")
            return new(request.OperationId, _draft, EmailDraftTerminalState.Discarded,
                EmailComposerOperationCompletion.Rejected, DateTimeOffset.UtcNow,
                message: "This draft has a delivery record and cannot be discarded here.");

        // The expected state "Draft" is passed along with the new state "Discarded".
        MailDraftInfo updated = await _manager.DraftCatalog.ChangeDraftStateAsync(
            _box, _draft.Value, "Draft", "Discarded", outgoing: null, notice: null, token: cancellationToken);
        return new(request.OperationId, _draft, EmailDraftTerminalState.Discarded,
            EmailComposerOperationCompletion.Completed, updated.UpdatedAt, updated.Receipt);
    }

    public ValueTask PopOutAsync(EmailComposerPopOutRequest request, CancellationToken cancellationToken = default)
        => ValueTask.CompletedTask;

    /// <summary>
    /// Maps provider error codes to user text; any code not listed falls through to the generic
    /// message.
    /// </summary>
    internal static string ErrorMessage(string code) => code switch
    {
        "connect_required" => "Reconnect this mailbox before sending or changing server mail.",
        "invalid_recipient" => "Check the recipient email addresses.",
        "credential_required" => "Sign in to this mailbox through Manage mailboxes, then try Send again. Your draft is saved.",
        "authentication_failed" => "This mailbox rejected sign-in. Reconnect through Manage mailboxes with its email password, then try Send again. Your draft is saved.",
        "delivery_unconfirmed" => "Delivery is unconfirmed. Check Sent Items before making another copy; this draft will not be resent automatically.",
        "send_rejected" => "The server did not accept the message. Your draft is saved; check the account and recipients before retrying.",
        "message_size" => "The message exceeds WorkMail's supported message size.",
        "draft_conflict" => "This draft changed elsewhere. Reopen the saved draft before sending.",
        "action_uncertain" => "The server action is unconfirmed and will not be repeated automatically. Refresh the source and destination to check where the message is.",
        "already_in_folder" => "The message is already in that folder. Permanent deletion is not offered here.",
        "already_in_trash" => "This message is already in Deleted Items.",
        "folder_action_pending" => "This message is already part of a queued folder change.",
        "folder_action_limit" => "There are too many mailbox changes waiting to sync. Try again after some finish.",
        "safe_move_unavailable" => "This server cannot safely move just the selected message.",
        "destination_unavailable" => "The destination folder is unavailable. Use Move to choose a folder.",
        _ => "The action could not complete. Your retained original and saved draft are preserved."
    };
}
