/*
 * Declares immutable records for an email search result (hits, provider name, indexed message
 * count, completeness) and for a provider's supported search features.
 */
namespace SelveNex.Intelligence;

public sealed record EmailSearchResult(IReadOnlyList<EmailSearchHit> Hits, string ProviderName, long IndexedMessageCount, bool IsComplete);
public sealed record EmailSearchCapabilities(bool SupportsLexicalSearch, bool SupportsDeepContent, bool SupportsSemanticRanking, bool SupportsHighlights, bool SupportsPaging);
