/*
 * Builds the SQL behind paged search candidates, maps stored messages to the folder names saved
 * searches show, checks retained search cursors against the journal, and turns stored originals
 * into search index documents. Index reads go through a shared IndexBatch in order: ReadInputs
 * loads a page of inputs, PrepareInput runs on each, the MIME and attachment blob keys they need
 * are collected, ReadBlobs loads them, and ProjectInput builds the documents. A retained search
 * captures journal and message watermarks with SearchSnapshotAsync, and
 * ValidateSearchSnapshotAsync later throws SearchChangedException when journal entries after that
 * watermark could change results. Every blob read for projection is zeroed once it has been used.
 */
using System.Net.Mail;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using DataReader = System.Data.Common.DbDataReader;
using SelveNex.Intelligence;
using SelveNex.Providers;
namespace SelveNex.LocalStore;
internal sealed partial class SqliteLocalMailStore
{
 /// <summary>
 /// Without a scope, selects up to 101 messages newest first whose sequence is below before and at
 /// most ceiling, skipping folder value 5 unless includeDeleted is set and skipping any message
 /// recorded as a replacement source.
 /// </summary>
 internal static SqliteCommand SearchCandidatesCommand(SqliteConnection connection,
  SqliteTransaction tx,Guid account,bool includeDeleted,long before,long ceiling,IndexSearchScope? scope)
 {
  string sql="SELECT m.sequence,m.message_id,m.folder,m.restore_folder,m.is_unread,m.is_flagged,m.provider_missing,m.version,m.content_revision,length(c.protected_payload),c.content_hash,c.protected_payload FROM messages m "+
   "LEFT JOIN contents c ON c.account_id=m.account_id AND c.message_id=m.message_id AND c.revision=m.content_revision "+
   " WHERE m.account_id=$account AND ($deleted OR m.folder"+"<>5) AND m.sequence<$before AND m.sequence<=$ceiling\r\n"+
"AND NOT EXISTS(SELECT 1 FROM source_replacements r WHERE r.account_id=m.account_id AND r.source_message_id=m.message_id) ORDER BY m.sequence DESC LIMIT 101;";
  if(scope is not null)
  {
   // With a scope, candidates are only the ids in KeysJson plus any message with a journal entry
   // after Watermark; the same filters and the 101-row cap then apply to them.
   string cte="WITH candidate_ids(id) AS MATERIALIZED (\r\n    SELECT value FROM json_each($keys) UNION SELECT message_id FROM journal WHERE account_id=$account AND sequence>$watermark\r\n), indexed_page(seq) AS MATERIALIZED (\r\n    SELECT m.sequence FROM candidate_ids k CROSS JOIN messages m ON m.message_id=k.id WHERE m.account_id=$account AND ($deleted OR m.folder<>5) AND m.sequence<$before AND m.sequence<=$ceiling\r\n"+
"AND NOT EXISTS(SELECT 1 FROM source_replacements r WHERE r.account_id=m.account_id AND r.source_message_id=m.message_id) ORDER BY m.sequence DESC LIMIT 101)";
   string page="indexed_page";
   // A positive UncoveredThrough also admits every message at or below that sequence whether or
   // not it is a key, and the merged page is capped again at 101 sequences.
   if(scope.UncoveredThrough>0)
   {
    cte+=", uncovered(seq) AS MATERIALIZED (SELECT m.sequence FROM messages m WHERE m.account_id=$account AND ($deleted OR m.folder"+"<>5) AND m.sequence<$before AND m.sequence<=$ceiling\r\n"+
"AND NOT EXISTS(SELECT 1 FROM source_replacements r WHERE r.account_id=m.account_id AND r.source_message_id=m.message_id) AND m.sequence<=$uncovered ORDER BY m.sequence DESC LIMIT 101), page(seq) AS MATERIALIZED (SELECT seq FROM indexed_page UNION SELECT seq FROM uncovered ORDER BY seq DESC LIMIT 101)";
    page="page";
   }
   // NOT INDEXED stops SQLite from using an index on messages for this final select, which reads
   // full rows only for the sequences already picked in the materialized page.
   sql=cte+" SELECT m.sequence,m.message_id,m.folder,m.restore_folder,m.is_unread,m.is_flagged,m.provider_missing,m.version,m.content_revision,length(c.protected_payload),c.content_hash,c.protected_payload FROM messages m NOT INDEXED LEFT JOIN contents c ON "+
    "c.account_id=m.account_id AND c.message_id=m.message_id AND c.revision=m.content_revision "+
    " WHERE m.account_id=$account AND m.sequence IN (SELECT seq FROM "+page+
    ") ORDER BY m.sequence DESC;";
  }
  SqliteCommand command=Command(connection,tx,sql,
   ("$account",Key(account)),("$deleted",includeDeleted),("$before",before),("$ceiling",ceiling));
  if(scope is not null)
  {
   command.Parameters.AddWithValue("$keys",scope.KeysJson);
   command.Parameters.AddWithValue("$watermark",scope.Watermark);
   // $uncovered is bound only when the uncovered CTE that refers to it was added.
   if(scope.UncoveredThrough>0) command.Parameters.AddWithValue("$uncovered",scope.UncoveredThrough);
  }
  return command;
 }

