/*
 * Drives the composer session against the in-memory preview host and checks what a user would see:
 * saves that the host acknowledges, a send that only generates a letter, schedules in each export
 * format, and a discard that keeps the draft. The second test covers failed saves and host
 * failures, autosave after Start, and the notices the session raises. The last two tests check
 * revision rules for draft notes and what the quoted-message HTML formatter keeps, drops or gives
 * up on.
 */
using System.Text;
using Ixberex.Editor.Email.Composer;
using SelveNex.Composition;
using SelveNex.Preview;
using SelveNex.Providers;

namespace SelveNex.Tests.Composer;

public sealed class PreviewComposerTests
{
    [Fact]
    public async Task Preview_draft_saves_sends_schedules_and_discards_without_delivering_and_exports_each_format()
    {
        // The preview composer's pairing: the sample seed of a scenario and the preview host.
        var host = new ComposerPreviewHost();
        // The workspace starts from the sample seed for the BeautifulDraft scenario.
        var workspace = new EmailDraftWorkspace(ComposerPreviewSamples.CreateSeed(ComposerPreviewScenario.BeautifulDraft));
        await using var session = new EmailComposerSession(workspace, host);

        // Flushing saves the draft and the host acknowledges it as revision 1.
        await session.FlushAsync();
        Assert.Equal(EmailDraftPersistenceState.Saved, workspace.PersistenceState);
        Assert.Equal("preview.revision.1", workspace.AcknowledgedHostRevision?.Value);

        // A preview send generates the letter in memory; the receipt says nothing was delivered
        // and the draft stays editable.
        var sent = await session.SendAsync();
        Assert.True(sent.Succeeded, sent.Message);
        Assert.Equal(EmailComposerOperationCompletion.Simulated, sent.TerminalReceipt?.Completion);
        Assert.Equal(EmailDraftTerminalState.Active, workspace.TerminalState);
        Assert.Equal("SelveNex-Letter.pdf", host.LastGeneratedDocument?.FileName);
        // The first four bytes of a PDF file.
        Assert.Equal("%PDF", Encoding.ASCII.GetString(host.LastGeneratedDocument!.CopyBytes(), 0, 4));

        // Each output format changes the extension of the file the host generates for the
        // schedule.
        foreach (var (format, extension) in new[]
        {
            (EmailDraftDocumentOutputFormat.WordOpenXml, ".docx"),
            (EmailDraftDocumentOutputFormat.Markdown, ".md"),
            (EmailDraftDocumentOutputFormat.Html, ".html"),
            (EmailDraftDocumentOutputFormat.PlainText, ".txt"),
        })
        {
            workspace.SetDocumentOutput(format);
            var scheduled = await session.ScheduleAsync(DateTimeOffset.UtcNow.AddDays(1));
            Assert.True(scheduled.Succeeded, scheduled.Message);
            Assert.Equal(EmailDraftTerminalState.Scheduled, scheduled.TerminalReceipt?.TerminalState);
            Assert.Equal("SelveNex-Letter" + extension, host.LastGeneratedDocument?.FileName);
        }

        // The sample letter's list items reach the export.
        var text = Encoding.UTF8.GetString(host.LastGeneratedDocument!.CopyBytes());
        // The last export is the plain-text one, read as UTF-8.
        Assert.Contains("Write the recipient-facing email note above.", text);
        // Non-ASCII text from the sample must survive the export.
        Assert.Contains("Ευχαριστώ", text);

        var discarded = await session.DiscardAsync();
        Assert.True(discarded.Succeeded, discarded.Message);
        // In preview the discard leaves the draft active with its sample subject unchanged.
        Assert.Equal(EmailDraftTerminalState.Active, workspace.TerminalState);
        Assert.Equal(ComposerPreviewSamples.Subject, workspace.CreateSnapshot().Subject);
    }

