/*
 * Runs submission and credential storage against the loopback mail servers. Each sending test
 * hands a MIME message to WorkMailSubmissionTransport, then polls rex's inbox through the IMAP
 * provider until the subject appears; the delivered header's address shows which mailbox sent it.
 * Subjects carry a fresh Guid, so older mail in the shared inbox cannot match. The credential test
 * keeps its stores in a throwaway directory.
 */
using System.Net;
using SelveNex.Providers;
using static SelveNex.Tests.Providers.MailServers;

namespace SelveNex.Tests.Providers;

/// <summary>
/// Sending through postfix (587 STARTTLS, 465 TLS) into dovecot, and the device password store
/// (DPAPI through its stand-in).
/// </summary>
public sealed class SubmissionAndCredentialTests
{
    private static readonly CancellationToken None = CancellationToken.None;

    /// <summary>Waits until rex's inbox, read through the IMAP provider, shows the subject.</summary>
    private static async Task<ProviderHeader> ReceivedAsync(string subject)
    {
        var (provider, _) = await ConnectAsync(Custom("rex").Selector(), "rex", "rex-inbox-pass");
        await using var _ = provider;
        // Polls at most 51 times, 200 ms apart, so a message has about ten seconds to arrive
        // before TimeoutException names the missing subject.
        for (var attempt = 0; ; attempt++)
        {
            // A read cut short by folder_changed gives null here and uses up one attempt instead
            // of failing the test.
            var found = (await PageUnlessChangedAsync(provider.ReadPageAsync("INBOX", null!, None)))?.Items.FirstOrDefault(h => h.Subject == subject);
            if (found is not null || attempt == 50) return found ?? throw new TimeoutException(subject);
            await Task.Delay(200);
        }
    }

    [Fact]
    public async Task CustomMailboxSendsWithItsSeparateSmtpLoginAndABadSmtpPasswordIsReported()
    {
        var selector = Custom("sam", "sam.smtp", separateSmtpPassword: true).Selector();
        // Combine packs the incoming and the SMTP password into the single stored secret that both
        // transport calls take.
        var stored = MailConnectionSecrets.Combine(Secret("sam-imap-pass"), Secret("sam-smtp-pass"));
        var transport = new WorkMailSubmissionTransport();
        await transport.VerifyConnectionAsync(selector, Address("sam"), stored, None);
        var message = Message("sam", "rex", "custom " + Guid.NewGuid());
        await transport.SubmitAsync(selector, Address("sam"), stored, Mime(message), None);
        // The received address is sam's even though SMTP logged in as sam.smtp.
        Assert.Equal(Address("sam"), (await ReceivedAsync(message.Subject)).Address);

        // The incoming password alone is not the SMTP login's password.
        var wrong = MailConnectionSecrets.Combine(Secret("sam-imap-pass"), Secret("sam-imap-pass"));
        // Verification reports the refused login as a ProviderMailboxException, while submission
        // uses MailSubmissionException.
        Assert.Equal("smtp_authentication_failed", (await Assert.ThrowsAsync<ProviderMailboxException>(
            () => transport.VerifyConnectionAsync(selector, Address("sam"), wrong, None))).Code);
        var refused = await Assert.ThrowsAsync<MailSubmissionException>(
            () => transport.SubmitAsync(selector, Address("sam"), wrong, Mime(message), None));
        // Uncertain is false: the transport reports this failure as certain.
        Assert.Equal(("authentication_failed", false), (refused.Code, refused.Uncertain));
    }

    [Fact]
    public async Task WorkMailMailboxSendsThroughItsRegionsSmtpHost()
    {
        var message = Message("wes", "rex", "workmail " + Guid.NewGuid());
        // Only a region name is passed as the selector, and the transport chooses the SMTP host
        // from it.
        await new WorkMailSubmissionTransport().SubmitAsync("us-west-2", Address("wes"), Secret("wes-workmail-pass"), Mime(message), None);
        Assert.Equal(Address("wes"), (await ReceivedAsync(message.Subject)).Address);
    }

    [Fact]
    public async Task DevicePasswordIsRememberedReadAndForgottenPerArchiveAndMailbox()
    {
        var directory = Directory.CreateTempSubdirectory("selvenex-credentials-").FullName;
        try
        {
            var box = new ProviderMailbox(Guid.NewGuid(), Guid.NewGuid(), "Ada", Address("ada"), "us-east-1");
            var store = new DeviceMailboxCredentials(Guid.NewGuid(), directory);
            await store.SaveAsync(box, Secret("ada-imap-pass"), None);
            // NetworkCredential turns the read SecureString back into a string for comparison.
            Assert.Equal("ada-imap-pass", new NetworkCredential("", await store.ReadAsync(box, None)).Password);
            // A store with another Guid over the same directory reads nothing for this mailbox, so
            // saved passwords stay apart per Guid.
            Assert.Null(await new DeviceMailboxCredentials(Guid.NewGuid(), directory).ReadAsync(box, None));
            await store.ForgetAsync(box, None);
            Assert.Null(await store.ReadAsync(box, None));
        }
        finally { Directory.Delete(directory, true); }
    }
}
