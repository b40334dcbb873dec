/*
 * Most nested classes here each run one short SQLite transaction on the catalog's keyed store.
 * They read the current retention job, folder identity or message record, check that it still
 * matches what the caller expected, write the changed records, and check the cancellation token
 * just before commit. MailboxRetentionStep and FolderOutcomeWriter record a folder's outcome in
 * the "mailbox-plan-v1" manifest, taking counts from the folder's "retention-v1" record only when
 * its Id equals the entry's PassId. HeaderStateWriter and MembershipStateWriter keep a message's
 * native-id, uid and POP3 location rows in step. A mismatch raises ProviderMailboxException with a
 * short code, and the uncommitted transaction is disposed.
 */
using System.Collections.Generic;
using System.Net.Mail;
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;

namespace SelveNex.Providers;

internal sealed partial class ProviderMailboxCatalog : IAsyncDisposable
{
    private sealed partial class MailboxRetentionStep
    {
        /// <summary>
        /// Optimistic step: the stored job must still carry the Id and Revision of previous, and
        /// every accepted call raises Revision by one. A second caller holding the same snapshot
        /// therefore gets retention_conflict.
        /// </summary>
        internal MailboxRetention Advance(SqliteConnection c)
        {
            using var t = c.BeginTransaction();
            var job = catalog.MailboxJob(c, t, box) ?? throw new ProviderMailboxException("retention_conflict");
            // An ended job never advances again, even when Id and Revision match.
            if (job.Id != previous.Id || job.Revision != previous.Revision || job.Ended) throw new ProviderMailboxException("retention_conflict");
            // Cancelling and recording an outcome in the same step is refused.
            if (cancel && outcome is not null) throw new ProviderMailboxException("retention_conflict");
            // On cancel with a folder still pending, partial counts are saved only if that
            // folder's retention record belongs to this pass. A null record compares unequal to
            // PassId and skips the block.
            if (cancel && job.NextIndex < job.FolderCount)
            {
                var folder = catalog.MailboxEntry(c, t, box, job, job.NextIndex);
                var observed = catalog.Get<FolderRetention>(c, t, "retention-v1", ProviderMailboxCatalog.Key(box.Id), ProviderMailboxCatalog.FolderKey(box, folder.Folder));
                if (observed is not null) ProviderMailboxCatalog.ValidateRetention(box, folder.Folder, observed);
                if (observed?.Id == folder.PassId)
                {
                    catalog.Put(c, t, "mailbox-plan-v1", ProviderMailboxCatalog.Key(box.Id), ProviderMailboxCatalog.ManifestKey(job.Id, job.NextIndex),
                        folder with
                        {
                            State = "cancelled",
                            Discovered = observed.Discovered,
                            Retained = observed.Retained,
                            Failed = observed.Failed,
                            SourceChanged = observed.Cursor?.SourceChanged == true
                        });
                    // Counts are folded into the job, but NextIndex is not moved, so the cancelled
                    // folder stays the current one.
                    job = job with
                    {
                        Discovered = job.Discovered + observed.Discovered,
                        Retained = job.Retained + observed.Retained,
                        Failed = job.Failed + observed.Failed,
                        Changed = job.Changed + (observed.Cursor?.SourceChanged == true ? 1 : 0)
                    };
                }
            }
            if (outcome is not null)
            {
                // Only these five outcomes are accepted; any other string is a conflict.
                if (outcome is not ("retained" or "excluded" or "folder_missing" or "identity_changed" or "unsupported_folder")) throw new ProviderMailboxException("retention_conflict");
                var entry = catalog.MailboxEntry(c, t, box, job, job.NextIndex);
                var observed = catalog.Get<FolderRetention>(c, t, "retention-v1", ProviderMailboxCatalog.Key(box.Id), ProviderMailboxCatalog.FolderKey(box, entry.Folder));
                if (observed is not null) ProviderMailboxCatalog.ValidateRetention(box, entry.Folder, observed);
                // A record from an earlier pass is treated as absent, so its counts become zero
                // below.
                if (observed?.Id != entry.PassId) observed = null;
                // Since && binds tighter than ||, this reads: "retained" needs a finished record
                // and an openable folder; "excluded" is allowed only for a folder that cannot be
                // opened.
                if (outcome == "retained" && (observed is null || !observed.Finished || !entry.CanOpen) || outcome == "excluded" && entry.CanOpen) throw new ProviderMailboxException("retention_conflict");
                var folder = entry with
                {
                    State = outcome,
                    Discovered = observed?.Discovered ?? 0,
                    Retained = observed?.Retained ?? 0,
                    Failed = observed?.Failed ?? 0,
                    SourceChanged = observed?.Cursor?.SourceChanged == true
                };
                catalog.Put(c, t, "mailbox-plan-v1", ProviderMailboxCatalog.Key(box.Id), ProviderMailboxCatalog.ManifestKey(job.Id, job.NextIndex), folder);
                // Worked case: outcome "folder_missing" adds 1 to Unavailable and 0 to Excluded.
                // "excluded" adds 1 to Excluded only. "retained" adds to neither.
                job = job with
                {
                    NextIndex = job.NextIndex + 1,
                    Excluded = job.Excluded + (outcome == "excluded" ? 1 : 0),
                    Unavailable = job.Unavailable + (outcome is not ("retained" or "excluded") ? 1 : 0),
                    Changed = job.Changed + (folder.SourceChanged ? 1 : 0),
                    Discovered = job.Discovered + folder.Discovered,
                    Retained = job.Retained + folder.Retained,
                    Failed = job.Failed + folder.Failed
                };
            }
            // checked makes a Revision overflow throw instead of wrapping. With FolderCount 3, the
            // step that moves NextIndex from 2 to 3 ends the job. StopCode is overwritten on every
            // step.
            job = job with { Revision = checked(job.Revision + 1), Ended = cancel || job.NextIndex == job.FolderCount, Cancelled = cancel, StopCode = stopCode, UpdatedAt = DateTimeOffset.UtcNow };
            ProviderMailboxCatalog.ValidateMailboxRetention(box, job);
            catalog.Put(c, t, "mailbox-retention-v1", ProviderMailboxCatalog.Key(box.Id), ProviderMailboxCatalog.Key(box.ConnectionId), job);
            // A cancellation here throws before Commit, so disposing t rolls back every write
            // above.
            token.ThrowIfCancellationRequested();
            t.Commit();
            return job;
        }
    }

