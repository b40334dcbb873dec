/*
 * Integration tests that open a ProviderMailboxManager through WorkMailManagerFactory and drive it
 * against the local mail servers. Each test composes or receives mail through the manager, then
 * checks the result either through the manager or with a raw IMAP client on the recipient's
 * mailbox. InitializeAsync creates the factory and manager in a fresh temporary directory before
 * each test, and DisposeAsync tears both down afterwards. Because the outbox sends in the
 * background, SettledAsync and ArrivedAsync poll until a draft leaves Queued/Sending or a subject
 * shows up in a server folder.
 */
using Ixberex.Editor.Email.Composer;
using MailKit;
using MailKit.Search;
using MimeKit;
using SelveNex.Composition;
using SelveNex.Preview;
using SelveNex.Providers;
using SelveNex.Responders;
using static SelveNex.Tests.Providers.MailServers;

namespace SelveNex.Tests.Outbox;

/// <summary>
/// Drafts, the outbox and responder delivery through the manager as WorkMailManagerFactory opens
/// it, against the local dovecot and postfix (users out1..out4, password outN-pass).
/// </summary>
public sealed class OutboxTests : IAsyncLifetime
{
    /// <summary>
    /// Shorthand for CancellationToken.None, so calls can pass None as their token.
    /// </summary>
    private static readonly CancellationToken None = CancellationToken.None;
    /// <summary>
    /// Each test instance gets its own temporary directory. The factory keeps its data there, and
    /// the responder test stores responders.dat there too, so DisposeAsync's recursive delete
    /// clears all of it.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("selvenex-outbox-").FullName;
    private WorkMailManagerFactory _factory = null!;
    private ProviderMailboxManager _manager = null!;

    public async Task InitializeAsync()
    {
        // The factory must exist before the manager is opened, because every helper and test
        // reaches the server through _manager.
        _factory = new WorkMailManagerFactory(_root);
        _manager = await _factory.OpenAsync(None);
    }

    public async Task DisposeAsync()
    {
        // The factory is disposed before the recursive delete of _root, the directory it was
        // given.
        await _factory.DisposeAsync();
        Directory.Delete(_root, true);
    }

    /// <summary>
    /// The password is always user + "-pass". Region defaults to us-west-2, but a custom
    /// connection's Selector() string can be passed in its place, as the refused-send test does.
    /// </summary>
    private Task<ProviderMailbox> ConnectAsync(string user, string region = "us-west-2") =>
        _manager.ConnectAsync(user, Address(user), region, Secret(user + "-pass"), null, None);

    /// <summary>A new message from the mailbox's composer, addressed to one user.</summary>
    private async Task<MailComposerSession> ComposeAsync(ProviderMailbox box, string to, string subject)
    {
        // Passing a null source header with MailMessageAction.Reply yields an empty draft, which
        // the lines below fill with one To recipient, a subject and a plain-text body.
        var composer = (await ProviderComposerDrafts.CreateAsync(_manager, box, null, MailMessageAction.Reply, None)).Create(default);
        var draft = composer.Session.Workspace;
        draft.AddRecipient(EmailRecipientToken.FromSuggestion(EmailRecipientField.To, new EmailRecipientSuggestion("r1", to, Address(to))));
        draft.SetSubject(subject);
        draft.SetPlainTextBody("Body of " + subject);
        return composer;
    }

    /// <summary>The draft once the outbox worker has moved it out of Queued and Sending.</summary>
    private async Task<MailDraftInfo> SettledAsync(ProviderMailbox box, string id)
    {
        // Up to 150 checks 100 ms apart, about 15 seconds, before giving up with the draft id as
        // the message.
        for (var attempt = 0; attempt < 150; attempt++)
        {
            var info = (await _manager.DraftCatalog.DraftInfoAsync(box, id, None))!;
            // Any state other than Queued or Sending counts as settled, so both Sent and
            // SendFailed drafts are returned.
            if (info.State is not ("Queued" or "Sending")) return info;
            await Task.Delay(100);
        }
        throw new TimeoutException(id);
    }

