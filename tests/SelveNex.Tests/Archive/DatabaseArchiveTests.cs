using System.Net.Http.Headers;
using System.Text;
using SelveNex.Accounts;
using SelveNex.ArchiveRead;
using SelveNex.ArchiveUpload;
using SelveNex.LocalStore;
using SelveNex.Providers;
using SelveNex.Tests.Accounts;
using SelveNex.Tests.LocalStore;

namespace SelveNex.Tests.Archive;

/// <summary>
/// The database archive against its stand-in at DatabaseArchiveFeature.Origin, with the capture
/// permission signed in against the sign-in stand-in and the clients built as
/// MailCompositionRoot.CreateReal builds them. Each test does by hand the steps that
/// MailboxDatabaseArchiveService takes for one mailbox (enrol, consent, queue, upload pass), for
/// what DatabaseArchiveServiceTests cannot reach: a held upload, a restart mid-upload, the status line.
/// </summary>
public sealed class DatabaseArchiveTests
{
    [Fact]
    public async Task FailedUploadIsHeldUntilRetriedAndThenRetained()
    {
        await using var rig = await Rig.StartAsync(paid: true);
        var target = await rig.EnableAsync();
        await rig.ImportAsync(1, "Held", "body");
        await rig.QueueAsync(target);

        // Without the capture permission the upload cannot be authorized: it is held, not retried.
        await rig.Capture.ClearAsync(default);
        var processor = rig.Processor();
        Assert.Equal(ArchiveUploadOutcome.Failed, await processor.ProcessOneAsync(rig.Account, target));
        Assert.Equal("unauthorized", processor.LastErrorCode);
        var held = Assert.Single((await rig.Local.Store.ReadUploadStatusAsync(rig.Account, target, DateTimeOffset.UtcNow)).Items);
        Assert.Equal("blocked", held.State);
        await rig.AuthorizeAsync();
        Assert.Equal(ArchiveUploadOutcome.NoWork, await processor.ProcessOneAsync(rig.Account, target));

        // Retry, as MailboxDatabaseArchiveService.RetryAsync does it: blocked rows back in the queue.
        await rig.Local.Store.ResumeBlockedAsync(rig.Account, target, held.UploadId, DateTimeOffset.UtcNow);
        Assert.Equal(ArchiveUploadOutcome.OriginalRetained, await processor.ProcessOneAsync(rig.Account, target));
        Assert.Equal("completed", Assert.Single((await rig.ProcessingAsync(target)).Items).ProjectionState);
    }

    [Fact]
    public async Task UploadInterruptedByARestartResumesAfterTheLastChunkTheServiceHas()
    {
        await using var rig = await Rig.StartAsync(paid: true);
        var target = await rig.EnableAsync();
        await rig.ImportAsync(1, "Interrupted", new string('y', 700_000));
        await rig.QueueAsync(target);

        // The first run leases the upload, sends its manifest and first chunk, then the program stops.
        var lease = Assert.Single(await rig.Local.Store.LeasePendingAsync(rig.Account, target, DateTimeOffset.UtcNow, TimeSpan.FromMinutes(2), 1));
        var mime = await rig.Local.Store.ReadUploadMimeAsync(rig.Account, target, lease.Payload.UploadId, lease.LeaseToken, DateTimeOffset.UtcNow);
        await rig.Transport.BeginAsync(lease.Payload, default);
        var first = await rig.Transport.PutChunkAsync(lease.Payload, 0, mime.AsMemory(0, ArchiveIngestionWire.ChunkBytes), default);
        Assert.Equal(ArchiveIngestionWire.ChunkBytes, first.ReceivedBytes);
        await rig.Local.Store.DisposeAsync();

        // After the restart the lease has run out; the service only takes the next offset, so
        // resending the first chunk would be refused.
        rig.Local.Store = await SqliteLocalMailStore.OpenAsync(rig.Local.Path, rig.Local.Protection);
        var later = DateTimeOffset.UtcNow.AddMinutes(3);
        var processor = rig.Processor(() => later);
        Assert.Equal(ArchiveUploadOutcome.OriginalRetained, await processor.ProcessOneAsync(rig.Account, target));
        var item = Assert.Single((await rig.ProcessingAsync(target)).Items);
        Assert.Equal((mime.LongLength, "original_retained"), (item.ReceivedBytes, item.RetentionState));
    }

    [Fact]
    public async Task StatusLineTellsLocalAndServerStateOfEachUpload()
    {
        await using var rig = await Rig.StartAsync(paid: true);
        var target = await rig.EnableAsync();
        var connection = new ArchiveConnection(rig.Binding.BindingId, rig.Binding.Generation, rig.Binding.SourceNamespace);
        IMailArchiveStatusSource status = new MailArchiveStatusSource(rig.Local.Store, rig.Account, target, connection, rig.Reader);
        Assert.Contains("No upload intents", await status.ReadAsync(default));

        await rig.ImportAsync(1, "Status", "body");
        await rig.QueueAsync(target);
        var queued = await status.ReadAsync(default);
        Assert.Contains("Local: queued", queued);
        Assert.Contains("Server: not found in this connection", queued);

        await rig.Processor().ProcessOneAsync(rig.Account, target);
        var saved = await status.ReadAsync(default);
        Assert.Contains("Local: original retained", saved);
        Assert.Contains("Server: original retained · Processing: completed", saved);
    }

