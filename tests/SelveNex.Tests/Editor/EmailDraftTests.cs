using Ixberex.Editor.Email.Composer;

namespace SelveNex.Tests.Editor;

public sealed class EmailDraftTests
{
    private static EmailDraftWorkspace Deliverable() => new(new EmailDraftSeed(
        senderIdentityId: "identity.main",
        recipients: [EmailRecipientToken.CreateRaw(EmailRecipientField.To, "bo@example.com")],
        subject: "Plan",
        plainTextBody: "Hello"));

    [Fact]
    public void Editing_a_draft_undoes_redoes_and_changes_the_fingerprint()
    {
        var workspace = new EmailDraftWorkspace();
        var blank = workspace.CreateSnapshot().Fingerprint;

        workspace.SetSubject("Q");
        workspace.SetSubject("Quarterly plan");
        workspace.AddRecipient(EmailRecipientToken.CreateRaw(EmailRecipientField.To, "bo@example.com"));
        workspace.SetPlainTextBody("Numbers attached.");
        workspace.AddAttachments([new EmailDraftAttachment("attachment.plan", "host.plan", "plan.pdf", "application/pdf", 1024)]);
        var edited = workspace.CreateSnapshot();

        // Typing the subject twice in a row is one undo step.
        Assert.Equal(4, workspace.UndoDepth);
        Assert.NotEqual(blank, edited.Fingerprint);
        Assert.Equal(EmailDraftPersistenceState.NeverSaved, workspace.PersistenceState);

        Assert.True(workspace.Undo());
        Assert.Empty(workspace.CreateSnapshot().Attachments);
        Assert.Equal("Numbers attached.", workspace.CreateSnapshot().PlainTextBody);
        while (workspace.Undo()) { }
        Assert.Equal(blank, workspace.CreateSnapshot().Fingerprint);
        Assert.Equal("", workspace.CreateSnapshot().Subject);

        while (workspace.Redo()) { }
        Assert.Equal(edited.Fingerprint, workspace.CreateSnapshot().Fingerprint);

        // A new edit after an undo drops what could have been redone.
        workspace.Undo();
        Assert.True(workspace.RemoveRecipient(edited.Recipients[0].TokenId));
        Assert.False(workspace.CanRedo);
        Assert.Empty(workspace.CreateSnapshot().Recipients);
    }

    [Fact]
    public async Task Save_send_schedule_and_discard_apply_the_host_receipts()
    {
        var host = new TestComposerHost();
        var workspace = Deliverable();
        await using var session = new EmailComposerSession(workspace, host);

        await session.FlushAsync();
        Assert.IsType<EmailDraftSaveRequest>(Assert.Single(host.Requests));
        Assert.Equal(EmailDraftPersistenceState.Saved, workspace.PersistenceState);
        Assert.Equal("revision.1", workspace.AcknowledgedHostRevision?.Value);
        Assert.False(workspace.HasUnacknowledgedChanges);

        // A refused save keeps the changes unacknowledged, and a send that can't save first stops.
        host.SaveCompletion = EmailComposerOperationCompletion.Failed;
        workspace.SetSubject("Plan v2");
        await session.FlushAsync();
        Assert.Equal(EmailDraftPersistenceState.SaveFailed, workspace.PersistenceState);
        Assert.True(workspace.HasUnacknowledgedChanges);
        var unsaved = await session.SendAsync();
        Assert.Equal(EmailComposerActionStatus.Failed, unsaved.Status);
        Assert.DoesNotContain(host.Requests, request => request is EmailDraftSendRequest);

        // A rejected send, and a host that fails outright, leave the draft editable as it was.
        host.SaveCompletion = EmailComposerOperationCompletion.Completed;
        host.TerminalCompletion = EmailComposerOperationCompletion.Rejected;
        var rejected = await session.SendAsync();
        Assert.Equal(EmailComposerActionStatus.Failed, rejected.Status);
        Assert.Equal("The test host refused it.", rejected.Message);
        Assert.Equal(EmailDraftTerminalState.Active, workspace.TerminalState);
        Assert.Equal("Plan v2", workspace.CreateSnapshot().Subject);
        Assert.True(workspace.CanUndo);
        host.TerminalCompletion = EmailComposerOperationCompletion.Completed;
        host.ThrowOnSend = true;
        Assert.Equal(EmailComposerActionStatus.Failed, (await session.SendAsync()).Status);
        Assert.Equal(EmailDraftTerminalState.Active, workspace.TerminalState);
        host.ThrowOnSend = false;

        var sendAt = DateTimeOffset.UtcNow.AddDays(1);
        var scheduled = await session.ScheduleAsync(sendAt);
        Assert.True(scheduled.Succeeded);
        Assert.Equal(EmailDraftTerminalState.Scheduled, workspace.TerminalState);
        var schedule = host.Requests.OfType<EmailDraftScheduleRequest>().Single();
        Assert.Equal(sendAt, schedule.SendAt);
        // The host holds exactly the revision it was asked to schedule.
        Assert.Equal(schedule.Snapshot.Fingerprint, host.Requests.OfType<EmailDraftSaveRequest>().Last().Snapshot.Fingerprint);
        Assert.Throws<InvalidOperationException>(() => workspace.SetSubject("Too late"));

        var other = Deliverable();
        await using var otherSession = new EmailComposerSession(other, host);
        Assert.True((await otherSession.DiscardAsync()).Succeeded);
        Assert.Equal(EmailDraftTerminalState.Discarded, other.TerminalState);
    }

