/*
 * Holds a login authorization, declares the archive reader contract, and strictly validates
 * archive JSON responses. Small validators such as Text, Number, Id, Choices, Cursor and Time
 * check single values. Message, Coverage and Processing combine them to check whole records. Each
 * mismatch found by these helpers throws the same non-retryable "invalid_response"
 * ArchiveReadException from Invalid(), so a caller cannot tell which rule failed. Exact checks
 * property sets only one level deep, so Unique has to be called separately to catch duplicate
 * names in nested objects.
 */
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace SelveNex.ArchiveRead;

/// <summary>
/// Redacted login authorization. The raw token is deliberately hidden from ToString.
/// </summary>
internal sealed class ArchiveReadAuthorization
{
    /// <summary>
    /// Stores every argument exactly as given, with no checks. Revoked defaults to a token that is
    /// never cancelled.
    /// </summary>
    public ArchiveReadAuthorization(string verifiedSubject, Uri origin, string scope, string token,
        DateTimeOffset expiresAt, Guid sessionId, CancellationToken revoked = default)
    {
        Subject = verifiedSubject; Origin = origin; Scope = scope; Token = token;
        ExpiresAt = expiresAt; SessionId = sessionId; Revoked = revoked;
    }
    internal string Subject { get; }
    internal Uri Origin { get; }
    internal string Scope { get; }
    internal string Token { get; }
    internal DateTimeOffset ExpiresAt { get; }
    internal Guid SessionId { get; }
    internal CancellationToken Revoked { get; }
    public override string ToString() => "Archive read authorization (redacted)";
}

internal interface IMailArchiveReader
{
    Task<ArchiveAccounts> AccountsAsync(string subject, CancellationToken token = default);
    Task<ArchiveMessagePage> MessagesAsync(ArchiveReadTarget target, string? cursor = null, int limit = 50,
        CancellationToken token = default);
    Task<ArchiveMessageDetail> MessageAsync(ArchiveReadTarget target, string id, CancellationToken token = default);
    Task<string> BodyAsync(ArchiveReadTarget target, string id, string format, CancellationToken token = default);
    Task<byte[]> AttachmentAsync(ArchiveReadTarget target, string messageId, ArchiveAttachment attachment,
        CancellationToken token = default);
    Task<IReadOnlyList<ArchiveConnection>> ConnectionsAsync(ArchiveReadTarget target, CancellationToken token = default);
    Task<ArchiveProcessingPage> ProcessingAsync(ArchiveReadTarget target, ArchiveConnection connection,
        string? cursor = null, int limit = 50, CancellationToken token = default);
    Task<ArchiveProcessingPage> UploadStatusAsync(ArchiveReadTarget target, ArchiveConnection connection,
        Guid uploadId, CancellationToken token = default);
    /// <summary>
    /// Implementations that do not override this method fail every recovery request with a
    /// non-retryable "recovery_unavailable" error.
    /// </summary>
    Task<RecoveryPage> RecoveryAsync(ArchiveReadTarget target, string kind, string? cursor, CancellationToken token) =>
        Task.FromException<RecoveryPage>(new ArchiveReadException("recovery_unavailable", false));
}

