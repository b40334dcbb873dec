/*
 * Defines the records for a folder header snapshot: the provider's UID list, the locally built
 * header list and progress reports. It also declares the provider interface that starts a snapshot
 * and then reads its headers in batches of UIDs. Limits and helpers validate, measure and
 * fingerprint those headers.
 */
using System;
using System.Linq;
using System.Threading.Tasks;

namespace SelveNex.Providers;

internal sealed record LocalFolderHeaderSnapshot(
    ProviderMailbox Mailbox,
    string Folder,
    uint UidValidity,
    uint UidNext,
    System.DateTimeOffset CapturedAt,
    System.Collections.Generic.IReadOnlyList<ProviderHeader> Headers,
    bool Complete = true)
{
    /// <summary>
    /// Counts only the headers held in the list, so an incomplete snapshot reports fewer.
    /// </summary>
    public int TotalCount => Headers.Count;
}

internal sealed record HeaderSnapshotProgress(int Loaded, int Total, string Stage);

internal sealed record ProviderHeaderSnapshot(
    string Folder,
    uint UidValidity,
    uint UidNext,
    System.DateTimeOffset CapturedAt,
    System.Collections.Generic.IReadOnlyList<uint> Uids,
    bool UnreadOnly = false);

internal interface IWholeFolderHeaderSnapshotProvider
{
    Task<ProviderHeaderSnapshot> BeginHeaderSnapshotAsync(string folder, System.Threading.CancellationToken token);

    /// <summary>
    /// Callers get a null snapshot unless the provider overrides this.
    /// </summary>
    Task<ProviderHeaderSnapshot> BeginUnreadHeaderSnapshotAsync(string folder, System.Threading.CancellationToken token) => Task.FromResult<ProviderHeaderSnapshot>(null);

    Task<System.Collections.Generic.IReadOnlyList<ProviderHeader>> ReadHeaderSnapshotBatchAsync(
        ProviderHeaderSnapshot snapshot,
        System.Collections.Generic.IReadOnlyList<uint> uids,
        System.Threading.CancellationToken token);
}

internal static class FolderHeaderSnapshotLimits
{
    internal const int MaximumHeaders = 1_000_000;
    internal const long MaximumMetadataBytes = 512L * 1024 * 1024;
    internal const int BatchSize = 500;
    internal const int MaximumTargetedUnreadHeaders = 2_000;
    internal const int MaximumChunkBytes = 768 * 1024;

    /// <summary>
    /// Throws "headers_incomplete" in any of these cases: the folder or UID validity differs, the
    /// epoch or UID is zero, or the UID is at or above a nonzero ceiling (ceiling 100 rejects UID
    /// 100; ceiling 0 skips the check). It also throws for a source issue other than null or
    /// "source_unavailable", or a text field that is null, longer than 2048, or has a control rune.
    /// </summary>
    internal static void CheckHeader(ProviderHeader header, string folder, uint epoch, uint ceiling)
    {
        if (header.Folder != folder || header.UidValidity != epoch || header.Uid == 0 || epoch == 0 ||
            (ceiling != 0 && header.Uid >= ceiling) || header.SourceIssue is not (null or "source_unavailable") ||
            new[] { header.Sender, header.Address, header.Subject, header.Recipients }.Any(value =>
                value is null || value.Length > 2048
                || value.EnumerateRunes().Any(System.Text.Rune.IsControl)))
            throw new ProviderMailboxException("headers_incomplete", null);
    }

    internal static int EncodedBytes(ProviderHeader header)
    {
        // Measures the UTF-8 JSON size, then zeroes the buffer before returning.
        var bytes = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(header);
        try { return bytes.Length; }
        finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(bytes); }
    }

    internal static string UidHash(System.Collections.Generic.IEnumerable<uint> values)
    {
        using var hash = System.Security.Cryptography.IncrementalHash.CreateHash(System.Security.Cryptography.HashAlgorithmName.SHA256);
        // Writes each UID as four big-endian bytes (1 becomes 00 00 00 01), so the uppercase hex
        // SHA-256 depends on UID order.
        Span<byte> buffer = stackalloc byte[4];
        foreach (var value in values) { System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(buffer, value); hash.AppendData(buffer); }
        return System.Convert.ToHexString(hash.GetHashAndReset());
    }
}
