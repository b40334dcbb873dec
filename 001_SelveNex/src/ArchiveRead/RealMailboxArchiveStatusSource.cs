/*
 * Composes a status report from the mailbox workspace's status, page and retention summaries. When
 * a configured database archive is supplied, it adds that archive's cached state for the selected
 * mailbox. Otherwise it reports the server archive as not configured.
 */
using SelveNex.ArchiveUpload;
using SelveNex.Workspace;

namespace SelveNex.ArchiveRead;

internal sealed class RealMailboxArchiveStatusSource(
    IRealMailboxWorkspace mailbox,
    IMailboxDatabaseArchive? database = null) : IMailArchiveStatusSource
{
    public Task<string> ReadAsync(CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // True only when a database was passed and reports itself configured; a null database
        // falls through to the plain report.
        if (database?.IsConfigured == true)
        {
            // Without a selected mailbox, a zeroed state with an off notice is used, so the
            // database section still renders.
            var state = mailbox.SelectedMailbox is { } selected
                ? database.CachedState(selected.Id)
                : new MailboxDatabaseState(
                    false, false, false, false, false, 0, 0, 0, null, 0,
                    "Database storage is off for this mailbox.", false, false, default);
            // A null Projected count prints as not checked rather than 0.
            return Task.FromResult(
                "MAILBOX\n" + mailbox.Status + "\n" + mailbox.PageSummary +
                "\n\nLOCAL RETENTION\n" + mailbox.RetentionSummary +
                "\n\nDATABASE ARCHIVE\n" + state.Notice +
                $"\nSelected: {state.Enabled} · Queued: {state.Queued:N0} · Server retained: {state.Retained:N0} · Database projections: {state.Projected?.ToString("N0") ?? "not checked"} · Needs attention: {state.Failed:N0}" +
                "\n\nCOVERAGE\nLocal provider download, server-original retention and database projection are separate states. Inspect Get Mail for local download coverage.");
        }
        return Task.FromResult(
            "MAILBOX\n" + mailbox.Status + "\n" + mailbox.PageSummary +
            "\n\nLOCAL RETENTION\n" + mailbox.RetentionSummary +
            "\n\nSERVER ARCHIVE\n" +
            "Not configured. EmailDB upload and archive search are not activated.\n\n" +
            "COVERAGE\nSaved pages and retained originals are available offline. " +
            "Ongoing synchronization and sending are not enabled; inspect Mailboxes for download coverage.");
    }
}
