/*
 * Keeps folder header snapshots, responder state, folder retention jobs, rule flag executions and
 * mail rules as rows in the SQLite provider_items table, addressed by kind, owner and item key.
 * Each public operation runs one transaction inside Run or RunRead. It first checks that the
 * mailbox profile is still the stored one, using RequireProfile or RequireActiveProfile. Saves use
 * optimistic checks such as expected revisions, monotonic cursors and fields fixed after the first
 * save. Writes commit only after a last cancellation check, so a cancelled save leaves nothing
 * behind.
 */
using System.Data;
using System.Data.Common;
using System.Globalization;
using Microsoft.Data.Sqlite;
using SelveNex.Rules;

namespace SelveNex.Providers;

internal sealed partial class ProviderMailboxCatalog : IAsyncDisposable
{
    /// <summary>
    /// Builds a folder snapshot that takes account of removals. The UIDs come from the stored
    /// manifest for the current epoch plus any header rows stored at or above the manifest's
    /// UidNext, or from all header rows under the epoch when there is no usable manifest. Explicit
    /// removals and pending folder removals are then dropped. Resident headers are reused where
    /// usable, and the rest are read from the store. The returned snapshot is marked complete only
    /// when a manifest was used and the scan found no extra rows.
    /// </summary>
    private LocalFolderHeaderSnapshot ReconcileRemovalSnapshot(
        SqliteConnection c,
        SqliteTransaction tx,
        LocalFolderHeaderSnapshot resident,
        CancellationToken token)
    {
        var box = resident.Mailbox;
        var folder = resident.Folder;
        // The resident snapshot must have at most 1,000,000 headers and nonzero UidValidity and
        // UidNext. Every header must carry this folder and validity, every Gmail header needs a
        // positive message id, and no UID may repeat.
        if (resident.Headers.Count > 1000000 ||
            resident.UidValidity == 0 ||
            resident.UidNext == 0 ||
            resident.Headers.Any(h => !h.HasCurrentFolderIdentity ||
                h.Folder != folder ||
                h.UidValidity != resident.UidValidity ||
                (box.IsGmail && (h.GmailMessageId is not { } gm || gm == 0))) ||
            resident.Headers.Select(h => h.Uid).Distinct().Count() != resident.Headers.Count)
            throw new ProviderMailboxException("headers_incomplete");
        RequireActiveProfile(c, tx, box);
        var owner = Key(box.Id);
        var identity = FolderKey(box, folder);
        var manifest = Get<HeaderSnapshotManifest>(c, tx, SnapshotKind, owner, identity);
        var current = Get<uint>(c, tx, "folder-current-epoch", owner, identity);
        // A stored epoch of 0 means none was recorded, so the manifest epoch or the resident
        // validity is used instead. For example, with no stored epoch, a manifest epoch of 7 and a
        // resident validity of 9, the check below fails with identity_changed.
        if (current == 0) current = manifest?.Epoch ?? resident.UidValidity;
        if (current != resident.UidValidity) throw new ProviderMailboxException("identity_changed");
        // A manifest from an older epoch is ignored, so its UIDs and UidNext play no part.
        if (manifest?.Epoch != current) manifest = null;
        var observed = new HashSet<uint>();
        var partial = false;
        if (manifest != null)
            observed.UnionWith(VerifiedManifestUids(c, tx, owner, identity, folder, manifest, token));
        // For epoch 42 the prefix ends in "/0000000042/". With a manifest whose UidNext is 50, the
        // lower bound ends in "0000000050", so the scan skips keys that sort below UID 50 when
        // UIDs are padded the same way.
        var prefix = identity + "/" + current.ToString("D10", CultureInfo.InvariantCulture) + "/";
        var lower = manifest == null
            ? prefix
            : prefix + manifest.UidNext.ToString("D10", CultureInfo.InvariantCulture);
        // The upper bound prefix + "~" covers every key that starts with the prefix and has digits
        // after it, because '~' sorts after the digits byte by byte.
        const string sql = "SELECT item_key FROM provider_items " +
            "WHERE kind='header' AND owner=$o AND item_key>=$s AND item_key<$e " +
            "ORDER BY item_key LIMIT $limit;";
        // The limit is one above the 1,000,000 cap, so an oversized set is seen and rejected below
        // without reading further.
        using (var scan = Command(c, tx, sql,
            ("$o", owner), ("$s", lower), ("$e", prefix + "~"),
            ("$limit", 1000001)))
        using (var r = scan.ExecuteReader())
            while (r.Read())
            {
                token.ThrowIfCancellationRequested();
                var itemKey = r.GetString(0);
                // NumberStyles.None rejects signs, spaces and separators. Any key that is not the
                // prefix followed by a plain nonzero UID is treated as a conflict.
                if (!itemKey.StartsWith(prefix, StringComparison.Ordinal) ||
                    !uint.TryParse(itemKey[prefix.Length..], NumberStyles.None,
                        CultureInfo.InvariantCulture, out var uid) ||
                    uid == 0)
                    throw new ProviderMailboxException("identity_conflict");
                observed.Add(uid);
                // Any scanned row means the manifest alone did not describe the folder, so the
                // result is not marked complete.
                partial = true;
                if (observed.Count > 1000000)
                    throw new ProviderMailboxException("header_snapshot_limit");
            }
        var removals = ReadExplicitRemovalUids(c, tx, box, folder, current, observed, token);
        var residentByUid = resident.Headers.ToDictionary(h => h.Uid);
        var retained = new List<ProviderHeader>(observed.Count);
        var fetchUids = new List<uint>();
        foreach (var uid in observed)
        {
            token.ThrowIfCancellationRequested();
            if (removals.Contains(uid)) continue;
            // A resident header is reused only when it is present and, for Gmail, has a positive
            // message id. Otherwise its UID is queued for ReadSnapshotHeaders.
            if (residentByUid.TryGetValue(uid, out var value) &&
                (!box.IsGmail || value.GmailMessageId is { } gm && gm > 0))
            {
                if (PendingFolderRemoval(c, tx, box, value)) continue;
                retained.Add(value);
            }
            else fetchUids.Add(uid);
        }
        // With no observed UIDs, the larger of the resident UidNext and the manifest UidNext (or
        // 1) is used. Otherwise it is max(manifest UidNext or 1, highest UID + 1), so a manifest
        // UidNext of 50 and a highest UID of 61 give 62. A highest UID of uint.MaxValue would
        // overflow, so it maps to 0 and is rejected.
        var nextUid = observed.Count == 0
            ? Math.Max(resident.UidNext, manifest?.UidNext ?? 1)
            : observed.Max() == uint.MaxValue ? 0u : Math.Max(manifest?.UidNext ?? 1, observed.Max() + 1);
        if (nextUid == 0) throw new ProviderMailboxException("headers_incomplete");
        // Headers without a size count as 0. The sum, capped at 512 MiB, is passed on as the
        // budget already used before fetching.
        var existingBytes = retained.Sum(h => h.Bytes ?? 0);
        if (existingBytes > 536870912L)
            throw new ProviderMailboxException("header_snapshot_limit");
        var fetched = ReadSnapshotHeaders(
            c, tx, box, folder, current, nextUid, fetchUids, existingBytes, token);
        // Fetched entries with UID 0 are not kept.
        retained.AddRange(fetched.Where(h => h.Uid != 0));
        token.ThrowIfCancellationRequested();
        return new LocalFolderHeaderSnapshot(
            box, folder, current, nextUid,
            manifest?.CapturedAt ?? resident.CapturedAt,
            Array.AsReadOnly(retained.OrderBy(h => h.Uid).ToArray()),
            manifest != null && !partial);
    }

