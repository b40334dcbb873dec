/*
 * Keeps the per-user mailbox display order and main-mailbox choice, the local read-marking queue
 * and draft reference notes in the catalog's SQLite store. Presentation edits use optimistic
 * concurrency: a caller passes the presentation it last saw, and the save fails if the stored
 * revision, order or main mailbox has since changed. Marking a message read first writes the
 * header, a read-state and a read-pending row in one transaction. PendingReadAsync then drains the
 * pending rows, and FinishReadAsync settles each one as acknowledged, retryable or terminally
 * failed. ApplyReadState later merges that local intent into freshly synced headers.
 */
using System.Data.Common;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using SelveNex.LocalStore;

namespace SelveNex.Providers;

internal sealed partial class ProviderMailboxCatalog : IAsyncDisposable
{
    /// <summary>
    /// Builds the list in the stored order. ToDictionary throws if two profiles share an Id, the
    /// lookup throws if the order names an absent mailbox, and profiles missing from the order are
    /// dropped.
    /// </summary>
    private static ProviderMailbox[] OrderMailboxes(
        IReadOnlyList<ProviderMailbox> profiles,
        MailboxPresentationPreferences preferences)
    {
        var byId = profiles.ToDictionary(box => box.Id);
        return preferences.MailboxOrder.Select(id => byId[id]).ToArray();
    }

    /// <summary>
    /// Null orders never compare equal, even when both sides are null, so a malformed snapshot
    /// cannot pass the concurrency check in SaveMailboxPresentationAsync.
    /// </summary>
    private static bool SameMailboxPresentation(
        MailboxPresentationPreferences left,
        MailboxPresentationPreferences right)
    {
        return left.Revision == right.Revision &&
            left.MainMailboxId == right.MainMailboxId &&
            left.MailboxOrder is not null &&
            right.MailboxOrder is not null &&
            left.MailboxOrder.SequenceEqual(right.MailboxOrder);
    }

    internal Task<MailboxPresentationPreferences> MailboxPresentationAsync(
        CancellationToken token)
    {
        // Runs as a background read. The deferred transaction gives the profile read and the
        // presentation read one consistent snapshot.
        return RunRead(connection =>
        {
            using var transaction = connection.BeginTransaction(deferred: true);
            var profiles = ReadMailboxProfiles(connection, transaction, false);
            return ReadMailboxPresentation(connection, transaction, profiles);
        }, token, foreground: false);
    }

