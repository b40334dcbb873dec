/*
 * Immutable records hold a knowledge profile and its documents, and the profile derives its
 * readiness from each document's state and content.
 */
namespace SelveNex.Responders;

internal sealed record KnowledgeDocument(
    Guid Id,
    string Name,
    string Text,
    string Sha256,
    KnowledgeDocumentState State,
    string? Issue = null);

internal sealed record KnowledgeProfile(
    Guid Id,
    long Revision,
    string Name,
    string Facts,
    KnowledgeDocument[] Documents)
{
    /// <summary>
    /// An empty document array counts as all ready, so readiness then rests on Facts alone.
    /// </summary>
    public bool IsReady => Documents.All(d => d.State == KnowledgeDocumentState.Ready)
        && (!string.IsNullOrWhiteSpace(Facts)
            || Documents.Any(d => !string.IsNullOrWhiteSpace(d.Text)));

    /// <summary>
    /// A NeedsAttention document takes precedence over the other labels, even when facts exist.
    /// </summary>
    public string Readiness => Documents.Any(d => d.State == KnowledgeDocumentState.NeedsAttention) ? "Needs attention"
        : !IsReady ? "Add facts or documents" : "Ready";
}
