using MailKit;

namespace SelveNex.Providers;

/// <summary>
/// Checks a single IMAP connection right before a mutating command reuses it. A stale or blocked
/// connection is replaced instead of making the command wait on it.
/// </summary>
internal static class ActionConnectionHealth
{
    internal static async Task EnsureAsync(
        Func<bool> connected,
        Func<CancellationToken, Task> probe,
        Func<CancellationToken, Task> reconnect,
        CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        if (connected())
        {
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
            // The probe gets at most eight seconds; a timeout counts as a dead connection, not a
            // caller cancellation.
            deadline.CancelAfter(TimeSpan.FromSeconds(8));
            try
            {
                await probe(deadline.Token).ConfigureAwait(false);
                return;
            }
            catch (OperationCanceledException) when (!token.IsCancellationRequested)
            {
                // The bounded proof timed out; reconnect below, using the action token.
            }
            catch (Exception exception) when (
                exception is IOException or ProtocolException or CommandException
                or ServiceNotConnectedException or ServiceNotAuthenticatedException or ObjectDisposedException)
            {
                // The connection is unusable; reconnect below.
            }
        }

        // Checked again because the probe may have consumed time.
        token.ThrowIfCancellationRequested();
        await reconnect(token).ConfigureAwait(false);
        token.ThrowIfCancellationRequested();
        // A reconnect that returns without connecting is reported as a failure rather than letting
        // the command run.
        if (!connected())
        {
            throw new ProviderMailboxException("connection_failed");
        }
    }
}
