using System.Security.Cryptography;

namespace Ixberex.Documents;

/// <summary>
/// A generated binary export artifact. It owns its immutable bytes and exposes defensive copies.
/// </summary>
public sealed class IxberexGeneratedDocument
{
    private readonly byte[] _bytes;

    public IxberexGeneratedDocument(string fileName, string contentType, byte[] bytes)
    {
        FileName = fileName ?? throw new ArgumentNullException(nameof(fileName));
        ContentType = contentType ?? throw new ArgumentNullException(nameof(contentType));
        // The upper bound is 134217728 bytes (2^27, 128 MiB); empty and null input are rejected
        // with the same exception.
        if (bytes is null || bytes.Length == 0 || bytes.Length > 134217728L)
            throw new ArgumentOutOfRangeException(nameof(bytes));

        // Copied so later writes to the caller's array cannot change the stored content.
        _bytes = (byte[])bytes.Clone();
        // Uppercase hex, 64 characters for the 32-byte digest.
        Sha256Hex = Convert.ToHexString(SHA256.HashData(bytes));
    }

    public string FileName { get; }
    public string ContentType { get; }
    public long Length => _bytes.Length;
    public string Sha256Hex { get; }

    /// <summary>Returns a copy rather than the internal byte array. Callers may safely write it to storage.</summary>
    public byte[] CopyBytes() => (byte[])_bytes.Clone();
}
