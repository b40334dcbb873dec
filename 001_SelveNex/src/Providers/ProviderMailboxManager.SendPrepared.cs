/*
 * Submits an already built MIME message for a mailbox and records the outcome on the draft through
 * the catalog, moving it out of the Sending state. Sends from the outbox return the updated draft
 * on failure. Direct sends update the draft and then throw. Catalog updates use
 * CancellationToken.None, so the state is recorded even after the send token is cancelled.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Channels;
using AngleSharp;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Net.Pop3;
using MailKit.Search;
using MailKit.Security;
using MimeKit;
using SelveNex.Composition;
using SelveNex.Intelligence;
using SelveNex.LocalStore;
namespace SelveNex.Providers;

internal sealed partial class ProviderMailboxManager : IAsyncDisposable, IRetainedMailSearch
{
    async Task<MailDraftInfo> SendPreparedAsync(ProviderMailbox box, SecureString password,
        byte[] mime, bool fromOutbox, string id, CancellationToken token)
    {
        try
        {
            await _submission.SubmitAsync(box.Region, box.Address, password, mime, token).ConfigureAwait(false);
        }
        catch (MailSubmissionException exception)
        {
            // An uncertain outcome takes priority. A direct send returns to Draft, an outbox
            // connect_failed becomes Queued for retry, and any other outbox error becomes
            // SendFailed.
            string delivery = exception.Uncertain ? "Uncertain"
                : !fromOutbox ? "Draft"
                : exception.Code == "connect_failed" ? "Queued" : "SendFailed";
            // For SendFailed, only authentication_failed passes through unchanged, and every other
            // code collapses to send_rejected. Draft keeps the exception's own code.
            string reason = delivery switch
            {
                "Queued" => "Waiting for the outgoing mail server. Mail will try again.",
                "SendFailed" => exception.Code == "authentication_failed" ? exception.Code : "send_rejected",
                "Uncertain" => "Delivery is unconfirmed. Check Sent Items before sending another copy.",
                _ => exception.Code
            };
            MailDraftInfo failed = await _catalog.ChangeDraftStateAsync(box, id, "Sending",
                    delivery, null, reason, CancellationToken.None).ConfigureAwait(false);
            if (fromOutbox) return failed;
            throw new ProviderMailboxException(exception.Uncertain ? "delivery_unconfirmed" : "send_rejected");
        }
        catch (Exception)
        {
            // Any other exception, including cancellation, is recorded as Uncertain because the
            // code cannot tell whether the submission completed.
            MailDraftInfo failed = await _catalog.ChangeDraftStateAsync(box, id,
                "Sending", "Uncertain", null,
                "Delivery is unconfirmed. Check Sent Items before sending another copy.",
                CancellationToken.None).ConfigureAwait(false);
            if (fromOutbox) return failed;
            throw new ProviderMailboxException("delivery_unconfirmed");
        }
        // This is reached only when SubmitAsync finished without throwing.
        MailDraftInfo resulting = await _catalog.ChangeDraftStateAsync(box, id, "Sending",
                "Sent", null, "Sent", CancellationToken.None).ConfigureAwait(false);
        return resulting;
    }
}
