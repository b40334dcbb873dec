/*
 * Runs MailboxDatabaseArchiveService over a real IMAP mailbox and the archive service, built
 * through Rig. Rig signs in an account, authorizes a separate capture session, and subscribes only
 * when asked. It then builds the archive service with automatic uploads and its own reader, opens
 * the manager, seeds the listed folders and retains them. Uploads run in the background, so the
 * tests poll the service's cached state with UntilAsync instead of awaiting a pass. The reader
 * confirms what the server actually processed. Each test uses a different mail user so that no two
 * tests share a mailbox.
 */
using MailKit;
using MimeKit;
using SelveNex.Accounts;
using SelveNex.ArchiveRead;
using SelveNex.ArchiveUpload;
using SelveNex.Providers;
using SelveNex.Tests.Accounts;
using static SelveNex.Tests.Manager.ManagerTests;
using static SelveNex.Tests.Providers.MailServers;

namespace SelveNex.Tests.Archive;

/// <summary>
/// MailboxDatabaseArchiveService built as MailCompositionRoot.CreateReal builds it, over a manager
/// opened by WorkMailManagerFactory, with the capture permission signed in against the sign-in
/// stand-in; each test saves one dovecot user's retained mail (fin1..fin4).
/// </summary>
public sealed class DatabaseArchiveServiceTests
{
    private static readonly CancellationToken None = CancellationToken.None;

    [Fact]
    public async Task WithoutTheSubscriptionEnablingReportsItIsRequiredAndNothingIsUploaded()
    {
        // paid is false, so the account never gets the subscription.
        await using var rig = await Rig.StartAsync("fin1", paid: false, ("unpaid", 1));
        var refused = await Assert.ThrowsAsync<DatabaseArchiveException>(() => rig.Archive.SetEnabledAsync(rig.Box, true, None));
        Assert.Equal("subscription_required", refused.Code);
        var state = await rig.Archive.RefreshAsync(rig.Box, None);
        // The tuple compares three flags at once: off, unavailable and needing attention.
        Assert.Equal((false, false, true), (state.Enabled, state.Available, state.NeedsAttention));
        Assert.Equal(MailboxDatabaseArchiveService.Describe("subscription_required"), state.Notice);
        // The refusal stores no selection in the manager, and the reader finds no enrolled account
        // for the subject, so nothing was uploaded.
        Assert.Null(await rig.Manager.DatabaseSelectionAsync(rig.Box, None));
        Assert.Empty((await rig.Reader.AccountsAsync(rig.Subject)).AccountIds);
    }

    [Fact]
    public async Task EnabledMailboxIsUploadedInTheBackgroundProcessedAndRefreshed()
    {
        await using var rig = await Rig.StartAsync("fin2", paid: true, ("save", 1));
        var folder = rig.Folders[0];
        var large = new MimeMessage { Subject = "Large report" };
        large.From.Add(MailboxAddress.Parse(Address("rex")));
        large.To.Add(MailboxAddress.Parse(Address("fin2")));
        // The body is 600,000 characters. The check below expects more than two ChunkBytes
        // received, so the message is sent in at least three chunks.
        large.Body = new TextPart("plain") { Text = new string('x', 600_000) };
        var inbox = await rig.Raw.GetFolderAsync(folder);
        await inbox.OpenAsync(FolderAccess.ReadWrite);
        await inbox.AppendAsync(large);
        await inbox.CloseAsync();
        // The folder is retained again so the appended message is counted: one seeded plus the
        // large one gives Retained 2.
        await rig.Manager.RetainFolderAsync(rig.Box, folder, true);
        await rig.Archive.SetFolderEnabledAsync(rig.Box, folder, true, None);
        // Queued 0 means the background uploads for the folder have drained.
        await rig.UntilAsync(s => s is { Retained: 2, Queued: 0 });

        // The whole mailbox is enabled under a new consent version, which uploads the folder's
        // originals again; the archive keeps one message for each.
        await rig.Archive.SetEnabledAsync(rig.Box, true, None);
        // This starts a pass now instead of waiting for the next background pass.
        await rig.Archive.RunPassAsync(rig.Box, null, None);
        var saved = await rig.UntilAsync(s => s is { Retained: 2, Queued: 0 });
        Assert.True(saved.Enabled);
        var processed = await rig.ProcessingAsync();
        // There are four items: the two messages uploaded once under the folder's consent and
        // again under the mailbox's new consent version.
        Assert.Equal(4, processed.Items.Count);
        Assert.All(processed.Items, item => Assert.Equal(("original_retained", "completed"), (item.RetentionState, item.ProjectionState)));
        Assert.Contains(processed.Items, item => item.ReceivedBytes > 2 * ArchiveIngestionWire.ChunkBytes);
        var recovered = await rig.Archive.RecoveryPageAsync(rig.Box, "original-message", null, None);
        // The recovery page still lists each message once. Order() makes the comparison
        // independent of return order.
        Assert.Equal(["Large report", "save0"], recovered.Items.Select(i => i.Subject).Order());

        var refreshed = await rig.Archive.RefreshAsync(rig.Box, None);
        Assert.Equal((true, true, "Database saving is selected for this mailbox."), (refreshed.Enabled, refreshed.Available, refreshed.Notice));
        var folderState = await rig.Archive.RefreshFolderAsync(rig.Box, folder, None, force: true);
        // Projected equal to Retained, with Queued 0, shows that both messages were processed.
        Assert.Equal((true, 2L, 2L, 0L), (folderState.Enabled, folderState.Retained, folderState.Projected, folderState.Queued));
    }

