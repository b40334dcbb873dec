/*
 * Reads provider pages and opens single messages, keeping each fetched original in a per-account
 * SQLite store so later opens can be served locally. Cursor-less page reads and message opens are
 * shared through concurrent dictionaries of lazy tasks, so overlapping callers await one piece of
 * work, and each entry is removed when its task finishes. Opening a message first looks for a
 * retained copy. Otherwise it fetches the original from the live session, checks its size, parses
 * it on the thread pool into bounded search metadata, imports it, applies captured removal and
 * flags, and links it in the catalog. Disposal cancels the lifetime token before it tears down
 * sessions, secrets, indexes and stores.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using AngleSharp;
using AngleSharp.Dom;
using MimeKit;
using SelveNex.Intelligence;
using SelveNex.LocalStore;
using SelveNex.Reading;

namespace SelveNex.Providers;

internal sealed partial class ProviderMailboxManager : IAsyncDisposable, IRetainedMailSearch
{
    /// <summary>
    /// Only the cursor-less read of a folder is shared, keyed by session and folder. The shared
    /// read runs under the manager lifetime token, not a caller's token, so one caller giving up
    /// does not cancel the read for the others. Reads with a cursor go straight to the core method
    /// and are not deduplicated.
    /// </summary>
    private Task<ProviderPage> ReadAndSaveProviderPageAsync(
        ProviderMailbox box,
        Session session,
        string folder,
        ProviderPageCursor? cursor,
        CancellationToken token)
    {
        if (cursor is not null) return ReadAndSaveProviderPageCoreAsync(box, session, folder, cursor, token);
        token.ThrowIfCancellationRequested();
        (Session Session, string Folder) key = (session, folder);
        // If GetOrAdd races and builds more than one Lazy, only the stored one has its Value read,
        // so the provider read starts once per key.
        Lazy<Task<ProviderPage>> shared = _latestProviderPages.GetOrAdd(
            key,
            _ => new Lazy<Task<ProviderPage>>(() => Track(
                ReadAndSaveProviderPageCoreAsync(box, session, folder, null, _lifetime.Token),
                CancellationToken.None)));
        Task<ProviderPage> task = shared.Value;
        // Removal matches both key and value, so an entry added under the same key after this task
        // finished is left alone. Every caller attaches a continuation, but only the first
        // TryRemove succeeds.
        _ = task.ContinueWith(
            _ => _latestProviderPages.TryRemove(new KeyValuePair<(Session Session, string Folder), Lazy<Task<ProviderPage>>>(key, shared)),
            CancellationToken.None,
            TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
        // WaitAsync stops only this caller's wait when its token is cancelled; the shared read
        // keeps running.
        return task.WaitAsync(token);
    }

    private async Task<ProviderPage> ReadAndSaveProviderPageCoreAsync(
        ProviderMailbox box,
        Session session,
        string folder,
        ProviderPageCursor? cursor,
        CancellationToken token)
    {
        // The timestamp is taken before the network read. If the provider reports an earlier
        // snapshot time, the code uses that time instead, so saved headers are never stamped later
        // than the data they describe.
        DateTimeOffset observedAt = DateTimeOffset.UtcNow;
        ProviderPage page = await session.Provider.ReadPageAsync(folder, cursor, token).ConfigureAwait(false);
        // The page is rejected before anything is saved if it has more than 50 items, or if any
        // item belongs to another folder or has a zero Uid or UidValidity.
        if (page.Items.Count > 50 ||
            page.Items.Any(x => x.Folder != folder || x.Uid == 0 || x.UidValidity == 0))
        {
            throw new ProviderMailboxException("invalid_page");
        }

        // The session check runs after the network await and before anything is saved.
        RequireSession(box, session);
        if (page.SnapshotCapturedAt is { } captured && captured < observedAt) observedAt = captured;
        // An empty page skips the save. Listeners are notified only when the save reports a
        // change.
        bool changed = page.Items.Count > 0 &&
            await SaveObservedHeadersAsync(box, session, page.Items, token, observedAt).ConfigureAwait(false);
        if (changed) NotifyHeaders();
        return page;
    }

    /// <summary>
    /// Up to three attempts are made. The first uses the caller's token. After the first
    /// recoverable failure, a 12-second budget linked to the caller and the lifetime starts, and
    /// later attempts ask for connection recovery under it. For example, body_not_cached on attempt
    /// 0 waits 150 ms, attempt 1 fails with connection_failed and waits 400 ms, and any failure on
    /// attempt 2 propagates.
    /// </summary>
    internal async Task<ProviderOpenedMessage> OpenMessageAsync(
        ProviderMailbox box, ProviderHeader header, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        try
        {
            using CancellationTokenSource recoveryBudget = CancellationTokenSource.CreateLinkedTokenSource(
                token, _lifetime.Token);
            bool recovering = false;
            for (int attempt = 0; ; attempt++)
            {
                token.ThrowIfCancellationRequested();
                try
                {
                    return await OpenSharedMessageAttemptAsync(
                        box, header, attempt > 0, recovering ? recoveryBudget.Token : token).ConfigureAwait(false);
                }
                catch (Exception error) when (
                    attempt < 2 &&
                    !_disposed &&
                    !token.IsCancellationRequested &&
                    !recoveryBudget.IsCancellationRequested &&
                    CanRecoverConnection(box) &&
                    IsRecoverableOriginalReadFailure(error))
                {
                    if (!recovering)
                    {
                        recovering = true;
                        recoveryBudget.CancelAfter(TimeSpan.FromSeconds(12));
                    }
                    await Task.Delay(attempt == 0 ? 150 : 400, recoveryBudget.Token).ConfigureAwait(false);
                }
            }
        }
        catch (Exception) when (token.IsCancellationRequested)
        {
            throw new OperationCanceledException(token);
        }
        catch (OperationCanceledException) when (!_lifetime.IsCancellationRequested)
        {
            throw new ProviderMailboxException("connection_failed", "operation_timeout");
        }
    }

    /// <summary>
    /// Only these three provider codes and ObjectDisposedException allow a retry. Every other
    /// failure propagates at once.
    /// </summary>
    private static bool IsRecoverableOriginalReadFailure(Exception error) => error switch
    {
        ProviderMailboxException code => code.Code is
            "body_not_cached" or "connection_failed" or "connection_changed",
        ObjectDisposedException => true,
        _ => false
    };

    /// <summary>
    /// The key joins the account ID, the connection ID (both as 32 hex digits) and the source ID.
    /// The recoverConnection flag of the caller that creates the entry decides how the shared
    /// attempt runs. A caller that joins an existing entry gets that task whatever flag it passed.
    /// </summary>
    private Task<ProviderOpenedMessage> OpenSharedMessageAttemptAsync(
        ProviderMailbox box, ProviderHeader header, bool recoverConnection, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // Reserve a durable source identity, never the presentation row. The first caller may close its
        // dialog before local persistence completes, and a later reopen must receive the same task.
        string key = box.Id.ToString("N") + '/' + box.ConnectionId.ToString("N") + '/' +
            WorkMailEndpoint.SourceId(header);
        Lazy<Task<ProviderOpenedMessage>> shared = _openingMessages.GetOrAdd(
            key,
            _ => new Lazy<Task<ProviderOpenedMessage>>(() => OpenForegroundMessageAttemptAsync(
                box, header, recoverConnection)));
        Task<ProviderOpenedMessage> task = shared.Value;
        _ = task.ContinueWith(
            _ => _openingMessages.TryRemove(new KeyValuePair<string, Lazy<Task<ProviderOpenedMessage>>>(key, shared)),
            CancellationToken.None,
            TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
        return Track(task, token);
    }

    /// <summary>
    /// A plain attempt runs only under the lifetime token. A recovery attempt gets its own
    /// 12-second deadline, and if that deadline expires before shutdown it becomes
    /// operation_timeout.
    /// </summary>
    private async Task<ProviderOpenedMessage> OpenForegroundMessageAttemptAsync(
        ProviderMailbox box, ProviderHeader header, bool recoverConnection)
    {
        if (!recoverConnection) return await OpenMessageCoreAsync(box, header).ConfigureAwait(false);
        using CancellationTokenSource deadline = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        deadline.CancelAfter(TimeSpan.FromSeconds(12));
        try
        {
            return await OpenMessageCoreAsync(box, header, recoverConnection: true, readToken: deadline.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (!_lifetime.IsCancellationRequested)
        {
            throw new ProviderMailboxException("connection_failed", "operation_timeout");
        }
    }

    /// <summary>
    /// Uses double-checked lookup: a lock-free fast path, then a recheck under the configuration
    /// semaphore so only one store is opened per account. If EnsureAccountAsync fails, the new
    /// store is disposed and not cached, so the next call tries to open it again.
    /// </summary>
    private async Task<SqliteLocalMailStore> StoreAsync(ProviderMailbox box)
    {
        if (_stores.TryGetValue(box.Id, out SqliteLocalMailStore? current)) return current;
        await _configuration.WaitAsync(_lifetime.Token).ConfigureAwait(false);
        try
        {
            if (_stores.TryGetValue(box.Id, out current)) return current;
            // Account names are user-controlled. The stable account ID keeps every identity filesystem-safe.
            string path = Path.Combine(_root, "retained", box.Id.ToString("N") + ".db");
            SqliteLocalMailStore store = _readOnlyCoverage
                ? await SqliteLocalMailStore.OpenReadOnlyForCoverageAsync(
                    path, _protection, _lifetime.Token).ConfigureAwait(false)
                : await SqliteLocalMailStore.OpenAsync(
                    path, _protection, _lifetime.Token).ConfigureAwait(false);
            try
            {
                // Coverage scans read-only databases. Do not turn "no previous account row" into a write.
                if (!_readOnlyCoverage) await store.EnsureAccountAsync(box.Id, box.Name, _lifetime.Token).ConfigureAwait(false);
                _stores[box.Id] = store;
                return store;
            }
            catch
            {
                await store.DisposeAsync();
                throw;
            }
        }
        finally { _configuration.Release(); }
    }

    /// <summary>
    /// Without a cancellable read token, the work runs under the manager lifetime. The header is
    /// reloaded from the catalog. The retained copy is looked up by stored ID when the header has
    /// one, and by source namespace and source ID otherwise.
    /// </summary>
    private async Task<ProviderOpenedMessage> OpenMessageCoreAsync(
        ProviderMailbox box, ProviderHeader selected,
        Session? expectedSession = null, bool recoverConnection = false,
        CancellationToken readToken = default)
    {
        CancellationToken token = readToken.CanBeCanceled ? readToken : _lifetime.Token;
        ProviderHeader header = await _catalog.HeaderAsync(box, selected, token).ConfigureAwait(false);
        SqliteLocalMailStore store = await StoreAsync(box).ConfigureAwait(false);
        StoredMailMessage? cached = header.StoredMessageId is { } id
            ? await store.GetAsync(box.Id, id, token).ConfigureAwait(false)
            : await store.GetBySourceAsync(
                box.Id, WorkMailEndpoint.SourceNamespace(box), WorkMailEndpoint.SourceId(header), token).ConfigureAwait(false);
        if (cached is not null)
        {
            // A retained row must match this mailbox's source identity and carry a raw MIME hash.
            // Any other row is treated as a conflict and is never shown.
            if (cached.Content.SourceNamespace != WorkMailEndpoint.SourceNamespace(box) ||
                cached.Content.SourceId != WorkMailEndpoint.SourceId(header) ||
                cached.Content.RawMimeHash is null)
            {
                throw new ProviderMailboxException("identity_conflict");
            }
            // When the copy was found by source rather than by stored ID, the catalog link is
            // written in the background and the open does not wait for it.
            if (header.StoredMessageId is null) Track(_catalog.LinkOriginalAsync(box, header, cached.Id, token), CancellationToken.None);
            HtmlMailDocument? html = await ReadHtmlPresentationAsync(box, store, cached, token).ConfigureAwait(false);
            return Present(store, cached, true, html);
        }
        // The checks run in a fixed order: removed mailbox, missing local original, source issue.
        // Only after all three pass can a live session be used to fetch.
        bool localRemoved = IsLocallyRemoved(box) ||
            await _catalog.IsRemovedAsync(box, token).ConfigureAwait(false);
        if (localRemoved) throw new ProviderMailboxException("mailbox_removed");
        // A missing selected body is not the same as a missing retained source. If the original read
        // succeeded after this row was saved or a SQLite error hid the row, never recover by fetching again.
        if (header.StoredMessageId is not null) throw new ProviderMailboxException("local_original_missing");
        if (header.SourceIssue is not null) throw new ProviderMailboxException("source_unavailable");
        if (recoverConnection) await EnsureUserActionSessionAsync(box, token).ConfigureAwait(false);
        // body_not_cached is one of the recoverable codes, so OpenMessageAsync retries with
        // recoverConnection set, which first tries to establish a session.
        if (!_sessions.TryGetValue(box.Id, out Session? session) || session.Mailbox != box)
        {
            throw new ProviderMailboxException("body_not_cached");
        }
        if (expectedSession is not null && !ReferenceEquals(session, expectedSession)) throw new ProviderMailboxException("connection_changed");
        // A Gmail capture reservation is taken only when no expected session was given. It is
        // released in the finally block even if the fetch or save fails.
        IDisposable? gmailReservation = box.IsGmail && expectedSession is null
            ? await ReserveCaptureAsync(box, [header], token).ConfigureAwait(false)
            : null;
        try
        {
            IReadOnlyMailProvider provider = session.Provider;
            // For Gmail, an original that was already captured may be reused. Otherwise, or if
            // none is found, the provider reads it.
            byte[]? bytes = box.IsGmail ? await ReuseGmailOriginalAsync(box, header, token).ConfigureAwait(false) : null;
            bytes ??= await provider.ReadOriginalAsync(header, token).ConfigureAwait(false);
            // SaveOriginalAsync zeroes this buffer when it finishes, so the bytes cannot be used
            // after this call.
            return await SaveOriginalAsync(box, header, bytes, session, true).ConfigureAwait(false);
        }
        finally { gmailReservation?.Dispose(); }
    }

    /// <summary>
    /// Because &amp;&amp; binds tighter than ||, the size is rejected when an exact size disagrees,
    /// or when the length is outside 1 to MaximumOriginal. After the import, the order is: captured
    /// removal, captured flags, catalog link, then session counters. All store work uses the
    /// lifetime token. The HTML is read before the finally block zeroes the bytes.
    /// </summary>
    private async Task<ProviderOpenedMessage> SaveOriginalAsync(
        ProviderMailbox box, ProviderHeader header, byte[] bytes, Session session, bool includeHtml = false)
    {
        try
        {
            if (header.SizeIsExact && bytes.Length != header.Size ||
                bytes.Length is < 1 or > WorkMailImapProvider.MaximumOriginal) throw new ProviderMailboxException("original_mismatch");
            RequireSession(box, session);
            SqliteLocalMailStore store = await StoreAsync(box).ConfigureAwait(false);
            LocalMailImport prepared = await Task.Run(() => ParseOriginal(box, header, bytes), _lifetime.Token)
                .ConfigureAwait(false);
            StoredMailMessage saved = await store.ImportAsync(prepared, _lifetime.Token).ConfigureAwait(false);
            await ApplyCapturedRemovalAsync(box, [(header, saved.Id)]).ConfigureAwait(false);
            await ApplyCapturedFlagsAsync(box, [(header, saved.Id)], true).ConfigureAwait(false);
            await _catalog.LinkOriginalAsync(box, header, saved.Id, _lifetime.Token).ConfigureAwait(false);
            Interlocked.Increment(ref session.SavedMessages);
            Interlocked.Add(ref session.SavedBytes, bytes.Length);
            HtmlMailDocument? html = includeHtml
                ? await Task.Run(() => ReadHtmlPresentation(bytes), _lifetime.Token).ConfigureAwait(false)
                : null;
            return Present(store, saved, false, html);
        }
        finally { CryptographicOperations.ZeroMemory(bytes); }
    }

    /// <summary>
    /// The initial values are the fallback used when parsing fails. Any exception in the try block
    /// is swallowed. Fields assigned before the throw, such as recipients, keep their parsed
    /// values, and body and search keep their defaults.
    /// </summary>
    private static LocalMailImport ParseOriginal(ProviderMailbox box, ProviderHeader header, byte[] bytes)
    {
        string body = "Body could not be displayed. The complete original is retained for recovery.";
        string search = "unavailable";
        string? html = null;
        bool? bodyTextAnalyzed = null;
        MailThreadHeaders? thread = null;
        string[] to = [header.Recipients];
        string[]? cc = string.IsNullOrWhiteSpace(header.Cc) ? null : [header.Cc];
        string[]? bcc = null;
        int? preserved = null;
        ImportedMailAttachment[] attachments = [];
        try
        {
            // A byte scan counts newlines and lines that start with "--" before MimeKit runs. More
            // than 600,000 lines or 512 such lines throws display_limit, which the catch turns
            // into the fallback.
            int lines = 0, starts = 0;
            for (int i = 0; i < bytes.Length; i++)
            {
                if (bytes[i] != (byte)'\n') continue;
                lines++;
                if (i + 2 < bytes.Length && bytes[i + 1] == (byte)'-' && bytes[i + 2] == (byte)'-') starts++;
            }
            if (lines > 600_000 || starts > 512) throw new ProviderMailboxException("display_limit");
            using MemoryStream stream = new(bytes, false);
            using MimeMessage mime = MimeMessage.Load(new ParserOptions { MaxMimeDepth = 32 }, stream);
            thread = CaptureThreadHeaders(mime);
            var exactTo = SearchRecipients(mime.To);
            var exactCc = SearchRecipients(mime.Cc);
            to = exactTo ?? to;
            cc = exactCc ?? cc;
            bcc = SearchRecipients(mime.Bcc);
            // Marked as preserved only when all three parsed recipient lists fit the search
            // limits.
            if (exactTo is not null && exactCc is not null && bcc is not null) preserved = 1;
            // The HTML value is empty when the message has no HTML body, the body itself up to
            // 131,072 characters, and null when larger.
            html = mime.HtmlBody is null ? "" : mime.HtmlBody.Length <= 131_072 ? mime.HtmlBody : null;
            // Together with the next line, this is true exactly when BodyParts contains at least
            // one MimePart, and false otherwise.
            bodyTextAnalyzed = mime.BodyParts.OfType<MimePart>().Any(static part => part is not TextPart);
            bodyTextAnalyzed = mime.BodyParts.OfType<TextPart>().Any() ? true : bodyTextAnalyzed;
            string? plainBody = mime.TextBody;
            // HTML is turned into text only when there is no plain body and the HTML has at most
            // 2,097,152 characters. Script, style, noscript and template elements are collected
            // with ToArray before removal, so removing them does not disturb the query results.
            if (plainBody is null && mime.HtmlBody is { Length: <= 2_097_152 } rawHtml)
            {
                using var document = new AngleSharp.Html.Parser.HtmlParser().ParseDocument(rawHtml);
                foreach (IElement ignored in document.QuerySelectorAll("script,style,noscript,template").ToArray())
                    ignored.Remove();
                plainBody = document.Body?.TextContent;
            }
            // Text up to 524,288 characters is ready for search. A message with neither body is
            // empty. Everything else is oversize, for example an HTML-only message of 3,000,000
            // characters, whose plain body stays null.
            if (plainBody is { Length: <= 524_288 })
            {
                body = plainBody;
                search = "ready";
            }
            else if (plainBody is null && mime.HtmlBody is null)
            {
                body = "No plain-text or HTML body was present. The original message is retained.";
                search = "empty";
            }
            else
            {
                body = "Body exceeds the local search metadata limit. The complete original is retained for reading and recovery.";
                search = "oversize";
            }
            // At most 128 attachments are kept. Each one's ID is its index as an invariant string,
            // and its name is cleaned.
            attachments = mime.Attachments.Take(128).Select((part, index) =>
            {
                string name = AttachmentName((part as MimePart)?.FileName ?? part.ContentDisposition?.FileName ?? "");
                return new ImportedMailAttachment(
                    index.ToString(System.Globalization.CultureInfo.InvariantCulture), name, part.ContentType.MimeType);
            }).ToArray();
        }
        catch (Exception) { /* Bounded fallback above keeps the original and envelope searchable. */ }

        // The envelope knows recipients even when the original body cannot be displayed. Keep those
        // values in the same search contract, but ensure the additional fields cannot exceed it.
        MailTextContent text = new(
            header.Sender,
            header.Address,
            header.Subject,
            "",
            body,
            html,
            null,
            header.ReceivedAt,
            header.ReceivedAt?.ToLocalTime().ToString("g") ?? "Unknown",
            header.Size.ToString(),
            "",
            to,
            cc,
            bcc,
            bodyTextAnalyzed,
            preserved,
            thread,
            search);
        // A cheap estimate of six times the total characters plus 65,536 (with 65,536 more for
        // thread headers) avoids serializing small messages. For example, 631,500 characters with
        // thread headers gives (631,500+65,536)×6+65,536 = 4,247,752, which is over 4,194,304, so
        // the exact JSON check runs. If it fails, HTML is dropped first, and the body is replaced
        // only if it still does not fit.
        if (((long)body.Length + (html?.Length ?? 0) + header.Sender.Length + header.Address.Length +
            header.Subject.Length + (thread is null ? 0 : 65_536) +
            new[] { to, cc ?? [], bcc ?? [] }.Sum(static x => (long)x.Sum(static y => y.Length))) * 6 + 65_536 >
            4_194_304 && !FitsSearchMetadata(text))
        {
            text = text with { Html = null };
            if (!FitsSearchMetadata(text))
                text = text with { Body = "Body exceeds the local search metadata limit. The complete original is retained for reading and recovery.", BodySearchState = "oversize" };
        }
        return new LocalMailImport(
            box.Id, WorkMailEndpoint.SourceNamespace(box), WorkMailEndpoint.SourceId(header),
            text, attachments, bytes, header.Unread, header.Flagged, LocalMailFolder.Inbox);
    }

    /// <summary>
    /// Taking 2,001 entries is enough to detect overflow. The method returns null for more than
    /// 2,000 addresses or more than 131,072 characters in total. The caller then keeps the envelope
    /// values for To and Cc, while Bcc stays null.
    /// </summary>
    private static string[]? SearchRecipients(InternetAddressList addresses)
    {
        var values = addresses.Take(2001).Select(static x => x.ToString())
            .ToArray();
        return values.Length > 2000 ||
            values.Sum(static x => (long)x.Length) > 131_072
                ? null : values;
    }

    /// <summary>
    /// The limit is measured in UTF-8 JSON bytes, not characters. The serialized copy is zeroed
    /// before returning.
    /// </summary>
    private static bool FitsSearchMetadata(MailTextContent text)
    {
        byte[] data = JsonSerializer.SerializeToUtf8Bytes(text);
        try { return data.Length <= 4_194_304; }
        finally { CryptographicOperations.ZeroMemory(data); }
    }

    /// <summary>
    /// Recipients are joined with ", ". An attachment accessor is created only when there is at
    /// least one attachment. The cached flag tells a retained copy apart from a fresh fetch.
    /// </summary>
    private static ProviderOpenedMessage Present(
        ILocalMailStore store, StoredMailMessage saved, bool cached, HtmlMailDocument? html = null) => new(
        saved.Content.Text.Subject,
        saved.Content.Text.Sender,
        string.Join(", ", saved.Content.Text.To ?? Array.Empty<string>()),
        saved.Content.Text.Body,
        saved.Content.Attachments.Length,
        cached,
        html,
        saved.Content.Attachments.Length == 0 ? null : new ReceivedAttachments(
            store, saved.AccountId, saved.Id, saved.ContentRevision, saved.Content.Attachments));

    /// <summary>
    /// Control runes are removed and at most 255 runes are kept before trimming. An empty result
    /// falls back to "Attachment".
    /// </summary>
    private static string AttachmentName(string value)
    {
        string name = string.Concat(
            (value ?? "").EnumerateRunes().Where(static x => !Rune.IsControl(x)).Take(255)
            .Select(static x => x.ToString())).Trim();
        return name.Length > 0 ? name : "Attachment";
    }

    /// <summary>
    /// The lifetime is cancelled first so in-flight work stops. Each session's sending secret is
    /// disposed even if the provider's disposal throws. Failures of tracked operations are ignored.
    /// The final semaphore wait takes no token because the lifetime token is already cancelled.
    /// Holding the semaphore keeps store disposal from overlapping a store being opened.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_disposed) return;
        _disposed = true;
        _lifetime.Cancel();
        foreach (var kvp in _sessions.ToArray())
        {
            if (_sessions.TryRemove(kvp.Key, out Session? closing))
            {
                try { await closing.Provider.DisposeAsync().ConfigureAwait(false); }
                finally { closing.SendingSecret.Dispose(); }
            }
        }
        try { await Task.WhenAll(_operations.Keys).ConfigureAwait(false); } catch { }
        foreach (SearchIndexSlot slot in _searchSlots.Values) slot.Index?.Dispose();
        foreach (var kvp in _recoverySecrets.ToArray())
        {
            if (_recoverySecrets.TryRemove(kvp.Key, out RetryCredential? secret)) secret.Secret.Dispose();
        }
        foreach (SemaphoreSlim wake in _syncWake.Values) wake.Dispose();
        await _configuration.WaitAsync().ConfigureAwait(false);
        try
        {
            foreach (SqliteLocalMailStore store in _stores.Values) await store.DisposeAsync().ConfigureAwait(false);
            await _catalog.DisposeAsync().ConfigureAwait(false);
        }
        finally { _configuration.Release(); _lifetime.Dispose(); }
    }

    /// <summary>
    /// Thin pass-throughs to the catalog, with no session or lifetime checks.
    /// </summary>
    internal Task<MailboxDatabaseSelection?> DatabaseSelectionAsync(
        ProviderMailbox box, CancellationToken token)
        => _catalog.DatabaseSelectionAsync(box, token);

    internal Task SaveDatabaseSelectionAsync(
        ProviderMailbox box, MailboxDatabaseSelection? expected, MailboxDatabaseSelection selected,
        CancellationToken token)
        => _catalog.SaveDatabaseSelectionAsync(box, expected, selected, token);

    /// <summary>
    /// The mailbox is checked again after the store opens, because opening awaits and the mailbox
    /// may be removed in between.
    /// </summary>
    internal async Task<SqliteLocalMailStore> DatabaseCaptureStoreAsync(
        ProviderMailbox box, CancellationToken token)
    {
        await RequireActiveMailboxAsync(box, token).ConfigureAwait(false);
        token.ThrowIfCancellationRequested();
        var store = await StoreAsync(box).ConfigureAwait(false);
        await RequireActiveMailboxAsync(box, token).ConfigureAwait(false);
        return store;
    }

    /// <summary>
    /// The coverage read is tracked with the caller's token, like the other tracked operations.
    /// </summary>
    internal Task<MailboxDownloadCoverage> DownloadCoverageAsync(
        ProviderMailbox box, CancellationToken token)
        => Track(ReadDownloadCoverageAsync(box, token), token);

}
