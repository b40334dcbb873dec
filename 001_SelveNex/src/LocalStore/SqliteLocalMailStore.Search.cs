/*
 * Provides the SQLite helpers, batch message-state changes, message paging, search,
 * archive-capture queuing and a read-only opener used by this store. Each batch mutator hashes a
 * receipt into one operation id per message and checks the journal. A matching journal entry is
 * skipped and a different one raises a conflict, so replaying a batch is harmless. Each batch runs
 * in one transaction, and a final cancellation check comes right before the commit. Search runs a
 * read pass first, then an optional write pass that stores recipient projections gathered in the
 * shared RetainedSearchPageQuery. Capture queuing validates the whole batch before opening its
 * transaction.
 */
using Microsoft.Data.Sqlite;
using SelveNex.Intelligence;
using SelveNex.Providers;
using System.IO;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
namespace SelveNex.LocalStore;

internal sealed partial class SqliteLocalMailStore : ILocalMailStore, ILocalArchiveUploadStore, ILocalArchiveUploadStatusStore
{
  /// <summary>
  /// Binds the named parameters to the given transaction through Command and returns the first
  /// column of the first row. When no row matches it returns null, so callers use an "is byte[]" or
  /// "as string" pattern to tell a missing row from a present one.
  /// </summary>
  private static object Scalar(SqliteConnection connection, SqliteTransaction tx, string sql,
    params (string, object)[] values)
  {
    using SqliteCommand command = Command(connection, tx, sql, values);
    return command.ExecuteScalar();
  }

  private static long Number(SqliteConnection connection, SqliteTransaction tx, string sql,
    params (string, object)[] values)
    => Convert.ToInt64(Scalar(connection, tx, sql, values));

  /// <summary>
  /// Discards the affected-row count, so an UPDATE that matches nothing passes silently. The
  /// mutators below read the row first to rule that out.
  /// </summary>
  private static void Execute(SqliteConnection connection, SqliteTransaction tx, string sql,
    params (string, object)[] values)
  {
    using SqliteCommand command = Command(connection, tx, sql, values);
    command.ExecuteNonQuery();
  }

  /// <summary>
  /// Delete and restore share one implementation and differ only in the target state passed down.
  /// That state also goes into the receipt, so a delete and a restore under the same operation
  /// never collide.
  /// </summary>
  internal Task ApplyFolderDeleteAsync(
    Guid account, IReadOnlyList<Guid> messageIds, Guid operation, CancellationToken token)
    => ApplyFolderDeletedStateAsync(account, messageIds, operation, true, token);

  internal Task ApplyFolderRestoreAsync(
    Guid account, IReadOnlyList<Guid> messageIds, Guid operation, CancellationToken token)
    => ApplyFolderDeletedStateAsync(account, messageIds, operation, false, token);

