/*
 * Answers, for each requested original, whether the local store holds a verified raw original, and
 * applies local state changes to a stored message. OriginalPresencesAsync turns each reference
 * into a hashed source key, reads the matching message and its current content revision in a read
 * transaction, decrypts and checks that content, then confirms the raw hash in the blobs table.
 * MutateAsync runs in one write transaction: it reads the message, treats a journaled operation id
 * as a replay, enforces the expected version, updates the row, journals the change and rereads the
 * result.
 */
using System.Buffers;
using System.Text;
using System.Security.Cryptography;
using System.Net.Mail;
using System.Security;
using System.Text.Json;
using System.Runtime.InteropServices;
using Microsoft.Data.Sqlite;
using SelveNex.Intelligence;
using SelveNex.Providers;

namespace SelveNex.LocalStore;

/// <summary>SQLite store for offline reading and local mail mutations.</summary>
internal sealed partial class SqliteLocalMailStore : ILocalMailStore, IAsyncDisposable, ILocalArchiveUploadStore, ILocalArchiveUploadStatusStore
{
    public async Task<IReadOnlyDictionary<string, LocalOriginalPresence>> OriginalPresencesAsync(
        Guid account,
        string sourceNamespace,
        IReadOnlyList<LocalOriginalReference> references,
        CancellationToken token = default)
    {
        ValidateToken(sourceNamespace);
        ArgumentNullException.ThrowIfNull(references);
        // Nulls are rejected here so later SourceId access cannot fail. An empty list yields an
        // empty dictionary after an empty transaction.
        if (references.Count > 256 || references.Any(item => item is null))
        {
            throw new ArgumentException("The local original request is invalid.", nameof(references));
        }

        // Keys are the hashes stored in messages.source_key, so query rows map straight back to
        // their reference.
        Dictionary<string, LocalOriginalReference> identities = new(StringComparer.Ordinal);
        foreach (LocalOriginalReference item in references)
        {
            ValidateToken(item.SourceId);
            // The NUL separator keeps a namespace "ab" with id "c" apart from "a" with "bc".
            // Duplicate SourceIds hash alike and are rejected, which also keeps the later
            // ToDictionary from throwing.
            if (!identities.TryAdd(Hash(Encoding.UTF8.GetBytes(sourceNamespace + "\0" + item.SourceId)), item))
            {
                throw new ArgumentException("The local original request duplicates an original.", nameof(references));
            }
        }

        token.ThrowIfCancellationRequested();
        return await RunReadAsync(connection => {
            using SqliteTransaction tx = connection.BeginTransaction(true);
            // Missing means absent; no placeholder row or guessed equivalent exists.
            Dictionary<string, LocalOriginalPresence> result = references.ToDictionary(
                item => item.SourceId,
                item => new LocalOriginalPresence(false, item.ExpectedMessageId.HasValue ? "Saved message metadata is missing" : null),
                StringComparer.Ordinal);
            // At most 256 references are allowed, so this always yields one chunk. For example,
            // three references bind $s0, $s1 and $s2.
            foreach (string[] chunk in identities.Keys.Chunk(500))
            {
                token.ThrowIfCancellationRequested();
                // Holds sources whose content verified and names a raw hash. Only these are
                // checked against blobs.
                List<(string SourceId, string RawHash)> available = [];
                (string Name, object? Value)[] names = chunk.Select((value, i) => ("$s" + i.ToString(), (object?)value)).ToArray();
                // The LEFT JOIN still returns a message with no content row for its revision, with
                // NULL columns 3 and 4. Only generated parameter names are concatenated into the
                // SQL.
                using (SqliteCommand command = Command(connection, tx, "SELECT m.source_key,m.message_id,m.content_revision,c.content_hash,c.protected_payload\r\n"
                            + "FROM messages m LEFT JOIN contents c ON c.account_id=m.account_id AND c.message_id=m.message_id AND c.revision=m.content_revision\r\n"
                            + "WHERE m.account_id=$a AND m.source_key IN (" + string.Join(',', names.Select(a => a.Name)) + ");",
                    [new("$a", Key(account)), .. names]))
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        token.ThrowIfCancellationRequested();
                        // Each returned source_key was one of the bound keys, so this lookup finds
                        // it.
                        LocalOriginalReference item = identities[reader.GetString(0)];
                        Guid id = Guid.Parse(reader.GetString(1));
                        int revision = reader.GetInt32(2);
                        // A caller that pins a message id gets a mismatch instead of another
                        // message's state.
                        if (item.ExpectedMessageId is { } expected && id != expected)
                        {
                            result[item.SourceId] = new(false, "Original identity mismatch");
                            continue;
                        }

                        if (reader.IsDBNull(3) || reader.IsDBNull(4))
                        {
                            result[item.SourceId] = new(false, "Saved message metadata is missing");
                            continue;
                        }

                        byte[]? json = null;
                        try
                        {
                            byte[] protectedBytes = (byte[])reader.GetValue(4);
                            // 8388608 is 8 × 1024 × 1024, a cap of 8 MiB. An oversized payload is
                            // thrown as JsonException so it lands in the same catch as corrupt
                            // data.
                            if (protectedBytes.Length > 8388608)
                            {
                                throw new JsonException();
                            }

                            // The context is built from account, message id and revision, so the
                            // payload is opened for this exact row revision.
                            json = _protection.Unprotect(protectedBytes, ContentContext(account, id, revision));
                            // A decrypted payload that does not match the stored content hash is
                            // routed to the catch as unverifiable.
                            if (Hash(json) != reader.GetString(3))
                            {
                                throw new CryptographicException();
                            }

                            StoredMailContent content = JsonSerializer.Deserialize<StoredMailContent>(json, Json) ?? throw new JsonException();
                            // The decrypted content must name the same namespace and source as the
                            // request.
                            if (content.SourceNamespace != sourceNamespace || content.SourceId != item.SourceId)
                            {
                                result[item.SourceId] = new(false, "Original identity mismatch");
                            }
                            else
                            {
                                // This stays "missing" unless a blob for the raw hash is found
                                // below. It also stays missing when RawMimeHash is null.
                                result[item.SourceId] = new(false, "Saved original is missing");
                                if (content.RawMimeHash is { } rawHash)
                                {
                                    available.Add((item.SourceId, rawHash));
                                }
                            }
                        }
                        catch (Exception exception) when (exception is CryptographicException or JsonException or ArgumentException)
                        {
                            // Only these three exception types become a per-item result; any other
                            // exception aborts the whole call.
                            result[item.SourceId] = new(false, "Saved message metadata could not be verified");
                        }
                        finally
                        {
                            // Clears the plaintext on every path, including failures.
                            if (json is not null)
                            {
                                CryptographicOperations.ZeroMemory(json);
                            }
                        }
                    }
                }

                // Skips the blob query when nothing in this chunk verified.
                if (available.Count == 0)
                {
                    continue;
                }

                (string Name, object? Value)[] hashes = available.Select(v => v.RawHash).Distinct(StringComparer.Ordinal).Select((hash, i) => ("$h" + i.ToString(), (object?)hash)).ToArray();
                using SqliteCommand blobs = Command(connection, tx, "SELECT content_hash FROM blobs WHERE account_id=$a AND length(protected_bytes)>0 AND content_hash IN (" + string.Join(',', hashes.Select(h => h.Name)) + ");",
                    [new("$a", Key(account)), .. hashes]);
                using SqliteDataReader present = blobs.ExecuteReader();
                // Only blobs with non-empty protected bytes are counted as present. Distinct
                // hashes mean sources that share a raw original share one parameter.
                HashSet<string> presentHashes = new(StringComparer.Ordinal);
                while (present.Read())
                {
                    token.ThrowIfCancellationRequested();
                    presentHashes.Add(present.GetString(0));
                }

                foreach ((string sourceId, string rawHash) in available)
                {
                    // Every source whose raw hash was found is marked present.
                    if (presentHashes.Contains(rawHash))
                    {
                        result[sourceId] = new(true, null);
                    }
                }
            }

            token.ThrowIfCancellationRequested();
            tx.Commit();
            return (IReadOnlyDictionary<string, LocalOriginalPresence>)result;
        }, token);
    }

    public Task<StoredMailMessage> MutateAsync(
        LocalMailMutation mutation,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(mutation);
        // Read, replay check, update, journal and reread all share one transaction, so a failure
        // anywhere leaves the row unchanged.
        return RunAsync(connection =>
        {
            using SqliteTransaction transaction = connection.BeginTransaction();
            // A message that does not exist throws before the journal is consulted.
            StoredMailMessage? current = ReadMessage(connection, transaction, mutation.AccountId, mutation.MessageId)
                ?? throw new KeyNotFoundException("Local message not found.");
            byte[]? existing = Scalar(connection, transaction, "SELECT protected_receipt FROM journal WHERE account_id=$account AND operation_id=$operation;", new(
                    "$account",
                    Key(mutation.AccountId)), new("$operation", Key(mutation.OperationId))) as byte[];
            // The serialized mutation acts as the fingerprint that ties an operation id to one
            // exact request.
            string requestFingerprint = JsonSerializer.Serialize(mutation, Json);
            if (existing is not null)
            {
                // A replay is checked before the version check. A retried operation with a
                // now-stale ExpectedVersion therefore returns the current state instead of
                // conflicting.
                if (Unprotect<string>(existing, JournalContext(mutation.AccountId, mutation.OperationId)) != requestFingerprint)
                {
                    throw new InvalidOperationException("Operation identity was reused for a different mutation.");
                }

                return current;
            }

            // Optimistic concurrency: the caller must have seen the current version.
            if (current.Version != mutation.ExpectedVersion)
            {
                throw new LocalMailConflictException();
            }

            LocalMailFolder folder = current.Folder;
            LocalMailFolder? restore = current.RestoreFolder;
            bool unread = current.IsUnread;
            bool flagged = current.IsFlagged;
            bool providerMissing = current.ProviderMissing;
            // An unhandled kind leaves all fields as they are, but still bumps the version and
            // writes a journal entry.
            switch (mutation.Kind)
            {
                case LocalMailMutationKind.SetUnread:
                    unread = mutation.Value;
                    break;
                case LocalMailMutationKind.SetFlagged:
                    flagged = mutation.Value;
                    break;
                case LocalMailMutationKind.SetProviderMissing:
                    providerMissing = mutation.Value;
                    break;
                case LocalMailMutationKind.Archive:
                    // Archiving an archived or deleted message is a no-op, which keeps its
                    // existing restore folder.
                    if (folder is not (LocalMailFolder.Archive or LocalMailFolder.Deleted))
                    {
                        restore = folder;
                        folder = LocalMailFolder.Archive;
                    }

                    break;
                case LocalMailMutationKind.Delete:
                    // Deleting from Archive records Archive as the restore folder. Example: Inbox
                    // is archived with restore Inbox, then deleted with restore Archive, then
                    // restored back to Archive with restore cleared.
                    if (folder != LocalMailFolder.Deleted)
                    {
                        restore = folder;
                        folder = LocalMailFolder.Deleted;
                    }

                    break;
                case LocalMailMutationKind.Restore:
                    // Restore acts only on Archive or Deleted. With no recorded folder it falls
                    // back to Inbox.
                    if (folder is LocalMailFolder.Archive or LocalMailFolder.Deleted)
                    {
                        folder = restore ?? LocalMailFolder.Inbox;
                        restore = null;
                    }

                    break;
            }

            // The version+1 here matches current.Version + 1, which is written to the journal.
            Execute(connection, transaction,
                "UPDATE messages SET folder=$folder,restore_folder=$restore,is_unread=$unread,is_flagged=$flag," +
                "provider_missing=$missing,version=version+1 WHERE account_id=$account AND message_id=$id;",
                new("$folder", (int)folder),
                new("$restore", restore is null ? null : (int)restore),
                new("$unread", unread), new("$flag", flagged), new(
                    "$missing",
                    providerMissing), new("$account", Key(mutation.AccountId)), new(
                    "$id",
                    Key(mutation.MessageId)));
            // This journal row is what a later call with the same operation id finds.
            AppendJournal(connection, transaction, mutation.AccountId, mutation.MessageId, mutation.OperationId, mutation.Kind.ToString(), current.Version + 1, requestFingerprint);
            // Cancelling here disposes the transaction uncommitted, so the update and the journal
            // entry roll back together.
            cancellationToken.ThrowIfCancellationRequested();
            // The reread returns the incremented version and the new folder state to the caller.
            StoredMailMessage result = ReadMessage(connection, transaction, mutation.AccountId, mutation.MessageId)!;
            transaction.Commit();
            return result;
        }, cancellationToken);
    }
}
