/*
 * Declares the private nested record types of the SQLite mail store's archive upload side. A
 * prepared capture ties an upload target to its source evidence, key and raw length. An upload
 * state tracks a payload with its attempt count and accepted bytes. A cached entry records a
 * digest and size, holding either the payload or its receipt.
 */
using AngleSharp.Html.Dom;
using AngleSharp.Html.Parser;
using Microsoft.Data.Sqlite;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using SelveNex.Intelligence;
using UglyToad.PdfPig;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;
using IxberexDocs = Ixberex.Documents;

namespace SelveNex.LocalStore;

internal sealed partial class SqliteLocalMailStore : ILocalMailStore, IAsyncDisposable, ILocalArchiveUploadStore, ILocalArchiveUploadStatusStore
{
    private sealed partial record PreparedOriginal;

    /// <summary>
    /// SourceNamespace and SourceId default to null, so callers can leave them out.
    /// </summary>
    private sealed record PreparedArchiveCapture(
        ArchiveUploadTarget Target,
        ArchiveSourceEvidence Evidence,
        string TargetKey,
        long RawLength,
        string SourceNamespace = null,
        string SourceId = null);

    /// <summary>
    /// Positional record properties are init-only, so a new attempt count or byte total needs a new
    /// instance, for example via a with expression.
    /// </summary>
    private sealed record UploadState(
        LocalArchiveUploadPayload Payload,
        int Attempts,
        long AcceptedBytes);

    /// <summary>
    /// Being abstract, this record can't be created directly, only through its payload or receipt
    /// subtype. Record equality compares the Digest array by reference, not by its bytes.
    /// </summary>
    private abstract record CachedUploadMetadata(
        byte[] Digest,
        int Bytes);

    private sealed record CachedUploadPayload(
        byte[] Digest,
        int Bytes,
        LocalArchiveUploadPayload Payload) : CachedUploadMetadata(Digest, Bytes);

    /// <summary>
    /// Holds the same digest and size as the payload variant but carries the upload receipt in
    /// place of the payload.
    /// </summary>
    private sealed record CachedUploadReceipt(
        byte[] Digest,
        int Bytes,
        ArchiveUploadReceipt Receipt) : CachedUploadMetadata(Digest, Bytes);
}