    /// <summary>
    /// Records an outcome for any pending folder, not just the current one. It leaves NextIndex and
    /// the job totals untouched and does not bump Revision.
    /// </summary>
    private sealed class FolderOutcomeWriter
    {
        public ProviderMailboxCatalog catalog;
        public ProviderMailbox box;
        public Guid run;
        public int index;
        public string outcome;
        public CancellationToken token;

        internal bool Write(SqliteConnection c)
        {
            using var t = c.BeginTransaction();
            var job = catalog.MailboxJob(c, t, box) ?? throw new ProviderMailboxException("retention_conflict");
            // The index must lie in [NextIndex, FolderCount); with NextIndex 2 and FolderCount 5,
            // indexes 2 to 4 pass.
            if (job.Id != run || job.Ended || index < job.NextIndex || index >= job.FolderCount || outcome is not ("retained" or "excluded" or "folder_missing" or "identity_changed" or "unsupported_folder")) throw new ProviderMailboxException("retention_conflict");
            var entry = catalog.MailboxEntry(c, t, box, job, index);
            var observed = catalog.Get<FolderRetention>(c, t, "retention-v1", ProviderMailboxCatalog.Key(box.Id), ProviderMailboxCatalog.FolderKey(box, entry.Folder));
            if (observed is not null) ProviderMailboxCatalog.ValidateRetention(box, entry.Folder, observed);
            if (observed?.Id != entry.PassId) observed = null;
            // Same outcome rules as the retention step: "retained" needs a finished record from
            // this pass, and "excluded" needs a folder that cannot be opened.
            if (outcome == "retained" && (observed is null || !observed.Finished || !entry.CanOpen) || outcome == "excluded" && entry.CanOpen) throw new ProviderMailboxException("retention_conflict");
            catalog.Put(c, t, "mailbox-plan-v1", ProviderMailboxCatalog.Key(box.Id), ProviderMailboxCatalog.ManifestKey(job.Id, index),
                entry with
                {
                    State = outcome,
                    Discovered = observed?.Discovered ?? 0,
                    Retained = observed?.Retained ?? 0,
                    Failed = observed?.Failed ?? 0,
                    SourceChanged = observed?.Cursor?.SourceChanged == true
                });
            token.ThrowIfCancellationRequested();
            t.Commit();
            return true;
        }
    }

