/*
 * Reads one account's mail archive from a fixed HTTPS origin and rejects any response that differs
 * from the expected shape, order or totals. Each public method builds a request path under the
 * account root and hands `GetAsync` a parser lambda. The lambda checks the JSON and builds the
 * result records, throwing the exception from `ArchiveReadJson.Invalid` on any mismatch. Message
 * bodies and attachments arrive in several pages. Those two methods authorize once through
 * `AuthorizeAsync` and reuse that session id for every page, under one token that fires on a
 * two-minute deadline, on caller cancellation or on session revocation.
 */
using System.Collections;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Text;
using System.Text.Json;

namespace SelveNex.ArchiveRead;

internal sealed partial class HttpMailArchiveReader : IMailArchiveReader, IDisposable
{
    /// <summary>
    /// The only origin accepted. `AuthorizeAsync` rejects any session issued for a different
    /// origin.
    /// </summary>
    private readonly Uri _origin;
    /// <summary>
    /// Supplies per-subject sessions. Each one is re-checked by `AuthorizeAsync` before it is used.
    /// </summary>
    private readonly IArchiveReadAuthorizationProvider _authorization;
    private readonly HttpClient _client;
    private readonly TimeSpan _timeout;

    /// <summary>
    /// `testHandler` replaces the default handler when given. `timeout` defaults to 20 seconds and
    /// must lie in the range (0, 20 s].
    /// </summary>
    internal HttpMailArchiveReader(Uri origin, IArchiveReadAuthorizationProvider authorization, HttpMessageHandler? testHandler = null, TimeSpan? timeout = null)
    {
        if (!origin.IsAbsoluteUri || origin.Scheme != Uri.UriSchemeHttps || !origin.IsDefaultPort
            || origin.UserInfo.Length != 0 || origin.AbsolutePath != "/" || origin.Query.Length != 0 || origin.Fragment.Length != 0)
            throw new ArgumentException("An explicitly reviewed HTTPS service origin is required.");
        _origin = origin;
        _authorization = authorization ?? throw new ArgumentNullException(nameof(authorization));
        _timeout = timeout ?? TimeSpan.FromSeconds(20);
        if (_timeout <= TimeSpan.Zero || _timeout > TimeSpan.FromSeconds(20)) throw new ArgumentOutOfRangeException(nameof(timeout));
        // Redirects, cookies, ambient credentials and automatic decompression are all turned off,
        // so each response comes straight from the configured origin exactly as sent.
        var handler = testHandler ?? new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            UseCookies = false,
            Credentials = null,
            AutomaticDecompression = DecompressionMethods.None,
        };
        _client = new(handler) { Timeout = TimeSpan.FromSeconds(20) };
    }

    /// <summary>
    /// Every account-scoped path starts here. The account id goes through `ArchiveReadJson.Opaque`
    /// before it is placed in the path.
    /// </summary>
    private static string Root(ArchiveReadTarget t) => "canonical-archive/v1/accounts/" + ArchiveReadJson.Opaque(t.AccountId);

    /// <summary>
    /// Builds the processing path for one connection generation. It throws when the generation is
    /// below 1 or the source namespace is not one of the four listed values. `&amp;&amp;` binds
    /// tighter than `||`, so the namespace test is all four inequalities taken together.
    /// </summary>
    private static string Connection(ArchiveReadTarget t, ArchiveConnection c)
    {
        if (c.Generation < 1 || c.SourceNamespace !=
                "graph-immutable-v1" && c.SourceNamespace != "gmail-message-v1" && c.SourceNamespace != "imap-uid-v1" && c.SourceNamespace != "client-retained-v1")
            throw ArchiveReadJson.Invalid();
        return Root(t) + "/connections/" + ArchiveReadJson.Opaque(c.BindingId) + "/generations/" + c.Generation.ToString(CultureInfo.InvariantCulture) + "/processing";
    }
    /// <summary>
    /// Builds the query string, which always starts with "?limit=", so callers can append more
    /// parameters with "&amp;". The limit must be between 1 and 100. A cursor, when present, must
    /// be 1 to 1024 characters of ASCII letters, digits, '-', '.' or '_'. For example, limit 50
    /// with cursor "a.b" gives "?limit=50&amp;cursor=a.b".
    /// </summary>
    private static string Paging(string? cursor, int limit)
    {
        if (limit is < 1 or > 100 ||
            cursor is not null && (cursor.Length is < 1 or > 1024
            || cursor.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not '-' and not '.' and not '_'))) throw ArchiveReadJson.Invalid();
        return "?limit=" + limit.ToString(CultureInfo.InvariantCulture)
            + (cursor is null ? "" : "&cursor=" + Uri.EscapeDataString(cursor));
    }

    /// <summary>
    /// Lists the accounts visible to `subject`. The list may hold at most 100 entries, and its ids
    /// must be distinct under ordinal comparison.
    /// </summary>
    public Task<ArchiveAccounts> AccountsAsync(string subject, CancellationToken token = default) => GetAsync(
        subject, "canonical-archive/v1/accounts", n =>
        {
            ArchiveReadJson.Exact(n, "accounts", "truncated");
            var accounts = ArchiveReadJson.Array(n.GetProperty("accounts"), 100)
                .Select(x => { ArchiveReadJson.Exact(x, "account_id"); return ArchiveReadJson.Opaque(ArchiveReadJson.Text(x.GetProperty("account_id"), 2048)); }).ToArray();
            if (accounts.Distinct(StringComparer.Ordinal).Count() != accounts.Length) throw ArchiveReadJson.Invalid();
            var truncated = n.GetProperty("truncated").GetBoolean();
            // `truncated` is accepted only on a full page of exactly 100 accounts. A short list
            // cannot claim that more accounts exist.
            if (truncated && accounts.Length != 100) throw ArchiveReadJson.Invalid();
            return new ArchiveAccounts(accounts, truncated);
        }, token);

    /// <summary>
    /// `kind` is limited to four literals, which is why it can be appended to the query without
    /// escaping. The page size is fixed at 50.
    /// </summary>
    public Task<RecoveryPage> RecoveryAsync(ArchiveReadTarget target, string kind, string? cursor, CancellationToken token) =>
        kind is not "original-message" and not "archival-wrapper" and not "indexed-text" and not "metadata-only" ? throw ArchiveReadJson.Invalid() :
        GetAsync(target.VerifiedSubject, Root(target) + "/messages" + Paging(cursor, 50) + "&include_recovery=true&recovery_kind=" + kind, n =>
        {
            ValidateList(n, target);
            var items = ArchiveReadJson.Array(n.GetProperty("items"), 50).Select(x =>
            {
                // Each item carries the normal message fields plus one `recovery` object. That
                // object must be the primary part, with `part_index` 0, and must carry the
                // requested kind.
                ArchiveReadJson.Exact(x, [.. ArchiveReadJson.MessageFields, "recovery"]);
                var r = x.GetProperty("recovery");
                ArchiveReadJson.Exact(r, "recovery_id", "kind", "role", "part_index", "historical_message_id", "historical_date_utc", "constructed_at_utc",
                    "source_folder", "uidvalidity", "uid", "source_sha256", "artifact_sha256", "retained_sha256");
                ArchiveReadJson.Equal(r.GetProperty("kind"), kind); ArchiveReadJson.Equal(r.GetProperty("role"), "primary");
                if (ArchiveReadJson.Number(r.GetProperty("part_index"), 33554432) != 0) throw ArchiveReadJson.Invalid();
                var date = ArchiveReadJson.Time(r.GetProperty("historical_date_utc")) ?? throw ArchiveReadJson.Invalid();
                // `constructed_at_utc` must be null exactly when the kind is "original-message".
                // Every other kind must carry a construction time.
                if ((ArchiveReadJson.Time(r.GetProperty("constructed_at_utc")) is null) != (kind == "original-message")) throw ArchiveReadJson.Invalid();
                ArchiveReadJson.Hash(ArchiveReadJson.Text(r.GetProperty("recovery_id"), 2048));
                ArchiveReadJson.Hash(ArchiveReadJson.Text(r.GetProperty("source_sha256"), 2048));
                ArchiveReadJson.Hash(ArchiveReadJson.Text(r.GetProperty("artifact_sha256"), 2048));
                var messageId = ArchiveReadJson.Text(r.GetProperty("historical_message_id"), 998);
                var folder = ArchiveReadJson.Text(r.GetProperty("source_folder"), 1024);
                var validity = (uint)ArchiveReadJson.Number(r.GetProperty("uidvalidity"), uint.MaxValue);
                var uid = (uint)ArchiveReadJson.Number(r.GetProperty("uid"), uint.MaxValue);
                // Message id and folder must be non-empty and free of control characters.
                // UIDVALIDITY and UID must be nonzero, and both fit in 32 bits because the number
                // limit is `uint.MaxValue`.
                if (messageId.Length == 0 || messageId.Any(char.IsControl) || folder.Length == 0 || folder.Any(char.IsControl) || validity == 0 || uid == 0)
                    throw ArchiveReadJson.Invalid();
                return new RecoveredArchiveItem(ArchiveReadJson.Message(x), kind, date, folder, validity, uid,
                    ArchiveReadJson.Hash(ArchiveReadJson.Text(r.GetProperty("retained_sha256"), 2048)));
            }).ToArray();
            var next = PageCursor(n, items.Select(i => i.Message), cursor, 50);
            return new RecoveryPage(items, next);
        }, token);

    /// <summary>
    /// Shared header check for message listings. It confirms the account, the fixed descending
    /// archive-id order and the retained-revisions view, and that the server does not claim the
    /// archive is complete.
    /// </summary>
    private static void ValidateList(JsonElement n, ArchiveReadTarget target)
    {
        ArchiveReadJson.Exact(n, "account_id", "items", "next_cursor", "order", "view", "consistency", "archive_complete");
        ArchiveReadJson.Equal(n.GetProperty("account_id"), target.AccountId); ArchiveReadJson.Equal(n.GetProperty("order"), "archive_id_desc");
        ArchiveReadJson.Equal(n.GetProperty("view"), "retained_revisions"); ArchiveReadJson.Equal(n.GetProperty("consistency"), "best_effort");
        ArchiveReadJson.False(n.GetProperty("archive_complete"));
    }
    /// <summary>
    /// Message ids must parse as unsigned integers and be strictly descending. [9,7,3] passes,
    /// while [9,9] (removed by `Distinct`) and [3,7] fail. A next cursor is accepted only on a full
    /// page and must differ from the cursor just used, which keeps paging from looping on the same
    /// cursor.
    /// </summary>
    private static string? PageCursor(JsonElement n, IEnumerable<ArchiveMessage> items, string? cursor, int limit)
    {
        var ids = items.Select(x => ulong.Parse(x.Id, CultureInfo.InvariantCulture)).ToArray();
        if (!ids.SequenceEqual(ids.Distinct().OrderDescending())) throw ArchiveReadJson.Invalid();
        var next = ArchiveReadJson.Cursor(n.GetProperty("next_cursor"));
        if (next is not null && (next == cursor || ids.Length != limit)) throw ArchiveReadJson.Invalid();
        return next;
    }

    /// <summary>
    /// `limit` is checked by `Paging` before the request. The same value also caps the item array
    /// and drives the full-page rule in `PageCursor`.
    /// </summary>
    public Task<ArchiveMessagePage> MessagesAsync(ArchiveReadTarget target, string? cursor = null, int limit = 50, CancellationToken token = default) =>
        GetAsync(target.VerifiedSubject, Root(target) + "/messages" + Paging(cursor, limit), n =>
        {
            ValidateList(n, target);
            var items = ArchiveReadJson.Array(n.GetProperty("items"), limit).Select(x =>
            {
                ArchiveReadJson.Exact(x, ArchiveReadJson.MessageFields);
                return ArchiveReadJson.Message(x);
            }).ToArray();
            var next = PageCursor(n, items, cursor, limit);
            return new ArchiveMessagePage(items, next);
        }, token);

    /// <summary>
    /// The id goes through `ArchiveReadJson.Id` before entering the path. The returned message must
    /// carry that same id.
    /// </summary>
    public Task<ArchiveMessageDetail> MessageAsync(ArchiveReadTarget target, string id, CancellationToken token = default) =>
        GetAsync(target.VerifiedSubject, Root(target) + "/messages/" + ArchiveReadJson.Id(id), n =>
        {
            ArchiveReadJson.Exact(n, [.. ArchiveReadJson.MessageFields, "account_id", "attachments"]);
            ArchiveReadJson.Equal(n.GetProperty("account_id"), target.AccountId);
            var m = ArchiveReadJson.Message(n); if (m.Id != id) throw ArchiveReadJson.Invalid();
            var attachments = ArchiveReadJson.Array(n.GetProperty("attachments"), 128).Select(x =>
            {
                ArchiveReadJson.Exact(x, "attachment_id", "file_name", "content_type", "size_bytes", "sha256", "name_truncated");
                return new ArchiveAttachment(
                    ArchiveReadJson.Id(ArchiveReadJson.Text(x.GetProperty("attachment_id"), 2048)), ArchiveReadJson.Optional(x.GetProperty("file_name"), 2048),
                    ArchiveReadJson.Text(x.GetProperty("content_type"), 255), (int)ArchiveReadJson.Number(x.GetProperty("size_bytes"), 33554432),
                    ArchiveReadJson.Hash(ArchiveReadJson.Text(x.GetProperty("sha256"), 2048)), x.GetProperty("name_truncated").GetBoolean());
            }).ToArray();
            // The attachment list must match the count given in the message header, with no
            // repeated attachment ids. At most 128 entries are read.
            if (attachments.Length != m.AttachmentCount || attachments.Select(x => x.Id).Distinct().Count() != attachments.Length) throw ArchiveReadJson.Invalid();
            return new ArchiveMessageDetail(m, attachments);
        }, token);

    /// <summary>
    /// Returns null when the server reports no body of that format, and otherwise the whole body
    /// joined from pages. Offsets and page sizes are counted in Unicode scalar values, not UTF-16
    /// chars. For example, a total of 300000 means a page at offset 0 with 262144 scalars and
    /// `next_offset` 262144, then a page of 37856 scalars with a null `next_offset`.
    /// </summary>
    public async Task<string?> BodyAsync(ArchiveReadTarget target, string id, string format, CancellationToken token = default)
    {
        if (format is not "text" and not "html") throw ArchiveReadJson.Invalid();
        var path = Root(target) + "/messages/" + ArchiveReadJson.Id(id) + "/body?format=" + format;
        // A single two-minute budget covers authorization and every page, not each request
        // separately.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        deadline.CancelAfter(TimeSpan.FromMinutes(2));
        var session = await AuthorizeAsync(target.VerifiedSubject, deadline.Token);
        // Links the deadline to the session's revocation token, so a revoked session stops a
        // download that is already running.
        using var revoked = CancellationTokenSource.CreateLinkedTokenSource(deadline.Token, session.Revoked);
        var offset = 0; long? total = null; var text = new StringBuilder(); long utf8Bytes = 0;
        do
        {
            var page = await GetAsync<(string? value, long total)>(target.VerifiedSubject, path + "&offset=" + offset.ToString(CultureInfo.InvariantCulture), n =>
            {
                ArchiveReadJson.Exact(n, "account_id", "email_id", "format", "offset", "offset_unit", "total", "value", "next_offset");
                ArchiveReadJson.Equal(n.GetProperty("account_id"), target.AccountId);
                ArchiveReadJson.Equal(n.GetProperty("email_id"), id); ArchiveReadJson.Equal(n.GetProperty("format"), format); ArchiveReadJson.Equal(n.GetProperty("offset_unit"), "unicode_scalars");
                if (ArchiveReadJson.Number(n.GetProperty("offset"), 33554432) != offset)
                    throw ArchiveReadJson.Invalid();
                // A null total means there is no body. It is accepted only on the first page, and
                // `value` and `next_offset` must also be null.
                if (n.GetProperty("total").ValueKind == JsonValueKind.Null)
                {
                    ArchiveReadJson.Null(n.GetProperty("value")); ArchiveReadJson.Null(n.GetProperty("next_offset"));
                    if (offset != 0) throw ArchiveReadJson.Invalid();
                    return (null, 0L);
                }
                var reportedTotal = ArchiveReadJson.Number(n.GetProperty("total"), 33554432);
                var value = ArchiveReadJson.Text(n.GetProperty("value"), 262144);
                var scalars = value.EnumerateRunes().Count();
                // Every page except the last must hold exactly 262144 scalars. The last page holds
                // the remainder, and a total of 0 yields one empty page, so the method returns "".
                if (offset > reportedTotal || scalars != Math.Min(262144L, reportedTotal - offset))
                    throw ArchiveReadJson.Invalid();
                var next = n.GetProperty("next_offset");
                if (offset + scalars < reportedTotal)
                {
                    if (ArchiveReadJson.Number(next, 33554432) != offset + scalars) throw ArchiveReadJson.Invalid();
                }
                else ArchiveReadJson.Null(next);
                return (value, reportedTotal);
            }, revoked.Token, session.SessionId);
            // A null result can come only from offset 0, so no partial text is ever returned as
            // null.
            if (page.value is null) return null;
            // The total must be the same on every page, so that the loop condition and the offsets
            // stay consistent.
            if (total is { } expected && expected != page.total) throw ArchiveReadJson.Invalid();
            total = page.total;
            utf8Bytes += ArchiveReadJson.Utf8.GetByteCount(page.value);
            // Caps the assembled body at 32 MiB of UTF-8 (33554432 bytes), counted across all
            // pages so far.
            if (utf8Bytes > 33554432) throw new ArchiveReadException("unsupported_size");
            text.Append(page.value);
            offset += page.value.EnumerateRunes().Count();
        } while (offset < total);
        // Even after the last page arrives, a deadline or revocation that fired in the meantime
        // turns the result into an exception.
        revoked.Token.ThrowIfCancellationRequested();
        return text.ToString();
    }

    /// <summary>
    /// Downloads an attachment in chunks of up to 262144 bytes into a buffer sized from
    /// `attachment.SizeBytes`. It then checks the whole buffer against the attachment's SHA-256. A
    /// 600000-byte file comes as chunks of 262144, 262144 and 75712 bytes.
    /// </summary>
    public async Task<byte[]> AttachmentAsync(ArchiveReadTarget target, string messageId, ArchiveAttachment attachment, CancellationToken token = default)
    {
        var path = Root(target) + "/messages/" + ArchiveReadJson.Id(messageId) + "/attachments/" + ArchiveReadJson.Id(attachment.Id) + "/chunks/";
        ArchiveReadJson.Hash(attachment.Sha256);
        // Checks the size before allocating, so the buffer never exceeds 32 MiB and a negative
        // size never reaches the array allocation.
        if (attachment.SizeBytes is < 0 or > 33554432) throw ArchiveReadJson.Invalid();
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        deadline.CancelAfter(TimeSpan.FromMinutes(2));
        var session = await AuthorizeAsync(target.VerifiedSubject, deadline.Token);
        using var revoked = CancellationTokenSource.CreateLinkedTokenSource(deadline.Token, session.Revoked);
        var result = new byte[attachment.SizeBytes];
        var offset = 0;
        try
        {
            do
            {
                await GetAsync(target.VerifiedSubject, path + offset.ToString(CultureInfo.InvariantCulture), n =>
                {
                ArchiveReadJson.Exact(n, "account_id", "email_id", "attachment_id", "offset", "total_bytes", "attachment_sha256", "chunk_sha256", "data_base64", "next_offset");
                ArchiveReadJson.Equal(n.GetProperty("account_id"), target.AccountId);
                ArchiveReadJson.Equal(n.GetProperty("email_id"), messageId); ArchiveReadJson.Equal(n.GetProperty("attachment_id"), attachment.Id);
                if (ArchiveReadJson.Number(n.GetProperty("offset"), 33554432) != offset ||
                    ArchiveReadJson.Number(n.GetProperty("total_bytes"), 33554432) != attachment.SizeBytes)
                    throw ArchiveReadJson.Invalid();
                ArchiveReadJson.Equal(n.GetProperty("attachment_sha256"), attachment.Sha256);
                // 349528 is the Base64 length of a full 262144-byte chunk: ceil(262144 / 3) =
                // 87382 groups of 4 characters.
                var base64 = ArchiveReadJson.Text(n.GetProperty("data_base64"), 349528);
                var chunk = Convert.FromBase64String(base64);
                try
                {
                    // Re-encoding and comparing rejects any non-canonical Base64, such as text
                    // with extra whitespace or a different padding form. The chunk must also have
                    // the exact expected length and match its own lowercase-hex SHA-256.
                    if (Convert.ToBase64String(chunk) != base64 || chunk.Length != Math.Min(262144, result.Length - offset) ||
                        Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(chunk)) != ArchiveReadJson.Hash(ArchiveReadJson.Text(n.GetProperty("chunk_sha256"), 2048)))
                        throw ArchiveReadJson.Invalid();
                    var next = n.GetProperty("next_offset");
                    if (offset + chunk.Length < result.Length)
                    {
                        if (ArchiveReadJson.Number(next, 33554432) != offset + chunk.Length) throw ArchiveReadJson.Invalid();
                    }
                    else ArchiveReadJson.Null(next);
                    // The parser returns `true` only because `GetAsync` needs a result value. The
                    // real output is written into `result` and `offset`.
                    chunk.CopyTo(result, offset); offset += chunk.Length; return true;
                }
                finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(chunk); }
                }, revoked.Token, session.SessionId);
            } while (offset < result.Length);
            // A zero-length attachment still makes one request, which must return an empty chunk
            // with a null `next_offset`. The hash of the empty buffer must then match.
            revoked.Token.ThrowIfCancellationRequested();
            if (Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(result)) != attachment.Sha256)
                throw new ArchiveReadException("integrity_failed");
            return result;
        }
        catch { System.Security.Cryptography.CryptographicOperations.ZeroMemory(result); throw; }
    }

    /// <summary>
    /// Lists the connection generations for the account. It requires at least one entry, at most
    /// 64, and unique (binding, generation) pairs.
    /// </summary>
    public Task<IReadOnlyList<ArchiveConnection>> ConnectionsAsync(ArchiveReadTarget target, CancellationToken token = default) => GetAsync<IReadOnlyList<ArchiveConnection>>(
        target.VerifiedSubject, Root(target) + "/processing", n =>
        {
            ArchiveReadJson.Exact(n, "account_id", "connections", "coverage");
            ArchiveReadJson.Equal(n.GetProperty("account_id"), target.AccountId);
            ArchiveReadJson.Coverage(n.GetProperty("coverage"));
            var items = ArchiveReadJson.Array(n.GetProperty("connections"), 64).Select(x =>
            {
                ArchiveReadJson.Exact(x, "binding_id", "generation", "source_namespace");
                var connection = new ArchiveConnection(ArchiveReadJson.Opaque(ArchiveReadJson.Text(x.GetProperty("binding_id"), 2048)),
                    (int)ArchiveReadJson.Number(x.GetProperty("generation"), int.MaxValue), ArchiveReadJson.Text(x.GetProperty("source_namespace"), 2048));
                // Calls `Connection` only for its checks. That rejects generations below 1 and
                // unknown namespaces, and the built path is thrown away.
                _ = Connection(target, connection);
                return connection;
            }).ToArray();
            if (items.Length == 0 || items.Select(x => (x.BindingId, x.Generation)).Distinct().Count() != items.Length)
                throw ArchiveReadJson.Invalid();
            return items;
        }, token);

    /// <summary>
    /// Status ids must be strictly ascending under ordinal comparison. The cursor rule matches
    /// `PageCursor`: a next cursor only on a full page, and never equal to the one sent.
    /// </summary>
    public Task<ArchiveProcessingPage> ProcessingAsync(ArchiveReadTarget target, ArchiveConnection connection, string? cursor = null, int limit = 50, CancellationToken token = default) =>
        GetAsync(target.VerifiedSubject, Connection(target, connection) + Paging(cursor, limit), n =>
        {
            ArchiveReadJson.Exact(n, "account_id", "binding_id", "generation", "observed_at", "coverage", "items", "next_cursor", "order", "consistency",
                "counts_scope", "page_counts");
            var observed = ProcessingContext(n, target, connection);
            ArchiveReadJson.Equal(n.GetProperty("order"), "status_id_asc"); ArchiveReadJson.Equal(n.GetProperty("consistency"), "best_effort");
            ArchiveReadJson.Equal(n.GetProperty("counts_scope"), "returned_page_only");
            var items = ArchiveReadJson.Array(n.GetProperty("items"), limit).Select(x => ArchiveReadJson.Processing(x, observed)).ToArray();
            if (!items.Select(x => x.StatusId).SequenceEqual(items.Select(x => x.StatusId).Distinct().Order(StringComparer.Ordinal)))
                throw ArchiveReadJson.Invalid();
            var next = ArchiveReadJson.Cursor(n.GetProperty("next_cursor"));
            if (next is not null && (next == cursor || items.Length != limit)) throw ArchiveReadJson.Invalid();
            var counts = n.GetProperty("page_counts");
            ArchiveReadJson.Exact(counts, "retention", "projection");
            // `page_counts` covers only this page. Each retention and projection state present
            // must appear with its exact count, and states with no items must not appear at all.
            CheckCounts(counts.GetProperty("retention"), items.Select(x => x.RetentionState));
            CheckCounts(counts.GetProperty("projection"), items.Select(x => x.ProjectionState));
            return new ArchiveProcessingPage(observed, items, next);
        }, token);

    /// <summary>
    /// Fetches one upload's status and wraps it as a single-item page with no cursor. `Guid.Empty`
    /// is refused, and the id goes into the path as 32 hex digits with no hyphens.
    /// </summary>
    public Task<ArchiveProcessingPage> UploadStatusAsync(ArchiveReadTarget target, ArchiveConnection connection, Guid uploadId, CancellationToken token = default) =>
        uploadId == Guid.Empty ? throw ArchiveReadJson.Invalid() : GetAsync(target.VerifiedSubject,
            Connection(target, connection) + "/uploads/" + uploadId.ToString("N"), n =>
        {
            ArchiveReadJson.Exact(n, "account_id", "binding_id", "generation", "observed_at", "coverage", "item");
            var observed = ProcessingContext(n, target, connection);
            var item = ArchiveReadJson.Processing(n.GetProperty("item"), observed);
            if (item.UploadId != uploadId) throw ArchiveReadJson.Invalid();
            return new ArchiveProcessingPage(observed, [item], null);
        }, token);

    /// <summary>
    /// Shared checks for processing responses: same account, binding and generation, and the
    /// coverage field passes `ArchiveReadJson.Coverage`. It returns the required `observed_at`
    /// time, which every item is parsed against.
    /// </summary>
    private static DateTimeOffset ProcessingContext(JsonElement n, ArchiveReadTarget target, ArchiveConnection connection)
    {
        ArchiveReadJson.Equal(n.GetProperty("account_id"), target.AccountId);
        ArchiveReadJson.Equal(n.GetProperty("binding_id"), connection.BindingId);
        if (ArchiveReadJson.Number(n.GetProperty("generation"), int.MaxValue) != connection.Generation) throw ArchiveReadJson.Invalid();
        ArchiveReadJson.Coverage(n.GetProperty("coverage"));
        return ArchiveReadJson.Time(n.GetProperty("observed_at")) ?? throw ArchiveReadJson.Invalid();
    }
    /// <summary>
    /// Groups the page's states by value and requires the JSON object to have exactly those keys
    /// with matching counts. An empty page therefore needs an object with no keys. Counts are read
    /// with a limit of 100, the largest page size.
    /// </summary>
    private static void CheckCounts(JsonElement n, IEnumerable<string> states)
    {
        var counts = states.GroupBy(x => x).ToDictionary(x => x.Key, x => x.Count());
        ArchiveReadJson.Exact(n, counts.Keys.ToArray());
        foreach (var pair in counts)
            if (ArchiveReadJson.Number(n.GetProperty(pair.Key), 100) != pair.Value) throw ArchiveReadJson.Invalid();
    }
    /// <summary>
    /// Gets a session for `subject` and accepts it only if it is for the same subject and origin,
    /// has scope "mail/archive.read", is not expired or revoked, and has a nonzero session id. The
    /// token must also be non-blank, at most 8192 characters, with no whitespace or control
    /// characters.
    /// </summary>
    private async Task<ArchiveReadAuthorization> AuthorizeAsync(string subject, CancellationToken token)
    {
        if (string.IsNullOrWhiteSpace(subject) || subject.Length > 255 || subject.Any(char.IsControl)) throw new ArchiveReadException("unauthorized");
        ArchiveReadAuthorization? session;
        try
        {
            // `WaitAsync` ends the wait on cancellation even if the provider ignores the token.
            // Cancellation passes through unchanged, while any other provider failure becomes
            // "unauthorized".
            session = await _authorization.GetAsync(subject, token).AsTask().WaitAsync(token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { throw; }
        catch { throw new ArchiveReadException("unauthorized"); }
        if (session is null || session.Subject != subject || session.Origin != _origin
            || session.Scope != "mail/archive.read" || session.ExpiresAt <= DateTimeOffset.UtcNow
            || session.SessionId == Guid.Empty || session.Revoked.IsCancellationRequested
            || string.IsNullOrWhiteSpace(session.Token) || session.Token.Length > 8192
            || session.Token.Any(c => char.IsWhiteSpace(c) || char.IsControl(c)))
            throw new ArchiveReadException("unauthorized");
        return session;
    }
    /// <summary>
    /// Disposes the client, which also disposes the handler passed to it in the constructor,
    /// including a supplied test handler.
    /// </summary>
    public void Dispose() => _client.Dispose();
}
