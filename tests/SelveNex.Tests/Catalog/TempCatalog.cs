/*
 * Gives each test a fresh catalog in a unique temporary directory, with a random 32-byte
 * protection key and a fixed mailbox, plus builders for folders and headers. DisposeAsync disposes
 * the catalog if it is still set, then the protection, then deletes the directory, so a test that
 * disposes the catalog itself sets Catalog to null first.
 */
using System.Security.Cryptography;
using SelveNex.Archives;
using SelveNex.Providers;

namespace SelveNex.Tests.Catalog;

/// <summary>A catalog in its own temporary folder, opened as the manager opens it, under the portable archive's protection.</summary>
internal sealed class TempCatalog : IAsyncDisposable
{
    internal readonly string Root = Path.Combine(Path.GetTempPath(), "selvenex-catalog-" + Guid.NewGuid().ToString("N"));
    internal readonly PortableArchiveProtection Protection = new(Guid.NewGuid(), "owner@example.com", RandomNumberGenerator.GetBytes(32));
    internal readonly ProviderMailbox Box = new(Guid.NewGuid(), Guid.NewGuid(), "Work", "pia@selvenex.test", "us-east-1");
    internal ProviderMailboxCatalog Catalog = null!;

    /// <summary>
    /// With connect true, Box is registered with INBOX and Trash before the test starts.
    /// </summary>
    internal static async Task<TempCatalog> OpenAsync(bool connect = true)
    {
        var temp = new TempCatalog();
        temp.Catalog = await ProviderMailboxCatalog.OpenAsync(temp.Root, temp.Protection, CancellationToken.None);
        if (connect) await temp.Catalog.SaveConnectionAsync(temp.Box, Folders("INBOX", "Trash"), CancellationToken.None);
        return temp;
    }

    /// <summary>
    /// Disposes and reopens on the same directory and key, so only stored state survives.
    /// </summary>
    internal async Task ReopenAsync()
    {
        await Catalog.DisposeAsync();
        Catalog = await ProviderMailboxCatalog.OpenAsync(Root, Protection, CancellationToken.None);
    }

    /// <summary>
    /// Every folder gets UidValidity 7, matching Header's default epoch.
    /// </summary>
    internal static ProviderFolder[] Folders(params string[] paths) =>
        [.. paths.Select(p => new ProviderFolder(p, null, true, 0, null) { UidValidity = 7, ObservedAt = DateTimeOffset.UtcNow })];

    /// <summary>
    /// Each date is a fixed base plus uid minutes, so a higher UID is always newer.
    /// </summary>
    internal static ProviderHeader Header(uint uid, bool unread = true, string folder = "INBOX", uint epoch = 7) =>
        new(folder, epoch, uid, "Ana", "ana@example.com", $"Quarterly plan {uid}", "pia@selvenex.test",
            new DateTimeOffset(2024, 5, 1, 9, 0, 0, TimeSpan.Zero).AddMinutes(uid), 1200, unread, false);

    public async ValueTask DisposeAsync()
    {
        if (Catalog is not null) await Catalog.DisposeAsync();
        Protection.Dispose();
        // Deletes recursively, taking the database file with it.
        if (Directory.Exists(Root)) Directory.Delete(Root, true);
    }
}