  /// <summary>
  /// Moves each message into or out of the deleted folder and journals every message, including
  /// ones already in the target state. If any message fails, nothing is committed.
  /// </summary>
  private Task ApplyFolderDeletedStateAsync(
    Guid account, IReadOnlyList<Guid> messageIds, Guid operation, bool deleted,
    CancellationToken token)
    => RunAsync(connection =>
    {
      // deletedFolder is the folder value that marks a message as deleted. defaultFolder is used
      // on restore only when no earlier folder was saved.
      const int deletedFolder = 5, defaultFolder = 0;
      RequireId(account); RequireId(operation);
      // A batch may hold at most 500 non-empty, distinct ids. A duplicate would derive the same
      // operation id twice in one transaction. An empty list is accepted and commits nothing.
      if (messageIds.Count > 500 || messageIds.Any(id => id == Guid.Empty) ||
        messageIds.Distinct().Count() != messageIds.Count)
      { throw new ArgumentException("Invalid folder delete batch."); }
      using SqliteTransaction tx = connection.BeginTransaction();
      foreach (Guid messageId in messageIds)
      {
        string receipt = $"folder-deleted-v1/{operation:N}/{messageId:N}/{deleted}";
        // The operation id is the first 16 bytes of SHA-256 over the UTF-8 receipt. Replaying the
        // same operation, message and state therefore always yields the same journal key.
        var operationId = new Guid(SHA256.HashData(Encoding.UTF8.GetBytes(receipt)).AsSpan(0, 16));
        // An existing journal row is decrypted and compared with the fresh receipt. An equal
        // receipt means the step already ran, so it is skipped. A different receipt under the same
        // key is treated as a conflict.
        if (Scalar(connection, tx,
          "SELECT protected_receipt FROM journal WHERE account_id=$a AND operation_id=$o;",
          ("$a", Key(account)), ("$o", Key(operationId))) is byte[] existing)
        {
          // A replayed operation must carry exactly the recorded receipt.
          if (Unprotect<string>(existing, JournalContext(account, operationId)) != receipt)
          { throw new LocalMailConflictException(); }
          continue;
        }
        long version; int folder;
        using (SqliteCommand read = Command(connection, tx,
          "SELECT version,folder FROM messages WHERE account_id=$a AND message_id=$m;",
          ("$a", Key(account)), ("$m", Key(messageId))))
        using (SqliteDataReader reader = read.ExecuteReader())
        {
          // A missing message throws before the commit. The disposed transaction then rolls back
          // every change this batch made to earlier messages.
          if (!reader.Read()) { throw new KeyNotFoundException("Local message not found."); }
          version = reader.GetInt64(0);
          folder = reader.GetInt32(1);
        }
        // Deleting saves the current folder into restore_folder. For example, a message in folder
        // 2 becomes folder 5 with restore_folder 2. A message that is already deleted is left
        // unchanged, and its version is not bumped.
        if (deleted && folder != deletedFolder)
        {
          Execute(connection, tx,
            "UPDATE messages SET restore_folder=folder,folder=$f,version=version+1 WHERE account_id=$a AND message_id=$m;",
            ("$f", deletedFolder), ("$a", Key(account)), ("$m", Key(messageId)));
          // Mirrors the SQL version+1, so the journal records the version the row now holds.
          version++;
        }
        else if (!deleted && folder == deletedFolder)
        {
          // Restoring returns the message to restore_folder when one is saved and to defaultFolder
          // otherwise, then clears the saved value. In the example above, the message goes back to
          // folder 2.
          Execute(connection, tx,
            "UPDATE messages SET folder=coalesce(restore_folder,$f),restore_folder=NULL,version=version+1 WHERE account_id=$a AND message_id=$m;",
            ("$f", defaultFolder), ("$a", Key(account)), ("$m", Key(messageId)));
          version++;
        }
        // The journal entry is written even when no update happened, so a later replay of this
        // message is recognised by its receipt.
        AppendJournal(connection, tx, account, messageId, operationId,
          deleted ? "FolderDelete" : "FolderRestore", version, receipt);
      }
      // The cancellation check sits right before the commit. Throwing here disposes the
      // transaction uncommitted, so the whole batch rolls back.
      token.ThrowIfCancellationRequested();
      tx.Commit();
      return true;
    }, token);

  internal Task ApplyFolderReadStateAsync(
    Guid account, IReadOnlyList<Guid> messageIds, bool unread, Guid operation,
    CancellationToken token)
    => ApplyMessageBitAsync(account, messageIds, unread, operation, token, false);

  internal Task ApplyFollowUpFlagAsync(
    Guid account, IReadOnlyList<Guid> messageIds, bool flagged, Guid operation,
    CancellationToken token)
    => ApplyMessageBitAsync(account, messageIds, flagged, operation, token, true);

