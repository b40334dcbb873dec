/*
 * Runs the SQLite reads and writes behind retained search, source-ID lookup, archive capture-size
 * counts and search indexing, each inside its own transaction on a connection the caller supplies.
 * SearchPage pages through candidate rows under count and byte budgets. It decrypts and
 * hash-checks each payload, projects it into a search document, matches it, and returns hits with
 * a continuation cursor. IndexBatch runs in stages that share its array fields by input position.
 * ReadInputs loads a page, PrepareInput decrypts each entry into prepared, ReadBlobs chooses which
 * documents' blobs fit the byte limit, and ProjectInput fills docs using ReadBlob. IsPending and
 * InputKey report per-input results afterwards.
 */
using Microsoft.Data.Sqlite;
using System.Data;
using System.Data.Common;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.IO.Compression;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Channels;
using MimeKit;
using SelveNex.Intelligence;
using SelveNex.Providers;
using UglyToad.PdfPig;

namespace SelveNex.LocalStore;

internal sealed partial class SqliteLocalMailStore : ILocalMailStore, IAsyncDisposable, ILocalArchiveUploadStore, ILocalArchiveUploadStatusStore
{
    private sealed partial class RetainedSearchPageQuery
    {
        internal RetainedSearchPage SearchPage(SqliteConnection connection)
        {
            // Keeps the temporary sort and b-tree data for the candidate query in memory; it is
            // issued before the transaction opens and stays in force for the connection.
            Execute(connection, null, "PRAGMA temp_store=MEMORY;");
            // A deferred transaction, so the watermark read and the candidate rows come from one
            // consistent snapshot.
            using var transaction = connection.BeginTransaction(true);
            // Highest journal sequence for the account, or 0 when the account has no journal rows.
            long watermark = Number(connection, transaction, "SELECT coalesce(max(sequence),0) FROM journal WHERE account_id=$account;", ("$account", Key(account)));
            // Only continuation pages carry a cursor, so only they are checked against the current
            // watermark.
            if (cursor is not null) ValidateSearchSnapshot(connection, transaction, account, cursor, watermark);
            // The indexed state is passed on only while the journal is at most 4,096 entries past
            // it: index watermark 10,000 with journal 14,096 uses it, and 14,097 passes null.
            var after = indexed is not null && watermark - indexed.Watermark <= 4_096 ? indexed : null;
            // Without a cursor both bounds are long.MaxValue, so the first page has no sequence
            // ceiling.
            using var candidates = SearchCandidatesCommand(connection, transaction, account, request.IncludeDeleted, cursor?.BeforeSequence ?? long.MaxValue, cursor?.OriginalCeiling ?? long.MaxValue, after);
            var hits = new List<RetainedSearchHit>(); long bytes = 0, lastRevision = 0; int originals = 0, bodyUnavailable = 0, candidateCount = 0; bool more = false;
            using var rows = candidates.ExecuteReader();
            while (rows.Read())
            {
                token.ThrowIfCancellationRequested();
                // Column 9 is the payload length, which must be 1 to 8,388,608 bytes; a null or
                // out-of-range value aborts the whole page instead of skipping the row.
                if (rows.IsDBNull(9) || rows.GetInt64(9) is < 1 or > 8_388_608)
                    throw new LocalMailStoreException("Retained search content is missing or exceeds safe limits. Coverage is incomplete.");
                long length = rows.GetInt64(9);
                // Limits are checked before the row is consumed: 100 candidates, 50 hits, or a
                // running total over 8,388,608 bytes. The first candidate is always admitted. With
                // 8,000,000 bytes taken and a 500,000-byte row, 8,500,000 exceeds the limit, so
                // that row is left for the next page.
                if (candidateCount == 100 || hits.Count == 50 || candidateCount > 0 && bytes + length > 8_388_608) { more = true; break; }
                // Rows filtered out below still advance candidateCount and lastRevision, so the
                // cursor resumes past every examined row, not just past the last hit.
                bytes += length; candidateCount++; lastRevision = rows.GetInt64(0);
                var id = Guid.Parse(rows.GetString(1));
                int revision = rows.GetInt32(8);
                // The decryption context binds the payload to this account, message ID and content
                // revision.
                var protectedContent = store._protection.Unprotect((byte[])rows.GetValue(11), ContentContext(account, id, revision));
                StoredMailContent content;
                try
                {
                    // The decrypted bytes must hash to the stored column 10 value. A mismatch is
                    // thrown as a CryptographicException and is not caught here, so it ends the
                    // page.
                    if (Hash(protectedContent) != rows.GetString(10)) throw new System.Security.Cryptography.CryptographicException();
                    // Without a mailbox, a query needing MIME headers routes the strictly decoded
                    // UTF-8 JSON through SearchWithCompleteRecipients before deserializing. That
                    // path requires preparedRecipients to be non-null.
                    content = mailbox is null && query.NeedsMimeHeaders
                        ? JsonSerializer.Deserialize<StoredMailContent>(store.SearchWithCompleteRecipients(connection, transaction, account, id, revision, StrictUtf8.GetString(protectedContent), preparedRecipients!, token), Json) ?? throw new JsonException("Missing saved content.")
                        : JsonSerializer.Deserialize<StoredMailContent>(protectedContent, Json) ?? throw new JsonException("Missing saved content.");
                }
                finally
                {
                    // Zeroes the plaintext whether or not deserialization succeeded.
                    CryptographicOperations.ZeroMemory(protectedContent);
                }
                var finalFolder = (LocalMailFolder)rows.GetInt32(2);
                string folder = SavedSearchFolder(content.SourceNamespace, content.SourceId, finalFolder, query.HasFolderScope);
                if (!query.IncludesFolder(folder)) continue;
                // Trash is skipped here only when no view exists; with a view, view.Project
                // decides which deleted items survive.
                if (view is null && !request.IncludeDeleted && LocalSearchQuery.IsTrash(folder)) continue;
                var message = new StoredMailMessage(id, account, rows.GetInt64(0), rows.GetInt64(7), revision, finalFolder, rows.IsDBNull(3) ? default(LocalMailFolder?) : (LocalMailFolder)rows.GetInt32(3), rows.GetBoolean(4), rows.GetBoolean(5), rows.GetBoolean(6), content);
                LocalSearchDocument dto;
                if (mailbox is not null)
                {
                    // Retry counts from projecting originals accumulate into the originals total
                    // reported on the page.
                    var (original, retries) = store.ProjectIndexOriginal(connection, transaction, mailbox, message, attachmentContents && query.NeedsAttachmentText, token, query.NeedsMimeHeaders);
                    dto = original; originals += retries;
                }
                else dto = LocalSearchDocument.FromOriginal(message, null, null, folder);
                if (view is not null)
                {
                    var projected = view.Project(message, dto, query, request.IncludeDeleted);
                    if (projected is null) continue;
                    dto = projected;
                    // The folder is re-read from the projected Folder field; First throws if the
                    // view returned no such field.
                    folder = dto.Fields.First(v => v.Field == MailSearchField.Folder).Value;
                }
                // Counted before matching, so the number includes candidates that do not match.
                if (query.NeedsBody && dto.BodyUnavailable) bodyUnavailable++;
                string? matched = query.Match(dto, token);
                if (matched is null) continue;
                // The display date uses the local short general pattern "g", or "Unknown" when
                // there is no received time.
                hits.Add(new RetainedSearchHit(id, rows.GetInt64(0), dto.DisplaySender, dto.DisplaySubject, dto.ReceivedAt?.ToLocalTime().ToString("g") ?? "Unknown", content.Attachments.Length, matched, null, folder, dto.ReceivedAt, new RetainedSearchOriginalSource(content.SourceNamespace, content.SourceId)) { OriginalId = id });
            }
            token.ThrowIfCancellationRequested();
            transaction.Commit();
            // A cursor is built only when the page stopped early. It keeps the first page's
            // watermark so later pages validate against the same snapshot, and copies scope,
            // connection and returned-ID state forward unchanged.
            return new RetainedSearchPage(hits, more ? new RetainedSearchCursor(account, request.Fingerprint, cursor?.Watermark ?? watermark, lastRevision, cursor?.OriginalCeiling ?? null, FolderScope: cursor?.FolderScope, ConnectionId: cursor?.ConnectionId, ReturnedOriginalIds: cursor?.ReturnedOriginalIds) { SearchIndexIdentity = cursor?.SearchIndexIdentity, TracksReadOrFlag = query.TracksReadOrFlag } : null, candidateCount, bodyUnavailable, originals);
        }

