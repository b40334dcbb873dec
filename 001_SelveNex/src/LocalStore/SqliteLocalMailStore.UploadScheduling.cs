/*
 * Validates archive-upload metadata and reads the upload queue for one account and remote target.
 * Scheduling reads decrypt each row's protected payload and receipt, check them against the row's
 * columns and derive a display state. Decrypted results go into a cache that is bounded by bytes
 * and entry count, keyed by account and upload id, and hit only when the SHA-256 digest of the
 * stored ciphertext is unchanged. Capture-candidate reads scan messages newest first and return
 * those without a current queued payload. Lease operations run a caller action inside a write
 * transaction only while the row's lease token is unexpired and the row is neither completed nor
 * blocked.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace SelveNex.LocalStore;

internal sealed partial class SqliteLocalMailStore : ILocalMailStore, IAsyncDisposable, ILocalArchiveUploadStore,
    ILocalArchiveUploadStatusStore
{
    /// <summary>
    /// Rejects null or empty text and control characters. Length is counted in runes rather than
    /// UTF-16 units, so 255 emoji pass a limit of 255 even though their Length is 510.
    /// </summary>
    private static void ValidateArchiveValue(string value,int maximum,bool opaque=true){
        ArgumentException.ThrowIfNullOrEmpty(value);
        // The byte count itself is discarded, so this call matters only for whatever it throws on
        // the value.
        StrictUtf8.GetByteCount(value);
        // Opaque identifiers may not carry leading or trailing whitespace. Display names
        // (opaque=false) may keep surrounding spaces but still may not contain control characters.
        if(value.EnumerateRunes().Count()>maximum||opaque&&value!=value.Trim()||value.Any(char.IsControl))
            throw new ArgumentException("Invalid bounded archive metadata.");
    }

    /// <summary>
    /// Accepts durations from 1 second to 15 minutes, both ends inclusive.
    /// </summary>
    private static void ValidateLeaseDuration(TimeSpan duration){
        if(duration<TimeSpan.FromSeconds(1)||duration>TimeSpan.FromMinutes(15))
            throw new ArgumentOutOfRangeException(nameof(duration));
    }

    /// <summary>
    /// Only this fixed set of codes is accepted. The snapshot read also runs stored last_error
    /// values through here, so a row holding any other string makes the whole read throw.
    /// </summary>
    private static void ValidateErrorCode(string errorCode){
        switch(errorCode){
            case "network":case "unauthorized":case "rate_limited":case "forbidden":case "cancelled":
            case "conflict":case "server":case "receipt_mismatch":case "invalid_payload":
            case "subscription_required":break;
            default:throw new ArgumentException("An approved non-sensitive failure code is required.",nameof(errorCode));
        }
    }

    /// <summary>
    /// Every identifier and the target shape are checked before any database work starts.
    /// </summary>
    private static void ValidateLeaseArguments(Guid account,ArchiveUploadTarget target,Guid id,Guid token){
        RequireId(account);ValidateTarget(target);RequireId(id);RequireId(token);
    }

    /// <summary>
    /// Serializes the target with the shared Json options and hashes it, so equal targets give the
    /// same target_key column value. Any change to the serialized shape changes the key, and
    /// existing rows then stop matching.
    /// </summary>
    private static string TargetKey(ArchiveUploadTarget target)=>Hash(
        JsonSerializer.SerializeToUtf8Bytes(target,Json));

    /// <summary>
    /// The N format gives 32 hex digits without dashes. Receipts append "/receipt", so a payload
    /// and its receipt are protected under different contexts.
    /// </summary>
    private static string UploadContext(Guid account,Guid id)=>$"archive-upload/{account:N}/{id:N}";
    /// <summary>
    /// Validates source folder evidence and returns a normalized copy, allowing at most 128 folders
    /// and 128 assigned ids.
    /// </summary>
    private static ArchiveSourceEvidence SnapshotEvidence(ArchiveSourceEvidence evidence){
        ArgumentNullException.ThrowIfNull(evidence.Folders);ArgumentNullException.ThrowIfNull(evidence.FolderIds);
        if(evidence.Folders.Length>128||evidence.FolderIds.Length>128)
            throw new ArgumentException("Too many source folder records.");
        foreach(var folder in evidence.Folders){
            ArgumentNullException.ThrowIfNull(folder);ValidateArchiveValue(folder.Id,1024);ValidateArchiveValue(folder.Name,512,false);
            if(folder.ParentId!=null)ValidateArchiveValue(folder.ParentId,1024);
            // A folder may not be its own parent, and its kind must be exactly "folder" or
            // "label".
            if(folder.ParentId==folder.Id||folder.Kind is not("folder"or"label"))
                throw new ArgumentException("Invalid source folder evidence.");
        }
        foreach(var id in evidence.FolderIds)ValidateArchiveValue(id,1024);
        // Folder assignments must reference the complete supplied snapshot.
        if(evidence.Folders.Select(f=>f.Id).Distinct(StringComparer.Ordinal).Count()!=evidence.Folders.Length||
            evidence.FolderIds.Distinct(StringComparer.Ordinal).Count()!=evidence.FolderIds.Length||
            evidence.FolderIds.Any(id=>!evidence.Folders.Any(f=>f.Id==id)))
            throw new ArgumentException("Source folder membership must reference unique supplied evidence.");
        // The dictionary build cannot hit duplicate keys because folder ids were checked for
        // uniqueness above.
        var byId=evidence.Folders.ToDictionary(f=>f.Id,StringComparer.Ordinal);
        foreach(var folder in evidence.Folders){
            HashSet<string> seen=new(StringComparer.Ordinal);
            // Walks each folder's parent chain, and a parent id absent from the snapshot simply
            // ends the walk. Example: A with parent B, and B with parent A, gives seen {A}, then
            // {A,B}; revisiting A fails Add and throws.
            for(var current=folder;current!=null;current=current.ParentId!=null
                &&byId.TryGetValue(current.ParentId,out var parent)?parent:null)
                if(!seen.Add(current.Id))throw new ArgumentException("Source folder evidence contains a cycle.");
        }
        // Ordinal sorting and UTC conversion make evidence that differs only in input order or
        // time offset produce identical stored content.
        return evidence with{ObservedAt=evidence.ObservedAt.ToUniversalTime(),
            Folders=[.. evidence.Folders.OrderBy(f=>f.Id,StringComparer.Ordinal)],
            FolderIds=[.. evidence.FolderIds.Order(StringComparer.Ordinal)]
        };
    }

    /// <summary>
    /// Replacing an entry subtracts the old byte count first. The queue keeps the stale tuple of
    /// the replaced entry, so it can hold more tuples than live entries; it is capped at twice the
    /// entry limit.
    /// </summary>
    private void CacheUploadMetadata((Guid Account, Guid Id) key, CachedUploadMetadata entry){
        lock(_uploadMetadataGate){
            switch(entry){
                case CachedUploadPayload payload:
                    if(_uploadPayloads.TryGetValue(key,out var oldPayload))_uploadMetadataBytes-=oldPayload.Bytes;
                    _uploadPayloads[key]=payload;
                    break;
                case CachedUploadReceipt receipt:
                    if(_uploadReceipts.TryGetValue(key,out var oldReceipt))_uploadMetadataBytes-=oldReceipt.Bytes;
                    _uploadReceipts[key]=receipt;
                    break;
            }
            _uploadMetadataBytes+=entry.Bytes;
            _uploadMetadataOrder.Enqueue((key,entry.Digest,entry is CachedUploadReceipt));
            while(_uploadMetadataBytes>MaximumCachedUploadMetadataBytes||
                _uploadPayloads.Count+_uploadReceipts.Count>MaximumCachedUploadMetadata||
                _uploadMetadataOrder.Count>MaximumCachedUploadMetadata*2){
                // A dequeued tuple removes a cached entry only when its digest is the very array
                // stored with that entry. A stale tuple left by a later replacement therefore
                // leaves the newer value untouched. TryRemove with a pair also skips an entry
                // replaced in the meantime.
                var evicted=_uploadMetadataOrder.Dequeue();
                if(!evicted.Receipt&&_uploadPayloads.TryGetValue(evicted.Key,out var cached)&&
                    cached.Digest==evicted.Digest&&_uploadPayloads.TryRemove(
                        KeyValuePair.Create(evicted.Key,cached)))
                    _uploadMetadataBytes-=cached.Bytes;
                else if(evicted.Receipt&&_uploadReceipts.TryGetValue(evicted.Key,out var cachedReceipt)&&
                    cachedReceipt.Digest==evicted.Digest&&_uploadReceipts.TryRemove(
                        KeyValuePair.Create(evicted.Key,cachedReceipt)))
                    _uploadMetadataBytes-=cachedReceipt.Bytes;
            }
        }
    }

    /// <summary>
    /// A cache hit requires the stored ciphertext to hash to the cached digest, so a rewritten row
    /// always triggers a fresh decrypt. Cache size is charged as the ciphertext length plus a fixed
    /// 128.
    /// </summary>
    private LocalArchiveUploadPayload ReadSchedulingPayload(Guid account,Guid id,byte[] encrypted){
        var key=(account,id);var digest=System.Security.Cryptography.SHA256.HashData(encrypted);
        if(_uploadPayloads.TryGetValue(key,out var cached)&&digest.AsSpan().SequenceEqual(cached.Digest))return cached.Payload;
        string context=UploadContext(account,id);
        var payload=Unprotect<LocalArchiveUploadPayload>(encrypted,context);
        // The decrypted payload must name this upload id and a non-empty message, have a revision
        // of at least 1, and have a raw length from 1 to MaximumPartBytes.
        if(payload.UploadId!=id||payload.MessageId==Guid.Empty||payload.ContentRevision<1||
            payload.RawLength is < 1 or >MaximumPartBytes)
            throw new LocalMailStoreException("Queued capture identity is inconsistent.");
        CacheUploadMetadata(key,new CachedUploadPayload(digest,encrypted.Length+128,payload));
        return payload;
    }

    /// <summary>
    /// No identity check is done here. The snapshot read compares the receipt against the payload
    /// and the upload id.
    /// </summary>
    private ArchiveUploadReceipt ReadSchedulingReceipt(Guid account,Guid id,byte[] encrypted){
        var key=(account,id);var digest=System.Security.Cryptography.SHA256.HashData(encrypted);
        if(_uploadReceipts.TryGetValue(key,out var cached)&&digest.AsSpan().SequenceEqual(cached.Digest))return cached.Receipt;
        var receipt=Unprotect<ArchiveUploadReceipt>(encrypted,UploadContext(account,id)+"/receipt");
        CacheUploadMetadata(key,new CachedUploadReceipt(digest,encrypted.Length+128,receipt));return receipt;
    }

    /// <summary>
    /// With consentHistory false, only rows stored under this exact target key are read. With it
    /// true, every row for the account is decrypted, and those whose subject, remote account,
    /// binding and generation match are kept, so rows under other consent versions are included.
    /// The last status field marks exact target equality.
    /// </summary>
    internal Task<IReadOnlyList<LocalArchiveUploadStatus>> ReadUploadSchedulingSnapshotAsync(
        Guid account,ArchiveUploadTarget target,DateTimeOffset now,CancellationToken token=default,
        bool consentHistory=false){
        RequireId(account);ValidateTarget(target);
        return RunReadAsync<IReadOnlyList<LocalArchiveUploadStatus>>(c=>{
            // Passing true begins a deferred transaction, so all rows come from one consistent
            // read.
            using var tx=c.BeginTransaction(true);
            using var command=Command(c,tx,"SELECT sequence,upload_id,protected_payload,completed,blocked,attempts,accepted_bytes,"+
                "next_retry_ms,lease_until_ms,last_error,protected_receipt "+
                "FROM archive_uploads WHERE account_id=$account"+(consentHistory?"":" AND target_key=$target")+" ORDER BY sequence DESC;",
                ("$account",Key(account)),("$target",TargetKey(target)));
            using var reader=command.ExecuteReader();
            List<LocalArchiveUploadStatus> result=[];
            while(reader.Read()){
                token.ThrowIfCancellationRequested();
                var sequence=reader.GetInt64(0);var id=Guid.Parse(reader.GetString(1));
                var payload=ReadSchedulingPayload(account,id,(byte[])reader.GetValue(2));
                if(consentHistory){
                    if(payload.Target.VerifiedSubject!=target.VerifiedSubject||
                        payload.Target.RemoteAccountId!=target.RemoteAccountId||
                        payload.Target.Capture?.BindingId!=target.Capture?.BindingId||
                        payload.Target.Capture?.Generation!=target.Capture?.Generation)continue;
                }
                bool completed=reader.GetInt32(3)==1,blocked=reader.GetInt32(4)==1;
                int attempts=reader.GetInt32(5);long accepted=reader.GetInt64(6);
                string? error=reader.IsDBNull(9)?null:reader.GetString(9);if(error!=null)ValidateErrorCode(error);
                // Accepted bytes must lie in 0..RawLength. A completed row must not be blocked and
                // must have accepted every byte.
                if(sequence<=0||(!consentHistory&&payload.Target!=target)||attempts<0||accepted<0||accepted>payload.RawLength||
                    (completed&&(blocked||accepted!=payload.RawLength)))throw new LocalMailStoreException("Upload state failed its integrity checks.");
                // A receipt must exist exactly when the row is completed, and it must echo the
                // payload's target, id, length and hash in its initial retained and pending
                // states.
                if(completed){
                    if(reader.IsDBNull(10))throw new LocalMailStoreException("A retention receipt is missing.");
                    var receipt=ReadSchedulingReceipt(account,id,(byte[])reader.GetValue(10));
                    if(receipt.Target!=payload.Target||receipt.UploadId!=id||
                        receipt.RawLength!=payload.RawLength||receipt.RawSha256!=payload.RawSha256||
                        receipt.RetentionState!="original_retained"||receipt.ProjectionState!="pending")
                        throw new LocalMailStoreException("Retention receipt identity mismatch.");
                }else if(!reader.IsDBNull(10))throw new LocalMailStoreException("Unexpected retention receipt.");
                // Completed and blocked take precedence. With now=1000 ms: lease_until 1500 gives
                // uploading; no live lease and next_retry 2000 gives retry_wait; next_retry
                // exactly 1000 gives queued, because both comparisons are strict.
                string state=completed?"original_retained":blocked?"blocked":
                    !reader.IsDBNull(8)&&reader.GetInt64(8)>now.ToUnixTimeMilliseconds()?"uploading":
                    reader.GetInt64(7)>now.ToUnixTimeMilliseconds()?"retry_wait":"queued";
                // A folder name is reported only when the message is assigned to exactly one
                // folder.
                var primaryFolder=payload.Evidence.FolderIds.Length==1
                    ? payload.Evidence.Folders.SingleOrDefault(folder=>folder.Id==payload.Evidence.FolderIds[0])?.Name
                    : null;
                result.Add(new(sequence,id,state,attempts,accepted,payload.RawLength,error,primaryFolder,
                    payload.MessageId,payload.Target==target));
            }
            // The reader is closed before commit. Cancellation is checked once more so that a
            // cancelled read returns nothing.
            reader.Close();token.ThrowIfCancellationRequested();tx.Commit();return result;
        },token);
    }

    // One server-side page of fresh captured mail.
    internal Task<LocalMailPage> ReadArchiveCaptureCandidatesAsync(
        Guid account,ArchiveUploadTarget target,long? beforeSequence=null,int limit=100,
        CancellationToken token=default,bool recheckEvidence=false,
        Func<ArchiveSourceEvidence,bool>? evidenceIsCurrent=null){
        // Scan in bounded batches. Existing queued rows already have a valid,
        // immutable source snapshot in their payload.
        RequireId(account);ValidateTarget(target);if(limit is < 1 or >100||beforeSequence is <= 0)throw new ArgumentOutOfRangeException(nameof(limit));
        return RunReadAsync(c=>{
            using var tx=c.BeginTransaction(true);var key=TargetKey(target);
            // When _readOnlyCoverage is false the exclusion join is always added. Otherwise it is
            // added only if exclusion rows exist; without it column 5 is NULL and no message is
            // skipped as excluded.
            bool hasExclusions=!_readOnlyCoverage||HasCaptureSizeExclusions(c,tx);
            string detailSelect=hasExclusions?",x.protected_detail":",NULL";
            string exclusionJoin=hasExclusions?
                "LEFT JOIN archive_capture_size_v1 x ON x.account_id=m.account_id AND x.target_key=$target\r\n"+
                "    AND x.message_id=m.message_id AND x.revision=m.content_revision AND x.limit_bytes=$limitBytes":"";
            // The subquery joins each message to its most recent upload row for this target. LIMIT
            // 1001 fetches one row beyond the 1000-row scan budget, so further rows can be
            // detected.
            using var candidates=Command(c,tx,
                "SELECT m.sequence,m.message_id,m.content_revision,u.upload_id,u.protected_payload"+detailSelect+"\r\n"+
                "FROM messages m LEFT JOIN archive_uploads u ON u.sequence=(\r\n"+
                "    SELECT MAX(q.sequence) FROM archive_uploads q WHERE q.account_id=m.account_id\r\n"+
                "    AND q.message_id=m.message_id AND q.target_key=$target)\r\n"+
                exclusionJoin+"\r\nWHERE m.account_id=$account"+
                (beforeSequence is null?"":" AND m.sequence<$before")+" ORDER BY m.sequence DESC LIMIT 1001;",
                ("$account",Key(account)),("$target",key),("$before",beforeSequence),
                ("$limitBytes",MaximumPartBytes));
            List<Guid> pending=[];long? next=null;bool hasMore=false;int scanned=0;
            using(var reader=candidates.ExecuteReader())while(reader.Read()){
                token.ThrowIfCancellationRequested();
                // The check runs before next is updated, so next stays at the last processed
                // sequence. Example: with limit 100, after the 100th pending id at sequence 500
                // the following row breaks the loop, and the next page starts below 500 with that
                // unprocessed row.
                if(scanned++==1000||pending.Count==limit){hasMore=true;break;}
                next=reader.GetInt64(0);var id=Guid.Parse(reader.GetString(1));int revision=reader.GetInt32(2);
                // The excluded detail is passed to ReadCaptureSizeExclusion, its return value is
                // ignored, and the message is skipped.
                if(!reader.IsDBNull(5)){
                    ReadCaptureSizeExclusion(account,key,id,revision,(byte[])reader.GetValue(5));
                    continue;
                }
                if(!reader.IsDBNull(3)){
                    var uploadId=Guid.Parse(reader.GetString(3));
                    var payload=ReadSchedulingPayload(account,uploadId,(byte[])reader.GetValue(4));
                    // A stored payload authenticates its immutable source snapshot. Current
                    // recapture needs fresh IMAP evidence and must be enabled deliberately.
                    if(payload.Target!=target||payload.MessageId!=id)
                        throw new LocalMailStoreException("Capture target identity mismatch.");
                    // A message already queued at the same revision is skipped when its evidence
                    // is current. A null callback counts as current, and recheckEvidence makes
                    // every such message pending again.
                    if(!recheckEvidence&&payload.ContentRevision==revision&&
                        (evidenceIsCurrent?.Invoke(payload.Evidence)??true))continue;
                }
                pending.Add(id);
            }
            // Messages are loaded after the reader is disposed, inside the same read transaction.
            var messages=pending.Select(id=>{
                token.ThrowIfCancellationRequested();return ReadMessage(c,tx,account,id);}).ToArray();
            tx.Commit();return new LocalMailPage(messages,hasMore?next:null);
        },token);
    }

    /// <summary>
    /// If the lease read, the action or cancellation throws, Commit is never reached, and disposing
    /// the transaction rolls back the action's writes.
    /// </summary>
    private Task WithLease(Guid account,ArchiveUploadTarget target,Guid id,Guid token,
        DateTimeOffset now,CancellationToken cancellationToken,
        Action<SqliteConnection,SqliteTransaction,UploadState> action){
        ValidateLeaseArguments(account,target,id,token);
        return RunAsync(c=>{
            using var tx=c.BeginTransaction();var state=ReadLease(c,tx,account,target,id,token,now);
            action(c,tx,state);cancellationToken.ThrowIfCancellationRequested();tx.Commit();return true;
        },cancellationToken);
    }

    private UploadState ReadLease(SqliteConnection c,SqliteTransaction tx,Guid account,ArchiveUploadTarget target,
        Guid id,Guid token,DateTimeOffset now){
        RequireUploadsAvailable(c,tx,account);
        using var command=Command(c,tx,
            "SELECT protected_payload,attempts,accepted_bytes FROM archive_uploads\r\n"+
            "WHERE account_id=$account AND target_key=$target AND upload_id=$id AND lease_token=$token\r\n"+
            "AND completed=0 AND blocked=0 AND lease_until_ms>$now;",
            ("$account",Key(account)),("$target",TargetKey(target)),("$id",Key(id)),
            ("$token",Key(token)),("$now",now.ToUnixTimeMilliseconds()));
        // A wrong token, an expired lease, a completed or blocked row, or another target all
        // surface as the same lease exception. A lease counts as live only while lease_until_ms is
        // strictly greater than now.
        using var reader=command.ExecuteReader();if(!reader.Read())throw new ArchiveUploadLeaseException();
        // Unlike scheduling reads, this path decrypts on every call and never uses the cache.
        var payload=Unprotect<LocalArchiveUploadPayload>((byte[])reader.GetValue(0),
            UploadContext(account,id));
        if(payload.UploadId!=id||payload.Target!=target||payload.RawLength is < 1 or >MaximumPartBytes)
            throw new LocalMailStoreException("Queued archive metadata failed its identity check.");
        return new UploadState(payload,reader.GetInt32(1),reader.GetInt64(2));
    }

    /// <summary>
    /// Decrypts the blob under a context tied to account and hash, then re-hashes the plaintext. On
    /// mismatch the plaintext is zeroed before throwing, and on success the caller receives and
    /// owns the raw array.
    /// </summary>
    private byte[] ReadBlob(SqliteConnection c,SqliteTransaction tx,Guid account,string hash){
        var protectedBytes=Scalar(c,tx,"SELECT protected_bytes FROM blobs WHERE account_id=$account AND content_hash=$hash;",
            ("$account",Key(account)),("$hash",hash))as byte[]??throw new LocalMailStoreException("Queued original MIME is missing.");
        var raw=_protection.Unprotect(protectedBytes,$"blob/{account:N}/{hash}");
        if(Hash(raw)!=hash){System.Security.Cryptography.CryptographicOperations.ZeroMemory(raw);throw new LocalMailStoreException("Queued original MIME failed its integrity check.");}
        return raw;
    }

    /// <summary>
    /// Remote account and binding ids allow only ASCII letters, digits, hyphen and underscore, up
    /// to 64 runes. A capture binding is optional, but when present its generation and consent
    /// version must be at least 1.
    /// </summary>
    private static void ValidateTarget(ArchiveUploadTarget target){
        ArgumentNullException.ThrowIfNull(target);ValidateArchiveValue(target.VerifiedSubject,255);ValidateArchiveValue(target.RemoteAccountId,64);
        if(target.RemoteAccountId.Any(c=>!char.IsAsciiLetterOrDigit(c)&&c is not('-'or'_')))
            throw new ArgumentException("Invalid remote account identity.");
        if(target.Capture is {} capture){
            ValidateArchiveValue(capture.BindingId,64);
            if(capture.BindingId.Any(c=>!char.IsAsciiLetterOrDigit(c)&&c is not('-'or'_'))||
                capture.Generation<1||capture.ConsentVersion<1)throw new ArgumentException("Invalid bound capture identity.");
        }
    }
}
