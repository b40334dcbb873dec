using System.Security;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Search;
using MailKit.Security;
using MimeKit;
using SelveNex.Providers;

namespace SelveNex.Tests.Providers;

/// <summary>
/// The dovecot and postfix that stubs/setup.sh starts on loopback, and their test users
/// (stubs/mail/users). A plain MailKit client seeds folders and checks what the server holds.
/// </summary>
internal static class MailServers
{
    internal static SecureString Secret(string value)
    {
        var secret = new SecureString();
        foreach (var c in value) secret.AppendChar(c);
        secret.MakeReadOnly();
        return secret;
    }

    internal static string Address(string user) => user + "@selvenex.test";

    /// <summary>A page read while mail is being delivered ends with folder_changed: the waiting loops read again.</summary>
    internal static async Task<ProviderPage?> PageUnlessChangedAsync(Task<ProviderPage> read)
    {
        try { return await read; }
        catch (ProviderMailboxException failure) when (failure.Code == "folder_changed") { return null; }
    }

    /// <summary>Custom IMAP settings on localhost:993 (TLS on connect), SMTP on 587 (STARTTLS).</summary>
    internal static CustomMailConnection Custom(string user, string? smtpUser = null, bool separateSmtpPassword = false) =>
        new(CustomMailProtocol.Imap, "localhost", 993, MailTlsMode.SslOnConnect, Address(user),
            "localhost", 587, MailTlsMode.StartTls, Address(smtpUser ?? user), separateSmtpPassword);

    /// <summary>Connects the provider the factory builds for a selector, with one download worker.</summary>
    internal static async Task<(WorkMailResponsiveProvider Provider, IReadOnlyList<ProviderFolder> Folders)> ConnectAsync(
        string selector, string user, string password)
    {
        var provider = new WorkMailResponsiveProvider(selector, 1);
        var folders = await provider.ConnectAsync(Address(user), Secret(password), CancellationToken.None);
        return (provider, folders);
    }

    internal static async Task<ImapClient> RawAsync(string user, string password)
    {
        var client = new ImapClient();
        await client.ConnectAsync("localhost", 993, SecureSocketOptions.SslOnConnect);
        await client.AuthenticateAsync(Address(user), password);
        return client;
    }

    internal static MimeMessage Message(string from, string to, string subject)
    {
        var message = new MimeMessage { Subject = subject, MessageId = MimeKit.Utils.MimeUtils.GenerateMessageId("selvenex.test") };
        message.From.Add(MailboxAddress.Parse(Address(from)));
        message.To.Add(MailboxAddress.Parse(Address(to)));
        message.Body = new TextPart("plain") { Text = "Body of " + subject };
        return message;
    }

    internal static byte[] Mime(MimeMessage message)
    {
        using var output = new MemoryStream();
        message.WriteTo(output);
        return output.ToArray();
    }

    /// <summary>Creates a new folder holding messages named prefix0..prefixN-1, oldest first, unread.</summary>
    internal static async Task<string> SeedAsync(ImapClient client, string user, string prefix, int count)
    {
        var name = prefix + "-" + Guid.NewGuid().ToString("N")[..8];
        var folder = await client.GetFolder(client.PersonalNamespaces[0]).CreateAsync(name, true);
        await folder.OpenAsync(FolderAccess.ReadWrite);
        for (var i = 0; i < count; i++)
            await folder.AppendAsync(Message("rex", user, prefix + i), MessageFlags.None, DateTimeOffset.UtcNow.AddMinutes(i - count));
        await folder.CloseAsync();
        return name;
    }

    /// <summary>The flags of each message in a folder with the given Message-ID (none when absent).</summary>
    internal static async Task<MessageFlags[]> FlagsAsync(ImapClient client, string folderName, string messageId)
    {
        var folder = await client.GetFolderAsync(folderName);
        await folder.OpenAsync(FolderAccess.ReadOnly);
        try
        {
            var uids = await folder.SearchAsync(SearchQuery.HeaderContains("Message-ID", messageId));
            if (uids.Count == 0) return [];
            var items = await folder.FetchAsync(uids, MessageSummaryItems.Flags);
            return items.Select(i => i.Flags ?? MessageFlags.None).ToArray();
        }
        finally { await folder.CloseAsync(); }
    }

    internal static async Task<int> CountAsync(ImapClient client, string folderName)
    {
        var folder = await client.GetFolderAsync(folderName);
        await folder.StatusAsync(StatusItems.Count);
        return folder.Count;
    }
}
