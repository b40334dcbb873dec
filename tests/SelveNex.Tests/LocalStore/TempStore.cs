/*
 * Creates a per-test SqliteLocalMailStore under a unique temporary root, protected by a random
 * 32-byte key, with one mailbox whose id serves as the store's account id. It also builds import
 * messages whose raw MIME and parsed text agree. OpenAsync opens the store and registers the
 * account. DisposeAsync closes whatever Store holds at that point, disposes the protection and
 * deletes the whole root.
 */
using System.Security.Cryptography;
using System.Text;
using SelveNex.Archives;
using SelveNex.LocalStore;
using SelveNex.Providers;

namespace SelveNex.Tests.LocalStore;

/// <summary>A store in its own temporary folder, protected the way an unlocked portable archive is.</summary>
internal sealed class TempStore : IAsyncDisposable
{
    internal readonly string Root = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "selvenex-store-" + Guid.NewGuid().ToString("N"));
    internal readonly ProviderMailbox Box = new(Guid.NewGuid(), Guid.NewGuid(), "Work", "me@example.com", "us-east-1");
    internal readonly PortableArchiveProtection Protection = new(Guid.NewGuid(), "owner@example.com", RandomNumberGenerator.GetBytes(32));
    /// <summary>
    /// Set by OpenAsync and reassigned by tests that reopen the file. DisposeAsync skips it if it
    /// is still null.
    /// </summary>
    internal SqliteLocalMailStore Store = null!;
    internal Guid Account => Box.Id;
    /// <summary>
    /// The database file sits at retained/&lt;account id&gt;.db under Root. Root is not created
    /// here, so opening the store creates the folders.
    /// </summary>
    internal string Path => System.IO.Path.Combine(Root, "retained", Account.ToString("N") + ".db");

    internal static async Task<TempStore> OpenAsync()
    {
        var temp = new TempStore();
        temp.Store = await SqliteLocalMailStore.OpenAsync(temp.Path, temp.Protection);
        await temp.Store.EnsureAccountAsync(temp.Account, "Work");
        return temp;
    }

    /// <summary>
    /// The CRLF after extraHeaders ends the header block, so each extra header must bring its own
    /// trailing CRLF. With "X: y" and no CRLF, the X header would run straight into the body.
    /// </summary>
    internal static byte[] Mime(string from, string subject, string body, string extraHeaders = "") =>
        Encoding.UTF8.GetBytes($"From: {from}\r\nTo: team@example.com\r\nSubject: {subject}\r\n{extraHeaders}\r\n{body}\r\n");

    /// <summary>
    /// The display name is the part of from before '@'. body fills two text fields, and received
    /// defaults to one fixed moment for every message.
    /// </summary>
    internal LocalMailImport Message(string sourceId, string from, string subject, string body = "hello",
        bool unread = false, LocalMailFolder folder = LocalMailFolder.Inbox, string extraHeaders = "",
        DateTimeOffset? received = null, ImportedMailAttachment[]? attachments = null, string? html = null) =>
        new(Account, "test", sourceId,
            new MailTextContent(from.Split('@')[0], from, subject, body, body, html, ReceivedAt: received ?? new DateTimeOffset(2024, 5, 1, 9, 0, 0, TimeSpan.Zero)),
            attachments, Mime(from, subject, body, extraHeaders), unread, false, folder);

    public async ValueTask DisposeAsync()
    {
        if (Store is not null) await Store.DisposeAsync();
        Protection.Dispose();
        if (Directory.Exists(Root)) Directory.Delete(Root, true);
    }
}
