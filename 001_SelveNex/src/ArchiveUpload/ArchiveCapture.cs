/*
 * Turns locally queued mail messages into archive uploads and checks every reply before a message
 * counts as retained. ArchiveUploadProcessor leases one pending upload from the local store and
 * reads its MIME bytes. It then sends them through the transport, either as one small-original
 * request or as begin, chunk and commit calls, renewing the lease before each call.
 * ArchiveIngestionWire holds the size limits, builds the manifest and parses status replies, and
 * every reply must be consistent with the payload's upload id, length and hash. Each outcome ends
 * in CompleteAsync, RetryAsync or BlockAsync on the store, keyed by the current lease token.
 * ArchiveUploadSchedule picks a batch of queued items round-robin across selected folders.
 */
using System.Collections;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using SelveNex.LocalStore;
using SelveNex.Providers;

namespace SelveNex.ArchiveUpload;

internal static class DatabaseArchiveFeature
{
    /// <summary>
    /// Enabled is a constant true, so any check on it can never be false.
    /// </summary>
    internal static bool Enabled => true;
    internal static Uri Origin { get; } = new("https://mail-api.example/");
}

/// <summary>
/// Forwards every member to an HttpArchiveIngestionTransport that it creates and disposes; it
/// differs from building that transport directly only by the final true passed to its constructor.
/// </summary>
internal sealed class HttpBoundArchiveCaptureTransport : IArchiveIngestionTransport
{
    private readonly HttpArchiveIngestionTransport _inner;
    public bool SupportsSmallOriginal => _inner.SupportsSmallOriginal;
    public Task<ArchiveIngestionStatus> RetainSmallOriginalAsync(LocalArchiveUploadPayload payload,
        ReadOnlyMemory<byte> bytes, CancellationToken token) =>
        _inner.RetainSmallOriginalAsync(payload, bytes, token);
    internal HttpBoundArchiveCaptureTransport(Uri trustedOrigin,
        IArchiveIngestionAuthorizationProvider authorization,
        HttpMessageHandler? testHandler = null, TimeSpan? operationTimeout = null) =>
        _inner = new(trustedOrigin, authorization, testHandler, operationTimeout, true);
    public Task<ArchiveIngestionStatus> BeginAsync(LocalArchiveUploadPayload payload, CancellationToken token) =>
        _inner.BeginAsync(payload, token);
    public Task<ArchiveIngestionStatus> StatusAsync(LocalArchiveUploadPayload payload, CancellationToken token) =>
        _inner.StatusAsync(payload, token);
    public Task<ArchiveIngestionStatus> PutChunkAsync(LocalArchiveUploadPayload payload, long offset,
        ReadOnlyMemory<byte> bytes, CancellationToken token) => _inner.PutChunkAsync(payload, offset, bytes, token);
    public Task<ArchiveIngestionStatus> CommitAsync(LocalArchiveUploadPayload payload, CancellationToken token) =>
        _inner.CommitAsync(payload, token);
    public void Dispose() => _inner.Dispose();
}

internal static class ArchiveIngestionWire
{
    /// <summary>
    /// 262144 is 256 KiB. Every received_bytes value short of the full length must be a multiple of
    /// it, which is what lets uploads resume on chunk boundaries.
    /// </summary>
    internal const int ChunkBytes = 262144;
    /// <summary>
    /// MIME payloads are capped at 32 MiB, manifests at 1 MiB and parsed responses at 64 KiB.
    /// </summary>
    internal const int MaximumMimeBytes = 33554432;
    internal const int MaximumManifestBytes = 1048576;
    internal const int MaximumResponseBytes = 65536;
    internal const string Scope = "mail/archive.ingest";
    /// <summary>
    /// No BOM, and it throws on invalid data; Text calls GetByteCount on it only so that strings
    /// with unpaired surrogates are rejected.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);
    /// <summary>
    /// \A and \z anchor the whole string, and unlike $ they do not accept a trailing newline. The
    /// Hash pattern allows only lowercase hex, so an uppercase SHA-256 digest fails.
    /// </summary>
    private static readonly Regex Account = new("\\A[A-Za-z0-9_-]{1,64}\\z", RegexOptions.CultureInvariant);
    private static readonly Regex Hash = new("\\A[0-9a-f]{64}\\z", RegexOptions.CultureInvariant);
    private static readonly Regex ReceiptId = new("\\A[A-Za-z0-9_-]{1,128}\\z", RegexOptions.CultureInvariant);

