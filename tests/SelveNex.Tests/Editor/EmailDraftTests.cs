/*
 * Drives the email draft workspace directly and through a composer session over a preview host.
 * The first test edits a draft and walks its undo and redo history, comparing whole-draft states
 * by snapshot fingerprint. The second checks the delivery validation codes and the guard messages
 * for addresses, header values and size limits. It also checks the HTML policy that refuses
 * scripts, unsafe link schemes, inline CSS that loads resources, and images. All state lives in
 * the workspace instance, and a snapshot is read after each step.
 */
using Ixberex.Editor.Email.Composer;
using SelveNex.Preview;

namespace SelveNex.Tests.Editor;

public sealed class EmailDraftTests
{
    [Fact]
    public void Editing_a_draft_undoes_redoes_and_changes_the_fingerprint()
    {
        var workspace = new EmailDraftWorkspace();
        // Fingerprint of the empty draft, used later to prove that undoing everything returns to
        // exactly this state.
        var blank = workspace.CreateSnapshot().Fingerprint;

        workspace.SetSubject("Q");
        workspace.SetSubject("Quarterly plan");
        workspace.AddRecipient(EmailRecipientToken.CreateRaw(EmailRecipientField.To, "bo@example.com"));
        workspace.SetPlainTextBody("Numbers attached.");
        workspace.AddAttachments([new EmailDraftAttachment("attachment.plan", "host.plan", "plan.pdf", "application/pdf", 1024)]);
        // This snapshot holds four undo steps: subject, recipient, body and attachment.
        var edited = workspace.CreateSnapshot();

        // Typing the subject twice in a row is one undo step.
        Assert.Equal(4, workspace.UndoDepth);
        Assert.NotEqual(blank, edited.Fingerprint);
        Assert.Equal(EmailDraftPersistenceState.NeverSaved, workspace.PersistenceState);

        // The newest step, the attachment, is undone first, and the body stays in place.
        Assert.True(workspace.Undo());
        Assert.Empty(workspace.CreateSnapshot().Attachments);
        Assert.Equal("Numbers attached.", workspace.CreateSnapshot().PlainTextBody);
        // Undo and Redo return false once there is nothing left, so these loops run to the two
        // ends of the history.
        while (workspace.Undo()) { }
        Assert.Equal(blank, workspace.CreateSnapshot().Fingerprint);
        Assert.Equal("", workspace.CreateSnapshot().Subject);

        while (workspace.Redo()) { }
        // Replaying every step restores a fingerprint equal to the edited snapshot's.
        Assert.Equal(edited.Fingerprint, workspace.CreateSnapshot().Fingerprint);

        // A new edit after an undo drops what could have been redone.
        workspace.Undo();
        // The token id comes from the earlier snapshot and still names the recipient, because the
        // single undo removed only the attachment.
        Assert.True(workspace.RemoveRecipient(edited.Recipients[0].TokenId));
        Assert.False(workspace.CanRedo);
        Assert.Empty(workspace.CreateSnapshot().Recipients);
    }

    [Fact]
    public async Task Delivery_validation_refuses_incomplete_drafts_and_unsafe_content()
    {
        // An address cut off after "@" and carrying a display name is stored raw, so the draft
        // exists but cannot pass validation.
        var workspace = new EmailDraftWorkspace(new EmailDraftSeed(
            recipients: [EmailRecipientToken.CreateRaw(EmailRecipientField.To, "Elena <elena@")]));
        // Issues are listed in this order: the missing sender comes before the recipient problem.
        Assert.Equal(["SenderIdentityRequired", "IncompleteRecipient"], workspace.ValidateForDelivery().Issues.Select(issue => issue.Code));
        Assert.Equal("Choose a sending identity before delivery.",
            Assert.Throws<InvalidOperationException>(() => workspace.CreateSendRequest()).Message);
        var host = new ComposerPreviewHost();
        // Sending through the session runs the same validation and reports both issues. The send
        // never reaches the host, so its last send snapshot stays null.
        var result = await new EmailComposerSession(workspace, host).SendAsync();
        Assert.Equal(EmailComposerActionStatus.ValidationFailed, result.Status);
        Assert.Equal(2, result.ValidationIssues.Count);
        Assert.Null(host.LastSendSnapshot);
        var noRecipient = new EmailDraftWorkspace(new EmailDraftSeed(senderIdentityId: "identity.main"));
        // With a sender but no recipients, only the recipient requirement is left.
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
        // A paragraph with an ordinary https link passes the policy.
        Assert.True(EmailComposerHtmlPolicy.IsSafe("<p>See <a href=\"https://example.com/plan\">the plan</a></p>", out _));
        Assert.StartsWith("The HTML body contains resource-bearing or active <img> markup.",
            Assert.Throws<ArgumentException>(() => workspace.SetBodiesAndSignature("<img src=\"https://tracker.example/p.png\">", "", null)).Message);
        Assert.Equal("", workspace.CreateSnapshot().HtmlBody);
    }
}