    [Fact]
    public async Task Preview_draft_autosaves_once_started_and_a_send_stops_when_its_save_or_the_host_fails()
    {
        var host = new ComposerPreviewHost();
        var workspace = new EmailDraftWorkspace(ComposerPreviewSamples.CreateSeed(ComposerPreviewScenario.BeautifulDraft));
        await using var session = new EmailComposerSession(workspace, host);

        // A send whose save stops before the host answers sends nothing.
        using var stop = new CancellationTokenSource();
        // Cancels the token as soon as the save reaches Saving, so the save fails before the send
        // reaches the host.
        workspace.Changed += (_, change) => { if (change.PersistenceState == EmailDraftPersistenceState.Saving) stop.Cancel(); };
        Assert.Equal(EmailComposerActionStatus.Failed, (await session.SendAsync(stop.Token)).Status);
        Assert.Equal(EmailDraftPersistenceState.SaveFailed, workspace.PersistenceState);
        Assert.Null(host.LastSendSnapshot);

        var notices = new List<string>();
        var autosaved = new TaskCompletionSource();
        // The first notice completes the wait; the lock guards the list in case notices come from
        // another thread.
        session.Notice += (_, notice) => { lock (notices) notices.Add(notice.Message); autosaved.TrySetResult(); };
        session.Start();
        workspace.SetSubject("Plan for Monday");
        // The 20-second limit turns a missing autosave into a failure instead of a hang.
        await autosaved.Task.WaitAsync(TimeSpan.FromSeconds(20));
        Assert.False(workspace.HasUnacknowledgedChanges);

        // The send saves the exact revision first; the host then fails over the total attachment
        // limit, and the draft stays editable as it was.
        workspace.AddAttachments([new EmailDraftAttachment("attachment.large", "preview.large", "Large.zip", "application/zip", 99L * 1024 * 1024)]);
        // A 99 MiB attachment: the send first saves the draft, as the matching fingerprint shows,
        // and then the host fails it.
        Assert.Equal(EmailComposerActionStatus.Failed, (await session.SendAsync()).Status);
        Assert.Equal(EmailDraftTerminalState.Active, workspace.TerminalState);
        Assert.False(workspace.HasUnacknowledgedChanges);
        Assert.Equal(workspace.CreateSnapshot().Fingerprint, host.LastSendSnapshot?.Fingerprint);
        // Undo still works, showing the draft's edit history was kept.
        Assert.True(workspace.Undo());
        // One notice from the autosave and one from the failed send, in that order.
        Assert.Equal(["Saved in preview memory only.", "The action could not be completed. Your draft is still here."], notices);
    }

    [Fact]
    public async Task Draft_notes_save_only_against_the_revision_last_read()
    {
        IComposerReferenceNotes notes = new PreviewComposerReferenceNotes();
        // Before any save the notes read as empty.
        Assert.Equal(ComposerReferenceNotes.Empty, await notes.ReadAsync(default));

        // The first save is made from revision 0.
        var first = await notes.SaveAsync("Call Elena first", 0, default);
        Assert.Equal(1, first.Revision);
        // Saving the same text again keeps the revision.
        Assert.Equal(1, (await notes.SaveAsync("Call Elena first", 1, default)).Revision);
        // Changed text from revision 1 raises it to 2.
        Assert.Equal(2, (await notes.SaveAsync("Call Elena and Daniel", 1, default)).Revision);

        // A save from an older revision fails instead of overwriting the newer text.
        var stale = await Assert.ThrowsAsync<ProviderMailboxException>(() => notes.SaveAsync("Older text", 1, default));
        Assert.Equal("draft_notes_conflict", stale.Code);
        Assert.Equal("Call Elena and Daniel", (await notes.ReadAsync(default)).Text);
        // Text of 16,001 characters is rejected before any save.
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => notes.SaveAsync(new string('x', 16_001), 2, default));
        // Logging a note never prints its text.
        Assert.DoesNotContain("Elena", first.ToString());
    }

    [Fact]
    public void Quoted_html_keeps_text_formatting_and_web_links_only()
    {
        // The input mixes markup that is kept with a style block, class and onclick attributes, a
        // script, a javascript link, an image and an iframe.
        var quoted = QuotedMessageHtml.TryFormat(
            "<html><head><style>p{color:red}</style></head><body>" +
            "<p class=\"x\" onclick=\"steal()\">Hi <b>Bo</b> &amp; team<script>alert(1)</script></p>" +
            "<a href=\"https://example.com/a?b=1&amp;c=2\">plan</a><a href=\"javascript:alert(2)\">click</a>" +
            "<img src=\"https://tracker.example/p.gif\" alt=\"logo\"><span>kept</span><iframe>gone</iframe>" +
            "</body></html>");

        // Kept: p, b and the https link with its query. Dropped: attributes, the style, the script
        // and iframe contents; the javascript link and the image keep only their text and alt.
        Assert.Equal(
            "<p>Hi <b>Bo</b> &amp; team</p><a href=\"https://example.com/a?b=1&amp;c=2\">plan</a>clicklogokept",
            quoted);
        Assert.Null(QuotedMessageHtml.TryFormat("  "));
        // 262,145 characters of content return null.
        Assert.Null(QuotedMessageHtml.TryFormat("<p>" + new string('x', 262_145) + "</p>"));
        // Nesting deeper than 64 gives up rather than quoting part of the message.
        Assert.Null(QuotedMessageHtml.TryFormat(string.Concat(Enumerable.Repeat("<div>", 70)) + "deep"));
        // Shallow nesting is quoted as is.
        Assert.Equal("<div><div>deep</div></div>", QuotedMessageHtml.TryFormat("<div><div>deep</div></div>"));
    }
}
