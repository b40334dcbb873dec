/*
 * Finds the mailbox matching both the request's mailbox id and connection id, and checks the
 * source and recipient. It builds a plain-text reply whose Message-ID uses the mailbox's domain,
 * then passes the MIME bytes to SendAutomaticReplyAsync with the job id as 32 hex digits. The byte
 * buffer is zeroed whether sending returns or throws. Exceptions with other codes, and exceptions
 * of other types, propagate to the caller.
 */
using MimeKit;
using MimeKit.Utils;
using SelveNex.Providers;

namespace SelveNex.Responders;

/// <summary>
/// Sends an approved responder reply from its conversation's mailbox through the manager's send
/// path (SMTP, then the sent copy), and turns the manager's codes into delivery outcomes: refused
/// before the server took it is Rejected, no connection yet is Deferred, anything that may have
/// gone out is Uncertain.
/// </summary>
internal sealed class ProviderResponderDelivery : IResponderDelivery
{
    private readonly IProviderMailboxManagerFactory _factory;

    internal ProviderResponderDelivery(IProviderMailboxManagerFactory factory) => _factory = factory;

    public async Task<ResponderDeliveryResult> SendAsync(ResponderDeliveryRequest request, CancellationToken token)
    {
        var manager = await _factory.OpenAsync(token).ConfigureAwait(false);
        // SingleOrDefault throws if more than one mailbox matches both ids.
        var box = (await manager.MailboxesAsync(token).ConfigureAwait(false))
            .SingleOrDefault(b => b.Id == request.MailboxId && b.ConnectionId == request.ConnectionId);
        if (box is null)
            return new(ResponderDeliveryOutcome.Rejected, "", "This mailbox is no longer connected here. No reply was sent.");
        if (request.Source is null)
            return new(ResponderDeliveryOutcome.Rejected, "", "The message being answered is not saved on this PC. No reply was sent.");
        if (!MailboxAddress.TryParse(request.Recipient, out var recipient))
            return new(ResponderDeliveryOutcome.Rejected, "", "The recipient address is not valid. No reply was sent.");
        // The text after the first '@' of the mailbox address becomes the Message-ID domain; the
        // same id is returned with an Accepted result.
        var messageId = MimeUtils.GenerateMessageId(box.Address.Split('@')[1]);
        byte[] mime;
        // The message is disposed once serialized; only the byte array leaves this block.
        using (var message = new MimeMessage { Subject = request.Subject, Date = DateTimeOffset.UtcNow, MessageId = messageId })
        {
            message.From.Add(new MailboxAddress(box.Name, box.Address));
            message.To.Add(recipient);
            if (!string.IsNullOrEmpty(request.InReplyTo)) message.InReplyTo = request.InReplyTo;
            // A null References list adds nothing.
            foreach (var reference in request.References ?? []) message.References.Add(reference);
            message.Body = new TextPart("plain") { Text = request.Body };
            using var output = new MemoryStream();
            await message.WriteToAsync(output, token).ConfigureAwait(false);
            mime = output.ToArray();
        }
        try
        {
            var sent = await manager.SendAutomaticReplyAsync(box, request.Source, request.JobId.ToString("N"),
                request.Subject, messageId, mime, token).ConfigureAwait(false);
            return new(ResponderDeliveryOutcome.Accepted, sent.Receipt ?? "", "Mail server accepted the reply.", messageId);
        }
        catch (ProviderMailboxException error) when (error.Code is "connect_required" or "responder_source_unavailable")
        {
            // These two codes mean the send could not start yet, so the reply stays pending
            // instead of failing.
            return new(ResponderDeliveryOutcome.Deferred, "", "Waiting for the mailbox. The reply will be sent when it is available.");
        }
        catch (ProviderMailboxException error) when (error.Code is "responder_source_changed")
        {
            return new(ResponderDeliveryOutcome.Rejected, "", "The message being answered changed or was moved. No reply was sent.");
        }
        catch (ProviderMailboxException error) when (error.Code is "send_rejected")
        {
            return new(ResponderDeliveryOutcome.Rejected, "", "The mail server did not accept the reply. Check the mailbox and recipient.");
        }
        finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(mime); }
    }
}