    internal Task<MailboxPresentationPreferences> SaveMailboxPresentationAsync(
        MailboxPresentationPreferences expected,
        IReadOnlyList<Guid> mailboxOrder,
        Guid? mainMailboxId,
        CancellationToken token)
    {
        // Checks the caller's arguments cheaply before any database work. The limit of 100 matches
        // the limit on the stored order.
        ArgumentNullException.ThrowIfNull(expected);
        ArgumentNullException.ThrowIfNull(mailboxOrder);
        if (expected.Revision < 0 || expected.MailboxOrder is null ||
            expected.MailboxOrder.Length > 100 || mailboxOrder.Count < 0 ||
            mailboxOrder.Count > 100)
        {
            throw new ProviderMailboxException(
                "invalid_mailbox_presentation");
        }
        // Copies the caller's array, so later changes to it by the caller cannot alter the
        // concurrency comparison done inside the transaction.
        var expectedSnapshot = expected with
        {
            MailboxOrder = expected.MailboxOrder.ToArray()
        };
        var requested = mailboxOrder.ToArray();
        // The requested order must have no empty ids and no duplicates. A main mailbox, if given,
        // must be in the order; a null main mailbox is allowed.
        if (requested.Length > 100 || requested.Any(id => id == Guid.Empty) ||
            requested.Distinct().Count() != requested.Length ||
            (mainMailboxId is Guid selected && !requested.Contains(selected)))
        {
            throw new ProviderMailboxException(
                "invalid_mailbox_presentation");
        }
        return Run(connection =>
        {
            using var transaction = connection.BeginTransaction();
            var profiles = ReadMailboxProfiles(connection, transaction, false);
            var current = ReadMailboxPresentation(
                connection,
                transaction,
                profiles);
            // The stored presentation must still match what the caller last saw; otherwise another
            // writer got there first and the caller must reload.
            if (!SameMailboxPresentation(expectedSnapshot, current))
            {
                throw new ProviderMailboxException(
                    "mailbox_presentation_changed");
            }
            // The order must be an exact permutation of the current profiles. For example, with
            // profiles {A,B}, [B,A] is accepted, while [A] or [A,C] is rejected.
            if (requested.Length != profiles.Count ||
                !requested.ToHashSet().SetEquals(
                    profiles.Select(box => box.Id)))
            {
                throw new ProviderMailboxException(
                    "invalid_mailbox_presentation");
            }
            // Prevents the revision increment below from overflowing.
            if (current.Revision == long.MaxValue)
            {
                throw new ProviderMailboxException(
                    "invalid_mailbox_presentation");
            }
            // An unchanged request writes nothing and keeps the revision. A copy is returned so
            // callers cannot mutate the cached array.
            if (current.MainMailboxId == mainMailboxId &&
                current.MailboxOrder.SequenceEqual(requested))
            {
                return current with
                {
                    MailboxOrder = current.MailboxOrder.ToArray()
                };
            }
            // Each real change bumps the revision by one. For example, revision 4 with order [A,B]
            // becomes revision 5 with order [B,A].
            MailboxPresentationPreferences next = new(
                current.Revision + 1,
                requested.ToArray(),
                mainMailboxId);
            Put(
                connection,
                transaction,
                MailboxPresentationKind,
                MailboxPresentationOwner,
                MailboxPresentationKey,
                next);
            // Cancellation is checked last, so a cancelled save rolls back instead of committing.
            token.ThrowIfCancellationRequested();
            transaction.Commit();
            return next with {MailboxOrder = next.MailboxOrder.ToArray()};
        }, token);
    }

    /// <summary>
    /// Runs inside the caller's transaction and does not commit. It appends a newly added mailbox
    /// to the end of the display order.
    /// </summary>
    private void AppendMailboxPresentation(
        SqliteConnection connection,
        SqliteTransaction transaction,
        ProviderMailbox box)
    {
        // Leaves out the mailbox being added, so the presentation is validated against the profile
        // set as it was before the addition.
        var profiles = ReadMailboxProfiles(connection, transaction, false)
            .Where(value => value.Id != box.Id).ToArray();
        MailboxPresentationPreferences current;
        try
        {
            current = ReadMailboxPresentation(
                connection,
                transaction,
                profiles);
        }
        catch (ProviderMailboxException ex) when
            (ex.Code == "mailbox_presentation_corrupt")
        {
            // A corrupt presentation is left untouched, so adding a mailbox still succeeds.
            return;
        }
        if (current.Revision == long.MaxValue)
        {
            throw new ProviderMailboxException(
                "invalid_mailbox_presentation");
        }
        // The new mailbox goes last, and the main mailbox is kept.
        MailboxPresentationPreferences next = new(
            current.Revision + 1,
            [.. current.MailboxOrder, box.Id],
            current.MainMailboxId);
        Put(
            connection,
            transaction,
            MailboxPresentationKind,
            MailboxPresentationOwner,
            MailboxPresentationKey,
            next);
    }