    [Fact]
    public async Task FoldersAreEnabledAndPausedOneByOne()
    {
        // The two seeded folders hold one and two messages, so the retained counts below are 1,
        // then 3.
        await using var rig = await Rig.StartAsync("fin3", paid: true, ("first", 1), ("second", 2));
        var (first, second) = (rig.Folders[0], rig.Folders[1]);
        await rig.Archive.SetFolderEnabledAsync(rig.Box, first, true, None);
        await rig.UntilAsync(s => s is { Retained: 1, Queued: 0, Projected: 1 });
        // The folder states are separate: the second folder is not yet enabled and shows nothing
        // retained.
        Assert.Equal((true, 1L), (rig.Archive.CachedFolderState(rig.Box.Id, first).Enabled, rig.Archive.CachedFolderState(rig.Box.Id, first).Retained));
        Assert.Equal((false, 0L), (rig.Archive.CachedFolderState(rig.Box.Id, second).Enabled, rig.Archive.CachedFolderState(rig.Box.Id, second).Retained));

        await rig.Archive.SetFolderEnabledAsync(rig.Box, second, true, None);
        await rig.UntilAsync(s => s is { Retained: 3, Queued: 0 });
        // Three items: one for each message in the two enabled folders.
        Assert.Equal(3, (await rig.ProcessingAsync()).Items.Count);

        await rig.Archive.SetFolderEnabledAsync(rig.Box, first, false, None);
        var selection = (await rig.Manager.DatabaseSelectionAsync(rig.Box, None))!;
        Assert.True(selection.Enabled);
        // Pausing the first folder keeps the mailbox selection on with only the second folder left
        // in it.
        Assert.Equal([second], selection.Folders);
        Assert.False((await rig.Archive.RefreshFolderAsync(rig.Box, first, None)).Enabled);
        // The second folder's cached Retained count stays at 2 after the first folder is paused.
        Assert.Equal((true, 2L), ((await rig.Archive.RefreshFolderAsync(rig.Box, second, None)).Enabled, rig.Archive.CachedFolderState(rig.Box.Id, second).Retained));
    }

    [Fact]
    public async Task WithdrawnConsentStopsUploadsAndRemovalKeepsWhatWasSaved()
    {
        await using var rig = await Rig.StartAsync("fin4", paid: true, ("kept", 1));
        await rig.Archive.SetEnabledAsync(rig.Box, true, None);
        await rig.UntilAsync(s => s is { Retained: 1, Queued: 0 });
        var enabled = (await rig.Manager.DatabaseSelectionAsync(rig.Box, None))!;

        await rig.Archive.SetEnabledAsync(rig.Box, false, None);
        var withdrawn = (await rig.Manager.DatabaseSelectionAsync(rig.Box, None))!;
        // Withdrawal turns the selection off, leaves nothing pending and raises the consent
        // version by exactly one.
        Assert.Equal((false, false, enabled.ConsentVersion + 1), (withdrawn.Enabled, withdrawn.WithdrawalPending, withdrawn.ConsentVersion));
        Assert.Equal("Database storage is off. Retained local and server mail is preserved.", rig.Archive.CachedState(rig.Box.Id).Notice);
        // A fresh capture API client asks the server directly, which shows consent is off there
        // too and not just in local state.
        using (var capture = new HttpArchiveCaptureApi(DatabaseArchiveFeature.Origin, rig.Capture))
            Assert.False((await capture.ConsentAsync(rig.Subject, withdrawn.Binding, None)).Enabled);
        // Newly retained mail is not uploaded after the withdrawal.
        var kept = await rig.Raw.GetFolderAsync(rig.Folders[0]);
        await kept.OpenAsync(FolderAccess.ReadWrite);
        await kept.AppendAsync(Message("rex", "fin4", "later"));
        await kept.CloseAsync();
        await rig.Manager.RetainFolderAsync(rig.Box, rig.Folders[0], true);
        // The new message is retained locally, bringing the folder to two.
        Assert.Equal(2, (await rig.Manager.RetentionStatusAsync(rig.Box, rig.Folders[0], None))!.Retained);
        await rig.Archive.RunPassAsync(rig.Box, null, None);
        // After the pass the server still holds only the one item uploaded before withdrawal.
        Assert.Single((await rig.ProcessingAsync()).Items);

        await rig.Archive.RemoveMailboxAsync(rig.Box, None);
        // Removal takes the mailbox out of the manager while the server keeps its single saved
        // item.
        Assert.DoesNotContain(rig.Box, await rig.Manager.MailboxesAsync(None));
        Assert.Equal(MailboxDatabaseArchiveService.Describe("mailbox_removed"), (await rig.Archive.RefreshAsync(rig.Box, None)).Notice);
        Assert.Single((await rig.ProcessingAsync()).Items);
    }

