using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SelveNex.Intelligence.Transport;

/// <summary>
/// Mirrors the Worker's typed response object for search suggestions. This transport record is
/// immutable, which avoids ambiguous updates after deserializing a network response.
/// </summary>
internal sealed record SearchV2Suggestions(string Query, SearchV2Suggestion[] Suggestions);

/// <summary>
/// Mirrors the Worker's typed response object for a single suggestion. This transport record is
/// immutable, which avoids ambiguous updates after deserializing a network response.
/// </summary>
internal sealed record SearchV2Suggestion(string Kind, string Value);

/// <summary>
/// The API error envelope. The App does not interpret these codes.
/// </summary>
internal sealed record SearchV2ErrorEnvelope(SearchV2Error Error);

/// <summary>
/// Mirrors the Worker's typed error object. This transport record is immutable, which avoids
/// ambiguous updates after deserializing a network response.
/// </summary>
internal sealed record SearchV2Error(string Code, string Message, string? RequestId = null);

/// <summary>
/// Mirrors the Worker's typed indexed message object. This transport record is immutable, which
/// avoids ambiguous updates after deserializing a network response.
/// </summary>
internal sealed record SearchV2IndexedMessage
{
    [JsonPropertyName("_id")] public required string Id { get; init; }
    [JsonPropertyName("_source")] public required SearchV2Document Source { get; init; }

    /// <summary>
    /// Any response property not mapped to Id or Source lands here instead of being dropped.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? IndexMetadata { get; init; }
}

/// <summary>
/// Mirrors the Worker's typed thread object. This transport record is immutable, which avoids
/// ambiguous updates after deserializing a network response.
/// </summary>
internal sealed record SearchV2Thread(string ThreadId, int Count, SearchV2ThreadMessage[] Messages);

/// <summary>Transport-only row describing one message of a thread.</summary>
internal sealed record SearchV2ThreadMessage
{
    /// <summary>
    /// The explicit PascalCase names override the snake_case policy, so thread rows read keys such
    /// as "ThreadId" and not "thread_id".
    /// </summary>
    [JsonPropertyName("Id")] public required long Id { get; init; }
    [JsonPropertyName("ThreadId")] public string? ThreadId { get; init; }
    [JsonPropertyName("RootMessageId")] public string? RootMessageId { get; init; }
    [JsonPropertyName("ParentMessageId")] public string? ParentMessageId { get; init; }
    [JsonPropertyName("Strategy")] public string? Strategy { get; init; }
    /// <summary>
    /// Confidence may arrive as a JSON string such as "0.85" as well as a number.
    /// </summary>
    [JsonPropertyName("Confidence")]
    [JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
    public double? Confidence { get; init; }

    [JsonExtensionData]
    public Dictionary<string, JsonElement>? ArchiveFields { get; init; }
}

/// <summary>
/// Serializer/validator for the email-search v2 Worker contracts. The explicit property naming
/// makes the snake_case wire contract independent of the caller's C# property style.
/// </summary>
internal static class EmailSearchV2Json
{
    private static readonly JsonSerializerOptions Options = CreateOptions();

    private static JsonSerializerOptions CreateOptions()
    {
        // Enum converters write camelCase names and, with integer values disallowed, reject
        // numeric enum values on read. Null properties are left out of requests, and nullable
        // annotations plus required constructor parameters make missing or null non-nullable
        // fields throw on read.
        var options = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            RespectNullableAnnotations = true,
            RespectRequiredConstructorParameters = true,
            MaxDepth = 64,
            Converters = { new JsonStringEnumConverter<EmailSearchMode>(JsonNamingPolicy.CamelCase, false), new JsonStringEnumConverter<EmailSearchTargetScope>(JsonNamingPolicy.CamelCase, false) }
        };
        // Freezing the options lets this single static instance be shared across threads;
        // populateMissingResolver supplies the default reflection resolver before it is locked.
        options.MakeReadOnly(populateMissingResolver: true);
        return options;
    }

