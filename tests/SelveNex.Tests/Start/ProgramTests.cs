using System.Text.Json;
using SelveNex.Accounts;
using SelveNex.Archives;
using SelveNex.Composition;
using SelveNex.Providers;
using SelveNex.Shell;
using SelveNex.Tests.Accounts;
using SelveNex.Workspace;

namespace SelveNex.Tests.Start;

/// <summary>Program.Main runs alone: it reads the user's local application data, which these tests move.</summary>
[CollectionDefinition(nameof(ProgramCollection), DisableParallelization = true)]
public sealed class ProgramCollection;

/// <summary>
/// The program's command modes through its entry method, in this process, and the services its
/// start flags choose. (The --extract-local-search-text child is driven through ExtractInChildAsync
/// by the LocalStore tests.)
/// </summary>
[Collection(nameof(ProgramCollection))]
public sealed class ProgramTests
{
    /// <summary>Points %LOCALAPPDATA% (XDG_DATA_HOME here) at a folder of the test's own while it lives.</summary>
    private sealed class LocalData : IDisposable
    {
        private readonly string? _previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        internal readonly TempFolder Temp = new();
        internal LocalData()
        {
            // Windows always has the folder; here an absent one would read as no folder at all.
            Directory.CreateDirectory(Temp["data"]);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Temp["data"]);
        }
        public void Dispose()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _previous);
            Temp.Dispose();
        }
    }

    private static int Report(string path) => Program.Main(["--download-coverage-report", path]);

    private static JsonElement Read(string path) => JsonDocument.Parse(File.ReadAllText(path)).RootElement;

    [Fact]
    public async Task CoverageReportListsEachMailboxOfTheUnlockedArchive()
    {
        using var local = new LocalData();
        var (account, _, _) = await MailAccountSessionTests.SignedInAsync(local.Temp);
        await using var _1 = account;
        var root = local.Temp["archive"];
        var box = new ProviderMailbox(Guid.NewGuid(), Guid.NewGuid(), "Work", "pia@selvenex.test", "us-east-1");
        // The archive is made and selected as the program makes it, under the default device root.
        await using (var archive = new PortableArchiveService(new ArchiveKeyRecoveryTransport(), KeyAccess(account)))
        {
            await archive.CreateAsync(root);
            await using var catalog = await ProviderMailboxCatalog.OpenAsync(root, archive.Protection, default);
            await catalog.SaveConnectionAsync(box, [new ProviderFolder("INBOX", null, true, 0, null) { UidValidity = 7, ObservedAt = DateTimeOffset.UtcNow }], default);
        }

        var output = local.Temp["report.json"];
        Assert.Equal(0, Report(output));
        var report = Read(output);
        Assert.Equal(JsonValueKind.Null, report.GetProperty("Error").ValueKind);
        var entry = Assert.Single(report.GetProperty("Mailboxes").EnumerateArray());
        Assert.Equal(1, entry.GetProperty("MailboxNumber").GetInt32());
        var coverage = entry.GetProperty("Coverage");
        Assert.Equal(box.Id, coverage.GetProperty("MailboxId").GetGuid());
        Assert.Contains(coverage.GetProperty("Folders").EnumerateArray(), f => f.GetProperty("Path").GetString() == "INBOX");
        // Subjects and addresses stay out of the report.
        Assert.DoesNotContain("pia@selvenex.test", File.ReadAllText(output));
    }

    [Fact]
    public void CoverageReportRefusesOtherPathsAndReportsAnArchiveItCannotOpen()
    {
        using var local = new LocalData();
        Assert.Equal(2, Report("report.json"));
        Assert.Equal(2, Report(local.Temp["report.txt"]));
        Assert.False(File.Exists(local.Temp["report.txt"]));

        // No archive was ever unlocked for this user: the report says so, with no mailboxes.
        var output = local.Temp["reports/failed.json"];
        Assert.Equal(2, Report(output));
        var report = Read(output);
        Assert.False(string.IsNullOrEmpty(report.GetProperty("Error").GetString()));
        Assert.Empty(report.GetProperty("Mailboxes").EnumerateArray());

        // An existing file is evidence and is never replaced.
        var before = File.ReadAllText(output);
        Assert.Equal(2, Report(output));
        Assert.Equal(before, File.ReadAllText(output));
    }

    [Fact]
    public async Task StartupFlagsChooseTheInMemoryPreviewOverAPreviewDatabase()
    {
        using var local = new LocalData();
        var path = local.Temp["preview/mail.db"];
        await using (var ephemeral = await MailCompositionRoot.CreateForStartupAsync(["--ephemeral-preview"], path))
            Assert.IsType<PreviewMailboxDataSource>(ephemeral.Mailbox);
        Assert.False(File.Exists(path));
        await using (var preview = await MailCompositionRoot.CreateForStartupAsync([], path))
            Assert.IsType<LocalPreviewMailboxDataSource>(preview.Mailbox);
        Assert.True(File.Exists(path));
    }

    /// <summary>The composition root's archive key access for the signed-in account.</summary>
    private static Func<CancellationToken, Task<ArchiveKeyAccess>> KeyAccess(SharedMailAccountSession account) => async token =>
    {
        var profile = account.Profile!;
        var access = await account.GetReadAccessAsync(profile.Subject, token);
        return new ArchiveKeyAccess(access!.Subject, access.Token, access.ExpiresAt, access.Revoked);
    };
}
