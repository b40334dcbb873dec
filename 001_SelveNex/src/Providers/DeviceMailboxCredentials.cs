using System.IO;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Runtime.InteropServices;

namespace SelveNex.Providers;

/// <summary>
/// Protects the WorkMail password on this Windows device with the current
/// user's data protection key. The ciphertext is bound to the archive and the
/// mailbox, so a copied record cannot be opened for another mailbox.
/// </summary>
internal sealed class DeviceMailboxCredentials(
    Guid archiveId,
    string? directory = null) : IDeviceMailboxCredentials
{
    private readonly string _root = directory ?? Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "SelveNex", "ProviderCredentials", "v1");

    /// <summary>
    /// This string is also the DPAPI entropy, so changing any part of it, including the v1 tag,
    /// makes every saved record unreadable.
    /// </summary>
    private byte[] Binding(ProviderMailbox box) =>
        SHA256.HashData(Encoding.UTF8.GetBytes(
            $"SelveNex.WorkMailCredential.v1/{archiveId:N}/{box.Id:N}/" +
            $"{box.ConnectionId:N}/{box.Address}/{box.Region}"));

    // The endpoint revalidation prevents a poisoned archive row from turning
    // an organization password into a connection to an unrelated host.
    private string FilePath(ProviderMailbox box)
    {
        if (archiveId == Guid.Empty)
            throw new ProviderMailboxException("credential_store_unavailable");
        // Both checks throw for a region or address that fails validation, before any directory is
        // created or file is touched.
        MailProviderEndpoint.Host(box.Region);
        WorkMailEndpoint.ValidateAddress(box.Address);
        Directory.CreateDirectory(_root);
        // The file name is the hex SHA-256 of the binding, so each archive and mailbox pair maps
        // to its own 64-character name and never collides with another's record.
        var candidate = Path.Combine(_root, Convert.ToHexString(Binding(box)) + ".credential");
        // Walking every parent rejects a root that reaches the store through a junction or
        // symbolic link anywhere along its path.
        for (var current = new DirectoryInfo(_root); current != null; current = current.Parent)
            if (current.Attributes.HasFlag(FileAttributes.ReparsePoint))
                throw new ProviderMailboxException("credential_store_unavailable");
        if (File.Exists(candidate) &&
            File.GetAttributes(candidate).HasFlag(FileAttributes.ReparsePoint))
            throw new ProviderMailboxException("credential_store_unavailable");
        return candidate;
    }

    public async Task SaveAsync(ProviderMailbox box, SecureString password, CancellationToken token)
    {
        if (password.Length is < 1 or > 4096)
            throw new ProviderMailboxException("invalid_password");

        var raw = Marshal.SecureStringToGlobalAllocUnicode(password);
        // SecureStringToGlobalAllocUnicode yields UTF-16, two bytes per char, so a 4096-char
        // password becomes 8192 bytes, which is the bound that ReadAsync accepts.
        var bytes = new byte[password.Length * 2];
        byte[] protectedBytes;
        try
        {
            Marshal.Copy(raw, bytes, 0, bytes.Length);
            protectedBytes = ProtectedData.Protect(bytes, Binding(box), DataProtectionScope.CurrentUser);
        }
        finally
        {
            // Both the managed copy and the unmanaged buffer are zeroed even when Protect throws,
            // so plaintext is left behind in neither.
            CryptographicOperations.ZeroMemory(bytes);
            Marshal.ZeroFreeGlobalAllocUnicode(raw);
        }

        var path = FilePath(box);
        // A unique temporary name followed by an overwriting move means a reader sees either the
        // old record or the complete new one, never a partial write.
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            await File.WriteAllBytesAsync(temporary, protectedBytes, token).ConfigureAwait(false);
            // Cancellation after the write but before the move still discards the temporary file
            // through the catch below.
            token.ThrowIfCancellationRequested();
            File.Move(temporary, path, overwrite: true);
        }
        catch
        {
            // Every failure, cancellation included, surfaces as credential_store_unavailable
            // rather than OperationCanceledException.
            if (File.Exists(temporary)) File.Delete(temporary);
            throw new ProviderMailboxException("credential_store_unavailable");
        }
    }

    public async Task<SecureString?> ReadAsync(ProviderMailbox box, CancellationToken token)
    {
        var path = FilePath(box);
        if (!File.Exists(path)) return null;
        try
        {
            // 16 KiB is well above the DPAPI output for an 8192-byte secret, so a larger file is
            // treated as corrupt before it is read.
            if (new FileInfo(path).Length > 16 * 1024)
                throw new CryptographicException();
            var bytes = await File.ReadAllBytesAsync(path, token).ConfigureAwait(false);
            var plain = ProtectedData.Unprotect(bytes, Binding(box), DataProtectionScope.CurrentUser);
            try
            {
                // WorkMail passwords fit in a few kilobytes. An unexpectedly
                // large or odd-length blob is corrupt rather than unlimited
                // SecureString growth or a half character in PasswordAuth.
                if (plain.Length is < 2 or > 8192 || plain.Length % 2 != 0)
                    throw new CryptographicException();
                var secure = new SecureString();
                // Bytes are rebuilt little-endian, matching the UTF-16 layout written by
                // SaveAsync.
                for (var index = 0; index < plain.Length; index += 2)
                    secure.AppendChar((char)(plain[index] | (plain[index + 1] << 8)));
                secure.MakeReadOnly();
                return secure;
            }
            finally
            {
                CryptographicOperations.ZeroMemory(plain);
            }
        }
        catch (OperationCanceledException) { throw; }
        /* ProtectedData rejects moved or copied ciphertext with
         * CryptographicException, but both oversized records and record I/O
         * failures are corruption or local storage problems. Convert every
         * read failure into the connection error the UI can present. */
        catch { throw new ProviderMailboxException("credential_store_unavailable"); }
    }

    public Task ForgetAsync(ProviderMailbox box, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // File.Delete does not throw when the record is absent, so forgetting twice is harmless.
        File.Delete(FilePath(box));
        return Task.CompletedTask;
    }
}
