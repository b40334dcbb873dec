/*
 * Immutable records that System.Text.Json can bind from JSON: scored thread groups with a
 * representative hit, facet buckets pairing a raw JSON value with a count, named facet lists, and
 * a coverage summary of message and attachment counts.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SelveNex.Intelligence.Transport;

internal sealed record SearchV2ThreadGroup(
    string ThreadId,
    double Score,
    SearchV2Hit Representative,
    SearchV2Hit[] Messages);

/// <summary>
/// Value stays a JsonElement, so a bucket key of any JSON type is held without conversion.
/// </summary>
internal sealed record SearchV2FacetBucket(JsonElement Value, long Count);

internal sealed record SearchV2Facets
{
    public long? Total { get; init; }
    public SearchV2FacetBucket[] Senders { get; init; }
    public SearchV2FacetBucket[] Recipients { get; init; }
    public SearchV2FacetBucket[] Folders { get; init; }
    public SearchV2FacetBucket[] Mailboxes { get; init; }
    public SearchV2FacetBucket[] Years { get; init; }
    public SearchV2FacetBucket[] AttachmentTypes { get; init; }
    /// <summary>
    /// Facet properties that match none of the named arrays land here under their JSON name instead
    /// of being dropped.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement> AdditionalFacets { get; init; }
}

internal sealed record SearchV2Coverage
{
    /// <summary>
    /// As a required member, this must be set by initializers, and deserialization fails if the
    /// JSON lacks it.
    /// </summary>
    public required bool Available { get; init; }
    public string? Reason { get; init; }
    /// <summary>
    /// JsonPropertyName fixes the JSON spelling, so any naming policy on the serializer options is
    /// ignored here.
    /// </summary>
    [JsonPropertyName("ArchiveMessages")]
    public long? ArchiveMessages { get; init; }
    [JsonPropertyName("EnrichedMessages")]
    public long? EnrichedMessages { get; init; }
    [JsonPropertyName("FailedMessages")]
    public long? FailedMessages { get; init; }
    [JsonPropertyName("ProcessingMessages")]
    public long? ProcessingMessages { get; init; }
    [JsonPropertyName("SkippedMessages")]
    public long? SkippedMessages { get; init; }
    [JsonPropertyName("ArchiveAttachments")]
    public long? ArchiveAttachments { get; init; }
    [JsonPropertyName("ExtractedAttachments")]
    public long? ExtractedAttachments { get; init; }
    [JsonPropertyName("OcrRequiredAttachments")]
    public long? OcrRequiredAttachments { get; init; }
    [JsonPropertyName("EncryptedAttachments")]
    public long? EncryptedAttachments { get; init; }
    [JsonPropertyName("NonExtractedAttachments")]
    public long? NonExtractedAttachments { get; init; }
    [JsonPropertyName("LastEnrichedAt")]
    public string? LastEnrichedAt { get; init; }
    /// <summary>
    /// Without JsonPropertyName, the percent fields follow the serializer's naming policy.
    /// </summary>
    public double? EnrichedPercent { get; init; }
    public double? AccountedPercent { get; init; }
    public double? AttachmentAccountedPercent { get; init; }
}