  /// <summary>
  /// The followUp flag picks the column (is_flagged or is_unread), the receipt prefix and the
  /// journal kind. Otherwise this follows the same validate, journal-check, read, update and
  /// journal steps as the folder mutator.
  /// </summary>
  private Task ApplyMessageBitAsync(
    Guid account, IReadOnlyList<Guid> messageIds, bool value, Guid operation,
    CancellationToken token, bool followUp)
    => RunAsync(connection =>
    {
      RequireId(account); RequireId(operation);
      if (messageIds.Count > 500 || messageIds.Any(id => id == Guid.Empty) ||
        messageIds.Distinct().Count() != messageIds.Count)
      { throw new ArgumentException("Invalid folder flag batch."); }
      using SqliteTransaction tx = connection.BeginTransaction();
      foreach (Guid messageId in messageIds)
      {
        // The prefix keeps read-state and follow-up receipts distinct when they share an
        // operation, message and value.
        string kind = followUp ? "follow-up-v1" : "folder-read-v1";
        string receipt = $"{kind}/{operation:N}/{messageId:N}/{value}";
        var operationId = new Guid(SHA256.HashData(Encoding.UTF8.GetBytes(receipt)).AsSpan(0, 16));
        if (Scalar(connection, tx,
          "SELECT protected_receipt FROM journal WHERE account_id=$a AND operation_id=$o;",
          ("$a", Key(account)), ("$o", Key(operationId))) is byte[] existing)
        {
          if (Unprotect<string>(existing, JournalContext(account, operationId)) != receipt)
          { throw new LocalMailConflictException(); }
          continue;
        }
        long version; bool current;
        using (SqliteCommand read = Command(connection, tx, followUp ?
          "SELECT version,is_flagged FROM messages WHERE account_id=$a AND message_id=$m;" :
          "SELECT version,is_unread FROM messages WHERE account_id=$a AND message_id=$m;",
          ("$a", Key(account)), ("$m", Key(messageId))))
        using (SqliteDataReader reader = read.ExecuteReader())
        {
          if (!reader.Read()) { throw new KeyNotFoundException("Local message not found."); }
          version = reader.GetInt64(0);
          current = reader.GetBoolean(1);
        }
        // Only a real change writes the column and bumps the version. Setting a value that is
        // already true still journals, using the unchanged version.
        if (current != value)
        {
          Execute(connection, tx, followUp ?
            "UPDATE messages SET is_flagged=$u,version=version+1 WHERE account_id=$a AND message_id=$m;" :
            "UPDATE messages SET is_unread=$u,version=version+1 WHERE account_id=$a AND message_id=$m;",
            ("$u", value), ("$a", Key(account)), ("$m", Key(messageId)));
          version++;
        }
        AppendJournal(connection, tx, account, messageId, operationId,
          followUp ? "SetFlagged" : "FolderSetUnread", version, receipt);
      }
      token.ThrowIfCancellationRequested();
      tx.Commit();
      return true;
    }, token);

  /// <summary>
  /// Returns at most 64 messages whose sequence is greater than after, in ascending sequence order.
  /// The caller continues by passing the last returned sequence, and an empty result means there is
  /// nothing newer. The ids and the full message reads share one read transaction, so they see the
  /// same state.
  /// </summary>
  internal Task<IReadOnlyList<StoredMailMessage>> ResponderMessagesSinceAsync(
    Guid account, long after, CancellationToken token)
    => RunReadAsync(connection =>
    {
      using SqliteTransaction tx = connection.BeginTransaction(true);
      // Message-only keyset avoids materialising each foreign folder and
      // attachment collection while locating the next account-local cursor.
      var ids = new List<Guid>();
      using (SqliteCommand query = Command(connection, tx,
        "SELECT message_id FROM messages WHERE account_id=$a AND sequence>$s " +
        "ORDER BY sequence LIMIT 64;", ("$a", Key(account)), ("$s", after)))
      using (SqliteDataReader rows = query.ExecuteReader())
      {
        // Message ids are stored as text and parsed back to Guid. Cancellation is checked between
        // rows.
        while (rows.Read()) { token.ThrowIfCancellationRequested(); ids.Add(Guid.Parse(rows.GetString(0))); }
      }
      var messages = ids.Select(id => ReadMessage(connection, tx, account, id)).ToArray();
      tx.Commit();
      return (IReadOnlyList<StoredMailMessage>)messages;
    }, token);

  /// <summary>
  /// Validates the mailbox and continuation cursor, then reads one page through RunReadAsync.
  /// Recipient projections gathered during that read are written afterwards in a separate RunAsync
  /// call. The coverage-only read-only store skips that write entirely.
  /// </summary>
  internal async Task<RetainedSearchPage> SearchAsync(
    Guid account, RetainedSearchRequest input, RetainedSearchCursor cursor = null,
    CancellationToken token = default, IndexSearchScope indexed = null,
    bool attachmentContents = false, ProviderMailbox mailbox = null,
    ILocalSearchReadView view = null)
  {
    RequireId(account);
    if (mailbox is not null && mailbox.Id != account)
    { throw new ArgumentException("Search belongs to a different mailbox."); }
    // Query parsing and the cursor's fingerprint check both work from this snapshot, not from the
    // caller's request object.
    RetainedSearchRequest request = input.Snapshot();
    LocalSearchQuery query = LocalSearchQuery.Parse(request);
    // A continuation must come from the same account and the same query fingerprint. It must also
    // carry a positive BeforeSequence, so a zero or negative cursor is rejected even when
    // everything else matches.
    if (cursor is not null && (cursor.AccountId != account ||
      cursor.Fingerprint != request.Fingerprint || cursor.BeforeSequence <= 0))
    { throw new ArgumentException("Search continuation belongs to another query or mailbox."); }
    // A single object carries the inputs for both the read delegate and the follow-up write
    // delegate, including the recipient map they share.
    var search = new RetainedSearchPageQuery
    {
      store = this, account = account, cursor = cursor, indexed = indexed, request = request, query = query,
      token = token, mailbox = mailbox, view = view, attachmentContents = attachmentContents,
      preparedRecipients = new Dictionary<string, byte[]>(StringComparer.Ordinal)
    };
    RetainedSearchPage page = await RunReadAsync(search.SearchPage, token).ConfigureAwait(false);
    // Recipient projections read from the originals are kept for the next search.
    if (!_readOnlyCoverage && search.preparedRecipients.Count > 0)
    { await RunAsync(search.StoreRecipients, token).ConfigureAwait(false); }
    return page;
  }