    internal static async Task<ProviderMailboxCatalog> OpenReadOnlyForCoverageAsync(string root, ILocalMailProtection protection, CancellationToken token)
    {
        // Only fully qualified local paths are accepted; paths beginning with two backslashes are
        // rejected.
        if (!Path.IsPathFullyQualified(root) || root.StartsWith("\\\\", StringComparison.Ordinal)) throw new ArgumentException("A local absolute archive path is required.");
        var path = Path.Combine(root, "provider-catalog.db");
        if (!File.Exists(path)) throw new ProviderMailboxException("catalog_missing");
        ProviderMailboxCatalog catalog = new(path, protection, null, true);
        try
        {
            await catalog.RunRead(c =>
            {
                using var tx = c.BeginTransaction(deferred: true);
                // Opens the catalog only if the store passes four checks: user_version is 1,
                // application_id equals the expected constant, the provider_items table definition
                // matches Schema after normalization, and the meta format marker is the v1 string.
                if (Convert.ToInt32(Scalar(c, tx, "PRAGMA user_version;")) != 1 || Convert.ToInt32(Scalar(c, tx, "PRAGMA application_id;")) != 0x4E4D4242 || Normalize(Scalar(c, tx, "SELECT sql FROM sqlite_master WHERE name='provider_items' AND type='table';") as string ?? "") != Normalize(Schema) || catalog.Get<string>(c,tx,"meta","catalog","format") != "SelveNex.ProviderCatalog.v1")
                    throw new ProviderMailboxException("catalog_format");
                return true;
            }, token, false).ConfigureAwait(false);
            return catalog;
        }
        catch
        {
            // Disposes the half-opened catalog before rethrowing, so a failed open leaves no
            // connection behind.
            await catalog.DisposeAsync();
            throw;
        }
    }
    /// <summary>
    /// Exceptions thrown here, such as local_original_missing, leave the transaction uncommitted,
    /// so the explicit-state update made earlier in this method is rolled back. When
    /// requireOriginal is false, a folder epoch that was recorded and differs from the header's
    /// UidValidity means the folder identity changed. A stored epoch of 0 means none was recorded.
    /// Removed or pending-removal messages come back unchanged.
    /// </summary>
    internal Task<ProviderHeader> MarkDisplayedReadAsync(ProviderMailbox box, ProviderHeader header, CancellationToken token, bool requireOriginal = true) => Run(c=>{using var tx=c.BeginTransaction(); RequireProfile(c,tx,box); var o=Key(box.Id);var k=HeaderKey(box,header);var cur=Get<ProviderHeader>(c,tx,"header",o,k)??throw new ProviderMailboxException("not_cached");var explicitState=Get<ProviderExplicitState>(c,tx,"explicit-state-v1",o,k);if(!requireOriginal){var seen=Get<uint>(c,tx,"folder-current-epoch",o,FolderKey(box,cur.Folder));if(seen!=0&&seen!=cur.UidValidity)throw new ProviderMailboxException("identity_changed");}if(explicitState?.Removed==true||PendingFolderRemoval(c,tx,box,cur))return cur;if(explicitState is not null)Put(c,tx,"explicit-state-v1",o,k,explicitState with{Unread=null,LastObservedUnread=false,LastReadObservedAt=DateTimeOffset.UtcNow});if(requireOriginal&&cur.StoredMessageId is null)throw new ProviderMailboxException("local_original_missing");
        // Makes repeat calls idempotent: an already-read header that has a read-state returns the
        // stored header. Otherwise a fresh Guid intent is created, which FinishReadAsync can later
        // match.
        if(!cur.Unread&&Get<ProviderReadState>(c,tx,"read-state",o,k) is {} existing)return existing.Header;var read=cur with{Unread=false};var state=new ProviderReadState(read,true,false,null,null,Guid.NewGuid());
        // The delta evaluates to -1 when the cached header was unread and to 0 otherwise, because
        // read.Unread is always false here.
        AdjustFolderUnread(c,tx,box,cur.Folder,read.Unread?1:0-(cur.Unread?1:0),cur.UidValidity);
        Put(c,tx,"header",o,k,read);
        Put(c,tx,"read-state",o,k,state);
        // The same state is stored twice: read-state is the lasting local intent, and read-pending
        // is the queue entry that PendingReadAsync drains.
        Put(c,tx,"read-pending",o,k,state);
        token.ThrowIfCancellationRequested();tx.Commit();return read;},token);
    /// <summary>
    /// Keys between "&lt;connection&gt;/" and "&lt;connection&gt;/~" select this connection's items
    /// in key order, 64 at a time. Each stored key must equal the key recomputed from its header.
    /// Entries whose folder is pending removal are left out but are not deleted.
    /// </summary>
    internal Task<IReadOnlyList<ProviderReadState>> PendingReadAsync(ProviderMailbox box,CancellationToken token) => RunRead<IReadOnlyList<ProviderReadState>>(c=>{using var tx=c.BeginTransaction(deferred:true);RequireProfile(c,tx,box);using var cmd=Command(c,tx,"SELECT item_key,protected_value FROM provider_items WHERE kind='read-pending' AND owner=$o AND item_key>=$s AND item_key<$e ORDER BY item_key LIMIT 64;",("$o",Key(box.Id)),("$s",Key(box.ConnectionId)+"/"),("$e",Key(box.ConnectionId)+"/~"));using var r=cmd.ExecuteReader();var values=new List<ProviderReadState>();while(r.Read()){var key=r.GetString(0);var value=Decode<ProviderReadState>((byte[])r.GetValue(1),"read-pending",Key(box.Id),key);if(HeaderKey(box,value.Header)!=key)throw new ProviderMailboxException("identity_conflict");if(!PendingFolderRemoval(c,tx,box,value.Header))values.Add(value);}return values;},token,false);
    /// <summary>
    /// If expectedIntent is given and no longer matches the pending intent, a newer mark has
    /// replaced this one, so the method returns false without writing. On success the state is
    /// acknowledged now, and the folder's UnreadObservedAt moves forward when the epoch still
    /// matches. Both queue rows are then cleared. The three listed codes become terminal
    /// read-failed entries, and any other failure is requeued as pending with its reason.
    /// </summary>
    internal Task<bool> FinishReadAsync(ProviderMailbox box,ProviderHeader header,string? failure,CancellationToken token,Guid? expectedIntent=null)=>Run(c=>{using var tx=c.BeginTransaction();RequireProfile(c,tx,box);var o=Key(box.Id);var k=HeaderKey(box,header);if(expectedIntent is Guid expected&&Get<ProviderReadState>(c,tx,"read-pending",o,k)?.Intent!=expected)return false;var state=Get<ProviderReadState>(c,tx,"read-state",o,k)??throw new ProviderMailboxException("not_cached");DateTimeOffset? acknowledgedAt=failure is null?DateTimeOffset.UtcNow:null;Put(c,tx,"read-state",o,k,state with{Pending=failure is not null,Failure=failure,AcknowledgedAt=acknowledgedAt});if(acknowledgedAt is DateTimeOffset acknowledged){var folderKey=FolderKey(box,header.Folder);var cachedFolder=Get<ProviderFolder>(c,tx,"folder",o,folderKey);var currentEpoch=Get<uint>(c,tx,"folder-current-epoch",o,folderKey);if((currentEpoch==0||currentEpoch==header.UidValidity)&&cachedFolder?.UnreadCount is int reset&&(cachedFolder.UnreadObservedAt is null||cachedFolder.UnreadObservedAt<acknowledged))Put(c,tx,"folder",o,folderKey,cachedFolder with{UnreadObservedAt=acknowledged});}using(var delete=Command(c,tx,"DELETE FROM provider_items WHERE kind='read-pending' AND owner=$o AND item_key=$k;",("$o",o),("$k",k)))delete.ExecuteNonQuery();using(var deleteFailed=Command(c,tx,"DELETE FROM provider_items WHERE kind='read-failed' AND owner=$o AND item_key=$k;",("$o",o),("$k",k)))deleteFailed.ExecuteNonQuery();if(failure is "identity_changed" or "original_missing" or "read_flag_unavailable")Put(c,tx,"read-failed",o,k,failure);if(failure is not null and not ("identity_changed" or "original_missing" or "read_flag_unavailable"))Put(c,tx,"read-pending",o,k,state with{Failure=failure});token.ThrowIfCancellationRequested();tx.Commit();return true;},token);
    /// <summary>
    /// Reports whether any terminal read failure is stored for this connection, using the same key
    /// range as PendingReadAsync. Unlike the other methods, it does not check the profile.
    /// </summary>
    internal Task<bool> HasReadFailureAsync(ProviderMailbox box,CancellationToken token)=>RunRead(c=>{using var tx=c.BeginTransaction(deferred:true);using var cmd=Command(c,tx,"SELECT 1 FROM provider_items WHERE kind='read-failed' AND owner=$o AND item_key>=$s AND item_key<$e LIMIT 1;",("$o",Key(box.Id)),("$s",Key(box.ConnectionId)+"/"),("$e",Key(box.ConnectionId)+"/~"));return cmd.ExecuteScalar()is not null;},token,false);
    /// <summary>
    /// Requeues only read_flag_unavailable failures, using their stored read-state. Keys are
    /// gathered first so the reader is closed before Get and Put run. The read-failed rows stay
    /// until FinishReadAsync deletes them.
    /// </summary>
    internal Task RequeueReadPermissionFailuresAsync(ProviderMailbox box,CancellationToken token)=>Run(c=>{using var tx=c.BeginTransaction();RequireProfile(c,tx,box);var o=Key(box.Id);var keys=new List<string>();using(var cmd=Command(c,tx,"SELECT item_key,protected_value FROM provider_items WHERE kind='read-failed' AND owner=$o AND item_key>=$s AND item_key<$e;",("$o",o),("$s",Key(box.ConnectionId)+"/"),("$e",Key(box.ConnectionId)+"/~")))using(var reader=cmd.ExecuteReader())while(reader.Read())if(Decode<string>((byte[])reader.GetValue(1),"read-failed",o,reader.GetString(0))=="read_flag_unavailable")keys.Add(reader.GetString(0));foreach(var k in keys)if(Get<ProviderReadState>(c,tx,"read-state",o,k) is {} value)Put(c,tx,"read-pending",o,k,value);token.ThrowIfCancellationRequested();tx.Commit();return true;},token);
    private ProviderHeader ApplyReadState(SqliteConnection c,SqliteTransaction tx,ProviderMailbox box,ProviderHeader incoming,DateTimeOffset? observedAt=null,bool checkGmailTrash=true){
        var ownerKey=Key(box.Id);var headerKey=HeaderKey(box,incoming);
        // Explicit state and Gmail flag observations are applied before local read intent, so the
        // local intent has the final say below.
        incoming=ReconcileExplicitState(c,tx,box,incoming,observedAt,checkGmailTrash);
        incoming=ApplyGmailFlagObservation(c,tx,box,incoming,observedAt);
        if(Get<ProviderReadState>(c,tx,"read-state",ownerKey,headerKey) is not {} existing) return incoming;
        // Local intent stops overriding the server only when three things hold: the intent was
        // acknowledged, it is not pending, and the server observation is newer than the
        // acknowledgement. Even then, the server's unread flag is trusted only if SeenObserved is
        // set or the server already reports the message as read. In that case the observation is
        // recorded and the read-state is deleted. For example, with an acknowledgement at 10:00
        // and an unread observation at 10:05 with SeenObserved false, the message is still
        // returned as read.
        if(!existing.Pending&&observedAt is {} observed&&existing.AcknowledgedAt is {} acknowledged&&observed>acknowledged){if(existing.SeenObserved||!incoming.Unread){var observedState=Get<ProviderExplicitState>(c,tx,"explicit-state-v1",ownerKey,headerKey)??new ProviderExplicitState(incoming,null,null,false,null,default,false,null,null,null,null,null);if(observedState.LastReadObservedAt is not {} lastObserved||observedAt>lastObserved)Put(c,tx,"explicit-state-v1",ownerKey,headerKey,observedState with{LastObservedUnread=incoming.Unread,LastReadObservedAt=observedAt});using var deleteState=Command(c,tx,"DELETE FROM provider_items WHERE kind='read-state' AND owner=$o AND item_key=$k;",("$o",ownerKey),("$k",headerKey));deleteState.ExecuteNonQuery();return incoming;}}
        // Any remaining read-state forces the header to read.
        return incoming with{Unread=false};
    }

