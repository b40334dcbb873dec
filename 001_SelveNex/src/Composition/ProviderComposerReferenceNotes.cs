/*
 * Binds one catalog, mailbox and draft id so that composer notes can be read and saved without the
 * caller passing them each time. Both methods forward to the catalog and return its task
 * unchanged.
 */
using System.Threading;
using System.Threading.Tasks;
using SelveNex.Providers;

namespace SelveNex.Composition;

internal sealed class ProviderComposerReferenceNotes : IComposerReferenceNotes
{
    private readonly ProviderMailboxCatalog catalog;
    private readonly ProviderMailbox mailbox;
    private readonly string draftId;

    public ProviderComposerReferenceNotes(
        ProviderMailboxCatalog catalog,
        ProviderMailbox mailbox,
        string draftId)
    {
        this.catalog = catalog;
        this.mailbox = mailbox;
        this.draftId = draftId;
    }

    public Task<ComposerReferenceNote> ReadAsync(CancellationToken token) =>
        catalog.ReadDraftNotesAsync(mailbox, draftId, token);

    /// <summary>
    /// The text, expected revision and token go to the catalog unchanged.
    /// </summary>
    public Task<ComposerReferenceNote> SaveAsync(string text, long expectedRevision, CancellationToken token) =>
        catalog.SaveDraftNotesAsync(mailbox, draftId, text, expectedRevision, token);
}