    /// <summary>Waits until a folder of the user's mailbox on dovecot holds the subject.</summary>
    private static async Task<MimeMessage> ArrivedAsync(string user, string folderName, string subject)
    {
        // The client connects as the recipient on the server, not through the manager, so arrival
        // is checked independently of the code under test.
        using var client = await RawAsync(user, user + "-pass");
        var folder = await client.GetFolderAsync(folderName);
        for (var attempt = 0; ; attempt++)
        {
            // The folder is reopened on every attempt and closed between attempts, so each search
            // sees mail delivered since the last one. Attempt 50 is the last, giving 51 searches
            // 200 ms apart.
            await folder.OpenAsync(FolderAccess.ReadOnly);
            var found = await folder.SearchAsync(SearchQuery.SubjectContains(subject));
            // When several messages match, the last uid in the search result is taken.
            if (found.Count > 0) return await folder.GetMessageAsync(found[^1]);
            await folder.CloseAsync();
            if (attempt == 50) throw new TimeoutException(subject);
            await Task.Delay(200);
        }
    }

    /// <summary>Appends a message to the user's INBOX and returns the manager's header for it.</summary>
    private async Task<ProviderHeader> ReceiveAsync(ProviderMailbox box, string user, MimeMessage message)
    {
        using (var client = await RawAsync(user, user + "-pass"))
            await client.Inbox.AppendAsync(message, MessageFlags.None);
        // A null cursor reads the first page of INBOX. Single needs exactly one header with the
        // subject, which is why callers make subjects unique.
        var page = await _manager.ReadPageAsync(box, "INBOX", null!, None);
        return page.Items.Single(h => h.Subject == message.Subject);
    }

    [Fact]
    public async Task AComposedDraftIsQueuedSentOverSmtpSavedInSentAndArrives()
    {
        var box = await ConnectAsync("out1");
        // The Guid keeps the subject unique, so server searches match only this test's message.
        var subject = "outbox " + Guid.NewGuid();
        await using var composer = await ComposeAsync(box, "out2", subject);
        // The draft's private note keeps its revision check, and is dropped once the draft is sent.
        await composer.Session.FlushAsync();
        // Saving against revision 0 produces revision 1. A second save that still claims revision
        // 0 is rejected with draft_notes_conflict.
        var note = await composer.ReferenceNotes.SaveAsync("call back", 0, None);
        Assert.Equal(("call back", 1L), (note.Text, note.Revision));
        Assert.Equal("draft_notes_conflict", (await Assert.ThrowsAsync<ProviderMailboxException>(
            () => composer.ReferenceNotes.SaveAsync("stale", 0, None))).Code);

        // Success here means the draft was accepted into the outbox. Delivery is only known once
        // SettledAsync sees the state change.
        var result = await composer.Session.SendAsync();
        Assert.True(result.Succeeded, result.Message);
        var id = composer.Session.Workspace.DraftId.Value;
        var sent = await SettledAsync(box, id);
        Assert.Equal(("Sent", "Sent"), (sent.State, sent.Notice));

        var arrived = await ArrivedAsync("out2", "INBOX", subject);
        Assert.Equal((Address("out1"), "Body of " + subject), (arrived.From.Mailboxes.Single().Address, arrived.TextBody.Trim()));
        // The copy saved in out1's Sent folder carries the same Message-Id as the delivered
        // message.
        Assert.Equal(arrived.MessageId, (await ArrivedAsync("out1", "Sent", subject)).MessageId);
        // After sending, the outgoing record can still be read by its draft id.
        Assert.Equal(subject, (await _manager.ReadOutgoingAsync(box, id, None)).Subject);
        Assert.Equal(0, (await composer.ReferenceNotes.ReadAsync(None)).Revision);
    }

