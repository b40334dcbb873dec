/*
 * Backs the catalog's search features on the SQLite store. It keeps a small recently-used cache of
 * verified manifest UID lists and a per-mailbox cache of folder inventories. It matches headers
 * against parsed queries and saves folder and mailbox checkpoints and index preferences. Triggers
 * on provider_items keep a change journal, whose highest sequence per owner is the header
 * watermark; delta pages read that journal after a caller's sequence and re-check each changed
 * header through a SearchReadView. A separate read-only connection, gated by _foregroundReaders,
 * backs hidden-hit checks, and startup fences hold back unread flags while a startup snapshot is
 * in force.
 */
using System.Collections.Concurrent;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using SelveNex.Intelligence;
using SelveNex.LocalStore;

namespace SelveNex.Providers;
internal sealed partial class ProviderMailboxCatalog : IAsyncDisposable {
    internal long SearchSourceIdentity { get; private set; }

    /// <summary>
    /// Serves a recently-used cache of at most four entries: a hit is moved to the end of the list,
    /// and a miss is verified outside the lock and then stored. The cached list itself is returned,
    /// so callers share one instance per entry.
    /// </summary>
    private List<uint> SearchMembershipUids(SqliteConnection c, SqliteTransaction tx, string owner, string folderKey, string folder, HeaderSnapshotManifest manifest, CancellationToken token) {
        lock (_searchMemberships) {
            int index = _searchMemberships.FindIndex(m => m.Owner == owner && m.FolderKey == folderKey && m.Manifest == manifest);
            if (index >= 0) {
                SearchMembership hit = _searchMemberships[index];
                _searchMemberships.RemoveAt(index);
                _searchMemberships.Add(hit);
                return hit.SortedUids;
            }
        }
        // Verification runs without the lock, so two callers can both miss and verify; the later
        // insert replaces the earlier one through the RemoveAll below.
        List<uint> uids = VerifiedManifestUids(c, tx, owner, folderKey, folder, manifest, token);
        lock (_searchMemberships) {
            // Drops any entry for the same owner and folder, whatever its manifest, so a folder
            // never holds more than one cached manifest.
            _searchMemberships.RemoveAll(m => m.Owner == owner && m.FolderKey == folderKey);
            // After RemoveAll the list holds at most four entries, so four means full; index 0 is
            // the least recently used and is evicted. For example, with A,B,C,D cached and a hit
            // on A, the order becomes B,C,D,A, and the next miss evicts B.
            if (_searchMemberships.Count == 4) {
                _searchMemberships.RemoveAt(0);
            }
            _searchMemberships.Add(new SearchMembership(owner, folderKey, manifest, uids));
        }
        return uids;
    }

    /// <summary>
    /// Runs on the thread pool and returns each matching header with its snippet, in input order.
    /// Pages of more than 50 headers are rejected with invalid_page. A null snippet from Match
    /// means no match, and cancellation is checked once per header, not inside Match.
    /// </summary>
    internal static Task<IReadOnlyList<(ProviderHeader, string)>> MatchRecentSearchHeadersAsync(IReadOnlyList<ProviderHeader> headers, RetainedSearchRequest request, CancellationToken token, ProviderMailbox box = null) {
        return Task.Run<IReadOnlyList<(ProviderHeader, string)>>(() => {
            if (headers.Count > 50) {
                throw new ProviderMailboxException("invalid_page", null);
            }
            LocalSearchQuery query = LocalSearchQuery.Parse(request);
            var matches = new List<(ProviderHeader, string)>();
            foreach (ProviderHeader header in headers) {
                token.ThrowIfCancellationRequested();
                // Trash headers are skipped unless deleted items were requested or the query
                // itself targets trash.
                if (!request.IncludeDeleted && !query.TargetsTrash && LocalSearchQuery.IsTrash(header.Folder)) {
                    continue;
                }
                string snippet = query.Match(LocalSearchDocument.FromHeader(header, box), default);
                if (snippet != null) {
                    matches.Add((header, snippet));
                }
            }
            return matches;
        }, token);
    }