    [Fact]
    public async Task Delivery_validation_refuses_incomplete_drafts_and_unsafe_content()
    {
        var workspace = new EmailDraftWorkspace(new EmailDraftSeed(
            recipients: [EmailRecipientToken.CreateRaw(EmailRecipientField.To, "Elena <elena@")]));
        Assert.Equal(["SenderIdentityRequired", "IncompleteRecipient"], workspace.ValidateForDelivery().Issues.Select(issue => issue.Code));
        Assert.Equal("Choose a sending identity before delivery.",
            Assert.Throws<InvalidOperationException>(() => workspace.CreateSendRequest()).Message);
        var host = new TestComposerHost();
        var result = await new EmailComposerSession(workspace, host).SendAsync();
        Assert.Equal(EmailComposerActionStatus.ValidationFailed, result.Status);
        Assert.Equal(2, result.ValidationIssues.Count);
        Assert.Empty(host.Requests);
        var noRecipient = new EmailDraftWorkspace(new EmailDraftSeed(senderIdentityId: "identity.main"));
        Assert.Equal("RecipientRequired", Assert.Single(noRecipient.ValidateForDelivery().Issues).Code);

        Assert.StartsWith("The address must be one complete mailbox address without a display name.",
            Assert.Throws<ArgumentException>(() => EmailComposerGuard.MailboxAddress("Bo <bo@example.com>", "address")).Message);
        Assert.StartsWith("Header-like values cannot contain control",
            Assert.Throws<ArgumentException>(() => workspace.SetSubject("Plan\r\nBcc: eve@example.com")).Message);
        Assert.Contains("The value exceeds",
            Assert.Throws<ArgumentOutOfRangeException>(() => workspace.SetSubject(new string('s', 65537))).Message);
        Assert.Contains("The value exceeds",
            Assert.Throws<ArgumentOutOfRangeException>(() => workspace.SetPlainTextBody(new string('b', 8388609))).Message);

        Assert.False(EmailComposerHtmlPolicy.IsSafe("<p>Hi</p><script>alert(1)</script>", out var reason));
        Assert.Equal("The HTML body contains resource-bearing or active <script> markup.", reason);
        Assert.False(EmailComposerHtmlPolicy.IsSafe("<a href=\"javascript:alert(1)\">plan</a>", out reason));
        Assert.Equal("The HTML body contains an unsafe link scheme.", reason);
        Assert.False(EmailComposerHtmlPolicy.IsSafe("<p style=\"background: url(https://tracker.example/p)\">x</p>", out reason));
        Assert.Equal("The HTML body contains resource-bearing or active inline CSS.", reason);
        Assert.True(EmailComposerHtmlPolicy.IsSafe("<p>See <a href=\"https://example.com/plan\">the plan</a></p>", out _));
        Assert.StartsWith("The HTML body contains resource-bearing or active <img> markup.",
            Assert.Throws<ArgumentException>(() => workspace.SetBodiesAndSignature("<img src=\"https://tracker.example/p.png\">", "", null)).Message);
        Assert.Equal("", workspace.CreateSnapshot().HtmlBody);
    }

    [Fact]
    public async Task The_session_autosaves_once_started_then_flushes_and_sends_with_notices()
    {
        var host = new TestComposerHost();
        var workspace = Deliverable();
        await using var session = new EmailComposerSession(workspace, host);
        var notices = new List<EmailComposerSessionNoticeEventArgs>();
        var autosaved = new TaskCompletionSource();
        session.Notice += (_, notice) =>
        {
            lock (notices) notices.Add(notice);
            autosaved.TrySetResult();
        };
        Assert.Equal("identity.main", Assert.Single(await session.GetIdentitiesAsync()).IdentityId);

        session.Start();
        workspace.SetSubject("Plan for Monday");
        await autosaved.Task.WaitAsync(TimeSpan.FromSeconds(20));
        Assert.False(workspace.HasUnacknowledgedChanges);

        workspace.SetPlainTextBody("See you then.");
        await session.FlushAsync();
        var sent = await session.SendAsync();

        Assert.True(sent.Succeeded);
        Assert.Equal(EmailDraftTerminalState.Queued, workspace.TerminalState);
        Assert.Equal(EmailDraftTerminalState.Queued, sent.TerminalReceipt?.TerminalState);
        Assert.Equal(workspace.CreateSnapshot().Fingerprint, host.Requests.OfType<EmailDraftSendRequest>().Single().Snapshot.Fingerprint);
        Assert.Equal(2, host.Requests.OfType<EmailDraftSaveRequest>().Count());
        Assert.Equal(["Draft saved by the test host.", "Draft saved by the test host.", "Queued in Outbox."], notices.Select(notice => notice.Message));
        Assert.All(notices, notice => Assert.Equal(EmailComposerActionStatus.Completed, notice.Status));
        Assert.Equal(workspace.Generation, notices[^1].Generation);
    }
}
