/*
 * Builds a per-message set of typed search fields, either from a provider header or from a saved
 * original message, and turns that set into index fields. Later calls on the same document change
 * it in place: they replace folder, state, date and size metadata, add attachment text, or add
 * fields parsed from raw MIME headers. LocalSearchClause holds one query term and parses its date
 * or size boundary and whether it is a bare address when the record is built.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using MimeKit;
using MimeKit.Utils;
using SelveNex.LocalStore;
using SelveNex.Providers;

namespace SelveNex.Intelligence;
internal sealed class LocalSearchDocument
{
    /// <summary>
    /// Kept in insertion order and allowed to hold repeats, so a field such as From can carry both
    /// the display name and the address.
    /// </summary>
    private readonly List<LocalSearchValue> _fields = new();
    internal IReadOnlyList<LocalSearchValue> Fields => _fields;
    internal string DisplaySender { get; private set; } = ""; internal string DisplaySubject { get; private set; } = ""; internal DateTimeOffset? ReceivedAt { get; private set; }
    internal long? Size { get; private set; }
    internal bool BodyUnavailable { get; private set; }
    internal IReadOnlyList<LocalIndexField> ToIndexFields() => _fields.Select(v => new LocalIndexField(v.IndexName, v.Value)).ToArray();
    /// <summary>
    /// Null, empty and whitespace values are dropped here, so callers can pass optional values such
    /// as a missing mailbox name without checking them first.
    /// </summary>
    private void Add(MailSearchField field, string value, string? headerName = null) { if (!string.IsNullOrWhiteSpace(value)) _fields.Add(new(field, value, headerName)); }
    private void AddMany(MailSearchField field, IEnumerable<string>? values) { if (values != null) foreach (var value in values) Add(field, value); }
    private void AddFolderAndState(string? folder, bool unread, bool flagged)
    {
        Add(MailSearchField.Folder, folder); Add(MailSearchField.ReadState, unread ? "unread" : "read"); Add(MailSearchField.FlagState, flagged ? "flagged" : "unflagged");
    }
    /// <summary>
    /// The date is converted to UTC and written in round-trip "O" form with a +00:00 offset, so
    /// equal instants produce equal strings whatever offset the source used.
    /// </summary>
    private void AddDate(MailSearchField field, DateTimeOffset? date) { if (date is { } value) Add(field, value.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture)); }
    private void AddSize(long? bytes)
    {
        // Size is recorded even when it is null, which clears any earlier value.
        Size = bytes;
        if (bytes is { } value) Add(MailSearchField.Size, value.ToString(CultureInfo.InvariantCulture));
    }
    internal static LocalSearchDocument FromHeader(ProviderHeader h, ProviderMailbox? mailbox = null)
    {
        var d = new LocalSearchDocument { DisplaySender = h.Sender, DisplaySubject = h.Subject, ReceivedAt = h.ReceivedAt };
        d.Add(MailSearchField.From, h.Sender); d.Add(MailSearchField.From, h.Address); d.Add(MailSearchField.Subject, h.Subject);
        d.Add(MailSearchField.To, h.Recipients); d.Add(MailSearchField.Cc, h.Cc); d.AddFolderAndState(h.Folder, h.Unread, h.Flagged);
        d.AddDate(MailSearchField.ReceivedDate, h.ReceivedAt); d.AddDate(MailSearchField.SentDate, h.SentAt);
        // An estimated size is passed as null, so only exact sizes become searchable.
        d.AddSize(h.SizeIsExact ? h.Size : null); d.Add(MailSearchField.Mailbox, mailbox?.Name); d.Add(MailSearchField.Mailbox, mailbox?.Address);
        return d;
    }
    internal static LocalSearchDocument FromOriginal(StoredMailMessage message, string? mailboxName = null, string? mailboxAddress = null, string? folder = null, long? size = null)
    {
        var content = message.Content; var text = content.Text;
        var d = new LocalSearchDocument { DisplaySender = text.Sender, DisplaySubject = text.Subject, ReceivedAt = text.ReceivedAt };
        // An explicit folder name takes priority over the stored folder value.
        d.AddFolderAndState(folder ?? message.Folder.ToString(), message.IsUnread, message.IsFlagged);
        d.Add(MailSearchField.From, text.Sender); d.Add(MailSearchField.From, text.Address); d.Add(MailSearchField.Subject, text.Subject);
        d.AddMany(MailSearchField.To, text.To); d.AddMany(MailSearchField.Cc, text.Cc); d.AddMany(MailSearchField.Bcc, text.Bcc);
        var searchableBody = SavedBodyCoverage.SearchableBody(text.Body, text.BodySearchState, content.SourceNamespace);
        // A null searchable body marks the body as unavailable instead of indexing nothing
        // silently.
        d.BodyUnavailable = searchableBody is null;
        d.Add(MailSearchField.Body, searchableBody); d.Add(MailSearchField.Category, text.Category);
        d.Add(MailSearchField.MessageId, text.RfcMessageId); d.Add(MailSearchField.MessageId, text.Thread?.MessageId);
        d.Add(MailSearchField.InReplyTo, text.Thread?.InReplyTo); d.AddMany(MailSearchField.References, text.Thread?.References); d.Add(MailSearchField.ReturnPath, text.Thread?.ReturnPath);
        d.AddDate(MailSearchField.ReceivedDate, text.ReceivedAt); d.AddSize(size); d.Add(MailSearchField.Mailbox, mailboxName); d.Add(MailSearchField.Mailbox, mailboxAddress);
        d.Add(MailSearchField.AttachmentPresence, content.Attachments.Length > 0 ? "attachment" : "none");
        foreach (var a in content.Attachments)
        {
            // Only text after the last dot becomes the extension: "a.tar.gz" gives "gz", "name."
            // gives none, and ".env" gives "env".
            d.Add(MailSearchField.AttachmentName, a.FileName); var dot = a.FileName.LastIndexOf('.'); if (dot >= 0 && dot + 1 < a.FileName.Length) d.Add(MailSearchField.AttachmentExtension, a.FileName[(dot + 1)..]);
            d.Add(MailSearchField.AttachmentType, a.ContentType); d.Add(MailSearchField.AttachmentSize, a.Length?.ToString(CultureInfo.InvariantCulture));
        }
        return d;
    }
    internal LocalSearchDocument WithFolder(string folder) { _fields.RemoveAll(v => v.Field == MailSearchField.Folder); Add(MailSearchField.Folder, folder); return this; }
    internal LocalSearchDocument WithProviderHeader(ProviderHeader header)
    {
        // Folder and read and flag states are always replaced. The received date is replaced only
        // when the header has one, and the size only when it is exact. All header-derived fields
        // are then appended, so sender and subject values may appear twice.
        var metadata = FromHeader(header); _fields.RemoveAll(v => v.Field is MailSearchField.Folder or MailSearchField.ReadState or MailSearchField.FlagState ||
            (header.ReceivedAt != null && v.Field == MailSearchField.ReceivedDate) || (header.SizeIsExact && v.Field == MailSearchField.Size));
        _fields.AddRange(metadata.Fields);
        // Display values change only when the header supplies non-blank text.
        if (!string.IsNullOrWhiteSpace(header.Sender)) DisplaySender = header.Sender; if (!string.IsNullOrWhiteSpace(header.Subject)) DisplaySubject = header.Subject;
        ReceivedAt = header.ReceivedAt ?? ReceivedAt; if (header.SizeIsExact) Size = header.Size; return this;
    }
    internal LocalSearchDocument WithAttachmentText(IEnumerable<string>? texts) { AddMany(MailSearchField.AttachmentText, texts); return this; }
    internal LocalSearchDocument WithMimeHeaders(byte[] rawMime, CancellationToken token)
    {
        // The scan for the end of the header block covers at most the first 1048576 bytes and
        // starts at index 1, because each check looks back at earlier bytes.
        var end = Math.Min(rawMime.Length, 1048576); var complete = false;
        for (var index = 1; index < end; index++)
        {
            // Cancellation is checked once every 16384 bytes to keep the loop cheap.
            if ((index & 0x3fff) == 0) token.ThrowIfCancellationRequested();
            // A header block ends at LF LF or LF CR LF, and end includes the final newline.
            if (rawMime[index] == '\n' && (rawMime[index - 1] == '\n' || (index >= 2 && rawMime[index - 1] == '\r' && rawMime[index - 2] == '\n')))
            { end = index + 1; complete = true; break; }
        }
        // An error is raised only when no blank line is found and the input is larger than the
        // limit. Shorter input with no blank line is parsed whole.
        if (!complete && rawMime.Length > 1048576) throw new LocalMailStoreException("Saved MIME headers exceed the search limit. Coverage is incomplete.");
        try
        {
            using var input = new MemoryStream(rawMime, 0, end, false);
            var headers = HeaderList.Load(new ParserOptions { MaxMimeDepth = 32 }, input, token);
            // The header count is also capped, at 8192 entries.
            if (headers.Count > 8192) throw new LocalMailStoreException("Saved MIME headers exceed the search limit. Coverage is incomplete.");
            foreach (var header in headers)
            {
                token.ThrowIfCancellationRequested(); var value = header.Value;
                // Every header is indexed under the generic Header field, tagged with its field
                // name, even when it is also mapped to a specific field below.
                Add(MailSearchField.Header, value, header.Field);
                var field = header.Id switch
                {
                    HeaderId.From => MailSearchField.From, HeaderId.To => MailSearchField.To, HeaderId.Cc => MailSearchField.Cc, HeaderId.Bcc => MailSearchField.Bcc,
                    HeaderId.ReplyTo => MailSearchField.ReplyTo, HeaderId.MessageId => MailSearchField.MessageId, HeaderId.InReplyTo => MailSearchField.InReplyTo,
                    HeaderId.References => MailSearchField.References,
                    HeaderId.ReturnPath => MailSearchField.ReturnPath, _ => (MailSearchField?)null
                };
                if (field is { } f) Add(f, value);
                // A Date header that cannot be parsed adds no SentDate.
                if (header.Id == HeaderId.Date && DateUtils.TryParse(value, out var when)) AddDate(MailSearchField.SentDate, when);
            }
        }
        catch (FormatException exception)
        {
            // Parser format errors become a store exception that states the coverage is
            // incomplete.
            throw new LocalMailStoreException("Saved MIME headers could not be searched safely. Coverage is incomplete.", exception);
        }
        // The size comes from the full raw MIME length, not just the header block.
        AddSize(rawMime.LongLength); return this;
    }
}
internal sealed record LocalSearchClause(MailSearchField? Field, string Value, string? HeaderName = null)
{
    /// <summary>
    /// Only After and Before clauses compute a date boundary. All other clauses get 0.
    /// </summary>
    internal long DateBoundary { get; } = Field is MailSearchField.After or MailSearchField.Before ? RetainedSearchRequest.Date(Value) : 0;
    /// <summary>
    /// Size clauses need a numeric value; for example "abc" makes long.Parse throw while the record
    /// is being built.
    /// </summary>
    internal long SizeBoundary { get; } = Field is MailSearchField.Size or MailSearchField.Smaller or MailSearchField.Larger ? long.Parse(Value, CultureInfo.InvariantCulture) : 0;
    internal bool IsAddress { get; } = (Value.IndexOf('@') is var at and > 0) && at < Value.Length - 1 && MimeKit.MailboxAddress.TryParse(Value, out var address) && Value.Equals(address.Address, StringComparison.OrdinalIgnoreCase);
}
