/*
 * Stores, reads and lists mail messages in a SQLite database, where message content and part bytes
 * are encrypted through _protection and checked against SHA-256 hashes. An import runs inside the
 * caller's transaction. Part bytes go into a per-account content-addressed blob table, a JSON
 * content record naming those blob hashes goes into a revisioned contents table, and the messages
 * row and a journal entry record the new version. Writes, listings, journal reads and revision
 * reads go through RunAsync, which serializes them on one lazily opened writer connection behind
 * _gate. GetAsync, GetBySourceAsync and ReadPartAsync use RunReadAsync, which opens a fresh
 * read-only connection per call behind _readers, and both paths refuse to start once DisposeAsync
 * has set _closing.
 */
using System.Buffers;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Ixberex.Documents;

namespace SelveNex.LocalStore;
internal sealed partial class SqliteLocalMailStore : ILocalMailStore, IAsyncDisposable, ILocalArchiveUploadStore, ILocalArchiveUploadStatusStore
{
 /// <summary>
 /// Upserts one prepared message within the caller's connection and transaction, then hands the
 /// saved row, the content hash and the receipt to FinishCapture. Content that is unchanged and not
 /// marked provider-missing writes nothing new. Any other import bumps the version by one and adds
 /// a contents row only when the hash differs.
 /// </summary>
 LocalArchiveCaptureResult ImportPrepared(SqliteConnection connection,SqliteTransaction tx,PreparedLocalImport prepared,CancellationToken cancellationToken)
 {
  (var message,var source,var headers,var raw,var decoded,var receipt)=prepared;
 // Source keys identify a message within an account, so a re-import of the same source finds the
 // earlier message and keeps its id.
 var existing=Scalar(connection,tx,"SELECT message_id FROM messages WHERE account_id=$account AND source_key=$source;",("$account",Key(message.AccountId)),("$source",source)) as string;
  var previous=existing is null?null:ReadMessage(connection,tx,message.AccountId,Guid.Parse(existing));
 // A null raw or decoded part means "keep what the previous revision had", so a partial re-import
 // does not drop stored bytes. A new message with no decoded parts gets an empty attachment list.
 // Each attachment with bytes is stored as a blob, and only its hash goes into the content record.
 var messageId=previous?.Id??Guid.NewGuid();var rawHash=raw==null?previous?.Content.RawMimeHash:StoreBlob(connection,tx,message.AccountId,raw);var attachments=decoded == null ? previous?.Content.Attachments ?? [] : decoded.Select(a => new StoredMailAttachment(
  a.Key, a.FileName, a.ContentType, a.Bytes?.LongLength, a.Bytes is null ? null : StoreBlob(connection, tx, message.AccountId, a.Bytes))).ToArray();var content=new StoredMailContent(headers,message.SourceNamespace,message.SourceId,rawHash,attachments);
  var payload=JsonSerializer.SerializeToUtf8Bytes(content,Json);
  // The hash is taken over the plaintext JSON, and ReadContent later rehashes the decrypted
  // payload against this same value.
  var contentHash=Hash(payload);
  // Only the hash of the previous current revision is compared. An older revision with identical
  // content does not count as a match.
  var currentHash=previous is null ? null : (string?)Scalar(connection,tx,"SELECT content_hash FROM contents WHERE account_id=$account AND message_id=$id AND revision=$revision;",
  ("$account",Key(message.AccountId)),("$id",Key(messageId)),("$revision",previous.ContentRevision));
  // Worked example: a previous message at revision 3 and version 7 with changed content becomes
  // revision 4, version 8. With the same content but provider_missing set, it stays at revision 3,
  // moves to version 8, and gets no new contents row. A new message has currentHash null, so it
  // starts at revision 1 and version 1.
  try{if(previous!=null&&currentHash==contentHash&&!previous.ProviderMissing){var unchanged=FinishCapture(connection,tx,previous,contentHash,receipt);cancellationToken.ThrowIfCancellationRequested();return unchanged;}int revision=previous?.ContentRevision??0;if(currentHash!=contentHash)revision++;long version=(previous?.Version??0)+1;
  // On a conflict, only revision, version and provider_missing are updated. The folder and the
  // read and flag state of an existing message are kept, not overwritten by the import.
  Execute(connection,tx,"INSERT INTO messages(message_id,account_id,source_key,content_revision,version,folder,is_unread,is_flagged,provider_missing)\r\nVALUES($id,$account,$source,$revision,$version,$folder,$unread,$flag,0)\r\nON CONFLICT(account_id,source_key) DO UPDATE SET content_revision=$revision,version=$version,provider_missing=0;",
  ("$id",Key(messageId)),("$account",Key(message.AccountId)),("$source",source),("$revision",revision),("$version",version),("$folder",(int)message.Folder),("$unread",message.IsUnread),("$flag",message.IsFlagged));
  // The payload is encrypted under a context that binds account, message and revision, and
  // ReadContent must rebuild exactly that context to decrypt it.
  if(currentHash!=contentHash)Execute(connection,tx,"INSERT INTO contents(account_id,message_id,revision,content_hash,protected_payload) VALUES($account,$id,$revision,$hash,$payload);",
   ("$account",Key(message.AccountId)),("$id",Key(messageId)),("$revision",revision),("$hash",contentHash),("$payload",_protection.Protect(payload,ContentContext(message.AccountId,messageId,revision))));
  // A journal row is written for every import that reaches this point, whether or not the content
  // revision changed.
  AppendJournal(connection,tx,message.AccountId,messageId,Guid.NewGuid(),"Imported",version,"import");
  var saved=ReadMessage(connection,tx,message.AccountId,messageId);
  // Cancellation is checked only after all writes, so it surfaces as an exception inside the
  // caller's transaction rather than before any work.
  var result=FinishCapture(connection,tx,saved,contentHash,receipt);cancellationToken.ThrowIfCancellationRequested();
  // The plaintext JSON is wiped in the finally block on every path, including the unchanged early
  // return and thrown exceptions.
  return result;
 }finally{System.Security.Cryptography.CryptographicOperations.ZeroMemory(payload);}}
 public Task<StoredMailMessage> GetAsync(Guid accountId,Guid messageId,CancellationToken cancellationToken=default){RequireId(accountId);RequireId(messageId);return RunReadAsync(c=>{using var t=c.BeginTransaction(true);var m=ReadMessage(c,t,accountId,messageId);t.Commit();return m;},cancellationToken);}
 /// <summary>
 /// The source key is the uppercase SHA-256 hex of namespace, NUL and id. ValidateToken rejects NUL
 /// in either part, so two different pairs cannot join into the same key string.
 /// </summary>
 internal Task<StoredMailMessage?> GetBySourceAsync(Guid accountId,string sourceNamespace,string sourceId,CancellationToken token) { RequireId(accountId);ValidateToken(sourceNamespace);ValidateToken(sourceId);var sourceKey=Hash(System.Text.Encoding.UTF8.GetBytes(sourceNamespace+"\0"+sourceId)); return RunReadAsync(c=>{using var t=c.BeginTransaction(true);var id=Scalar(c,t,"SELECT message_id FROM messages WHERE account_id=$a AND source_key=$s;",("$a",Key(accountId)),("$s",sourceKey))as string;var m=id is null?null:ReadMessage(c,t,accountId,Guid.Parse(id));t.Commit();return m;},token);}
 /// <summary>
 /// Passes only when quick_check's first row is exactly "ok" and foreign_key_check returns no row
 /// at all. A failure raises a store exception and changes nothing.
 /// </summary>
 public Task VerifyIntegrityAsync(CancellationToken cancellationToken=default)=>RunAsync(connection=>{if(!string.Equals((string?)Scalar(connection,null,"PRAGMA quick_check;"),"ok",StringComparison.Ordinal)||Scalar(connection,null,"PRAGMA foreign_key_check;")!=null)throw new LocalMailStoreException("The local mail database failed its integrity check. It was not reset.",null);return true;},cancellationToken);
 /// <summary>
 /// One row beyond the limit is fetched to detect a further page. With limit 100 and 101 rows, 100
 /// messages are returned, and the cursor is the sequence of the 100th. Passing that cursor as
 /// beforeSequence continues with strictly older rows.
 /// </summary>
 public Task<LocalMailPage> ListAsync(Guid accountId,LocalMailFolder? folder=null,long? beforeSequence=null,int limit=100,CancellationToken cancellationToken=default){RequireId(accountId);RequireLimit(limit);if(folder.HasValue&&!Enum.IsDefined(folder.Value))throw new ArgumentOutOfRangeException(nameof(folder));if(beforeSequence.HasValue&&beforeSequence.Value<=0)throw new ArgumentOutOfRangeException(nameof(beforeSequence));return RunAsync(connection=>{using var tx=connection.BeginTransaction(true);var ids=new List<Guid>();using(var cmd=Command(connection,tx,"SELECT message_id FROM messages WHERE account_id=$account\r\nAND ($folder IS NULL OR folder=$folder) AND ($before IS NULL OR sequence<$before)\r\nORDER BY sequence DESC LIMIT $limit;",("$account",Key(accountId)),("$folder",folder.HasValue?(int)folder.Value:null),("$before",beforeSequence),("$limit",limit+1)))using(var reader=cmd.ExecuteReader())while(reader.Read())ids.Add(Guid.Parse(reader.GetString(0)));
var messages=ids.Take(limit).Select(id=>ReadMessage(connection,tx,accountId,id)).ToArray();tx.Commit();return new LocalMailPage(messages,ids.Count>limit?messages[^1].Sequence:null);
},cancellationToken);}
 /// <summary>
 /// Reads a stored revision directly without a transaction, and may target revisions older than the
 /// current one.
 /// </summary>
 public Task<StoredMailContent> GetContentRevisionAsync(Guid accountId,Guid messageId,int revision,CancellationToken cancellationToken=default){RequireId(accountId);RequireId(messageId);if(revision<1)throw new ArgumentOutOfRangeException(nameof(revision));return RunAsync(connection=>ReadContent(connection,null,accountId,messageId,revision),cancellationToken);}
 public Task<byte[]?> ReadRawMimeAsync(Guid accountId,Guid messageId,int? contentRevision=null,CancellationToken cancellationToken=default)=>ReadPartAsync(accountId,messageId,null,contentRevision,cancellationToken);
 public Task<byte[]?> ReadAttachmentAsync(Guid accountId,Guid messageId,string attachmentKey,int? contentRevision=null,CancellationToken cancellationToken=default){ValidateToken(attachmentKey);return ReadPartAsync(accountId,messageId,attachmentKey,contentRevision,cancellationToken);}
 /// <summary>
 /// Parts are served only from the current revision. A caller pinned to an older revision gets a
 /// conflict, not stale bytes. An attachment key matches the first attachment stored under that
 /// key. A part with no hash returns null. The decrypted bytes are rehashed before a
 /// copy is returned, and the buffer is then wiped.
 /// </summary>
 Task<byte[]?> ReadPartAsync(Guid accountId,Guid messageId,string? attachmentKey,int? revision,CancellationToken cancellationToken){RequireId(accountId);RequireId(messageId);if(revision.HasValue&&revision.Value<=0)throw new ArgumentOutOfRangeException(nameof(revision));return RunReadAsync(connection=>{using var tx=connection.BeginTransaction(true);var current=Scalar(connection,tx,"SELECT content_revision FROM messages WHERE account_id=$a AND message_id=$m;",("$a",Key(accountId)),("$m",Key(messageId)));if(current is not long currentRevision)throw new KeyNotFoundException("Local message not found.");if(revision is {} requested&&requested!=currentRevision)throw new LocalMailConflictException("The message moved to a new version during the read.");var content=ReadContent(connection,tx,accountId,messageId,(int)currentRevision)??throw new LocalMailStoreException("Retained message content is missing.",null);var hash=attachmentKey is null?content.RawMimeHash:content.Attachments.FirstOrDefault(a=>a.Key==attachmentKey)?.BlobHash;if(hash==null){tx.Commit();return null;}using var blob=Command(connection,tx,"SELECT protected_bytes FROM blobs WHERE account_id=$a AND content_hash=$h;",("$a",Key(accountId)),("$h",hash));var bytes=_protection.Unprotect(((byte[])(blob.ExecuteScalar()??throw new LocalMailStoreException("Retained message part is missing.",null))),$"blob/{accountId:N}/{hash}");try{if(Hash(bytes)!=hash)throw new LocalMailStoreException("Retained message part failed its integrity check.",null);var copy=bytes.ToArray();tx.Commit();return copy;}finally{System.Security.Cryptography.CryptographicOperations.ZeroMemory(bytes);}},cancellationToken);}
 /// <summary>
 /// afterSequence is exclusive and rows come back in ascending order. To read the next batch, pass
 /// the last entry's sequence, and start from 0.
 /// </summary>
 public Task<IReadOnlyList<LocalMailJournalEntry>> ReadJournalAsync(Guid accountId,long afterSequence=0,int limit=100,CancellationToken cancellationToken=default){RequireId(accountId);RequireLimit(limit);if(afterSequence<0)throw new ArgumentOutOfRangeException(nameof(afterSequence));return RunAsync<IReadOnlyList<LocalMailJournalEntry>>(connection=>{var entries=new List<LocalMailJournalEntry>();using var cmd=Command(connection,null,"SELECT sequence,operation_id,message_id,kind,message_version,at_ms FROM journal\r\nWHERE account_id=$account AND sequence>$after ORDER BY sequence LIMIT $limit;",("$account",Key(accountId)),("$after",afterSequence),("$limit",limit));using var reader=cmd.ExecuteReader();while(reader.Read())entries.Add(new(reader.GetInt64(0),Guid.Parse(reader.GetString(1)),Guid.Parse(reader.GetString(2)),reader.GetString(3),reader.GetInt64(4),DateTimeOffset.FromUnixTimeMilliseconds(reader.GetInt64(5))));return entries;},cancellationToken);}
 /// <summary>
 /// The reader is closed before ReadContent issues a second command on the same connection. Every
 /// messages row is expected to have a contents row for its current revision, and a missing one
 /// throws instead of returning a partial message.
 /// </summary>
 StoredMailMessage? ReadMessage(SqliteConnection connection,SqliteTransaction? tx,Guid account,Guid id){using var cmd=Command(connection,tx,"SELECT sequence,version,content_revision,folder,restore_folder,is_unread,is_flagged,provider_missing\r\nFROM messages WHERE account_id=$account AND message_id=$id;",("$account",Key(account)),("$id",Key(id)));using var reader=cmd.ExecuteReader();if(!reader.Read())return null;long sequence=reader.GetInt64(0),version=reader.GetInt64(1);int revision=reader.GetInt32(2);var folder=(LocalMailFolder)reader.GetInt32(3);var restore=reader.IsDBNull(4)?null:(LocalMailFolder?)reader.GetInt32(4);bool unread=reader.GetBoolean(5),flagged=reader.GetBoolean(6),missing=reader.GetBoolean(7);reader.Close();
var content=ReadContent(connection,tx,account,id,revision)??throw new LocalMailStoreException("Retained message content is missing.",null);
return new(id,account,sequence,version,revision,folder,restore,unread,flagged,missing,content);}
 /// <summary>
 /// Returns null when no row exists for that revision. A payload that decrypts but does not match
 /// its stored hash throws, and a JSON literal null also throws. The decrypted buffer is wiped in
 /// every case.
 /// </summary>
 StoredMailContent? ReadContent(SqliteConnection connection,SqliteTransaction? tx,Guid account,Guid id,int revision){using var cmd=Command(connection,tx,"SELECT content_hash,protected_payload FROM contents WHERE account_id=$account AND message_id=$id AND revision=$revision;",("$account",Key(account)),("$id",Key(id)),("$revision",revision));using var reader=cmd.ExecuteReader();if(!reader.Read())return null;var payload=_protection.Unprotect((byte[])reader.GetValue(1),ContentContext(account,id,revision));try{if(Hash(payload)!=reader.GetString(0))throw new LocalMailStoreException("Retained message content failed its integrity check.",null);return JsonSerializer.Deserialize<StoredMailContent>(payload,Json) ?? throw new JsonException("Missing stored content.");}finally{System.Security.Cryptography.CryptographicOperations.ZeroMemory(payload);}}
 /// <summary>
 /// Blobs are deduplicated per account by hash. Identical bytes imported twice are stored once, and
 /// the hash is returned either way, so callers always receive a usable reference.
 /// </summary>
 string StoreBlob(SqliteConnection connection,SqliteTransaction tx,Guid account,byte[] bytes){var hash=Hash(bytes);if(Number(connection,tx,"SELECT count(*) FROM blobs WHERE account_id=$account AND content_hash=$hash;",("$account",Key(account)),("$hash",hash))==0)Execute(connection,tx,"INSERT INTO blobs(account_id,content_hash,protected_bytes) VALUES($account,$hash,$bytes);",("$account",Key(account)),("$hash",hash),("$bytes",_protection.Protect(bytes,$"blob/{account:N}/{hash}")));return hash;}
 /// <summary>
 /// The sequence is not supplied here, and ReadJournalAsync pages by it. The receipt is serialized
 /// and encrypted under a context that includes the operation id, and the timestamp is UTC
 /// milliseconds.
 /// </summary>
 void AppendJournal(SqliteConnection connection,SqliteTransaction tx,Guid account,Guid id,Guid operation,string kind,long version,string receipt)=>Execute(connection,tx,"INSERT INTO journal(account_id,message_id,operation_id,kind,message_version,at_ms,protected_receipt)\r\nVALUES($account,$id,$operation,$kind,$version,$at,$receipt);",("$account",Key(account)),("$id",Key(id)),("$operation",Key(operation)),("$kind",kind),("$version",version),("$at",DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()),("$receipt",Protect(receipt,JournalContext(account,operation))));
 async Task<T> RunAsync<T>(Func<SqliteConnection,T>action,CancellationToken token,Action? beforeOpen=null){ObjectDisposedException.ThrowIf(Volatile.Read(ref _closing)!=0,this);await _gate.WaitAsync(token).ConfigureAwait(false);try{ObjectDisposedException.ThrowIf(Volatile.Read(ref _closing)!=0,this);return await Task.Run(()=>{token.ThrowIfCancellationRequested();beforeOpen?.Invoke();try{if(_readOnlyCoverage){using var reader=new SqliteConnection(_connectionString);reader.Open();Execute(reader,null,"PRAGMA query_only=ON;");return action(reader);}if(_writer==null){var opened=new SqliteConnection(_connectionString);try{opened.Open();Execute(opened,null,"PRAGMA synchronous=FULL;");_writer=opened;}catch{opened.Dispose();throw;}}return action(_writer);}catch(Exception ex)when(ex is SqliteException or System.Security.Cryptography.CryptographicException or JsonException){throw new LocalMailStoreException("Local mail storage could not complete the operation. Existing files were preserved.",ex);}},token).ConfigureAwait(false);}finally{_gate.Release();}}
 /// <summary>
 /// Uses its own semaphore, separate from _gate, so reads do not queue behind the writer. The
 /// read-only connection is opened and disposed within each call.
 /// </summary>
 async Task<T> RunReadAsync<T>(Func<SqliteConnection,T>action,CancellationToken token){ObjectDisposedException.ThrowIf(Volatile.Read(ref _closing)!=0,this);await _readers.WaitAsync(token).ConfigureAwait(false);try{ObjectDisposedException.ThrowIf(Volatile.Read(ref _closing)!=0,this);return await Task.Run(()=>{token.ThrowIfCancellationRequested();var builder=new SqliteConnectionStringBuilder(_connectionString){Mode=SqliteOpenMode.ReadOnly};try{using var reader=new SqliteConnection(builder.ToString());reader.Open();return action(reader);}catch(Exception ex)when(ex is SqliteException or System.Security.Cryptography.CryptographicException or JsonException){throw new LocalMailStoreException("Saved mail could not be read. Existing files were preserved.",ex);}},token).ConfigureAwait(false);}finally{_readers.Release();}}
 public Task MarkReadAsync(Guid accountId,Guid messageId,CancellationToken token=default)
 {RequireId(accountId);RequireId(messageId);return RunAsync<bool>(c=>{using var tx=c.BeginTransaction();using var cmd=Command(c,tx,"SELECT version,is_unread FROM messages WHERE account_id=$a AND message_id=$m;",("$a",Key(accountId)),("$m",Key(messageId)));long version;using(var r=cmd.ExecuteReader()){if(!r.Read())throw new KeyNotFoundException("Local message not found.");if(!r.GetBoolean(1))return true;version=r.GetInt64(0);}Execute(c,tx,"UPDATE messages SET is_unread=0,version=version+1 WHERE account_id=$a AND message_id=$m;",("$a",Key(accountId)),("$m",Key(messageId)));AppendJournal(c,tx,accountId,messageId,Guid.NewGuid(),"SetUnread",version+1,"displayed-read");token.ThrowIfCancellationRequested();tx.Commit();return true;},token);}
 public async ValueTask DisposeAsync()
 {
  // Only the first caller proceeds. Later calls return at once, and from this point RunAsync and
  // RunReadAsync refuse new work.
  if (Interlocked.Exchange(ref _closing,1)!=0) return;
  // DisposeAsyncCore waits for the running write and every read before the writer closes.
  await DisposeAsyncCore().ConfigureAwait(false);
 }
 /// <summary>
 /// A null value becomes DBNull so that SQL sees NULL. ListAsync depends on this for its "$folder
 /// IS NULL" and "$before IS NULL" filters.
 /// </summary>
 static Microsoft.Data.Sqlite.SqliteCommand Command(SqliteConnection connection,SqliteTransaction? tx,string sql,params (string,object?)[] values){var command=connection.CreateCommand();command.Transaction=tx;command.CommandText=sql;foreach(var(name,value)in values)command.Parameters.AddWithValue(name,value??DBNull.Value);return command;}
 byte[] Protect<T>(T value,string context){var bytes=JsonSerializer.SerializeToUtf8Bytes(value,Json);try{return _protection.Protect(bytes,context);}finally{System.Security.Cryptography.CryptographicOperations.ZeroMemory(bytes);}}
 T Unprotect<T>(byte[] bytes,string context){var plaintext=_protection.Unprotect(bytes,context);try{return JsonSerializer.Deserialize<T>(plaintext,Json) ?? throw new JsonException("Missing protected value.");}finally{System.Security.Cryptography.CryptographicOperations.ZeroMemory(plaintext);}}
 /// <summary>
 /// The limit is inclusive: a part of exactly 32 MiB (33,554,432 bytes) passes. A null part stays
 /// null, and any other part is returned as a new array.
 /// </summary>
 static byte[]? CopyPart(byte[]? bytes,int maximum=32*1024*1024){if(bytes!=null&&bytes.Length>maximum)throw new ArgumentException("Message part exceeds the supported byte limit.");return bytes?.ToArray();}
 static void RequireId(Guid id){if(id==Guid.Empty)throw new ArgumentException("An explicit nonempty identity is required.");}
 /// <summary>
 /// Page sizes run from 1 through 200 inclusive.
 /// </summary>
 static void RequireLimit(int limit){if(limit<1||limit>200)throw new ArgumentOutOfRangeException(nameof(limit));}
 /// <summary>
 /// The length bound counts Unicode scalar values, not UTF-16 chars, so 1024 emoji pass even though
 /// they take 2048 chars. Empty, whitespace-only and NUL-containing values are rejected.
 /// </summary>
 static void ValidateToken(string value){ArgumentException.ThrowIfNullOrWhiteSpace(value);StrictUtf8.GetByteCount(value);if(value.EnumerateRunes().Count()>1024||value.Contains('\0'))throw new ArgumentException("Invalid bounded identity or metadata.");}
 /// <summary>
 /// Produces 64 uppercase hex characters. Blob, content and source-key lookups all compare against
 /// this exact form.
 /// </summary>
 static string Hash(byte[] bytes)=>Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes));
 static string Key(Guid id)=>id.ToString("N");
 /// <summary>
 /// For example, revision 2 gives "content/&lt;account N&gt;/&lt;message N&gt;/2". Each revision
 /// therefore decrypts only under its own context.
 /// </summary>
 static string ContentContext(Guid account,Guid id,int revision)=>$"content/{account:N}/{id:N}/{revision}";
 static string JournalContext(Guid account,Guid operation)=>$"journal/{account:N}/{operation:N}";
}