    [Fact]
    public async Task ASendTheServerRefusesWaitsInTheOutboxWithItsReasonAndReturnsToDrafts()
    {
        // Outgoing mail without signing in: postfix refuses every recipient.
        var unsigned = new CustomMailConnection(CustomMailProtocol.Imap, "localhost", 993, MailTlsMode.SslOnConnect, Address("out2"),
            "localhost", 587, MailTlsMode.StartTls, "", SmtpAuthenticate: false);
        // The custom connection's selector takes the place of a region, so this mailbox submits
        // through port 587 without SMTP authentication.
        var box = await ConnectAsync("out2", unsigned.Selector());
        await using var composer = await ComposeAsync(box, "out1", "refused " + Guid.NewGuid());

        // The send call still succeeds. The refusal only shows up later, when the outbox worker
        // settles the draft as SendFailed.
        Assert.True((await composer.Session.SendAsync()).Succeeded);
        var id = composer.Session.Workspace.DraftId.Value;
        var failed = await SettledAsync(box, id);
        Assert.Equal(("SendFailed", "send_rejected"), (failed.State, failed.Notice));
        // A failed draft stays listed among the outgoing drafts; it is the only one here.
        Assert.Equal(failed.Id, Assert.Single(await _manager.OutgoingDraftsAsync(box, None)).Id);

        // Returning the draft changes its state to Draft but keeps the send_rejected notice, and
        // removes it from the outgoing list.
        var returned = await _manager.ReturnOutgoingToDraftAsync(box, id, None);
        Assert.Equal(("Draft", "send_rejected"), (returned.State, returned.Notice));
        Assert.Empty(await _manager.OutgoingDraftsAsync(box, None));
        // RestoreAsync reopens the same draft id in a new composer, whose subject matches the one
        // originally composed.
        await using var reopened = (await ProviderComposerDrafts.RestoreAsync(_manager, box, id, None)).Create(default);
        Assert.Equal(composer.Session.Workspace.CreateSnapshot().Subject, reopened.Session.Workspace.CreateSnapshot().Subject);
    }

    [Fact]
    public async Task ReplyAllAndForwardDraftsCarrySubjectRecipientsThreadingAndAttachments()
    {
        var box = await ConnectAsync("out3");
        var original = Message("out4", "out3", "Plan " + Guid.NewGuid());
        // A Cc and an existing References entry give the reply-all draft something to carry over.
        original.Cc.Add(MailboxAddress.Parse(Address("out1")));
        original.References.Add("root@selvenex.test");
        // Plain text: HtmlMailDocument, which the manager runs on an HTML original, needs WPF.
        original.Body = new Multipart("mixed")
        {
            new TextPart("plain") { Text = "The plan & the dates" },
            new MimePart("text", "csv") { FileName = "plan.csv", Content = new MimeContent(new MemoryStream("a,b"u8.ToArray())) }
        };
        // The original is appended to out3's INBOX, so out3 appears as the recipient the reply-all
        // leaves out.
        var header = await ReceiveAsync(box, "out3", original);

        await using var reply = (await ProviderComposerDrafts.CreateAsync(_manager, box, header, MailMessageAction.ReplyAll, None)).Create(default);
        await reply.Session.FlushAsync();
        var saved = await ProviderComposerDrafts.ReadSnapshotAsync(_manager, box, reply.Session.Workspace.DraftId.Value, None);
        Assert.Equal("Re: " + original.Subject, saved.Subject);
        // The original sender goes to To and its Cc stays in Cc. out3, the mailbox replying, is
        // not among the recipients.
        Assert.Equal([(EmailRecipientField.To, Address("out4")), (EmailRecipientField.Cc, Address("out1"))],
            saved.Recipients.Select(r => (r.Field, r.Canonical)));
        Assert.Equal(original.MessageId, saved.InReplyTo);
        // References is the original's References followed by the original's Message-Id.
        Assert.Equal("root@selvenex.test " + original.MessageId, string.Join(" ", saved.References));
        // The plain-text original is quoted inside a pre element within a blockquote, with HTML
        // escaping, so & becomes &amp;.
        Assert.Contains("<blockquote><pre style=\"white-space:pre-wrap\">From: ", saved.Html);
        Assert.Contains("The plan &amp; the dates</pre>", saved.Html);
        // The reply drops the csv attachment, while the forward below keeps it at its 3-byte
        // length ("a,b").
        Assert.Empty(saved.Files);

        await using var forward = (await ProviderComposerDrafts.CreateAsync(_manager, box, header, MailMessageAction.Forward, None)).Create(default);
        var snapshot = forward.Session.Workspace.CreateSnapshot();
        // A forward starts with no recipients.
        Assert.Equal(("Fwd: " + original.Subject, 0), (snapshot.Subject, snapshot.Recipients.Count));
        Assert.Equal(("plan.csv", 3L), (Assert.Single(snapshot.Attachments).FileName, snapshot.Attachments[0].Length));
    }