internal static class ArchiveReadJson
{
    /// <summary>
    /// Maximum is the default upper bound that Number applies.
    /// </summary>
    internal const int Chunk = 262_144, Maximum = 33_554_432;
    internal static ArchiveReadException Invalid() => new("invalid_response", false);
    /// <summary>
    /// Accepts 1 to 64 letters, digits, underscores or hyphens. The \A and \z anchors reject a
    /// trailing newline, which $ would allow.
    /// </summary>
    internal static string Opaque(string value) =>
        Regex.IsMatch(value, "\\A[A-Za-z0-9_-]{1,64}\\z", RegexOptions.CultureInvariant) ? value : throw Invalid();
    /// <summary>
    /// Accepts a positive decimal with no leading zero, at most 20 digits, that also fits a ulong.
    /// "0" fails the pattern, and "18446744073709551616" passes the pattern but fails the parse.
    /// </summary>
    internal static string Id(string value) => Regex.IsMatch(value, "\\A[1-9][0-9]{0,19}\\z") &&
        ulong.TryParse(value, System.Globalization.NumberStyles.None,
        System.Globalization.CultureInfo.InvariantCulture, out _) ? value : throw Invalid();
    internal static string Hash(string value) => Regex.IsMatch(value, "\\A[0-9a-f]{64}\\z") ? value : throw Invalid();
    /// <summary>
    /// The second argument makes the encoder throw on unpaired surrogates instead of replacing
    /// them, and Text relies on this.
    /// </summary>
    internal static readonly UTF8Encoding Utf8 = new(false, true);
    internal static readonly string[] MessageFields = ["email_id", "message_id", "size_bytes", "attachment_count",
        "received_at", "truncated_fields", "subject", "from", "to", "body_formats"];
    /// <summary>
    /// Requires the object's property names to equal the given set exactly. A repeated property in
    /// the node fails, because the second Remove returns false.
    /// </summary>
    internal static void Exact(JsonElement node, params string[] names)
    {
        if (node.ValueKind != JsonValueKind.Object) throw Invalid();
        var expected = new HashSet<string>(names, StringComparer.Ordinal);
        foreach (var p in node.EnumerateObject()) if (!expected.Remove(p.Name)) throw Invalid();
        if (expected.Count != 0) throw Invalid();
    }
    /// <summary>
    /// Walks the whole tree and rejects any object with a repeated property name. JsonElement keeps
    /// duplicates, and GetProperty would silently pick one of them.
    /// </summary>
    internal static void Unique(JsonElement node)
    {
        if (node.ValueKind == JsonValueKind.Object)
        {
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (var p in node.EnumerateObject()) { if (!names.Add(p.Name)) throw Invalid(); Unique(p.Value); }
        }
        else if (node.ValueKind == JsonValueKind.Array)
        {
            foreach (var child in node.EnumerateArray()) Unique(child);
        }
    }
    /// <summary>
    /// A JSON null becomes Invalid(). The byte count is discarded; it is taken only so that a
    /// string with an unpaired surrogate throws from the encoder. The max limit counts Unicode
    /// scalar values, so an astral emoji counts as one even though it is two chars.
    /// </summary>
    internal static string Text(JsonElement node, int max = 2048)
    {
        var value = node.GetString() ?? throw Invalid();
        _ = Utf8.GetByteCount(value);
        if (value.EnumerateRunes().Count() > max) throw Invalid();
        return value;
    }
    internal static string? Optional(JsonElement node, int max = 2048) =>
        node.ValueKind == JsonValueKind.Null ? null : Text(node, max);
    /// <summary>
    /// Accepts only integers from 0 to max. A value such as 1.5 or -1 makes TryGetInt64 fail or the
    /// range check fail.
    /// </summary>
    internal static long Number(JsonElement node, long max = Maximum) =>
        node.TryGetInt64(out var n) && n >= 0 && n <= max ? n : throw Invalid();
    internal static void Equal(JsonElement node, string expected) { if (Text(node) != expected) throw Invalid(); }
    internal static void Null(JsonElement node) { if (node.ValueKind != JsonValueKind.Null) throw Invalid(); }
    internal static void False(JsonElement node) { if (node.ValueKind != JsonValueKind.False) throw Invalid(); }
    /// <summary>
    /// The length is checked before the array is copied, so an oversized array is never
    /// materialized.
    /// </summary>
    internal static JsonElement[] Array(JsonElement node, int max)
    {
        if (node.ValueKind != JsonValueKind.Array || node.GetArrayLength() > max) throw Invalid();
        return [.. node.EnumerateArray()];
    }
    /// <summary>
    /// Values must be distinct members of allowed, so there are at most allowed.Length of them. For
    /// example, ["html","text"] passes, ["text","text"] fails, and [] passes.
    /// </summary>
    internal static string[] Choices(JsonElement node, params string[] allowed)
    {
        var values = Array(node, allowed.Length).Select(x => Text(x)).ToArray();
        if (values.Distinct(StringComparer.Ordinal).Count() != values.Length ||
            values.Except(allowed).Any()) throw Invalid();
        return values;
    }
    /// <summary>
    /// Null is allowed. Otherwise the value must be two non-empty segments of [A-Za-z0-9_-] joined
    /// by exactly one dot, within 1024 characters.
    /// </summary>
    internal static string? Cursor(JsonElement node)
    {
        var value = Optional(node, 1024);
        return value is null || Regex.IsMatch(value, "\\A[A-Za-z0-9_-]+\\.[A-Za-z0-9_-]+\\z") ? value : throw Invalid();
    }
    /// <summary>
    /// Accepts only UTC text ending in Z, with either exactly six fractional digits or none. Null
    /// means the time is absent.
    /// </summary>
    internal static DateTimeOffset? Time(JsonElement node)
    {
        if (node.ValueKind == JsonValueKind.Null) return null;
        var text = Text(node, 40);
        if (!text.EndsWith('Z') || !DateTimeOffset.TryParseExact(text,
            ["yyyy-MM-dd'T'HH:mm:ss.ffffff'Z'", "yyyy-MM-dd'T'HH:mm:ss'Z'"],
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal,
            out var value)) throw Invalid();
        return value;
    }
    /// <summary>
    /// received_at must be JSON null. attachment_count is capped at 128, and size_bytes is capped
    /// at Maximum.
    /// </summary>
    internal static ArchiveMessage Message(JsonElement n)
    {
        Null(n.GetProperty("received_at"));
        return new ArchiveMessage(Id(Text(n.GetProperty("email_id"))), Optional(n.GetProperty("message_id"), 512),
            Optional(n.GetProperty("subject")), Optional(n.GetProperty("from")), Optional(n.GetProperty("to")),
            Number(n.GetProperty("size_bytes")), (int)Number(n.GetProperty("attachment_count"), 128),
            Choices(n.GetProperty("body_formats"), "text", "html"),
            Choices(n.GetProperty("truncated_fields"), "subject", "from", "to"));
    }
    /// <summary>
    /// Accepts only the one fixed coverage statement: bound uploads only, unknown search status,
    /// and every completeness flag false.
    /// </summary>
    internal static void Coverage(JsonElement n)
    {
        Exact(n, "inventory", "archive_complete", "provider_complete", "local_only_uploads_included",
            "unbound_uploads_included", "legacy_messages_included", "search_status");
        Equal(n.GetProperty("inventory"), "bound_uploads_only");
        Equal(n.GetProperty("search_status"), "unknown");
        foreach (var name in new[] { "archive_complete", "provider_complete", "local_only_uploads_included",
                "unbound_uploads_included", "legacy_messages_included" })
            False(n.GetProperty(name));
    }
    /// <summary>
    /// The observed time is used to recompute lease_expired and retry_due, which must agree with
    /// the server's flags.
    /// </summary>
    internal static ArchiveProcessingItem Processing(JsonElement n, DateTimeOffset observed)
    {
        Exact(n, "status_id", "upload_id", "received_bytes", "retention_state", "projection");
        var uploadText = Text(n.GetProperty("upload_id"));
        if (!Regex.IsMatch(uploadText, "\\A[0-9a-f]{32}\\z")) throw Invalid();
        var retention = Text(n.GetProperty("retention_state"));
        var bytes = Number(n.GetProperty("received_bytes"));
        // Retention must be "uploading" or "original_retained", and a retained original cannot
        // have zero received bytes.
        if ((retention != "uploading" && retention != "original_retained") ||
            (retention == "original_retained" && bytes == 0)) throw Invalid();
        var p = n.GetProperty("projection");
        Exact(p, "state", "version", "attempts", "attempt_limit", "reason", "lease_until", "lease_expired", "retry_at",
            "retry_due", "canonical_email_id");
        var state = Text(p.GetProperty("state"));
        if (state is not ("not_ready" or "completed" or "not_scheduled" or "pending" or "running" or "blocked" or "failed"))
            throw Invalid();
        var version = Optional(p.GetProperty("version"), 20);
        int? attempts = p.GetProperty("attempts").ValueKind == JsonValueKind.Null
            ? null : (int)Number(p.GetProperty("attempts"), 1000);
        int? limit = p.GetProperty("attempt_limit").ValueKind == JsonValueKind.Null
            ? null : (int)Number(p.GetProperty("attempt_limit"), 1000);
        var reason = Optional(p.GetProperty("reason"), 32);
        var lease = Time(p.GetProperty("lease_until"));
        var retry = Time(p.GetProperty("retry_at"));
        bool? expired = p.GetProperty("lease_expired").ValueKind == JsonValueKind.Null
            ? null : p.GetProperty("lease_expired").GetBoolean();
        bool? due = p.GetProperty("retry_due").ValueKind == JsonValueKind.Null
            ? null : p.GetProperty("retry_due").GetBoolean();
        var canonical = Optional(p.GetProperty("canonical_email_id"), 20);
        // In the two unscheduled states, every projection field except state must be null.
        if (state is "not_ready" or "not_scheduled")
        {
            // "not_ready" must be paired with "uploading", and "not_scheduled" with
            // "original_retained". The two == results are compared with !=.
            if (state == "not_ready" != (retention == "uploading"))
                throw Invalid();
            foreach (var field in p.EnumerateObject().Where(x => x.Name != "state")) Null(field.Value);
        }
        else
        {
            // Scheduled states need a retained original and a canonical decimal version. Attempts
            // must not exceed the limit or the version. For example, version "3", attempts 2 and
            // limit 5 pass, but attempts 4 fails against version 3.
            var invalidOriginal = retention != "original_retained" || version == null ||
                !Regex.IsMatch(version, "\\A(0|[1-9][0-9]{0,18})\\z")
                || !long.TryParse(version, System.Globalization.NumberStyles.None,
                       System.Globalization.CultureInfo.InvariantCulture, out var versionNumber) ||
                attempts is null || limit is null || limit < 1 || attempts > limit || attempts > versionNumber;
            // Only "running" carries a lease. lease_expired must equal observed >= lease_until, so
            // a null flag also fails. For example, a lease ending before observed requires true.
            var invalidLease = state == "running"
                ? lease is null || attempts < 1 || expired != observed >= lease
                : lease is not null || expired is not null;
            // Only "failed" carries a retry time. It needs reason "storage_unavailable" and a
            // retry_due flag that matches observed >= retry_at.
            var invalidRetry = state == "failed"
                ? retry is null || attempts < 1 || reason != "storage_unavailable" || due != observed >= retry
                : retry is not null || due is not null;
            // "blocked" needs one of the listed reasons, and "attempt_limit" is valid only when
            // attempts equals limit. Every state other than "failed" and "blocked" must have a
            // null reason.
            var invalidReason = state == "blocked"
                ? !(reason is "storage_unavailable" or "parse_failed" or "unresolved_source"
                    or "identity_conflict" or "original_mismatch" or "authorization_revoked" or "attempt_limit" &&
                    (reason != "attempt_limit" || attempts == limit))
                : state != "failed" && reason != null;
            // Only "completed" has a canonical id, and it needs at least one attempt.
            var invalidCanonical = state == "completed" ? (attempts < 1 || canonical is null) : canonical != null;
            if (invalidOriginal || invalidLease || invalidRetry || invalidReason || invalidCanonical) throw Invalid();
            // Id is applied here so that the canonical id format is checked only after the
            // combined checks pass.
            if (state == "completed") Id(canonical!);
        }
        // status_id must be 64 lowercase hex characters. upload_id was already matched against 32
        // hex characters, which is the form the "N" format parses.
        return new(Hash(Text(n.GetProperty("status_id"))), Guid.ParseExact(uploadText, "N"), bytes, retention,
            state, version, attempts, limit, reason, lease, expired, retry, due, canonical);
    }
}
