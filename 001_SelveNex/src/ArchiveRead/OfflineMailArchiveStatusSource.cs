/*
 * Returns a fixed report for when no archive connection exists, describing the saved synthetic
 * mailbox and stating that nothing is connected.
 */
namespace SelveNex.ArchiveRead;

internal sealed class OfflineMailArchiveStatusSource : IMailArchiveStatusSource
{
    public Task<string> ReadAsync(CancellationToken token)
    {
        // Cancellation is the only check; an already-cancelled token throws instead of returning
        // the text.
        token.ThrowIfCancellationRequested();
        return Task.FromResult("LOCAL ARCHIVE\n" +
            "Saved synthetic mailbox. Refresh reloads local data only.\n" +
            "Provider capture and the upload queue are not activated.\n\n" +
            "SERVER RETENTION\nNot configured — no archive endpoint or account connection is selected.\n\n" +
            "MESSAGE PROCESSING\n" +
            "Not checked. Signing in alone does not grant mailbox access or enable uploads.\n\n" +
            "COVERAGE\n" +
            "Mailbox completeness is unknown. Exchange, Gmail, IMAP and sending remain disconnected.");
    }
}
