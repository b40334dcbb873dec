/*
 * Keeps one status token per HTTPS origin and task id as a DPAPI-protected file under a local
 * folder. GetAsync returns each token as a grant whose cancellation token fires when that entry is
 * saved again, cleared, or the store is disposed. Every operation goes through RunAsync, so all
 * file work is serialized by one semaphore. Identity hashes the origin and task id into the file
 * key, and Entropy ties each encrypted file to that key.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SelveNex.Responders;

internal sealed class ProtectedStatusEndpointAccessStore : IStatusEndpointAccess, IDisposable
{
    /// <summary>
    /// _revocations holds one CancellationTokenSource per key handed out by GetAsync. Revoke
    /// cancels and removes it, so the next GetAsync creates a fresh one.
    /// </summary>
    private readonly string _root; private readonly SemaphoreSlim _gate=new(1,1); private readonly System.Collections.Concurrent.ConcurrentDictionary<string,CancellationTokenSource> _revocations=new(StringComparer.Ordinal); private bool _disposed;
    /// <summary>
    /// The root is resolved to a full path before the check, so a relative root passes but a UNC
    /// root is refused.
    /// </summary>
    internal ProtectedStatusEndpointAccessStore(string? root=null){_root=Path.GetFullPath(root??DefaultPath);if(!Path.IsPathFullyQualified(_root)||_root.StartsWith(@"\\",StringComparison.Ordinal))throw new ArgumentException("Use a local status credential folder.");}
    internal static string DefaultPath=>Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"SelveNex","Responders","status-grants-v1");
    /// <summary>
    /// The token is written to a uniquely named .tmp file and then moved over the target. Revoke
    /// runs after the move, so grants still holding the old token are cancelled. The finally block
    /// zeroes both buffers and deletes any staging file left behind.
    /// </summary>
    internal Task SaveAsync(Uri origin,Guid taskId,string token,CancellationToken cancel=default)=>RunAsync(async()=>{var (key,canonical)=Identity(origin,taskId);ValidateToken(token);Directory.CreateDirectory(_root);CheckDirectory();string path=Path.Combine(_root,key+".protected");CheckFile(path);var raw=JsonSerializer.SerializeToUtf8Bytes(new Saved(canonical,taskId,token));byte[]? encrypted=null;string staging=Path.Combine(_root,key+"."+Guid.NewGuid().ToString("N")+".tmp");try{encrypted=ProtectedData.Protect(raw,Entropy(key),DataProtectionScope.CurrentUser);await File.WriteAllBytesAsync(staging,encrypted,cancel).ConfigureAwait(false);cancel.ThrowIfCancellationRequested();File.Move(staging,path,true);Revoke(key);return true;}finally{CryptographicOperations.ZeroMemory(raw);if(encrypted is not null)CryptographicOperations.ZeroMemory(encrypted);if(File.Exists(staging))File.Delete(staging);}},cancel);
    /// <summary>
    /// Revoke runs before the directory and file checks, so existing grants are cancelled even if
    /// those checks throw.
    /// </summary>
    internal Task ClearAsync(Uri origin,Guid taskId,CancellationToken cancel=default)=>RunAsync(()=>{string key=Identity(origin,taskId).Key;Revoke(key);CheckDirectory();string path=Path.Combine(_root,key+".protected");CheckFile(path);if(File.Exists(path))File.Delete(path);return Task.FromResult(true);},cancel);
    /// <summary>
    /// Returns null when no file exists. A file over 24 KiB, an origin or task mismatch, or a
    /// malformed token all throw authorization_required. Every grant for the same key shares one
    /// token until it is revoked.
    /// </summary>
    public async Task<StatusEndpointGrant?> GetAsync(Uri origin,Guid taskId,CancellationToken token)=>await RunAsync(async()=>{var (key,canonical)=Identity(origin,taskId);CheckDirectory();string path=Path.Combine(_root,key+".protected");CheckFile(path);if(!File.Exists(path))return null;if(new FileInfo(path).Length>24*1024)throw new StatusEndpointException("authorization_required");var encryptedRaw=await File.ReadAllBytesAsync(path,token).ConfigureAwait(false);byte[]? plain=null;try{plain=ProtectedData.Unprotect(encryptedRaw,Entropy(key),DataProtectionScope.CurrentUser);var saved=JsonSerializer.Deserialize<Saved>(plain) ?? throw new StatusEndpointException("authorization_required");if(saved.Origin!=canonical||saved.TaskId!=taskId)throw new StatusEndpointException("authorization_required");ValidateToken(saved.Token);return new StatusEndpointGrant(saved.Token,_revocations.GetOrAdd(key,_=>new CancellationTokenSource()).Token);}finally{CryptographicOperations.ZeroMemory(encryptedRaw);if(plain is not null)CryptographicOperations.ZeroMemory(plain);}},token).ConfigureAwait(false);
    /// <summary>
    /// Disposal is checked both before and after waiting on the gate. If Dispose ran during the
    /// action, keys that the action added are revoked and the result is dropped.
    /// </summary>
    private async Task<T> RunAsync<T>(Func<Task<T>> action,CancellationToken token){ObjectDisposedException.ThrowIf(_disposed,this);await _gate.WaitAsync(token).ConfigureAwait(false);try{ObjectDisposedException.ThrowIf(_disposed,this);var result=await Task.Run(action,token).ConfigureAwait(false);if(_disposed){foreach(var key in _revocations.Keys)Revoke(key);throw new ObjectDisposedException(nameof(ProtectedStatusEndpointAccessStore));}return result;}finally{_gate.Release();}}
    private static (string Key,string Origin) Identity(Uri origin,Guid taskId){if(taskId==Guid.Empty||!origin.IsAbsoluteUri||origin.Scheme!=Uri.UriSchemeHttps||origin.UserInfo.Length!=0||origin.Query.Length!=0||origin.Fragment.Length!=0||origin.AbsolutePath!="/") throw new StatusEndpointException("invalid_origin");string canonical=origin.GetLeftPart(UriPartial.Authority).TrimEnd('/');return(Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(canonical+"/"+taskId.ToString("D")))),canonical);}    
    /// <summary>
    /// With entropy per key, a protected file renamed to another key's name fails to unprotect.
    /// </summary>
    private static byte[] Entropy(string key)=>SHA256.HashData(Encoding.UTF8.GetBytes("SelveNex.StatusGrant.v1/"+key));
    private static void ValidateToken(string token){if(token is null||!token.StartsWith("nts1_",StringComparison.Ordinal)||token.Length<20||token.Length>8192||token.Any(char.IsControl)||token.Any(char.IsWhiteSpace))throw new StatusEndpointException("authorization_required");}
    private void CheckDirectory(){if(Directory.Exists(_root)&&File.GetAttributes(_root).HasFlag(FileAttributes.ReparsePoint))throw new StatusEndpointException("authorization_required");}
    private static void CheckFile(string path){if(File.Exists(path)&&File.GetAttributes(path).HasFlag(FileAttributes.ReparsePoint))throw new StatusEndpointException("authorization_required");}
    private void Revoke(string key){if(_revocations.TryRemove(key,out var source)){source.Cancel();source.Dispose();}}    
    public void Dispose(){if(_disposed)return;_disposed=true;foreach(var key in _revocations.Keys)Revoke(key);}
    private sealed record Saved(string Origin,Guid TaskId,string Token);
}
