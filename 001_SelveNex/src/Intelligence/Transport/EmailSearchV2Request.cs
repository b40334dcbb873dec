/*
 * Holds one email search request as an immutable record. Its defaults are a limit of 25 results, a
 * candidate multiplier of 5, at most 500 candidates, and thread grouping and facets turned on.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text.Json;

namespace SelveNex.Intelligence.Transport;

internal sealed record EmailSearchV2Request
{
    public string Query { get; init; } = "";
    public EmailSearchMode? Mode { get; init; }
    public EmailSearchTargetScope Scope { get; init; }
    public SearchV2Filters Filters { get; init; } = new();
    public int Limit { get; init; } = 25;
    public int CandidateMultiplier { get; init; } = 5;
    public int MaximumCandidates { get; init; } = 500;
    public bool GroupThreads { get; init; } = true;
    public bool IncludeFacets { get; init; } = true;
    public bool IncludePlanBodies { get; init; }
}