    /// <summary>
    /// Serializes a full search request only after rejecting caller values that the Worker would
    /// reject.
    /// </summary>
    public static string Serialize(EmailSearchV2Request request)
    {
        ArgumentNullException.ThrowIfNull(request);
        ValidateQuery(request.Query, request.Filters, request.Mode, request.Scope);
        ValidateRange(request.Limit, 200, nameof(request.Limit));
        ValidateRange(request.CandidateMultiplier, 20, nameof(request.CandidateMultiplier));
        ValidateRange(request.MaximumCandidates, 2_000, nameof(request.MaximumCandidates));
        // Validation and serialization both use the trimmed query, so surrounding whitespace never
        // reaches the Worker; the with-expression copies the record and leaves the caller's
        // request untouched.
        return JsonSerializer.Serialize(request with { Query = request.Query.Trim() }, Options);
    }

    /// <summary>
    /// Serializes a plan request after validating its query, filters, mode and scope.
    /// </summary>
    public static string Serialize(SearchV2PlanRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        ValidateQuery(request.Query, request.Filters, request.Mode, request.Scope);
        return JsonSerializer.Serialize(request with { Query = request.Query.Trim() }, Options);
    }

    /// <summary>
    /// Centralized deserialization avoids each view model or service deciding what a client may trust
    /// from an API response.
    /// </summary>
    public static T Deserialize<T>(string json) where T : class =>
        JsonSerializer.Deserialize<T>(json, Options)
        ?? throw new JsonException("Expected an API object, not null.");

    /// <summary>
    /// Rejects a search response whose counts are inconsistent or whose hits do not carry matching
    /// message identities.
    /// </summary>
    public static SearchV2Response DeserializeSearch(string json)
    {
        var response = Deserialize<SearchV2Response>(json);
        // Counts must agree with the hit array: ResultCount equals Results.Length and never
        // exceeds the 200 request cap, and CandidateCount is at least ResultCount. A null hit, a
        // non-positive EmailId, or a source whose EmailId differs from the hit's rejects the whole
        // response.
        if (response.ResultCount != response.Results.Length || response.ResultCount > 200 ||
            response.CandidateCount < response.ResultCount || response.ElapsedMs < 0 ||
            response.Results.Any(hit => hit is null || hit.EmailId <= 0 || hit.Source.EmailId != hit.EmailId))
        {
            throw new JsonException("Search response has inconsistent counts or message identities.");
        }

        return response;
    }

    private static void ValidateQuery(string query, SearchV2Filters filters, EmailSearchMode? mode, EmailSearchTargetScope scope)
    {
        ArgumentNullException.ThrowIfNull(query);
        ArgumentNullException.ThrowIfNull(filters);
        // The length limit counts Unicode scalar values on the trimmed query, so a surrogate pair
        // counts once and surrounding whitespace never counts; a query of 4,000 emoji passes even
        // though its string Length is 8,000.
        if (query.Trim().EnumerateRunes().Count() > 4_000)
        {
            throw new ArgumentException("Search query exceeds 4000 characters.", nameof(query));
        }

        // A whitespace-only query is treated as empty, so it is accepted only when at least one
        // filter is set.
        if (string.IsNullOrWhiteSpace(query) && filters.IsEmpty)
        {
            throw new ArgumentException("Provide a query or at least one filter.", nameof(query));
        }

        // Enum.IsDefined rejects numeric casts outside the declared members, which the string enum
        // converters would otherwise write as numbers. A null mode passes and is omitted from the
        // JSON.
        if (mode is not null && !Enum.IsDefined(mode.Value))
        {
            throw new ArgumentOutOfRangeException(nameof(mode));
        }

        if (!Enum.IsDefined(scope))
        {
            throw new ArgumentOutOfRangeException(nameof(scope));
        }
    }

    private static void ValidateRange(int value, int maximum, string name)
    {
        // Both bounds are inclusive: 1 and the maximum are valid, so a Limit of 200 is accepted
        // and 0 or 201 throws.
        if (value is < 1 || value > maximum)
        {
            throw new ArgumentOutOfRangeException(name, $"Value must be between 1 and {maximum}.");
        }
    }
}