        /// <summary>
        /// Writes every prepared recipient entry in one non-deferred transaction. ON CONFLICT DO
        /// NOTHING keeps existing names, so rerunning it adds only missing entries. Always returns
        /// true when it completes.
        /// </summary>
        internal bool StoreRecipients(SqliteConnection connection)
        {
            using var transaction = connection.BeginTransaction();
            foreach (var (key, value) in preparedRecipients!)
            { token.ThrowIfCancellationRequested(); Execute(connection, transaction, "INSERT INTO store_metadata(name,protected_value) VALUES($n,$v) ON CONFLICT(name) DO NOTHING;", ("$n", key), ("$v", value)); }
            token.ThrowIfCancellationRequested(); transaction.Commit(); return true;
        }
    }

    private sealed class OriginalIdLookup
    {
        public string sourceNamespace;
        public RetainedSearchCursor searchSnapshot;
        public Guid account;
        public Dictionary<string, string> keys;

        /// <summary>
        /// The NUL separator keeps namespace "ab" with ID "c" distinct from namespace "a" with ID
        /// "bc".
        /// </summary>
        internal string HashOriginalId(string s) => Hash(Encoding.UTF8.GetBytes(sourceNamespace + "\0" + s));

        internal IReadOnlyDictionary<string, (Guid, long, LocalMailFolder)> Lookup(SqliteConnection c)
        {
            var result = new Dictionary<string, (Guid, long, LocalMailFolder)>(StringComparer.Ordinal);
            using var transaction = c.BeginTransaction(true);
            // With a search snapshot, the lookup first validates it; a watermark of 0 means no
            // journal rows, so the result is empty.
            if (searchSnapshot is not null) { var watermark = Number(c, transaction, "SELECT coalesce(max(sequence),0) FROM journal WHERE account_id=$a;", ("$a", Key(account))); ValidateSearchSnapshot(c, transaction, account, searchSnapshot, watermark); if (watermark == 0) return result; }
            // Returning early also avoids building an empty IN () list.
            if (keys.Count == 0) return result;
            // One numbered parameter per key ($s0, $s1, …) fills the IN list.
            var allKeys = keys.Keys.Select((key, i) => ("$s" + i, (object)key)).ToArray();
            using var command = Command(c, transaction, "SELECT source_key,message_id,sequence,folder FROM messages WHERE account_id=$a AND source_key IN (" + string.Join(',', allKeys.Select(a => a.Item1)) + ");", [("$a", Key(account)), .. allKeys]);
            using var rows = command.ExecuteReader();
            while (rows.Read()) result[keys[rows.GetString(0)]] = (Guid.Parse(rows.GetString(1)), rows.GetInt64(2), (LocalMailFolder)rows.GetInt32(3));
            return result;
        }
    }

