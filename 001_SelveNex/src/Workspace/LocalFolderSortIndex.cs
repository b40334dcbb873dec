/*
 * Builds a fixed, sortable view of one folder's header snapshot. The constructor validates the
 * snapshot and copies its headers into an array and a UID lookup. It then loads one row per header
 * into a private in-memory SQLite database, with the array index as row_id. Each sort request
 * becomes an ORDER BY clause, gets an index the first time it is used, and returns only row_ids,
 * which are mapped back to the captured headers. A state field shared by reads and Dispose lets a
 * read that is running when Dispose arrives close the connection itself. LocalPreviewFolderFilter
 * decides which folder names a locally stored preview message belongs to.
 */
using Microsoft.Data.Sqlite;
using SelveNex.Providers;
using System.Data;
using System.Text;

namespace SelveNex.Workspace;

sealed class LocalFolderSortIndex : IDisposable
{
    /// <summary>
    /// Snapshots with more headers than this are refused with snapshot_limit before any copying.
    /// </summary>
    internal const int MaximumHeaders = 1_000_000;
    /// <summary>
    /// Cap on the summed UTF-8 byte count of the six text fields checked per header, 512 MiB.
    /// </summary>
    internal const long MaximumMetadataBytes = 512L * 1024 * 1024;
    readonly SqliteConnection _connection;
    readonly ProviderHeader[] _headers;
    /// <summary>
    /// Same headers keyed by UID; the constructor proves UIDs unique before Add, so Add never
    /// collides.
    /// </summary>
    readonly Dictionary<uint, ProviderHeader> _headersByUid;
    /// <summary>
    /// Serializes reads, because all of them share one SQLite connection.
    /// </summary>
    readonly object _sync = new();
    /// <summary>
    /// ORDER BY strings that already have an index, so each distinct clause triggers CREATE INDEX
    /// once.
    /// </summary>
    readonly HashSet<string> _indexedOrders = new(StringComparer.Ordinal);
    /// <summary>
    /// Connection lifecycle: Idle between reads, Reading while a read holds the connection, Retired
    /// after Dispose; nothing moves a Retired state back.
    /// </summary>
    const int Idle = 0, Reading = 1, Retired = 2;
    int _connectionState;

    public LocalFolderHeaderSnapshot Capture { get; }
    public int Count => _headers.Length;
    public int UnavailableHeaders { get; }
    public int UnreadCount { get; }
    public int SavedOriginalCount { get; }
    public string MembershipKey { get; }

    /// <summary>
    /// The key changes when the UID validity or the set of UIDs changes, but not when the same UIDs
    /// arrive in another order, because they are sorted before hashing.
    /// </summary>
    internal static string ComputeMembershipKey(LocalFolderHeaderSnapshot snapshot) =>
        snapshot.UidValidity + "/" + FolderHeaderSnapshotLimits.UidHash(snapshot.Headers.Select(h => h.Uid).Order());

    // Set only when every attached database reports an empty filename.
    internal bool IsMemoryOnly { get; }
    internal int MaterializedOrderCount => _indexedOrders.Count;