    /// <summary>
    /// Confirms that a responder's source header is still live. It must exist with the same folder,
    /// UID, validity and retained message id and have no SourceIssue. Its validity must be the
    /// folder's current epoch, and it must be neither explicitly removed nor awaiting folder
    /// removal. Every failure reports the same responder_source_changed code.
    /// </summary>
    internal Task<ProviderHeader> RequireResponderHeaderCurrentAsync(
        ProviderMailbox box,
        ProviderHeader identity,
        Guid retainedMessageId,
        CancellationToken token) => RunRead(c =>
    {
        // One deferred transaction gives every check below the same view of the store.
        using var tx = c.BeginTransaction(deferred: true);
        RequireActiveProfile(c, tx, box);
        var owner = Key(box.Id);
        var key = HeaderKey(box, identity);
        var value = Get<ProviderHeader>(c, tx, "header", owner, key);
        if (value == null || value.Folder != identity.Folder ||
            value.Uid != identity.Uid || value.UidValidity != identity.UidValidity ||
            value.StoredMessageId != retainedMessageId ||
            value.SourceIssue != null ||
            Get<uint>(c, tx, "folder-current-epoch", owner, FolderKey(box, value.Folder)) != value.UidValidity ||
            Get<ProviderExplicitState>(c, tx, "explicit-state-v1", owner, key) is { Removed: true } ||
            PendingFolderRemoval(c, tx, box, value))
            throw new ProviderMailboxException("responder_source_changed");
        var open = Get<ProviderActionAttempt>(c, tx, "action-attempt-v1", owner, key);
        // An open Put, Search, Copy or Move attempt on this header means its location or contents
        // may be changing.
        if (open is { State: "Started" or "ServerApplied" or "Uncertain" } &&
            open.Action is MailMessageAction.Put or MailMessageAction.Search or
                MailMessageAction.Copy or MailMessageAction.Move)
            throw new ProviderMailboxException("responder_source_changed");
        if (box.IsGmail && value.GmailMessageId is { } gmval && gmval > 0)
        {
            var gmailState = Get<GmailTrashState>(
                c, tx, "gmail-trash-state-v1", owner, GmailKey(box, gmval));
            // A Gmail message that is in trash and not restored, or was permanently deleted, is no
            // longer a valid source.
            if (gmailState != null && (gmailState.Permanent || gmailState.RestoredAt is null))
                throw new ProviderMailboxException("responder_source_changed");
        }
        return value;
    }, token, foreground: false);

