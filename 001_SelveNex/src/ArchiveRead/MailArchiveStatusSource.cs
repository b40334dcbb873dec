/*
 * Builds a plain-text status report for one local account and upload target. It reads the newest
 * page of local upload intents, asks the remote archive about each one, cross-checks the two sides
 * and writes a line for each outcome. The whole check shares a 30-second limit layered on the
 * caller's token. Disposing the source also disposes the remote reader when that reader is
 * disposable.
 */
using System.Text;
using SelveNex.LocalStore;

namespace SelveNex.ArchiveRead;

internal sealed class MailArchiveStatusSource(
    ILocalArchiveUploadStatusStore local,
    Guid localAccount,
    ArchiveUploadTarget target,
    ArchiveConnection connection,
    IMailArchiveReader remote) : IMailArchiveStatusSource, IDisposable
{
    public void Dispose()
    {
        (remote as IDisposable)?.Dispose();
    }

    public async Task<string> ReadAsync(CancellationToken token)
    {
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(token);
        linked.CancelAfter(TimeSpan.FromSeconds(30));
        // A null cursor with a limit of 10 reads only the newest page; later pages are never
        // fetched.
        var page = await local.ReadUploadStatusAsync(localAccount, target, DateTimeOffset.UtcNow, 10, null, linked.Token);
        var builder = new StringBuilder("LOCAL ARCHIVE\nLatest retained upload intents (up to 10); this is not a mailbox total.\n");
        if (page.Items.Count == 0) builder.AppendLine("No upload intents in this local account/target. Historical or server-only mail may still exist.");
        // Inside this loop, local names the upload-intent item, not the store parameter.
        foreach (var local in page.Items)
        {
            linked.Token.ThrowIfCancellationRequested();
            // The first 8 hex digits of the id without dashes serve only as a short label.
            var shortId = local.UploadId.ToString("N")[..8];
            builder.Append($"\n{shortId} · Local: {local.State.Replace('_', ' ')} · {local.AcceptedBytes:N0}/{local.TotalBytes:N0} bytes\n");
            try
            {
                var server = await remote.UploadStatusAsync(
                    new ArchiveReadTarget(target.VerifiedSubject, target.RemoteAccountId), connection, local.UploadId, linked.Token);
                // Single throws if the server returns zero or several items; that error is not an
                // ArchiveReadException and escapes the report.
                var item = server.Items.Single();
                // Any disagreement becomes status_conflict, which is caught below and shown as not
                // verified. For example, a local total of 1,000 bytes against a server that is
                // retained with 900 bytes received is a conflict.
                if (item.UploadId != local.UploadId || item.ReceivedBytes > local.TotalBytes ||
                    (item.RetentionState == "original_retained" && item.ReceivedBytes != local.TotalBytes) ||
                    (local.State == "original_retained" && item.RetentionState != "original_retained"))
                    throw new ArchiveReadException("status_conflict");
                builder.AppendLine($"Server: {item.RetentionState.Replace('_', ' ')} · Processing: {item.ProjectionState.Replace('_', ' ')}");
                if (item.Reason is not null) builder.AppendLine($"Needs attention: {item.Reason.Replace('_', ' ')}");
                if (item.LeaseExpired == true) builder.AppendLine("Worker lease expired; no automatic recovery was requested.");
                if (item.RetryDue == true) builder.AppendLine("Retry is due; this does not mean a worker has started.");
            }
            catch (ArchiveReadException ex)
            {
                builder.AppendLine(ex.Code == "not_found"
                    ? "Server: not found in this connection. This does not establish data loss or trigger re-upload."
                    : $"Server status unavailable ({(ex.Code is "unauthorized" or "forbidden" ? "sign-in/access required" : "not verified")}). Local originals are unchanged.");
                // Auth or session failures stop checking the remaining items; the footer below is
                // still written.
                if (ex.Code is "unauthorized" or "forbidden" or "session_changed") break;
            }
        }
        if (page.NextBeforeSequence is not null)
            builder.AppendLine("\nMore local upload intents exist; only this page was checked.");
        builder.Append("\nCOVERAGE\nProvider, unbound, legacy and local-only coverage is incomplete/unknown. Search readiness is unknown.\nNothing was sent, retried or deleted by this check.");
        // A timeout that fires after the last check throws here rather than returning a partial
        // report.
        linked.Token.ThrowIfCancellationRequested();
        return builder.ToString();
    }
}