    public LocalFolderSortIndex(LocalFolderHeaderSnapshot capture)
    {
        ArgumentNullException.ThrowIfNull(capture);
        // A null header list is reported as a limit failure, not as an invalid snapshot.
        if (capture.Headers is null || capture.Headers.Count > MaximumHeaders)
            throw new ProviderMailboxException("snapshot_limit");
        // A complete snapshot must know UidNext, because UidNext is the upper bound for each UID
        // checked below.
        if (capture.Mailbox is null || capture.Mailbox.Id == Guid.Empty || capture.Mailbox.ConnectionId == Guid.Empty ||
            string.IsNullOrEmpty(capture.Folder) || capture.UidValidity == 0 ||
            (capture.Complete && capture.UidNext == 0))
            throw new ProviderMailboxException("invalid_snapshot");
        _headers = new ProviderHeader[capture.Headers.Count];
        _headersByUid = new Dictionary<uint, ProviderHeader>(capture.Headers.Count);
        var uids = new HashSet<uint>();
        long metadataBytes = 0;
        try
        {
            for (var i = 0; i < _headers.Length; i++)
            {
                var source = capture.Headers[i];
                // Each header must match this folder and UID validity, have a nonzero UID below
                // UidNext when UidNext is known, and not repeat a UID; with UidNext 100, UIDs 5
                // and 99 pass, while 100 or a second 5 fail.
                if (source is null || source.Folder != capture.Folder || source.UidValidity != capture.UidValidity ||
                    source.Uid == 0 || capture.UidNext != 0 && source.Uid >= capture.UidNext || !uids.Add(source.Uid))
                    throw new ProviderMailboxException("invalid_snapshot");
                // A null Cc counts as empty; any other null field rejects the snapshot.
                foreach (var field in new[] { source.Folder, source.Sender, source.Address, source.Subject, source.Recipients, source.Cc ?? "" })
                {
                    if (field is null) throw new ProviderMailboxException("invalid_snapshot");
                    // The strict encoder throws on unpaired surrogates, and the catch below turns
                    // that into invalid_snapshot.
                    metadataBytes += Utf8.GetByteCount(field);
                    // The limit is checked after each field, so a snapshot fails as soon as the
                    // running total passes it.
                    if (metadataBytes > MaximumMetadataBytes) throw new ProviderMailboxException("snapshot_limit");
                }
                if (source.StoredMessageId is not null) SavedOriginalCount++;
                _headers[i] = source; _headersByUid.Add(source.Uid, source);
            }
        }
        catch (EncoderFallbackException)
        {
            throw new ProviderMailboxException("invalid_snapshot");
        }
        // Capture exposes the validated array through a read-only wrapper, so Capture and the
        // reads return the same header objects.
        Capture = capture with { Headers = Array.AsReadOnly(_headers) };
        MembershipKey = ComputeMembershipKey(Capture);
        UnavailableHeaders = _headers.Count(h => h.SourceIssue is not null);
        UnreadCount = _headers.Count(h => h.Unread);
        // A private, unpooled in-memory database lives only as long as this connection, so
        // disposing the connection discards every row.
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = ":memory:", Mode = SqliteOpenMode.Memory,
            Cache = SqliteCacheMode.Private, Pooling = false, DefaultTimeout = 5
        };
        _connection = new SqliteConnection(builder.ToString());
        try
        {
            _connection.Open();
            // The collation must exist before CREATE TABLE and the ORDER BY clauses reference it;
            // it compares strings by ordinal value, ignoring case.
            _connection.CreateCollation("MAIL_ORDINAL_NOCASE",
                static (left, right) => StringComparer.OrdinalIgnoreCase.Compare(left, right));
            using (var command = _connection.CreateCommand())
            {
                command.CommandText = """
                    PRAGMA temp_store=MEMORY;
                    PRAGMA journal_mode=MEMORY;
                    CREATE TABLE headers (
                        row_id INTEGER PRIMARY KEY,
                        uid INTEGER NOT NULL UNIQUE,
                        sender TEXT NOT NULL COLLATE MAIL_ORDINAL_NOCASE,
                        subject TEXT NOT NULL COLLATE MAIL_ORDINAL_NOCASE,
                        received_ticks INTEGER,
                        size_bytes INTEGER NOT NULL,
                        unread INTEGER NOT NULL,
                        flagged INTEGER NOT NULL,
                        address TEXT NOT NULL COLLATE MAIL_ORDINAL_NOCASE,
                        recipients TEXT NOT NULL COLLATE MAIL_ORDINAL_NOCASE,
                        cc TEXT NOT NULL COLLATE MAIL_ORDINAL_NOCASE,
                        sent_ticks INTEGER
                    );
                    """;
                command.ExecuteNonQuery();
            }
            using (var command = _connection.CreateCommand())
            {
                command.CommandText = "PRAGMA temp_store;";
                // In SQLite, temp_store 2 means memory; any other value is rejected so temporary
                // tables and indices stay in memory.
                if (Convert.ToInt32(command.ExecuteScalar()) != 2)
                    throw new ProviderMailboxException("local_sort_unavailable");
                command.CommandText = "PRAGMA database_list;";
                // Column 2 of database_list is the file name, which is empty for in-memory
                // databases.
                using var reader = command.ExecuteReader();
                IsMemoryOnly = true;
                while (reader.Read()) if (reader.GetString(2).Length != 0) IsMemoryOnly = false;
                if (!IsMemoryOnly) throw new ProviderMailboxException("local_sort_unavailable");
            }
            // All inserts share one transaction and a single commit; if any insert fails, the
            // catch below disposes the connection.
            using var transaction = _connection.BeginTransaction();
            using var insert = _connection.CreateCommand();
            insert.Transaction = transaction;
            insert.CommandText = "INSERT INTO headers(row_id,uid,sender,subject,received_ticks,size_bytes,unread,flagged,address,recipients,cc,sent_ticks) VALUES($id,$uid,$sender,$subject,$received,$size,$unread,$flagged,$address,$to,$cc,$sent);";
            var id = insert.Parameters.Add("$id", SqliteType.Integer);
            var uid = insert.Parameters.Add("$uid", SqliteType.Integer);
            var sender = insert.Parameters.Add("$sender", SqliteType.Text);
            var subject = insert.Parameters.Add("$subject", SqliteType.Text);
            var received = insert.Parameters.Add("$received", SqliteType.Integer);
            var size = insert.Parameters.Add("$size", SqliteType.Integer);
            var unread = insert.Parameters.Add("$unread", SqliteType.Integer);
            var flagged = insert.Parameters.Add("$flagged", SqliteType.Integer);
            var address = insert.Parameters.Add("$address", SqliteType.Text);
            var to = insert.Parameters.Add("$to", SqliteType.Text);
            var cc = insert.Parameters.Add("$cc", SqliteType.Text);
            var sent = insert.Parameters.Add("$sent", SqliteType.Integer);
            insert.Prepare();
            for (var i = 0; i < _headers.Length; i++)
            {
                var header = _headers[i];
                // row_id is the array position, which ReadRange uses to map results back to
                // _headers. The sender column holds MailSenderDisplay.Name of sender and address,
                // so a Sender sort uses that value rather than the raw sender.
                id.Value = i; uid.Value = (long)header.Uid; sender.Value = MailSenderDisplay.Name(header.Sender, header.Address); subject.Value = header.Subject;
                // A missing timestamp is stored as NULL, and Order places NULL rows after all
                // dated rows.
                received.Value = (object?)header.ReceivedAt?.UtcTicks ?? DBNull.Value;
                size.Value = (long)header.Size; unread.Value = header.Unread ? 1 : 0; flagged.Value = header.Flagged ? 1 : 0;
                address.Value = header.Address; to.Value = header.Recipients; cc.Value = header.Cc ?? "";
                sent.Value = (object?)header.SentAt?.UtcTicks ?? DBNull.Value;
                insert.ExecuteNonQuery();
            }
            transaction.Commit();
        }
        catch (ProviderMailboxException)
        {
            _connection.Dispose();
            throw;
        }
        catch
        {
            _connection.Dispose();
            throw new ProviderMailboxException("local_sort_unavailable");
        }
    }

    /// <summary>
    /// Builds the ORDER BY text for a field and direction. Appending uid ASC as a tie-breaker gives
    /// equal keys one fixed order, so pages never overlap or skip rows.
    /// </summary>
    private static string Order(MailFolderSortField field, bool descending)
    {
        var column = field switch
        {
            MailFolderSortField.Sender => "sender COLLATE MAIL_ORDINAL_NOCASE",
            MailFolderSortField.Subject => "subject COLLATE MAIL_ORDINAL_NOCASE",
            MailFolderSortField.Received => "received_ticks",
            MailFolderSortField.Size => "size_bytes",
            MailFolderSortField.Unread => "unread",
            MailFolderSortField.Flagged => "flagged",
            MailFolderSortField.SenderAddress => "address COLLATE MAIL_ORDINAL_NOCASE",
            MailFolderSortField.To => "recipients COLLATE MAIL_ORDINAL_NOCASE",
            MailFolderSortField.Cc => "cc COLLATE MAIL_ORDINAL_NOCASE",
            MailFolderSortField.Sent => "sent_ticks",
            MailFolderSortField.ReadStatus => "unread",
            MailFolderSortField.Mailbox or MailFolderSortField.Folder => "uid",
            _ => throw new ArgumentOutOfRangeException(nameof(field))
        };
        // Mailbox and Folder are the same for every row, so these fields fall back to UID order
        // and ignore descending.
        if (field is MailFolderSortField.Mailbox or MailFolderSortField.Folder)
            return "uid ASC";
        // SQLite treats NULL as the smallest value, so without this prefix undated rows would
        // switch ends when the direction flips; with it, descending Received over ticks 10, NULL,
        // 20 yields 20, 10, NULL.
        var nulls = field switch { MailFolderSortField.Received => "(received_ticks IS NULL) ASC,", MailFolderSortField.Sent => "(sent_ticks IS NULL) ASC,", _ => "" };
        // The result is also the _indexedOrders key, so Unread and ReadStatus, which produce the
        // same string, share one index.
        return nulls + column + (descending ? " DESC" : " ASC") + ",uid ASC";
    }

    /// <summary>
    /// Returns up to pageSize headers starting at offset in the given order; an offset past the end
    /// yields an empty list.
    /// </summary>
    public IReadOnlyList<ProviderHeader> GetPage(MailFolderSort sort, int offset, int pageSize = 50)
    {
        ArgumentNullException.ThrowIfNull(sort);
        if (offset < 0) throw new ArgumentOutOfRangeException(nameof(offset));
        if (pageSize is < 1 or > 50) throw new ArgumentOutOfRangeException(nameof(pageSize));
        return ReadRange(sort, offset, pageSize);
    }

    /// <summary>
    /// With zero headers the query runs with LIMIT 0 and returns an empty list.
    /// </summary>
    public IReadOnlyList<ProviderHeader> GetAll(MailFolderSort sort) => ReadRange(sort, 0, Count);

    internal bool TryGetCapturedHeader(uint uid, out ProviderHeader header)
        => _headersByUid.TryGetValue(uid, out header!);

    /// <summary>
    /// Runs one sorted query under _sync and maps each returned row_id to its captured header;
    /// SQLite errors surface as local_sort_unavailable.
    /// </summary>
    IReadOnlyList<ProviderHeader> ReadRange(MailFolderSort sort, int offset, int pageSize)
    {
        ArgumentNullException.ThrowIfNull(sort);
        var order = Order(sort.Field, sort.Descending);
        // A quick check outside the lock; the compare-exchange below repeats it once the lock is
        // held.
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _connectionState) == Retired, this);
        lock (_sync)
        {
            // Moves Idle to Reading; if Dispose has already set Retired, the read is refused.
            ObjectDisposedException.ThrowIf(Interlocked.CompareExchange(ref _connectionState, Reading, Idle) != Idle, this);
            try
            {
                // Add returns true only the first time this clause is seen, so each distinct order
                // builds its index lazily, once.
                if (_indexedOrders.Add(order))
                {
                    using var index = _connection.CreateCommand();
                    // The index name comes from the field's numeric value and the direction; IF
                    // NOT EXISTS tolerates a name that already exists.
                    index.CommandText = $"CREATE INDEX IF NOT EXISTS sort_{(int)sort.Field}_{(sort.Descending ? 1 : 0)} ON headers({order});";
                    index.ExecuteNonQuery();
                }
                using var command = _connection.CreateCommand();
                // Only the order clause is spliced into the SQL, and it comes from Order's fixed
                // strings; limit and offset are bound parameters.
                command.CommandText = "SELECT row_id FROM headers ORDER BY " + order + " LIMIT $limit OFFSET $offset;";
                command.Parameters.AddWithValue("$limit", pageSize);
                command.Parameters.AddWithValue("$offset", offset);
                using var reader = command.ExecuteReader();
                // Capacity is capped by Count, so a large pageSize on a small folder does not
                // over-allocate.
                var values = new List<ProviderHeader>(Math.Min(pageSize, Count));
                while (reader.Read()) values.Add(_headers[reader.GetInt32(0)]);
                return values;
            }
            catch (SqliteException)
            {
                throw new ProviderMailboxException("local_sort_unavailable");
            }
            finally
            {
                // Returns the state to Idle. If Dispose ran during this read, it found Reading and
                // left the connection open, so this read closes it instead.
                if (Interlocked.CompareExchange(ref _connectionState, Idle, Reading) == Retired)
                    _connection.Dispose();
            }
        }
    }

    /// <summary>
    /// Exchange returns the previous state. Idle (0) means no read is running, so the connection
    /// closes now; Reading leaves the closing to that read; a repeated Dispose finds Retired and
    /// does nothing.
    /// </summary>
    public void Dispose()
    {
        if (Interlocked.Exchange(ref _connectionState, Retired) == 0)
            _connection.Dispose();
    }
    static readonly System.Text.UTF8Encoding Utf8 = new(false, true);
}