    /// <summary>
    /// Add returns false for an Id already in listed, so it passes only the first occurrence of
    /// each mailbox.
    /// </summary>
    private sealed class ListedMailboxFilter
    {
        public HashSet<Guid> listed;

        internal bool Add(ProviderMailbox box) => listed.Add(box.Id);
    }

    private sealed class FolderIdentityInitializer
    {
        public ProviderMailbox box;
        public string folder;
        public ProviderMailboxCatalog catalog;
        public uint epoch;
        public CancellationToken token;

        /// <summary>
        /// A missing identity gives a null Epoch, which never equals a uint, so it also raises
        /// identity_changed.
        /// </summary>
        internal bool Initialize(SqliteConnection c)
        {
            using var t = c.BeginTransaction();
            var boxId = ProviderMailboxCatalog.Key(box.Id);
            var root = ProviderMailboxCatalog.RemoteRoot(box, folder);
            var identity = catalog.Get<RemoteFolderIdentity>(c, t, "remote-folder-v1", boxId, root);
            if (identity?.Epoch != epoch) throw new ProviderMailboxException("identity_changed");
            // The row is written only when the flag is not yet set, so repeat calls change
            // nothing.
            if (!identity.Initialized) catalog.Put(c, t, "remote-folder-v1", boxId, root, identity with { Initialized = true });
            token.ThrowIfCancellationRequested();
            t.Commit();
            return true;
        }
    }

    /// <summary>
    /// Updates one message's folder, read and flag state across all three row families in one
    /// transaction. A null destination, unread or flagged keeps the stored value.
    /// </summary>
    private sealed class HeaderStateWriter
    {
        public ProviderMailbox box;
        public ProviderHeader header;
        public ProviderMailboxCatalog catalog;
        public string? destination;
        public bool? unread;
        public bool? flagged;
        public bool hidden;
        public CancellationToken token;

        internal ProviderHeader Write(SqliteConnection c)
        {
            using var t = c.BeginTransaction();
            var boxId = ProviderMailboxCatalog.Key(box.Id);
            var prefix = ProviderMailboxCatalog.RemotePrefix(box, header.Folder, header.UidValidity);
            // Ten-digit zero padding fits every uint. For example, uid 42 becomes "0000000042", so
            // key text order matches numeric order.
            var uidKey = prefix + "u/" + header.Uid.ToString("D10");
            var field = catalog.Get<RemoteIdEntry>(c, t, "remote-uid-v1", boxId, uidKey) ?? throw new ProviderMailboxException("original_missing");
            // The stored record must still be in the folder the caller saw and must not be hidden;
            // otherwise the message has moved or been removed.
            if (field.Header.Folder != header.Folder || field.Hidden) throw new ProviderMailboxException("identity_changed");
            var updated = field with
            {
                Header = field.Header with
                {
                    Folder = destination ?? header.Folder,
                    Unread = unread ?? field.Header.Unread,
                    Flagged = flagged ?? field.Header.Flagged
                },
                Hidden = hidden
            };
            catalog.Put(c, t, "remote-id-v1", boxId, ProviderMailboxCatalog.RemoteNativeKey(prefix, field.Id), updated);
            catalog.Put(c, t, "remote-uid-v1", boxId, uidKey, updated);
            // The source location row is hidden when the message moves elsewhere. Moving from
            // Inbox to Archive with hidden false gives the Inbox row Hidden true and the Archive
            // row Hidden false.
            catalog.Put(c, t, "pop3-location-v1", boxId, ProviderMailboxCatalog.FolderKey(box, header.Folder) + "/" + header.Uid.ToString("D10"), updated with { Hidden = hidden || destination is not null && destination != header.Folder });
            // A destination equal to the source rewrites the same key, so the visible record
            // written here replaces the hidden one above.
            if (destination is not null) catalog.Put(c, t, "pop3-location-v1", boxId, ProviderMailboxCatalog.FolderKey(box, destination) + "/" + header.Uid.ToString("D10"), updated);
            token.ThrowIfCancellationRequested();
            t.Commit();
            return updated.Header;
        }
    }

