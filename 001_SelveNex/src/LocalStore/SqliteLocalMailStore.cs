/*
 * Keeps mail for local accounts in one SQLite file whose sensitive columns hold output of an
 * ILocalMailProtection instance, and counts indexing work from its message and journal tables.
 * OpenAsync checks the path, then Initialize either builds the schema in an empty file or accepts
 * only a matching application id and schema version, proves the protection key with a stored
 * sentinel, adds the extension tables and switches to WAL. Writes pass a callback to RunAsync, and
 * reads pass one to RunReadAsync. Imports are validated and copied by PrepareImport before that
 * callback runs, then applied by ImportPrepared inside a transaction that commits only if no
 * cancellation was requested.
 */
using System.Buffers;
using System.Data.Common;
using System.IO.Compression;
using Microsoft.Data.Sqlite;

namespace SelveNex.LocalStore
{
    internal sealed partial class SqliteLocalMailStore : ILocalMailStore, IAsyncDisposable,
        ILocalArchiveUploadStore, ILocalArchiveUploadStatusStore
    {
        internal const int SchemaVersion = 1;
        internal const int ApplicationId = 1313685833;
        /// <summary>
        /// Caps each attachment in PrepareImport, is stored as limit_bytes in capture-size records
        /// and is part of their protection context.
        /// </summary>
        internal const int MaximumPartBytes = 33554432;
        /// <summary>
        /// Passed to CopyPart as the limit for raw MIME only; attachments are copied without an
        /// explicit limit here.
        /// </summary>
        private const int MaximumImportBytes = 64 * 1024 * 1024;
        private readonly string _connectionString;
        private readonly ILocalMailProtection _protection;
        private readonly bool _readOnlyCoverage;
        private readonly SemaphoreSlim _gate = new(1, 1);
        private readonly SemaphoreSlim _readers = new(4, 4);
        private readonly System.Collections.Concurrent.ConcurrentDictionary<(Guid Account, Guid Upload), CachedUploadPayload> _uploadPayloads = new();
        private readonly System.Collections.Concurrent.ConcurrentDictionary<(Guid Account, Guid Upload), CachedUploadReceipt> _uploadReceipts = new();
        private readonly object _uploadMetadataGate = new();
        private readonly Queue<((Guid Account, Guid Upload) Key, byte[] Digest, bool Receipt)> _uploadMetadataOrder = new();
        private long _uploadMetadataBytes;
        private const int MaximumCachedUploadMetadata = 50000;
        /// <summary>
        /// Also used by ImportBatchAsync and PrepareImport as the 64 MiB cap on raw MIME plus
        /// attachment bytes.
        /// </summary>
        private const long MaximumCachedUploadMetadataBytes = 64L * 1024 * 1024;
        private SqliteConnection? _writer;
        private int _closing;

        /// <summary>
        /// Backfill mode returns (messages at or below the boundary plus later messages with no
        /// journal entry after baseline, that later count alone, highest message sequence);
        /// otherwise it returns (journal rows after mark, 0, highest journal sequence).
        /// </summary>
        internal async Task<IndexProgressRange> CountOriginalIndexWorkAsync(Guid account, bool backfill,
            long mark, long baseline, CancellationToken token)
            => await RunReadAsync(db =>
            {
                // Cancelling the token interrupts the running SQLite statement on this connection;
                // the registration is disposed when the callback returns, so it cannot interrupt
                // later work.
                using var registration = token.Register(() =>
                    SQLitePCL.raw.sqlite3_interrupt(db.Handle));
                // Deferred transaction, so the counts read one snapshot without taking a write
                // lock.
                using var tx = db.BeginTransaction(true);
                if (backfill)
                {
                    using var command = Command(db, tx, """
SELECT COUNT(*) FILTER (WHERE sequence <= $boundary),
       COUNT(*) FILTER (WHERE sequence > $boundary AND message_id NOT IN (
           SELECT message_id FROM journal WHERE account_id=$owner AND sequence>$baseline)),
       coalesce(max(sequence),0)
FROM messages WHERE account_id=$owner;
""", ("$owner", Key(account)), ("$boundary", InitialIndexBoundary(mark)),
                    ("$baseline", baseline));
                    using var reader = command.ExecuteReader();
                    // An aggregate query without GROUP BY always yields exactly one row, and
                    // coalesce turns the max of an empty table into 0.
                    reader.Read();
                    return new IndexProgressRange(reader.GetInt64(0) + reader.GetInt64(1),
                        reader.GetInt64(1), reader.GetInt64(2));
                }
                using var query = Command(db, tx, """
SELECT COUNT(*), coalesce(max(sequence),0)
FROM journal WHERE account_id=$owner AND sequence>$mark;
""", ("$owner", Key(account)), ("$mark", mark));
                using var result = query.ExecuteReader();
                result.Read();
                return new IndexProgressRange(result.GetInt64(0), 0, result.GetInt64(1));
            }, token).ConfigureAwait(false);

        /// <summary>
        /// Decodes mark: -1 means every message counts as initial (boundary long.MaxValue); a value
        /// below -1 encodes a sequence, e.g. -2 gives 0 and -7 gives 5; zero or positive gives 0,
        /// so no AUTOINCREMENT sequence (they start at 1) is at or below it.
        /// </summary>
        internal static long InitialIndexBoundary(long mark)
            => mark == -1 ? long.MaxValue
                : mark < -1 ? -(mark + 2) : 0;
        /// <summary>
        /// Stored values are nested at most five levels deep (an upload payload's folder evidence is
        /// the deepest), so deeper input fails when serialized or read back.
        /// </summary>
        private static readonly System.Text.Json.JsonSerializerOptions Json = new()
        {
            MaxDepth = 5,
            Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        };
        /// <summary>
        /// Applied only to an empty file. Messages are unique per account both by source_key and by
        /// message_id, which the composite foreign keys of contents and journal point at; folder
        /// codes run 0 to 5 and flags are 0 or 1, and journal operation ids are unique per account.
        /// </summary>
        private const string Schema = """
CREATE TABLE store_metadata(name TEXT PRIMARY KEY, protected_value BLOB NOT NULL);
CREATE TABLE accounts(account_id TEXT PRIMARY KEY, protected_label BLOB NOT NULL);
CREATE TABLE messages(
    sequence INTEGER PRIMARY KEY AUTOINCREMENT, message_id TEXT NOT NULL UNIQUE,
    account_id TEXT NOT NULL REFERENCES accounts(account_id), source_key TEXT NOT NULL,
    content_revision INTEGER NOT NULL CHECK(content_revision>0), version INTEGER NOT NULL CHECK(version>0),
    folder INTEGER NOT NULL CHECK(folder BETWEEN 0 AND 5), restore_folder INTEGER CHECK(restore_folder BETWEEN 0 AND 5),
    is_unread INTEGER NOT NULL CHECK(is_unread IN (0,1)), is_flagged INTEGER NOT NULL CHECK(is_flagged IN (0,1)),
    provider_missing INTEGER NOT NULL CHECK(provider_missing IN (0,1)), UNIQUE(account_id,source_key), UNIQUE(account_id,message_id));
CREATE INDEX messages_account_folder ON messages(account_id,folder,sequence DESC);
CREATE INDEX messages_account_sequence ON messages(account_id,sequence DESC);
CREATE TABLE contents(account_id TEXT NOT NULL,message_id TEXT NOT NULL,revision INTEGER NOT NULL,
    content_hash TEXT NOT NULL,protected_payload BLOB NOT NULL,PRIMARY KEY(account_id,message_id,revision),
    FOREIGN KEY(account_id,message_id) REFERENCES messages(account_id,message_id));
CREATE TABLE blobs(account_id TEXT NOT NULL REFERENCES accounts(account_id),content_hash TEXT NOT NULL,
    protected_bytes BLOB NOT NULL,PRIMARY KEY(account_id,content_hash));
CREATE TABLE journal(sequence INTEGER PRIMARY KEY AUTOINCREMENT,account_id TEXT NOT NULL,message_id TEXT NOT NULL,
    operation_id TEXT NOT NULL,kind TEXT NOT NULL,message_version INTEGER NOT NULL,at_ms INTEGER NOT NULL,
    protected_receipt BLOB NOT NULL,UNIQUE(account_id,operation_id),
    FOREIGN KEY(account_id,message_id) REFERENCES messages(account_id,message_id));
CREATE INDEX journal_account_sequence ON journal(account_id,sequence);
""";
        private const string UploadFormatMetadata = "archive-upload-format";
        private const string UploadFormatContext = "archive-upload-format";
        /// <summary>
        /// One row per upload attempt chain; the pending index follows the order a queue scan needs
        /// (account, target, state flags, retry time, sequence), and the latest index finds the
        /// newest row per message and target by descending sequence.
        /// </summary>
        private const string UploadSchema = """
CREATE TABLE archive_uploads(
    sequence INTEGER PRIMARY KEY AUTOINCREMENT, upload_id TEXT NOT NULL UNIQUE,
    account_id TEXT NOT NULL, message_id TEXT NOT NULL, capture_key TEXT NOT NULL,target_key TEXT NOT NULL,
    protected_payload BLOB NOT NULL, completed INTEGER NOT NULL DEFAULT 0 CHECK(completed IN (0,1)),
    blocked INTEGER NOT NULL DEFAULT 0 CHECK(blocked IN (0,1)),
    attempts INTEGER NOT NULL DEFAULT 0 CHECK(attempts>=0), accepted_bytes INTEGER NOT NULL DEFAULT 0 CHECK(accepted_bytes>=0),
    next_retry_ms INTEGER NOT NULL DEFAULT 0, lease_token TEXT,lease_until_ms INTEGER,last_error TEXT,protected_receipt BLOB,
    FOREIGN KEY(account_id,message_id) REFERENCES messages(account_id,message_id));
CREATE INDEX archive_uploads_pending ON archive_uploads(account_id,target_key,completed,blocked,next_retry_ms,sequence);
CREATE INDEX archive_uploads_latest ON archive_uploads(account_id,message_id,target_key,sequence DESC);
""";
        /// <summary>
        /// IF NOT EXISTS lets this run on every open: it adds the table to a store that lacks it
        /// and leaves existing rows alone.
        /// </summary>
        private static void InitializeCaptureSizeExclusions(SqliteConnection c, SqliteTransaction tx)
            => Execute(c, tx, """
CREATE TABLE IF NOT EXISTS archive_capture_size_v1(
    account_id TEXT NOT NULL,target_key TEXT NOT NULL,message_id TEXT NOT NULL,
    revision INTEGER NOT NULL CHECK(revision>0),limit_bytes INTEGER NOT NULL,
    protected_detail BLOB NOT NULL,PRIMARY KEY(account_id,target_key,message_id),
    FOREIGN KEY(account_id,message_id) REFERENCES messages(account_id,message_id));
""");
        /// <summary>
        /// Looks the table up by name in sqlite_master, so it returns false for a store that was
        /// never opened through Initialize.
        /// </summary>
        private static bool HasCaptureSizeExclusions(SqliteConnection c, SqliteTransaction tx)
            => Number(c, tx, """
SELECT count(*) FROM sqlite_master WHERE type='table' AND name='archive_capture_size_v1';
""") != 0;
        /// <summary>
        /// Binds a record to account, target, message, revision and the current part limit, e.g.
        /// "archive-capture-size/v1/&lt;account N&gt;/&lt;target&gt;/&lt;message N&gt;/3/33554432";
        /// changing any of these, the constant included, gives a different context for the same
        /// row.
        /// </summary>
        private static string CaptureSizeContext(Guid account, string target, Guid message, int revision)
            => FormattableString.Invariant($"archive-capture-size/v1/{account:N}/{target}/{message:N}/{revision}/{MaximumPartBytes}");
        /// <summary>
        /// Single throws unless the evidence lists exactly one folder id and exactly one folder
        /// entry with that id. The upsert keeps one row per account, target and message, replacing
        /// revision, limit and detail.
        /// </summary>
        private void RecordCaptureSizeExclusion(SqliteConnection c, SqliteTransaction tx,
            LocalArchiveQueueExisting request, ArchiveSourceEvidence evidence, long bytes)
        {
            var folder = evidence.FolderIds.Single();
            var name = evidence.Folders.Single(f => f.Id == folder).Name;
            var target = TargetKey(request.Target);
            var context = CaptureSizeContext(request.AccountId, target,
                request.MessageId, request.ExpectedContentRevision);
            var bytesProtected = Protect(new CaptureSizeDetail(name, bytes), context);
            Execute(c, tx, """
INSERT INTO archive_capture_size_v1(account_id,target_key,message_id,revision,limit_bytes,protected_detail)
VALUES($a,$t,$m,$r,$limit,$detail)
ON CONFLICT(account_id,target_key,message_id) DO UPDATE SET revision=excluded.revision,
    limit_bytes=excluded.limit_bytes,protected_detail=excluded.protected_detail;
""", ("$a", Key(request.AccountId)), ("$t", target), ("$m", Key(request.MessageId)),
            ("$r", request.ExpectedContentRevision), ("$limit", MaximumPartBytes),
            ("$detail", bytesProtected));
        }
        private CaptureSizeDetail ReadCaptureSizeExclusion(Guid account, string target,
            Guid message, int revision, byte[] bytes)
        {
            // The record must name a non-empty folder of at most 512 characters without control
            // characters, and its size must be 0 or above the part limit: 40,000,000 passes, 1,000
            // is rejected because a part that small would not be excluded.
            var result = Unprotect<CaptureSizeDetail>(bytes, CaptureSizeContext(account, target, message, revision));
            if (string.IsNullOrEmpty(result.Folder) || result.Folder.Length > 512 ||
                result.Folder.Any(char.IsControl) || result.Bytes < 0 ||
                (result.Bytes > 0 && result.Bytes <= MaximumPartBytes))
                throw new LocalMailStoreException("Invalid local size eligibility record.");
            return result;
        }
        internal Task<IReadOnlyDictionary<string, ArchiveCaptureSizeCounts>> ReadCaptureSizeExclusionsAsync(Guid account, ArchiveUploadTarget target, CancellationToken token)
        {
            // Validation runs before the read is queued, so bad arguments throw synchronously
            // instead of faulting the returned task.
            RequireId(account); ValidateTarget(target);
            return RunReadAsync(new CaptureSizeQuery { store = this, target = target, account = account, token = token }.Count, token);
        }

        private SqliteLocalMailStore(string path, ILocalMailProtection protection, bool readOnlyCoverage = false)
        {
            // Pooling is off, foreign keys are enforced on every connection, and commands wait up
            // to 5 seconds; the read-only flag opens the file without write or create rights.
            _connectionString = new SqliteConnectionStringBuilder
            {
                DataSource = path,
                Mode = readOnlyCoverage ? SqliteOpenMode.ReadOnly : SqliteOpenMode.ReadWriteCreate,
                Pooling = false,
                ForeignKeys = true,
                DefaultTimeout = 5
            }.ToString();
            _protection = protection;
            _readOnlyCoverage = readOnlyCoverage;
        }
        public static async Task<SqliteLocalMailStore> OpenAsync(
            string path, ILocalMailProtection? protection = null,
            CancellationToken cancellationToken = default)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(path);
            // Relative paths and paths starting with two backslashes (network shares and device
            // paths) are refused before anything touches the disk.
            if (!Path.IsPathFullyQualified(path) || path.StartsWith(@"\\", StringComparison.Ordinal))
                throw new ArgumentException("A fully qualified local file path is required.", nameof(path));
            var fullPath = Path.GetFullPath(path);
            var store = new SqliteLocalMailStore(fullPath,
                protection ?? new WindowsLocalMailProtection());
            try
            {
                // The third argument creates the parent directory; Initialize then runs on the
                // opened connection.
                await store.RunAsync(connection =>
                {
                    store.Initialize(connection);
                    return true;
                }, cancellationToken, () =>
                    Directory.CreateDirectory(Path.GetDirectoryName(fullPath)!)).ConfigureAwait(false);
                return store;
            }
            catch
            {
                // Any failure, including a rejected format or a wrong protection key, disposes the
                // half-opened store before rethrowing.
                await store.DisposeAsync();
                throw;
            }
        }
        /// <summary>
        /// Everything up to the commit happens in one transaction, so a rejected file gets no
        /// schema, sentinel or extension tables.
        /// </summary>
        private void Initialize(SqliteConnection connection)
        {
            using (var tx = connection.BeginTransaction())
            {
                var version = Number(connection, tx, "PRAGMA user_version;");
                var application = Number(connection, tx, "PRAGMA application_id;");
                var created = false;
                if (version == 0 && application == 0 && Number(connection, tx,
                    "SELECT count(*) FROM sqlite_master WHERE name NOT LIKE 'sqlite_%';") == 0)
                {
                    Execute(connection, tx, Schema);
                    created = true;
                    Execute(connection, tx,
                        $"PRAGMA application_id={ApplicationId}; PRAGMA user_version={SchemaVersion};");
                }
                else if (application != ApplicationId || version != SchemaVersion)
                {
                    throw new LocalMailStoreException("The local mail database has an unsupported format. It was not replaced.");
                }
                var check = Scalar(connection, tx,
                    "SELECT protected_value FROM store_metadata WHERE name='protection-check';") as byte[];
                if (check is not null)
                {
                    // The sentinel must decrypt under context "store-check" to the expected bytes;
                    // a different key or tampered value throws, and the plaintext buffer is zeroed
                    // either way.
                    var plaintext = _protection.Unprotect(check, "store-check");
                    try
                    {
                        if (!plaintext.AsSpan().SequenceEqual("SelveNex.v1"u8))
                            throw new System.Security.Cryptography.CryptographicException();
                    }
                    finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(plaintext); }
                }
                else if (created)
                    Execute(connection, tx,
                        "INSERT INTO store_metadata(name,protected_value) VALUES('protection-check',$value);",
                        ("$value", _protection.Protect("SelveNex.v1"u8.ToArray(), "store-check")));
                else
                    throw new LocalMailStoreException("Local mail protection metadata is missing. The database was not reset.");
                InitializeSearchSourceIdentity(connection, tx);
                InitializeUploadExtension(connection, tx);
                InitializeCaptureSizeExclusions(connection, tx);
                InitializeSourceReplacements(connection, tx);
                tx.Commit();
            }
            // Runs after the commit because SQLite cannot switch into WAL inside a transaction;
            // FULL sync makes each commit durable before returning.
            Execute(connection, null, "PRAGMA journal_mode=WAL; PRAGMA synchronous=FULL;");
        }
        /// <summary>
        /// Adds the account with its protected label, keyed by the account id; if the account
        /// exists, nothing changes and the old label stays.
        /// </summary>
        public Task EnsureAccountAsync(Guid accountId, string displayName,
            CancellationToken cancellationToken = default)
        {
            RequireId(accountId);
            ArgumentException.ThrowIfNullOrWhiteSpace(displayName);
            if (displayName.Length > 512) throw new ArgumentOutOfRangeException(nameof(displayName));
            return RunAsync(connection =>
            {
                using var tx = connection.BeginTransaction();
                Execute(connection, tx,
                    "INSERT INTO accounts(account_id,protected_label) VALUES($account,$label) ON CONFLICT(account_id) DO NOTHING;",
                    ("$account", Key(accountId)), ("$label", Protect(displayName, $"account/{accountId:N}")));
                // A cancellation requested before commit throws, and disposing the uncommitted
                // transaction rolls back the insert.
                cancellationToken.ThrowIfCancellationRequested();
                tx.Commit();
                return true;
            }, cancellationToken);
        }
        public async Task<StoredMailMessage> ImportAsync(LocalMailImport message,
            CancellationToken cancellationToken = default)
        {
            // Import without an archive capture; only the stored message of the result is
            // returned.
            return (await ImportCoreAsync(message,
                capture: null, cancellationToken).ConfigureAwait(false)).Message;
        }
        private Task<LocalArchiveCaptureResult> ImportCoreAsync(LocalMailImport message,
            PreparedArchiveCapture? capture, CancellationToken cancellationToken)
        {
            // Validation and copying run before the database callback, so bad input throws
            // synchronously here without taking the writer connection.
            var prepared = PrepareImport(message, capture);
            return RunAsync(connection =>
            {
                using var tx = connection.BeginTransaction();
                var result = ImportPrepared(connection, tx, prepared, cancellationToken);
                cancellationToken.ThrowIfCancellationRequested();
                tx.Commit();
                return result;
            }, cancellationToken);
        }
        internal Task<IReadOnlyList<StoredMailMessage>> ImportBatchAsync(
            IReadOnlyList<LocalMailImport> messages, CancellationToken token)
        {
            // Accepts 1 to 50 non-null messages, at most 200 attachments each, at most 64 MiB of
            // MIME plus attachment bytes in total (null arrays count as 0), and no repeated
            // (namespace, id) pair. All rows commit in one transaction, so one failing message
            // rolls back the whole batch.
            if (messages.Count is < 1 or > 50 || messages.Any(m => m is null) ||
                messages.Sum(m => ((long?)m.RawMime?.Length ?? 0) + (m.Attachments?.Select(a => (long?)a.Bytes?.Length ?? 0).Sum() ?? 0)) > MaximumCachedUploadMetadataBytes ||
                messages.Any(m => m.Attachments?.Length > 200) ||
                messages.Select(m => (m.SourceNamespace, m.SourceId)).Distinct().Count() != messages.Count)
                throw new ArgumentException("Invalid local capture batch.");
            var prepared = messages.Select(m => PrepareImport(m, null)).ToArray();
            return RunAsync<IReadOnlyList<StoredMailMessage>>(connection =>
            {
                using var tx = connection.BeginTransaction();
                var messages = prepared.Select(item =>
                    ImportPrepared(connection, tx, item, token).Message).ToArray();
                token.ThrowIfCancellationRequested(); tx.Commit(); return messages;
            }, token);
        }
        private static PreparedLocalImport PrepareImport(LocalMailImport message, PreparedArchiveCapture? capture)
        {
            ArgumentNullException.ThrowIfNull(message);
            RequireId(message.AccountId);
            ValidateToken(message.SourceNamespace);
            ValidateToken(message.SourceId);
            ArgumentNullException.ThrowIfNull(message.Content);
            var text = new[] { message.Content.Sender, message.Content.Address, message.Content.Subject,
                message.Content.Preview, message.Content.Body, message.Content.Html ?? "",
                message.Content.RfcMessageId ?? "", message.Content.DisplayReceived,
                message.Content.DisplaySize, message.Content.Category };
            var addresses = new[] { message.Content.To ?? [], message.Content.Cc ?? [], message.Content.Bcc ?? [] };
            // Each address list may hold at most 1,000 entries, and all text fields plus addresses
            // together at most 4 Mi characters.
            if (addresses.Any(l => l.Length > 1000) || text.Sum(s => (long)s.Length)
                + addresses.Sum(l => l.Sum(s => (long)s.Length)) > 4L * 1024 * 1024)
                throw new ArgumentException("Message text exceeds supported limits.");
            if (message.Attachments?.Length > 200) throw new ArgumentException("Too many attachments.");
            var totalBytes = (long)(message.RawMime?.Length ?? 0);
            foreach (var item in message.Attachments ?? [])
            {
                ArgumentNullException.ThrowIfNull(item); ValidateToken(item.Key); ValidateToken(item.FileName); ValidateToken(item.ContentType);
                // Checks each part against the per-part limit before adding it to the running
                // total, which is then held to 64 MiB.
                if (item.Bytes?.Length > MaximumPartBytes)
                    throw new ArgumentException("Message part exceeds the supported byte limit.");
                totalBytes += item.Bytes?.Length ?? 0;
            }
            if (totalBytes > MaximumCachedUploadMetadataBytes) throw new ArgumentException("Import exceeds the supported byte limit.");
            // Undefined folder values and the Deleted folder are refused, so an import never moves
            // a message into Deleted.
            if (!Enum.IsDefined(message.Folder) || message.Folder == LocalMailFolder.Deleted)
                throw new ArgumentException("Imports cannot silently delete local messages.", nameof(message));
            // The NUL separator keeps pairs distinct: namespace "ab" with id "c" hashes
            // differently from "a" with "bc".
            var source = Hash(System.Text.Encoding.UTF8.GetBytes(
                message.SourceNamespace + "\0" + message.SourceId));
            // A JSON round trip under the five-level depth limit yields a separate content object
            // and bounds its UTF-8 form to 4 MiB; the serialized buffer is zeroed once it has been
            // read back.
            var normalized = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(message.Content, Json);
            if (normalized.Length > 4 * 1024 * 1024)
                throw new ArgumentException("Message text is too large.", nameof(message));
            var content = System.Text.Json.JsonSerializer.Deserialize<MailTextContent>(normalized, Json)
                ?? throw new ArgumentException("Message content is required.");
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(normalized);
            var raw = CopyPart(message.RawMime, MaximumImportBytes);
            var attachments = message.Attachments?.Select(a => a with { Bytes = CopyPart(a.Bytes) }).ToArray();
            // Attachment keys must be unique under ordinal comparison, so keys that differ only in
            // case are both accepted.
            if (attachments is not null &&
                attachments.Select(a => a.Key).Distinct(StringComparer.Ordinal).Count() != attachments.Length)
                throw new ArgumentException("Duplicate attachment keys.");
            return new PreparedLocalImport(message, source, content, raw, attachments, capture);
        }
    }
}
