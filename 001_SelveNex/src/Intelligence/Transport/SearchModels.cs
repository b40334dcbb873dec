/*
 * Defines the data shapes for email search results. A document record holds one message's indexed
 * fields. A hit record wraps that document with its score, plus per-key maps of ranks,
 * contributions and highlights. All properties are init-only, so instances are set once when built
 * or deserialized.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SelveNex.Intelligence.Transport;

sealed record SearchV2Document
{
    public required long EmailId { get; init; }
    public string ThreadId { get; init; }
    public string MessageId { get; init; }
    public string SubjectText { get; init; }
    public string FromName { get; init; }
    public string FromAddress { get; init; }
    public string[] ToAddresses { get; init; }
    public string Mailbox { get; init; }
    public string FolderPath { get; init; }
    public string ReceivedAt { get; init; }
    public string SentAt { get; init; }
    public string BodyCurrent { get; init; }
    public long[] AttachmentIds { get; init; }
    public string[] AttachmentNamesExact { get; init; }
    public string[] CoverageFlags { get; init; }
    public string ParserVersion { get; init; }
    public string IndexVersion { get; init; }

    /// <summary>
    /// When deserializing with System.Text.Json, JSON properties that match no declared member are
    /// collected here. They are written back out on serialization.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement> AdditionalFields { get; init; }
}

sealed record SearchV2Hit
{
    /// <summary>
    /// Required members must be set in every object initializer, and System.Text.Json
    /// deserialization throws when any of them is absent from the JSON.
    /// </summary>
    public required long EmailId { get; init; }
    public string ThreadId { get; init; }
    public required double Score { get; init; }
    public required SearchV2Document Source { get; init; }
    public required Dictionary<string, int> Ranks { get; init; }
    public required Dictionary<string, double> Contributions { get; init; }
    public required Dictionary<string, string[]> Highlights { get; init; }
    public required string[] MatchedQueries { get; init; }
    public string[] WhyMatched { get; init; }
    public string[] MatchTypes { get; init; }
}
