/*
 * Opens a responder workspace file in a temporary folder and drives it end to end. InitializeAsync
 * builds a signed-in account, a responder permission session authorized for that account's
 * subject, an AI service over both, and an archive protection key bound to the same subject.
 * DisposeAsync tears these down. Each test opens the workspace through OpenAsync and seeds it
 * through SetUpAsync with a knowledge profile, a drafting responder and one active conversation.
 * The test then exercises generation, review, processing, expiry, linked task status, or a copy of
 * the state opened as another device. Both the workspace and the status poller read the clock
 * through Now, so changing _shift moves time for them.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using SelveNex.Accounts;
using SelveNex.Archives;
using SelveNex.Providers;
using SelveNex.Responders;
using SelveNex.Tests.Accounts;

namespace SelveNex.Tests.Responders;

/// <summary>
/// The responder workspace as MailResponderCoordinator.OpenAsync opens it (state under the
/// archive, its protection, HttpResponderAiService on the signed-in account), against the
/// sign-in, responder generation and task-status stand-ins. Nothing here sends mail: that needs the
/// mailbox manager.
/// </summary>
public sealed class ResponderWorkspaceTests : IAsyncLifetime
{
    /// <summary>
    /// The same address is the sender of every incoming message and the activation's customer, so
    /// the conversation and its messages match.
    /// </summary>
    private const string Customer = "kim@example.org";
    private readonly TempFolder _temp = new();
    private SharedMailAccountSession _account = null!;
    private SharedMailResponderSession _permission = null!;
    private HttpResponderAiService _ai = null!;
    private PortableArchiveProtection _protection = null!;
    /// <summary>
    /// Added to the real UTC time in Now. Eight days pushes a conversation past expiry, and one
    /// minute gives the second status poll a later time.
    /// </summary>
    private TimeSpan _shift;
    private string State => _temp["responders/workspace.dat"];
    private string Subject => _account.Profile!.Subject;

    /// <summary>
    /// The order matters: the account must be signed in before the permission session wraps it, and
    /// authorization needs that account's Subject. The AI service needs both sessions, and the
    /// protection key is a fresh random 32 bytes tied to the same subject.
    /// </summary>
    public async Task InitializeAsync()
    {
        (_account, var email, var password) = await MailAccountSessionTests.SignedInAsync(_temp);
        _permission = new SharedMailResponderSession(_account, new MailOAuthTransport(responderChoice: true),
            new ProtectedMailRefreshTokenStore(_temp["responders-refresh-v1.protected"], responderChoice: true));
        await _permission.AuthorizeAsync(email, password, Subject, default);
        _ai = new HttpResponderAiService(_account, _permission);
        _protection = new PortableArchiveProtection(Guid.NewGuid(), Subject, RandomNumberGenerator.GetBytes(32));
    }

    public async Task DisposeAsync()
    {
        // Services go first and the temporary folder goes last, so its files are deleted only
        // after everything built over them is disposed.
        _ai.Dispose();
        _protection.Dispose();
        await _permission.DisposeAsync();
        await _account.DisposeAsync();
        _temp.Dispose();
    }

    /// <summary>
    /// The workspace gets this as a delegate, so it reads the shifted time on every call rather
    /// than a value fixed at open.
    /// </summary>
    private DateTimeOffset Now() => DateTimeOffset.UtcNow + _shift;

    // MailResponderCoordinator.OpenAsync opens the workspace with the default device identity,
    // which needs WindowsIdentity: the tests open it as the coordinator does, naming the device.
    // Delivery through the manager (ProviderResponderDelivery) is tested in OutboxTests.
    private Task<ResponderWorkspace> OpenAsync(string device = "this-pc", string? path = null) =>
        ResponderWorkspace.OpenAsync(path ?? State, _ai, null!, _protection, Now, deviceIdentity: device);

    private static ResponderMessage Incoming(string id, string body, DateTimeOffset at) =>
        new(id, $"Kim Lee <{Customer}>", "Opening hours", body, at, MessageId: $"<{id}@example.org>");

    /// <summary>A knowledge profile with facts and a Word document, a drafting responder and an active conversation.</summary>
    private async Task<(KnowledgeProfile Profile, ResponderConversation Conversation)> SetUpAsync(ResponderWorkspace workspace)
    {
        // Two paragraphs, whose extracted text is expected joined by a single newline.
        var document = _temp["hours.docx"];
        using (var word = WordprocessingDocument.Create(document, DocumentFormat.OpenXml.WordprocessingDocumentType.Document))
            word.AddMainDocumentPart().Document = new Document(new Body(
                new Paragraph(new Run(new Text("The shop opens at nine on weekdays."))),
                new Paragraph(new Run(new Text("Parking is free behind the building.")))));
        // Each call returns the stored profile, and the local variable is replaced each time.
        // AddDocumentAsync's result carries the attached document.
        var profile = await workspace.SaveProfileAsync(new KnowledgeProfile(Guid.NewGuid(), 0, "Shop", "Refunds take five days.", []));
        profile = await workspace.AddDocumentAsync(profile.Id, document);
        // DelaySeconds 0 lets ProcessDueAsync draft for a new message right away.
        var responder = await workspace.SaveResponderAsync(new ResponderDefinition(
            Guid.NewGuid(), 0, "Front desk", profile.Id, "Kind regards, the shop", ResponderMode.PrepareDrafts, DelaySeconds: 0));
        // The conversation starts with one message received five minutes before Now. Content
        // processing is authorized and owned by the signed-in subject, which generation and
        // renewal check.
        var conversation = await workspace.ActivateAsync(new ResponderActivation(Guid.NewGuid(), Guid.NewGuid(), "<m1@example.org>",
            "Opening hours", Customer, responder.Id, ResponderMode.PrepareDrafts,
            [Incoming("m1", "When does the shop open on weekdays?", Now().AddMinutes(-5))], MessageProcessingAuthorized: true,
            MessageProcessingOwner: Subject));
        return (profile, conversation);
    }

    [Fact]
    public async Task TheCoordinatorOpensNoWorkspaceWithoutAnOpenLocalArchive()
    {
        // The archive is never created or unlocked, and its key access would return null, so the
        // coordinator must refuse with "archive_required" before opening any workspace.
        await using var archive = new PortableArchiveService(new ArchiveKeyRecoveryTransport(), _ => Task.FromResult<ArchiveKeyAccess>(null!), _temp["device"]);
        await using var factory = new PortableMailboxManagerFactory(archive, getMailAtStartup: () => false);
        await using var coordinator = new MailResponderCoordinator(factory, archive, new HttpResponderAiService(_account, _permission));
        Assert.Equal("archive_required", (await Assert.ThrowsAsync<ResponderException>(() => coordinator.OpenAsync(default))).Code);
    }

    [Fact]
    public async Task AReplyIsGeneratedFromTheKnowledgeEditedAndApproved()
    {
        await using var workspace = await OpenAsync();
        var (profile, conversation) = await SetUpAsync(workspace);
        var document = Assert.Single(profile.Documents);
        Assert.Equal("The shop opens at nine on weekdays.\nParking is free behind the building.", document.Text);
        // The document's hash is the lowercase hex SHA-256 of the file's bytes, the same value
        // later cited in draft sources as "document:" plus the hash.
        Assert.Equal(Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(_temp["hours.docx"]))), document.Sha256);
        Assert.Equal(Subject, (await workspace.CapabilityAsync()).VerifiedOwnerSubject);
        var answer = await workspace.TestQuestionAsync(profile.Id, "How many days do refunds take?", authorizeContentProcessing: true);
        // Refund times exist only in the profile's facts text, so the answer cites
        // "business-facts" and not the document.
        Assert.Equal(["business-facts"], answer.Sources);

        var job = (await workspace.GenerateAsync(conversation.Id))!;
        Assert.Equal(ResponderJobState.AwaitingReview, job.State);
        Assert.Contains("The shop opens at nine on weekdays.", job.Draft);
        Assert.Equal(["document:" + document.Sha256, "message:m1"], job.Sources!);
        await workspace.EditDraftAsync(job.Id, "Hello Kim, we open at nine.");
        await workspace.ApproveAsync(job.Id);
        var approved = (await workspace.SnapshotAsync()).Jobs.Single(j => j.Id == job.Id);
        // Editing and then approving must keep the edited text, mark the job Ready and flag it as
        // manually approved.
        Assert.Equal((ResponderJobState.Ready, true, "Hello Kim, we open at nine."), (approved.State, approved.ManuallyApproved, approved.Draft));

        // Slides keep the space that stands in a run of its own.
        var slides = _temp["deck.pptx"];
        File.WriteAllBytes(slides, LocalStore.LocalSearchTests.Document(".pptx", "Parking is free"));
        Assert.Equal("Parking is free", (await workspace.AddDocumentAsync(profile.Id, slides)).Documents.Single(d => d.Name == "deck.pptx").Text);
    }

    [Fact]
    public async Task ProcessDuePreparesNewMessagesAndAManualReplyPauses()
    {
        await using var workspace = await OpenAsync();
        var (_, conversation) = await SetUpAsync(workspace);
        await workspace.ProcessDueAsync();
        var job = Assert.Single((await workspace.SnapshotAsync()).Jobs);
        Assert.Equal(ResponderJobState.AwaitingReview, job.State);
        // A second pass over the same message must not prepare another job.
        await workspace.ProcessDueAsync();
        Assert.Single((await workspace.SnapshotAsync()).Jobs);

        // The owner answers by hand: automation stops and the pending draft is withdrawn.
        await workspace.ObserveIncomingAsync(conversation.MailboxId, conversation.ConnectionId, new ResponderMessage(
            "sent-1", "shop@example.org", "Re: Opening hours", "We open at nine.", Now(), IsOutgoing: true,
            MessageId: "<sent-1@example.org>", InReplyTo: "<m1@example.org>"));
        var snapshot = await workspace.SnapshotAsync();
        Assert.Equal(ResponderConversationState.Paused, Assert.Single(snapshot.Conversations).State);
        Assert.Equal(ResponderJobState.Cancelled, Assert.Single(snapshot.Jobs).State);
    }

    [Fact]
    public async Task AnExpiredConversationIsRenewedForANewPeriod()
    {
        await using var workspace = await OpenAsync();
        var (_, conversation) = await SetUpAsync(workspace);
        _shift = TimeSpan.FromDays(8);
        await Assert.ThrowsAsync<ResponderException>(() => workspace.GenerateAsync(conversation.Id));
        // Renewal is refused for a subject other than the signed-in one, and generation is refused
        // while the conversation is expired.
        await Assert.ThrowsAsync<ResponderException>(() => workspace.RenewConversationAsync(conversation.Id, true, "someone-else"));
        var renewed = await workspace.RenewConversationAsync(conversation.Id, authorizeContentProcessing: true, Subject);
        Assert.Equal((ResponderConversationState.Active, Subject), (renewed.State, renewed.MessageProcessingOwner));
        // Only the dates are compared, because the seven-day period is counted from the shifted
        // time of renewal.
        Assert.Equal(Now().AddDays(7).Date, renewed.ExpiresAt.Date);
        var job = (await workspace.GenerateAsync(conversation.Id))!;
        Assert.StartsWith("Review this first reply before sending", job.Explanation);
    }

    [Fact]
    public async Task LinkedTaskStatusIsReadWithItsEvents()
    {
        // The trailing slash makes "" and "{taskId}/events" resolve under tasks/.
        using var http = new HttpClient { BaseAddress = new Uri("https://localhost/api/task-status/v1/tasks/") };
        // Creating a task returns its task_id and a token. The same token authorizes posting
        // events and is later saved as the polling grant.
        var task = (await (await http.PostAsync("", null)).Content.ReadFromJsonAsync<Dictionary<string, string>>())!;
        var taskId = Guid.Parse(task["task_id"]);
        async Task PostAsync(object value)
        {
            using var post = new HttpRequestMessage(HttpMethod.Post, $"{taskId}/events") { Content = JsonContent.Create(value) };
            post.Headers.Authorization = new AuthenticationHeaderValue("Bearer", task["token"]);
            (await http.SendAsync(post)).EnsureSuccessStatusCode();
        }
        await PostAsync(new { kind = "work_item.status", status = "implemented", customer_summary = "Fix written.", work_item_id = "fix-1" });
        using var grants = new ProtectedStatusEndpointAccessStore(_temp["status-grants"]);
        var origin = new Uri("https://localhost/");
        // The grant is stored under the same origin that the work binding names, which lets the
        // poller find the token for this task.
        await grants.SaveAsync(origin, taskId, task["token"]);
        await using var workspace = await OpenAsync();
        var (_, conversation) = await SetUpAsync(workspace);
        await workspace.LinkWorkAsync(conversation.Id, new ResponderWorkBinding(taskId, origin.ToString()));
        var polling = new StatusEndpointCoordinator(grants, clock: Now);

        Assert.Equal("updated", Assert.Single(await polling.PollAsync(workspace, default)).Outcome);
        var fact = Assert.Single((await workspace.SnapshotAsync()).Conversations.Single().WorkStatus!);
        // With only a work-item event and no task result, the fact reads "investigating", and its
        // summary counts work items by status.
        Assert.Equal(("investigating", "No overall result has been reported. Work item counts: implemented 1"), (fact.Status, fact.Summary));

        await PostAsync(new { kind = "task.result", status = "verified", customer_summary = "The fix is live." });
        _shift = TimeSpan.FromMinutes(1);
        Assert.Equal("updated", Assert.Single(await polling.PollAsync(workspace, default)).Outcome);
        var linked = (await workspace.SnapshotAsync()).Conversations.Single();
        // The task result replaces the earlier fact, leaving one verified fact with the result's
        // summary.
        Assert.Equal(("verified", "The fix is live.", 1), (linked.WorkStatus![0].Status, linked.WorkStatus[0].Summary, linked.WorkBinding!.LastRevision));
        var job = (await workspace.GenerateAsync(conversation.Id))!;
        Assert.Contains("The linked work is verified: The fix is live.", job.Draft);
        Assert.Contains("status:" + taskId.ToString("D"), job.Sources!);
    }

    [Fact]
    public async Task StateCopiedToAnotherDeviceIsPaused()
    {
        // Declared outside the block because the first workspace is disposed before its file is
        // copied.
        Guid jobId;
        await using (var workspace = await OpenAsync())
        {
            var (_, conversation) = await SetUpAsync(workspace);
            jobId = (await workspace.GenerateAsync(conversation.Id))!.Id;
            await workspace.ApproveAsync(jobId);
        }
        var copy = _temp["copy/responders/workspace.dat"];
        Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
        // Copied only after the first workspace is disposed. The copy keeps the relative path
        // responders/workspace.dat under a different root.
        File.Copy(State, copy);
        // Reopening the original file as the same device must leave the conversation active.
        await using (var same = await OpenAsync())
            Assert.Equal(ResponderConversationState.Active, (await same.SnapshotAsync()).Conversations.Single().State);

        // The copied state opened under another device identity must pause the conversation and
        // cancel the approved job.
        await using var other = await OpenAsync("other-pc", copy);
        var snapshot = await other.SnapshotAsync();
        Assert.Equal(ResponderConversationState.Paused, snapshot.Conversations.Single().State);
        Assert.Equal(ResponderJobState.Cancelled, snapshot.Jobs.Single(j => j.Id == jobId).State);
    }
}