    /// <summary>
    /// Returns the last responder sequence saved for this mailbox and connection, or null if none
    /// was saved. Only RequireProfile is checked, not the active-profile check.
    /// </summary>
    internal Task<long?> ResponderCursorAsync(ProviderMailbox box, CancellationToken token)
        => RunRead(c =>
        {
            using var tx = c.BeginTransaction(deferred: true);
            RequireProfile(c, tx, box);
            return Get<long?>(c, tx, "responder-observation-v1", Key(box.Id), Key(box.ConnectionId));
        }, token, foreground: false);

    internal Task SaveResponderCursorAsync(
        ProviderMailbox box,
        long sequence,
        CancellationToken token) => Run(c =>
        {
            using var tx = c.BeginTransaction();
            RequireProfile(c, tx, box);
            var previous = Get<long?>(
                c, tx, "responder-observation-v1", Key(box.Id), Key(box.ConnectionId));
            // The cursor only moves forward. Saving 5 when 8 is stored leaves 8, but the
            // transaction still commits without error.
            if (previous is null || previous < sequence)
                Put(c, tx, "responder-observation-v1", Key(box.Id), Key(box.ConnectionId), sequence);
            token.ThrowIfCancellationRequested();
            tx.Commit();
            return true;
        }, token);

    /// <summary>
    /// Checks that a retention job is internally consistent. Discovered must equal Retained +
    /// Failed + the unprocessed part of Pending, so 10 pending at index 4 with 20 retained and 2
    /// failed needs Discovered = 28. Pending holds at most 50 distinct UIDs. A finished job must
    /// have finished enumeration and consumed all of Pending. A job with no cursor has discovered
    /// nothing. With a cursor, every pending UID lies in 1..AfterUid, and AfterUid is below
    /// UidNext.
    /// </summary>
    private static void ValidateRetention(ProviderMailbox box, string folder, FolderRetention job)
    {
        if (job.Id == Guid.Empty || job.MailboxId != box.Id ||
            job.ConnectionId != box.ConnectionId || job.Folder != folder ||
            job.Revision < 1 || job.Pending.Length > 50 ||
            job.Pending.Distinct().Count() != job.Pending.Length ||
            job.PendingIndex < 0 || job.PendingIndex > job.Pending.Length ||
            job.Discovered < 0 || job.Retained < 0 || job.Failed < 0 ||
            job.Discovered != job.Retained + job.Failed + job.Pending.Length - job.PendingIndex ||
            (job.Finished && (!job.EnumerationFinished || job.PendingIndex != job.Pending.Length)) ||
            (job.Cursor == null && (job.Discovered != 0 || job.Pending.Length != 0)) ||
            job.Cursor is { } cursor && (
                cursor.UidValidity == 0 || cursor.UidNext == 0 ||
                cursor.AfterUid >= cursor.UidNext || cursor.InitialCount < 0 ||
                cursor.IndexHint < 0 || job.Pending.Any(u => u == 0 || u > cursor.AfterUid)))
            throw new ProviderMailboxException("retention_corrupt");
    }