    /// <summary>
    /// A signed-in account with its capture permission, the engine with one dovecot mailbox whose
    /// seeded folders are retained, and the service on both.
    /// </summary>
    private sealed class Rig : IAsyncDisposable
    {
        /// <summary>
        /// Holds the token files for both sessions. It is deleted last during disposal.
        /// </summary>
        private readonly TempFolder _temp = new();
        private readonly Engine _engine = new();
        /// <summary>
        /// Set in StartAsync; null until then.
        /// </summary>
        private SharedMailAccountSession _account = null!;
        internal SharedMailCaptureSession Capture = null!;
        internal MailboxDatabaseArchiveService Archive = null!;
        internal HttpMailArchiveReader Reader = null!;
        internal ProviderMailboxManager Manager = null!;
        internal ProviderMailbox Box = null!;
        internal MailKit.Net.Imap.ImapClient Raw = null!;
        internal List<string> Folders = [];
        /// <summary>
        /// Throws if the account is signed out.
        /// </summary>
        internal string Subject => _account.Profile!.Subject;

        /// <summary>
        /// Each (prefix, count) pair seeds one folder with count messages. Folders keeps them in
        /// the same order, so tests index into it.
        /// </summary>
        internal static async Task<Rig> StartAsync(string user, bool paid, params (string Prefix, int Count)[] folders)
        {
            var rig = new Rig();
            (rig._account, var email, var password) = await MailAccountSessionTests.SignedInAsync(rig._temp);
            // The capture session has its own transport mode and token file, apart from the
            // account session's refresh-v1 file.
            rig.Capture = new SharedMailCaptureSession(rig._account, new MailOAuthTransport(captureChoice: true),
                new ProtectedMailRefreshTokenStore(rig._temp["capture-refresh-v1.protected"], captureChoice: true));
            await rig.Capture.AuthorizeAsync(email, password, rig.Subject, None);
            if (paid) await DatabaseArchiveTests.SubscribeAsync(rig.Capture, rig.Subject);
            // As MailCompositionRoot.CreateReal builds it.
            var archiveApi = new HttpArchiveCaptureApi(DatabaseArchiveFeature.Origin, rig.Capture);
            // The service gets its own reader. Reader below is a second instance over the same
            // session, used only by the tests.
            rig.Archive = new MailboxDatabaseArchiveService(rig._engine.Factory, rig._account, archiveApi,
                new HttpBoundArchiveCaptureTransport(DatabaseArchiveFeature.Origin, archiveApi),
                new HttpMailArchiveReader(DatabaseArchiveFeature.Origin,
                    new RenewingSessionArchiveReadAuthorizationProvider(rig._account, DatabaseArchiveFeature.Origin)),
                automaticUploads: true);
            rig.Reader = new HttpMailArchiveReader(DatabaseArchiveFeature.Origin,
                new RenewingSessionArchiveReadAuthorizationProvider(rig._account, DatabaseArchiveFeature.Origin));

            // The manager has to be open before the mailbox can be connected and its folders
            // retained.
            rig.Manager = await rig._engine.OpenAsync();
            rig.Raw = await RawAsync(user, user + "-pass");
            foreach (var (prefix, count) in folders) rig.Folders.Add(await SeedAsync(rig.Raw, user, prefix, count));
            rig.Box = await ConnectImapAsync(rig.Manager, user);
            // Retaining every seeded folder makes its messages eligible once a folder or the
            // mailbox is enabled.
            foreach (var folder in rig.Folders) await rig.Manager.RetainFolderAsync(rig.Box, folder, true);
            return rig;
        }

        /// <summary>Waits for the service's published state of the mailbox to match.</summary>
        internal Task<MailboxDatabaseState> UntilAsync(Func<MailboxDatabaseState, bool> done) =>
            EventuallyAsync(() => Task.FromResult(Archive.CachedState(Box.Id) is var state && done(state) ? state : null),
                "database archive state");

        /// <summary>What the service reports processed for the mailbox's binding.</summary>
        internal async Task<ArchiveProcessingPage> ProcessingAsync()
        {
            // Needs a stored selection, so this only works after the mailbox or a folder has been
            // enabled.
            var binding = (await Manager.DatabaseSelectionAsync(Box, None))!.Binding;
            return await Reader.ProcessingAsync(new(Subject, binding.AccountId),
                new(binding.BindingId, binding.Generation, binding.SourceNamespace), null, 100);
        }

        public async ValueTask DisposeAsync()
        {
            // The archive service is disposed before the engine and sessions it was built on. The
            // folder holding the token files is deleted last.
            await Archive.DisposeAsync();
            Reader.Dispose();
            Raw.Dispose();
            await _engine.DisposeAsync();
            await Capture.DisposeAsync();
            await _account.DisposeAsync();
            _temp.Dispose();
        }
    }
}
