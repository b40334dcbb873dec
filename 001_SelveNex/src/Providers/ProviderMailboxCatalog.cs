using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Text;
using System.Data;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using Microsoft.Data.Sqlite;
using MimeKit;
using SelveNex.Intelligence;
using SelveNex.LocalStore;

namespace SelveNex.Providers
{
    internal sealed partial class ProviderMailboxCatalog : IAsyncDisposable
    {
        private void Put<T>(SqliteConnection c, SqliteTransaction tx, string kind,
            string owner, string key, T value)
        {
            // The serialized plaintext is zeroed in the finally block even when the size check or
            // encryption throws.
            var plain = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(value, Json);
            try
            {
                // Values above 1 MiB (1048576 bytes) of JSON are rejected before encryption or any
                // write.
                if (plain.Length > 1024 * 1024) throw new ProviderMailboxException("metadata_limit");
                // The protection context binds the ciphertext to kind, owner and key, so a value
                // copied under another row identity will not decode as that row.
                var encrypted = _protection.Protect(plain, $"provider-catalog/{kind}/{owner}/{key}");
                using var command = Command(c, tx, """
                    INSERT INTO provider_items(kind,owner,item_key,protected_value) VALUES($kind,$owner,$key,$value)
                    ON CONFLICT(kind,owner,item_key) DO UPDATE SET protected_value=excluded.protected_value;
                    """, ("$kind", kind), ("$owner", owner), ("$key", key),
                    ("$value", encrypted));
                command.ExecuteNonQuery();
#if SELVENEX_OLDER_CONNECTION_SAVE
                // IndexExplicitRemoval belongs to the same fuller design and is declared nowhere.
                if (kind == "explicit-state-v1" && value is ProviderExplicitState state)
                {
                    IndexExplicitRemoval(c, tx, owner, key, state, encrypted);
                }
#endif
                // Writing any removal job, chunk or index version drops the cached removal index
                // for this transaction and marks it dirty, so later reads in the same transaction
                // rebuild it.
                if (kind is RemovalJobs or RemovalChunks or RemovalIndexVersion)
                {
                    _pendingRemovalIndexes.Remove(tx);
                    _pendingRemovalDirty.GetValue(tx, _ => new object());
                }
                // A new folder epoch invalidates the per-transaction epoch cache.
                if (kind == "folder-current-epoch") _pendingRemovalEpochs.Remove(tx);
                // Only headers with a positive Gmail message id get a Gmail index entry; null or
                // zero ids are skipped.
                if (kind == "header" && value is ProviderHeader gmailHeader &&
                    gmailHeader.GmailMessageId is > 0)
                {
                    IndexGmailHeader(c, tx, owner, key, gmailHeader);
                }
            }
            finally
            {
                System.Security.Cryptography.CryptographicOperations.ZeroMemory(plain);
            }
        }
        internal Task<IReadOnlyList<ProviderMailbox>> MailboxesAsync(CancellationToken token) =>
            RunRead<IReadOnlyList<ProviderMailbox>>(c =>
            {
                // Read transactions are opened deferred so the read-only connection takes no write
                // lock.
                using var tx = c.BeginTransaction(true);
                var boxes = ReadMailboxProfiles(c, tx, includeRemoved: false);
                MailboxPresentationPreferences preferences;
                try
                {
                    preferences = ReadMailboxPresentation(c, tx, boxes);
                }
                catch (ProviderMailboxException error) when (error.Code == "mailbox_presentation_corrupt")
                {
                    // A damaged presentation singleton is not mailbox evidence;
                    // retain the validated profiles in their existing order.
                    preferences = LegacyMailboxPresentation(boxes);
                }
                return OrderMailboxes(boxes, preferences);
            }, token, true);
        internal Task SaveConnectionAsync(ProviderMailbox box,
            IReadOnlyList<ProviderFolder> folders, CancellationToken token,
            DateTimeOffset? folderObservationStartedAt = null) =>
            Run(c =>
            {
                using var tx = c.BeginTransaction();
                // The whole check and write run inside one write transaction, so the
                // duplicate-address test and the save cannot interleave with another writer.
                var profile = ReadMailboxProfiles(c, tx, includeRemoved: false);
                var owner = Key(box.Id);
                // A removed mailbox stays removed; it is never saved as active again.
                if (Get<RemovedMailboxProfile>(c, tx, RemovedMailboxKind, owner, Key(box.ConnectionId)) is not null)
                    throw new ProviderMailboxException("mailbox_removed");
                // Another active profile with the same trimmed address, compared
                // case-insensitively, blocks the save.
                if (profile.Any(x => x.Id != box.Id &&
                        string.Equals(x.Address.Trim(), box.Address.Trim(),
                            StringComparison.OrdinalIgnoreCase)))
                {
                    throw new ProviderMailboxException("duplicate_active_address");
                }
                var replaced = profile.FirstOrDefault(x => x.Id == box.Id);
                // A new mailbox joins the end of the saved order.
                if (replaced is null) AppendMailboxPresentation(c, tx, box);
                else if (replaced.ConnectionId != box.ConnectionId)
                    Execute(c, tx, "DELETE FROM provider_items WHERE kind='mailbox' AND owner=$o AND item_key=$k;",
                        ("$o", owner), ("$k", Key(replaced.ConnectionId)));
                Put(c, tx, "mailbox", owner, Key(box.ConnectionId), box);

                // A profile-only save with no folders commits here and skips all folder limits.
                if (folders.Count == 0) { tx.Commit(); return true; }

                // Any folder carrying ObservedAt marks the list as a complete server inventory,
                // which triggers limit checks, history completion and folder replacement.
                bool wholeInventory = folders.Any(x => x.ObservedAt is not null);
                if (wholeInventory)
                {
                    // Refresh may discover several new mailbox folders. Enforce
                    // the total cache and per-mailbox limits before any fold or
                    // mail write so an initial mailbox with more than 5000
                    // folders cannot commit a partial snapshot.
                    var replacements = folders.ToDictionary(
                        x => FolderKey(box, x.Path), StringComparer.Ordinal);
                    int after = 0;
                    // The page scan starts at the smallest incoming folder key; with after=0 the
                    // first page includes that key itself, after=1 later pages resume strictly
                    // past the last key read.
                    var cursor = folders.Min(x => FolderKey(box, x.Path));
                    while (true)
                    {
                        using var page = Command(c, tx, """
                            SELECT item_key FROM provider_items
                            WHERE kind=$kind AND owner=$owner
                              AND (item_key>$cursor OR
                                   (item_key=$cursor AND CAST($after AS INTEGER)=0))
                            ORDER BY item_key LIMIT 513;
                            """, ("$kind", FolderKind), ("$owner", Key(box.Id)),
                            ("$cursor", cursor), ("$after", after));
                        using var keys = page.ExecuteReader();
                        var fetched = new List<string>();
                        while (keys.Read()) fetched.Add(keys.GetString(0));
                        // A single page holds at most 513 keys, so this trips only when the limit
                        // is below 513; the running count below catches larger totals.
                        if (fetched.Count > ManagedMailboxFolderLimit)
                        {
                            throw new ProviderMailboxException("folder_limit");
                        }
                        foreach (var fetchedKey in fetched)
                        {
                            // Keys already stored and also incoming are counted once; stored keys
                            // absent from the incoming set are added as null placeholders so the
                            // total reflects folders that survive the fold.
                            if (!replacements.Remove(fetchedKey, out _))
                            {
                                if (replacements.Count + 1 > ManagedMailboxFolderLimit)
                                {
                                    throw new ProviderMailboxException("folder_limit");
                                }
                                replacements[fetchedKey] = null!;
                            }
                            cursor = fetchedKey;
                        }
                        after = 1;
                        // A short page means the key range is exhausted; a full 513-row page may
                        // have more rows after the cursor.
                        if (fetched.Count < 513) break;
                    }

                    // The complete replacement must be counted with observed
                    // duplicates before any provider item is written.
                    if (replacements.Count > ManagedMailboxFolderLimit)
                        throw new ProviderMailboxException("folder_limit");
                }

                var saved = ReadSavedFolders(c, tx, box);
                foreach (var folder in folders)
                {
                    var resolved = folder with
                    {
                        IconKey = string.Equals(folder.Path, "INBOX",
                            StringComparison.OrdinalIgnoreCase) ? "inbox" : folder.IconKey
                    };
                    var reusable = saved.FirstOrDefault(x => x.Path == folder.Path);
                    // A folder that was not observed keeps its counters only when a prior profile of
                    // the same server account exists.
                    bool usableReplace = folder.ObservedAt is not null || replaced is not null && Authorities(replaced, box);
                    // Without a usable replacement, cached counters come from the saved folder, or
                    // are reset to zero when none is saved, so a partial list never invents server
                    // counts.
                    Put(c, tx, FolderKind, owner, FolderKey(box, folder.Path), usableReplace ? resolved :
                        reusable is null ? resolved with
                        {
                            Exists = false, UidValidity = 0, Unread = 0, Unseen = null
                        } : resolved with
                        {
                            Exists = reusable.Exists,
                            UidValidity = reusable.UidValidity,
                            Unread = reusable.Unread,
                            Unseen = reusable.Unseen
                        });
                    if (wholeInventory)
                    {
                        // Never advertise a completed folder as backfilling.
                        Put(c, tx, HistoryKind, owner, FolderKey(box, folder.Path), new ProviderHistoryCoverage
                        {
                            Folder = folder.Path, Attempts = 1, LastState = ProviderHistoryCoverage.Complete,
                            ExactMinimumUid = 1
                        });
                    }
                }
                // Folder replacement runs last so every incoming folder row exists before stale
                // ones are dropped.
                if (wholeInventory) ReplaceMailboxFolders(c, tx, box, folders.Select(x => x.Path));
                tx.Commit();
                return true;
            }, token);
#if SELVENEX_OLDER_CONNECTION_SAVE
        // The fuller save below names members declared nowhere (ValidateSnapshotProfile,
        // ProviderMailboxEnabled, ProviderMailboxActive, SaveMailboxPresentation, RequirePurposeBudget,
        // InvalidateAcceptedSearchResults, Candidate, NextName, ClearDestructiveWorkForIdentityChange,
        // RequireUnreadRebuildBudget, FolderAppearance, ApplyPreferences, FolderPresentation and the
        // presentation's Remainder), so the save above is built in its place and this one stays out.
        internal Task SaveConnectionAsync(ProviderMailbox box,
            IReadOnlyList<ProviderFolder> folders, CancellationToken token,
            DateTimeOffset? folderObservationStartedAt = null) =>
            Run(c =>
            {
                using var tx = c.BeginTransaction();
                // The whole check and write run inside one write transaction, so the
                // duplicate-address test and the save cannot interleave with another writer.
                var profile = ReadMailboxProfiles(c, tx, installRemainder: true);
                ValidateSnapshotProfile(box, profile);
                // Only an enabled mailbox is tested; another active profile with the same trimmed
                // address, compared case-insensitively, blocks the save.
                if (ProviderMailboxEnabled(box) &&
                    profile.Any(x => x.Id != box.Id && ProviderMailboxActive(x) &&
                        string.Equals(x.Address.Trim(), box.Address.Trim(),
                            StringComparison.OrdinalIgnoreCase)))
                {
                    throw new ProviderMailboxException("duplicate_active_address");
                }
                MailboxPresentationPreferences preferences;
                try
                {
                    preferences = ReadMailboxPresentation(c, tx, profile);
                }
                catch (ProviderMailboxException error) when (error.Code == "mailbox_presentation_corrupt")
                {
                    // Retain the validated profile order and replace the
                    // damaged presentation record in this same transaction.
                    preferences = LegacyMailboxPresentation(profile);
                    SaveMailboxPresentation(c, tx, preferences);
                }
                var replaced = profile.FirstOrDefault(x => x.Id == box.Id);
                var owner = Key(box.Id);

                // A changed connection revision consumes one unit of the connection-mutation
                // budget and drops accepted search results before anything else is written.
                if (replaced != null && replaced.ConnectionRevision != box.ConnectionRevision)
                {
                    RequirePurposeBudget(c, tx,
                        ConnectionMutationPurpose, ConnectionMutationLabel,
                        expectedCount: 1);
                    InvalidateAcceptedSearchResults(c, tx, box);
                }
                // When authorities differ, destructive work is cleared and, if name or colour
                // changed, a fresh non-clashing name is picked.
                if (replaced != null && !Authorities(replaced, box))
                {
                    SaveMailboxPresentation(c, tx,
                        replaced.Name == box.Name &&
                        replaced.AppearanceColor == box.AppearanceColor
                            ? new(Candidate(box, box.Name), preferences.Remainder)
                            : new(Candidate(box, NextName(profile, preferences.Order, box.Name)),
                           preferences.Remainder));
                    ClearDestructiveWorkForIdentityChange(c, tx, box, cancelUsable: false);
                }
                else
                {
                    // replaced is null for a new mailbox, so this branch always saves presentation
                    // for it.
                    if (replaced?.Name != box.Name ||
                        !string.Equals(replaced.AppearanceColor, box.AppearanceColor,
                            StringComparison.Ordinal) ||
                        replaced.HistoryEnabled != box.HistoryEnabled)
                    {
                        SaveMailboxPresentation(c, tx,
                            new(box with
                            {
                                Name = replaced?.Name is { } existing &&
                                    profile.Count(x => x.Id != box.Id &&
                                        x.Name.Equals(box.Name, StringComparison.OrdinalIgnoreCase)) == 1
                                    ? existing : NextName(profile, preferences.Order, box.Name)
                            }, preferences.Remainder));
                    }
                    // Toggling history also clears pending destructive work for this mailbox.
                    if (replaced?.HistoryEnabled != box.HistoryEnabled) ClearDestructiveWorkForIdentityChange(c, tx, box, false);
                }

                // A profile-only save with no folders commits here and skips all folder limits.
                if (folders.Count == 0) { tx.Commit(); return true; }

                // Any folder carrying ObservedAt marks the list as a complete server inventory,
                // which triggers limit checks, history completion and folder replacement.
                bool wholeInventory = folders.Any(x => x.ObservedAt is not null);
                if (wholeInventory)
                {
                    // Refresh may discover several new mailbox folders. Enforce
                    // the total cache and per-mailbox limits before any fold or
                    // mail write so an initial mailbox with more than 5000
                    // folders cannot commit a partial snapshot.
                    var replacements = folders.ToDictionary(
                        x => FolderKey(box, x.Path), StringComparer.Ordinal);
                    int after = 0;
                    // The page scan starts at the smallest incoming folder key; with after=0 the
                    // first page includes that key itself, after=1 later pages resume strictly
                    // past the last key read.
                    var cursor = folders.Min(x => FolderKey(box, x.Path));
                    while (true)
                    {
                        using var page = Command(c, tx, """
                            SELECT item_key FROM provider_items
                            WHERE kind=$kind AND owner=$owner
                              AND (item_key>$cursor OR
                                   (item_key=$cursor AND CAST($after AS INTEGER)=0))
                            ORDER BY item_key LIMIT 513;
                            """, ("$kind", FolderKind), ("$owner", Key(box.Id)),
                            ("$cursor", cursor), ("$after", after));
                        using var keys = page.ExecuteReader();
                        var fetched = new List<string>();
                        while (keys.Read()) fetched.Add(keys.GetString(0));
                        // A single page holds at most 513 keys, so this trips only when the limit
                        // is below 513; the running count below catches larger totals.
                        if (fetched.Count > ManagedMailboxFolderLimit)
                        {
                            throw new ProviderMailboxException("folder_limit");
                        }
                        foreach (var fetchedKey in fetched)
                        {
                            // Keys already stored and also incoming are counted once; stored keys
                            // absent from the incoming set are added as null placeholders so the
                            // total reflects folders that survive the fold.
                            if (!replacements.Remove(fetchedKey, out _))
                            {
                                if (replacements.Count + 1 > ManagedMailboxFolderLimit)
                                {
                                    throw new ProviderMailboxException("folder_limit");
                                }
                                replacements[fetchedKey] = null!;
                            }
                            cursor = fetchedKey;
                        }
                        after = 1;
                        // A short page means the key range is exhausted; a full 513-row page may
                        // have more rows after the cursor.
                        if (fetched.Count < 513) break;
                    }

                    // The complete replacement must be counted with observed
                    // duplicates before any provider item is written.
                    if (replacements.Count > ManagedMailboxFolderLimit)
                        throw new ProviderMailboxException("folder_limit");
                    if (replaced is not null &&
                        (replaced.ConnectionRevision != box.ConnectionRevision ||
                         replaced.Name != box.Name))
                    {
                        // Renames or revision changes with a full inventory must fit the
                        // unread-rebuild budget before folders are written.
                        RequireUnreadRebuildBudget(c, tx, box, replacements);
                    }
                }

                var saved = ReadSavedFolders(c, tx, box);
                foreach (var folder in folders)
                {
                    var appearance = FolderAppearance(box, folder.Path);
                    var resolved = folder with
                    {
                        IconKey = string.Equals(folder.Path, "INBOX",
                            StringComparison.OrdinalIgnoreCase) ? "inbox" : appearance.Icon,
                        Color = appearance.Color
                    };
                    var reusable = saved.FirstOrDefault(x => x.Path == folder.Path);
                    // replaced! assumes a prior profile exists whenever no folder is observed; a
                    // non-observed save for a new mailbox would dereference null.
                    bool usableReplace = folder.ObservedAt is not null || Authorities(replaced!, box);
                    // Without a usable replacement, cached counters come from the saved folder, or
                    // are reset to zero when none is saved, so a partial list never invents server
                    // counts.
                    Put(c, tx, FolderKind, owner, FolderKey(box, folder.Path), usableReplace ? resolved :
                        reusable is null ? resolved with
                        {
                            Exists = false, UidValidity = 0, Unread = 0, Unseen = null
                        } : resolved with
                        {
                            Exists = reusable.Exists,
                            UidValidity = reusable.UidValidity,
                            Unread = reusable.Unread,
                            Unseen = reusable.Unseen
                        });
                    ApplyPreferences(c, tx, box, resolved.Path, FolderPresentation(
                        box, resolved.Path, folder.ObservedAt is not null ||
                        (usableReplace && replaced is not null &&
                             SameServer(replaced, box) && replaced.Address == box.Address),
                        DateTimeOffset.UtcNow, observationStartedAt: folderObservationStartedAt));
                    if (wholeInventory)
                    {
                        // Never advertise a completed folder as backfilling.
                        Put(c, tx, HistoryKind, owner, FolderKey(box, folder.Path), new ProviderHistoryCoverage
                        {
                            Folder = folder.Path, Attempts = 1, LastState = ProviderHistoryCoverage.Complete,
                            ExactMinimumUid = 1
                        });
                    }
                }
                // Folder replacement runs last so every incoming folder row exists before stale
                // ones are dropped.
                if (wholeInventory) ReplaceMailboxFolders(c, tx, box, folders.Select(x => x.Path));
                tx.Commit();
                return true;
            }, token);
#endif
        internal Task<IReadOnlyList<ProviderFolder>> FoldersAsync(ProviderMailbox box,
            CancellationToken token) => RunRead<IReadOnlyList<ProviderFolder>>(c =>
            {
                using var tx = c.BeginTransaction(true);
                return ReadSavedFolders(c,tx,box);
            }, token, true);
        private ProviderFolder[] ReadSavedFolders(SqliteConnection c,
            SqliteTransaction tx, ProviderMailbox box)
        {
            // Folder keys for this connection sort between "id/" and "id/~", since '~' sorts after
            // the key characters used.
            var start = Key(box.ConnectionId) + '/'; var end = start + '~';
            using var command = Command(c, tx, """
                SELECT item_key,protected_value FROM provider_items
                WHERE kind='folder' AND owner=$owner AND item_key>=$start AND item_key<$end
                ORDER BY item_key LIMIT 5001;
                """, ("$owner", Key(box.Id)), ("$start", start), ("$end", end));
            using var reader = command.ExecuteReader();
            var folders = new List<ProviderFolder>();
            while (reader.Read())
            {
                string folderKey = reader.GetString(0);
                var folder = Decode<ProviderFolder>(
                    (byte[])reader.GetValue(1), "folder", Key(box.Id), folderKey);
                // A stored folder whose path does not map back to its own key means a row was
                // moved or mixed up, so the read fails rather than returning it.
                if (FolderKey(box, folder.Path) != folderKey)
                {
                    throw new ProviderMailboxException("identity_conflict");
                }
                folders.Add(folder);
            }
            if (folders.Count > 5000)
                throw new ProviderMailboxException("folder_limit");
            return folders.OrderBy(x => x.Path, StringComparer.Ordinal).ToArray();
        }
        internal Task<ProviderFolder> KnownFolderAsync(ProviderMailbox box, string path,
            CancellationToken token) => RunRead(c =>
        {
            using var tx = c.BeginTransaction(true);
            var folder = Get<ProviderFolder>(c, tx, "folder", Key(box.Id), FolderKey(box, path));
            if (folder is not null && folder.Path != path)
            {
                throw new ProviderMailboxException("identity_conflict");
            }
            return folder;
        }, token, true);
        internal Task<bool> SaveHeadersAsync(ProviderMailbox box,
            IEnumerable<ProviderHeader> headers, CancellationToken token,
            DateTimeOffset? observedAt = null,
            ProviderHeaderSnapshot? targetedSnapshot = null) => Run(c =>
        {
            using var tx = c.BeginTransaction();
            int n = 0; bool changed = false;
            bool gmailBox = HasGmailTrashStates(c, tx, box);
            if (targetedSnapshot is { } targeted)
            {
                // An on-demand fetch has not completed its server snapshot. Redeem
                // the exact profile/folder generation token in the commit
                // transaction, before an unconfigured token can insert anything.
                RequireActiveProfile(c, tx, box);
                var current = Get<uint>(
                    c, tx, "folder-current-epoch", Key(box.Id), FolderKey(box, targeted.Folder));
                // A current epoch of 0 means no generation is recorded yet, and the targeted
                // snapshot is accepted.
                if (current is not 0 && current != targeted.UidValidity)
                    throw new ProviderMailboxException("identity_changed");
            }
            var validityFloors = new Dictionary<(string Folder, uint UidValidity), uint?>();
            foreach (var input in headers)
            {
                // Pages are capped at 500 headers; a zero uid or uidvalidity, or any source issue
                // other than "source_unavailable", rejects the whole page.
                if (++n > 500 || input.Uid == 0 || input.UidValidity == 0 ||
                    input.SourceIssue is not (null or "source_unavailable"))
                {
                    throw new ProviderMailboxException("invalid_page");
                }
                // Gmail headers with a usable source must carry a positive Gmail message id.
                if (box.IsGmail && input.SourceIssue is null &&
                    input.GmailMessageId is not > 0) throw new ProviderMailboxException("gmail_identity_unavailable");
                var validityKey = (input.Folder, input.UidValidity);
                if (!validityFloors.TryGetValue(validityKey, out var floor))
                {
                    // The live UID floor is looked up once per folder and uidvalidity pair per
                    // page.
                    validityFloors[validityKey] = floor = LiveFolderUidFloor(
                        c, tx, box, FolderKey(box, input.Folder), input.UidValidity, observedAt);
                }
                // A null floor or a UID below it means the header belongs to a dead generation or
                // range and is skipped silently.
                if (floor is not { } liveFloor || input.Uid < liveFloor) continue;
                string key = HeaderKey(box, input);
                var existing = Get<ProviderHeader>(c, tx, "header", Key(box.Id), key);
                var merged = FenceStartupFlags(
                    box,
                    PreserveUnavailableHeader(input, existing), existing, observedAt);
                if (existing is not null && (existing.Folder != input.Folder ||
                    existing.Uid != input.Uid || existing.UidValidity != input.UidValidity))
                    throw new ProviderMailboxException("identity_conflict");
                if (existing?.GmailMessageId is > 0 && merged.GmailMessageId != existing.GmailMessageId)
                    throw new ProviderMailboxException("identity_conflict");
                // A linked original fixes the exact size; a different exact size means a different
                // message under the same identity.
                if (existing?.StoredMessageId is not null &&
                    existing.SizeIsExact && merged.SizeIsExact &&
                    existing.Size != merged.Size) throw new ProviderMailboxException("original_mismatch");
                // StoredMessageId is carried over from the existing row so a header refresh never
                // unlinks a downloaded original.
                var updated = ApplyReadState(c, tx, box, merged with {
                    StoredMessageId = existing?.StoredMessageId }, observedAt, gmailBox);
                if (existing != updated)
                {
                    Put(c, tx, "header", owner: Key(box.Id), key, updated);
                    changed = true;
                    // Replaying a projection after a crashed location edit must
                    // preserve the user's old->new read-state transition.
                    if (HasPendingFolderRemoval(c, tx, box, FolderKey(box, input.Folder)) &&
                        !HasUnspentDestinationUnread(c, tx, box, FolderKey(box, input.Folder)) &&
                        !PendingFolderRemoval(c, tx, box, updated) &&
                        Get<ProviderExplicitState>(
                            c, tx, "explicit-state-v1", Key(box.Id), key)?.Removed is not true)
                    {
                        // Delta is +1, 0 or -1: unread->read gives -1, read->unread +1.
                        AdjustFolderUnread(c, tx, box, input.Folder,
                            (updated.Unread ? 1 : 0) - ((existing?.Unread ?? false) ? 1 : 0),
                            observedUidValidity: input.UidValidity);
                    }
                }
                string epochKey = FolderKey(box, input.Folder);
                // The folder epoch is rewritten only when it differs, keeping unchanged pages from
                // writing it.
                if (Get<uint>(c, tx, "folder-current-epoch", Key(box.Id), epochKey) !=
                    input.UidValidity)
                    Put(c, tx, "folder-current-epoch", Key(box.Id), epochKey, input.UidValidity);
            }
            token.ThrowIfCancellationRequested(); tx.Commit(); return changed;
        }, token);
        internal Task<IReadOnlyList<ProviderHeader>> HeadersAsync(ProviderMailbox box,
            string folder, string? before, CancellationToken token) => RunRead<IReadOnlyList<ProviderHeader>>(c =>
        {
            using var tx = c.BeginTransaction(true);
            var canonicalFolder = FolderKey(box, folder);
            var folderPrefix = canonicalFolder + '/'; var start = folderPrefix;
            // Keys sort by uid under the folder prefix, so a "before" key pages backwards from
            // that point.
            string end = before is null ? folderPrefix + '~' : folderPrefix + before;
            // An unfenced load covers only the current uidvalidity generation. During a
            // crashed folder deletion, limit it to the replacement folder's new,
            // uniquely allocated UIDs above the destination floor so that two
            // different folders with the same name can never merge or duplicate.
            if (Get<DeletedFolder>(c, tx, DeletedFolderKind, Key(box.Id), canonicalFolder) is not null)
            {
                var currentEpoch = Get<uint>(c, tx, "folder-current-epoch", Key(box.Id), canonicalFolder);
                var floor = LiveFolderUidFloor(c, tx, box, canonicalFolder, currentEpoch);
                if (floor is not { } destinationFloor) return Array.Empty<ProviderHeader>();

                // Ten-digit zero padding makes numeric order equal ordinal key order; epoch 42
                // becomes "0000000042".
                var generation = folderPrefix + currentEpoch.ToString("D10", System.Globalization.CultureInfo.InvariantCulture) + '/';
                start = generation + destinationFloor.ToString(
                    "D10", System.Globalization.CultureInfo.InvariantCulture);
                // The end bound is narrowed to the current generation only when it lies inside the
                // caller's range.
                if (string.CompareOrdinal(generation + '~', end) < 0) end = generation + '~';
            }
            using var command = Command(c, tx, """
                SELECT item_key,protected_value FROM provider_items WHERE kind='header' AND owner=$owner
                AND item_key>=$start AND item_key<$end ORDER BY item_key DESC LIMIT 50;
                """, ("$owner", Key(box.Id)), ("$start", start), ("$end", end));
            using var reader = command.ExecuteReader();
            var rows = new List<ProviderHeader>();
            while (reader.Read())
            {
                string itemKey = reader.GetString(0);
                var item = Decode<ProviderHeader>(
                    (byte[])reader.GetValue(1), "header", Key(box.Id), itemKey);
                if (HeaderKey(box, item) != itemKey || item.Folder != folder)
                    throw new ProviderMailboxException("identity_conflict");
                if (Get<ProviderExplicitState>(c, tx, "explicit-state-v1", Key(box.Id), itemKey)
                        ?.Removed != true &&
                    !PendingFolderRemoval(c, tx, box, item)) rows.Add(item);
            }
            return rows;
        }, token, true);
        internal Task<ProviderHeader> HeaderAsync(ProviderMailbox box, ProviderHeader header,
            CancellationToken token) => RunRead(c =>
        {
            using var tx = c.BeginTransaction(true);
            var projected = Get<ProviderHeader>(c, tx, "header", Key(box.Id), HeaderKey(box, header)) ??
                throw new ProviderMailboxException("not_cached");
            if (projected.Folder != header.Folder || projected.Uid != header.Uid ||
                projected.UidValidity != header.UidValidity)
                throw new ProviderMailboxException("identity_conflict");
            return projected;
        }, token, true);
        internal Task<IReadOnlyList<ProviderHeader>> HeadersAsync(ProviderMailbox box,
            IReadOnlyList<ProviderHeader> identities, CancellationToken token) => RunRead<IReadOnlyList<ProviderHeader>>(c =>
        {
            // Identity lookups accept 1 to 50 headers per call.
            if (identities.Count is < 1 or > 50) throw new ProviderMailboxException("invalid_page");
            using var tx = c.BeginTransaction(true);
            var rows = new List<ProviderHeader>(identities.Count);
            var validityFloors = new Dictionary<(string, uint), uint?>();
            foreach (var header in identities)
            {
                var validityKey = (header.Folder, header.UidValidity);
                if (!validityFloors.TryGetValue(validityKey, out var floor))
                {
                    validityFloors[validityKey] = floor = LiveFolderUidFloor(
                        c, tx, box, FolderKey(box, header.Folder), header.UidValidity);
                }
                // Identities below the live floor are dropped from the result instead of failing.
                if (floor is not { } liveFloor || header.Uid < liveFloor) continue;
                ProviderHeader projected = Get<ProviderHeader>(c, tx, "header", Key(box.Id), HeaderKey(box, header)) ??
                            throw new ProviderMailboxException("not_cached");
                if (projected.Folder != header.Folder || projected.Uid != header.Uid ||
                    projected.UidValidity != header.UidValidity)
                    throw new ProviderMailboxException("identity_conflict");
                if (Get<ProviderExplicitState>(c, tx, "explicit-state-v1", Key(box.Id),
                        HeaderKey(box, projected))?.Removed != true &&
                    !PendingFolderRemoval(c, tx, box, projected)) rows.Add(projected);
            }
            return rows;
        }, token, false);
        internal Task LinkOriginalAsync(ProviderMailbox box, ProviderHeader header,
            Guid messageId, CancellationToken token) => Run(c =>
        {
            using var tx = c.BeginTransaction();
            string key = HeaderKey(box, header);
            var projected = Get<ProviderHeader>(c, tx, "header", Key(box.Id), key) ??
                throw new ProviderMailboxException("not_cached");
            if (projected.Folder != header.Folder || projected.Uid != header.Uid ||
                projected.UidValidity != header.UidValidity ||
                projected.StoredMessageId is { } existing && existing != messageId)
                throw new ProviderMailboxException("identity_conflict");
            Put(c, tx, "header", Key(box.Id), key, projected with { StoredMessageId = messageId });
            LinkGmailOriginal(c, tx, box, projected, messageId); token.ThrowIfCancellationRequested();
            tx.Commit(); return true;
        }, token);
        private async Task<T> Run<T>(Func<SqliteConnection, T> action, CancellationToken token)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // The gate admits one writer at a time; it is released in finally even when the action
            // throws.
            await _gate.WaitAsync(token).ConfigureAwait(false);
            try
            {
                return await Task.Run(() =>
                {
                    token.ThrowIfCancellationRequested();
                    ObjectDisposedException.ThrowIf(_disposed, this);
                    // In read-only coverage mode writes run on a fresh read-only, query_only
                    // connection, so any write attempt fails inside SQLite.
                    if (_readOnlyCoverage)
                    {
                        using var coverage = new SqliteConnection(new SqliteConnectionStringBuilder
                        {
                            DataSource = _path, Mode = SqliteOpenMode.ReadOnly,
                            Pooling = false,
                            DefaultTimeout = 5
                        }.ToString());
                        coverage.Open();
                        using var execution = coverage.CreateCommand();
                        execution.CommandText = "PRAGMA query_only=ON;";
                        execution.ExecuteNonQuery();
                        return action(coverage);
                    }
                    if (_writer is null)
                    {
                        var writer = new SqliteConnection(new SqliteConnectionStringBuilder
                        {
                            DataSource = _path, Mode = SqliteOpenMode.ReadWriteCreate,
                            Pooling = false,
                            DefaultTimeout = 5
                        }.ToString());
                        try
                        {
                            writer.Open();
                            using var durability = writer.CreateCommand();
                            // synchronous=FULL makes each committed write durable before the
                            // commit returns.
                            durability.CommandText = "PRAGMA synchronous=FULL;";
                            durability.ExecuteNonQuery();
                            _writer = writer;
                        }
                        catch
                        {
                            writer.Dispose();
                            throw;
                        }
                    }
                    return action(_writer);
                }, token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { throw; }
            catch (ProviderMailboxException) { throw; }
            catch (SelveNex.Intelligence.SearchChangedException) { throw; }
            catch { throw new ProviderMailboxException("local_store_unavailable"); }
            finally { _gate.Release(); }
        }

        internal Task LinkOriginalsAsync(ProviderMailbox box,
            IReadOnlyList<(ProviderHeader Header, Guid MessageId)> originals,
            CancellationToken token) => Run(c =>
            {
                if (originals.Count is < 1 or > 50) throw new ProviderMailboxException("invalid_page");
                using var tx = c.BeginTransaction();
                RequireProfile(c, tx, box);
                foreach (var (header, messageId) in originals)
                {
                    string key = HeaderKey(box, header);
                    var projected = Get<ProviderHeader>(c, tx, "header", Key(box.Id), key) ??
                        throw new ProviderMailboxException("not_cached");
                    // An empty Guid is never accepted as a linked original.
                    if (messageId == Guid.Empty || projected.Folder != header.Folder || projected.Uid != header.Uid ||
                        projected.UidValidity != header.UidValidity ||
                        projected.StoredMessageId is { } existing && existing != messageId)
                        throw new ProviderMailboxException("identity_conflict");
                    Put(c, tx, "header", Key(box.Id), key, projected with { StoredMessageId = messageId });
                    LinkGmailOriginal(c, tx, box, projected, messageId);
                }
                token.ThrowIfCancellationRequested(); tx.Commit(); return true;
            }, token);

        private async Task<T> RunRead<T>(Func<SqliteConnection, T> action, CancellationToken token,
            bool foreground = false)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // Foreground reads use their own pool, so they are not queued
            // behind plain reads.
            var readers = foreground ? _foregroundReaders : _readers;
            await readers.WaitAsync(token).ConfigureAwait(false);
            try
            {
                ObjectDisposedException.ThrowIf(_disposed, this);
                return await Task.Run(() =>
                {
                    token.ThrowIfCancellationRequested();
                    using var connection = new SqliteConnection(new SqliteConnectionStringBuilder
                    {
                        DataSource = _path,
                        Mode = SqliteOpenMode.ReadOnly,
                        Pooling = false,
                        DefaultTimeout = 5
                    }.ToString());
                    connection.Open();
                    if (_readOnlyCoverage)
                    {
                        using var coverage = connection.CreateCommand();
                        coverage.CommandText = "PRAGMA query_only=ON;";
                        coverage.ExecuteNonQuery();
                    }
                    return action(connection);
                }, token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { throw; }
            catch (ProviderMailboxException) { throw; }
            catch (SelveNex.Intelligence.SearchChangedException) { throw; }
            catch { throw new ProviderMailboxException("local_store_unavailable"); }
            finally { readers.Release(); }
        }
        private void SaveRemovalChunk(SqliteConnection c, SqliteTransaction tx,
            FolderRemovalJob parent, FolderRemovalChunk chunk)
        {
            Put(c, tx, RemovalChunks, Key(parent.Mailbox.Id),
                RemovalChunkKey(parent.Mailbox, parent.Operation, chunk.Index), chunk);
        }

        private void SaveDeferredParent(SqliteConnection c, SqliteTransaction tx, FolderRemovalJob parent)
        {
            Put(c, tx, RemovalJobs, Key(parent.Mailbox.Id), RemovalKey(parent.Mailbox, parent.Operation),
                parent with { DeferredRevision = checked(parent.DeferredRevision + 1) });
            BumpRemovalIndex(c, tx, parent.Mailbox);
        }
    }
}
