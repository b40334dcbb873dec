/*
 * Runs one retention pass over a mailbox folder, making sure a stored copy exists for every
 * message the pass discovers, and saves its progress after each step so a paused or failed pass
 * can resume. Each loop turn does one step. If UIDs are pending, it handles a size-limited batch
 * through a bulk provider, or one UID otherwise. With nothing pending, it either marks the pass
 * finished or reads the next page of headers, from a fresh cached snapshot when one fits the
 * cursor or from the provider. The local job record is shared state: every step builds on the last
 * saved version, and any failure stores a stop code and rethrows.
 */
using System.Buffers.Binary;
using System.Buffers;
using System.Diagnostics;
using SelveNex.Intelligence;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Channels;

namespace SelveNex.Providers;

internal sealed partial class ProviderMailboxManager : IAsyncDisposable, IRetainedMailSearch
{
    /// <summary>
    /// Precondition checks run first. A resumed pass must match the stored pass id, a new pass may
    /// not replace one still running, and a resume is refused once the pass needs a new start.
    /// </summary>
    private async Task RetainPassAsync(RetentionRun run, Session session, string folder, ProviderMailbox box,
        Guid? passId, bool newPass, IReadOnlyMailProvider? folderProvider)
    {
        FolderRetention? job = null;
        // The folder provider, when given, is used for page reads and bulk downloads instead of
        // the session's provider.
        var provider = folderProvider ?? session.Provider;
        // Saves the next state of the pass over the stored one (one revision up) and makes it the
        // current job, so every step continues from what was saved.
        async Task StoreRetentionAsync(FolderRetention next, RetentionFailure? failure = null)
        {
            // The revision is one above the job being replaced, so stored revision 7 becomes 8,
            // and the first save of a brand new record gets 1.
            next = next with { Revision = (job?.Revision ?? 0) + 1, UpdatedAt = DateTimeOffset.UtcNow };
            // The previous job and any per-message failure are passed along with the new state, so
            // the catalog receives both versions in one call.
            await _catalog.SaveRetentionAsync(box, job, next, failure, _lifetime.Token).ConfigureAwait(false);
            job = next;
            // Observers and notifications are called only after the save has succeeded.
            run.Observe?.Invoke(next);
            NotifyRetention();
        }
        try
        {
            // A folder the catalog does not list for this mailbox is rejected before any pass
            // state is read or written.
            if (!(await _catalog.FoldersAsync(box, _lifetime.Token).ConfigureAwait(false)).Any(f => f.Path == folder)) throw new ProviderMailboxException("unsupported_folder");
            job = await _catalog.RetentionAsync(box, folder, _lifetime.Token).ConfigureAwait(false);
            if (passId.HasValue && !newPass && job?.Id != passId) throw new ProviderMailboxException("retention_conflict");
            if (newPass && job is { Finished: false, NeedsNewPass: false }) throw new ProviderMailboxException("retention_busy");
            if (!newPass && job is { NeedsNewPass: true }) throw new ProviderMailboxException("identity_changed");
            // Resuming a finished pass returns without saving anything.
            if (!newPass && job is { Finished: true }) return;
            if (job is null || newPass)
            {
                // A new pass starts empty, with a fresh id unless one was supplied. When replacing
                // an old pass, the old record is handed to the save as the one being superseded.
                await StoreRetentionAsync(new FolderRetention(passId ?? Guid.NewGuid(), 0, box.Id, box.ConnectionId, folder,
                    null, [], 0, false, 0, 0, 0, false, null, DateTimeOffset.UtcNow, DateTimeOffset.UtcNow)).ConfigureAwait(false);
            }
            // Clearing the stop code left by an earlier pause or failure is saved as its own
            // revision before any work starts.
            await StoreRetentionAsync(job! with { StopCode = null }).ConfigureAwait(false);

            var snapshot = await _catalog.HeaderSnapshotAsync(box, folder, _lifetime.Token).ConfigureAwait(false);
            // A snapshot taken before this session connected is ignored, because UIDs from an
            // earlier connection may no longer match the folder, and so is one taken before this
            // pass began, which would miss mail the server received since.
            if (snapshot?.CapturedAt < session.ConnectedAt || snapshot?.CapturedAt < job.StartedAt) snapshot = null;
            while (true)
            {
            // The session is checked again at the start of every step, and again after each long
            // await below.
            RequireSession(box, session);

            if (run.Pause)
            {
                await StoreRetentionAsync(job with { StopCode = "paused" }).ConfigureAwait(false);
                return;
            }

            if (job.PendingIndex < job.Pending.Length)
            {
                // A bulk provider takes the batch path. Every other provider retains one UID per
                // loop turn.
                if (provider is IBulkOriginalMailProvider bulk)
                {
                    List<ProviderHeader> batch = [];
                    long batchBytes = 0;
                    // Placeholder headers carrying only folder, UID validity and UID are sent to
                    // the catalog, which returns the stored headers for the remaining pending
                    // UIDs.
                    ProviderHeader[] pendingHeaders = (await _catalog.HeadersAsync(box, job.Pending.Skip(job.PendingIndex)
                        .Select(u => new ProviderHeader(folder, job.Cursor!.UidValidity, u, "", "", "", "", null, 0, false, false, null, null, null, null, null, true))
                        .ToArray(), _lifetime.Token).ConfigureAwait(false)).ToArray();
                    // The batch always takes at least one header. It stops before the total
                    // reservation would exceed the maximum original size, so with a limit of 100
                    // and reservations of 40, 40 and 30 it takes two. A header that cannot be
                    // downloaded is added and then ends the batch.
                    foreach (var candidate in pendingHeaders)
                    {
                        if (batch.Count > 0 && batchBytes + candidate.DownloadReservationBytes > WorkMailImapProvider.MaximumOriginal) break;
                        batch.Add(candidate);
                        batchBytes += candidate.DownloadReservationBytes;
                        if (!candidate.CanDownload) break;
                    }
                    using var batchLease = await ReserveCaptureAsync(box, batch, _lifetime.Token).ConfigureAwait(false);
                    RequireSession(box, session);
                    if (run.Pause)
                    {
                        await StoreRetentionAsync(job with { StopCode = "paused" }).ConfigureAwait(false);
                        return;
                    }
                    // The headers are read again after the capture lease is held, so the choices
                    // below use their state at that point.
                    batch = (await _catalog.HeadersAsync(box, batch, _lifetime.Token).ConfigureAwait(false)).ToList();
                    var missingOriginals = batch.Where(h => h.StoredMessageId is null && h.SourceIssue is null && h.CanDownload).ToArray();
                    // Download budget is reserved only for originals that are still missing, and
                    // none is needed when all of them are stored or excluded.
                    using var downloadReservation = await _downloadBudget.ReserveAsync(missingOriginals.Sum(h => h.DownloadReservationBytes), _lifetime.Token).ConfigureAwait(false);
                    if (run.Pause)
                    {
                        await StoreRetentionAsync(job with { StopCode = "paused" }).ConfigureAwait(false);
                        return;
                    }

                    IReadOnlyDictionary<uint, byte[]>? originals;
                    var downloadStarted = Stopwatch.GetTimestamp();
                    try
                    {
                        // When nothing needs downloading, an empty map skips the provider call.
                        originals = missingOriginals.Length == 0
                            ? new Dictionary<uint, byte[]>()
                            : await ReadCaptureBatchAsync(box, missingOriginals, bulk.ReadOriginalBatchAsync, _lifetime.Token).ConfigureAwait(false);
                    }
                    catch (ProviderMailboxException exception) when (exception.Code is "original_missing" or "original_mismatch")
                    {
                        // A null map sends every header in the batch down the single-message open
                        // path below.
                        originals = null;
                    }
                    finally
                    {
                        if (missingOriginals.Length != 0) session.Performance.Download.Record(downloadStarted);
                    }

                    try
                    {
                        if (run.Pause)
                        {
                            await StoreRetentionAsync(job with { StopCode = "paused" }).ConfigureAwait(false);
                            return;
                        }
                        // The whole-batch save is used only when every header in the batch has a
                        // downloaded original. A batch holding an already stored or
                        // non-downloadable header falls through to the per-header loop.
                        if (originals is not null && batch.All(h => originals.ContainsKey(h.Uid)))
                        {
                            var saved = false;
                            try
                            {
                                await SaveOriginalBatchAsync(box, missingOriginals, originals, session).ConfigureAwait(false);
                                saved = true;
                            }
                            catch (ArgumentException)
                            {
                                // Unknown or extra batch originals cannot be attributed; retry the exact headers individually.
                            }
                            catch (ProviderMailboxException exception) when (exception.Code == "original_mismatch")
                            {
                            }
                            // When the batch save threw an argument or mismatch error, saved stays
                            // false and the same batch is handled header by header with the same
                            // originals.
                            if (saved)
                            {
                                // A successful batch advances the index and the retained count by
                                // the batch size in one revision.
                                await StoreRetentionAsync(job with
                                {
                                    PendingIndex = job.PendingIndex + batch.Count,
                                    Retained = job.Retained + batch.Count
                                }).ConfigureAwait(false);
                                continue;
                            }
                        }

                        // Each header's outcome is saved separately, so a pause inside the batch
                        // resumes at the next unhandled UID.
                        foreach (var header in batch)
                        {
                            RequireSession(box, session);
                            if (run.Pause)
                            {
                                await StoreRetentionAsync(job with { StopCode = "paused" }).ConfigureAwait(false);
                                return;
                            }
                            RetentionFailure? failure = null;
                            // A header that already has a stored message counts as retained with
                            // no further work.
                            if (header.StoredMessageId is null)
                            {
                                if (header.SourceIssue is not null)
                                    failure = new RetentionFailure(header.Uid, "source_unavailable");
                                else if (!header.CanDownload)
                                    failure = new RetentionFailure(header.Uid, "unsupported_size");
                                else if (originals is not null && !originals.ContainsKey(header.Uid))
                                    failure = new RetentionFailure(header.Uid, "original_missing");
                                else
                                {
                                    try
                                    {
                                        // Without batch originals, the message is opened through
                                        // the regular path, which downloads it itself.
                                        if (originals is null) await OpenMessageCoreAsync(box, header, session).ConfigureAwait(false);
                                        else await SaveOriginalAsync(box, header, originals[header.Uid], session).ConfigureAwait(false);
                                    }
                                    catch (ProviderMailboxException exception) when (exception.Code is "unsupported_size" or "original_missing" or "original_mismatch" or "source_unavailable")
                                    {
                                        // Only these codes become a per-message failure that lets
                                        // the pass continue. Any other exception reaches the outer
                                        // handler and stops the pass.
                                        failure = new RetentionFailure(header.Uid, exception.Code);
                                    }
                                }
                            }
                            await StoreRetentionAsync(job with
                            {
                                PendingIndex = job.PendingIndex + 1,
                                Retained = job.Retained + (failure is null ? 1 : 0),
                                Failed = job.Failed + (failure is null ? 0 : 1)
                            }, failure).ConfigureAwait(false);
                        }
                    }
                    finally
                    {
                        // Downloaded message bytes are zeroed on every exit from the batch step,
                        // including continue, return and exceptions.
                        if (originals is not null)
                        {
                            foreach (var original in originals.Values)
                                CryptographicOperations.ZeroMemory(original);
                        }
                    }
                    continue;
                }
                else
                {
                    // The non-bulk path retains exactly one pending UID per loop turn.
                    var uid = job.Pending[job.PendingIndex];
                    ProviderHeader header = new(folder, job.Cursor!.UidValidity, uid, "", "", "", "", null, 0, false, false, null, null, null, null, null, true);
                    RetentionFailure? failure = null;
                    try
                    {
                        header = await _catalog.HeaderAsync(box, header, _lifetime.Token).ConfigureAwait(false);
                        RequireSession(box, session);
                        // A header with a source issue is recorded as unavailable without
                        // attempting a download.
                        if (header.StoredMessageId is null && header.SourceIssue is not null)
                            failure = new RetentionFailure(uid, "source_unavailable");
                        else if (header.StoredMessageId is null)
                            await OpenMessageCoreAsync(box, header, session).ConfigureAwait(false);
                    }
                    catch (ProviderMailboxException exception) when (exception.Code is "unsupported_size" or "original_missing" or "original_mismatch" or "source_unavailable")
                    {
                        failure = new RetentionFailure(uid, exception.Code);
                    }
                    RequireSession(box, session);
                    await StoreRetentionAsync(job with
                    {
                        PendingIndex = job.PendingIndex + 1,
                        Retained = job.Retained + (failure is null ? 1 : 0),
                        Failed = job.Failed + (failure is null ? 0 : 1)
                    }, failure).ConfigureAwait(false);
                }
                continue;
            }

            // The pass finishes only when the pending list is exhausted and the last page reported
            // the enumeration complete.
            if (job.EnumerationFinished)
            {
                await StoreRetentionAsync(job with { Finished = true, Pending = [], PendingIndex = 0 }).ConfigureAwait(false);
                return;
            }
            // The snapshot is checked again before each page, because a usable one may have been
            // captured since the previous page.
            if (snapshot is null)
            {
                var current = await _catalog.HeaderSnapshotAsync(box, folder, _lifetime.Token).ConfigureAwait(false);
                // A snapshot is adopted again only if it was captured after the session connected
                // and the pass began.
                if (current?.CapturedAt >= session.ConnectedAt && current.CapturedAt >= job.StartedAt) snapshot = current;
            }
            RetentionPage page;
            DateTimeOffset? snapshotCapturedAt;
            // A snapshot is used when there is no cursor yet, or when its UID validity matches the
            // cursor and its next UID is not behind the cursor's. The cursor is only dereferenced
            // when the snapshot is present and the cursor is set.
            if (snapshot is not null && job.Cursor is null || snapshot is not null && snapshot.UidValidity == job.Cursor!.UidValidity && snapshot.UidNext >= job.Cursor.UidNext)
            {
                snapshotCapturedAt = snapshot.CapturedAt;
                // A first cursor built from the snapshot fixes the upper UID bound and the initial
                // count at the snapshot's values, with no source change recorded.
                var snapshotCursor = job.Cursor ?? new RetentionCursor(snapshot.UidValidity, snapshot.UidNext, snapshot.TotalCount, 0, 0, false);
                // Source change is sticky once set. With cursor next UID 100 and initial count 40,
                // a snapshot whose total count is 39 sets it.
                snapshotCursor = snapshotCursor with
                {
                    SourceChanged = snapshotCursor.SourceChanged || snapshot.UidNext != snapshotCursor.UidNext ||
                        snapshot.TotalCount != snapshotCursor.InitialCount ||
                        snapshot.Headers.Count(h => h.Uid < snapshotCursor.UidNext) != snapshotCursor.InitialCount
                };
                // A page holds up to 50 headers in snapshot order, strictly after the last handled
                // UID and below the fixed next UID.
                var items = snapshot.Headers
                    .Where(h => h.Uid > snapshotCursor.AfterUid && h.Uid < snapshotCursor.UidNext)
                    .Take(50).ToArray();
                // An empty page leaves the last UID where it was.
                var lastUid = items.LastOrDefault()?.Uid ?? snapshotCursor.AfterUid;
                // The page is finished when no snapshot header lies between its last UID and the
                // bound. For example, 120 headers give pages of 50, 50 and 20, and only the third
                // is finished.
                page = new(items, snapshotCursor with { AfterUid = lastUid, IndexHint = snapshotCursor.IndexHint + items.Length }, !snapshot.Headers.Any(h => h.Uid > lastUid && h.Uid < snapshotCursor.UidNext));
            }
            else
            {
                // The capture time is taken before the provider read, and the page's own snapshot
                // time replaces it when that time is earlier.
                snapshotCapturedAt = DateTimeOffset.UtcNow;
                page = await provider.ReadRetentionPageAsync(folder, job.Cursor, _lifetime.Token).ConfigureAwait(false);
                if (page.SnapshotCapturedAt is { } capturedAt && capturedAt < (snapshotCapturedAt ?? DateTimeOffset.MaxValue)) snapshotCapturedAt = capturedAt;
            }
            RequireSession(box, session);
            // The page is checked against the cursor it was read from before any of it is saved.
            ValidateRetentionPage(folder, job.Cursor, page);
            // Headers are saved before the cursor advances, so a stored cursor is never ahead of
            // the headers it covers. A failure in between means the same page is read again.
            await SaveObservedHeadersAsync(box, session, page.Items, _lifetime.Token, snapshotCapturedAt).ConfigureAwait(false);
            // The new page replaces the pending list. An overflowing discovered count throws and
            // stops the pass as a failed operation.
            await StoreRetentionAsync(job with
            {
                Cursor = page.Cursor,
                Pending = page.Items.Select(x => x.Uid).ToArray(),
                PendingIndex = 0,
                EnumerationFinished = page.Finished,
                Discovered = checked(job.Discovered + page.Items.Count)
            }).ConfigureAwait(false);
            }
        }
        catch (Exception exception) when (job is not null && !_lifetime.IsCancellationRequested)
        {
            // Only identity and folder changes keep their own codes, both connection codes become
            // connect required, and everything else becomes operation failed. With no job loaded,
            // or during shutdown, the exception propagates without a stored stop code.
            var code = exception is ProviderMailboxException mailboxException
                ? mailboxException.Code switch
                {
                    "identity_changed" or "folder_changed" => mailboxException.Code,
                    "connection_changed" or "connect_required" => "connect_required",
                    _ => "operation_failed"
                }
                : "operation_failed";
            await StoreRetentionAsync(job with { StopCode = code }).ConfigureAwait(false);
            // The original exception is rethrown with its stack trace intact after the stop code
            // is saved.
            ExceptionDispatchInfo.Capture(exception).Throw();
        }
    }
}
