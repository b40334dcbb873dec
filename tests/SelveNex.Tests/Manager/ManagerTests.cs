using MailKit;
using SelveNex.Providers;
using static SelveNex.Tests.Providers.MailServers;

namespace SelveNex.Tests.Manager;

/// <summary>
/// The mail engine (ProviderMailboxManager) opened through its factories as the composition root
/// opens it, against the local dovecot and postfix; each test has its own user (mgr1..mgr6).
/// </summary>
public sealed class ManagerTests
{
    private static readonly CancellationToken None = CancellationToken.None;

    private sealed class Engine : IAsyncDisposable
    {
        internal readonly string Root = Path.Combine(Path.GetTempPath(), "selvenex-manager-" + Guid.NewGuid().ToString("N"));
        internal WorkMailManagerFactory Factory;
        internal ProviderMailboxManager Manager = null!;
        internal Engine() => Factory = new WorkMailManagerFactory(Root);
        internal async Task<ProviderMailboxManager> OpenAsync() => Manager = await Factory.OpenAsync(None);
        internal async Task<ProviderMailboxManager> RestartAsync()
        {
            await Factory.DisposeAsync();
            Factory = new WorkMailManagerFactory(Root);
            return await OpenAsync();
        }
        public async ValueTask DisposeAsync()
        {
            await Factory.DisposeAsync();
            if (Directory.Exists(Root)) Directory.Delete(Root, true);
        }
    }

    private static Task<ProviderMailbox> ConnectImapAsync(ProviderMailboxManager manager, string user) =>
        manager.ConnectAsync("Work", Address(user), Custom(user).Selector(), Secret(user + "-pass"), null, None);

    private static async Task<ProviderHeader> FindAsync(ProviderMailboxManager manager, ProviderMailbox box, string folder, string subject)
    {
        for (var attempt = 0; attempt < 50; attempt++)
        {
            var page = await manager.ReadPageAsync(box, folder, null!, None);
            if (page.Items.FirstOrDefault(h => h.Subject == subject) is { } found) return found;
            await Task.Delay(200);
        }
        throw new Xunit.Sdk.XunitException("not found: " + subject);
    }

    [Fact]
    public async Task AConnectedImapMailboxBrowsesAndOpensAMessageOnceFromTheLocalStore()
    {
        await using var engine = new Engine();
        var manager = await engine.OpenAsync();
        using var raw = await RawAsync("mgr1", "mgr1-pass");
        var folder = await SeedAsync(raw, "mgr1", "browse", 2);

        var box = await ConnectImapAsync(manager, "mgr1");
        Assert.Equal(box, Assert.Single(await manager.MailboxesAsync(None)));
        Assert.Contains(await manager.FoldersAsync(box, None), f => f.Path == folder);
        var header = await FindAsync(manager, box, folder, "browse1");
        Assert.Contains(await manager.CachedPageAsync(box, folder, null, None), h => h.Subject == "browse1");

        var opened = await manager.OpenMessageAsync(box, header, None);
        Assert.Contains("Body of browse1", opened.Body);
    }
}