    private sealed class CaptureSizeQuery
    {
        public SqliteLocalMailStore store;
        public ArchiveUploadTarget target; public Guid account; public CancellationToken token;

        internal IReadOnlyDictionary<string, ArchiveCaptureSizeCounts> Count(SqliteConnection c)
        {
            using var transaction = c.BeginTransaction(true);
            var result = new Dictionary<string, ArchiveCaptureSizeCounts>(StringComparer.Ordinal);
            // In read-only coverage, a store with no capture-size exclusion records returns an
            // empty result without querying.
            if (store._readOnlyCoverage && !HasCaptureSizeExclusions(c, transaction)) return result;
            var key = TargetKey(target);
            // The join requires content_revision to equal the recorded revision, so records for
            // older revisions are ignored. limit_bytes must equal MaximumPartBytes, so records
            // made under another limit are ignored too.
            using var command = Command(c, transaction, "SELECT x.message_id,x.revision,x.protected_detail FROM archive_capture_size_v1 x\r\nJOIN messages m ON m.account_id=x.account_id AND m.message_id=x.message_id AND m.content_revision=x.revision\r\nWHERE x.account_id=$a AND x.target_key=$t AND x.limit_bytes=$limit;",
                ("$a", Key(account)), ("$t", key), ("$limit", MaximumPartBytes));
            using var rows = command.ExecuteReader();
            while (rows.Read())
            {
                token.ThrowIfCancellationRequested();
                var detail = store.ReadCaptureSizeExclusion(account, key, Guid.Parse(rows.GetString(0)), rows.GetInt32(1), (byte[])rows.GetValue(2));
                var current = result.GetValueOrDefault(detail.Folder);
                // Each folder starts from default counts; a recorded size of 0 adds to Empty, and
                // any other size adds to TooLarge.
                result[detail.Folder] = detail.Bytes == 0 ? current with { Empty = current.Empty + 1 } : current with { TooLarge = current.TooLarge + 1 };
            }
            return result;
        }
    }

