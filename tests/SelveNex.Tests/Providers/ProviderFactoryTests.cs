/*
 * Checks that a POP3 mailbox connected through the factory can page its inbox and read raw
 * messages. A message with a unique subject is sent to the account over SMTP, and a POP3
 * connection is turned into a mailbox. The factory's provider connects, and its folders are saved
 * in a temporary catalog. The inbox is then polled until the message shows up, and its raw bytes
 * are read back. A raw IMAP session tops the inbox up past one page, so the test can check that
 * the next-page cursor returns only older messages. A wrong password must fail with
 * "authentication_failed".
 */
using MailKit;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;
using SelveNex.Providers;
using SelveNex.Tests.Catalog;
using static SelveNex.Tests.Providers.MailServers;

namespace SelveNex.Tests.Providers;

/// <summary>
/// Mailboxes connected through WorkMailProviderFactory.Create(box, catalog, workers) as the manager
/// connects them: a custom POP3 mailbox on dovecot.
/// </summary>
public sealed class ProviderFactoryTests
{
    private static readonly CancellationToken None = CancellationToken.None;

    [Fact]
    public async Task APop3MailboxPagesItsInboxAndReadsOriginals()
    {
        // The "N" format gives 32 hex digits with no hyphens, so the subject identifies this run's
        // message among any left by earlier runs.
        var subject = "pop-" + Guid.NewGuid().ToString("N");
        using (var smtp = new SmtpClient())
        {
            await smtp.ConnectAsync("localhost", 587, SecureSocketOptions.StartTls);
            await smtp.AuthenticateAsync(Address("pia"), "pia-pop3-pass");
            await smtp.SendAsync(Message("pia", "pia", subject));
            await smtp.DisconnectAsync(true);
        }
        // Incoming mail is read over POP3 on 995 with TLS from the first byte, and outgoing mail
        // uses SMTP on 587 upgraded by STARTTLS. The mailbox keeps the connection only as the
        // Selector() string, which IsPop3 must read back as POP3.
        var settings = new CustomMailConnection(CustomMailProtocol.Pop3, "localhost", 995, MailTlsMode.SslOnConnect,
            Address("pia"), "localhost", 587, MailTlsMode.StartTls, Address("pia"));
        await using var temp = await TempCatalog.OpenAsync(connect: false);
        var box = new ProviderMailbox(Guid.NewGuid(), Guid.NewGuid(), "Pop", Address("pia"), settings.Selector());
        Assert.True(box.IsPop3);

        var provider = new WorkMailProviderFactory().Create(box, temp.Catalog, null);
        Assert.IsType<MappedMailProvider>(provider);
        // The cast throws if the provider is not IAsyncDisposable, and it ties the provider's
        // disposal to the end of the test.
        await using var _ = (IAsyncDisposable)provider;
        var folders = await provider.ConnectAsync(box.Address, Secret("pia-pop3-pass"), None);
        Assert.Contains(folders, f => f.Path == "INBOX" && f.CanOpen);
        await temp.Catalog.SaveConnectionAsync(box, folders, None);

        ProviderHeader? found = null;
        // Delivery after SMTP is not immediate, so this allows up to 50 tries 200 ms apart, about
        // ten seconds. A null page leaves found null and simply retries.
        for (var attempt = 0; attempt < 50 && found is null; attempt++)
        {
            var page = await PageUnlessChangedAsync(provider.ReadPageAsync("INBOX", null, None));
            found = page?.Items.FirstOrDefault(h => h.Subject == subject);
            if (found is null) await Task.Delay(200);
        }
        Assert.NotNull(found);
        var original = MimeMessage.Load(new MemoryStream(await provider.ReadOriginalAsync(found, None)));
        Assert.Equal(subject, original.Subject);

        // An inbox of more than 50 messages: the first page leads on to the older ones.
        using (var imap = await RawAsync("pia", "pia-pop3-pass"))
        {
            await imap.Inbox.OpenAsync(FolderAccess.ReadWrite);
            // Appends from the current count up to 51, one more than a 50-item page. After the
            // single test message, this adds 50 messages; an inbox already at 51 or more gets
            // none.
            for (var i = imap.Inbox.Count; i < 51; i++) await imap.Inbox.AppendAsync(Message("pia", "pia", "older-" + i));
            await imap.DisconnectAsync(true);
        }
        var first = await provider.ReadPageAsync("INBOX", null, None);
        Assert.Equal(50, first.Items.Count);
        var older = await provider.ReadPageAsync("INBOX", Assert.IsType<ProviderPageCursor>(first.Next), None);
        Assert.NotEmpty(older.Items);
        // No UID may appear on both pages, so the cursor really moved on to older messages.
        Assert.Empty(older.Items.Select(h => h.Uid).Intersect(first.Items.Select(h => h.Uid)));

        var wrong = await Assert.ThrowsAsync<ProviderMailboxException>(() =>
            new WorkMailProviderFactory().Create(box, temp.Catalog, null).ConnectAsync(box.Address, Secret("wrong"), None));
        Assert.Equal("authentication_failed", wrong.Code);
    }
}
