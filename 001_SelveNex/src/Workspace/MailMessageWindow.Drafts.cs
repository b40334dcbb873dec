/*
 * Groups a mailbox name with caller-supplied delegates that list drafts, restore one by its string
 * key into a composer session factory, and read an outgoing message.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Ixberex.Editor;
using MimeKit;
using SelveNex.Composition;
using SelveNex.Providers;
namespace SelveNex.Workspace
{
    /// <summary>
    /// An instance built without the last three arguments carries Guid.Empty and two null
    /// delegates.
    /// </summary>
    internal sealed record MailDraftAccess(
        string Mailbox,
        Func<CancellationToken, Task<IReadOnlyList<MailDraftInfo>>> ListAsync,
        Func<string, CancellationToken, Task<IMailComposerSessionFactory>> RestoreAsync,
        Func<string, CancellationToken, Task<Providers.ProviderOpenedMessage>> ReadOutgoingAsync,
        Guid ConnectionId = default,
        Func<CancellationToken, Task<IReadOnlyList<MailDraftInfo>>>? ListOutgoingAsync = null,
        Func<string, CancellationToken, Task>? ReturnToDraftAsync = null);
}
