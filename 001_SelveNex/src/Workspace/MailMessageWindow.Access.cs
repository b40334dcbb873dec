using System;
using System.Threading;
using System.Threading.Tasks;
namespace SelveNex.Workspace
{
    /// <summary>
    /// Connected-mailbox access for a message window. The caller supplies the message details and
    /// the provider operations for the session it opened; the window uses those operations directly.
    /// </summary>
    internal sealed record MailMessageWindowSession(
        string Id,
        string Subject,
        string Received,
        Func<CancellationToken, Task<Providers.ProviderOpenedMessage>> ReadAsync,
        Func<CancellationToken, Task> ConfirmDisplayedAsync,
        IMailMessageCommands? Commands = null);
}