    /// <summary>
    /// Writes the checkpoint only if the folder's stored epoch still equals checkpoint.Epoch;
    /// otherwise folder_changed is thrown and nothing is written.
    /// </summary>
    internal Task<bool> SaveSearchFolderCheckpointAsync(ProviderMailbox box, string folder, SearchFolderCheckpoint checkpoint, CancellationToken token) {
        return Run(c => {
            using SqliteTransaction tx = c.BeginTransaction();
            RequireActiveProfile(c, tx, box);
            string owner = Key(box.Id);
            string folderKey = FolderKey(box, folder);
            if (Get<uint>(c, tx, "folder-current-epoch", owner, folderKey) != checkpoint.Epoch) {
                throw new ProviderMailboxException("folder_changed", null);
            }
            Put(c, tx, SearchFolderCheckpointKind, owner, folderKey, checkpoint);
            // Cancellation is checked after the write but before Commit, so a cancelled call
            // leaves the disposed transaction uncommitted and the row unchanged.
            token.ThrowIfCancellationRequested();
            tx.Commit();
            return true;
        }, token);
    }

    /// <summary>
    /// Returns null when no checkpoint has been stored for this mailbox and connection.
    /// </summary>
    internal Task<SearchMailboxCheckpoint> SearchMailboxCheckpointAsync(ProviderMailbox box, CancellationToken token) {
        return RunRead(c => {
            using SqliteTransaction tx = c.BeginTransaction(true);
            RequireProfile(c, tx, box);
            return Get<SearchMailboxCheckpoint>(c, tx, SearchMailboxCheckpointKind, Key(box.Id), Key(box.ConnectionId));
        }, token, false);
    }

    internal Task<bool> SaveSearchMailboxCheckpointAsync(ProviderMailbox box, DateTimeOffset checkedAt, CancellationToken token) {
        return Run(c => {
            using SqliteTransaction tx = c.BeginTransaction();
            RequireActiveProfile(c, tx, box);
            string owner = Key(box.Id);
            string connection = Key(box.ConnectionId);
            SearchMailboxCheckpoint previous = Get<SearchMailboxCheckpoint>(c, tx, SearchMailboxCheckpointKind, owner, connection);
            // Only the header check time is replaced; BodiesCheckedAt is carried over from the
            // stored record, or null when none exists.
            Put(c, tx, SearchMailboxCheckpointKind, owner, connection, new SearchMailboxCheckpoint(checkedAt, previous?.BodiesCheckedAt));
            token.ThrowIfCancellationRequested();
            tx.Commit();
            return true;
        }, token);
    }

