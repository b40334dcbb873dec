using Microsoft.Data.Sqlite;
using SelveNex.Intelligence;
using System.Buffers;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Channels;

namespace SelveNex.Providers;

internal sealed partial class ProviderMailboxCatalog : IAsyncDisposable
{
   private sealed partial class PointSearchMembership
   {
      private sealed partial record Scope
      {
      }
   }

   /// A content-stamp-driven paging page for the relevance search
   /// hydration. Unlike <see cref="HeaderMatchPage"/> the page KEEPS
   /// <see cref="HeaderSearchMatch.UId"/> attached
   /// (the read model correlates its shards with the store INSTEAD of
   /// decoding the same catalogue blobs a second time): every match is a
   /// LIVE, current, non-suppressed header, and <see cref="Through"/> is the
   /// highest STAMP integer the batch covered — the caller's own
   /// high-watermark, never a manifest UID.
   internal sealed record HeaderDeltaPage(
      List<HeaderSearchMatch> Matches,
      long Through, bool More, bool NeedsRefresh);
   internal sealed record SearchFolderInventory(ProviderMailbox Box,
      ProviderFolder[] Folders, string Fingerprint, DateTimeOffset? Stamp,
      long HeaderWatermark);
   private sealed record SearchHeaderInput(long Sequence, string Key,
      byte[] Header, byte[] State);