 /// <summary>
 /// Junk, Drafts, and Deleted (unless physicalFolder) always show the enum name. For IMAP, POP3 or
 /// EWS sources, the text after the first ";f=" in sourceId is used, so "x;f=Archive/2024" gives
 /// "Archive/2024"; for Deleted that name is used only if IsTrash accepts it.
 /// </summary>
 internal static string SavedSearchFolder(string? sourceNamespace,string? sourceId,
  LocalMailFolder folder,bool physicalFolder=false)
 {
  if(folder is LocalMailFolder.Junk or LocalMailFolder.Drafts || (folder==LocalMailFolder.Deleted && !physicalFolder))
   return folder.ToString();
  int offset=sourceId?.IndexOf(";f=",StringComparison.Ordinal)??-1;
  bool remote=sourceNamespace?.StartsWith("provider-imap:",
   StringComparison.Ordinal)==true||
   sourceNamespace?.StartsWith("provider-pop3:",
   StringComparison.Ordinal)==true||sourceNamespace?.StartsWith("provider-ews:",
   StringComparison.Ordinal)==true;
  if(remote && offset>=0)
  {
   string name=sourceId![(offset+3)..];
   if(folder!=LocalMailFolder.Deleted || LocalSearchQuery.IsTrash(name)) return name;
  }
  return folder.ToString();
 }
 internal Task<IReadOnlyDictionary<string,(Guid OriginalId,long Sequence,
  LocalMailFolder Folder)>> SearchSourceStatesAsync(Guid account,string? sourceNamespace,
  IReadOnlyList<string> sourceIds,CancellationToken token,
  RetainedSearchCursor? searchSnapshot=null)
 {
  // The 500 limit applies before duplicates are removed.
  if(sourceIds.Count>500) throw new ArgumentException("Too many search candidates.");
  var lookup=new OriginalIdLookup{sourceNamespace=sourceNamespace!,searchSnapshot=searchSnapshot!,account=account};
  // Distinct runs first so repeated source ids do not make ToDictionary throw; each key is the
  // hashed id and maps back to its source id.
  lookup.keys=sourceIds.Distinct(StringComparer.Ordinal).ToDictionary(lookup.HashOriginalId,s=>s,StringComparer.Ordinal);
  return RunReadAsync<IReadOnlyDictionary<string,(Guid OriginalId,long Sequence,LocalMailFolder Folder)>>(
   c=>lookup.Lookup(c),token);
 }
 /// <summary>
 /// Both maxima are read in one read transaction so they describe the same state; an account with
 /// no rows gives 0.
 /// </summary>
 internal Task<(long OriginalWatermark,long MessageWatermark)> SearchSnapshotAsync(
  Guid account,CancellationToken token) => RunReadAsync(c=>{
   using var tx=c.BeginTransaction(true);return(
    Number(c,tx,"SELECT coalesce(max(sequence),0) FROM journal WHERE account_id=$a;",("$a",Key(account))),
    Number(c,tx,"SELECT coalesce(max(sequence),0) FROM messages WHERE account_id=$a;",("$a",Key(account))));},token);
 internal Task ValidateSearchSnapshotAsync(Guid account,RetainedSearchCursor cursor,
  CancellationToken token)=>RunReadAsync(c=>{
   using var tx=c.BeginTransaction(true);
   long current=Number(c,tx,"SELECT coalesce(max(sequence),0) FROM journal WHERE account_id=$a;",("$a",Key(account)));
   ValidateSearchSnapshot(c,tx,account,cursor,current);
   return true;},token);
 /// <summary>
 /// An equal watermark passes at once. A cursor ahead of the journal, or one without an original
 /// ceiling, always fails. Otherwise any later journal entry for a stored message fails, except
 /// read or flag changes when the cursor does not track them and first-version imports of messages
 /// whose sequence is above the original ceiling.
 /// </summary>
 private static void ValidateSearchSnapshot(SqliteConnection c,SqliteTransaction tx,Guid account,
  RetainedSearchCursor cursor,long current)
 {
  if(cursor.Watermark==current) return;
  if(cursor.Watermark>current || cursor.OriginalCeiling is null)
   throw new SearchChangedException();
  if(Number(c,tx,
   "SELECT count(*) FROM journal j JOIN messages m ON m.account_id=j.account_id AND m.message_id=j.message_id\r\n"+
"WHERE j.account_id=$a AND j.sequence>$w AND ($includeFlags OR j.kind NOT IN ('SetUnread','SetFlagged'))\r\n"+
"AND NOT (j.kind='Imported' AND j.message_version=1 AND m.sequence>$ceiling);",
   ("$a",Key(account)),("$w",cursor.Watermark),("$ceiling",cursor.OriginalCeiling.Value),
   ("$includeFlags",cursor.TracksReadOrFlag))!=0)
   throw new SearchChangedException();
 }
 internal long SearchSourceIdentity{get;private set;}
 internal static long NewSearchSourceIdentity()
 {
  long value=BitConverter.ToInt64(RandomNumberGenerator.GetBytes(sizeof(long)));
  // Clearing the sign bit and setting the low bit makes every result positive and odd; random bits
  // giving -8 become long.MaxValue - 6.
  return (value & long.MaxValue) | 1;
 }
 internal Task<StoredMailMessage?> GetVisibleSearchOriginalAsync(Guid account,Guid id,
  CancellationToken token)=>RunReadAsync(c=>{
   using var tx=c.BeginTransaction(true);
   // A message recorded as a replacement source is returned as null, as if missing.
   if(Scalar(c,tx,"SELECT 1 FROM source_replacements WHERE account_id=$a "+
    "AND source_message_id=$id;",("$a",Key(account)),("$id",Key(id)))!=null)return null;
   return ReadMessage(c,tx,account,id);
  },token);
 internal Task<HashSet<Guid>> HiddenOriginalsAsync(Guid account,
  IReadOnlyList<RetainedSearchHit> hits,RetainedSearchRequest request,
  CancellationToken token)=>RunReadAsync(c=>{
   using var tx=c.BeginTransaction(true);
   var hidden=new HashSet<Guid>();
   // Hits are checked 500 at a time. Hits without a Source start in unchecked1 and stay hidden if
   // their id has no message row; a row hides its id if it was replaced or the request does not
   // show its folder with that hit's FolderDisplay.
   foreach(var chunk in hits.Chunk(500)){token.ThrowIfCancellationRequested();
    var unchecked1=chunk.Where(h=>h.Source is null).Select(h=>h.Id).ToHashSet();
    // DistinctBy keeps the first hit's FolderDisplay when an id repeats.
    var displays=chunk.DistinctBy(h=>h.Id).ToDictionary(h=>h.Id,h=>h.FolderDisplay);
    using var rows=Command(c,tx,"SELECT m.message_id,m.folder,EXISTS(SELECT 1 FROM source_replacements r "+
     "WHERE r.account_id=m.account_id AND r.source_message_id=m.message_id)\r\n"+
"FROM messages m WHERE m.account_id=$a "+
     "AND m.message_id IN (SELECT value FROM json_each($ids));",("$a",Key(account)),
     ("$ids",JsonSerializer.Serialize(chunk.Select(h=>Key(h.Id)))));
    using var r=rows.ExecuteReader();while(r.Read()){var id=Guid.Parse(r.GetString(0));
     unchecked1.Remove(id);
     if(r.GetBoolean(2)||!request.ShowsStoredOccurrence(
      (LocalMailFolder)r.GetInt32(1),displays[id])) hidden.Add(id);}
    hidden.UnionWith(unchecked1);}
   return hidden;},token);
 /// <summary>
 /// The identity is kept protected in store_metadata, so it is read back on later opens and is
 /// generated and saved only the first time; a stored value that is not positive stops
 /// initialization.
 /// </summary>
 private void InitializeSearchSourceIdentity(SqliteConnection c,SqliteTransaction tx)
 {
  const string name="local-search-source-v1";
  var raw=Scalar(c,tx,"SELECT protected_value FROM store_metadata WHERE name=$n;",
   ("$n",name)) as byte[];
  if(raw is not null){SearchSourceIdentity=Unprotect<long>(raw,name);}
  else{
   SearchSourceIdentity=NewSearchSourceIdentity();
   Execute(c,tx,"INSERT INTO store_metadata(name,protected_value) VALUES($n,$v);",
    ("$n",name),("$v",Protect(SearchSourceIdentity,name)));
  }
  if(SearchSourceIdentity<=0)
   throw new LocalMailStoreException("Invalid search source identity.");
 }
 /// <summary>
 /// Blobs are read through this connection and transaction under the mailbox id.
 /// </summary>
 internal (LocalSearchDocument Document,int Unavailable) ProjectIndexOriginal(
  SqliteConnection c,SqliteTransaction tx,ProviderMailbox box,
  StoredMailMessage message,bool attachments,CancellationToken token,
  bool includeMimeHeaders=true)=>ProjectOriginal(box,message,attachments,token,
   includeMimeHeaders,h=>ReadBlob(c,tx,box.Id,h));
 /// <summary>
 /// Returns the document and a count of attachment texts that could not be indexed, or were cut, as
 /// Unavailable.
 /// </summary>
 private static (LocalSearchDocument Document,int Unavailable) ProjectOriginal(
  ProviderMailbox box,StoredMailMessage message,bool attachments,
  CancellationToken token,bool includeMimeHeaders,Func<string,byte[]> readBlob)
 {
  var content=message.Content;
  string displayFolder=SavedSearchFolder(content.SourceNamespace,content.SourceId,message.Folder);
  var document=LocalSearchDocument.FromOriginal(message,box.Name,box.Address,displayFolder);
  int unavailable=0;
  // The set is filled by FromMime only when attachments are wanted, MIME exists, and some
  // attachment has a blob; attachments whose BlobHash it then holds are skipped below, so their
  // text is not added twice.
  var attachmentNames=!attachments || content.RawMimeHash is null ||
   !content.Attachments.Any(a=>a.BlobHash is not null)?null:
   new HashSet<string>(StringComparer.OrdinalIgnoreCase);int exactBytes=0;
  if(includeMimeHeaders || attachments)
  {
   var key=content.RawMimeHash;
   if(key is not null)
   {
    var raw=readBlob(key);
    try
    {
     if(includeMimeHeaders)document=document.WithMimeHeaders(raw,token);
     if(attachments)
     {
      var mime=LocalAttachmentText.FromMime(raw,token,attachmentNames);
      document=document.WithAttachmentText(mime.Values);exactBytes=mime.Values.Sum(v=>v.Length);
      unavailable=mime.Unavailable;
     }
    }
    finally{CryptographicOperations.ZeroMemory(raw);}
   }
  }
  if(attachments)
  {
   {
    var values=new List<string>();
    foreach(var at in content.Attachments)
    {
     token.ThrowIfCancellationRequested();
     // An attachment without a blob counts as unavailable only when there is no MIME it could have
     // come from.
     if(at.BlobHash is null){if(content.RawMimeHash is null)unavailable++;continue;}
     if(attachmentNames?.Contains(at.BlobHash)==true)continue;
     // Once 1 MiB of attachment text (1,048,576 characters, counted by string length) is reached,
     // or an attachment is over 25 MiB, it is counted unavailable without being read.
     if(exactBytes>=1024*1024 ||
      at.Length is>25*1024*1024){unavailable++;continue;}
     var raw=readBlob(at.BlobHash);
     try
     {
      var text=LocalAttachmentText.FromFile(at.FileName,at.ContentType,raw,token);
      foreach(var part in text.Values)
      {
       // Parts are cut to the remaining budget: with 1,000,000 used, a 100,000-character part
       // keeps 48,576 and counts once as unavailable.
       int keep=Math.Min(part.Length,1024*1024-exactBytes);
       if(keep!=part.Length)unavailable++;
       if(keep>0)values.Add(keep==part.Length?part:part[..keep]);
       exactBytes+=keep;
      }
      unavailable+=text.Unavailable;
     }
     finally{CryptographicOperations.ZeroMemory(raw);}
    }
    document=document.WithAttachmentText(values);
   }
  }
  return (document,unavailable);
 }
 internal async Task<IndexSourcePage> ReadSearchIndexOriginalsAsync(ProviderMailbox box,
  bool initial,long boundary,bool attachments,CancellationToken token,
  long? readBudget=null)
 {
  var resources=LocalIndexResources.Current;
  var batch=new IndexBatch{initial=initial,box=box,boundary=boundary,resources=resources,token=token,
   store=this,attachments=attachments,byteLimit=Math.Min(resources.MaxReadBatchBytes,readBudget??resources.MaxReadBatchBytes)};
  var (inputs,more)=await RunReadAsync(batch.ReadInputs,token).ConfigureAwait(false);
  batch.inputs=inputs;batch.prepared=new PreparedOriginal[inputs.Count];
  resources.For(inputs.Count,8L*1024*1024,token,batch.PrepareInput);
  // Each message needs its MIME for the headers and, with attachment contents on, every saved
  // attachment of at most 25 MiB.
  batch.needs=batch.prepared.Select(p=>p.Message?.Content is not { } content?Array.Empty<string>():
   new[]{content.RawMimeHash}.Concat(attachments?content.Attachments.Where(a=>a.Length is<=25*1024*1024)
    .Select(a=>a.BlobHash):[]).OfType<string>().Distinct(StringComparer.Ordinal).ToArray()).ToArray();
  batch.allKeys=batch.needs.SelectMany(s=>s).Distinct(StringComparer.Ordinal).ToArray();
  int usable=inputs.Count;batch.blobs=new Dictionary<string,byte[]>(StringComparer.Ordinal);
  // ReadBlobs may accept fewer inputs than were read; only the first usable inputs are projected
  // and returned.
  if(batch.allKeys.Length>0)(usable,batch.blobs)=await RunReadAsync(batch.ReadBlobs,token).ConfigureAwait(false);
  batch.docs=new LocalIndexDocument[inputs.Count];
  // Each projection gets at least 4 MiB, or three times the largest loaded blob if more.
  long window=batch.blobs.Values.Select(v=>(long)v.Length).DefaultIfEmpty(0).Max();
  resources.For(usable,Math.Max(4L*1024*1024,window*3),token,batch.ProjectInput);
  // A journal entry whose message is gone or replaced leaves no document: its key is removed.
  var pending=Enumerable.Range(0,usable).Where(batch.IsPending).ToArray();
  // The next position is the last usable input's, and more is also set when inputs were cut; with
  // 10 inputs and 6 usable, the position is inputs[5].Position and more is true.
  return new IndexSourcePage(
   batch.docs.Take(usable).OfType<LocalIndexDocument>().DistinctBy(d=>d.Key).ToList(),
   pending.Select(batch.InputKey).Distinct().ToList(),
   usable==0?boundary:inputs[usable-1].Position,more||usable<inputs.Count,
   usable,usable==0?0L:inputs[0].Position);
 }
 private string SearchWithCompleteRecipients(SqliteConnection connection,
  SqliteTransaction tx,Guid account,Guid id,int revision,string doc,
  Dictionary<string,byte[]> prepared,CancellationToken token)
 {
  var original=JsonSerializer.Deserialize<StoredMailContent>(doc,Json)
   ?? throw new JsonException("Missing saved content.");
  // Content already at recipient version 1, content without MIME, or content from a namespace
  // other than IMAP, POP3 or EWS is returned unchanged.
  if(original.Text.RecipientSearchVersion==1 || original.RawMimeHash is null ||
   (!original.SourceNamespace.StartsWith("provider-imap:",StringComparison.Ordinal)&&
    !original.SourceNamespace.StartsWith("provider-pop3:",StringComparison.Ordinal)&&
    !original.SourceNamespace.StartsWith("provider-ews:",StringComparison.Ordinal)))
   return doc;
  // The cache name includes revision and MIME hash, so a new revision or MIME gets a fresh
  // projection.
  string cacheName=$"search-recipients-v1/{account:N}/{id:N}/{revision}/{original.RawMimeHash}";
  var raw=Scalar(connection,tx,"SELECT protected_value FROM store_metadata WHERE name=$n;",("$n",cacheName))as byte[];
  SearchRecipientsProjection projection;
  if(raw is not null) projection=Unprotect<SearchRecipientsProjection>(raw,"local-search/"+cacheName);
  else
  {
   token.ThrowIfCancellationRequested();
   byte[] ciphertext=ReadBlob(connection,tx,account,original.RawMimeHash)!;
   try{projection=ReadSearchRecipients(ciphertext,token);}
   finally{CryptographicOperations.ZeroMemory(ciphertext);}
   byte[] protectedProjection=Protect(projection,"local-search/"+cacheName);
   // A new protected projection is queued in prepared only while everything queued stays within 8
   // MiB; otherwise it is used once and parsed again next time.
   if(prepared.Values.Sum(v=>(long)v.Length)+protectedProjection.Length<=8L*1024*1024)
    prepared[cacheName]=protectedProjection;
  }
  ValidateSearchRecipients(projection);
  // Only To, Cc and Bcc are replaced and the version is set to 1, so later calls return the
  // document unchanged.
  return JsonSerializer.Serialize(original with
  {
   Text=original.Text with {To=projection.To,Cc=projection.Cc,Bcc=projection.Bcc,
    RecipientSearchVersion=1}
  },Json);
 }
}