    internal static void ValidateTarget(ArchiveUploadTarget target)
    {
        ArgumentNullException.ThrowIfNull(target);
        // The subject may hold up to 255 Unicode scalar values. A null account id becomes "" and
        // so fails the 1-to-64 length rule.
        Text(target.VerifiedSubject, 255);
        if (!Account.IsMatch(target.RemoteAccountId ?? "")) throw Invalid();
        // A capture binding is optional, but when present its id follows the account-id shape and
        // both generation and consent version must be at least 1.
        if (target.Capture is { } capture && (!Account.IsMatch(capture.BindingId ?? "") ||
            capture.Generation < 1 || capture.ConsentVersion < 1)) throw Invalid();
    }
    internal static byte[] Manifest(LocalArchiveUploadPayload payload)
    {
        ValidateTarget(payload.Target);
        if (payload.UploadId == Guid.Empty || payload.RawLength is < 1 or > MaximumMimeBytes ||
            !Hash.IsMatch(payload.RawSha256 ?? "")) throw Invalid();
        Text(payload.SourceNamespace, 64); Text(payload.SourceId, 1024);
        // Uploads with a capture binding must use one of the two known identity namespaces;
        // without a binding any namespace passing Text is accepted.
        if (payload.Target.Capture is not null)
        {
            if (payload.SourceNamespace == "imap-uid-v1")
                ImapCaptureIdentity.ValidateWire(payload.SourceId);
            else if (payload.SourceNamespace == ClientRetainedCaptureIdentity.Scheme)
                ClientRetainedCaptureIdentity.ValidateWire(payload.SourceId);
            else throw Invalid();
        }
        var evidence = payload.Evidence ?? throw Invalid();
        if (evidence.SourceRevision is not null) Text(evidence.SourceRevision, 1024);
        if (evidence.Folders is null || evidence.FolderIds is null ||
            evidence.Folders.Length > 128 || evidence.FolderIds.Length > 128) throw Invalid();
        // Ordinal keys make folder ids case-sensitive, and TryAdd rejects a duplicate id.
        var folders = new Dictionary<string, ArchiveSourceFolder>(StringComparer.Ordinal);
        foreach (var folder in evidence.Folders)
        {
            if (folder is null) throw Invalid();
            // Folder names are checked with opaque false, so leading or trailing spaces are kept,
            // but control characters are still refused.
            Text(folder.Id, 1024); Text(folder.Name, 512, false); if (folder.ParentId is not null) Text(folder.ParentId, 1024);
            if (folder.Kind is not ("folder" or "label") || !folders.TryAdd(folder.Id, folder)) throw Invalid();
        }
        // Walks each folder's parent chain from scratch and fails if an id repeats. For A→B→A the
        // walk visits A, then B, then meets A again and throws. A parent id absent from the list
        // simply ends the walk.
        foreach (var folder in folders.Values)
        {
            var visited = new HashSet<string>(StringComparer.Ordinal); var current = folder;
            do { if (!visited.Add(current.Id)) throw Invalid(); }
            while (current.ParentId is not null && folders.TryGetValue(current.ParentId, out current));
        }
        var selected = new HashSet<string>(StringComparer.Ordinal);
        // Every selected id must name a listed folder and may appear only once.
        foreach (var selectedId in evidence.FolderIds) { Text(selectedId, 1024); if (!folders.ContainsKey(selectedId) || !selected.Add(selectedId)) throw Invalid(); }
        // Folders and selected ids are sorted ordinally and the timestamp is fixed to UTC with
        // seven fractional digits, so the same evidence always serializes to the same bytes.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(new
        {
            schema_version = 1,
            source_namespace = payload.SourceNamespace,
            source_id = payload.SourceId,
            source_revision = evidence.SourceRevision,
            observed_at = evidence.ObservedAt.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'",
                System.Globalization.CultureInfo.InvariantCulture),
            folders = folders.Values.OrderBy(f => f.Id, StringComparer.Ordinal).Select(f => new
            {
                id = f.Id, parent_id = f.ParentId, name = f.Name, kind = f.Kind
            }),
            folder_ids = selected.Order(StringComparer.Ordinal),
            raw_length = payload.RawLength, raw_sha256 = payload.RawSha256
        });
        if (bytes.Length <= MaximumManifestBytes) return bytes;
        // The oversized manifest is zeroed before the failure is thrown.
        CryptographicOperations.ZeroMemory(bytes); throw Invalid();
    }
    internal static ArchiveIngestionStatus ParseStatus(ReadOnlyMemory<byte> bytes, LocalArchiveUploadPayload expected)
    {
        try
        {
            if (bytes.Length > MaximumResponseBytes) throw Invalid();
            // MaxDepth 12 bounds nesting, and exceeding it surfaces as a JsonException, which is
            // mapped to invalid_payload below.
            using var document = JsonDocument.Parse(bytes, new() { MaxDepth = 12 });
            var root = document.RootElement; Exact(root, "upload_id", "received_bytes", "retention_state", "receipt");
            // The reply must echo the upload id in the "N" format: 32 hex digits with no hyphens.
            if (root.GetProperty("upload_id").GetString() != expected.UploadId.ToString("N")) throw Invalid();
            var received = root.GetProperty("received_bytes").GetInt64();
            // For RawLength 600000 the accepted values are 0, 262144, 524288 and 600000. A value
            // such as 300000 is rejected as a partial chunk.
            if (received < 0 || received > expected.RawLength || received != expected.RawLength && received % ChunkBytes != 0) throw Invalid();
            var state = root.GetProperty("retention_state").GetString(); var receipt = root.GetProperty("receipt");
            // A reply still uploading must carry a null receipt. Anything else must report
            // original_retained with every byte received.
            if (state == "uploading" && receipt.ValueKind == JsonValueKind.Null)
                return new(expected.UploadId, received, state, null);
            if (state != "original_retained" || received != expected.RawLength) throw Invalid();
            // Exact also fails on a duplicated key, because the second Remove of the same name
            // returns false.
            Exact(receipt, "upload_id", "mime_sha256", "mime_bytes", "receipt_id", "retention_state", "projection_state");
            var receiptId = receipt.GetProperty("receipt_id").GetString();
            if (receipt.GetProperty("upload_id").GetString() != expected.UploadId.ToString("N") ||
                receipt.GetProperty("mime_sha256").GetString() != expected.RawSha256 ||
                receipt.GetProperty("mime_bytes").GetInt64() != expected.RawLength ||
                receipt.GetProperty("retention_state").GetString() != "original_retained" ||
                receipt.GetProperty("projection_state").GetString() != "pending" ||
                !ReceiptId.IsMatch(receiptId ?? "")) throw Invalid();
            // The receipt is rebuilt from the expected values after each was matched against the
            // reply, so receipt_id is the only field taken from the server.
            return new(expected.UploadId, received, state,
                new(expected.UploadId, expected.Target, expected.RawSha256, expected.RawLength, receiptId!,
                    "original_retained", "pending"));
        }
        catch (Exception error) when (error is JsonException or InvalidOperationException or FormatException or OverflowException or ArgumentException) { throw Invalid(); }
    }
    /// <summary>
    /// Requires an object whose property names equal the given set exactly. An extra name fails
    /// inside the loop, and a missing one fails the final count check.
    /// </summary>
    private static void Exact(JsonElement value, params string[] names)
    {
        if (value.ValueKind != JsonValueKind.Object) throw Invalid();
        var expected = new HashSet<string>(names, StringComparer.Ordinal);
        foreach (var property in value.EnumerateObject()) if (!expected.Remove(property.Name)) throw Invalid();
        if (expected.Count != 0) throw Invalid();
    }
    private static void Text(string value, int maximum, bool opaque = true)
    {
        // Opaque values additionally may not be blank or carry surrounding whitespace.
        if (string.IsNullOrEmpty(value) || value.Any(char.IsControl) ||
            opaque && (string.IsNullOrWhiteSpace(value) || value.Trim() != value)) throw Invalid();
        try { StrictUtf8.GetByteCount(value); } catch (EncoderFallbackException) { throw Invalid(); }
        // Length counts runes, so an emoji written as two UTF-16 chars counts as 1 toward the
        // maximum.
        if (value.EnumerateRunes().Count() > maximum) throw Invalid();
    }
    private static ArchiveIngestionException Invalid() => new("invalid_payload", false);
}