    private void RequireProfile(SqliteConnection c, SqliteTransaction tx, ProviderMailbox box)
    {
        // A missing stored mailbox, or any difference from the caller's copy, is reported as
        // connection_conflict.
        if (Get<ProviderMailbox>(c, tx, "mailbox", Key(box.Id), Key(box.ConnectionId)) != box)
            throw new ProviderMailboxException("connection_conflict");
    }

    internal Task<FolderRetention?> RetentionAsync(
        ProviderMailbox box,
        string folder,
        CancellationToken token) => Run(c =>
        {
            using var tx = c.BeginTransaction(deferred: true);
            RequireProfile(c, tx, box);
            var value = Get<FolderRetention>(c, tx, "retention-v1", Key(box.Id), FolderKey(box, folder));
            // A stored job is validated on every read, so corrupt data surfaces as
            // retention_corrupt rather than being returned.
            if (value is not null) ValidateRetention(box, folder, value);
            return value;
        }, token);

    internal Task SaveRetentionAsync(
        ProviderMailbox box,
        FolderRetention? previous,
        FolderRetention next,
        RetentionFailure? failure,
        CancellationToken token) => Run(c =>
        {
            using var tx = c.BeginTransaction();
            RequireProfile(c, tx, box);
            ValidateRetention(box, next.Folder, next);
            var identity = FolderKey(box, next.Folder);
            var current = Get<FolderRetention>(c, tx, "retention-v1", Key(box.Id), identity);
            // Optimistic concurrency: the stored id and revision must match previous (both absent
            // for a new job), and next must be exactly one revision ahead. A new job saves as
            // revision 1, and revision 3 is followed by 4.
            if (current?.Id != previous?.Id || current?.Revision != previous?.Revision ||
                next.Revision != (previous?.Revision ?? 0) + 1)
                throw new ProviderMailboxException("retention_conflict");
            if (failure != null)
            {
                // A failure may only be recorded for the same job, against the UID at
                // previous.PendingIndex, with one of the four known reasons.
                if (previous == null || next.Id != previous.Id ||
                    previous.PendingIndex >= previous.Pending.Length ||
                    failure.Uid != previous.Pending[previous.PendingIndex] ||
                    failure.Reason is not ("unsupported_size" or "original_missing" or
                        "original_mismatch" or "source_unavailable"))
                    throw new ProviderMailboxException("retention_conflict");
                // The key is the job id plus the 10-digit padded UID, so one job's failures sort
                // by UID and a repeated UID overwrites its earlier row.
                Put(c, tx, "retention-failure-v1", Key(box.Id),
                    Key(next.Id) + "/" + failure.Uid.ToString("D10", CultureInfo.InvariantCulture), failure);
            }
            // The failure row and the job update commit together, so neither is stored without the
            // other.
            Put(c, tx, "retention-v1", Key(box.Id), identity, next);
            token.ThrowIfCancellationRequested();
            tx.Commit();
            return true;
        }, token);

    internal Task<IReadOnlyList<RetentionFailure>> RetentionFailuresAsync(
        ProviderMailbox box,
        FolderRetention job,
        CancellationToken token) => Run(c =>
        {
            using var tx = c.BeginTransaction(deferred: true);
            RequireProfile(c, tx, box);
            ValidateRetention(box, job.Folder, job);
            // Reads at most the first 50 failure rows in key order for this job, under the job's
            // key prefix.
            var prefix = Key(job.Id) + "/";
            using var cmd = Command(c, tx, "SELECT item_key,protected_value FROM provider_items " +
                "WHERE kind='retention-failure-v1' AND owner=$owner AND item_key>=$start AND item_key<$end " +
                "ORDER BY item_key LIMIT 50;", ("$owner", Key(box.Id)),
                ("$start", prefix), ("$end", prefix + "~"));
            using var reader = cmd.ExecuteReader();
            var values = new List<RetentionFailure>();
            while (reader.Read())
                values.Add(Decode<RetentionFailure>(
                    (byte[])reader.GetValue(1), "retention-failure-v1",
                    Key(box.Id), reader.GetString(0)));
            return (IReadOnlyList<RetentionFailure>)values;
        }, token);

