using System.Linq;
using System.Text.Json.Serialization;

namespace SelveNex.Intelligence.Transport;

/// <summary>
/// Structured filter bag for the search planner. Every field is optional.
/// The bag counts as empty when no attachment flag is set and every text
/// field is blank.
/// </summary>
internal sealed record SearchV2Filters
{
    public string From { get; init; }
    public string To { get; init; }
    public string Cc { get; init; }
    public string Bcc { get; init; }
    public string Subject { get; init; }
    public string Filename { get; init; }
    public string Folder { get; init; }
    public string Mailbox { get; init; }
    public string Direction { get; init; }
    public string After { get; init; }
    public string Before { get; init; }
    public string In { get; init; }
    public string AttachmentType { get; init; }
    public bool? HasAttachment { get; init; }
    /// <summary>
    /// Excluded from JSON so the computed flag is never sent or read back. HasAttachment = false
    /// still makes the bag non-empty, since only null counts as unset.
    /// </summary>
    [JsonIgnore]
    public bool IsEmpty => HasAttachment is null
        && new[] { From, To, Cc, Bcc, Subject, Filename, Folder, Mailbox, Direction, After, Before, In, AttachmentType }
            .All(string.IsNullOrWhiteSpace);
}

/// <summary>
/// Search plan request body. `Query` may be empty when `Filters` supply
/// the constraints.
/// </summary>
internal sealed record SearchV2PlanRequest
{
    public string Query { get; init; } = "";
    /// <summary>
    /// Null leaves the mode unset in the request, while the response always carries a required
    /// Mode.
    /// </summary>
    public EmailSearchMode? Mode { get; init; }
    public EmailSearchTargetScope Scope { get; init; }
    /// <summary>
    /// Defaults to an empty bag rather than null, so IsEmpty can be read without a null check
    /// unless a caller sets null explicitly.
    /// </summary>
    public SearchV2Filters Filters { get; init; } = new();
    public bool IncludeRetrievalBodies { get; init; }
}

/// <summary>
/// Full Search V2 response. Retrieval failures are reported in `SkippedRetrievals`.
/// </summary>
internal sealed record SearchV2Response
{
    public required EmailSearchMode Mode { get; init; }
    public required EmailSearchTargetScope Scope { get; init; }
    public required string Query { get; init; }
    public required SearchV2Plan Plan { get; init; }
    public required Dictionary<string, SearchV2RetrievalStats> Retrievals { get; init; }
    public required SearchV2SkippedRetrieval[] SkippedRetrievals { get; init; }
    /// <summary>
    /// CandidateCount and ResultCount are set separately; ResultCount need not equal
    /// CandidateCount.
    /// </summary>
    public required int CandidateCount { get; init; }
    public required int ResultCount { get; init; }
    public required SearchV2Hit[] Results { get; init; }
    public required SearchV2Facets Facets { get; init; }
    public required double ElapsedMs { get; init; }
    public required string ServiceVersion { get; init; }
    /// <summary>
    /// Threads is the only response collection without required, so it may be null when no thread
    /// grouping is returned.
    /// </summary>
    public SearchV2ThreadGroup[] Threads { get; init; }

    /// <summary>
    /// Paging and archive-completeness are not supported; both flags are always false.
    /// </summary>
    [JsonIgnore] public bool SupportsPaging => false;
    [JsonIgnore] public bool IsArchiveComplete => false;
}