  /// <summary>One search page's inputs, read by SearchPage and StoreRecipients.</summary>
  private sealed partial class RetainedSearchPageQuery
  {
    internal SqliteLocalMailStore store = null!;
    internal Guid account;
    internal RetainedSearchCursor? cursor;
    internal IndexSearchScope? indexed;
    internal RetainedSearchRequest request = null!;
    internal LocalSearchQuery query = null!;
    internal CancellationToken token;
    internal ProviderMailbox? mailbox;
    internal ILocalSearchReadView? view;
    internal bool attachmentContents;
    /// <summary>
    /// Starts empty with ordinal keys in SearchAsync. If it is non-empty after the page read, that
    /// triggers the StoreRecipients write pass.
    /// </summary>
    internal Dictionary<string, byte[]>? preparedRecipients;
  }

  /// <summary>
  /// This path does not record size exclusions, so an oversized original throws instead of being
  /// dropped. The one-element result list therefore always has an entry at index 0.
  /// </summary>
  internal async Task<LocalArchiveCaptureResult> QueueExistingAsync(
    LocalArchiveQueueExisting request, CancellationToken token = default)
    => (await QueueExistingBatchAsync([request], token).ConfigureAwait(false))[0];

  internal Task<IReadOnlyList<LocalArchiveCaptureResult>> QueueExistingBatchAsync(
    IReadOnlyList<LocalArchiveQueueExisting> requests, CancellationToken token = default) =>
      QueueExistingBatchCoreAsync(requests, recordSizeExclusions: false, token);

  /// <summary>
  /// Unlike QueueExistingBatchAsync, this variant records oversized originals as exclusions and
  /// leaves them out of the results.
  /// </summary>
  internal Task<IReadOnlyList<LocalArchiveCaptureResult>> QueueEligibleExistingBatchAsync(
    IReadOnlyList<LocalArchiveQueueExisting> requests, CancellationToken token) =>
      QueueExistingBatchCoreAsync(requests, recordSizeExclusions: true, token);

  /// <summary>
  /// A batch must hold 1 to 100 non-null requests, all for the same account and target, with
  /// distinct message ids.
  /// </summary>
  private Task<IReadOnlyList<LocalArchiveCaptureResult>> QueueExistingBatchCoreAsync(
    IReadOnlyList<LocalArchiveQueueExisting> requests, bool recordSizeExclusions,
    CancellationToken token)
  {
    // Raw MIME and decrypted snapshots stay bounded to one archive batch; a
    // sync pass never brings the whole migrated library into memory.
    if (requests.Count is < 1 or > 100 ||
      requests.Any(r => r is null || r.AccountId != requests[0].AccountId ||
        r.Target != requests[0].Target) ||
      requests.Select(r => r.MessageId).Distinct().Count() != requests.Count)
    { throw new ArgumentException("Invalid capture batch."); }
    return RunAsync(connection =>
    {
      // ToArray forces every per-request validation to run before BeginTransaction, so a bad
      // request fails before any database write.
      var prepared = requests.Select(request =>
      {
        RequireId(request.AccountId); RequireId(request.MessageId);
        ValidateTarget(request.Target);
        if (request.Target.Capture is null || request.ExpectedContentRevision < 1)
        { throw new ArgumentException("A bound capture target and exact content revision are required."); }
        ValidateArchiveValue(request.SourceNamespace, 64, true);
        ValidateArchiveValue(request.SourceId, 1024, true);
        // Freeze every caller-borrowed collection before async transaction work.
        return (Request: request, Evidence: SnapshotEvidence(request.Evidence));
      }).ToArray();
      using SqliteTransaction tx = connection.BeginTransaction();
      // Upload availability is checked once for the batch. This is sound because every request
      // shares the account of the first one.
      RequireUploadsAvailable(connection, tx, requests[0].AccountId);
      var results = new List<LocalArchiveCaptureResult>(requests.Count);
      foreach ((LocalArchiveQueueExisting request, ArchiveSourceEvidence evidence) in prepared)
      {
        token.ThrowIfCancellationRequested();
        LocalArchiveCaptureResult result = QueueExistingCore(
          connection, tx, request, evidence, recordSizeExclusions, token);
        // Excluded messages return null and are left out, so the results can be shorter than the
        // requests and are not index-aligned with them.
        if (result is not null) { results.Add(result); }
      }
      token.ThrowIfCancellationRequested();
      tx.Commit();
      return (IReadOnlyList<LocalArchiveCaptureResult>)results;
    }, token);
  }

