/*
 * Records for an email search request, with defaults for mode, scopes and a 200-result cap, and
 * for the scored hits it returns.
 */
namespace SelveNex.Intelligence;

public sealed record EmailSearchRequest(string Query, EmailSearchMode Mode = EmailSearchMode.Smart,
    EmailSearchCorpusScope CorpusScope = EmailSearchCorpusScope.CurrentFolder, int MaximumResults = 200,
    EmailSearchTargetScope TargetScope = EmailSearchTargetScope.Messages);

public sealed record EmailSearchHit(string MessageId, double Score, string Snippet,
    IReadOnlyList<string> MatchedFields);