    /// <summary>The test's own call to the stand-in's control endpoint: this account has the plan.</summary>
    internal static async Task SubscribeAsync(SharedMailCaptureSession capture, string subject)
    {
        using var http = new HttpClient();
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(DatabaseArchiveFeature.Origin, "_test/archive/subscription"));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", (await capture.GetAccessAsync(subject, default))!.Token);
        (await http.SendAsync(request)).EnsureSuccessStatusCode();
    }

    /// <summary>
    /// A signed-in account with its capture permission, the capture, ingestion and read clients,
    /// and a local store holding one WorkMail mailbox's retained mail.
    /// </summary>
    private sealed class Rig : IAsyncDisposable
    {
        private readonly TempFolder _temp = new();
        private SharedMailAccountSession _session = null!;
        private string _email = null!;
        private System.Security.SecureString _password = null!;
        internal SharedMailCaptureSession Capture = null!;
        internal HttpArchiveCaptureApi Api = null!;
        internal HttpBoundArchiveCaptureTransport Transport = null!;
        internal HttpMailArchiveReader Reader = null!;
        internal TempStore Local = null!;
        internal ArchiveCaptureBinding Binding = null!;
        internal string Subject => _session.Profile!.Subject;
        internal Guid Account => Local.Box.Id;
        private readonly IReadOnlyList<ProviderFolder> _folders = [new("INBOX", null, true, null, null)];

        internal static async Task<Rig> StartAsync(bool paid)
        {
            var rig = new Rig();
            (rig._session, rig._email, rig._password) = await MailAccountSessionTests.SignedInAsync(rig._temp);
            rig.Capture = new SharedMailCaptureSession(rig._session, new MailOAuthTransport(captureChoice: true),
                new ProtectedMailRefreshTokenStore(rig._temp["capture-refresh-v1.protected"], captureChoice: true));
            await rig.AuthorizeAsync();
            rig.Api = new HttpArchiveCaptureApi(DatabaseArchiveFeature.Origin, rig.Capture);
            rig.Transport = new HttpBoundArchiveCaptureTransport(DatabaseArchiveFeature.Origin, rig.Api);
            rig.Reader = new HttpMailArchiveReader(DatabaseArchiveFeature.Origin,
                new RenewingSessionArchiveReadAuthorizationProvider(rig._session, DatabaseArchiveFeature.Origin));
            rig.Local = await TempStore.OpenAsync();
            if (paid) await SubscribeAsync(rig.Capture, rig.Subject);
            return rig;
        }

        internal Task AuthorizeAsync() => Capture.AuthorizeAsync(_email, _password, Subject, default);

        /// <summary>Enrols the mailbox and turns its consent on, as SetEnabledAsync does for a new mailbox.</summary>
        internal async Task<ArchiveUploadTarget> EnableAsync()
        {
            Assert.True((await Api.BindingsAsync(Subject, default)).DatabaseStorageAvailable);
            Binding = await Api.EnrollAsync(Subject, ArchiveMailboxRegistration.From(Local.Box), default);
            var consent = await Api.ConsentAsync(Subject, Binding, default);
            Assert.True(consent.DatabaseStorageAvailable && consent.Eligible);
            var accepted = await Api.SetConsentAsync(Subject, Binding, consent.Version, true, default);
            return new ArchiveUploadTarget(Subject, Binding.AccountId,
                new ArchiveCaptureConnection(Binding.BindingId, Binding.Generation, accepted.Version));
        }

        /// <summary>A message fetched from the mailbox's INBOX, kept with its original.</summary>
        internal async Task<StoredMailMessage> ImportAsync(uint uid, string subject, string body)
        {
            var source = WorkMailEndpoint.SourceId("INBOX", 7, uid);
            var mime = Encoding.UTF8.GetBytes($"From: ada@example.com\r\nTo: me@example.com\r\nSubject: {subject}\r\n" +
                $"Message-ID: <{uid}@example.com>\r\n\r\n{body}\r\n");
            return await Local.Store.ImportAsync(new LocalMailImport(Account, WorkMailEndpoint.SourceNamespace(Local.Box), source,
                new MailTextContent("Ada", "ada@example.com", subject, body[..Math.Min(body.Length, 80)], body), null, mime));
        }

        /// <summary>Queues the retained originals, as one discovery step of the upload pass does.</summary>
        internal async Task<int> QueueAsync(ArchiveUploadTarget target)
        {
            var page = await Local.Store.ReadArchiveCaptureCandidatesAsync(Account, target, null, 32, default,
                evidenceIsCurrent: ImapCaptureIdentity.CreateEvidenceValidator(_folders));
            var queued = page.Messages.Select(message =>
            {
                var mapped = ClientRetainedCaptureIdentity.FromRetained(Local.Box, message, _folders, DateTimeOffset.UtcNow)!.Value;
                return new LocalArchiveQueueExisting(Account, message.Id, message.ContentRevision, target,
                    Binding.SourceNamespace, mapped.SourceId, mapped.Evidence);
            }).ToArray();
            return (await Local.Store.QueueEligibleExistingBatchAsync(queued, default)).Count(r => !r.AlreadyQueued);
        }

        internal ArchiveUploadProcessor Processor(Func<DateTimeOffset>? clock = null) =>
            new(Local.Store, new PacedArchiveIngestionTransport(Transport), clock);

        internal ArchiveReadTarget ReadTarget(ArchiveUploadTarget target) => new(Subject, target.RemoteAccountId);

        internal Task<ArchiveProcessingPage> ProcessingAsync(ArchiveUploadTarget target) =>
            Reader.ProcessingAsync(ReadTarget(target), new(Binding.BindingId, Binding.Generation, Binding.SourceNamespace), null, 100);

        public async ValueTask DisposeAsync()
        {
            Reader?.Dispose();
            Transport?.Dispose();
            Api?.Dispose();
            if (Capture is not null) await Capture.DisposeAsync();
            if (Local is not null) await Local.DisposeAsync();
            await _session.DisposeAsync();
            _temp.Dispose();
        }
    }
}