    internal Task<SelveNex.Composition.ComposerReferenceNote> ReadDraftNotesAsync(
        ProviderMailbox box,
        string draftId,
        CancellationToken token) =>
        RunRead(connection =>
        {
            using var transaction = connection.BeginTransaction(deferred: true);
            RequireProfile(connection, transaction, box);
            var owner = Key(box.Id);
            var key = PayloadKey(box, draftId);
            var info = Get<MailDraftInfo>(connection, transaction,
                DraftInfoKind, owner, key);
            // Missing, automatic-reply, sent and discarded drafts all show empty notes rather than
            // an error.
            if (info is null || info.IsAutomaticReply ||
                info.State is "Sent" or "Discarded")
            {
                return SelveNex.Composition.ComposerReferenceNotes.Empty;
            }
            return ReadDraftNote(connection, transaction, owner, key);
        }, token, foreground: true);

    internal Task<SelveNex.Composition.ComposerReferenceNote> SaveDraftNotesAsync(
        ProviderMailbox box,
        string draftId,
        string text,
        long expectedRevision,
        CancellationToken token)
    {
        // Validates the text and the revision before opening a write transaction.
        SelveNex.Composition.ComposerReferenceNotes.ValidateSave(
            text,
            expectedRevision);
        return Run(connection =>
        {
            using var transaction = connection.BeginTransaction();
            RequireProfile(connection, transaction, box);
            var owner = Key(box.Id);
            var key = PayloadKey(box, draftId);
            var info = Get<MailDraftInfo>(connection, transaction,
                DraftInfoKind, owner, key);
            // Only ordinary drafts that are still in the Draft state can take notes.
            if (info is not { State: "Draft", IsAutomaticReply: false })
                throw new ProviderMailboxException("draft_notes_unavailable");
            var current = ReadDraftNote(connection, transaction, owner, key);
            // The expected revision is passed to Update, and the write is skipped when Update
            // returns a value equal to the current note.
            var updated = SelveNex.Composition.ComposerReferenceNotes.Update(
                current,
                text,
                expectedRevision);
            if (updated != current)
            {
                Put(connection, transaction, DraftNotesKind, owner, key,
                    updated);
            }
            token.ThrowIfCancellationRequested();
            transaction.Commit();
            return updated;
        }, token);
    }

