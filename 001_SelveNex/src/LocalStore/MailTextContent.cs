/*
 * Holds a saved mail's display, search and thread fields, and picks which body text may be
 * searched from a body-search state and a source label.
 */
using System;
using System.Text.Json.Serialization;

namespace SelveNex.LocalStore;

/// <summary>
/// The last four nullable values are left out of serialized JSON when they are null.
/// </summary>
internal sealed record MailTextContent(string Sender, string Address, string Subject, string Preview, string Body, string? Html = null, string? RfcMessageId = null, DateTimeOffset? ReceivedAt = null, string DisplayReceived = "", string DisplaySize = "", string Category = "", string[]? To = null, string[]? Cc = null, string[]? Bcc = null, [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] bool? HasEmbeddedImages = null, [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int? RecipientSearchVersion = null, [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] MailThreadHeaders? Thread = null, [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? BodySearchState = null);

/// <summary>Shared bounded-body coverage policy.</summary>
internal static class SavedBodyCoverage
{
    internal const string ParseNotice = "Body could not be displayed. The complete original is retained for recovery.";
    internal const string LimitNotice = "Body exceeds the local search metadata limit. The complete original is retained for reading and recovery.";
    internal const string EmptyNotice = "No plain-text or HTML body was present. The original message is retained.";

    /// <summary>
    /// A non-null state decides alone: "ready" gives the body, "empty" gives "", and any other
    /// state gives null. Without a state, a source starting with "provider-" turns the parse or
    /// limit notice into null and the empty notice into ""; every other body passes through
    /// unchanged.
    /// </summary>
    internal static string? SearchableBody(string body, string? state, string? source) => state switch
    {
        "ready" => body,
        "empty" => "",
        not null => null,
        _ when source?.StartsWith("provider-", StringComparison.Ordinal) == true
            && (body == ParseNotice || body == LimitNotice) => null,
        _ when source?.StartsWith("provider-", StringComparison.Ordinal) == true
            && body == EmptyNotice => "",
        _ => body
    };
}
