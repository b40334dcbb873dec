/*
 * Keeps responder state in one protected JSON file, guarded by an exclusive ".lock" file, and
 * serialises all access through one semaphore. OpenAsync checks the path, takes the lease, and
 * decrypts and validates the envelope. It then repairs interrupted jobs and, if the stored device
 * identity differs, pauses automation and rewrites the file. ReadAsync and UpdateAsync give
 * callers a deep copy from Clone, so the cached _state changes only after Write has replaced the
 * file.
 */
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using SelveNex.LocalStore;

namespace SelveNex.Responders;

internal sealed class ResponderStore : IAsyncDisposable {
  /// <summary>
  /// Reads reject files larger than this. Write rejects plaintext above this minus 4096, which is
  /// 33,550,336 bytes.
  /// </summary>
  private const int MaximumBytes = 32 * 1024 * 1024;
  /// <summary>
  /// Passed to both Protect and Unprotect, so writing and reading use the same value.
  /// </summary>
  private const string Context = "SelveNex.Responders.v1";
  private readonly string _path;
  private readonly ILocalMailProtection _protection;
  /// <summary>
  /// The lock file is opened with FileShare.None and held until DisposeAsync, so a second OpenAsync
  /// on the same path fails while this store is open.
  /// </summary>
  private readonly FileStream _lease;
  private readonly SemaphoreSlim _gate=new(1,1);
  /// <summary>
  /// Written into every envelope and compared with the stored one on open to decide whether the
  /// state was moved.
  /// </summary>
  private readonly string _deviceIdentity;
  private ResponderSnapshot _state;
  private bool _disposed;
  private ResponderStore(string path,ILocalMailProtection protection,FileStream lease,ResponderSnapshot state,string deviceIdentity){
    _path=path;_protection=protection;_lease=lease;_state=state;_deviceIdentity=deviceIdentity;
  }
  internal static Task<ResponderStore> OpenAsync(string path,ILocalMailProtection? protection,CancellationToken token,string? deviceIdentity=null)=>Task.Run(()=>{
    token.ThrowIfCancellationRequested();
    // Relative paths and paths beginning with two backslashes are refused before normalisation.
    if(!Path.IsPathFullyQualified(path)||path.StartsWith(@"\\",StringComparison.Ordinal))throw new ArgumentException("Choose a local absolute responder state path.");
    path=Path.GetFullPath(path);
    string directory=Path.GetDirectoryName(path)!;Directory.CreateDirectory(directory);
    // Walks from the state directory up to the root, and any reparse-point ancestor aborts the
    // open.
    for(var walk=new DirectoryInfo(directory);walk is not null;walk=walk.Parent)if(walk.Attributes.HasFlag(FileAttributes.ReparsePoint))throw new IOException("Responder state cannot use redirected directories.");
    foreach(string file in new[]{path,path+".lock"})if(File.Exists(file)&&File.GetAttributes(file).HasFlag(FileAttributes.ReparsePoint))throw new IOException("Responder state cannot use redirected files.");
    // The lease is taken before the state is read, and the catch below disposes it if any later
    // step throws.
    var lease=new FileStream(path+".lock",FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);
    ILocalMailProtection guard=protection??new WindowsLocalMailProtection();
    deviceIdentity??=Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Environment.MachineName+"/"+WindowsIdentity.GetCurrent().User?.Value)));
    try{
      var state=new ResponderSnapshot(0,[],[],[],[],[],null);
      bool moved=false;
      if(File.Exists(path)){
        // A zero-length file is an error, not a fresh store. Only a missing file starts from the
        // empty snapshot above.
        long length=new FileInfo(path).Length;if(length is<1or>MaximumBytes)throw new IOException("Responder state has an unsupported size.");
        byte[] encrypted=File.ReadAllBytes(path),bytes=guard.Unprotect(encrypted,Context);
        // moved is true whenever the stored identity differs from this device's identity.
        try{var envelope=JsonSerializer.Deserialize<Envelope>(bytes)??throw new IOException("Responder state is missing.");if(envelope.Version!=1)throw new IOException("Responder state version is unsupported.");state=envelope.State;Validate(state);moved=envelope.DeviceIdentity!=deviceIdentity;}
        finally{CryptographicOperations.ZeroMemory(bytes);}
      }
      var store=new ResponderStore(path,guard,lease,state,deviceIdentity);
      // Recovery order matters: a Sending job always becomes Uncertain, even after a move, because
      // a message may already have left. On a moved store, Ready, Generating and NeedsAttention
      // jobs are cancelled before the Generating rule can turn them into NeedsAttention.
      var jobs=state.Jobs.Select(job=>job.State switch{
        ResponderJobState.Sending=>job with{State=ResponderJobState.Uncertain,Issue="The app stopped during sending. Check sent mail before resolving this attempt."},
        _ when moved&&job.State is ResponderJobState.Ready or ResponderJobState.Generating or ResponderJobState.NeedsAttention=>job with{State=ResponderJobState.Cancelled,Issue="Copied automation requires activation on this PC."},
        ResponderJobState.Generating=>job with{State=ResponderJobState.NeedsAttention,Issue="Generation was interrupted. Cancel this attempt and generate again."},
        _=>job
      }).ToArray();
      // The file is rewritten only when moved or when a job changed state, which SequenceEqual
      // checks with record equality. The rewrite raises Revision by one and stamps the current
      // identity, so the next open is not moved. On a move, Active conversations become Paused and
      // enabled activation rules are disabled, each bumping its own Revision. A null rule list is
      // treated as empty.
      if(moved||!jobs.AsSpan().SequenceEqual(state.Jobs))store.Write(state with{Revision=state.Revision+1,Jobs=jobs,Conversations=moved
        ?state.Conversations.Select(c=>c.State==ResponderConversationState.Active?c with{State=ResponderConversationState.Paused,Revision=c.Revision+1,Issue="Activate this conversation on this PC before automation resumes."}:c).ToArray()
        :state.Conversations,ActivationRules=
          moved?(state.ActivationRules??[]).Select(r=>r.Enabled?r with{Enabled=false,Revision=r.Revision+1}:r).ToArray():state.ActivationRules},token);
      return store;
    }catch{lease.Dispose();throw;}
  },token);
  internal async Task<T> ReadAsync<T>(Func<ResponderSnapshot,T> read,CancellationToken token){
    await _gate.WaitAsync(token).ConfigureAwait(false);
    // The read delegate runs on the thread pool while the gate is held, so updates wait until it
    // returns.
    try{ObjectDisposedException.ThrowIf(_disposed,this);return await Task.Run(()=>read(Clone(_state)),token).ConfigureAwait(false);}finally{_gate.Release();}
  }
  internal async Task<(T Value,bool Changed)> UpdateAsync<T>(Func<ResponderSnapshot,(ResponderSnapshot State,T Value)> update,CancellationToken token){
    await _gate.WaitAsync(token).ConfigureAwait(false);
    try{ObjectDisposedException.ThrowIf(_disposed,this);return await Task.Run(()=>{
      token.ThrowIfCancellationRequested();
      var current=Clone(_state);
      var (next,value)=update(current);
      // To signal no change, update must return the exact instance it received. A new but equal
      // snapshot still writes and bumps Revision.
      if(ReferenceEquals(next,current))return (value,false);
      // Revision comes from the cached state, not from the delegate, so a stored 7 becomes 8.
      // checked throws instead of wrapping.
      next=next with{Revision=checked(_state.Revision+1)};
      Write(next,token);
      return (value,true);
    },token).ConfigureAwait(false);}finally{_gate.Release();}
  }
  /// <summary>
  /// Round-trips through JSON to get a deep copy, then zeroes the intermediate buffer.
  /// </summary>
  private static ResponderSnapshot Clone(ResponderSnapshot state){
    byte[] bytes=JsonSerializer.SerializeToUtf8Bytes(state);
    try{return JsonSerializer.Deserialize<ResponderSnapshot>(bytes)!;}finally{CryptographicOperations.ZeroMemory(bytes);}
  }
  private void Write(ResponderSnapshot state,CancellationToken token){
    Validate(state);
    byte[] plain=JsonSerializer.SerializeToUtf8Bytes(new Envelope(1,_deviceIdentity,state)),protectedBytes;
    // At this point nothing has been written yet, so the limit error leaves both the file and
    // _state untouched.
    try{if(plain.Length>MaximumBytes-4096)throw new IOException("Responder storage limit reached. Existing state is preserved.");protectedBytes=_protection.Protect(plain,Context);}finally{CryptographicOperations.ZeroMemory(plain);}
    // The temporary file is named randomly beside the target, so the replacing move stays in the
    // same directory.
    string temporary=_path+"."+Guid.NewGuid().ToString("N")+".tmp";
    try{
      using(var output=new FileStream(temporary,FileMode.CreateNew,FileAccess.Write,FileShare.None,64*1024,FileOptions.WriteThrough)){output.Write(protectedBytes);output.Flush(true);}
      // Cancellation is checked after the data is flushed but before the replace, so a cancelled
      // update keeps the old file. _state changes only after Move succeeds.
      token.ThrowIfCancellationRequested();File.Move(temporary,_path,true);_state=Clone(state);
    }finally{if(File.Exists(temporary))File.Delete(temporary);}
  }
  /// <summary>
  /// Profiles, Responders, Conversations and Jobs must be non-null, within their count limits, free
  /// of null entries and unique by Id. Activity is checked only for null and count, and
  /// ActivationRules is not checked.
  /// </summary>
  private static void Validate(ResponderSnapshot state){
    if(state is null||state.Revision<0||state.Profiles is null||state.Responders is null||state.Conversations is null||state.Jobs is null||state.Activity is null||state.Profiles.Length>100||state.Responders.Length>200||state.Conversations.Length>1000||state.Jobs.Length>10000||state.Activity.Length>2000||state.Profiles.Any(x=>x is null)||state.Responders.Any(x=>x is null)||state.Conversations.Any(x=>x is null)||state.Jobs.Any(x=>x is null)||
      state.Profiles.Select(x=>x.Id).Distinct().Count()!=state.Profiles.Length||state.Responders.Select(x=>x.Id).Distinct().Count()!=state.Responders.Length||state.Conversations.Select(x=>x.Id).Distinct().Count()!=state.Conversations.Length||state.Jobs.Select(x=>x.Id).Distinct().Count()!=state.Jobs.Length)throw new IOException("Responder state is invalid. It has not been reset.");
  }
  /// <summary>
  /// Releases the lock file. Later reads and updates throw ObjectDisposedException, and repeated
  /// calls return early.
  /// </summary>
  public async ValueTask DisposeAsync(){
    await _gate.WaitAsync().ConfigureAwait(false);
    try{if(_disposed)return;_disposed=true;_lease.Dispose();}finally{_gate.Release();}
  }
  private sealed record Envelope(int Version,string DeviceIdentity,ResponderSnapshot State);
}
