using System.Net;
using System.Security;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;

namespace SelveNex.Providers;

/// <summary>
/// Sends finished MIME over SMTP with MailKit. The selector names the server: custom settings use
/// their SMTP host, port, TLS mode and login (with the separate SMTP password when set), a WorkMail
/// region uses its SMTP host on 465 with the address and password, and Gmail signs in with XOAUTH2.
/// TLS is required and certificates and their revocation are always checked.
/// </summary>
internal sealed class WorkMailSubmissionTransport : IMailSubmissionTransport, ICheckMailSubmissionTransport
{
    /// <summary>
    /// A failure before the message data was handed over is certain; one while it was being sent
    /// may have delivered it, so it is reported as uncertain.
    /// </summary>
    public async Task SubmitAsync(string region, string address, SecureString password, byte[] mime, CancellationToken token)
    {
        MimeMessage message;
        using (var input = new MemoryStream(mime, false))
            try { message = await MimeMessage.LoadAsync(input, token).ConfigureAwait(false); }
            catch (FormatException) { throw new MailSubmissionException(false, "invalid_message"); }
        using var client = CreateClient();
        try { await OpenAsync(client, region, address, password, token).ConfigureAwait(false); }
        catch (MailKit.Security.AuthenticationException) { throw new MailSubmissionException(false, "authentication_failed"); }
        catch (ProviderMailboxException failure) { throw new MailSubmissionException(false, failure.Code); }
        catch (Exception) { throw new MailSubmissionException(false, "connect_failed"); }
        try { await client.SendAsync(message, token).ConfigureAwait(false); }
        catch (SmtpCommandException failure)
        {
            // The server answered with a refusal, so the message was not taken.
            throw new MailSubmissionException(false, failure.ErrorCode switch
            {
                SmtpErrorCode.SenderNotAccepted => "sender_rejected",
                SmtpErrorCode.RecipientNotAccepted => "recipient_rejected",
                _ => "message_rejected"
            });
        }
        // MailKit refuses a message without sender or recipients before sending anything.
        catch (InvalidOperationException) { throw new MailSubmissionException(false, "invalid_message"); }
        catch (Exception) { throw new MailSubmissionException(true, "submission_interrupted"); }
        // The server has accepted the message; a failed goodbye changes nothing.
        try { await client.DisconnectAsync(true, CancellationToken.None).ConfigureAwait(false); }
        catch (Exception) { }
    }

    /// <summary>
    /// Connects and signs in without sending anything, so wrong SMTP settings are found before the
    /// mailbox is saved.
    /// </summary>
    public async Task VerifyConnectionAsync(string selector, string address, SecureString password, CancellationToken token)
    {
        using var client = CreateClient();
        try
        {
            await OpenAsync(client, selector, address, password, token).ConfigureAwait(false);
            await client.DisconnectAsync(true, token).ConfigureAwait(false);
        }
        catch (MailKit.Security.AuthenticationException) { throw new ProviderMailboxException("smtp_authentication_failed"); }
        catch (Exception failure) when (failure is not OperationCanceledException || !token.IsCancellationRequested)
        { throw new ProviderMailboxException("smtp_connection_failed", failure is ProviderMailboxException known ? known.Code : MailConnectionFailure.Classify(failure)); }
    }

    private static SmtpClient CreateClient() => new()
    {
        Timeout = 60000,
        CheckCertificateRevocation = true,
        SslProtocols = System.Security.Authentication.SslProtocols.Tls12 | System.Security.Authentication.SslProtocols.Tls13
    };

    private static async Task OpenAsync(SmtpClient client, string selector, string address, SecureString password, CancellationToken token)
    {
        WorkMailEndpoint.ValidateAddress(address);
        var settings = CustomMailConnection.Parse(selector);
        var gmail = selector == MailProviderEndpoint.Gmail;
        var (host, port, tls) = settings is not null ? (settings.SmtpServer, settings.SmtpPort, settings.OutgoingTls)
            : gmail ? ("smtp.gmail.com", 465, SecureSocketOptions.SslOnConnect)
            : (WorkMailEndpoint.SmtpHost(selector), 465, SecureSocketOptions.SslOnConnect);
        GmailAccessSession? session = gmail ? new GmailAccessSession(GmailClientConfiguration.Load()) : null;
        try
        {
            await client.ConnectAsync(host, port, tls, token).ConfigureAwait(false);
            if (!client.IsSecure) throw new ProviderMailboxException("tls_required");
            if (session is not null)
            {
                var access = await session.AccessAsync(address, password, token).ConfigureAwait(false);
                await client.AuthenticateAsync(new SaslMechanismOAuth2(address, access), token).ConfigureAwait(false);
                return;
            }
            if (settings is { SmtpAuthenticate: false }) return;
            // As for IMAP: a hosted region signs in with PLAIN only, custom servers never fall into a
            // token mechanism.
            if (settings is null) { client.AuthenticationMechanisms.Clear(); client.AuthenticationMechanisms.Add("PLAIN"); }
            else { client.AuthenticationMechanisms.Remove("XOAUTH2"); client.AuthenticationMechanisms.Remove("OAUTHBEARER"); }
            using var secret = MailConnectionSecrets.Outgoing(password, settings);
            await client.AuthenticateAsync(new NetworkCredential(settings?.SmtpUsername ?? address, secret), token).ConfigureAwait(false);
        }
        finally { session?.Dispose(); }
    }
}