    private sealed class IndexBatch
    {
        public bool initial; public ProviderMailbox box; public long boundary; public LocalIndexResources resources; public CancellationToken token; public long byteLimit;
        public List<IndexOriginalInput> inputs; public PreparedOriginal[] prepared; public SqliteLocalMailStore store;
        public string[] allKeys;
        public string[][] needs;
        public LocalIndexDocument[] docs;
        public Dictionary<string, byte[]> blobs;
        public bool attachments;

        internal (List<IndexOriginalInput>, bool) ReadInputs(SqliteConnection c)
        {
            using var transaction = c.BeginTransaction(true);
            // An initial pass walks messages backward from the boundary, newest first. Later
            // passes read journal entries after the boundary in ascending order. The limit is one
            // more than the batch size so that an extra row signals more work.
            var order=initial ? "SELECT sequence AS pos,message_id FROM messages WHERE account_id=$a AND sequence<=$cursor ORDER BY sequence DESC LIMIT $limit" : "SELECT sequence AS pos,message_id FROM journal WHERE account_id=$a AND sequence>$cursor ORDER BY sequence LIMIT $limit";
            // MATERIALIZED computes the page once. The LEFT JOINs keep page rows whose message is
            // gone or listed in source_replacements, with null message and content columns.
            var sql="WITH page AS MATERIALIZED ("+order+") SELECT p.pos,p.message_id,m.sequence,m.version,m.content_revision,m.folder,m.is_unread,m.is_flagged,m.provider_missing,c.content_hash,length(c.protected_payload),c.protected_payload FROM page p LEFT JOIN messages m ON m.account_id=$a AND m.message_id=p.message_id AND NOT EXISTS (SELECT 1 FROM source_replacements r WHERE r.account_id=$a AND r.source_message_id=p.message_id) LEFT JOIN contents c ON c.account_id=$a AND c.message_id=m.message_id AND c.revision=m.content_revision " + (initial ? "ORDER BY p.pos DESC;" : "ORDER BY p.pos;");
            using var command = Command(c, transaction, sql, ("$a", Key(box.Id)), ("$cursor", boundary), ("$limit", resources.OriginalBatchSize + 1));
            using var rows=command.ExecuteReader(); var inputs = new List<IndexOriginalInput>(); long bytes = 0; bool more=false;
            while (rows.Read())
            {
                // A missing payload counts as 0 bytes; any payload over 8,388,608 bytes fails the
                // batch.
                token.ThrowIfCancellationRequested(); long length=rows.IsDBNull(10) ? 0 : rows.GetInt64(10); if(length>8_388_608) throw new LocalMailStoreException("Search metadata exceeds the supported size.");
                // Stops at OriginalBatchSize inputs or when byteLimit would be exceeded, always
                // admitting the first input.
                if(inputs.Count>=resources.OriginalBatchSize||inputs.Count>0&&bytes+length>byteLimit){ more=true; break; }
                long pos=rows.GetInt64(0); var id=Guid.Parse(rows.GetString(1));
                // No matching message row gives a placeholder with sequence 0 and no hash or
                // payload.
                if(rows.IsDBNull(2)) inputs.Add(new(pos,id,0,0,0,LocalMailFolder.Inbox,false,false,false,null,null));
                else inputs.Add(new(pos,id,rows.GetInt64(2),rows.GetInt64(3),rows.GetInt32(4),(LocalMailFolder)rows.GetInt32(5),rows.GetBoolean(6),rows.GetBoolean(7),rows.GetBoolean(8),rows.IsDBNull(9)?null:rows.GetString(9),rows.IsDBNull(11)||length>byteLimit?null:(byte[])rows.GetValue(11)));
                bytes+=length;
            }
            return (inputs,more);
        }

        internal void PrepareInput(int i)
        {
            // A null payload marks the input incomplete only when it had a real sequence: an
            // oversized payload gives (null, true), and a missing message at sequence 0 gives
            // (null, false).
            var input=inputs[i]; if(input.Protected is null){ prepared[i]=new(null,input.Sequence>0); return; }
            try
            {
                var plain=store._protection.Unprotect(input.Protected,ContentContext(box.Id,input.Id,input.Revision));
                try
                {
                    if(Hash(plain)!=input.Hash) throw new CryptographicException(); var content=JsonSerializer.Deserialize<StoredMailContent>(plain,Json) ?? throw new JsonException();
                    var message=new StoredMailMessage(input.Id,box.Id,input.Sequence,input.Version,input.Revision,input.Folder,null,input.Unread,input.Flagged,input.Missing,content);
                    prepared[i]=new(message,false);
                }
                finally
                {
                    CryptographicOperations.ZeroMemory(plain);
                }
            }
            catch(Exception ex) when(ex is CryptographicException or JsonException) { prepared[i]=new(null,true); }
        }

