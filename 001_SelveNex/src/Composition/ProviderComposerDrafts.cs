/*
 * Builds composer session factories for new messages, replies, reply-alls and forwards from a
 * provider mailbox, and rebuilds them from saved drafts. CreateAsync opens the original message
 * and derives recipients, subject, quoted HTML and plain-text bodies and threading headers from
 * it. For forwards it also stages copies of the attachments, and it disposes the original when
 * done. RestoreAsync checks the draft's catalog state, reads and validates the JSON snapshot
 * through ReadSnapshotAsync, and reseeds the editor with the catalog revision. Text taken from
 * message headers passes through SafeHeader before it reaches the editor.
 */
using Ixberex.Editor.Email.Composer;
using SelveNex.Intelligence;
using SelveNex.Providers;
using MimeKit;
using System.Buffers;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;

namespace SelveNex.Composition;


internal static class ProviderComposerDrafts
{
    internal static async Task<IMailComposerSessionFactory> CreateAsync(
        ProviderMailboxManager manager, ProviderMailbox box, ProviderHeader? header, MailMessageAction kind, CancellationToken token)
    {
        // The new Message-ID is a random GUID at the part of the mailbox address after its first
        // '@', so the address must contain '@' or the indexing throws.
        var id = EmailDraftId.Create(); string messageId = $"{Guid.NewGuid():N}@{box.Address.Split('@')[1]}";
        // With no source header the draft starts blank, with a null draft id and no recipients,
        // threading or files.
        if (header is null) return new ProviderComposerFactory(manager, box, new EmailDraftSeed(null, box.ConnectionId.ToString("N"), null, "", "", "", null, null), messageId, null, null, null, null);
        // The original is also held in a nullable local so the finally block can dispose it on
        // every exit path.
        var (opened, original) = await manager.OpenOriginalForComposeAsync(box, header, token).ConfigureAwait(false); MimeMessage? original_ = original;
        try
        {
            if (kind is MailMessageAction.Reply or MailMessageAction.ReplyAll) await manager.BeginManualReplyAsync(box, original.MessageId, original.References, token);
            var recipients = ReplyRecipients(original, box.Address, kind); string subject = SafeHeader(original.Subject ?? header.Subject);
            // Compares against the prefix without its trailing space, case-insensitively: "RE: hi"
            // stays as is, while "hi" becomes "Re: hi".
            string prefix = kind == MailMessageAction.Forward ? "Fwd: " : "Re: "; if (!subject.StartsWith(prefix.Trim(),StringComparison.OrdinalIgnoreCase)) subject = $"{prefix}{subject}";
            string header_ = $"From: {SafeHeader(original.From.ToString())}\r\nDate: {original.Date:g}\r\nSubject: {SafeHeader(original.Subject ?? header.Subject)}\r\nTo: {SafeHeader(original.To.ToString())}\r\n\r\n";
            string raw = header_ + opened.Body;
            string quote = "\r\n\r\n" + raw;
            string? quotedHtml = QuotedMessageHtml.TryFormat(original.HtmlBody);
            // If the HTML quote cannot be formatted, the whole raw text is encoded inside the pre
            // block. Otherwise only the header block is, and the formatted HTML follows it. Either
            // way, the pre element opened on the next line is closed here.
            string body = quotedHtml is null ? WebUtility.HtmlEncode(raw) + "</pre>" : WebUtility.HtmlEncode(header_) + "</pre>" + quotedHtml;
            string html = "<html><body><p></p><blockquote><pre style=\"white-space:pre-wrap\">" + body + "</blockquote></body></html>";
            string? inReplyTo = kind == MailMessageAction.Forward ? null : original.MessageId;
            // Appends the original's Message-ID to its References and keeps the last 100. For
            // example, 120 references plus the id gives 121, so the oldest 21 are dropped.
            var references = kind == MailMessageAction.Forward ? Array.Empty<string>() : original.References.Concat(string.IsNullOrEmpty(original.MessageId) ? [] : [original.MessageId!]).TakeLast(100).ToArray();
            var files = new List<DraftFile>();
            if (kind == MailMessageAction.Forward)
            {
                // The staging host exists only to store forwarded attachment bytes under this
                // draft id and Message-ID before any factory exists.
                var staging = new ProviderComposerHost(manager, box, id, messageId, null, Array.Empty<string>(), Array.Empty<DraftFile>());
                foreach (var part in original.Attachments)
                {
                    using MemoryStream bytes = new(); string filename; string type;
                    if (part is MimePart bodyPart && bodyPart.Content is not null) { filename = SafeFileName(bodyPart.FileName); type = bodyPart.ContentType.MimeType; await bodyPart.Content.DecodeToAsync(bytes, token); }
                    else if (part is MessagePart nested && nested.Message is not null) { filename = "Attached message.eml"; type = "message/rfc822"; await nested.Message.WriteToAsync(bytes,token); }
                    else continue;
                    // The 25 MiB limit (26,214,400 bytes) applies to each attachment after
                    // decoding, and one oversized part aborts the whole forward.
                    if (bytes.Length > 25L*1024*1024) throw new ProviderMailboxException("attachment_limit");
                    byte[] content = bytes.ToArray();
                    // The copied buffer is zeroed whether staging succeeds or throws.
                    try { files.Add(await staging.StageBytesAsync(filename,type,content,false,token)); }
                    finally { CryptographicOperations.ZeroMemory(content); }
                }
            }
            var seed = new EmailDraftSeed(id, box.ConnectionId.ToString("N"), recipients, subject, html, quote, files.Select(f => f.Descriptor));
            return new ProviderComposerFactory(manager, box, seed, messageId, inReplyTo, references, files, kind is MailMessageAction.Reply or MailMessageAction.ReplyAll ? new MailAiSource(header.Subject, header.Sender, opened.Body) : null);
        }
        finally { original_?.Dispose(); }
    }
    /// <summary>
    /// The set of used addresses starts with the mailbox's own address and compares
    /// case-insensitively, so the user and any duplicates are never added. Reply-To wins over From.
    /// If that yields nobody, as when replying to one's own sent message, the original To list is
    /// used instead. Reply-all then adds To and Cc.
    /// </summary>
    internal static IReadOnlyList<EmailRecipientToken> ReplyRecipients(MimeMessage original, string own, MailMessageAction kind)
    {
        if (kind == MailMessageAction.Forward) return [];
        var result = new List<EmailRecipientToken>(); var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { own };
        void Add(IEnumerable<MailboxAddress> addresses, EmailRecipientField field)
        { foreach (var a in addresses) if (used.Add(a.Address)) result.Add(EmailRecipientToken.FromSuggestion(field, new EmailRecipientSuggestion(Guid.NewGuid().ToString("N"), SafeHeader(a.Name), a.Address))); }
        Add(original.ReplyTo.Mailboxes.Any() ? original.ReplyTo.Mailboxes : original.From.Mailboxes, EmailRecipientField.To);
        if (result.Count == 0) Add(original.To.Mailboxes,EmailRecipientField.To);
        if (kind == MailMessageAction.ReplyAll) { Add(original.To.Mailboxes,EmailRecipientField.To); Add(original.Cc.Mailboxes,EmailRecipientField.Cc); }
        if (result.Count == 0) throw new ProviderMailboxException("reply_address_missing");
        return result;
    }
    internal static async Task<IMailComposerSessionFactory> RestoreAsync(ProviderMailboxManager manager, ProviderMailbox box, string id, CancellationToken token)
    {
        MailDraftInfo info = await manager.DraftCatalog.DraftInfoAsync(box,id,token) ?? throw new ProviderMailboxException("draft_missing");
        // Only catalog entries whose state is exactly "Draft" can be reopened. Any other state is
        // rejected.
        if (info.State != "Draft") throw new ProviderMailboxException("delivery_unconfirmed");
        SavedComposerDraft saved = await ReadSnapshotAsync(manager, box, id, token).ConfigureAwait(false);
        // The catalog revision is passed as an invariant-culture string, so the editor starts
        // acknowledged at the stored revision.
        var seed = new EmailDraftSeed(
            EmailDraftId.Parse(saved.Id), saved.Identity,
            saved.Recipients.Select(r => EmailRecipientToken.Restore(r.Id, r.Field, r.Raw, r.Resolution, r.SuggestionId, r.Canonical)),
            saved.Subject, saved.Html, saved.Text, saved.Files.Select(f => f.Descriptor), saved.SignatureId, saved.Importance, saved.Sensitivity,
            acknowledgedHostRevision: new EmailDraftHostRevision(info.Revision.ToString(CultureInfo.InvariantCulture)));
        return new ProviderComposerFactory(manager, box, seed, saved.MessageId, saved.InReplyTo, saved.References, saved.Files);
    }