    private SelveNex.Composition.ComposerReferenceNote ReadDraftNote(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string owner,
        string key)
    {
        var note = Get<SelveNex.Composition.ComposerReferenceNote>(
            connection,
            transaction,
            DraftNotesKind,
            owner,
            key);
        if (note is null)
            return SelveNex.Composition.ComposerReferenceNotes.Empty;
        // A stored note is valid only if its revision is positive and its text is non-null and at
        // most 16000 characters; anything else is reported as corrupt.
        if (note.Revision <= 0 || note.Text is null || note.Text.Length > 16000)
        {
            throw new ProviderMailboxException("draft_notes_corrupt");
        }
        return note;
    }

    private static void DeleteDraftNotes(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string owner,
        string key)
    {
        // Deletes the notes row for one draft key; a missing row is a no-op.
        using var cmd = Command(
            connection,
            transaction,
            "DELETE FROM provider_items WHERE kind=$kind AND owner=$owner AND item_key=$key;",
            ("$kind", DraftNotesKind),
            ("$owner", owner),
            ("$key", key));
        cmd.ExecuteNonQuery();
    }
    /// <summary>
    /// POP3 mailboxes have only one remote folder, so every folder maps to INBOX.
    /// </summary>
    private static string RemoteFolder(ProviderMailbox box,string folder)=>box.IsPop3?"INBOX":folder;
    private static string RemoteRoot(ProviderMailbox box,string folder)=>FolderKey(box,RemoteFolder(box,folder));
    /// <summary>
    /// The epoch is zero-padded to ten digits, so 42 becomes 0000000042, which makes string order
    /// match numeric order for any uint. Native ids are hashed with SHA-256 and written as 64 hex
    /// characters, giving every id a key of fixed length.
    /// </summary>
    private static string RemotePrefix(ProviderMailbox box,string folder,uint epoch)=>RemoteRoot(box,folder)+"/"+epoch.ToString("D10")+"/";private static string RemoteNativeKey(string prefix,string id)=>prefix+"id/"+Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(id)));
}