   /// <summary>The single search boundary active catalog reads flow
   /// through: foreground searches hold one snapshot connection for the whole
   /// query; background delivery attempts a bounded reader and yields
   /// <c>null</c> when none is available (saturation defers the attempt).</summary>
   internal sealed class SearchReadView : IDisposable, SelveNex.LocalStore.ILocalSearchReadView
   {
      private readonly ProviderMailboxCatalog _catalog;
      private readonly ProviderMailbox _box;
      private readonly SqliteConnection _db;
      private readonly SqliteTransaction _tx;
      private readonly CancellationToken _token;
      private readonly PointSearchMembership? _pointMembership;
      private bool _ownsReader;
      private readonly Dictionary<string, (uint Epoch, uint NextUid, List<uint>? Uids)> _membership =
         new(StringComparer.Ordinal);
      private readonly Dictionary<(string Folder, uint UidValidity), uint?> _folderFloors = new();
      internal SearchReadView(
         ProviderMailboxCatalog catalog, ProviderMailbox box, SqliteConnection db, SqliteTransaction tx,
         CancellationToken token, bool ownsReader = false, bool pointMembership = false)
      {
         _catalog = catalog;
         _box = box;
         _db = db;
         _tx = tx;
         _token = token;
         _ownsReader = ownsReader;
         if (pointMembership)
            _pointMembership = new(catalog, box, db, tx, token);
      }
      /// <summary>
      /// Whether a header belongs to its folder's CURRENT selection revision.
      /// Blob-materialized folders (no append-only keys) or epochs whose
      /// keys have all been vacuumed away fall back to whole-epoch
      /// membership, but never to the live UID floor: a border read that
      /// touches blobs anywhere must not erase provably vanished UIDs.
      /// </summary>
      private bool InFolder(ProviderHeader h)
      {
         if (_pointMembership is not null)
            return _pointMembership.Contains(h);
         if (!_membership.TryGetValue(h.Folder, out var epoch))
         {
            string account = Key(_box.Id),
                   folder = FolderKey(_box, h.Folder);
            var selection = _catalog.Get<ProviderFolder>(_db, _tx, "folder", account, folder);
            if (selection is null || !selection.CanOpen)
            {
               return false;
            }
            var snapshot = _catalog.Get<HeaderSnapshotManifest>(_db, _tx, SnapshotKind, account, folder);
            // Monotonic selection identity, independent of header-row
            // turnover; 0 names a beat committed without it (older
            // databases and hand-built fixtures alike), where the
            // manifest epoch is itself the complete identity.
            uint selectionEpoch = _catalog.Get<uint>(_db, _tx, "folder-current-epoch", account, folder);
            // Zero means no selection epoch was stored, so the manifest epoch stands in for it.
            if (selectionEpoch == 0)
            {
               selectionEpoch = snapshot?.Epoch ?? 0;
            }
            epoch = (
               selectionEpoch,
               snapshot?.UidNext ?? 0,
               snapshot?.Epoch == selectionEpoch
                  ? _catalog.SearchMembershipUids(
                     _db, _tx, account, folder, h.Folder, snapshot, _token)
                  : null);
            // Cached per folder for the life of this view, so every header in one query is judged
            // against the same selection.
            _membership[h.Folder] = epoch;
         }

         // Epoch 0 means no selection identity is known, so any validity passes; a null UID list
         // keeps whole-epoch membership, and UIDs at or above NextUid arrived after the snapshot,
         // so they count as members. BinarySearch assumes the list is sorted ascending.
         return
            (epoch.Epoch == 0 || epoch.Epoch == h.UidValidity) &&
            (epoch.Uids is null || h.Uid >= epoch.NextUid || epoch.Uids.BinarySearch(h.Uid) >= 0);
      }
      /// <summary>Parses the persisted native identity grammar
      /// (<c>v={validity};u={uid};f={folder}</c>) back into the folder
      /// coordinates. Returns null for anything that is not exactly that
      /// grammar against this box's namespace.</summary>
      private static ProviderHeader? SourceHeader(
         ProviderMailbox box, SelveNex.Intelligence.RetainedSearchOriginalSource? source)
      {
         if (source?.SourceNamespace != WorkMailEndpoint.SourceNamespace(box))
         {
            return null;
         }
         string id = source.SourceId;
         int uidMark = id.IndexOf(";u=", StringComparison.Ordinal);
         int folderMark = id.IndexOf(";f=", StringComparison.Ordinal);
         // The grammar requires at least one digit before ";u=" and at least one before ";f=". For
         // example, "v=7;u=42;f=INBOX" gives validity 7, UID 42 and folder INBOX. A zero validity
         // or zero UID is rejected.
         return id.StartsWith("v=", StringComparison.Ordinal) && uidMark >= 3
            && folderMark > uidMark + 3
            && uint.TryParse(id.AsSpan(2, uidMark - 2), out uint epoch)
            && uint.TryParse(id.AsSpan(uidMark + 3, folderMark - uidMark - 3), out uint uid)
            && uid > 0 && epoch > 0
               ? new(id[(folderMark + 3)..], epoch, uid, "", "", "", "", null, 0, false, false,
                  null, null, null, null, null, true)
               : null;
      }
      /// <summary>The header, shard-vs-closure suppression, and folder
      /// presentation decision from ONE header decode.</summary>
      private (ProviderHeader? Header, bool Hidden, bool Deleted, bool Removed, bool Closed) State(
         ProviderHeader identity)
      {
         string account = Key(_box.Id),
            cacheKey = HeaderKey(_box, identity);
         var stored = _catalog.Get<ProviderHeader>(_db, _tx, "header", account, cacheKey);
         // The stored row must hash back to the key it was read under; otherwise two identities
         // share one cache slot.
         if (stored is not null && HeaderKey(_box, stored) != cacheKey)
         {
            throw new ProviderMailboxException("identity_conflict");
         }

         var header = stored ?? identity;
         var state = _catalog.Get<ProviderExplicitState>(_db, _tx, "explicit-state-v1", account, cacheKey);
         if (state is not null)
         {
            header = header with
            {
               Unread = state.Unread ?? header.Unread,
               Flagged = state.Flagged ?? header.Flagged
            };
         }

         bool pending = _catalog.PendingFolderRemoval(_db, _tx, _box, header);
         bool removed = state?.Removed == true || pending;
         // A removal counts as deleted only when the header's own folder looks like deleted items.
         bool deleted = removed && MailFolderPresentation.LooksLikeDeletedFolder(identity.Folder);
         // Gmail: a permanent trash record that was never restored keeps
         // the row deleted.
         if (_box.IsGmail && header.GmailMessageId is > 0)
         {
            var expired = _catalog.Get<GmailTrashState>(
               _db, _tx, "gmail-trash-state-v1", account, GmailKey(_box, header.GmailMessageId.Value));
            if (expired is { Permanent: true, RestoredAt: null })
            {
               deleted = true;
            }
         }

         // A pending removal, or a retained removal into a deleted-items
         // destination, counts unless the row is already deleted.
         bool trashed = !deleted
            && (pending
               || state?.Removed == true && state.Destination is not null
                  && MailFolderPresentation.LooksLikeDeletedFolder(state.Destination));
         var floorKey = (identity.Folder, identity.UidValidity);
         // Floors are cached per folder and validity, so a folder reopened at a new validity is
         // looked up separately.
         if (!_folderFloors.TryGetValue(floorKey, out uint? floor))
         {
            floor = _catalog.LiveFolderUidFloor(
               _db, _tx, _box, FolderKey(_box, identity.Folder), identity.UidValidity, null);
            _folderFloors[floorKey] = floor;
         }

         // Without a live floor the folder is not open at this validity.
         bool closed = !floor.HasValue || identity.Uid < floor.Value;
         return (
            stored is null ? null : header,
            removed || closed || stored is not null && !InFolder(header),
            deleted,
            trashed,
            closed && !removed && !deleted);
      }
      /// <summary>One retained-result hydration record into a ranked-ready
      /// document, or null when suppression hides it.</summary>
      public LocalSearchDocument? Project(
         SelveNex.LocalStore.StoredMailMessage message, LocalSearchDocument document,
         LocalSearchQuery query, bool includeDeleted)
      {
         var header = SourceHeader(_box, new(message.Content.SourceNamespace, message.Content.SourceId));
         if (header is null)
         {
            // Results without a provider identity pass only in unscoped searches, and a locally
            // deleted one only when deleted items are included.
            return !query.HasFolderScope
               && (message.Folder != SelveNex.LocalStore.LocalMailFolder.Deleted || includeDeleted)
               ? document
               : null;
         }

         var suppression = State(header);
         ProviderHeader? provider = suppression.Header;
         // A closed folder's result stays visible in an unscoped search under "Local archive"
         // rather than being hidden, unless it is already in the local Deleted folder.
         if (suppression.Closed && !query.HasFolderScope
            && message.Folder != SelveNex.LocalStore.LocalMailFolder.Deleted)
         {
            if (provider is not null)
            {
               document = document.WithProviderHeader(provider);
            }

            return document.WithFolder("Local archive");
         }

         // In a folder-scoped search, an uncached identity must still belong to its folder's
         // current selection.
         if (query.HasFolderScope && provider is null && !InFolder(header))
         {
            return null;
         }

         // A hidden row shows only in an unscoped search with deleted items included, except that
         // a trash search still hides it unless it was removed. A deleted row is hidden from
         // folder-scoped and trash searches even when deleted items are included.
         bool hidden = suppression.Hidden
            && (query.HasFolderScope || !includeDeleted || query.TargetsTrash && !suppression.Removed)
            || suppression.Deleted && (query.HasFolderScope || query.TargetsTrash);
         if (hidden)
         {
            return null;
         }

         if (provider is not null)
         {
            document = document.WithProviderHeader(provider);
         }

         // In a folder-scoped search, a locally deleted result appears only if its provider folder
         // is itself a trash folder, and it is shown under that folder's name.
         if (query.HasFolderScope && message.Folder == SelveNex.LocalStore.LocalMailFolder.Deleted)
         {
            if (!SelveNex.Intelligence.LocalSearchQuery.IsTrash(header.Folder))
            {
               return null;
            }

            document = document.WithFolder(header.Folder);
         }
         else if (suppression.Hidden || message.Folder == SelveNex.LocalStore.LocalMailFolder.Deleted)
         {
            document = document.WithFolder("Deleted");
         }
         else if (message.Folder is SelveNex.LocalStore.LocalMailFolder.Drafts
            or SelveNex.LocalStore.LocalMailFolder.Junk)
         {
            document = document.WithFolder(message.Folder.ToString());
         }

         // A final guard: without deleted items included, any document whose folder field names
         // trash is dropped.
         return includeDeleted || !document.Fields.Any(f =>
            f.Field == SelveNex.Intelligence.MailSearchField.Folder
            && SelveNex.Intelligence.LocalSearchQuery.IsTrash(f.Value))
            ? document
            : null;
      }
      /// <summary>The folder's CURRENT header for one retained source.
      /// Refusals keep their own stable codes (e.g. "connection_changed"),
      /// so a revalidation window can report WHY an action is refused —
      /// anything that is merely not retrievable is refused as "not_cached".</summary>
      internal ProviderHeader Resolve(SelveNex.Intelligence.RetainedSearchSource source) =>
         CurrentSource(source) ?? throw new ProviderMailboxException("not_cached");
      /// <summary>The current, visible header for one retained source
      /// coordinate, or null when it is not cached, hidden or deleted.
      /// A source from a foreign connection is refused as
      /// "connection_changed".</summary>
      internal ProviderHeader? CurrentSource(
         SelveNex.Intelligence.RetainedSearchSource source)
      {
         if (source.ConnectionId != _box.ConnectionId)
         {
            throw new ProviderMailboxException("connection_changed");
         }

         // The bare identity holds only folder coordinates; State replaces it with the stored
         // header when one exists.
         var state = State(new(source.Folder, source.Epoch, source.Uid,
            "", "", "", "", null, 0, false, false, null, null, null, null, null, true));
         ProviderHeader? header = state.Header;
         return header is null || state.Hidden || state.Deleted ? null : header;
      }
      /// <summary>Search delivery recomputes every retained candidate
      /// against the CURRENT header instead of trusting the generation it
      /// was indexed in: close/reopen and suppression are retained-catalog
      /// truth, not committed with the header rows.</summary>
      internal bool Hidden(
         SelveNex.Intelligence.RetainedSearchHit hit, LocalSearchQuery query,
         bool includeDeleted)
      {
         if (hit.Source is { } source)
         {
            // Cross-connection sources are never delivery-visible, and hard
            // deletion removes the CATALOG rows; backlog that still names a
            // purged header must also look like suppression, never as live
            // authority.
            if (source.ConnectionId != _box.ConnectionId)
            {
               return true;
            }

            var header = new ProviderHeader(
               source.Folder, source.Epoch, source.Uid, "", "", "", "",
               null, 0, false, false, null, null, null, null, null, true);
            var state = State(header);
            // Retained provider sources are hidden when uncached or hidden, and also when they sit
            // in a deleted-looking folder and deleted items are excluded.
            return state.Header is null || state.Hidden
               || !includeDeleted
               && MailFolderPresentation.LooksLikeDeletedFolder(source.Folder);
         }

         // Original sources suppress through this connection's coordinate
         // grammar; provenance is constant and the decision is the live
         // header's, re-derived here because suppression is catalog truth
         // that need not be committed with the header rows.
         if (SourceHeader(_box, hit.OriginalSource) is { } id)
         {
            var state = State(id);
            // Matches the "Local archive" relabel in Project, so an archived closed result stays
            // visible.
            if (state.Closed && !query.HasFolderScope && hit.RetainedFolder == "Local archive")
            {
               return false;
            }

            if (query.HasFolderScope && state.Header is null && !InFolder(id))
            {
               return true;
            }

            // Same suppression matrix as Project.
            if (state.Hidden && (query.HasFolderScope || !includeDeleted || query.TargetsTrash && !state.Removed)
               || state.Deleted && (query.HasFolderScope || query.TargetsTrash))
            {
               return true;
            }
         }

         // Purged provenance is constant by contract, and backlog rows can
         // name a catalog that no longer has the coordinate: presentation
         // roles stand in for the header facts.
         return !includeDeleted
            && hit.RetainedFolder is { } role
            && (role == "Deleted"
               || MailFolderPresentation.LooksLikeDeletedFolder(role));
      }
      public void Dispose()
      {
         if (!_ownsReader)
         {
            return;
         }

         // Cleared first so a second Dispose does not release the reader slot twice. The nested
         // finally blocks make sure the semaphore is released even if a dispose throws.
         _ownsReader = false;
         try
         {
            _tx.Dispose();
         }
         finally
         {
            try
            {
               _db.Dispose();
            }
            finally
            {
               _catalog._foregroundReaders.Release();
            }
         }
      }
   }
}