    /// <summary>
    /// Returns matches for journal rows with a sequence above after, with the sequence reached,
    /// whether rows remain, and whether the page is incomplete. Rows are read in sequence order, at
    /// most 128 per page, within a 4 MiB byte budget.
    /// </summary>
    internal Task<HeaderDeltaPage> ChangedSearchHeadersAsync(ProviderMailbox box, RetainedSearchRequest request, long after, CancellationToken token) {
        return RunRead<HeaderDeltaPage>(db => {
            const long MaxHeaderBytes = 2097152;
            const long MaxPageBytes = 4194304;
            ArgumentOutOfRangeException.ThrowIfNegative(after);
            LocalSearchQuery query = LocalSearchQuery.Parse(request);
            using SqliteTransaction tx = db.BeginTransaction(true);
            RequireProfile(db, tx, box);
            // With read-only coverage no journal is consulted, and the page echoes after
            // unchanged.
            if (_readOnlyCoverage) {
                return new HeaderDeltaPage(new List<HeaderSearchMatch>(), after, false, false);
            }
            long watermark = HeaderWatermark(db, tx, box);
            // A caller ahead of the journal gets an empty page reset to the watermark and flagged
            // incomplete.
            if (after > watermark) {
                return new HeaderDeltaPage(new List<HeaderSearchMatch>(), watermark, false, true);
            }
            if (after == watermark) {
                return new HeaderDeltaPage(new List<HeaderSearchMatch>(), watermark, false, false);
            }
            string owner = Key(box.Id);
            string prefix = Key(box.ConnectionId) + "/";
            bool incomplete = false;
            long reached = after;
            var changed = new List<(string ItemKey, ProviderHeader Header)>();
            using (SqliteCommand command = Command(db, tx,
                "SELECT j.sequence,j.item_key,length(h.protected_value),h.protected_value\r\n" +
                "FROM search_header_changes j\r\n" +
                "LEFT JOIN provider_items h ON h.kind='header' AND h.owner=j.owner AND h.item_key=j.item_key\r\n" +
                "WHERE j.owner=$owner AND j.sequence>$after ORDER BY j.sequence LIMIT 128;",
                new (string, object)[] { ("$owner", owner), ("$after", after) }))
            using (SqliteDataReader reader = command.ExecuteReader()) {
                long bytes = 0;
                while (reader.Read()) {
                    token.ThrowIfCancellationRequested();
                    string itemKey = reader.GetString(1);
                    long length = reader.IsDBNull(2) ? 0 : reader.GetInt64(2);
                    // The budget stops the page only after at least one counted row, so a first
                    // row always fits. Example: 3,000,000 bytes counted and a next header of
                    // 1,500,000 gives 4,500,000 > 4,194,304, so the loop stops before this row and
                    // reached stays at the previous sequence, leaving the row for the next page.
                    if (length > 0 && length <= MaxHeaderBytes && bytes > 0 && bytes + length > MaxPageBytes) {
                        break;
                    }
                    // Reached advances even for rows skipped below, so they are not read again;
                    // the incomplete flag reports that they were not evaluated.
                    reached = reader.GetInt64(0);
                    // Rows for another connection, rows with a missing or oversized header, and
                    // queries that need the original message cannot be answered from stored
                    // headers, so the page is marked incomplete.
                    if (!itemKey.StartsWith(prefix, StringComparison.Ordinal) || query.RequiresOriginal || length < 1 || length > MaxHeaderBytes) {
                        incomplete = true;
                        continue;
                    }
                    bytes += length;
                    ProviderHeader header = Decode<ProviderHeader>((byte[])reader.GetValue(3), "header", owner, itemKey);
                    FolderHeaderSnapshotLimits.CheckHeader(header, header.Folder, header.UidValidity, 0u);
                    // The item key rebuilt from the decoded header must equal the journal key, or
                    // identity_conflict is thrown.
                    if (HeaderKey(box, header) != itemKey) {
                        throw new ProviderMailboxException("identity_conflict", null);
                    }
                    if (query.IncludesFolder(header.Folder)) {
                        changed.Add((itemKey, header));
                    }
                }
            }
            // Second pass: each changed header is re-resolved to the view's current version before
            // matching, since the journal only says that something changed.
            using var view = new SearchReadView(this, box, db, tx, token, false, true);
            var matches = new List<HeaderSearchMatch>();
            foreach ((string itemKey, ProviderHeader header) in changed) {
                token.ThrowIfCancellationRequested();
                ProviderHeader current = view.CurrentSource(new RetainedSearchSource(box.ConnectionId, header.Folder, header.UidValidity, header.Uid));
                // A missing source, or a trash header the request excludes, marks the page
                // incomplete rather than producing a match.
                if (current is null || !request.IncludeDeleted && !query.TargetsTrash && LocalSearchQuery.IsTrash(current.Folder)) {
                    incomplete = true;
                    continue;
                }
                string snippet = query.Match(LocalSearchDocument.FromHeader(current, box), token);
                if (snippet != null) {
                    matches.Add(new HeaderSearchMatch(itemKey, current, snippet));
                } else {
                    // A changed header that no longer matches also marks the page incomplete,
                    // since it may have left an earlier result set.
                    incomplete = true;
                }
            }
            // The third value is true while journal rows remain beyond reached.
            return new HeaderDeltaPage(matches, reached, reached < watermark, incomplete);
        }, token, true);
    }