/// <summary>
/// Maps a folder name to a membership rule for locally stored preview messages.
/// </summary>
internal static class LocalPreviewFolderFilter
{
    internal static bool Matches(MailMessageItem message, string name)
    {
        // A message without a stored folder matches every folder name.
        if (message.StoredFolder is not { } folder) return true;
        // Deleted messages are kept out of the virtual views below and match only Deleted.
        var enduring = folder != SelveNex.LocalStore.LocalMailFolder.Deleted;
        // Unknown names, including Inbox, mean the Inbox folder. For example, a flagged, unread
        // message in Archive matches Archive, Starred, Needs attention and All mail, but not Inbox
        // or Sent.
        return name switch
        {
            "Deleted" => folder == SelveNex.LocalStore.LocalMailFolder.Deleted,
            "Archive" => folder == SelveNex.LocalStore.LocalMailFolder.Archive,
            "Sent" => folder == SelveNex.LocalStore.LocalMailFolder.Sent,
            "Drafts" => folder == SelveNex.LocalStore.LocalMailFolder.Drafts,
            "Junk" => folder == SelveNex.LocalStore.LocalMailFolder.Junk,
            "Starred" => enduring && message.IsFlagged,
            "Needs attention" => enduring && message.IsUnread,
            "With attachments" => enduring && message.HasAttachment,
            "All mail" or "Unified inbox" or "From people" => enduring,
            "Snoozed" or "Scheduled" => false,
            _ => folder is SelveNex.LocalStore.LocalMailFolder.Inbox,
        };
    }
}
