/*
 * Manages one local mail archive folder per process, from creating or opening it to unlocking it
 * and handing out its protection object. Every public operation except ExportRecoveryKey runs
 * through RunAsync, which lets only one operation run at a time, marks State busy, and turns
 * failures into a status message. An archive folder holds a manifest with a sealed check value,
 * and the archive key is proven by decrypting that value. The key reaches the service from the
 * account backend, from a device-protected key file in a separate per-computer folder, or from a
 * typed recovery key. Once verified, the key is saved on the device and published as ready.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using SelveNex.LocalStore;

namespace SelveNex.Archives;

internal sealed class PortableArchiveService : IAsyncDisposable
{
    /// <summary>
    /// File name of the archive manifest inside the archive folder. CreateAsync refuses a folder
    /// that already has it, and OpenCoreAsync requires it.
    /// </summary>
    internal const string ManifestName = "selvenex-archive.json";
    /// <summary>
    /// Marker written into an empty folder before the backend is asked to create a key. It keeps
    /// the request id, so an interrupted create can be resumed in the same folder with the same id.
    /// </summary>
    internal const string PendingName = ".selvenex-create.json";
    private const string Format = "SelveNex.PortableArchive.v1";
    private const string CheckContext = "archive-format-check";
    /// <summary>
    /// Known plaintext sealed into the manifest's key_check. Decrypting key_check back to these
    /// bytes is how every candidate key is accepted.
    /// </summary>
    private static readonly byte[] Check = "SelveNex.PortableArchive.key-check.v1"u8.ToArray();
    /// <summary>
    /// Property names are matched case-sensitively, so the lowercase record members must match the
    /// JSON keys exactly.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = false };
    private readonly IArchiveKeyRecovery _backend;
    private readonly Func<CancellationToken, Task<ArchiveKeyAccess>> _access;
    private readonly string _deviceRoot;
    private readonly ILocalMailProtection _deviceProtection;
    /// <summary>
    /// Allows one operation at a time. RunAsync takes it without waiting, so a second call fails
    /// instead of queueing.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Cancelled by DisposeAsync so that a running operation stops through its linked token.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Stays null until a key has been verified and published. It is replaced on each PublishReady.
    /// </summary>
    private PortableArchiveProtection? _protection;
    /// <summary>
    /// Set by OpenCoreAsync while the archive is still locked, so the two unlock methods know which
    /// archive and owner the key must match.
    /// </summary>
    private Manifest? _manifest;
    private bool _disposed;

    public PortableArchiveService(IArchiveKeyRecovery backend,
        Func<CancellationToken, Task<ArchiveKeyAccess>> access,
        string? deviceRoot = null,
        ILocalMailProtection? deviceProtection = null)
    {
        _backend = backend ?? throw new ArgumentNullException(nameof(backend));
        _access = access ?? throw new ArgumentNullException(nameof(access));
        // The device folder is normalised with the same rules as archive folders.
        // SeparateDeviceRoot can then compare the two by plain string prefix.
        _deviceRoot = LocalPath(deviceRoot ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "SelveNex", "ArchiveDevices", "v1"));
        _deviceProtection = deviceProtection ?? new WindowsLocalMailProtection();
    }

    /// <summary>
    /// Starts as not ready and not busy, with no root or archive id.
    /// </summary>
    public PortableArchiveState State { get; private set; } = new(
        "Create or open your local mail archive before adding a mailbox.",
        null, false, null, null, false, false);
    public event EventHandler? Changed;
    public ILocalMailProtection? Protection => _protection;

    public Task InitializeAsync(CancellationToken token = default)
    {
        // Fast path outside the gate. The check is repeated inside because another operation may
        // have finished opening an archive while this one waited to start.
        if (State.IsReady) return Task.CompletedTask;
        return RunAsync(async cancel =>
        {
            if (State.IsReady) return;
            string selected = Path.Combine(_deviceRoot, "selected.json");
            // With no remembered folder, the service stays in its initial state and nothing is
            // thrown.
            if (!File.Exists(selected)) return;
            var value = await ReadJsonAsync<Selected>(selected, ["root"], cancel).ConfigureAwait(false);
            // select is false because this folder is the one already remembered, so there is
            // nothing new to record unless a device key unlocks it.
            await OpenCoreAsync(LocalPath(value.root), select: false, cancel).ConfigureAwait(false);
        }, token);
    }

    public Task CreateAsync(string folder, CancellationToken token = default) => RunAsync(async cancel =>
    {
        // Only one archive per process. Switching to another needs a restart.
        if (State.IsReady) throw ChangeArchive();
        string root = LocalPath(folder);
        SeparateDeviceRoot(root);
        // Checked before any sign-in, so an existing archive is never overwritten and the user is
        // sent to Open instead.
        if (File.Exists(Path.Combine(root, ManifestName)))
            throw new PortableArchiveException("This folder already contains an archive. Choose Open archive instead.");
        var access = await RequireAccessAsync(cancel).ConfigureAwait(false);
        Directory.CreateDirectory(root);
        RejectLink(root);
        // Two entries are enough to tell the three cases apart: empty, only the pending marker, or
        // anything else.
        string[] entries = [.. Directory.EnumerateFileSystemEntries(root).Take(2)];
        string pendingPath = Path.Combine(root, PendingName);
        Pending pending;
        // Fresh folder: a new request id is made and stored with the signed-in subject before the
        // backend is called.
        if (entries.Length == 0)
        {
            pending = new(Format, Guid.NewGuid(), access.Subject);
            await WriteNewJsonAsync(pendingPath, pending, cancel).ConfigureAwait(false);
        }
        else if (entries.Length != 1 || !Path.GetFullPath(entries[0]).Equals(pendingPath, StringComparison.OrdinalIgnoreCase))
        {
            throw new PortableArchiveException("Choose a new or empty folder. Existing files and older archives will not be replaced.");
        }
        else
        {
            // Resume case: the marker must have exactly these three keys and belong to the same
            // account, so a retry reuses the earlier request id.
            pending = await ReadJsonAsync<Pending>(pendingPath, ["format", "request_id", "owner_subject"], cancel).ConfigureAwait(false);
            if (pending.format != Format || pending.request_id == Guid.Empty || pending.owner_subject != access.Subject)
                throw new PortableArchiveException("This pending archive belongs to another account or has an unsupported format. Its files were preserved.");
        }
        // Publishes the root as not ready while the backend call runs, so listeners can show
        // progress.
        State = new("Creating your account-recoverable local archive…", root, false, null, null, false, true);
        Notify();
        // Stops the create if the caller cancels or the sign-in is revoked.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancel, access.Revoked);
        var recovered = await _backend.CreateAsync(access, pending.request_id, linked.Token).ConfigureAwait(false);
        try
        {
            // A null archive id is passed because a new archive may get any non-empty id, but the
            // owner and the 32-byte key must still match.
            ValidateRecovered(recovered, access.Subject, null);
            linked.Token.ThrowIfCancellationRequested();
            using var candidate = new PortableArchiveProtection(recovered.ArchiveId, recovered.OwnerSubject, recovered.DataKey);
            // Seals the known check bytes with the new key. The sealed value is what later unlocks
            // verify against.
            byte[] check = candidate.Protect(Check, CheckContext);
            var manifest = new Manifest(Format, recovered.ArchiveId, recovered.OwnerSubject, 1,
                Convert.ToBase64String(check));
            // The manifest is written before the device key and the remembered folder. If a later
            // step fails, the folder already holds a complete archive that can be opened and
            // unlocked.
            await WriteNewJsonAsync(Path.Combine(root, ManifestName), manifest, linked.Token).ConfigureAwait(false);
            await SaveDeviceKeyAsync(manifest, recovered.DataKey, linked.Token).ConfigureAwait(false);
            await SaveSelectedAsync(root, linked.Token).ConfigureAwait(false);
            PublishReady(root, manifest, recovered.DataKey);
            // The pending marker is deleted last, and failure is ignored. A leftover marker does
            // not block opening, because OpenCoreAsync only looks for the manifest.
            try { File.Delete(pendingPath); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
        finally
        {
            // The recovered key buffer is cleared whether creation succeeded or threw.
            if (recovered.DataKey is not null) CryptographicOperations.ZeroMemory(recovered.DataKey);
        }
    }, token);

    public Task OpenAsync(string folder, CancellationToken token = default) => RunAsync(async cancel =>
    {
        string root = LocalPath(folder);
        if (State.IsReady)
        {
            // Reopening the archive that is already ready does nothing. Paths are compared without
            // regard to case, as Windows paths are.
            if (string.Equals(State.Root, root, StringComparison.OrdinalIgnoreCase)) return;
            throw ChangeArchive();
        }
        await OpenCoreAsync(root, select: true, cancel).ConfigureAwait(false);
    }, token);

    /// <summary>
    /// Checks that the folder holds a valid manifest and remembers it for the next launch without
    /// touching the open archive. No key is read or checked here.
    /// </summary>
    public Task SelectForNextLaunchAsync(string folder, CancellationToken token = default) => RunAsync(async cancel =>
    {
        string root = LocalPath(folder);
        SeparateDeviceRoot(root);
        RejectLink(root);
        var manifest = await ReadJsonAsync<Manifest>(Path.Combine(root, ManifestName),
            ["format", "archive_id", "owner_subject", "key_version", "key_check"], cancel).ConfigureAwait(false);
        ValidateManifest(manifest);
        await SaveSelectedAsync(root, cancel).ConfigureAwait(false);
        // Only the status text changes. RunAsync's finally block sends the change notification.
        State = State with { Status = "Restart SelveNex to open the selected archive. Your current archive remains open." };
    }, token);

    private async Task OpenCoreAsync(string root, bool select, CancellationToken token)
    {
        SeparateDeviceRoot(root);
        RejectLink(root);
        if (!File.Exists(Path.Combine(root, ManifestName)))
            throw new PortableArchiveException("This is not a portable SelveNex archive. Existing or older Windows-bound files were not changed.");
        var manifest = await ReadJsonAsync<Manifest>(Path.Combine(root, ManifestName),
            ["format", "archive_id", "owner_subject", "key_version", "key_check"], token).ConfigureAwait(false);
        ValidateManifest(manifest);
        // The manifest and a locked state are published first. If the device key is missing or
        // fails, the archive stays open but locked, waiting for UnlockAsync or
        // UnlockWithRecoveryKeyAsync.
        _manifest = manifest;
        State = new("Archive locked. Sign in with its IxberexAI account to unlock it, or use its recovery key.",
            root, false, manifest.archive_id, manifest.owner_subject, true, true);
        Notify();
        string path = DeviceKeyPath(manifest.archive_id);
        if (File.Exists(path))
        {
            byte[]? encrypted = null, key = null;
            try
            {
                encrypted = await ReadBoundedAsync(path, ConstantsDevice.MaxDeviceKeySize, token).ConfigureAwait(false);
                // The device key file is only usable for this archive id and owner, because its
                // context contains both.
                key = _deviceProtection.Unprotect(encrypted, DeviceContext(manifest));
                VerifyKey(manifest, key);
                if (select) await SaveSelectedAsync(root, token).ConfigureAwait(false);
                PublishReady(root, manifest, key);
                return;
            }
            catch (Exception exception) when (exception is CryptographicException or PortableArchiveException)
            {
                // Never delete the sealed archive; a new account/device key will replace only this settings file.
            }
            finally
            {
                if (encrypted is not null) CryptographicOperations.ZeroMemory(encrypted);
                if (key is not null) CryptographicOperations.ZeroMemory(key);
            }
        }
        // Reached when the device key is missing or rejected. The folder is still remembered so
        // the next launch opens it locked.
        if (select) await SaveSelectedAsync(root, token).ConfigureAwait(false);
    }

    public Task UnlockAsync(CancellationToken token = default) => RunAsync(async cancel =>
    {
        if (State.IsReady) return;
        var manifest = _manifest ?? throw new PortableArchiveException("Open an archive folder first.");
        // Not null here: _manifest is only set by OpenCoreAsync and PublishReady, and both also
        // set State.Root.
        string root = State.Root!;
        var access = await RequireAccessAsync(cancel).ConfigureAwait(false);
        // The subject is compared before contacting the backend, so a wrong account never triggers
        // a recovery request.
        if (access.Subject != manifest.owner_subject)
            throw new PortableArchiveException("Sign in with the IxberexAI account that owns this archive. Its files have not changed.");
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancel, access.Revoked);
        var recovered = await _backend.RecoverAsync(access, manifest.archive_id, linked.Token).ConfigureAwait(false);
        try
        {
            // Both the owner and the archive id must match the manifest. VerifyKey then proves
            // that the key actually decrypts key_check.
            ValidateRecovered(recovered, manifest.owner_subject, manifest.archive_id);
            VerifyKey(manifest, recovered.DataKey);
            linked.Token.ThrowIfCancellationRequested();
            // Storing the device key lets the next OpenCoreAsync unlock this archive without
            // signing in.
            await SaveDeviceKeyAsync(manifest, recovered.DataKey, linked.Token).ConfigureAwait(false);
            await SaveSelectedAsync(root, linked.Token).ConfigureAwait(false);
            PublishReady(root, manifest, recovered.DataKey);
        }
        finally
        {
            if (recovered.DataKey is not null) CryptographicOperations.ZeroMemory(recovered.DataKey);
        }
    }, token);

    public Task UnlockWithRecoveryKeyAsync(string code, CancellationToken token = default) => RunAsync(async cancel =>
    {
        if (State.IsReady) return;
        var manifest = _manifest ?? throw new PortableArchiveException("Open an archive folder first.");
        // A null code becomes an empty array and fails the length check below.
        string[] parts = code?.Trim().Split('.') ?? [];
        // The expected shape matches ExportRecoveryKey's output: the prefix, the archive id as 32
        // hex digits with no dashes, and 44 base64 characters, which is exactly a 32-byte key.
        if (parts.Length != 3 || parts[0] != "NMAR1" || !Guid.TryParseExact(parts[1], "N", out var id)
            || id != manifest.archive_id || parts[2].Length != 44)
            throw new PortableArchiveException("That recovery key does not match this archive.");
        byte[]? key = null;
        try
        {
            key = Convert.FromBase64String(parts[2]);
            VerifyKey(manifest, key);
            await SaveDeviceKeyAsync(manifest, key, cancel).ConfigureAwait(false);
            await SaveSelectedAsync(State.Root!, cancel).ConfigureAwait(false);
            PublishReady(State.Root!, manifest, key);
        }
        catch (Exception exception) when (exception is FormatException or CryptographicException)
        {
            throw new PortableArchiveException("That recovery key does not match this archive. Existing files were preserved.");
        }
        finally
        {
            if (key is not null) CryptographicOperations.ZeroMemory(key);
        }
    }, token);

    public string ExportRecoveryKey()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Refused while any operation is running, because this method does not go through the
        // gate.
        if (!State.IsReady || _protection is null || _manifest is null || State.IsBusy)
            throw new PortableArchiveException("Unlock your archive before exporting its recovery key.");
        // The copy is cleared in finally. Only the returned string holds the key afterwards.
        var key = _protection.CopyKey();
        try { return "NMAR1." + _manifest.archive_id.ToString("N") + "." + Convert.ToBase64String(key); }
        finally { CryptographicOperations.ZeroMemory(key); }
    }

    private void PublishReady(string root, Manifest manifest, byte[] key)
    {
        // Each verified key gets a new protection object, which is exposed through Protection.
        _protection = new PortableArchiveProtection(manifest.archive_id, manifest.owner_subject, key);
        _manifest = manifest;
        State = new("Local archive ready. Retained mail stays on this PC, independently of your mail provider.",
            root, true, manifest.archive_id, manifest.owner_subject, false, true);
        Notify();
    }

    private static void VerifyKey(Manifest manifest, byte[] key)
    {
        // A key of the wrong length is rejected before any decryption is tried.
        if (key.Length != 32) throw new CryptographicException("Invalid archive key.");
        using var candidate = new PortableArchiveProtection(manifest.archive_id, manifest.owner_subject, key);
        byte[]? plain = null;
        try
        {
            // The candidate is bound to this archive id and owner, so a key for a different
            // archive or account fails here.
            plain = candidate.Unprotect(Convert.FromBase64String(manifest.key_check), CheckContext);
            // Constant-time comparison against the known check bytes.
            if (!CryptographicOperations.FixedTimeEquals(plain, Check))
                throw new CryptographicException("Archive key did not verify.");
        }
        finally { if (plain is not null) CryptographicOperations.ZeroMemory(plain); }
    }

    private static void ValidateManifest(Manifest value)
    {
        // key_check must be non-empty and under 512 characters before it is decoded.
        if (value.format != Format || value.archive_id == Guid.Empty
            || !PortableArchiveProtection.ValidSubject(value.owner_subject)
            || value.key_version != 1 || value.key_check is not { Length: > 0 and < 512 })
            throw new PortableArchiveException("The archive manifest is unsupported or damaged. Existing files were preserved.");
        try
        {
            // The decoded value must be exactly 32 bytes longer than the 37 check bytes, that is
            // 69 bytes. Any other length is treated as damage.
            if (Convert.FromBase64String(value.key_check).Length != Check.Length + 32)
                throw new FormatException();
        }
        catch (FormatException)
        {
            throw new PortableArchiveException("The archive manifest is unsupported or damaged. Existing files were preserved.");
        }
    }

    private static void ValidateRecovered(ArchiveRecoveredKey value, string subject, Guid? archive)
    {
        // archive is null during create and set to the manifest's id during unlock.
        if (value.ArchiveId == Guid.Empty || value.OwnerSubject != subject || value.KeyVersion != 1
            || value.DataKey is not { Length: 32 } || (archive is not null && archive.Value != value.ArchiveId))
            throw new PortableArchiveException("The recovered archive key did not match this archive and account. Existing files were preserved.");
    }

    private async Task<ArchiveKeyAccess> RequireAccessAsync(CancellationToken token)
    {
        var value = await _access(token).ConfigureAwait(false)
            ?? throw new PortableArchiveException("Sign in with IxberexAI to create or unlock an account-recoverable archive.");
        // A missing, malformed, expired or already revoked sign-in all produce the same message.
        if (!PortableArchiveProtection.ValidSubject(value.Subject) || value.ExpiresAt <= DateTimeOffset.UtcNow || value.Revoked.IsCancellationRequested)
            throw new PortableArchiveException("Sign in with IxberexAI to create or unlock an account-recoverable archive.");
        return value;
    }

    private async Task SaveDeviceKeyAsync(Manifest manifest, byte[] key, CancellationToken token)
    {
        // Creates the device folder on first save. The reparse-point check then makes sure the key
        // is not written through a link.
        Directory.CreateDirectory(_deviceRoot);
        RejectLink(_deviceRoot);
        byte[] encrypted = _deviceProtection.Protect(key, DeviceContext(manifest));
        try { await ReplaceDeviceFileAsync(DeviceKeyPath(manifest.archive_id), encrypted, token).ConfigureAwait(false); }
        finally { CryptographicOperations.ZeroMemory(encrypted); }
    }

    private Task SaveSelectedAsync(string root, CancellationToken token)
    {
        Directory.CreateDirectory(_deviceRoot);
        RejectLink(_deviceRoot);
        // Only the normalised root path is stored. InitializeAsync reads it back with exactly the
        // key "root".
        var bytes = JsonSerializer.SerializeToUtf8Bytes(new Selected(root), Json);
        return ReplaceDeviceFileAsync(Path.Combine(_deviceRoot, "selected.json"), bytes, token);
    }

    private string DeviceKeyPath(Guid id) => Path.Combine(_deviceRoot, id.ToString("N") + ".device-key");
    /// <summary>
    /// Binds device protection to the archive id, the owner and version 1. Example:
    /// "portable-archive-device/&lt;32 hex digits&gt;/&lt;subject context&gt;/1".
    /// </summary>
    private static string DeviceContext(Manifest manifest) =>
        "portable-archive-device/" + manifest.archive_id.ToString("N") + "/"
        + PortableArchiveProtection.SubjectContext(manifest.owner_subject) + "/1";

    /// <summary>
    /// Writes to a new randomly named temporary file and then moves it over the target. The old
    /// file stays in place until the complete new one exists.
    /// </summary>
    private static async Task ReplaceDeviceFileAsync(string path, byte[] bytes, CancellationToken token)
    {
        if (File.Exists(path)) RejectLink(path);
        string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            await WriteNewAsync(temporary, bytes, token).ConfigureAwait(false);
            token.ThrowIfCancellationRequested();
            // Overwrite is allowed here, unlike WriteNewJsonAsync, because device files are
            // replaced on each unlock.
            File.Move(temporary, path, overwrite: true);
        }
        finally
        {
            // The temporary file is only left if the write or cancellation stopped the move, and
            // then it is removed.
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    private static async Task WriteNewJsonAsync<T>(string path, T value, CancellationToken token)
    {
        string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            await WriteNewAsync(temporary, JsonSerializer.SerializeToUtf8Bytes(value, Json), token).ConfigureAwait(false);
            token.ThrowIfCancellationRequested();
            // overwrite is false, so an existing manifest or pending marker makes the move throw
            // instead of replacing the file.
            File.Move(temporary, path, overwrite: false);
        }
        finally
        {
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    private static async Task WriteNewAsync(string path, byte[] bytes, CancellationToken token)
    {
        // CreateNew fails if the file already exists. WriteThrough and the final disk flush make
        // sure the bytes reach the disk before the move.
        await using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096,
            FileOptions.WriteThrough | FileOptions.Asynchronous);
        await stream.WriteAsync(bytes, token).ConfigureAwait(false);
        await stream.FlushAsync(token).ConfigureAwait(false);
        stream.Flush(flushToDisk: true);
    }

    private static async Task<T> ReadJsonAsync<T>(string path, string[] properties, CancellationToken token)
    {
        byte[] bytes = await ReadBoundedAsync(path, ConstantsDevice.MaxManifestSize, token).ConfigureAwait(false);
        // Depth is capped at 4. The files only hold flat objects.
        using var document = JsonDocument.Parse(bytes, new JsonDocumentOptions { MaxDepth = 4 });
        string[] actual = document.RootElement.ValueKind == JsonValueKind.Object
            ? [.. document.RootElement.EnumerateObject().Select(static p => p.Name)] : [];
        // The keys must match the expected set exactly: same count, no duplicates, no extras. A
        // missing key therefore shows up as a count mismatch.
        if (actual.Length != properties.Length || actual.Distinct(StringComparer.Ordinal).Count() != actual.Length
            || actual.Except(properties, StringComparer.Ordinal).Any())
            throw new PortableArchiveException("Archive settings are unsupported or damaged. Existing files were preserved.");
        return JsonSerializer.Deserialize<T>(bytes, Json)
            ?? throw new PortableArchiveException("Archive settings could not be read. Existing files were preserved.");
    }

    private static async Task<byte[]> ReadBoundedAsync(string path, int maximum, CancellationToken token)
    {
        RejectLink(path);
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 4096,
            FileOptions.Asynchronous);
        // Empty files and files over the limit are rejected before anything is allocated.
        if (stream.Length < 1 || stream.Length > maximum)
            throw new PortableArchiveException("Archive settings exceed their supported bounds. Existing files were preserved.");
        var bytes = new byte[checked((int)stream.Length)];
        await stream.ReadExactlyAsync(bytes, token).ConfigureAwait(false);
        // Any byte left after reading the original length means the file grew during the read.
        if (stream.ReadByte() != -1) throw new PortableArchiveException("Archive settings changed while opening. Please retry.");
        return bytes;
    }

    private static string LocalPath(string path)
    {
        // Network paths starting with two backslashes, relative paths, control characters and
        // paths over 2048 characters are rejected.
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path)
            || path.StartsWith(@"\\", StringComparison.Ordinal) || path.Length > 2048 || path.Any(char.IsControl))
            throw new PortableArchiveException("Choose a local, fully qualified archive folder.");
        // A trailing separator is removed so the same folder always compares equal. For example,
        // "C:\Mail\" becomes "C:\Mail".
        string full = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar);
        // A drive root such as "C:\" becomes "C:", which equals its own trimmed root and is
        // rejected.
        if (full.Equals(Path.GetPathRoot(path)?.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
            throw new PortableArchiveException("Choose a dedicated local archive folder, not the root of a drive.");
        return full;
    }

    private void SeparateDeviceRoot(string archive)
    {
        // Rejects the archive if it is the device folder, an ancestor of it, or inside it.
        // Example: with the device folder at C:\Data\Devices, both C:\Data and C:\Data\Devices\x
        // are refused.
        if (!archive.Equals(_deviceRoot, StringComparison.OrdinalIgnoreCase)
            && !_deviceRoot.StartsWith(archive + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
            && !archive.StartsWith(_deviceRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            return;
        throw new PortableArchiveException("Keep the portable archive separate from this computer's private device settings.");
    }

    private static void RejectLink(string path)
    {
        // Reparse points cover symbolic links, junctions and other redirected entries.
        if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
            throw new PortableArchiveException("Archive files and device settings must not be symbolic links or redirected folders.");
    }

    private static PortableArchiveException ChangeArchive() =>
        new("Close and restart SelveNex before opening a different archive. Your active archive is unchanged.");

    private void Notify()
    {
        // Listener exceptions are swallowed so they cannot break an archive operation.
        try { Changed?.Invoke(this, EventArgs.Empty); }
        catch { /* callers own UI marshalling and notification failures can't corrupt the archive */ }
    }

    private async Task RunAsync(Func<CancellationToken, Task> action, CancellationToken token)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // A zero timeout makes a concurrent call fail at once instead of waiting.
        if (!await _gate.WaitAsync(0, token).ConfigureAwait(false))
            throw new PortableArchiveException("An archive operation is already in progress.");
        // The action sees cancellation from either the caller or DisposeAsync.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(token, _lifetime.Token);
        try
        {
            State = State with { IsBusy = true };
            Notify();
            await action(linked.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            State = State with { Status = "Archive operation was cancelled. Existing files were preserved." };
            throw;
        }
        catch (PortableArchiveException exception)
        {
            State = State with { Status = exception.Message };
            throw;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or CryptographicException or JsonException or ArgumentException)
        {
            State = State with { Status = "The archive could not be opened or saved safely. Existing files were preserved." };
            throw new PortableArchiveException("The archive could not be opened or saved safely. Existing files were preserved.");
        }
        finally
        {
            // Busy is cleared and the gate released on every path, and listeners then get one last
            // notification.
            State = State with { IsBusy = false };
            _gate.Release();
            Notify();
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (_disposed) return;
        // Set before waiting, so new RunAsync calls fail at once while the current one winds down.
        _disposed = true;
        _lifetime.Cancel();
        // Waits for any running operation to finish before its protection object is disposed.
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            _protection?.Dispose();
            _protection = null;
            (_backend as IDisposable)?.Dispose();
        }
        finally
        {
            _gate.Release();
            _lifetime.Dispose();
        }
    }

    /// <summary>
    /// Member names are lowercase so that they match the JSON keys that ReadJsonAsync requires.
    /// </summary>
    private sealed record Manifest(string format, Guid archive_id, string owner_subject, int key_version, string key_check);
    private sealed record Pending(string format, Guid request_id, string owner_subject);
    private sealed record Selected(string root);
    private static class ConstantsDevice
    {
        /// <summary>
        /// 16 KiB limit for the manifest, the pending marker and the remembered-folder file, all
        /// read through ReadJsonAsync.
        /// </summary>
        public const int MaxManifestSize = 16 * 1024;
        /// <summary>
        /// Limit for the device-protected key file.
        /// </summary>
        public const int MaxDeviceKeySize = 4096;
    }
}