    internal static async Task<SavedComposerDraft> ReadSnapshotAsync(ProviderMailboxManager manager, ProviderMailbox box, string id, CancellationToken token)
    {
        // The payload buffer is zeroed in the finally block, after a successful parse and also
        // after a parse or validation failure.
        byte[] bytes = await manager.DraftCatalog.ReadPayloadAsync(box,"draft",id,token).ConfigureAwait(false) ?? throw new ProviderMailboxException("draft_missing");
        try
        {
            SavedComposerDraft saved = System.Text.Json.JsonSerializer.Deserialize<SavedComposerDraft>(bytes) ?? throw new ProviderMailboxException("draft_corrupt");
            // The snapshot must name the requested id and this mailbox's connection in the same
            // "N" format CreateAsync writes; otherwise it is refused as a conflict.
            if (saved.Id != id || saved.Identity != box.ConnectionId.ToString("N")) throw new ProviderMailboxException("draft_conflict");
            return saved;
        } finally { CryptographicOperations.ZeroMemory(bytes); }
    }
    /// <summary>
    /// Null becomes empty. Control characters, CR and LF included, are removed, and at most 2048
    /// characters are kept.
    /// </summary>
    private static string SafeHeader(string value)=> new((value ?? "").Where(c => !char.IsControl(c)).Take(2048).ToArray());
    /// <summary>
    /// Directory parts are dropped, so "../x/report.pdf" becomes "report.pdf". A name that is null,
    /// empty or only whitespace becomes "Attachment".
    /// </summary>
    private static string SafeFileName(string value)=> Path.GetFileName(value ?? "Attachment") is var n && !string.IsNullOrWhiteSpace(n) ? SafeHeader(n) : "Attachment";
}
internal sealed record DraftRecipient(string Id, EmailRecipientField Field, string Raw, EmailRecipientResolution Resolution, string Canonical, string? SuggestionId = null);
internal sealed record DraftFile(string Id, string Token, string Name, string Type, long Length, bool Inline, string? Cid, string?Hash)
{
    /// <summary>
    /// Builds a new editor attachment descriptor on each access, copying every field in order.
    /// </summary>
    internal EmailDraftAttachment Descriptor => new(Id, Token, Name, Type, Length, Inline, Cid, Hash);
}