internal sealed class ArchiveUploadProcessor
{
    /// <summary>
    /// The lease is renewed before each transport call, so each call only needs to start within two
    /// minutes of the previous renewal.
    /// </summary>
    private static readonly TimeSpan LeaseDuration = TimeSpan.FromMinutes(2);
    private readonly ILocalArchiveUploadStore _store;
    private readonly IArchiveIngestionTransport _transport;
    private readonly SemaphoreSlim _singleFlight = new(1, 1);
    private readonly Func<DateTimeOffset> _clock;

    public ArchiveUploadProcessor(ILocalArchiveUploadStore store, IArchiveIngestionTransport transport,
        Func<DateTimeOffset>? clock = null)
    {
        _store = store; _transport = transport; _clock = clock ?? (() => DateTimeOffset.UtcNow);
    }

    internal string? LastErrorCode { get; private set; }

    internal async Task<ArchiveUploadOutcome> ProcessOneAsync(Guid localAccount, ArchiveUploadTarget target,
        CancellationToken token = default, Guid? onlyUploadId = null)
    {
        // Leases at most one pending upload. When onlyUploadId is given, it limits which upload
        // can be leased.
        var lease = (await _store.LeasePendingAsync(localAccount, target, _clock(), LeaseDuration, 1, token, onlyUploadId))
            .FirstOrDefault();
        if (lease is null) return ArchiveUploadOutcome.NoWork;
        var attempt = lease.Payload;
        // Replacing lease means later store calls, including those in the catch blocks, use the
        // latest lease token. attempt keeps the payload reachable from those catch blocks.
        async Task RenewAsync() => lease = await _store.RenewLeaseAsync(localAccount, target,
            attempt.UploadId, lease.LeaseToken, _clock(), LeaseDuration, token);
        try
        {
            var payload = lease.Payload;
            var bytes = await _store.ReadUploadMimeAsync(localAccount, target, attempt.UploadId,
                lease.LeaseToken, _clock(), token);
            ArchiveIngestionStatus? result = null;
            // The single-request path is tried only when the transport offers it and the whole
            // message fits in one chunk.
            if (_transport.SupportsSmallOriginal && payload.RawLength <= ArchiveIngestionWire.ChunkBytes)
            {
                await RenewAsync(); result = await _transport.RetainSmallOriginalAsync(payload, bytes, token);
            }
            // A null result means the service has no small-original endpoint (404), so the
            // message takes the chunked path instead.
            if (result is null)
            {
                await RenewAsync(); result = await _transport.BeginAsync(payload, token);
                ValidateStatus(result, payload);
                // Begin may report the upload as already retained, in which case no chunk is sent
                // and commit is skipped.
                if (result.RetentionState != "original_retained")
                {
                    var nextOffset = result.ReceivedBytes;
                    // The server's resume offset is stored before any chunk is sent.
                    await _store.RecordProgressAsync(localAccount, target, payload.UploadId, lease.LeaseToken, nextOffset, _clock(), token);
                    using var stream = new MemoryStream(bytes, false);
                    stream.Position = nextOffset;
                    var buffer = new byte[ArchiveIngestionWire.ChunkBytes]; var offset = (int)nextOffset;
                    while (offset < bytes.Length)
                    {
                        // Because the offset starts on a chunk boundary, every read but the last
                        // fills the buffer. For 600000 bytes resumed at 262144, it sends 262144
                        // bytes at 262144, then 75712 bytes at 524288.
                        var count = await stream.ReadAsync(buffer.AsMemory(), token);
                        if (count == 0) throw new ArchiveIngestionException("database_permanent", false);
                        // The chunk is copied out so that the sent copy can be zeroed after the
                        // call while the buffer is reused.
                        var chunk = buffer.AsSpan(0, count).ToArray();
                        await RenewAsync();
                        result = await _transport.PutChunkAsync(payload, offset, chunk, token);
                        CryptographicOperations.ZeroMemory(chunk);
                        // The offset advances by the bytes sent, but only after the reply passes
                        // ValidateStatus.
                        ValidateStatus(result, payload); offset += count;
                    }
                    await RenewAsync(); result = await _transport.CommitAsync(payload, token);
                }
            }
            ValidateStatus(result, payload);
            // This final check covers both paths, and it also requires the receipt's target to
            // equal the target this call was given.
            if (result.UploadId != payload.UploadId || result.ReceivedBytes != payload.RawLength ||
                result.RetentionState != "original_retained" || result.Receipt is not { } receipt ||
                receipt.UploadId != payload.UploadId || receipt.Target != target ||
                receipt.RawLength != payload.RawLength || receipt.RawSha256 != payload.RawSha256 ||
                receipt.RetentionState != "original_retained" || receipt.ProjectionState != "pending")
                throw new ArchiveIngestionException("receipt_mismatch", false);
            await _store.CompleteAsync(localAccount, target, payload.UploadId, lease.LeaseToken, receipt,
                _clock(), token);
            LastErrorCode = null; return ArchiveUploadOutcome.OriginalRetained;
        }
        catch (ArchiveIngestionException error)
        {
            // Exceptions reporting uploading are retried: immediately when permanent, otherwise
            // after RetryAfter or 30 seconds. not_retained blocks the upload. Any other state is
            // retried after a delay, whether or not it is marked permanent.
            switch (error.RetentionState)
            {
                case "uploading":
                    await _store.RetryAsync(localAccount, target, attempt.UploadId, lease.LeaseToken,
                        error.Permanent ? _clock() : _clock().Add(error.RetryAfter ?? TimeSpan.FromSeconds(30)),
                        error.Code, _clock(), token);
                    break;
                case "not_retained":
                    await _store.BlockAsync(localAccount, target, attempt.UploadId, lease.LeaseToken,
                        _clock(), error.Code, token);
                    break;
                default:
                    await _store.RetryAsync(localAccount, target, attempt.UploadId, lease.LeaseToken,
                        _clock().Add(error.RetryAfter ?? TimeSpan.FromSeconds(30)), error.Code, _clock(), token);
                    break;
            }
            LastErrorCode = error.Code; return ArchiveUploadOutcome.Failed;
        }
        catch (Exception error) when (token.IsCancellationRequested || error is OperationCanceledException)
        {
            await _store.RetryAsync(localAccount, target, attempt.UploadId, lease.LeaseToken,
                _clock().Add(TimeSpan.FromSeconds(30)), "canceled", _clock());
            throw;
        }
        catch (Exception error) when (error is ArgumentException or FormatException or InvalidDataException or OutOfMemoryException)
        {
            // Errors of these kinds block the upload as invalid_payload instead of retrying it.
            await _store.BlockAsync(localAccount, target, attempt.UploadId, lease.LeaseToken,
                _clock(), "invalid_payload");
            LastErrorCode = "invalid_payload"; return ArchiveUploadOutcome.Failed;
        }
        // Applies the same reply rules as ParseStatus to whatever the transport returns.
        static void ValidateStatus(ArchiveIngestionStatus result, LocalArchiveUploadPayload expected)
        {
            if (result.UploadId != expected.UploadId || result.ReceivedBytes < 0 ||
                result.ReceivedBytes > expected.RawLength ||
                result.ReceivedBytes != expected.RawLength && result.ReceivedBytes % ArchiveIngestionWire.ChunkBytes != 0 ||
                result.RetentionState is not ("uploading" or "original_retained") ||
                result.RetentionState == "uploading" && result.Receipt is not null)
                throw new ArchiveIngestionException("invalid_payload", false);
        }
    }
}