    /// <summary>
    /// Batch form of the header writer for many uids in one folder. It changes only read state,
    /// folder and hidden, never flagged.
    /// </summary>
    private sealed class MembershipStateWriter
    {
        public ProviderMailbox box;
        public FolderActionMembership membership;
        public ProviderMailboxCatalog catalog;
        public IReadOnlyList<uint> ids;
        public CancellationToken token;
        public bool? unread;
        public string? destination;
        public bool hidden;

        internal bool Write(SqliteConnection c)
        {
            using var t = c.BeginTransaction();
            var boxId = ProviderMailboxCatalog.Key(box.Id);
            var prefix = ProviderMailboxCatalog.RemotePrefix(box, membership.Folder, membership.UidValidity);
            // The whole batch is refused when the folder's stored epoch differs from the
            // UidValidity the membership was read under, or the identity row is missing.
            if (catalog.Get<RemoteFolderIdentity>(c, t, "remote-folder-v1", boxId, ProviderMailboxCatalog.RemoteRoot(box, membership.Folder))?.Epoch != membership.UidValidity) throw new ProviderMailboxException("identity_changed");
            foreach (var uid in ids)
            {
                // Checked per uid, so a long batch can stop early; nothing is committed in that
                // case.
                token.ThrowIfCancellationRequested();
                var uidKey = prefix + "u/" + uid.ToString("D10");
                var entry = catalog.Get<RemoteIdEntry>(c, t, "remote-uid-v1", boxId, uidKey);
                // Unlike the single-message writer, missing, hidden or already-moved uids are
                // skipped without error, so the batch still succeeds.
                if (entry is null || entry.Hidden || entry.Header.Folder != membership.Folder) continue;
                var updated = entry with { Header = entry.Header with { Unread = unread ?? entry.Header.Unread, Folder = destination ?? entry.Header.Folder }, Hidden = hidden };
                catalog.Put(c, t, "remote-id-v1", boxId, ProviderMailboxCatalog.RemoteNativeKey(prefix, entry.Id), updated);
                catalog.Put(c, t, "remote-uid-v1", boxId, uidKey, updated);
                // Same source-row rule as the header writer: hidden when the message leaves
                // membership.Folder.
                catalog.Put(c, t, "pop3-location-v1", boxId, ProviderMailboxCatalog.FolderKey(box, membership.Folder) + "/" + uid.ToString("D10"), updated with { Hidden = hidden || destination is not null && destination != membership.Folder });
                if (destination is not null) catalog.Put(c, t, "pop3-location-v1", boxId, ProviderMailboxCatalog.FolderKey(box, destination) + "/" + uid.ToString("D10"), updated);
            }
            token.ThrowIfCancellationRequested();
            t.Commit();
            return true;
        }
    }

    private sealed partial class TrashScopeReview
    {
        public ProviderMailboxCatalog catalog;
        public ProviderMailbox box;
        public string folder;
        public LocalFolderHeaderSnapshot resident;
        public IncomingPurgeChunk[] previousClaims;
        public FolderActionMembership wire;
        public CancellationToken token;
        /// <summary>
        /// Nullable, so any code that calls it must handle a null predicate.
        /// </summary>
        public Func<FolderRemovalJob, bool>? accept;
    }
}