        internal (int, Dictionary<string, byte[]>) ReadBlobs(SqliteConnection c)
        {
            using var transaction = c.BeginTransaction(true); var lengths=new Dictionary<string,long>(StringComparer.Ordinal);
            // json_each expands the serialized key array, so any number of hashes goes through one
            // parameter.
            using(var command=Command(c,transaction,"SELECT content_hash,length(protected_bytes) FROM blobs WHERE account_id=$a AND content_hash IN (SELECT value FROM json_each($keys));", ("$a",Key(box.Id)),("$keys",JsonSerializer.Serialize(allKeys))))
            using(var rows=command.ExecuteReader()){ while(rows.Read()) lengths[rows.GetString(0)]=rows.GetInt64(1); }
            var selected=new HashSet<string>(StringComparer.Ordinal); long bytes=0; int documents=0;
            // needs is taken in input order, and documents indexes prepared in step with it. Cost
            // counts only blobs not yet selected and treats unknown hashes as 0. With byteLimit
            // 100, a first document needing A (60) and a second needing A and B (30) cost 60 then
            // 30, totalling 90, so both fit.
            foreach(var row in needs)
            {
                long cost=row.Where(k=>!selected.Contains(k)).Sum(k=>lengths.GetValueOrDefault(k));
                // An oversized message is incomplete on its own and must not capture the
                // batch; every message behind it would otherwise remain unmarked forever.
                if(cost>byteLimit){ prepared[documents]=new(null,true); documents++; continue; }
                // Stops at the first document that would exceed the limit, leaving it and later
                // ones for another batch; the first document that is not skipped as oversized is
                // always taken.
                if(documents>0&&bytes+cost>byteLimit) break;
                selected.UnionWith(row); bytes+=cost; documents++;
            }
            var result = new Dictionary<string, byte[]>(StringComparer.Ordinal);
            // The second query loads only the selected blobs, not every key in allKeys.
            using(var command=Command(c,transaction,"SELECT content_hash,protected_bytes FROM blobs WHERE account_id=$a AND content_hash IN (SELECT value FROM json_each($keys));", ("$a",Key(box.Id)),("$keys",JsonSerializer.Serialize(selected))))
            using(var rows=command.ExecuteReader()){ while(rows.Read()){ token.ThrowIfCancellationRequested(); result[rows.GetString(0)]=(byte[])rows.GetValue(1); } }
            // documents is how many leading inputs this batch covers, including skipped oversized
            // ones.
            return (documents, result);
        }

        internal void ProjectInput(int i)
        {
            var item=prepared[i]; string key=Key(inputs[i].Id);
            // An absent message that is not incomplete leaves docs[i] null, so IsPending keeps
            // reporting it.
            var stored=item.Message; if(stored is null){ if(item.Incomplete) docs[i]=new(key,Array.Empty<LocalIndexField>(),true); return; }
            try
            {
                var (dto,attachmentRetries)=ProjectOriginal(box,stored,attachments,token,true,ReadBlob);
                // The document is marked incomplete when attachments needed retries or the body
                // was unavailable.
                docs[i]=new(key,dto.ToIndexFields(),attachmentRetries>0||dto.BodyUnavailable);
            }
            catch(Exception ex) when(ex is CryptographicException or LocalMailStoreException or JsonException or FormatException) { docs[i]=new(key,Array.Empty<LocalIndexField>(),true); }
        }

        /// <summary>
        /// Blobs are decrypted under a context bound to the account and hash, then rehashed. On a
        /// match the caller receives the plaintext buffer; otherwise it is zeroed and a
        /// CryptographicException is thrown.
        /// </summary>
        internal byte[] ReadBlob(string hash) { if(!blobs.TryGetValue(hash,out var sealedBody)) throw new LocalMailStoreException("Retained search blob is missing."); var plain=store._protection.Unprotect(sealedBody,$"blob/{box.Id:N}/{hash}"); if(Hash(plain)==hash) return plain; CryptographicOperations.ZeroMemory(plain); throw new CryptographicException(); }

        /// <summary>
        /// True while ProjectInput has not produced a document for the input.
        /// </summary>
        internal bool IsPending(int i) => docs[i] is null;

        internal string InputKey(int i) => Key(inputs[i].Id);
    }
}