internal static class ArchiveUploadSchedule
{
    internal const int BatchSize = 64;
    internal const int MaximumConcurrentUploads = 2;

    internal static IReadOnlyList<LocalArchiveUploadStatus> Select(
        IEnumerable<LocalArchiveUploadStatus> candidates, IReadOnlyCollection<string> selectedFolders,
        string? preferredFolder = null, string? afterFolder = null, int limit = BatchSize)
    {
        // limit must lie between 1 and BatchSize; anything else throws.
        if (limit is < 1 or > BatchSize) throw new ArgumentOutOfRangeException(nameof(limit));
        var selected = selectedFolders.ToHashSet(StringComparer.Ordinal);
        // Only queued items with current consent in a selected folder take part, each folder's
        // items ordered by Sequence.
        var byFolder = candidates.Where(item => item.State == "queued" && item.CurrentConsent &&
                item.SourceFolder is not null && selected.Contains(item.SourceFolder))
            .GroupBy(item => item.SourceFolder!, StringComparer.Ordinal)
            .ToDictionary(group => group.Key,
                group => new FolderQueue(group.OrderBy(item => item.Sequence).ToArray()),
                StringComparer.Ordinal);
        var folders = byFolder.Keys.Order(StringComparer.Ordinal).ToList();
        if (folders.Count == 0) return Array.Empty<LocalArchiveUploadStatus>();
        // Rotation starts at the first folder ordinally after afterFolder. With folders [A,B,C],
        // afterFolder B gives [C,A,B], and afterFolder Z finds no later folder, so the order stays
        // [A,B,C].
        if (afterFolder is not null)
        {
            var start = folders.FindIndex(folder => string.CompareOrdinal(folder, afterFolder) > 0);
            if (start < 0) start = 0;
            var rotated = new List<string>(); rotated.AddRange(folders.Skip(start)); rotated.AddRange(folders.Take(start));
            folders = rotated;
        }
        // A preferred folder is moved to the front only when it has queued work.
        if (preferredFolder is not null && folders.Remove(preferredFolder)) folders.Insert(0, preferredFolder);
        var selectedItems = new List<LocalArchiveUploadStatus>(Math.Min(limit, byFolder.Values.Sum(queue => queue.Count)));
        // The number of newest-first picks is limit/4, kept between 1 and 4: 4 for a limit of 64,
        // and 1 for a limit of 3.
        var recentBudget = Math.Min(4, Math.Max(1, limit / 4));
        // Each pass takes one item per non-empty folder in order. The loop ends at limit or when a
        // pass finds no work.
        while (selectedItems.Count < limit)
        {
            var any = false;
            foreach (var folder in folders)
            {
                var queue = byFolder[folder];
                if (queue.Count == 0) continue;
                // A folder with a single item left takes it without spending the newest-first
                // budget.
                var recent = recentBudget > 0 && queue.Count > 1;
                selectedItems.Add(queue.Take(recent));
                if (recent) recentBudget--;
                any = true;
                if (selectedItems.Count == limit) break;
            }
            if (!any) break;
        }
        return selectedItems;
    }