    /// <summary>
    /// Executions are keyed by connection and job, so a new connection does not see an older
    /// connection's execution.
    /// </summary>
    private static string RuleExecutionKey(ProviderMailbox box, Guid jobId)
        => Key(box.ConnectionId) + "/" + Key(jobId);

    internal Task<RuleFlagExecution?> RuleFlagExecutionAsync(
        ProviderMailbox box,
        Guid jobId,
        CancellationToken token) => RunRead(c =>
        {
            using var tx = c.BeginTransaction(deferred: true);
            RequireActiveProfile(c, tx, box);
            var value = Get<RuleFlagExecution>(
                c, tx, "rule-flag-execution-v1", Key(box.Id), RuleExecutionKey(box, jobId));
            if (value is not null)
            {
                // A stored execution must pass the same validation as one being saved, and it must
                // belong to this mailbox and job.
                ValidateRuleExecution(value);
                if (value.Mailbox != box || value.JobId != jobId)
                    throw new ProviderMailboxException("identity_conflict");
            }
            return value;
        }, token, foreground: false);

    internal Task SaveRuleFlagExecutionAsync(
        RuleFlagExecution value,
        CancellationToken token) => Run(c =>
        {
            ValidateRuleExecution(value);
            using var tx = c.BeginTransaction();
            RequireActiveProfile(c, tx, value.Mailbox);
            var key = RuleExecutionKey(value.Mailbox, value.JobId);
            var current = Get<RuleFlagExecution>(
                c, tx, "rule-flag-execution-v1", Key(value.Mailbox.Id), key);
            // The mailbox, job, folder, epoch, ceiling, unread flag and frozen UIDs are fixed
            // after the first save. Once Completed, the state must stay Completed with the same
            // applied UIDs. Other state changes are allowed.
            if (current is not null && (current.Mailbox != value.Mailbox ||
                current.JobId != value.JobId || current.Folder != value.Folder ||
                current.Epoch != value.Epoch || current.Ceiling != value.Ceiling ||
                current.Unread != value.Unread ||
                !current.FrozenUids.AsSpan().SequenceEqual(value.FrozenUids) ||
                (current.State == "Completed" &&
                    (value.State != "Completed" ||
                     !current.AppliedUids.AsSpan().SequenceEqual(value.AppliedUids)))))
                throw new ProviderMailboxException("action_conflict");
            Put(c, tx, "rule-flag-execution-v1", Key(value.Mailbox.Id), key, value);
            token.ThrowIfCancellationRequested();
            tx.Commit();
            return true;
        }, token);

    internal Task<FolderFlagReceipt?> RuleFolderFlagReceiptAsync(
        ProviderMailbox box,
        Guid operation,
        CancellationToken token) => RunRead(c =>
        {
            using var tx = c.BeginTransaction(deferred: true);
            RequireActiveProfile(c, tx, box);
            var value = Get<FolderFlagReceipt>(
                c, tx, "folder-flag-receipt-v1", Key(box.Id), Key(box.ConnectionId) + "/" + Key(operation));
            // The receipt is keyed by connection and operation id and must name the same mailbox
            // and operation.
            if (value is not null && (value.Mailbox != box || value.Operation != operation))
                throw new ProviderMailboxException("identity_conflict");
            return value;
        }, token, foreground: false);

    /// <summary>
    /// FrozenUids must have 1 to 500 entries, be strictly ascending, and lie in 1..Ceiling-1.
    /// AppliedUids must be strictly ascending and a subset of FrozenUids, which BinarySearch can
    /// test because FrozenUids is sorted. ServerApplied needs a nonempty flag operation id.
    /// </summary>
    private static void ValidateRuleExecution(RuleFlagExecution value)
    {
        if (value.JobId == Guid.Empty || value.Mailbox.Id == Guid.Empty ||
            value.Mailbox.ConnectionId == Guid.Empty ||
            string.IsNullOrWhiteSpace(value.Folder) || value.Folder.Length > 512 ||
            value.Folder.Any(char.IsControl) || value.Epoch == 0 ||
            value.Ceiling == 0 || value.FrozenUids == null ||
            value.FrozenUids.Length is < 1 or > 500 ||
            value.FrozenUids.Any(id => id == 0 || id >= value.Ceiling) ||
            !value.FrozenUids.SequenceEqual(value.FrozenUids.Distinct().Order()) ||
            value.AppliedUids == null ||
            !value.AppliedUids.SequenceEqual(value.AppliedUids.Distinct().Order()) ||
            value.AppliedUids.Any(id => Array.BinarySearch(value.FrozenUids, id) < 0) ||
            value.State is not ("Started" or
                "NotStarted" or "Uncertain" or
                "ServerApplied" or "Completed") ||
            (value.State == "ServerApplied" &&
                (value.FlagOperation is not { } operation || operation == Guid.Empty)))
            throw new ProviderMailboxException("invalid_identity");
    }