    [Fact]
    public async Task AnApprovedResponderReplyIsSentThroughTheManagerAndArrives()
    {
        var box = await ConnectAsync("out4");
        var question = Message("out3", "out4", "Hours " + Guid.NewGuid());
        var header = await ReceiveAsync(box, "out4", question);
        // Captures the received header as an activation for a saved-response responder.
        var capture = await _manager.CaptureResponderAsync(box, header, ResponderMode.SavedResponse, None);

        // Delivery goes through ProviderResponderDelivery built on this test's factory, so the
        // reply is sent by the same manager setup.
        await using var workspace = await ResponderWorkspace.OpenAsync(Path.Combine(_root, "responders.dat"), null!,
            new ProviderResponderDelivery(_factory), deviceIdentity: "this-pc");
        var responder = await workspace.SaveResponderAsync(new ResponderDefinition(Guid.NewGuid(), 0, "Desk", Guid.Empty, "",
            ResponderMode.SavedResponse, "We open at nine.", DelaySeconds: 0));
        // The captured activation is copied with its ResponderId replaced by the id of the
        // responder just saved.
        var conversation = await workspace.ActivateAsync(capture.Activation with { ResponderId = responder.Id });
        // The job is generated, approved and then sent, in that order, before its state is
        // checked.
        var job = await workspace.GenerateAsync(conversation.Id);
        await workspace.ApproveAsync(job.Id);
        await workspace.SendAsync(job.Id);

        var sent = (await workspace.SnapshotAsync()).Jobs.Single(j => j.Id == job.Id);
        Assert.Equal(ResponderJobState.Sent, sent.State);
        // The reply arrives in out3's INBOX with "Re: " before the question's subject, threaded to
        // the question through In-Reply-To.
        var arrived = await ArrivedAsync("out3", "INBOX", "Re: " + question.Subject);
        Assert.Equal((question.MessageId, "We open at nine."), (arrived.InReplyTo, arrived.TextBody.Trim()));
    }

    [Fact]
    public async Task AMailboxDraftIsOfferedNoDocumentOutputAndThePreviewEachOne()
    {
        var box = await ConnectAsync("out1");
        await using var composer = await ComposeAsync(box, "out2", "outputs " + Guid.NewGuid());
        await using var preview = new PreviewComposerSessionFactory().Create(default);
        // The mailbox composer's capabilities offer only "none", while a preview session offers
        // all six document outputs.
        Assert.Equal(["none"], ComposerPreviewController.DocumentOutputOptions(composer.Session.Host.Capabilities).Select(o => o.Id));
        Assert.Equal(["none", "pdf", "word", "markdown", "html", "text"],
            ComposerPreviewController.DocumentOutputOptions(preview.Session.Host.Capabilities).Select(o => o.Id));
    }
}
