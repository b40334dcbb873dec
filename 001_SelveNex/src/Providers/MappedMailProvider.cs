/*
 * Adapts a remote mailbox transport, or a POP3 maildrop with locally kept folders, to the provider
 * interfaces for folder lists, paged and bulk header reads, original bodies, and per-message and
 * folder-wide actions. Most public calls go through Run, which admits one operation at a time on a
 * single gate and links the caller's token to the provider's lifetime. Header reads flow from
 * transport items through catalog mapping into a small per-folder snapshot cache, which actions
 * clear or trim. For POP3 the folder list is replaced by a fixed local set, and only INBOX is read
 * from the server.
 */
using MailKit;
using MailKit.Security;
using MimeKit;
namespace SelveNex.Providers;
internal sealed class MappedMailProvider : IReadOnlyMailProvider, IAsyncDisposable, IWholeFolderHeaderSnapshotProvider, IBulkOriginalMailProvider, IMarkReadMailProvider, IWritableMailProvider, IProviderFolderActionTransport, IProviderRuleFlagTransport, IFolderDeletionTransport, IStartupInboxFlagProvider {
 /// <summary>
 /// The gate serializes every Run operation, and lifetime is cancelled by DisposeAsync to abort
 /// waiting and running ones. The folders map is keyed by ordinal path and rebuilt by FoldersCore.
 /// The snapshots map caches sorted header snapshots per folder path.
 /// </summary>
 ProviderMailbox mailbox; ProviderMailboxCatalog catalog; IRemoteMailboxTransport transport; SemaphoreSlim gate=new(1,1); CancellationTokenSource lifetime=new(); Dictionary<string,RemoteMailFolder> folders=new(StringComparer.Ordinal); Dictionary<string,Snapshot> snapshots=new(StringComparer.Ordinal); bool disposed;
 public MappedMailProvider(ProviderMailbox mailbox,ProviderMailboxCatalog catalog,IRemoteMailboxTransport transport){this.mailbox=mailbox;this.catalog=catalog;this.transport=transport;}
 public bool IsConnected=>!disposed&&transport.IsConnected;
 public bool SupportsFolderDeletion=>transport.SupportsFolderDeletion;
 /// <summary>
 /// For POP3 this equals the 2000-id cap enforced by ValidateBatch. Other mailboxes use smaller
 /// batches of 100.
 /// </summary>
 public int MaximumCommandBatch=>mailbox.IsPop3?2000:100;
 /// <summary>
 /// The read-only copy stays alive until Run completes, because the await happens inside the using
 /// scope. It is disposed afterwards, whether the connect succeeds or fails.
 /// </summary>
 public async Task<IReadOnlyList<ProviderFolder>> ConnectAsync(string address,System.Security.SecureString password,CancellationToken token){using var copy=password.Copy();copy.MakeReadOnly();return await Run(async ct=>{await transport.ConnectAsync(address,copy,ct).ConfigureAwait(false);return await FoldersCore(ct).ConfigureAwait(false);},token,false).ConfigureAwait(false);}
 public Task<IReadOnlyList<ProviderFolder>> ReadFoldersAsync(CancellationToken token)=>Run(FoldersCore,token,false);
 /// <summary>
 /// POP3 mailboxes, unknown folders and folders that cannot be opened are all rejected before the
 /// transport is called.
 /// </summary>
 public Task<StartupInboxFlagSnapshot> ReadStartupInboxFlagsAsync(string folder,CancellationToken token)=>Run(async ct=>{if(mailbox.IsPop3||!folders.TryGetValue(folder,out var source)||!source.CanOpen)throw new ProviderMailboxException("unsupported_action");var flags=await transport.ReadInboxFlagsAsync(source,ct).ConfigureAwait(false);return await catalog.ResolveStartupInboxFlagsAsync(mailbox,source,flags,ct).ConfigureAwait(false);},token,false);
 public Task<FolderDeletionTarget> ReviewFolderDeletionAsync(string path,CancellationToken token)=>Run(ct=>SupportsFolderDeletion&&folders.TryGetValue(path,out var folder)?transport.ReviewFolderDeletionAsync(folder,ct):throw new ProviderMailboxException("unsupported_folder"),token,false);
 /// <summary>
 /// Runs as a mutation, so cancellation before admission reports action_not_started. All cached
 /// snapshots are dropped, not just the deleted folder's.
 /// </summary>
 public Task DeleteFolderAsync(FolderDeletionTarget target,CancellationToken token)=>Run(async ct=>{await transport.DeleteFolderAsync(target,ct).ConfigureAwait(false);folders.Remove(target.Path);snapshots.Clear();return true;},token,true);
 /// <summary>
 /// The 1 to 5000 bound is checked on the transport's list even for POP3, before that list is
 /// replaced by the five fixed local folders. A repeated path fails the whole read. POP3 unread
 /// counts come from stored headers, and the unread timestamp is set only when a count is known.
 /// </summary>
 async Task<IReadOnlyList<ProviderFolder>> FoldersCore(CancellationToken token){var remote=await transport.ReadFoldersAsync(token).ConfigureAwait(false);if(remote.Count<1||remote.Count>5000)throw new ProviderMailboxException("invalid_folders");if(mailbox.IsPop3)remote=[new("pop3-maildrop","INBOX",null,true,null,null),new("local-archive","Archive",null,true,null,null),new("local-sent","Sent Items",null,true,null,null),new("local-junk","Junk E-mail",null,true,null,null),new("local-trash","Deleted Items",null,true,null,null)];folders.Clear();List<ProviderFolder> result=[];foreach(var f in remote){ValidateFolder(f.Path);if(!folders.TryAdd(f.Path,f))throw new ProviderMailboxException("invalid_folders");int? unread=f.Unread;if(mailbox.IsPop3){var headers=await catalog.Pop3FolderHeadersAsync(mailbox,f.Path,token).ConfigureAwait(false);unread=headers.Count(h=>h.Unread);}result.Add(new(f.Path,f.Parent,f.CanOpen,unread,unread.HasValue?DateTimeOffset.UtcNow:null){ObservedAt=DateTimeOffset.UtcNow});}return result;}
 /// <summary>
 /// With refresh false, a cached snapshot is returned as it is, even if it is old. The folder
 /// identity is read before any items are fetched.
 /// </summary>
 private async Task<Snapshot> SnapshotCore(string folder,bool refresh,CancellationToken token){if(!refresh&&snapshots.TryGetValue(folder,out var cached))return cached;if(!folders.TryGetValue(folder,out var source)||!source.CanOpen)throw new ProviderMailboxException("unsupported_folder");var identity=await catalog.RemoteFolderAsync(mailbox,folder,mailbox.IsPop3?"pop3-maildrop":source.Id,token).ConfigureAwait(false);var at=DateTimeOffset.UtcNow;var headers=new List<ProviderHeader>();
  // More than a million items, or two items sharing an id, rejects the read. Items are mapped into
  // the catalog in chunks of 500.
  if(!mailbox.IsPop3||folder=="INBOX"){var observed=await transport.ReadItemsAsync(source,token).ConfigureAwait(false);if(observed.Count>1_000_000||observed.Select(i=>i.Id).Distinct(StringComparer.Ordinal).Count()!=observed.Count)throw new ProviderMailboxException("headers_incomplete");foreach(var chunk in observed.Chunk(500))headers.AddRange(await catalog.MapRemoteItemsAsync(mailbox,folder,identity,chunk,token).ConfigureAwait(false));
   // The inventory is closed only after every chunk has mapped, using the epoch read before the
   // fetch.
   await catalog.FinishRemoteInventoryAsync(mailbox,folder,identity.Epoch,token).ConfigureAwait(false);}
  // For POP3 the stored catalog headers replace whatever was mapped above, including INBOX after
  // its server items were just merged in.
  if(mailbox.IsPop3){var stored=await catalog.Pop3FolderHeadersAsync(mailbox,folder,token).ConfigureAwait(false);headers=[.. stored];}
  // 536,870,912 is 512 × 1024 × 1024, so one snapshot may encode at most 512 MiB.
  var bytes=headers.Sum(FolderHeaderSnapshotLimits.EncodedBytes);if(bytes>536_870_912L)throw new ProviderMailboxException("header_snapshot_limit");
  // The identity is read again after mapping, so Epoch and NextUid reflect any items mapping
  // added.
  identity=await catalog.RemoteFolderAsync(mailbox,folder,mailbox.IsPop3?"pop3-maildrop":source.Id,token).ConfigureAwait(false);
  // Eviction is wholesale. With 4 snapshots cached, or with 80 MiB cached plus a new 20 MiB
  // against the 96 MiB (100,663,296) budget, everything is cleared and only the new snapshot is
  // kept.
  if(snapshots.Count>=4||snapshots.Values.Sum(s=>s.Bytes)+bytes>100_663_296L)snapshots.Clear();
  // Headers are stored in ascending Uid order. The paging index arithmetic and the binary searches
  // on Uids depend on this.
  var snapshot=new Snapshot(identity,at,[.. headers.OrderBy(h=>h.Uid)],bytes);snapshots[folder]=snapshot;return snapshot;
 }
 /// <summary>
 /// A null cursor asks for the newest page. A cursor continues toward older mail and is valid only
 /// for the snapshot it came from.
 /// </summary>
 public Task<ProviderPage> ReadPageAsync(string folder,ProviderPageCursor? cursor,CancellationToken token)=>Run(async ct=>{
  // The first page of a remote folder comes from a preview of at most 50 items, not a full
  // snapshot, so the list shows quickly. For POP3 the INBOX preview is still mapped into the
  // catalog, but the page shown is the 50 newest stored headers, and the unread count comes from
  // the stored headers. A folder larger than the page takes the snapshot page below instead, as it
  // alone carries a cursor to the older mail.
  FolderUnreadObservation? observed=null;if(cursor is null&&(!mailbox.IsPop3||folder=="INBOX")){var source=folders.TryGetValue(folder,out var f)?f:throw new ProviderMailboxException("unsupported_folder");var identity=await catalog.RemoteFolderAsync(mailbox,folder,mailbox.IsPop3?"pop3-maildrop":source.Id,ct).ConfigureAwait(false);var preview=await transport.ReadPreviewAsync(source,ct).ConfigureAwait(false);if(preview.Items.Count>50||preview.ObservedCount<preview.Items.Count)throw new ProviderMailboxException("invalid_page");var headers=await catalog.MapRemoteItemsAsync(mailbox,folder,identity,preview.Items,ct).ConfigureAwait(false);if(mailbox.IsPop3){var at=DateTimeOffset.UtcNow;var stored=await catalog.Pop3FolderHeadersAsync(mailbox,folder,ct).ConfigureAwait(false);observed=new(folder,stored.Count(h=>h.Unread),at);headers=[.. stored.OrderByDescending(h=>h.ReceivedAt).Take(50)];}
   // For other mailboxes, the preview page is final only when it holds every observed item. For
   // POP3 it is final when fewer than 50 headers are stored. The page has no cursor.
   if(mailbox.IsPop3?headers.Count<50:preview.ObservedCount<=preview.Items.Count)return new ProviderPage([.. headers.OrderByDescending(h=>h.ReceivedAt)],null,preview.ObservedCount){UnreadObservation=observed};}
  // A cursor must match the epoch, NextUid and header count, so any change to the snapshot fails
  // with folder_changed. Paging walks down from the highest index. For example, with 120 headers:
  // before 119 gives indices 70 to 119 newest first and a cursor at 69; then 20 to 69; then 0 to
  // 19 with no cursor.
  var snapshot=await SnapshotCore(folder,cursor is null,ct).ConfigureAwait(false);if(cursor is not null&&(cursor.UidValidity!=snapshot.Identity.Epoch||cursor.UidNext!=snapshot.Next||cursor.Count!=snapshot.Headers.Length))throw new ProviderMailboxException("folder_changed");int before=cursor?.BeforeIndex??snapshot.Headers.Length-1;if(before<-1||before>=snapshot.Headers.Length)throw new ProviderMailboxException("invalid_page");int first=Math.Max(0,before-49);return new ProviderPage(before<0?[]:[.. Enumerable.Reverse(snapshot.Headers[first..(before+1)])],first>0?new ProviderPageCursor(snapshot.Identity.Epoch,snapshot.Next,snapshot.Headers.Length,first-1):null,snapshot.Headers.Length){SnapshotCapturedAt=snapshot.At,UnreadObservation=observed};},token,false);
 /// <summary>
 /// Walks forward in Uid order after AfterUid, up to 50 at a time, and stops at the UidNext
 /// captured on the first call, so later mail is excluded. With Uids [3,5,9], AfterUid 5 is found
 /// at index 1, so reading starts at 2. AfterUid 4 is not found, gives ~1, and reading starts at
 /// uid 5.
 /// </summary>
 public Task<RetentionPage> ReadRetentionPageAsync(string folder,RetentionCursor? cursor,CancellationToken token)=>Run(async ct=>{var snapshot=await SnapshotCore(folder,cursor is null,ct).ConfigureAwait(false);if(cursor is not null&&cursor.UidValidity!=snapshot.Identity.Epoch)throw new ProviderMailboxException("identity_changed");var current=cursor??new(snapshot.Identity.Epoch,snapshot.Next,snapshot.Headers.Length,0,0,false);int after=Array.BinarySearch(snapshot.Uids,current.AfterUid);int first=after>=0?after+1:~after;var page=snapshot.Headers.Skip(first).Take(50).TakeWhile(h=>h.Uid<current.UidNext).ToArray();uint next=page.LastOrDefault()?.Uid??current.AfterUid;int nextIndex=first+page.Length;return new RetentionPage(page,current with{AfterUid=next,IndexHint=nextIndex},nextIndex>=snapshot.Headers.Length||snapshot.Headers[nextIndex].Uid>=current.UidNext){SnapshotCapturedAt=snapshot.At};},token,false);
 /// <summary>
 /// Always takes a fresh snapshot and returns its full Uid list. Later batch reads must name this
 /// same cached snapshot.
 /// </summary>
 public Task<ProviderHeaderSnapshot> BeginHeaderSnapshotAsync(string folder,CancellationToken token)=>Run(async ct=>{var s=await SnapshotCore(folder,true,ct).ConfigureAwait(false);return new ProviderHeaderSnapshot(folder,s.Identity.Epoch,s.Next,s.At,s.Headers.Select(h=>h.Uid).ToArray(),false);},token,false);
 public Task<IReadOnlyList<ProviderHeader>> ReadHeaderSnapshotBatchAsync(ProviderHeaderSnapshot snapshot,IReadOnlyList<uint> uids,CancellationToken token)=>Run(ct=>{
  // The batch is served only from the cached snapshot with the same capture time and epoch. Any
  // mutation or eviction that cleared the cache makes the caller start over.
  if(uids.Count>500||!snapshots.TryGetValue(snapshot.Folder,out var stored)||stored.At!=snapshot.CapturedAt||stored.Identity.Epoch!=snapshot.UidValidity)throw new ProviderMailboxException("folder_changed");
  // A single unknown uid fails the whole batch rather than returning a partial list.
  List<ProviderHeader> result=[];foreach(uint id in uids)result.Add(stored.ByUid.TryGetValue(id,out var h)?h:throw new ProviderMailboxException("headers_incomplete"));
  return Task.FromResult<IReadOnlyList<ProviderHeader>>(result.ToArray());
 },token,false);
 /// <summary>
 /// Runs outside the gate. POP3 sent copies are read from the local outgoing payload store. A body
 /// that is empty, too large or of the wrong exact size is zeroed before the error.
 /// </summary>
 public async Task<byte[]> ReadOriginalAsync(ProviderHeader header,CancellationToken token){var entry=await catalog.RemoteItemAsync(mailbox,header,token).ConfigureAwait(false);byte[] bytes;if(mailbox.IsPop3&&entry.Id.StartsWith("local-sent:",StringComparison.Ordinal))bytes=await catalog.ReadPayloadAsync(mailbox,"outgoing",entry.Id,token).ConfigureAwait(false)??throw new ProviderMailboxException("local_original_missing");else bytes=await ReadRemoteOriginalAsync(entry,token).ConfigureAwait(false);if(bytes.Length<1||bytes.Length>WorkMailImapProvider.MaximumOriginal||(header.SizeIsExact&&bytes.Length!=header.Size)){System.Security.Cryptography.CryptographicOperations.ZeroMemory(bytes);throw new ProviderMailboxException("original_mismatch");}return bytes;}
 /// <summary>
 /// Because this path bypasses Run, network exceptions are translated here into connection_failed.
 /// </summary>
 private async Task<byte[]> ReadRemoteOriginalAsync(RemoteIdEntry entry,CancellationToken token)
 {
  try{return await transport.ReadOriginalAsync(entry,token).ConfigureAwait(false);}
  catch(Exception ex) when(ex is IOException or System.Net.Http.HttpRequestException or System.Net.Sockets.SocketException){throw new ProviderMailboxException("connection_failed");}
 }
 /// <summary>
 /// Requires 1 to 50 headers with unique uids, all from one folder and epoch, whose reserved
 /// download sizes fit within one maximum original.
 /// </summary>
 public async Task<IReadOnlyDictionary<uint,byte[]>> ReadOriginalBatchAsync(IReadOnlyList<ProviderHeader> headers,CancellationToken token){if(headers.Count<1||headers.Count>50||headers.Select(h=>h.Uid).Distinct().Count()!=headers.Count||headers.Any(h=>h.Folder!=headers[0].Folder||h.UidValidity!=headers[0].UidValidity)||headers.Sum(h=>h.DownloadReservationBytes)>WorkMailImapProvider.MaximumOriginal)throw new ProviderMailboxException("invalid_page");
  // Missing, mismatched, oversized or unavailable messages are left out of the result, not failed. Any other
  // failure zeroes every body already read. POP3 reads one at a time.
  var output=new System.Collections.Concurrent.ConcurrentDictionary<uint,byte[]>();try{await Parallel.ForEachAsync(headers,new ParallelOptions{MaxDegreeOfParallelism=mailbox.IsPop3?1:4,CancellationToken=token},async(h,ct)=>{try{output[h.Uid]=await ReadOriginalAsync(h,ct).ConfigureAwait(false);}catch(ProviderMailboxException ex) when(ex.Code is "original_missing" or "local_original_missing" or "original_mismatch" or "unsupported_size" or "source_unavailable"){}}).ConfigureAwait(false);return output;}catch{foreach(var payload in output.Values)System.Security.Cryptography.CryptographicOperations.ZeroMemory(payload);throw;}}
 /// <summary>
 /// The action result is discarded.
 /// </summary>
 public Task MarkReadAsync(ProviderHeader header,CancellationToken token)=>ExecuteAsync(header,MailMessageAction.MarkRead,null,token);
 public Task<ProviderActionResult> ExecuteAsync(ProviderHeader header,MailMessageAction action,string? destination,CancellationToken token)=>Run(ct=>ExecuteCore(header,action,destination,ct),token,true);
 /// <summary>
 /// Trash and junk are found by role, with POP3 falling back to its fixed local names. Archive also
 /// matches a folder named Archive in any case. Flag-only actions map to an empty string, which
 /// ExecuteCore never asks for.
 /// </summary>
 private string Target(MailMessageAction action,string? destination)=>action switch{MailMessageAction.Delete=>folders.Values.FirstOrDefault(f=>f.Role=="trash")?.Path??(mailbox.IsPop3?"Deleted Items":throw new ProviderMailboxException("safe_move_unavailable")),MailMessageAction.Junk=>folders.Values.FirstOrDefault(f=>f.Role=="junk")?.Path??(mailbox.IsPop3?"Junk E-mail":throw new ProviderMailboxException("safe_move_unavailable")),MailMessageAction.Archive=>folders.Values.FirstOrDefault(f=>f.Role=="archive"||f.Path.Equals("Archive",StringComparison.OrdinalIgnoreCase))?.Path??throw new ProviderMailboxException("safe_move_unavailable"),MailMessageAction.Move=>destination??throw new ProviderMailboxException("unsupported_folder"),_=>""};
 /// <summary>
 /// A failed catalog lookup is rewrapped as action_not_started, keeping the inner code, because
 /// nothing was sent yet. A target must be known, openable and different from the header's folder.
 /// </summary>
 private async Task<ProviderActionResult> ExecuteCore(ProviderHeader header,MailMessageAction action,string? destination,CancellationToken token){RemoteIdEntry entry;try{entry=await catalog.RemoteItemAsync(mailbox,header,token).ConfigureAwait(false);}catch(ProviderMailboxException ex){throw new ProviderMailboxException("action_not_started",ex.Code);}bool flagOnly=action is MailMessageAction.MarkRead or MailMessageAction.MarkUnread or MailMessageAction.Flag or MailMessageAction.ClearFlag;string? target=flagOnly?null:Target(action,destination);if(target is not null&&(!folders.TryGetValue(target,out var folder)||!folder.CanOpen||target==header.Folder))throw new ProviderMailboxException("unsupported_folder");
  // The nullable arguments encode the change. Unread is true for MarkUnread, false for MarkRead
  // and null otherwise, and the flag argument works the same way. A local move keeps the same uid
  // and epoch.
  if(mailbox.IsPop3){await catalog.SetPop3StateAsync(mailbox,header,action is MailMessageAction.MarkRead or MailMessageAction.MarkUnread?action==MailMessageAction.MarkUnread:null,action is MailMessageAction.Flag or MailMessageAction.ClearFlag?action==MailMessageAction.Flag:null,target,false,token).ConfigureAwait(false);snapshots.Clear();return new(target,target is null?null:header.Uid,target is null?null:header.UidValidity);}
  // Snapshots are cleared right after the transport call, before the result is inspected. A move
  // with no returned item is reported as uncertain. A moved item is mapped into the target folder
  // to obtain its new uid and epoch.
  var moved=await transport.ExecuteAsync(entry,action,target is null?null:folders[target],token).ConfigureAwait(false);snapshots.Clear();if(target is null)return new(null,null,null);if(moved is null)throw new ProviderMailboxException("action_uncertain");var source=await catalog.RemoteFolderAsync(mailbox,target,folders[target].Id,token).ConfigureAwait(false);var copied=(await catalog.MapRemoteItemsAsync(mailbox,target,source,[moved],token).ConfigureAwait(false)).Single();return new(target,copied.Uid,copied.UidValidity);}
 /// <summary>
 /// For POP3 the message is stored under a local-sent: id, which ReadOriginalAsync recognizes. It
 /// is parsed into a read header and mapped into Sent Items, and only that folder's snapshot is
 /// dropped.
 /// </summary>
 public Task AppendSentAsync(byte[] mime,CancellationToken token)=>Run(async ct=>{if(!mailbox.IsPop3){await transport.AppendSentAsync(mime,ct).ConfigureAwait(false);return true;}var id="local-sent:"+Guid.NewGuid().ToString("N");await catalog.SavePayloadAsync(mailbox,"outgoing",id,mime,ct).ConfigureAwait(false);using var stream=new MemoryStream(mime,false);using var message=MimeMessage.Load(stream);var header=RemoteMailHeaders.FromMime(message,"Sent Items",(uint)mime.Length)with{Unread=false};var source=await catalog.RemoteFolderAsync(mailbox,"Sent Items","pop3-maildrop",ct).ConfigureAwait(false);await catalog.MapRemoteItemsAsync(mailbox,"Sent Items",source,[new RemoteMailItem(id,null,header,null)],ct).ConfigureAwait(false);snapshots.Remove("Sent Items");return true;},token,false);
 public Task<FolderActionMembership> PrepareFolderActionAsync(string folder,MailMessageAction action,CancellationToken token)=>Run(async ct=>{
  // Folder actions always start from a fresh snapshot, so the membership reflects the current
  // server state.
  var s=await SnapshotCore(folder,true,ct).ConfigureAwait(false);
  string? trash=action is MailMessageAction.Delete or MailMessageAction.EmptyFolder?Target(MailMessageAction.Delete,null):null;
  // Emptying is allowed only on the folder that resolves as trash.
  if(action==MailMessageAction.EmptyFolder&&folder!=trash)throw new ProviderMailboxException("safe_empty_unavailable");
  // MarkRead selects only unread messages, MarkUnread only read ones, and every other action
  // selects all messages.
  var uids=s.Headers.Where(h=>action==MailMessageAction.MarkRead?h.Unread:action==MailMessageAction.MarkUnread?!h.Unread:true).Select(h=>h.Uid).ToArray();
  return new FolderActionMembership(folder,s.Identity.Epoch,s.Next,DateTimeOffset.UtcNow,uids,null,trash);},token,false);
 /// <summary>
 /// The lookup header carries only folder, epoch and uid, with its other fields left blank.
 /// </summary>
 public Task SetFolderReadBatchAsync(FolderActionMembership membership,IReadOnlyList<uint> uids,bool unread,CancellationToken token)=>Run(async ct=>{var checkedIds=ValidateBatch(membership,uids);if(mailbox.IsPop3){await catalog.SetPop3ReadBatchAsync(mailbox,membership,checkedIds,unread,ct).ConfigureAwait(false);}else{var entries=new List<RemoteIdEntry>();foreach(uint id in checkedIds)entries.Add(await catalog.RemoteItemAsync(mailbox,new(membership.Folder,membership.UidValidity,id,"","","","",null,0,unread,false,null,null,null,null,null,true),ct).ConfigureAwait(false));await transport.SetReadBatchAsync(entries,unread,ct).ConfigureAwait(false);}snapshots.Clear();return true;},token,true);
 /// <summary>
 /// For other mailboxes the new uids in trash are unknown, so the uid map is empty with no epoch.
 /// POP3 moves keep identity, so each uid maps to itself.
 /// </summary>
 public Task<FolderMoveResult> MoveFolderBatchToTrashAsync(FolderActionMembership membership,IReadOnlyList<uint> uids,CancellationToken token)=>Run(async ct=>{var target=Target(MailMessageAction.Delete,null);var checkedIds=ValidateBatch(membership,uids);if(!mailbox.IsPop3){var entries=new List<RemoteIdEntry>();foreach(uint id in checkedIds)entries.Add(await catalog.RemoteItemAsync(mailbox,new(membership.Folder,membership.UidValidity,id,"","","","",null,0,false,false,null,null,null,null,null,true),ct).ConfigureAwait(false));await transport.DeleteBatchAsync(entries,folders[target],false,ct).ConfigureAwait(false);snapshots.Clear();return new FolderMoveResult(target,null,new(),null);}await catalog.ChangePop3BatchAsync(mailbox,membership,checkedIds,null,target,false,ct).ConfigureAwait(false);snapshots.Clear();return new FolderMoveResult(target,membership.UidValidity,checkedIds.ToDictionary(id=>id,id=>id),null);},token,true);
 /// <summary>
 /// Both the membership folder and its recorded trash folder must still equal the current trash.
 /// The deletion is passed as permanent.
 /// </summary>
 public Task<FolderMoveResult> EmptyFolderBatchAsync(FolderActionMembership membership,IReadOnlyList<uint> uids,CancellationToken token)=>Run(async ct=>{var trash=Target(MailMessageAction.Delete,null);if(membership.Folder!=trash||membership.TrashFolder!=trash)throw new ProviderMailboxException("safe_empty_unavailable");var checkedIds=ValidateBatch(membership,uids);if(mailbox.IsPop3)await catalog.ChangePop3BatchAsync(mailbox,membership,checkedIds,null,null,true,ct).ConfigureAwait(false);else{var entries=new List<RemoteIdEntry>();foreach(uint id in checkedIds)entries.Add(await catalog.RemoteItemAsync(mailbox,new(trash,membership.UidValidity,id,"","","","",null,0,false,false,null,null,null,null,null,true),ct).ConfigureAwait(false));await transport.DeleteBatchAsync(entries,folders[trash],true,ct).ConfigureAwait(false);}snapshots.Clear();return new FolderMoveResult(trash,null,new(),null);},token,true);
 public Task<FolderUnreadObservation?> ReadFolderUnreadAsync(string folder,CancellationToken token)=>Run(async ct=>{if(!mailbox.IsPop3&&folders.TryGetValue(folder,out var source)&&(await transport.ReadUnreadAsync(source,ct).ConfigureAwait(false)) is { } unread)return new FolderUnreadObservation(folder,unread,DateTimeOffset.UtcNow);
  var headers=await catalog.Pop3FolderHeadersAsync(mailbox,folder,ct).ConfigureAwait(false);return mailbox.IsPop3?new FolderUnreadObservation(folder,headers.Count(h=>h.Unread),DateTimeOffset.UtcNow):null;},token,false);
 public Task<RuleFlagObservation> ReadRuleFlagsAsync(string folder,uint epoch,IReadOnlyList<uint> uids,CancellationToken token)=>Run(async ct=>{
  if(uids.Count<1||uids.Count>500||uids.Distinct().Count()!=uids.Count)throw new ProviderMailboxException("invalid_identity");
  var entries=new List<RemoteIdEntry>();
  // Items the catalog reports as missing are skipped, so the result may cover fewer uids than
  // requested.
  foreach(uint id in uids)try{entries.Add(await catalog.RemoteItemAsync(mailbox,new(folder,epoch,id,"","","","",null,0,false,false,null,null,null,null,null,true),ct).ConfigureAwait(false));}catch(ProviderMailboxException ex) when(ex.Code=="original_missing"){}
  // Server flags are matched back to uids through the entry id.
  RuleMessageFlag[] flags=mailbox.IsPop3?entries.Select(e=>new RuleMessageFlag(e.Uid,e.Header.Unread)).ToArray():(await transport.ReadFlagsAsync(entries,ct).ConfigureAwait(false)).Select(item=>new RuleMessageFlag(entries.Single(e=>e.Id==item.Id).Uid,item.Header.Unread)).ToArray();
  if(!folders.TryGetValue(folder,out var src))throw new ProviderMailboxException("unsupported_folder");var current=await catalog.RemoteFolderAsync(mailbox,folder,mailbox.IsPop3?"pop3-maildrop":src.Id,ct).ConfigureAwait(false);
  // The epoch is compared after the flags are read, so flags read under a changed folder identity
  // are never returned.
  if(current.Epoch!=epoch)throw new ProviderMailboxException("identity_changed");
  return new RuleFlagObservation(folder,epoch,current.NextUid,flags);},token,false);
 /// <summary>
 /// Cancellation while waiting for admission is reported as action_not_started only for mutations.
 /// The disposed check runs after the gate is taken. The unqualified AuthenticationException is
 /// MailKit's, because of the using directive, and maps to authentication_failed. The system one
 /// maps to tls_failed. The gate is released only on the path that acquired it.
 /// </summary>
 private Task<T> Run<T>(Func<CancellationToken,Task<T>> operation,CancellationToken token,bool mutation=false)=>Task.Run<T>(async()=>{using var linked=CancellationTokenSource.CreateLinkedTokenSource(token,lifetime.Token);try{await gate.WaitAsync(linked.Token).ConfigureAwait(false);}catch(OperationCanceledException) when(mutation){throw new ProviderMailboxException("action_not_started","cancelled_before_admission");}try{ObjectDisposedException.ThrowIf(disposed,this);return await operation(linked.Token).ConfigureAwait(false);}catch(AuthenticationException){throw new ProviderMailboxException("authentication_failed");}catch(System.Security.Authentication.AuthenticationException){throw new ProviderMailboxException("tls_failed");}catch(Exception ex) when(ex is IOException or System.Net.Http.HttpRequestException or System.Net.Sockets.SocketException){throw new ProviderMailboxException("connection_failed");}finally{gate.Release();}});
 /// <summary>
 /// Paths must have 1 to 512 characters and contain no control characters.
 /// </summary>
 private static void ValidateFolder(string path){if(path.Length is < 1 or >512||path.Any(char.IsControl))throw new ProviderMailboxException("unsupported_folder");}
 /// <summary>
 /// Accepts up to 2000 unique, nonzero ids below UidNext that appear in the membership. The binary
 /// search relies on membership Uids staying in the ascending snapshot order.
 /// </summary>
 private static uint[] ValidateBatch(FolderActionMembership membership,IReadOnlyList<uint> ids){if(ids.Count>2000||ids.Distinct().Count()!=ids.Count||ids.Any(id=>id==0||id>=membership.UidNext||Array.BinarySearch(membership.Uids,id)<0))throw new ProviderMailboxException("invalid_page");return ids.ToArray();}
 /// <summary>
 /// Cancelling first ends queued waits. Taking the gate then waits for the running operation, so
 /// the transport is disposed once and never while it is in use.
 /// </summary>
 public async ValueTask DisposeAsync(){lifetime.Cancel();await gate.WaitAsync().ConfigureAwait(false);try{if(disposed)return;disposed=true;await transport.DisposeAsync().ConfigureAwait(false);}finally{gate.Release();}}
 /// <summary>
 /// ByUid and Uids are built once at construction. ToDictionary throws if two headers share a uid.
 /// </summary>
 private sealed record Snapshot(RemoteFolderIdentity Identity,DateTimeOffset At,ProviderHeader[] Headers,long Bytes){public Dictionary<uint,ProviderHeader> ByUid{get;}=Headers.ToDictionary(h=>h.Uid);public uint[] Uids{get;}=Headers.Select(h=>h.Uid).ToArray();public uint Next=>Identity.NextUid;}
}