    private static string RuleKey(ProviderMailbox box, Guid id)
        => Key(box.ConnectionId) + "/" + Key(id);

    /// <summary>
    /// Due-time ticks padded to 19 digits make one connection's job keys sort by due time, then by
    /// job id.
    /// </summary>
    private static string RuleJobKey(ProviderMailbox box, MailRuleJob job)
        => Key(box.ConnectionId) + "/" +
           job.DueAt.UtcTicks.ToString("D19", CultureInfo.InvariantCulture) + "/" +
           Key(job.Id);

    internal Task<IReadOnlyList<MailRule>> RulesAsync(
        ProviderMailbox box,
        CancellationToken token) => RunRead(c =>
    {
        using var tx = c.BeginTransaction(deferred: true);
        RequireActiveProfile(c, tx, box);
        // Reading 101 rows is enough to tell whether more than 100 rules are stored.
        var values = ReadRuleItems<MailRule>(c, tx, RuleKind, box, 101);
        if (values.Count > 100) throw new ProviderMailboxException("rule_limit");
        foreach (var value in values)
        {
            CheckRuleOwner(box, value);
            value.Validate();
        }
        // Sorts by name, case-insensitively in the current culture, with id as the tie-breaker so
        // equal names keep a stable order.
        return (IReadOnlyList<MailRule>)values
            .OrderBy(value => value.Name, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(value => value.Id)
            .ToArray();
    }, token, foreground: false);

    internal Task<MailRule> SaveRuleAsync(
        ProviderMailbox box,
        MailRule rule,
        long expectedRevision,
        CancellationToken token)
    {
        // Validation runs before any store access. The rule must carry the expected revision, and
        // long.MaxValue is excluded so the +1 below cannot overflow.
        rule.Validate();
        CheckRuleOwner(box, rule);
        if (expectedRevision < 0 || expectedRevision == long.MaxValue ||
            rule.Revision != expectedRevision)
            throw new ProviderMailboxException("invalid_rule");
        return Run(c =>
        {
            using var tx = c.BeginTransaction();
            RequireActiveProfile(c, tx, box);
            var current = Get<MailRule>(c, tx, RuleKind,
                Key(box.Id), RuleKey(box, rule.Id));
            // A rule not yet stored counts as revision 0, so creating one requires
            // expectedRevision 0.
            if ((current?.Revision ?? 0) != expectedRevision)
                throw new ProviderMailboxException("rule_changed");
            if (current != null)
            {
                CheckRuleOwner(box, current);
                current.Validate();
            }
            var folder = Get<ProviderFolder>(c, tx, "folder",
                Key(box.Id), FolderKey(box, rule.Folder));
            // The rule's folder must be stored and openable.
            if (folder is not { CanOpen: true })
                throw new ProviderMailboxException("rule_folder_unavailable");
            // Only new rules count against the limit, so editing one of 100 existing rules still
            // succeeds.
            if (current is null &&
                ReadRuleItems<MailRule>(c, tx, RuleKind, box, 101).Count >= 100)
                throw new ProviderMailboxException("rule_limit");
            var saved = rule with { Revision = expectedRevision + 1 };
            Put(c, tx, RuleKind, Key(box.Id), RuleKey(box, saved.Id), saved);
            // The stored name is passed when the rule already exists, so jobs are cancelled under
            // the name they were created with.
            CancelRuleJobs(
                c,
                tx,
                box,
                rule.Id,
                current?.Name ?? saved.Name,
                "Rule changed");
            token.ThrowIfCancellationRequested();
            tx.Commit();
            return saved;
        }, token);
    }
}
