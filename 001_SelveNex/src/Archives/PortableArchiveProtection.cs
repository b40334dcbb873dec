/*
 * Encrypts and decrypts store payloads with AES-GCM under one 32-byte key, binding each payload to
 * the archive id, a hash of the owner subject and a caller context through associated data. A
 * payload is the 4-byte "NMA1" marker, a 12-byte random nonce, a 16-byte tag, then the ciphertext.
 * A reader-writer lock lets Protect, Unprotect and CopyKey run concurrently, while Dispose takes
 * the write lock to zero the key; later calls that reach the key throw ObjectDisposedException.
 */
namespace SelveNex.Archives;

using System.Security.Cryptography;
using System.Text;
using SelveNex.LocalStore;

/// <summary>Protects one store copy with material transferred through its independent owner-sealed key package.</summary>
internal sealed class PortableArchiveProtection: ILocalMailProtection, IDisposable
{
    /// <summary>
    /// Throws on invalid UTF-8 instead of substituting, which lets ValidSubject reject lone
    /// surrogates.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(false, true);
    private const int MaximumBytes = 64 * 1024 * 1024;
    private readonly byte[] _key;
    private readonly ReaderWriterLockSlim _keyAccess = new();
    private readonly string _prefix;
    private bool _disposed;

    internal PortableArchiveProtection(Guid archiveId, string ownerSubject, ReadOnlySpan<byte> key)
    {
        if (archiveId == Guid.Empty || !ValidSubject(ownerSubject) || key.Length != 32)
        {
            throw new ArgumentException("Invalid archive protection material.");
        }
        _key = key.ToArray();
        // For example, archive id and subject give "SelveNex.Archive.v1/<32 hex digits>/<64 hex
        // digits>/", so a payload cannot be decrypted under another archive or owner.
        _prefix = "SelveNex.Archive.v1/" + archiveId.ToString("N") + "/" + SubjectContext(ownerSubject) + "/";
    }

    internal static bool ValidSubject(string? value)
    {
        // Lone surrogates pass this rune check as replacement runes, so the strict byte count
        // below is what rejects them.
        if (value is not { Length: > 0 and <= 255 } || value.Trim() != value ||
            value.EnumerateRunes().Any(Rune.IsControl))
        {
            return false;
        }
        try
        {
            Utf8.GetByteCount(value);
            return true;
        }
        catch (EncoderFallbackException)
        {
            return false;
        }
    }

    internal static string SubjectContext(string subject) =>
        Convert.ToHexString(SHA256.HashData(Utf8.GetBytes(subject)));

    private byte[] Aad(string context)
    {
        // Decryption succeeds only with the exact context used for encryption; a mismatch fails
        // the tag check.
        if (string.IsNullOrEmpty(context) || context.Length > 4096 ||
            context.Any(char.IsControl)) throw new CryptographicException("Invalid archive context.");
        return Utf8.GetBytes(_prefix + context);
    }

    public byte[] Protect(byte[] plaintext, string context)
    {
        ArgumentNullException.ThrowIfNull(plaintext);
        if (plaintext.Length > MaximumBytes)
        {
            throw new CryptographicException("Archive payload exceeds its bound.");
        }
        _keyAccess.EnterReadLock();
        try
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // Adds 32 header bytes, so a 10-byte plaintext yields 42 bytes.
            var output = new byte[32 + plaintext.Length];
            "NMA1"u8.CopyTo(output);
            RandomNumberGenerator.Fill(output.AsSpan(4, 12));
            using var gcm = new AesGcm(_key, 16);
            gcm.Encrypt(output.AsSpan(4, 12), plaintext, output.AsSpan(32), output.AsSpan(16, 16), Aad(context));
            return output;
        }
        finally
        {
            _keyAccess.ExitReadLock();
        }
    }
    public byte[] Unprotect(byte[] ciphertext, string context)
    {
        ArgumentNullException.ThrowIfNull(ciphertext);
        // The upper bound is MaximumBytes plus the 32-byte header, 67108864 + 32.
        if (ciphertext.Length < 32 || ciphertext.Length > 67108896 || !ciphertext.AsSpan(0, 4).SequenceEqual("NMA1"u8))
            throw new CryptographicException("Unsupported or damaged archive payload.");
        _keyAccess.EnterReadLock();
        try
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            var output = new byte[ciphertext.Length - 32];
            try
            {
                using var gcm = new AesGcm(_key, 16);
                gcm.Decrypt(ciphertext.AsSpan(4, 12), ciphertext.AsSpan(32), ciphertext.AsSpan(16, 16), output, Aad(context));
                return output;
            }
            catch
            {
                // Clears any partly written plaintext when tag verification fails before
                // rethrowing.
                CryptographicOperations.ZeroMemory(output);
                throw;
            }
        }
        finally
        {
            _keyAccess.ExitReadLock();
        }
    }

    /// <summary>Produces a short-lived copy for immediate portable sealing; the caller must zero it.</summary>
    internal byte[] CopyKey()
    {
        _keyAccess.EnterReadLock();
        try
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            return _key.ToArray();
        }
        finally
        {
            _keyAccess.ExitReadLock();
        }
    }

    public void Dispose()
    {
        _keyAccess.EnterWriteLock();
        try
        {
            // A second Dispose leaves the already zeroed key untouched.
            if (_disposed) return;
            _disposed = true;
            CryptographicOperations.ZeroMemory(_key);
        }
        finally
        {
            _keyAccess.ExitWriteLock();
        }
    }
}