    /// <summary>
    /// Builds the openable folder list for a mailbox id, reusing the cached inventory while the
    /// stored folder inventory's stamp is unchanged; the watermark is refreshed on every call.
    /// Without a stamp the list is always rebuilt.
    /// </summary>
    internal Task<SearchFolderInventory> SearchInventoryAsync(Guid id, CancellationToken token) {
        return RunRead<SearchFolderInventory>(c => {
            using SqliteTransaction tx = c.BeginTransaction(true);
            string owner = Key(id);
            ProviderMailbox box;
            // LIMIT 2 lets a second mailbox row for the owner be detected and rejected as
            // identity_conflict.
            using (SqliteCommand command = Command(c, tx, "SELECT item_key,protected_value FROM provider_items WHERE kind='mailbox' AND owner=$o LIMIT 2;", new (string, object)[] { ("$o", owner) }))
            using (SqliteDataReader reader = command.ExecuteReader()) {
                if (!reader.Read()) {
                    throw new ProviderMailboxException("unknown_mailbox", null);
                }
                string itemKey = reader.GetString(0);
                box = Decode<ProviderMailbox>((byte[])reader.GetValue(1), "mailbox", owner, itemKey);
                if (box.Id != id || Key(box.ConnectionId) != itemKey || reader.Read()) {
                    throw new ProviderMailboxException("identity_conflict", null);
                }
            }
            DownloadFolderInventory inventory = Get<DownloadFolderInventory>(c, tx, "folder-inventory-v1", owner, Key(box.ConnectionId));
            DateTimeOffset? stamp = inventory?.ChangedAt ?? inventory?.CheckedAt;
            long watermark = _readOnlyCoverage ? 0 : HeaderWatermark(c, tx, box);
            if (stamp.HasValue && _searchFolderInventories.TryGetValue(id, out SearchFolderInventory cached) && cached.Box == box && cached.Stamp == stamp) {
                return cached with { HeaderWatermark = watermark };
            }
            // OrderByDescending on a bool puts the root inbox first; the other folders follow in
            // ordinal path order.
            ProviderFolder[] folders = ReadSavedFolders(c, tx, box)
                .Where(f => f.CanOpen)
                .OrderByDescending(MailFolderPresentation.IsRootInbox)
                .ThenBy(f => f.Path, StringComparer.Ordinal)
                .ToArray();
            // The hash is the uppercase hex SHA-256 of the ordered paths joined with NUL
            // characters, so it changes whenever the folder set or its order changes.
            string hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join('\0', folders.Select(f => f.Path)))));
            return _searchFolderInventories[id] = new SearchFolderInventory(box, folders, hash, stamp, watermark);
        }, token, true);
    }

    /// <summary>
    /// Creates the change journal, which keeps one row per owner and item key. The triggers fire
    /// after any write to the listed kinds; header, read-state and explicit-state rows journal
    /// their own item key, and every other listed kind is folded into a single '#visibility' row
    /// per owner.
    /// </summary>
    private static void InstallSearchJournal(SqliteConnection connection, SqliteTransaction tx) {
        Execute(connection, tx,
            "CREATE TABLE IF NOT EXISTS search_header_changes(\r\n" +
            "    sequence INTEGER PRIMARY KEY AUTOINCREMENT, owner TEXT NOT NULL, item_key TEXT NOT NULL,\r\n" +
            "    UNIQUE(owner,item_key));\r\n" +
            "CREATE INDEX IF NOT EXISTS search_header_changes_owner_sequence ON search_header_changes(owner,sequence);");
        foreach (string operation in new[] { "INSERT", "UPDATE", "DELETE" }) {
            // A DELETE trigger only has the OLD row, while inserts and updates read NEW.
            string row = operation == "DELETE" ? "OLD" : "NEW";
            // On a repeated key the conflict clause updates the existing row's sequence from the
            // excluded row instead of adding a second row.
            Execute(connection, tx,
                $"CREATE TRIGGER IF NOT EXISTS search_header_{operation}_v1 AFTER {operation} ON provider_items\r\n" +
                $"WHEN {row}.kind IN ('header','read-state','explicit-state-v1','folder-header-snapshot',\r\n" +
                "        'folder-current-epoch','folder-removal-index-version-v1','folder-removal-job-v1','folder-inventory-v1','local-search-preference-v1')\r\n" +
                "BEGIN\r\n" +
                $"    INSERT INTO search_header_changes(owner,item_key) VALUES({row}.owner,\r\n" +
                $"        CASE WHEN {row}.kind IN ('header','read-state','explicit-state-v1') THEN {row}.item_key\r\n" +
                "        ELSE '#visibility' END)\r\n" +
                "    ON CONFLICT(owner,item_key) DO UPDATE SET sequence=excluded.sequence;\r\n" +
                "END;");
        }
    }

    /// <summary>
    /// With no stored preference the default is Private mode with both flags false; a stored mode
    /// outside the enum is treated as catalog corruption.
    /// </summary>
    internal Task<SearchIndexPreference> SearchIndexPreferenceAsync(ProviderMailbox box, CancellationToken token) {
        return RunRead(c => {
            using SqliteTransaction tx = c.BeginTransaction(true);
            RequireProfile(c, tx, box);
            SearchIndexPreference preference = Get<SearchIndexPreference>(c, tx, SearchPreferenceKind, Key(box.Id), "settings")
                ?? new SearchIndexPreference(new MailboxSearchIndexSettings(LocalSearchIndexMode.Private, false), false);
            if (!Enum.IsDefined(preference.Settings.Mode)) {
                throw new ProviderMailboxException("catalog_corrupt", null);
            }
            return preference;
        }, token, true);
    }

    /// <summary>
    /// Requires only a profile, not an active one, and stores the preference under the fixed key
    /// "settings".
    /// </summary>
    internal Task SaveSearchPreferenceAsync(ProviderMailbox box, SearchIndexPreference pref, CancellationToken token) {
        return Run(c => {
            using SqliteTransaction tx = c.BeginTransaction();
            RequireProfile(c, tx, box);
            Put(c, tx, SearchPreferenceKind, Key(box.Id), "settings", pref);
            tx.Commit();
            return true;
        }, token);
    }

    internal Task<long> SearchHeaderSequenceAsync(ProviderMailbox box, CancellationToken token) {
        return RunRead(c => {
            using SqliteTransaction tx = c.BeginTransaction(true);
            RequireProfile(c, tx, box);
            return HeaderWatermark(c, tx, box);
        }, token, true);
    }

    /// <summary>
    /// The watermark is the owner's highest journal sequence, or 0 when the journal has no rows for
    /// it.
    /// </summary>
    private static long HeaderWatermark(SqliteConnection c, SqliteTransaction tx, ProviderMailbox box) {
        using SqliteCommand command = Command(c, tx, "SELECT coalesce(max(sequence),0) FROM search_header_changes WHERE owner=$o;", new (string, object)[] { ("$o", Key(box.Id)) });
        return Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Takes a _foregroundReaders slot and opens a dedicated read-only, unpooled connection with a
    /// 5-second timeout. The slot is released here only on failure; on success it stays held while
    /// the returned view is in use.
    /// </summary>
    internal async Task<SearchReadView> OpenSearchReadViewAsync(ProviderMailbox box, CancellationToken token) {
        await _foregroundReaders.WaitAsync(token).ConfigureAwait(false);
        try {
            return await Task.Run(() => {
                var connection = new SqliteConnection(new SqliteConnectionStringBuilder {
                    DataSource = _path,
                    Mode = SqliteOpenMode.ReadOnly,
                    Pooling = false,
                    DefaultTimeout = 5
                }.ToString());
                try {
                    connection.Open();
                    using (SqliteCommand command = connection.CreateCommand()) {
                        command.CommandText = "PRAGMA query_only=ON; PRAGMA temp_store=MEMORY;";
                        command.ExecuteNonQuery();
                    }
                    // The transaction stays open and is handed to the view, so all of the view's
                    // reads run in one transaction; RequireProfile performs the first read.
                    SqliteTransaction tx = connection.BeginTransaction(true);
                    RequireProfile(connection, tx, box);
                    return new SearchReadView(this, box, connection, tx, token, true, false);
                } catch {
                    // Any failure after the connection is created disposes it before rethrowing.
                    connection.Dispose();
                    throw;
                }
            }, token).ConfigureAwait(false);
        } catch {
            _foregroundReaders.Release();
            throw;
        }
    }

    /// <summary>
    /// Returns the ids of the hits that the view reports as hidden. An empty list returns at once,
    /// without taking a reader slot.
    /// </summary>
    internal async Task<IReadOnlySet<Guid>> HiddenSearchHitsAsync(ProviderMailbox box, IReadOnlyList<RetainedSearchHit> hits, RetainedSearchRequest request, CancellationToken token) {
        if (hits.Count == 0) {
            return new HashSet<Guid>();
        }
        LocalSearchQuery query = LocalSearchQuery.Parse(request);
        using SearchReadView view = await OpenSearchReadViewAsync(box, token).ConfigureAwait(false);
        return await Task.Run<IReadOnlySet<Guid>>(() => {
            var hidden = new HashSet<Guid>();
            foreach (RetainedSearchHit hit in hits) {
                token.ThrowIfCancellationRequested();
                if (view.Hidden(hit, query, request.IncludeDeleted || query.TargetsTrash)) {
                    hidden.Add(hit.Id);
                }
            }
            return hidden;
        }, token).ConfigureAwait(false);
    }

    /// <summary>
    /// Applies only when a fence exists for this mailbox and connection on the same folder and the
    /// observation is not newer than the fence. A null observedAt compares as false, so it stays
    /// fenced.
    /// </summary>
    private ProviderHeader FenceStartupFlags(ProviderMailbox box, ProviderHeader incoming, ProviderHeader old, DateTimeOffset? observedAt) {
        if (!_startupFlagFences.TryGetValue((box.Id, box.ConnectionId), out StartupFlagFence fence)
            || fence.Folder != incoming.Folder
            || observedAt > fence.ObservedAt) {
            return incoming;
        }
        // A fenced folder whose UidValidity differs from the fence epoch throws identity_changed
        // instead of mixing epochs.
        if (incoming.UidValidity != fence.Epoch) {
            throw new ProviderMailboxException("identity_changed", null);
        }
        // BinarySearch requires fence.Members in ascending order; UIDs outside the fenced set pass
        // through unchanged.
        if (Array.BinarySearch(fence.Members, incoming.Uid) < 0) {
            return incoming;
        }
        // For fenced UIDs the incoming unread flag is replaced by the stored header's flag, or,
        // with no stored header, by membership in the fence's unread set.
        return incoming with { Unread = old?.Unread ?? fence.Unread.Contains(incoming.Uid) };
    }

    /// <summary>
    /// Finds the folder epoch by falling back in order: the stored current epoch, then the snapshot
    /// manifest's epoch, then the UidValidity of the header with the highest item key, and finally
    /// 0.
    /// </summary>
    private uint StartupCachedEpoch(SqliteConnection c, SqliteTransaction tx, string owner, string folderKey) {
        uint epoch = Get<uint>(c, tx, "folder-current-epoch", owner, folderKey);
        if (epoch != 0u) {
            return epoch;
        }
        HeaderSnapshotManifest manifest = Get<HeaderSnapshotManifest>(c, tx, SnapshotKind, owner, folderKey);
        if (manifest is not null) {
            return manifest.Epoch;
        }
        using SqliteCommand command = Command(c, tx, "SELECT item_key,protected_value FROM provider_items WHERE kind='header' AND owner=$o AND item_key>=$s AND item_key<$e ORDER BY item_key DESC LIMIT 1;",
            new (string, object)[] { ("$o", owner), ("$s", folderKey + "/"), ("$e", folderKey + "/~") });
        using SqliteDataReader reader = command.ExecuteReader();
        // The range runs from folderKey + "/" up to folderKey + "/~", and descending order with
        // LIMIT 1 selects the greatest key in it.
        return reader.Read()
            ? Decode<ProviderHeader>((byte[])reader[1], "header", owner, reader.GetString(0)).UidValidity
            : 0u;
    }
}
