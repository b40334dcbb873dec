/*
 * Decides whether a provider header falls inside a folder's stored UID snapshot, reading folder
 * metadata, the current epoch, a manifest and chunked UID arrays through the catalog's Get, all
 * within the caller's connection and transaction. Each folder's lookup is resolved once into a
 * cached Scope. Chunks are fetched lazily during a binary search over chunk indices and checked
 * before use. Headers from unopenable folders or with a stale UID validity are excluded, while
 * folders without a matching manifest and UIDs beyond the snapshot count as members.
 */
using Microsoft.Data.Sqlite;

namespace SelveNex.Providers;

internal sealed partial class ProviderMailboxCatalog : IAsyncDisposable
{
    private sealed partial record SharedRemovalIndex;

    private sealed record GmailFlagState(bool Unread, DateTimeOffset AppliedAt);

    private sealed record HeaderSnapshotManifest(
        int Version,
        string Folder,
        uint Epoch,
        uint UidNext,
        DateTimeOffset CapturedAt,
        int Count,
        int Chunks,
        string Run,
        string UidHash);

    private sealed record PayloadManifest(int Length, int Chunks, string Hash);

    private sealed record SearchMembership(
        string Owner,
        string FolderKey,
        HeaderSnapshotManifest Manifest,
        List<uint> SortedUids);

    private sealed partial class PointSearchMembership(
        ProviderMailboxCatalog catalog,
        ProviderMailbox box,
        SqliteConnection db,
        SqliteTransaction tx,
        CancellationToken token)
    {
        private sealed partial record Scope(
            string FolderKey,
            bool CanOpen,
            uint Epoch,
            HeaderSnapshotManifest? Manifest);

        /// <summary>
        /// Keyed by the header's folder path; each scope is built once and kept for the life of
        /// this instance, never refreshed.
        /// </summary>
        private readonly Dictionary<string, Scope> _scopes = new(StringComparer.Ordinal);
        /// <summary>
        /// Validated UID chunks keyed by folder key and chunk index; once 128 are held, further
        /// chunks are re-read from the catalog on each visit.
        /// </summary>
        private readonly Dictionary<(string FolderKey, int Chunk), uint[]> _chunks = new();

        internal bool Contains(ProviderHeader h)
        {
            var owner = ProviderMailboxCatalog.Key(box.Id);
            if (!_scopes.TryGetValue(h.Folder, out var scope))
            {
                var folderKey = ProviderMailboxCatalog.FolderKey(box, h.Folder);
                var folder = catalog.Get<ProviderFolder>(
                    db,
                    tx,
                    "folder",
                    owner,
                    folderKey);
                var epoch = catalog.Get<uint>(
                    db,
                    tx,
                    "folder-current-epoch",
                    owner,
                    folderKey);
                var manifest = catalog.Get<HeaderSnapshotManifest>(
                    db,
                    tx,
                    ProviderMailboxCatalog.SnapshotKind,
                    owner,
                    folderKey);
                // A stored epoch of zero falls back to the manifest's epoch, so a folder with only
                // a snapshot can still match headers.
                if (epoch == 0)
                {
                    epoch = manifest?.Epoch ?? 0u;
                }
                // A manifest from another epoch is dropped here, which later makes Contains return
                // true for that folder without any search.
                scope = new Scope(
                    folderKey,
                    folder?.Path == h.Folder && folder.CanOpen,
                    epoch,
                    manifest is not null && manifest.Epoch == epoch ? manifest : null);
                _scopes.Add(h.Folder, scope);
            }
            // A zero epoch, or a UID validity that differs from the epoch, excludes the header
            // outright.
            if (!scope.CanOpen || scope.Epoch == 0 || scope.Epoch != h.UidValidity)
            {
                return false;
            }
            var value = scope.Manifest;
            if (value is null)
            {
                return true;
            }
            // A manifest failing any check aborts the lookup with an exception instead of
            // answering false. Chunks must equal Count divided by the chunk size rounded up; for
            // example, Count 2N+1 with chunk size N needs 3 chunks.
            if (value.Version != 1 || value.Folder != h.Folder ||
                value.UidNext == 0 || !Guid.TryParseExact(value.Run, "N", out _) ||
                value.Count is < 0 or > 1_000_000 ||
                value.Chunks != (value.Count + ProviderMailboxCatalog.UidsPerSnapshotChunk - 1) /
                    ProviderMailboxCatalog.UidsPerSnapshotChunk ||
                value.UidHash is not { Length: 64 })
            {
                throw new ProviderMailboxException("headers_incomplete");
            }
            // UIDs at or above UidNext lie past the snapshot, so they are treated as members.
            if (h.Uid >= value.UidNext)
            {
                return true;
            }
            // Binary search over chunk indices, comparing the UID with each chunk's first and last
            // entries. With Count 0, high starts at -1, the loop is skipped and the result is
            // false.
            var low = 0;
            var high = value.Chunks - 1;
            while (low <= high)
            {
                token.ThrowIfCancellationRequested();
                var middle = low + (high - low) / 2;
                var key = (scope.FolderKey, middle);
                if (!_chunks.TryGetValue(key, out var chunk))
                {
                    var part = scope.FolderKey + "/" + value.Run + "/" +
                        middle.ToString("D6", System.Globalization.CultureInfo.InvariantCulture);
                    chunk = catalog.Get<uint[]>(
                        db,
                        tx,
                        ProviderMailboxCatalog.SnapshotUidsKind,
                        owner,
                        part);
                    // Every chunk but the last is full, and the last holds the remainder; for
                    // example, Count 2N+1 leaves 1 UID in chunk 2.
                    var expected = Math.Min(
                        ProviderMailboxCatalog.UidsPerSnapshotChunk,
                        value.Count - middle * ProviderMailboxCatalog.UidsPerSnapshotChunk);
                    if (chunk is null || chunk.Length != expected)
                    {
                        throw new ProviderMailboxException("headers_incomplete");
                    }
                    // Starting from zero rejects a UID of 0, repeats, descending order and any UID
                    // at or past UidNext.
                    var previous = (uint)0;
                    foreach (var item in chunk)
                    {
                        if (item <= previous || item >= value.UidNext)
                        {
                            throw new ProviderMailboxException("headers_incomplete");
                        }
                        previous = item;
                    }
                    if (_chunks.Count < 128)
                    {
                        _chunks.Add(key, chunk);
                    }
                }
                if (h.Uid < chunk[0])
                {
                    high = middle - 1;
                    continue;
                }
                if (h.Uid > chunk[^1])
                {
                    low = middle + 1;
                    continue;
                }
                // The UID lies within this chunk's range, so an exact search inside the chunk
                // decides membership.
                return Array.BinarySearch(chunk, h.Uid) >= 0;
            }
            // No visited chunk's range held the UID.
            return false;
        }
    }
}
