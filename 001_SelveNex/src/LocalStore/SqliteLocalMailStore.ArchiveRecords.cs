/*
 * Disposes the store's writer connection and defines the records that describe an archive capture:
 * the mail import, its upload target, the evidence about its source folders, and the result
 * returned after queuing. Disposal sets a closing flag, then takes the gate and four reader slots
 * so that no read or write is running while the writer is disposed and the upload caches are
 * cleared.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;

namespace SelveNex.LocalStore;

internal sealed partial class SqliteLocalMailStore : ILocalMailStore, IAsyncDisposable, ILocalArchiveUploadStore, ILocalArchiveUploadStatusStore
{
    private async ValueTask DisposeAsyncCore()
    {
        Interlocked.Exchange(ref _closing, 1);
        await _gate.WaitAsync().ConfigureAwait(false);
        // Waiting for four reader slots blocks until in-flight reads that hold slots have
        // finished.
        for (var i = 0; i < 4; i++)
            await _readers.WaitAsync().ConfigureAwait(false);
        try
        {
            _writer?.Dispose();
        }
        finally
        {
            // The finally block runs even if the writer's Dispose throws, so the caches are still
            // cleared and every permit is returned.
            _writer = null;
            _uploadPayloads.Clear();
            _uploadReceipts.Clear();
            _uploadMetadataOrder.Clear();
            _uploadMetadataBytes = 0;
            _readers.Release(4);
            _gate.Release();
        }
    }
}

internal sealed record ArchiveCaptureConnection(string BindingId, int Generation, int ConsentVersion);

internal sealed record ArchiveUploadTarget(
    string VerifiedSubject,
    string RemoteAccountId,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] ArchiveCaptureConnection? Capture = null);

internal sealed record ArchiveSourceFolder(string Id, string ParentId, string Name, string Kind);

internal sealed record ArchiveSourceEvidence(
    string SourceRevision,
    DateTimeOffset ObservedAt,
    ArchiveSourceFolder[] Folders,
    string[] FolderIds);

internal sealed record LocalArchiveCapture(
    LocalMailImport Message,
    ArchiveUploadTarget Target,
    ArchiveSourceEvidence Evidence);

internal sealed record LocalArchiveCaptureResult(
    StoredMailMessage Message,
    Guid UploadId,
    bool AlreadyQueued);