  /// <summary>
  /// Reuses a matching queued upload when one exists. Otherwise it either records or rejects an
  /// oversized original, or finishes a new capture from the retained raw MIME.
  /// </summary>
  private LocalArchiveCaptureResult QueueExistingCore(
    SqliteConnection connection, SqliteTransaction tx,
    LocalArchiveQueueExisting request, ArchiveSourceEvidence evidence,
    bool recordSizeExclusions, CancellationToken token)
  {
      StoredMailMessage message = ReadMessage(connection, tx, request.AccountId,
        request.MessageId) ?? throw new LocalMailConflictException();
      // The caller's revision must match the stored one exactly. Any other value, older or newer,
      // is a conflict.
      if (message.ContentRevision != request.ExpectedContentRevision)
      { throw new LocalMailConflictException(); }
      string rawHash = message.Content.RawMimeHash ??
        throw new LocalMailStoreException("This message has no retained original.");
      // Only the newest queued upload for this message and target is considered. Its payload is
      // decrypted and checked for identity before any reuse.
      using (SqliteCommand pendingRead = Command(connection, tx,
        "SELECT upload_id,protected_payload FROM archive_uploads WHERE account_id=$account AND message_id=$message AND target_key=$target\r\n" +
        "ORDER BY sequence DESC LIMIT 1;",
        ("$account", Key(message.AccountId)), ("$message", Key(message.Id)),
        ("$target", TargetKey(request.Target))))
      using (SqliteDataReader reader = pendingRead.ExecuteReader())
      if (reader.Read())
      {
        Guid existingUpload = Guid.Parse(reader.GetString(0));
        LocalArchiveUploadPayload pending = ReadSchedulingPayload(message.AccountId,
          existingUpload, (byte[])reader.GetValue(1));
        if (pending.Target != request.Target || pending.UploadId != existingUpload ||
          pending.MessageId != message.Id)
        { throw new LocalMailStoreException("Queued capture identity is inconsistent."); }
        // Reuse requires every source field, folder list and revision to match. The raw hash is
        // compared in lowercase. On a match, the existing upload id is returned with the reuse
        // flag set.
        if (pending.ContentRevision == message.ContentRevision &&
          pending.SourceNamespace == request.SourceNamespace &&
          pending.SourceId == request.SourceId &&
          pending.RawSha256 == rawHash.ToLowerInvariant() &&
          pending.Evidence.SourceRevision == evidence.SourceRevision &&
          pending.Evidence.Folders.SequenceEqual(evidence.Folders) &&
          pending.Evidence.FolderIds.SequenceEqual(evidence.FolderIds, StringComparer.Ordinal))
        {
          token.ThrowIfCancellationRequested();
          return new LocalArchiveCaptureResult(message, existingUpload, true);
        }
      }
      // Exclusion facts are keyed by the current MaximumPartBytes. Changing the limit means
      // earlier facts no longer match, and the blob is checked again.
      if (recordSizeExclusions)
      {
        string targetKey = TargetKey(request.Target);
        if (Scalar(connection, tx, "SELECT protected_detail FROM archive_capture_size_v1 WHERE account_id=$a AND target_key=$t\r\n    AND message_id=$m AND revision=$r AND limit_bytes=$limit;",
          ("$a", Key(message.AccountId)), ("$t", targetKey), ("$m", Key(message.Id)),
          ("$r", message.ContentRevision), ("$limit", MaximumPartBytes)) is byte[] protectedDetail)
        {
          // A bounded fact is authoritative and prevents repeatedly decrypting
          // an unchanged oversized blob.
          ReadCaptureSizeExclusion(message.AccountId, targetKey, message.Id,
            message.ContentRevision, protectedDetail);
          // A recorded exclusion ends processing without reading the raw blob.
          return null;
        }
      }
      // The blob is read only after the reuse and exclusion checks have both failed to return.
      byte[] raw = ReadBlob(connection, tx, request.AccountId, rawHash);
      // The finally block zeroes the raw MIME buffer on every exit path, including exceptions and
      // exclusions.
      try
      {
        // An empty original counts as out of range, just like one larger than MaximumPartBytes.
        if (raw.Length is < 1 or > MaximumPartBytes)
        {
          if (!recordSizeExclusions)
          { throw new LocalMailStoreException("Original exceeds the capture size limit."); }
          RecordCaptureSizeExclusion(connection, tx, request, evidence, raw.Length);
          return null;
        }
        // The content hash must exist for exactly the revision already checked. Otherwise the
        // capture is aborted.
        string contentHash = Scalar(connection, tx,
          "SELECT content_hash FROM contents WHERE account_id=$account AND message_id=$id AND revision=$revision;",
          ("$account", Key(message.AccountId)), ("$id", Key(message.Id)),
          ("$revision", message.ContentRevision)) as string ??
          throw new LocalMailStoreException("Retained message revision is missing.");
        LocalArchiveCaptureResult result = FinishCapture(connection, tx, message,
          contentHash, new PreparedArchiveCapture(request.Target, evidence,
            TargetKey(request.Target), raw.Length,
            request.SourceNamespace, request.SourceId));
        token.ThrowIfCancellationRequested();
        return result;
      }
      finally { CryptographicOperations.ZeroMemory(raw); }
  }


