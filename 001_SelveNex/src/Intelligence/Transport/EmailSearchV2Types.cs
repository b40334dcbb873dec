/*
 * Immutable records describing a planned email search: the query in original and normalized form,
 * mode, free text, filters, phrases, fields, alias expansions, UI chips, warnings and weighted
 * retrievals, plus per-retrieval timing stats and skipped retrievals with reasons. They carry data
 * only and have no behavior.
 */
using System.Text.Json;

namespace SelveNex.Intelligence.Transport;

internal sealed record SearchV2Plan
{
    public required string OriginalQuery { get; init; }
    public required string NormalizedQuery { get; init; }
    public required EmailSearchMode Mode { get; init; }
    public required string FreeText { get; init; }
    public required Dictionary<string, JsonElement> Filters { get; init; }
    public required string[] ExactPhrases { get; init; }
    public required string[] Fields { get; init; }
    public required Dictionary<string, string[]> AliasExpansions { get; init; }
    public required SearchV2Chip[] Chips { get; init; }
    public required string[] Broadenings { get; init; }
    public required string[] Warnings { get; init; }
    public required SearchV2RetrievalPlan[] Retrievals { get; init; }
    public EmailSearchTargetScope? Scope { get; init; }
    /// <summary>
    /// Unlike the members above it, this is not required, so it stays null unless an initializer
    /// sets it.
    /// </summary>
    public SearchV2SkippedRetrieval[] SkippedRetrievals { get; init; }
}

internal sealed record SearchV2Chip(
    string Kind,
    string Label,
    string Value,
    bool Removable,
    bool Inferred);

/// <summary>
/// Body is optional and defaults to null when omitted.
/// </summary>
internal sealed record SearchV2RetrievalPlan(
    string Name,
    string Kind,
    double Weight,
    JsonElement? Body = null);

/// <summary>
/// Candidates and Total default to null when omitted.
/// </summary>
internal sealed record SearchV2RetrievalStats(
    double Weight,
    double TookMs,
    int? Candidates = null,
    long? Total = null);

internal sealed record SearchV2SkippedRetrieval(string Name, string Reason);
