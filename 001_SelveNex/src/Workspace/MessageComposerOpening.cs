/*
 * Opens a composer for a message window. Provider-backed commands return at once with a factory
 * labelled "Preparing forward" or, for any other kind, "Preparing reply", plus the subject, and
 * defer the real ComposeAsync to that factory. Other commands compose directly.
 */
using System.Threading;
using System.Threading.Tasks;
using SelveNex.Composition;
using SelveNex.Providers;

namespace SelveNex.Workspace;

internal static class MessageComposerOpening
{
    internal static Task<IMailComposerSessionFactory> ForWindowAsync(
        this IMailMessageCommands commands,
        MailMessageAction kind,
        CancellationToken token)
    {
        if (commands is not ProviderMessageCommands provider)
            return commands.ComposeAsync(kind, token);
        token.ThrowIfCancellationRequested();
        return Task.FromResult<IMailComposerSessionFactory>(
            new PreparingComposerFactory(
                (kind == MailMessageAction.Forward
                    ? "Preparing forward"
                    : "Preparing reply") + " · " + provider.Subject,
                ct => commands.ComposeAsync(kind, ct)));
    }
}
