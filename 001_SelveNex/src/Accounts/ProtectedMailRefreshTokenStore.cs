using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SelveNex.Archives;

namespace SelveNex.Accounts;

/// <summary>
/// Keeps one refresh token per feature in a DPAPI-protected file. The entropy names the feature, so
/// a capture, rules or responder file copied over another feature's file does not decrypt. The lease
/// is an exclusive lock file, so two running copies never rotate the same token.
/// </summary>
internal sealed class ProtectedMailRefreshTokenStore : IMailRefreshTokenStore
{
    private const int MaximumBytes = 16 * 1024;
    private readonly string _path;
    private readonly string _purpose;
    private readonly SemaphoreSlim _gate = new(1, 1);

    internal ProtectedMailRefreshTokenStore(
        string? path = null,
        bool captureChoice = false,
        bool rulesChoice = false,
        bool responderChoice = false)
    {
        if ((captureChoice ? 1 : 0) + (rulesChoice ? 1 : 0) + (responderChoice ? 1 : 0) > 1)
            throw new ArgumentException("Choose one feature permission per store.");
        _purpose = captureChoice ? "capture" : rulesChoice ? "rules" : responderChoice ? "responders" : "account";
        _path = Path.GetFullPath(path ?? DefaultPath);
        if (!Path.IsPathFullyQualified(_path) || _path.StartsWith(@"\\", StringComparison.Ordinal))
            throw new ArgumentException("Use a local sign-in folder.");
    }

    internal static string DefaultPath => Folder("refresh-v1.protected");
    internal static string CaptureDefaultPath => Folder("capture-refresh-v1.protected");
    internal static string RulesDefaultPath => Folder("rules-refresh-v1.protected");
    internal static string RespondersDefaultPath => Folder("responders-refresh-v1.protected");

    private static string Folder(string name) => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SelveNex", "Account", name);

    internal static bool ValidSubject(string? value) => PortableArchiveProtection.ValidSubject(value);

    public ValueTask<IAsyncDisposable> AcquireLeaseAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        try
        {
            var lease = new FileStream(_path + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            return ValueTask.FromResult<IAsyncDisposable>(lease);
        }
        catch (IOException)
        {
            throw new MailSignInException("SelveNex is already using this sign-in in another window.");
        }
    }

    public Task<SavedMailCredential?> ReadAsync(CancellationToken cancellationToken) => RunAsync(async () =>
    {
        if (!File.Exists(_path)) return null;
        RejectLink(_path);
        if (new FileInfo(_path).Length is < 1 or > MaximumBytes) throw new CryptographicException("The saved sign-in is damaged.");
        var encrypted = await File.ReadAllBytesAsync(_path, cancellationToken).ConfigureAwait(false);
        var plain = ProtectedData.Unprotect(encrypted, Entropy(), DataProtectionScope.CurrentUser);
        try
        {
            var saved = JsonSerializer.Deserialize<Saved>(plain);
            if (saved is null || !ValidSubject(saved.subject) || !MailAuthorizationProtocol.IsToken(saved.refresh_token))
                throw new CryptographicException("The saved sign-in is damaged.");
            return new SavedMailCredential(saved.subject, saved.refresh_token);
        }
        finally { CryptographicOperations.ZeroMemory(plain); }
    }, cancellationToken);

    /// <summary>The file is written beside the target and moved over it, so a reader never sees half a file.</summary>
    public Task SaveAsync(SavedMailCredential credential, CancellationToken cancellationToken) => RunAsync(async () =>
    {
        if (!ValidSubject(credential.Subject) || !MailAuthorizationProtocol.IsToken(credential.RefreshToken))
            throw new ArgumentException("The sign-in cannot be saved.");
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        if (File.Exists(_path)) RejectLink(_path);
        var plain = JsonSerializer.SerializeToUtf8Bytes(new Saved(credential.Subject, credential.RefreshToken));
        var staging = _path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            var encrypted = ProtectedData.Protect(plain, Entropy(), DataProtectionScope.CurrentUser);
            await File.WriteAllBytesAsync(staging, encrypted, cancellationToken).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            File.Move(staging, _path, overwrite: true);
            return null;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plain);
            if (File.Exists(staging)) File.Delete(staging);
        }
    }, cancellationToken);

    public Task ClearAsync(CancellationToken cancellationToken) => RunAsync(() =>
    {
        if (File.Exists(_path)) File.Delete(_path);
        return Task.FromResult<SavedMailCredential?>(null);
    }, cancellationToken);

    private async Task<SavedMailCredential?> RunAsync(Func<Task<SavedMailCredential?>> action, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try { return await action().ConfigureAwait(false); }
        finally { _gate.Release(); }
    }

    private byte[] Entropy() => SHA256.HashData(Encoding.UTF8.GetBytes("SelveNex.MailRefresh.v1/" + _purpose));

    private static void RejectLink(string path)
    {
        if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
            throw new IOException("The saved sign-in must not be a link.");
    }

    private sealed record Saved(string subject, string refresh_token);
}
