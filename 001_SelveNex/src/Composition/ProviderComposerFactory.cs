/*
 * Builds composer sessions that work against a provider mailbox. The factory keeps the manager,
 * mailbox, draft seed, message id, reply headers, files and reply source it was given. Each Create
 * call wraps them in a new session with its own host and a reference-notes object keyed by the
 * seed's draft id.
 */
using System.Collections.Generic;
using Ixberex.Editor.Email.Composer;
using SelveNex.Intelligence;
using SelveNex.Preview;
using SelveNex.Providers;

namespace SelveNex.Composition;

internal sealed class ProviderComposerFactory : IMailComposerSessionFactory
{
    private readonly ProviderMailboxManager manager;
    private readonly ProviderMailbox box;
    private readonly EmailDraftSeed seed;
    private readonly string messageId;
    private readonly string inReplyTo;
    private readonly string[] references;
    private readonly IReadOnlyList<DraftFile> files;
    private readonly MailAiSource replySource;

    public ProviderComposerFactory(
        ProviderMailboxManager manager,
        ProviderMailbox box,
        EmailDraftSeed seed,
        string messageId,
        string inReplyTo = null,
        string[] references = null,
        IReadOnlyList<DraftFile> files = null,
        MailAiSource replySource = null)
    {
        this.manager = manager;
        this.box = box;
        this.seed = seed;
        this.messageId = messageId;
        this.inReplyTo = inReplyTo;
        // References and files may be null here; Create turns null into empty arrays, so the host
        // never receives null for them.
        this.references = references;
        this.files = files;
        this.replySource = replySource;
    }

    /// <summary>
    /// This value is only exposed to callers; Create does not pass it into the session.
    /// </summary>
    public MailAiSource ReplySource => replySource;

    /// <summary>
    /// The host receives seed.DraftId as is, but the notes receive its Value, because they take a
    /// plain string id.
    /// </summary>
    public MailComposerSession Create(ComposerPreviewScenario scenario) =>
        new MailComposerSession(
            seed,
            new ProviderComposerHost(
                manager,
                box,
                seed.DraftId,
                messageId,
                inReplyTo,
                references ?? System.Array.Empty<string>(),
                files ?? System.Array.Empty<DraftFile>()),
            referenceNotes: new ProviderComposerReferenceNotes(manager.DraftCatalog, box, seed.DraftId.Value));
}
