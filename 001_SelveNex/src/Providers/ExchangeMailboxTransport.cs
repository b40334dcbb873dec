/*
 * Implements a remote mailbox over Exchange Web Services SOAP calls. ConnectAsync builds an
 * authenticated HttpClient and probes the message-folder root; after that, every operation except
 * ReadOriginalAsync goes through Call. Call sends one envelope built by Request under a four-slot
 * semaphore and returns the parsed, status-checked response. ReadFoldersAsync must run before item
 * work, because CurrentId, ReadFlagsAsync, DeleteBatchAsync, ExecuteAsync and AppendSentAsync look
 * folders up in the path-keyed _folders cache that it fills. Header snapshots page through
 * SyncFolderItems sync states, while originals are streamed and decoded with their own size and
 * time limits. Mutations run inside Mutation, which reports a failure as not started or uncertain
 * depending on whether a change request was dispatched.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Collections.Concurrent;
using System.Security;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using System.Globalization;

namespace SelveNex.Providers;

internal sealed class ExchangeMailboxTransport(
   CustomMailConnection settings,
   Func<HttpMessageHandler>? handlers=null):IRemoteMailboxTransport,IAsyncDisposable{
   /// <summary>
   /// XML namespaces for the SOAP envelope (S), the EWS message elements (M) and the EWS type
   /// elements (T). They are used for every element built or searched below and are internal so
   /// other code can match the same names.
   /// </summary>
   internal static readonly XNamespace S=(XNamespace)"http://schemas.xmlsoap.org/soap/envelope/";
   internal static readonly XNamespace M=(XNamespace)"http://schemas.microsoft.com/exchange/services/2006/messages";
   internal static readonly XNamespace T=(XNamespace)"http://schemas.microsoft.com/exchange/services/2006/types";
   private CustomMailConnection _settings=settings;
   private Func<HttpMessageHandler>? _handlers=handlers;
   private HttpClient? _http;
   /// <summary>
   /// Folders from the last ReadFoldersAsync call, keyed by their escaped slash path with ordinal
   /// comparison. Item operations use it to map a header's folder path back to a folder id.
   /// </summary>
   private readonly Dictionary<string,RemoteMailFolder> _folders=new(StringComparer.Ordinal);
   /// <summary>
   /// Caps in-flight EWS requests at four, the same as MaxConnectionsPerServer on the default
   /// handler. Call and ReadOriginalAsync both take a slot for the whole request and response read.
   /// </summary>
   private readonly SemaphoreSlim _requests=new(4,4);
   /// <summary>
   /// Mailbox address placed in every DistinguishedFolderId. It stays empty until ConnectAsync
   /// validates and stores it.
   /// </summary>
   private string _address="";
   public bool IsConnected=>_http!=null;
   public bool SupportsFolderDeletion=>true;
   private static XElement Field(string uri)=>new(T+"FieldURI",
      new XAttribute("FieldURI",uri));
   /// <summary>
   /// Only the exact strings "true" and "1" count as true; null, "True" or anything else is false.
   /// </summary>
   private static bool True(string? value)=>value is "true" or "1";
   private static XElement ItemId(string id,string? changeKey=null)=>new(T+"ItemId",
      new XAttribute("Id",id),
      changeKey==null?null:new XAttribute("ChangeKey",changeKey));
   private static XElement FolderId(string id,string? changeKey=null)=>new(T+"FolderId",
      new XAttribute("Id",id),
      changeKey==null?null:new XAttribute("ChangeKey",changeKey));
   private XElement Distinguished(string id)=>new(T+"DistinguishedFolderId",
      new XAttribute("Id",id),
      new XElement(T+"Mailbox",new XElement(T+"EmailAddress",_address)));
   private static XElement FlagField()=>new(T+"ExtendedFieldURI",
      new XAttribute("PropertyTag","0x1090"),
      new XAttribute("PropertyType","Integer"));
   /// <summary>
   /// Header projection shared by ReadItemsAsync, ReadPreviewAsync and ReadFlagsAsync. ReadItem
   /// reads exactly these properties, plus the extended property from FlagField, so both must
   /// change together.
   /// </summary>
   private static XElement HeaderShape()=>new(M+"ItemShape",
      new XElement(T+"BaseShape","IdOnly"),
      new XElement(T+"AdditionalProperties",
         new[]{
            "item:Subject","item:DateTimeReceived","item:DateTimeSent",
            "item:Size","item:ParentFolderId","message:From","message:ToRecipients",
            "message:CcRecipients","message:IsRead"}.Select(Field),
         FlagField()));
   public async Task ConnectAsync(string address,SecureString password,
      CancellationToken token){
      // The address is validated before any state changes, so a bad address leaves an existing
      // connection untouched.
      WorkMailEndpoint.ValidateAddress(address);
      _address=address;
      using var secret=MailConnectionSecrets.Incoming(password,_settings);
      var user=_settings.Username;
      var domain="";
      if(_settings.ExchangeNtlm){
         var separator=user.IndexOf('\\');
         if(separator>0){
            domain=user[..separator];
            user=user[(separator+1)..];
         }
      }
      var credential=new NetworkCredential(user,secret,domain);
      var server=new Uri(_settings.Server);
      // Credentials are registered only for the configured server URI and the chosen scheme, so
      // they are offered to that origin alone.
      var credentials=new CredentialCache{
         {server,_settings.ExchangeNtlm?"NTLM":"Basic",credential}};
      // An injected handler factory replaces the whole default handler, so none of these settings,
      // including the credentials, apply to it. Auto-redirect is off so that CheckStatus sees 3xx
      // responses and rejects them.
      var primary=_handlers?.Invoke()??new SocketsHttpHandler{
         AllowAutoRedirect=false,UseCookies=false,Credentials=credentials,
         PreAuthenticate=true,MaxConnectionsPerServer=4,ConnectTimeout=
         TimeSpan.FromSeconds(20),AutomaticDecompression=
         DecompressionMethods.GZip|DecompressionMethods.Deflate,SslOptions=new(){
            EnabledSslProtocols=SslProtocols.Tls12|SslProtocols.Tls13,
            CertificateRevocationCheckMode=X509RevocationMode.Online}};
      var http=primary;
      // Any previous client is disposed before being replaced, so reconnecting never leaves two
      // clients alive.
      _http?.Dispose();
      _http=new(http){Timeout=TimeSpan.FromMinutes(2)};
      try{
         // A GetFolder on the message-folder root proves that the credentials and mailbox address
         // work before the connection counts as usable.
         var folder=await Call(new(M+"GetFolder",
            new XElement(M+"FolderShape",new XElement(T+"BaseShape","IdOnly")),
            new XElement(M+"FolderIds",Distinguished("msgfolderroot"))),token).ConfigureAwait(false);
         var rootFound=folder.Descendants(T+"FolderId").Any(e=>
            e.Attribute("Id")!=null);
         if(!rootFound)throw new ProviderMailboxException("identity_unavailable");
      }catch{
         // On any failure, the client is dropped so IsConnected reports false and later calls fail
         // with connect_required instead of using a half-set-up connection.
         _http.Dispose();
         _http=null;
         throw;
      }
   }
   public async Task<IReadOnlyList<RemoteMailFolder>> ReadFoldersAsync(CancellationToken token){
      var folders=await FindFoldersAsync(false,token).ConfigureAwait(false);
      // The cache is cleared only after the folder read succeeds, so a failed refresh keeps the
      // previous cache.
      _folders.Clear();
      foreach(var folder in folders)_folders[folder.Path]=folder;
      return folders;
   }
   /// <summary>
   /// Builds the full folder list with escaped paths and roles. When forDeletion is true, extra
   /// well-known folders get the role "protected" and ChildFolderCount is fetched, which
   /// ResolveFolderForDeletionAsync relies on.
   /// </summary>
   private async Task<RemoteMailFolder[]> FindFoldersAsync(bool forDeletion,
      CancellationToken token){
      var specific=new Dictionary<string,string>(StringComparer.Ordinal);
      // Each well-known folder is looked up by distinguished id to learn its real id, which then
      // maps to a role in specific.
      var calls=new List<(string Id,string Role)>{("msgfolderroot","root"),
         ("inbox","inbox"),("sentitems","sent"),
         ("deleteditems","trash"),("junkemail","junk"),("drafts","drafts")};
      if(forDeletion){
         calls.AddRange(new[]{"outbox","conversationhistory","searchfolders",
            "voicemail","syncissues","conflicts","localfailures","serverfailures",
            "recipientcache","recoverableitemsroot"}.Select(id=>(id,"protected")));
      }
      // A missing well-known folder other than the root is skipped. For the root, and for any
      // other error, the exception filter fails and the exception propagates.
      foreach(var (name,role)in calls)try{
         var folder=await Call(new(M+"GetFolder",
            new XElement(M+"FolderShape",new XElement(T+"BaseShape","IdOnly")),
            new XElement(M+"FolderIds",Distinguished(name))),token).ConfigureAwait(false);
         if(folder.Descendants(T+"FolderId").FirstOrDefault()?.Attribute("Id")
            ?.Value is{}id)specific[id]=role;
      }catch(ProviderMailboxException exception) when(
         exception.Code=="folder_unavailable" && role!="root"){}
      var all=new Dictionary<string,(string DisplayName,string? Parent,
         bool ServerOwned,int? UnreadCount,string? ChangeKey,int? ChildFolderCount)>(StringComparer.Ordinal);
      var fields=new List<string>{"folder:DisplayName","folder:ParentFolderId",
         "folder:FolderClass","folder:UnreadCount"};
      if(forDeletion)fields.Add("folder:ChildFolderCount");
      // FindFolder pages of up to 500 folders, starting at offset 0 and advancing by the count
      // actually returned, until the server reports that the last folder is in range.
      for(var offset=0;;){
         var response=await Call(new(M+"FindFolder",
            new XAttribute("Traversal","Deep"),
            new XElement(M+"FolderShape",
               new XElement(T+"BaseShape","IdOnly"),
               new XElement(T+"AdditionalProperties",fields.Select(Field))),
            new XElement(M+"IndexedPageFolderView",
               new XAttribute("MaxEntriesReturned",500),
               new XAttribute("Offset",offset),
               new XAttribute("BasePoint","Beginning")),
            new XElement(M+"ParentFolderIds",Distinguished("msgfolderroot"))),
            token).ConfigureAwait(false);
         var root=response.Descendants(M+"RootFolder").SingleOrDefault()
            ??throw new ProviderMailboxException("ews_response_invalid");
         var folders=root.Element(T+"Folders")?.Elements().ToArray()??[];
         foreach(var value in folders){
            var idElement=value.Element(T+"FolderId");
            var id=idElement?.Attribute("Id")?.Value
               ??throw new ProviderMailboxException("identity_unavailable");
            // "%" is escaped before "/" so that the "%2F" produced for a slash is not escaped
            // again. For example, "A/B" becomes "A%2FB" and "50%" becomes "50%25", which keeps "/"
            // free to act as the path separator.
            var name=RemoteMailHeaders.Text(value.Element(T+"DisplayName")?.Value)
               .Replace("%","%25").Replace("/","%2F");
            // Folders with empty names are dropped. A repeated id across pages means the folder
            // set shifted during paging, so it throws folder_changed. The inbox is always named
            // "Inbox" whatever its display name is.
            if(name.Length==0||!all.TryAdd(id,(
               specific.GetValueOrDefault(id)=="inbox"?"Inbox":name,
               value.Element(T+"ParentFolderId")?.Attribute("Id")?.Value,
               value.Name==T+"SearchFolder"&&forDeletion?false:
                  value.Element(T+"FolderClass")?.Value.StartsWith(
                     "IPF.Note",StringComparison.OrdinalIgnoreCase)!=false,
               int.TryParse(value.Element(T+"UnreadCount")?.Value,
                  out var unread)&&unread>=0?unread:null,
               idElement?.Attribute("ChangeKey")?.Value,
               int.TryParse(value.Element(T+"ChildFolderCount")?.Value,
                  out var children)&&children>=0?children:null)))
               throw new ProviderMailboxException("folder_changed");
            // More than 5000 folders in total aborts the listing.
            if(all.Count>5000)throw new ProviderMailboxException("folder_limit");
         }
         if(True(root.Attribute("IncludesLastItemInRange")?.Value)){
            // Builds a folder's path by walking up its parents. A repeated id on the walk, or more
            // than 100 levels, counts as a cycle or excessive depth. A parent that is not in the
            // list, such as the root itself, ends the walk, so top-level folders have their bare
            // name as the path.
            string Resolve(string id,HashSet<string>? ancestors=null){
               ancestors??=[];
               if(!ancestors.Add(id)||ancestors.Count>100)
                  throw new ProviderMailboxException("invalid_folders");
               var item=all[id];
               var path=item.Parent is{}parent&&all.ContainsKey(parent)
                  ?Resolve(parent,ancestors)+"/"+item.DisplayName
                  :item.DisplayName;
               if(path.Length>512)throw new ProviderMailboxException("unsupported_folder");
               return path;
            }
            // Each folder's parent path is resolved again separately, and the role comes from the
            // distinguished-id map or is null for ordinary folders.
            var resolved=all.Select(p=>new RemoteMailFolder(
               p.Key,Resolve(p.Key),p.Value.Parent is{}parent&&
                  all.ContainsKey(parent)?Resolve(parent):null,
               p.Value.ServerOwned,p.Value.UnreadCount,
               specific.GetValueOrDefault(p.Key)){
                  ChangeKey=p.Value.ChangeKey,ChildFolderCount=p.Value.ChildFolderCount}).ToArray();
            // Two folders resolving to the same path would make path lookups ambiguous, so the
            // whole listing is rejected.
            if(resolved.Select(f=>f.Path).Distinct(StringComparer.Ordinal).Count()
               !=resolved.Length)throw new ProviderMailboxException("invalid_folders");
            return resolved.ToArray();
         }
         // A page that adds nothing without reaching the end would loop forever, so it is treated
         // as an incomplete listing.
         if(folders.Length==0)throw new ProviderMailboxException("headers_incomplete");
         offset+=folders.Length;
      }
   }
   /// <summary>
   /// Re-reads folders and confirms that the path still names the same folder id before issuing a
   /// target token for DeleteFolderAsync.
   /// </summary>
   public async Task<FolderDeletionTarget> ReviewFolderDeletionAsync(
      RemoteMailFolder folder,CancellationToken token){
      var current=await ResolveFolderForDeletionAsync(folder.Path,token).ConfigureAwait(false);
      if(current.Id!=folder.Id)throw new ProviderMailboxException("folder_changed");
      return DeletionTarget(current);
   }
   public async Task DeleteFolderAsync(FolderDeletionTarget target,
      CancellationToken token){
      // The folder is resolved again and its token must match exactly. A changed id or ChangeKey
      // between review and delete therefore rejects the deletion.
      var current=await ResolveFolderForDeletionAsync(target.Path,token)
         .ConfigureAwait(false);
      if(DeletionTarget(current)!=target)throw new ProviderMailboxException("folder_changed");
      // Cancellation here, before the request is sent, surfaces as a plain
      // OperationCanceledException rather than action_uncertain.
      token.ThrowIfCancellationRequested();
      try{
         var document=await Call(new(M+"DeleteFolder",
            new XAttribute("DeleteType","MoveToDeletedItems"),
            new XElement(M+"FolderIds",FolderId(current.Id,current.ChangeKey))),
            token).ConfigureAwait(false);
         // Exactly one response message with Success and NoError is accepted; anything else means
         // the outcome is unknown.
         var envelope=document.Descendants(M+"DeleteFolderResponseMessage")
            .Take(2).ToArray();
         if(envelope.Length!=1||(string?)envelope[0].Attribute("ResponseClass")
            !="Success"||(string?)envelope[0].Element(M+"ResponseCode")!="NoError")
            throw new ProviderMailboxException("ews_response_invalid");
      }catch(OperationCanceledException){
         // Once DeleteFolder may have reached the server, cancellation and transport or response
         // failures cannot tell whether the folder moved, so they become action_uncertain with the
         // original code as detail.
         throw new ProviderMailboxException("action_uncertain");
      }catch(ProviderMailboxException exception) when(
         exception.Code is "connection_failed" or "ews_response_invalid" or
            "response_limit"){
         throw new ProviderMailboxException("action_uncertain",exception.Code);
      }
   }
   private async Task<RemoteMailFolder> ResolveFolderForDeletionAsync(
      string path,CancellationToken token){
      var folders=await FindFoldersAsync(true,token).ConfigureAwait(false);
      var current=folders.SingleOrDefault(folder=>folder.Path==path)
         ??throw new ProviderMailboxException("folder_changed");
      // Deletion is refused for unopenable folders, for any folder with a role (well-known or
      // protected), when no trash folder exists, and for folders already under trash.
      var trash=folders.SingleOrDefault(folder=>folder.Role=="trash");
      if(!current.CanOpen||current.Role!=null||trash==null||
         current.Path.StartsWith(trash.Path+"/",StringComparison.Ordinal))
         throw new ProviderMailboxException("folder_delete_protected");
      // Both the server's child count and the locally listed children are checked, so either
      // source reporting a subfolder blocks deletion.
      if(current.ChildFolderCount is>0||folders.Any(folder=>
         folder.Parent==current.Path))
         throw new ProviderMailboxException("folder_delete_has_children");
      // A null child count or missing ChangeKey means the deletion-mode fields were not returned.
      // DeleteFolder needs the ChangeKey, so the folder is treated as changed.
      if(current.ChildFolderCount==null||string.IsNullOrEmpty(current.ChangeKey))
         throw new ProviderMailboxException("folder_changed");
      return current;
   }
   /// <summary>
   /// The id length prefix keeps the id and ChangeKey boundary unambiguous. For example, id "ab"
   /// with key "c" gives "2:abc", while id "abc" with no key gives "3:abc".
   /// </summary>
   private static FolderDeletionTarget DeletionTarget(RemoteMailFolder folder)=>new(
      folder.Path,
      $"{folder.Id.Length}:{folder.Id}{folder.ChangeKey}",null,null);
   /// <summary>
   /// Replays SyncFolderItems from an empty state to build the folder's full header set, applying
   /// creates, updates, deletes and read-flag changes in order. It tracks the encoded header bytes
   /// so that the size cap holds as items are replaced or removed.
   /// </summary>
   public async Task<IReadOnlyList<RemoteMailItem>> ReadItemsAsync(
      RemoteMailFolder folder,CancellationToken token){
      var headers=new HashSet<string>(StringComparer.Ordinal);
      var items=new Dictionary<string,RemoteMailItem>(StringComparer.Ordinal);
      var bytes=0L;
      string? state=null;
      // At most 10000 pages of up to 512 changes each are read; running past that throws
      // header_snapshot_limit.
      for(var pages=0;pages<10000;pages++){
         var document=await ReadSyncPageAsync(folder.Id,state,HeaderShape(),
            token).ConfigureAwait(false);
         foreach(var change in document.Descendants(M+"Changes").Elements()){
            var value=change.Elements().FirstOrDefault()??
               throw new ProviderMailboxException("ews_response_invalid");
            // Delete and ReadFlagChange carry ItemId as their first child, while Create and Update
            // wrap it inside the item element, so both shapes are handled.
            var id=(value.Name==T+"ItemId"?value:value.Element(T+"ItemId"))?.Attribute("Id")?.Value
               ?? throw new ProviderMailboxException("identity_unavailable");
            if(change.Name.LocalName=="Delete"){
               if(items.Remove(id,out var removed))
                  bytes-=FolderHeaderSnapshotLimits.EncodedBytes(removed.Header);
            }else if(change.Name.LocalName=="ReadFlagChange"){
               // A read-flag change for an item not yet seen is ignored; only the Unread field of
               // a known header is flipped.
               if(items.TryGetValue(id,out var current))items[id]=current with{
                  Header=current.Header with{Unread=!True(change.Element(T+"IsRead")?.Value)}};
            }else{
               var item=ReadItem(value,folder.Path);
               // The old header's size is subtracted before the new one is added, so an update
               // does not count twice toward the 512 MiB total.
               if(items.TryGetValue(id,out var previous))
                  bytes-=FolderHeaderSnapshotLimits.EncodedBytes(previous.Header);
               items[id]=item;bytes+=FolderHeaderSnapshotLimits.EncodedBytes(item.Header);
               if(items.Count>1000000||bytes>536870912)
                  throw new ProviderMailboxException("header_snapshot_limit");
            }
         }
         // Once complete, items are ordered by received time and then by id, and numbered from 1.
         // For example, three items get InitialUid values 1, 2 and 3, oldest first.
         if(True(document.Descendants(M+"IncludesLastItemInRange").SingleOrDefault()?.Value))
            return items.Values.OrderBy(i=>i.Header.ReceivedAt)
               .ThenBy(i=>i.Id,StringComparer.Ordinal)
               .Select((item,index)=>item with{InitialUid=(uint)(index+1)}).ToArray();
         state=document.Descendants(M+"SyncState").SingleOrDefault()?.Value;
         // A missing, oversized (over 128 Ki characters) or repeated sync state would stall or
         // loop the replay, so the snapshot is declared incomplete.
         if(state==null||state.Length>131072||!headers.Add(state))
            throw new ProviderMailboxException("headers_incomplete");
      }
      throw new ProviderMailboxException("header_snapshot_limit");
   }
   private Task<XDocument> ReadSyncPageAsync(string folderId,string? state,
      XElement shape,CancellationToken token)=>Call(new(M+"SyncFolderItems",shape,
      new XElement(M+"SyncFolderId",FolderId(folderId)),
      state==null?null:new XElement(M+"SyncState",state),
      new XElement(M+"MaxChangesReturned",512),
      new XElement(M+"SyncScope","NormalItems")),token);
   /// <summary>
   /// Builds an id-to-unread map by replaying SyncFolderItems with only IsRead requested. Every
   /// response message, change kind, id and IsRead value is validated, and anything unexpected
   /// rejects the whole snapshot.
   /// </summary>
   public async Task<IReadOnlyDictionary<string,bool>> ReadInboxFlagsAsync(
      RemoteMailFolder folder,CancellationToken token){
      var shape=new XElement(M+"ItemShape",new XElement(T+"BaseShape","IdOnly"),
         new XElement(T+"AdditionalProperties",Field("message:IsRead")));
      var flags=new Dictionary<string,bool>(StringComparer.Ordinal);
      var cursors=new HashSet<string>(StringComparer.Ordinal);
      string? state=null;
      // Counts the total id characters held, capped at 32 Mi, alongside the one-million-entry
      // limit.
      long idCharacters=0;
      for(var page=0;page<10000;page++){
         var document=await ReadSyncPageAsync(folder.Id,state,shape,token)
            .ConfigureAwait(false);
         var response=document.Descendants(M+"SyncFolderItemsResponseMessage")
            .SingleOrDefault();
         var changes=response?.Element(M+"Changes");
         if(changes==null || (string?)response!.Attribute("ResponseClass")
            != "Success" || (string?)response.Element(M+"ResponseCode")
            != "NoError")
            throw new ProviderMailboxException("headers_incomplete");
         foreach(var change in changes.Elements()){
            var operation=change.Name.LocalName;
            // Create and Update wrap a single item element that holds ItemId and IsRead; Delete
            // and ReadFlagChange hold them directly.
            var value=operation is "Create" or "Update"
               ? change.Elements().SingleOrDefault() : change;
            var id=(string?)value?.Element(T+"ItemId")?.Attribute("Id");
            // Ids must be 1 to 4096 characters with no control characters.
            if(id==null||id.Length is 0 or >4096||id.Any(char.IsControl))
               throw new ProviderMailboxException("identity_unavailable");
            if(change.Name==T+"Delete"){
               if(flags.Remove(id))idCharacters-=id.Length;
            } else if(change.Name.Namespace!=T ||
               operation is not("Create" or "Update" or "ReadFlagChange") ||
               (operation=="ReadFlagChange" && !flags.ContainsKey(id))
               || value?.Element(T+"IsRead")?.Value is not(
                  "true" or "1" or "false" or "0"))
               throw new ProviderMailboxException("headers_incomplete");
            else{
               var unread=value!.Element(T+"IsRead")!.Value is "false" or "0";
               // The length is added only for a new id, so an update to an existing id leaves the
               // character count unchanged.
               if(flags.TryAdd(id,unread))idCharacters+=id.Length;
               else flags[id]=unread;
               if(flags.Count>1000000||idCharacters>33554432)
                  throw new ProviderMailboxException("header_snapshot_limit");
            }
         }
         var last=(string?)response.Element(M+"IncludesLastItemInRange");
         if(True(last))return flags;
         state=(string?)response.Element(M+"SyncState");
         // The next state must be non-empty, at most 128 Ki characters and unseen. Seen states are
         // stored as SHA-256 hex digests, so the set holds 64 characters per page instead of the
         // full state.
         if(last is "false" or "0"
            && state is {Length:>0 and <=131072}
            && cursors.Add(Convert.ToHexString(
               SHA256.HashData(Encoding.UTF8.GetBytes(state)))))
            continue;
         throw new ProviderMailboxException("headers_incomplete");
      }
      throw new ProviderMailboxException("header_snapshot_limit");
   }
   /// <summary>
   /// Reads only the 50 newest items, sorted by received time descending, together with the
   /// folder's total count.
   /// </summary>
   public async Task<RemoteMailPreview> ReadPreviewAsync(RemoteMailFolder folder,CancellationToken token){
      var response=await Call(new(M+"FindItem",new XAttribute("Traversal","Shallow"),
         HeaderShape(),
         new XElement(M+"IndexedPageItemView",
            new XAttribute("MaxEntriesReturned",50),
            new XAttribute("Offset",0),
            new XAttribute("BasePoint","Beginning")),
         new XElement(M+"SortOrder",new XElement(T+"FieldOrder",
            new XAttribute("Order","Descending"),Field("item:DateTimeReceived"))),
         new XElement(M+"ParentFolderIds",FolderId(folder.Id))),token).ConfigureAwait(false);
      var root=response.Descendants(M+"RootFolder").SingleOrDefault()
         ??throw new ProviderMailboxException("ews_response_invalid");
      if(!int.TryParse(root.Attribute("TotalItemsInView")?.Value,out var total)||
         total<0||total>1000000)throw new ProviderMailboxException("header_snapshot_limit");
      var items=root.Element(T+"Items")?.Elements().Select(value=>ReadItem(value,folder.Path)).ToArray()??[];
      if(items.Length>50||items.Length>total||(total>0&&items.Length==0))
         throw new ProviderMailboxException("headers_incomplete");
      // UIDs count down from the total, so with a total of 120 the newest item gets 120 and the
      // next 119. This keeps the newest mail highest, as in ReadItemsAsync's ascending numbering.
      return new(items.Select((item,index)=>item with{InitialUid=(uint)(total-index)}).ToArray(),total);
   }
   /// <summary>
   /// Turns an EWS item element into a RemoteMailItem, keeping the ChangeKey that later updates
   /// send with NeverOverwrite.
   /// </summary>
   private static RemoteMailItem ReadItem(XElement item,string folder){
      var id=item.Element(T+"ItemId")?.Attribute("Id")?.Value
         ??throw new ProviderMailboxException("identity_unavailable");
      var change=item.Element(T+"ItemId")?.Attribute("ChangeKey")?.Value;
      var from=item.Element(T+"From")?.Element(T+"Mailbox");
      var address=RemoteMailHeaders.Text(
         from?.Element(T+"EmailAddress")?.Value);
      var displayName=RemoteMailHeaders.Text(from?.Element(T+"Name")?.Value);
      // The item counts as flagged only when the extended property with tag 0x1090 holds the value
      // "2"; ExecuteAsync writes 2 or 0 to the same property.
      var flagged=item.Elements(T+"ExtendedProperty").FirstOrDefault(e=>
         e.Element(T+"ExtendedFieldURI")?.Attribute("PropertyTag")?.Value.Equals("0x1090",
            StringComparison.OrdinalIgnoreCase)==true)
         ?.Element(T+"Value")?.Value=="2";
      // An unparseable or missing size becomes 0 instead of failing the item.
      if(!uint.TryParse(item.Element(T+"Size")?.Value,out var size))size=0;
      var header=new ProviderHeader(folder,0,0,
         displayName.Length==0?address:RemoteMailHeaders.Text(displayName+" <"+address+">"),
         address,RemoteMailHeaders.Text(item.Element(T+"Subject")?.Value),
         Recipients(item.Element(T+"ToRecipients")),DateValue(
            item.Element(T+"DateTimeReceived")),size,
         !True(item.Element(T+"IsRead")?.Value),flagged,
         Cc:Recipients(item.Element(T+"CcRecipients")),
         SentAt:DateValue(item.Element(T+"DateTimeSent")));
      return new(id,change,header);
   }
   /// <summary>
   /// A timestamp without an offset is read as UTC, and every parsed value is converted to UTC; an
   /// unparseable or missing value gives null.
   /// </summary>
   internal static DateTimeOffset? DateValue(XElement? e)=>
      DateTimeOffset.TryParse(e?.Value,CultureInfo.InvariantCulture,DateTimeStyles.AssumeUniversal,out var date)?
         date.ToUniversalTime():null;
   /// <summary>
   /// Mailbox addresses are joined with ", ". A mailbox without an address contributes an empty
   /// entry, and a missing element gives an empty string.
   /// </summary>
   internal static string Recipients(XElement? e)=>RemoteMailHeaders.Text(e==null?"":
      string.Join(", ",e.Elements(T+"Mailbox").Select(m=>m.Element(T+"EmailAddress")?.Value??"")));
   /// <summary>
   /// Streams the item's MIME content straight from the response instead of loading the whole
   /// document. A 10-minute deadline linked to the caller's token covers the entire download.
   /// </summary>
   public async Task<byte[]> ReadOriginalAsync(RemoteIdEntry item,CancellationToken token){
      var http=_http??throw new ProviderMailboxException("connect_required");
      using var deadline=CancellationTokenSource.CreateLinkedTokenSource(token);
      deadline.CancelAfter(TimeSpan.FromMinutes(10));
      using var request=Request(new XElement(M+"GetItem",
         new XElement(M+"ItemShape",new XElement(T+"BaseShape","IdOnly"),
            new XElement(T+"IncludeMimeContent",true)),
         new XElement(M+"ItemIds",ItemId(item.Id))));
      try{
         await _requests.WaitAsync(deadline.Token).ConfigureAwait(false);
         try{
         using var response=await http.SendAsync(request,
            HttpCompletionOption.ResponseHeadersRead,deadline.Token).ConfigureAwait(false);
         CheckStatus(response);
         // A declared length over 96 MiB is rejected before reading; the EwsReadLimit wrapper is
         // given the same figure for the actual stream.
         if(response.Content.Headers.ContentLength>100_663_296)
            throw new ProviderMailboxException("response_limit");
         await using var network=await response.Content.ReadAsStreamAsync(deadline.Token).ConfigureAwait(false);
         await using var limited=new EwsReadLimit(network,100_663_296,
            deadline.Token);
         using var reader=XmlReader.Create(limited,
            new XmlReaderSettings{Async=true,DtdProcessing=DtdProcessing.Prohibit,
               XmlResolver=null,MaxCharactersInDocument=100_663_296});
         // The decoded MIME size is checked separately against
         // WorkMailImapProvider.MaximumOriginal as each chunk is written.
         using var raw=new MemoryStream();
         var buffer=new byte[65_536];
         var success=false;
         var identities=0;
         var contents=0;
         // ReadElementContent calls leave the reader already on the next node, so readNext is
         // cleared to skip one ReadAsync. Without it, the node straight after a ResponseCode or
         // MimeContent element would be skipped.
         var readNext=true;
         try{
            while(!readNext||await reader.ReadAsync().ConfigureAwait(false)){
               readNext=true;
               deadline.Token.ThrowIfCancellationRequested();
               if(reader.NodeType!=XmlNodeType.Element)continue;
               if(reader.NamespaceURI==M.NamespaceName&&
                  reader.LocalName=="ResponseCode"){
                  var code=await reader.ReadElementContentAsStringAsync()
                     .ConfigureAwait(false);
                  readNext=false;
                  if(code!="NoError")throw new ProviderMailboxException(
                     ResponseError(code));
                  success=true;
               }else if(reader.NamespaceURI==T.NamespaceName&&
                  reader.LocalName=="ItemId"){
                  // Exactly one ItemId is allowed, and it must equal the requested id.
                  if(++identities!=1||reader.GetAttribute("Id")!=item.Id)
                     throw new ProviderMailboxException("original_mismatch");
               }else if(reader.NamespaceURI==T.NamespaceName&&
                  reader.LocalName=="MimeContent"){
                  if(++contents!=1)throw new ProviderMailboxException("original_mismatch");
                  int read;
                  while((read=await reader.ReadElementContentAsBase64Async(
                     buffer,0,buffer.Length).ConfigureAwait(false))>0){
                     if(raw.Length+read>WorkMailImapProvider.MaximumOriginal)
                        throw new ProviderMailboxException("unsupported_size");
                     await raw.WriteAsync(buffer.AsMemory(0,read),deadline.Token)
                        .ConfigureAwait(false);
                  }
                  readNext=false;
               }else if(reader.NamespaceURI==S.NamespaceName&&
                  reader.LocalName=="Fault"){
                  throw new ProviderMailboxException("ews_response_invalid");
               }
            }
            // Success needs an HTTP success status, a NoError code, one matching id and non-empty
            // MIME content. The HTTP status is checked only after parsing, so EWS codes in error
            // bodies map to their specific errors first.
            if(!response.IsSuccessStatusCode||!success||identities!=1||
               contents!=1||raw.Length==0)
               throw new ProviderMailboxException("source_unavailable");
            return raw.ToArray();
         }catch(XmlException){
            throw new ProviderMailboxException("ews_response_invalid");
         }finally{
            // The read buffer and the in-memory copy of the response are wiped whether the read
            // succeeds or fails.
            CryptographicOperations.ZeroMemory(buffer);
            if(raw.TryGetBuffer(out var rawBytes))
               CryptographicOperations.ZeroMemory(rawBytes.AsSpan());
         }
         }finally{_requests.Release();}
      }catch(HttpRequestException){
         throw new ProviderMailboxException("connection_failed");
      }
   }
   /// <summary>
   /// Fetches the item's current ItemId, including its latest ChangeKey, and confirms that the item
   /// still sits in the folder cached under its header's path. It returns a detached copy of the
   /// ItemId element for use in a new request.
   /// </summary>
   private async Task<XElement> CurrentId(RemoteIdEntry item,CancellationToken token){
      var document=await Call(new(M+"GetItem",
         new XElement(M+"ItemShape",new XElement(T+"BaseShape","IdOnly"),
            new XElement(T+"AdditionalProperties",Field("item:ParentFolderId"))),
         new XElement(M+"ItemIds",ItemId(item.Id))),token).ConfigureAwait(false);
      var result=document.Descendants(M+"Items").Elements().SingleOrDefault()
         ??throw new ProviderMailboxException("original_missing");
      if(!_folders.TryGetValue(item.Header.Folder,out var folder)||
         result.Element(T+"ParentFolderId")?.Attribute("Id")?.Value!=folder.Id)
         throw new ProviderMailboxException("identity_changed");
      return new XElement(result.Element(T+"ItemId")
         ??throw new ProviderMailboxException("identity_unavailable"));
   }
   public async Task<IReadOnlyList<RemoteMailItem>> ReadFlagsAsync(
      IReadOnlyList<RemoteIdEntry> items,CancellationToken token){
      var result=new List<RemoteMailItem>();
      // Items are queried 100 at a time. Ids within a batch must be distinct, because ToDictionary
      // throws on a duplicate.
      foreach(var batch in items.Chunk(100)){
         // With allowMissing, ErrorItemNotFound does not fail the call, so deleted items are
         // simply absent from the result.
         var document=await Call(new(M+"GetItem",HeaderShape(),
            new XElement(M+"ItemIds",batch.Select(i=>ItemId(i.Id)))),token,
            allowMissing:true)
            .ConfigureAwait(false);
         var pending=batch.ToDictionary(i=>i.Id,StringComparer.Ordinal);
         foreach(var element in document.Descendants(M+"Items").Elements()){
            var id=element.Element(T+"ItemId")?.Attribute("Id")?.Value;
            // An id the batch did not ask for, or an id returned twice, means the response cannot
            // be trusted.
            if(id==null||!pending.Remove(id,out var original))
               throw new ProviderMailboxException("headers_incomplete");
            // Items that moved out of the folder cached under their header path are left out
            // instead of being treated as errors.
            if(!_folders.TryGetValue(original.Header.Folder,out var folder)||
               element.Element(T+"ParentFolderId")?.Attribute("Id")?.Value!=folder.Id)
               continue;
            result.Add(ReadItem(element,original.Header.Folder));
         }
      }
      return result;
   }
   /// <summary>
   /// Sets the read state for many items. Each batch is re-read first, so updates use fresh
   /// ChangeKeys and skip items that vanished or moved.
   /// </summary>
   public async Task SetReadBatchAsync(IReadOnlyList<RemoteIdEntry> items,
      bool unread,CancellationToken token)=>
         await Mutation(async dispatched=>{
         foreach(var batch in items.Chunk(100)){
            var current=await ReadFlagsAsync(batch,token).ConfigureAwait(false);
            if(current.Count==0)continue;
            var updates=current.Select(i=>new XElement(T+"ItemChange",
               ItemId(i.Id,i.ChangeKey),
               new XElement(T+"Updates",new XElement(T+"SetItemField",
                  Field("message:IsRead"),new XElement(T+"Message",
                     new XElement(T+"IsRead",!unread))))));
            // The flag is raised before every UpdateItem. Once any batch has been sent, a later
            // failure is reported as uncertain, even if the failing batch was never sent.
            dispatched();
            // NeverOverwrite makes the server reject an item changed after the ChangeKey was read,
            // instead of overwriting it.
            await Call(new(M+"UpdateItem",
               new XAttribute("ConflictResolution","NeverOverwrite"),
               new XAttribute("MessageDisposition","SaveOnly"),
               new XElement(M+"ItemChanges",updates)),token).ConfigureAwait(false);
         }
         return true;
      }).ConfigureAwait(false);
   public async Task<int?> ReadUnreadAsync(RemoteMailFolder folder,
      CancellationToken token){
      var response=await Call(new(M+"GetFolder",
         new XElement(M+"FolderShape",new XElement(T+"BaseShape","IdOnly"),
            new XElement(T+"AdditionalProperties",Field("folder:UnreadCount"))),
         new XElement(M+"FolderIds",FolderId(folder.Id))),token).ConfigureAwait(false);
      // Returns null when the count is missing, unparseable or negative.
      return int.TryParse(response.Descendants(T+"UnreadCount").SingleOrDefault()?.Value,
         out var value) && value>=0 ? value : null;
   }
   public async Task DeleteBatchAsync(IReadOnlyList<RemoteIdEntry> items,
      RemoteMailFolder trash,
      bool permanent,CancellationToken token){
      await Mutation(async dispatched=>{
        // The trash folder must have the trash role both as passed in and in the current cache. A
        // permanent delete is allowed only when every item's header folder is that trash path.
        // These checks run before dispatch, so failing them reports action_not_started.
        if(trash.Role != "trash" ||
           !_folders.Values.Any(folder=>folder.Id==trash.Id && folder.Role=="trash") ||
           permanent &&
           items.Any(i=>i.Header.Folder!=trash.Path))
           throw new ProviderMailboxException("safe_empty_unavailable");
        foreach(var batch in items.Chunk(100)){
            var current=await ReadFlagsAsync(batch,token).ConfigureAwait(false);
            if(current.Count==0)continue;
            dispatched();
            // HardDelete removes items outright, while MoveToDeletedItems only moves them to the
            // deleted-items folder; ChangeKeys from the fresh read reject items changed meanwhile.
            await Call(new(M+"DeleteItem",new XAttribute("DeleteType",
               permanent?"HardDelete":"MoveToDeletedItems"),
               new XElement(M+"ItemIds",current.Select(i=>ItemId(i.Id,i.ChangeKey)))),
               token).ConfigureAwait(false);
         }
         return true;
      }).ConfigureAwait(false);
   }
   /// <summary>
   /// Applies one action to one item after CurrentId confirms its identity and location. Read and
   /// flag changes and the single-item empty action return null; a move returns the item under its
   /// new id.
   /// </summary>
   public Task<RemoteMailItem> ExecuteAsync(RemoteIdEntry item,MailMessageAction action,
      RemoteMailFolder? destination,CancellationToken token)=>
      Mutation(async dispatched=>{
      var id=await CurrentId(item,token).ConfigureAwait(false);
      if(action is MailMessageAction.MarkRead or MailMessageAction.MarkUnread
         or MailMessageAction.Flag or MailMessageAction.Unflag){
         var readAction=action is MailMessageAction.MarkRead
            or MailMessageAction.MarkUnread;
         var field=readAction?Field("message:IsRead"):FlagField();
         // Read actions write IsRead, and flag actions write the extended property as 2 for
         // flagged or 0 for not flagged, matching how ReadItem reads it back.
         var message=readAction
            ?new XElement(T+"IsRead",action==MailMessageAction.MarkRead)
            :new XElement(T+"ExtendedProperty",FlagField(),new XElement(T+"Value",
               action==MailMessageAction.Flag?2:0));
         dispatched();
         await Call(new(M+"UpdateItem",new XAttribute("ConflictResolution",
            "NeverOverwrite"),new XAttribute("MessageDisposition","SaveOnly"),
            new XElement(M+"ItemChanges",new XElement(T+"ItemChange",id,
            new XElement(T+"Updates",new XElement(T+"SetItemField",field,
            new XElement(T+"Message",message)))))),token)
            .ConfigureAwait(false);
         return null;
      }
      if(action==MailMessageAction.EmptyFolder){
         // This action hard-deletes only this single item, and only when the item's cached folder
         // has the trash role.
         if(!_folders.TryGetValue(item.Header.Folder,out var target)||target.Role!="trash")
            throw new ProviderMailboxException("safe_empty_unavailable");
         dispatched();
         await Call(new(M+"DeleteItem",
            new XAttribute("DeleteType","HardDelete"),
            new XElement(M+"ItemIds",id)),token).ConfigureAwait(false);
         return null;
      }
      // The destination must exist in the folder cache by path, so a folder unseen since the last
      // ReadFoldersAsync is refused.
      if(destination==null||!_folders.ContainsKey(destination.Path))
         throw new ProviderMailboxException("unsupported_folder");
      dispatched();
      // Moving gives the item a new id. A reply without exactly one ItemId leaves the outcome
      // unknown after dispatch, so it throws action_uncertain.
      var moved=(await Call(new(M+"MoveItem",
         new XElement(M+"ToFolderId",FolderId(destination.Id)),
         new XElement(M+"ItemIds",id)),token).ConfigureAwait(false))
         .Descendants(T+"ItemId").SingleOrDefault()
         ??throw new ProviderMailboxException("action_uncertain");
      return new RemoteMailItem(
         moved.Attribute("Id")?.Value??throw new ProviderMailboxException("action_uncertain"),
         moved.Attribute("ChangeKey")?.Value,item.Header with{Folder=destination.Path});
   });
   /// <summary>
   /// Runs a mutation and rewrites any failure. Before the callback marks the request as
   /// dispatched, the failure is action_not_started; after it, the failure is action_uncertain.
   /// Provider errors keep their detail code, while other exceptions get operation_cancelled or
   /// connection_failed as detail.
   /// </summary>
   private static async Task<TResult> Mutation<TResult>(
      Func<Action,Task<TResult>> action){
      var dispatched=false;
      try{
         return await action(()=>dispatched=true).ConfigureAwait(false);
      }catch(ProviderMailboxException exception){
         throw new ProviderMailboxException(dispatched?"action_uncertain" :
            "action_not_started",exception.DetailCode);
      }catch(Exception exception){
         throw new ProviderMailboxException(dispatched?"action_uncertain" :
            "action_not_started",exception is OperationCanceledException ? "operation_cancelled" :
            "connection_failed");
      }
   }
   public async Task AppendSentAsync(byte[] mime,CancellationToken token){
      // Requires the sent folder in the cache; SingleOrDefault also throws if more than one cached
      // folder has the sent role.
      var folder=_folders.Values.SingleOrDefault(f=>f.Role=="sent")
         ??throw new ProviderMailboxException("destination_unavailable");
      // The raw MIME is sent base64-encoded as a new message in the sent folder and marked as
      // read.
      await Call(new(M+"CreateItem",new XAttribute("MessageDisposition","SaveOnly"),
         new XElement(M+"SavedItemFolderId",FolderId(folder.Id)),
         new XElement(M+"Items",new XElement(T+"Message",
            new XElement(T+"MimeContent",new XAttribute("CharacterSet","UTF-8"),
               Convert.ToBase64String(mime)),
            new XElement(T+"IsRead",true)))),token).ConfigureAwait(false);
   }
   /// <summary>
   /// Sends one SOAP request and returns the parsed reply. The reply is buffered up to maximum
   /// bytes, 8 MiB by default; every ResponseCode must be NoError, except ErrorItemNotFound when
   /// allowMissing is set, and at least one code with no SOAP fault is required.
   /// </summary>
   private async Task<XDocument> Call(XElement body,CancellationToken token,
      int maximum=8_388_608,
      bool allowMissing=false){
      var http=_http??throw new ProviderMailboxException("connect_required");
      try{
         // The semaphore is taken before the request is built, so at most four requests hold
         // connections at once. It is released in the inner finally.
         await _requests.WaitAsync(token).ConfigureAwait(false);
         try{
         using var request=Request(body);
         using var response=await http.SendAsync(request,
            HttpCompletionOption.ResponseHeadersRead,token).ConfigureAwait(false);
         CheckStatus(response);
         // A declared length over the limit fails before reading, and the running total check
         // below also covers responses with no declared length.
         if(response.Content.Headers.ContentLength is{} length && length>maximum)
            throw new ProviderMailboxException("response_limit");
         await using var stream=await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false);
         using var bytes=new MemoryStream();
         var buffer=new byte[65_536];
         try{
            int read;
            while((read=await stream.ReadAsync(buffer,token).ConfigureAwait(false))>0){
               if(bytes.Length+read>maximum)throw new ProviderMailboxException("response_limit");
               await bytes.WriteAsync(buffer.AsMemory(0,read),token).ConfigureAwait(false);
            }
            bytes.Position=0;
            using var reader=XmlReader.Create(bytes,new XmlReaderSettings{
               DtdProcessing=DtdProcessing.Prohibit,XmlResolver=null,
               MaxCharactersInDocument=maximum});
            // DTDs are prohibited and no resolver is used, so the parser never fetches external
            // content.
            var document=XDocument.Load(reader);
            var codes=document.Descendants(M+"ResponseCode").Select(e=>e.Value).ToArray();
            // The first failing code is mapped through ResponseError and thrown; this happens
            // before the HTTP status check, so an EWS error returned with a 500 status keeps its
            // specific mapping.
            foreach(var code in codes.Where(code=>code!="NoError"&&
               (!allowMissing||code!="ErrorItemNotFound")))
               throw new ProviderMailboxException(ResponseError(code));
            if(!response.IsSuccessStatusCode||codes.Length==0||
               document.Descendants(S+"Fault").Any())
               throw new ProviderMailboxException("ews_response_invalid");
            return document;
         }catch(XmlException){
            throw new ProviderMailboxException("ews_response_invalid");
         }finally{
            // Both buffers are zeroed after use, because responses can hold message content.
            CryptographicOperations.ZeroMemory(buffer);
            if(bytes.TryGetBuffer(out var rawBytes))
               CryptographicOperations.ZeroMemory(rawBytes.AsSpan());
         }
         }finally{_requests.Release();}
      }catch(HttpRequestException){
         // Transport failures become connection_failed; cancellation passes through unchanged.
         throw new ProviderMailboxException("connection_failed");
      }
   }
   private HttpRequestMessage Request(XElement body){
      // Every request uses the s, t and m prefixes and declares Exchange2010_SP2 as the requested
      // server version.
      var document=new XDocument(new XElement(S+"Envelope",
         new XAttribute(XNamespace.Xmlns+"s",S),
         new XAttribute(XNamespace.Xmlns+"t",T),
         new XAttribute(XNamespace.Xmlns+"m",M),
         new XElement(S+"Header",new XElement(T+"RequestServerVersion",
            new XAttribute("Version","Exchange2010_SP2"))),
         new XElement(S+"Body",body)));
      var message=new HttpRequestMessage(HttpMethod.Post,
         _settings.Server){Content=new StringContent(document.ToString(SaveOptions.DisableFormatting),
         Encoding.UTF8,"text/xml")};
      // SOAPAction is the quoted messages namespace followed by "/" and the body's operation name,
      // for example ending in "/GetItem".
      message.Headers.TryAddWithoutValidation("SOAPAction",
         "\""+M.NamespaceName+"/"+body.Name.LocalName+"\"");
      message.Headers.UserAgent.ParseAdd("SelveNex/1.0");
      return message;
   }
   private static void CheckStatus(HttpResponseMessage response){
      // 401 and 403 map to authentication_failed; other error statuses pass through so that Call
      // can read the EWS codes in the body.
      if(response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
         throw new ProviderMailboxException("authentication_failed");
      // Any 3xx response is refused, because following a redirect would send credentials and mail
      // to another location.
      if((int)response.StatusCode is >=300 and <400)
         throw new ProviderMailboxException("server_redirect_blocked");
   }
   /// <summary>
   /// Maps known EWS error codes to provider error codes; any unlisted code becomes
   /// ews_operation_failed.
   /// </summary>
   private static string ResponseError(string code)=>code switch{
      "ErrorItemNotFound"=>"original_missing",
      "ErrorFolderNotFound"=>"folder_unavailable",
      "ErrorInvalidSyncStateData"=>"folder_changed",
      "ErrorIrresolvableConflict" or "ErrorInvalidChangeKey" or
         "ErrorChangeKeyRequired"=>"identity_changed",
      "ErrorAccessDenied"=>"read_flag_unavailable",
      "ErrorServerBusy" or "ErrorExceededConnectionCount"=>
         "server_busy",
      _=>"ews_operation_failed"};
   /// <summary>
   /// Disposing drops the client, so IsConnected turns false and later calls fail with
   /// connect_required.
   /// </summary>
   public ValueTask DisposeAsync(){ _http?.Dispose();_http=null;return ValueTask.CompletedTask;}
}