  /// <summary>
  /// Accepts only a fully qualified local path that does not start with a double backslash, and the
  /// file must already exist. The store is then opened with its read-only flag and checked before
  /// it is returned.
  /// </summary>
  internal static async Task<SqliteLocalMailStore> OpenReadOnlyForCoverageAsync(
    string path, ILocalMailProtection protection, CancellationToken token)
  {
    // This read-only reader exists only for coverage materialisation.
    if (!Path.IsPathFullyQualified(path) || path.StartsWith(@"\\", StringComparison.Ordinal))
    { throw new ArgumentException("A local absolute archive file is required."); }
    if (!File.Exists(path))
    { throw new LocalMailStoreException("Retained originals have not been created yet."); }
    var store = new SqliteLocalMailStore(Path.GetFullPath(path), protection, true);
    // If any check fails, the catch disposes the half-opened store before rethrowing.
    try
    {
      await store.RunReadAsync(c =>
        {
          // Migration is deliberately unavailable here; reject future
          // migration-only databases rather than decrypting mixed stores.
          Execute(c, null, "PRAGMA query_only=ON;");
          using SqliteTransaction tx = c.BeginTransaction(true);
          // Both the schema version and the application id must equal the exact values this reader
          // accepts. Any other value is rejected.
          if (Number(c, tx, "PRAGMA user_version;") != 1 ||
            Number(c, tx, "PRAGMA application_id;") != 1313685833)
          { throw new LocalMailStoreException("The archive format is not supported by this diagnostic reader."); }
          if (Scalar(c, tx, "SELECT protected_value FROM store_metadata WHERE name='protection-check';") is not byte[] protectedCheck)
          { throw new LocalMailStoreException("Archive protection metadata is missing."); }
          // The decrypted check value must equal the expected bytes, or a cryptographic failure is
          // raised. Its buffer is zeroed in the finally block either way.
          byte[] check = protection.Unprotect(protectedCheck, "store-check");
          try
          { if (!check.AsSpan().SequenceEqual("SelveNex.v1"u8)) { throw new CryptographicException(); } }
          finally { CryptographicOperations.ZeroMemory(check); }
          return true;
        }, token).ConfigureAwait(false);
      return store;
    }
    catch { await store.DisposeAsync(); throw; }
  }
}