    /// <summary>
    /// Holds two cursors over a Sequence-ordered array. Take(true) pops the newest item and
    /// Take(false) the oldest, and Count reaches 0 when the cursors cross.
    /// </summary>
    private sealed class FolderQueue
    {
        private readonly LocalArchiveUploadStatus[] _items;
        private int _oldest, _newest;
        public FolderQueue(LocalArchiveUploadStatus[] items) { _items = items; _newest = _items.Length - 1; }
        internal int Count => _newest - _oldest + 1;
        internal LocalArchiveUploadStatus Take(bool recent) => recent ? _items[_newest--] : _items[_oldest++];
    }
}

internal static partial class ClientRetainedCaptureIdentity
{
    internal const string Scheme = "client-retained-v1";
    /// <summary>
    /// Only backslash and quote are escaped in the folder name, and the message part is inserted as
    /// given.
    /// </summary>
    private static string Canonical(string folder, string message) => "{\"folder\":\"" +
        folder.Replace("\\", "\\\\", StringComparison.Ordinal).Replace("\"", "\\\"", StringComparison.Ordinal) +
        "\",\"message\":\"" + message + "\"}";
    internal static (string SourceId, ArchiveSourceEvidence Evidence)? FromRetained(ProviderMailbox mailbox,
        StoredMailMessage message, IReadOnlyList<ProviderFolder> folders, DateTimeOffset now)
    {
        var imap = ImapCaptureIdentity.FromRetained(mailbox, message, folders, now);
        // No IMAP identity means no client-retained identity either.
        if (imap is null) return null;
        var value = imap.Value.Evidence;
        // Single throws unless exactly one evidence folder has a selected id.
        var sourceId = Canonical(value.Folders.Single(item => value.FolderIds.Contains(item.Id)).Name, message.Id.ToString("N"));
        try { ValidateWire(sourceId); }
        catch (ArchiveIngestionException) { throw new DatabaseArchiveException("invalid_source_identity", false); }
        return (sourceId, value);
    }
}
