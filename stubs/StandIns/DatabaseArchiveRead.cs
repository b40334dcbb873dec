// Stands in for the read side of the maker's database archive service at https://mail-api.example/
// (SelveNex's HttpMailArchiveReader), over what DatabaseArchive.cs received: canonical-archive/v1/
// accounts (the token's accounts), .../accounts/{a}/processing (its connections), .../connections/
// {b}/generations/{g}/processing (every upload of the connection, paged by status id) and
// .../processing/uploads/{id}, and the recovery list .../messages?include_recovery=true&
// recovery_kind=original-message (one item per archived message, newest first, with Subject,
// From, To, Message-ID and Date read from the original's header and its attachments counted by
// MimeKit). Processing of a committed original is reported completed at once; an upload not yet
// committed is not_ready. Bearer tokens come from the sign-in stand-in (mail/archive.read).
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using MimeKit;
using static SelveNex.StandIns.DatabaseArchive;

namespace SelveNex.StandIns;

internal sealed class DatabaseArchiveRead : IStandIn
{
    private static readonly object Coverage = new
    {
        inventory = "bound_uploads_only", archive_complete = false, provider_complete = false,
        local_only_uploads_included = false, unbound_uploads_included = false, legacy_messages_included = false,
        search_status = "unknown"
    };

    public void Map(WebApplication app)
    {
        var site = app.MapGroup("/canonical-archive/v1/accounts").RequireHost(DatabaseArchive.Host);
        site.MapGet("", (HttpRequest request) =>
        {
            if (AccountsSignIn.Subject(request, "mail/archive.read") is not { } subject) return Results.Unauthorized();
            lock (Gate)
                return Results.Json(new
                {
                    accounts = Accounts.TryGetValue(subject, out var account) ? new[] { new { account_id = account } } : [],
                    truncated = false
                });
        });
        site.MapGet("/{a}/processing", (HttpRequest request, string a) =>
        {
            lock (Gate)
            {
                if (Owner(request, a) is { } refused) return refused;
                var connections = Bindings.Values.Where(b => b.Account == a)
                    .Select(b => new { binding_id = b.Id, generation = b.Generation, source_namespace = b.Namespace }).ToArray();
                return connections.Length == 0 ? Results.NotFound()
                    : Results.Json(new { account_id = a, connections, coverage = Coverage });
            }
        });
        const string Connection = "/{a}/connections/{b}/generations/{g:int}/processing";
        site.MapGet(Connection, (HttpRequest request, string a, string b, int g, int? limit, string? cursor) =>
        {
            lock (Gate)
            {
                if (Owner(request, a) is { } refused) return refused;
                if (limit is not (>= 1 and <= 100)) return Results.BadRequest();
                var after = cursor is null ? "" : cursor.StartsWith("after.", StringComparison.Ordinal) ? cursor[6..] : null;
                if (after is null) return Results.BadRequest();
                var all = Uploads.Values.Where(u => u.Account == a && u.BindingId == b && u.Generation == g)
                    .Select(u => (Status: StatusId(u), Upload: u)).Where(x => string.CompareOrdinal(x.Status, after) > 0)
                    .OrderBy(x => x.Status, StringComparer.Ordinal).ToArray();
                var page = all.Take(limit.Value).ToArray();
                var items = page.Select(x => Item(x.Upload)).ToArray();
                var counts = new
                {
                    retention = page.GroupBy(x => Retention(x.Upload)).ToDictionary(x => x.Key, x => x.Count()),
                    projection = page.GroupBy(x => Projection(x.Upload)).ToDictionary(x => x.Key, x => x.Count())
                };
                return Results.Json(new
                {
                    account_id = a, binding_id = b, generation = g, observed_at = Time(DateTimeOffset.UtcNow), coverage = Coverage,
                    items, next_cursor = all.Length > page.Length ? "after." + page[^1].Status : null,
                    order = "status_id_asc", consistency = "best_effort", counts_scope = "returned_page_only", page_counts = counts
                });
            }
        });
        site.MapGet(Connection + "/uploads/{u}", (HttpRequest request, string a, string b, int g, string u) =>
        {
            lock (Gate)
            {
                if (Owner(request, a) is { } refused) return refused;
                if (!Uploads.TryGetValue(u, out var upload) || upload.Account != a || upload.BindingId != b || upload.Generation != g)
                    return Results.NotFound();
                return Results.Json(new
                {
                    account_id = a, binding_id = b, generation = g, observed_at = Time(DateTimeOffset.UtcNow),
                    coverage = Coverage, item = Item(upload)
                });
            }
        });
        site.MapGet("/{a}/messages", (HttpRequest request, string a, int? limit, string? cursor) =>
        {
            lock (Gate)
            {
                if (Owner(request, a) is { } refused) return refused;
                if (limit is not (>= 1 and <= 100) || request.Query["include_recovery"] != "true") return Results.BadRequest();
                long before = long.MaxValue;
                if (cursor is not null && !(cursor.StartsWith("before.", StringComparison.Ordinal) && long.TryParse(cursor[7..], out before)))
                    return Results.BadRequest();
                // Only originals are kept here, so the constructed kinds have nothing to recover.
                var all = request.Query["recovery_kind"] != "original-message" ? [] : Uploads.Values
                    .Where(u => u.Account == a && u.ReceiptId is not null && u.EmailId < before)
                    .OrderByDescending(u => u.EmailId).DistinctBy(u => u.EmailId).ToArray();
                var page = all.Take(limit.Value).ToArray();
                return Results.Json(new
                {
                    account_id = a, items = page.Select(Recovery).ToArray(),
                    next_cursor = all.Length > page.Length ? "before." + page[^1].EmailId : null,
                    order = "archive_id_desc", view = "retained_revisions", consistency = "best_effort", archive_complete = false
                });
            }
        });
    }

    private static IResult? Owner(HttpRequest request, string account)
    {
        if (AccountsSignIn.Subject(request, "mail/archive.read") is not { } subject) return Results.Unauthorized();
        return Accounts.GetValueOrDefault(subject) == account ? null : Results.NotFound();
    }

    private static string StatusId(Upload upload) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes("status/" + upload.Id)));
    private static string Retention(Upload upload) => upload.ReceiptId is null ? "uploading" : "original_retained";
    private static string Projection(Upload upload) => upload.ReceiptId is null ? "not_ready" : "completed";
    private static string Time(DateTimeOffset value) => value.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.ffffff'Z'", CultureInfo.InvariantCulture);

    private static object Item(Upload upload)
    {
        var done = upload.ReceiptId is not null;
        return new
        {
            status_id = StatusId(upload), upload_id = upload.Id, received_bytes = upload.Data.Length,
            retention_state = Retention(upload),
            projection = new
            {
                state = Projection(upload), version = done ? "1" : null, attempts = done ? 1 : (int?)null,
                attempt_limit = done ? 5 : (int?)null, reason = (string?)null, lease_until = (string?)null,
                lease_expired = (bool?)null, retry_at = (string?)null, retry_due = (bool?)null,
                canonical_email_id = done ? upload.EmailId.ToString(CultureInfo.InvariantCulture) : null
            }
        };
    }

    private static object Recovery(Upload upload)
    {
        var mime = upload.Data.ToArray();
        var head = Encoding.UTF8.GetString(mime, 0, Math.Min(mime.Length, 65536)).Split("\r\n\r\n")[0];
        string? Header(string name) =>
            Regex.Match(head, "^" + name + ":[ \t]*(.*(?:\r\n[ \t].*)*)", RegexOptions.Multiline | RegexOptions.IgnoreCase) is { Success: true } m
                ? Regex.Replace(m.Groups[1].Value, "\r\n[ \t]+", " ").Trim() : null;
        var date = DateTimeOffset.TryParse(Regex.Replace(Header("Date") ?? "", @"\s*\(.*\)$", ""), CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal, out var parsed) ? parsed : upload.ObservedAt;
        // An IMAP source names its folder, UIDVALIDITY and UID; a client-retained one only its
        // folder, so the connection's generation and the archive's own id stand for the others.
        uint validity = (uint)upload.Generation, uid = (uint)upload.EmailId;
        if (upload.SourceNamespace == "imap-uid-v1")
        {
            using var source = JsonDocument.Parse(upload.SourceId);
            validity = uint.Parse(source.RootElement.GetProperty("uidvalidity").GetString()!, CultureInfo.InvariantCulture);
            uid = uint.Parse(source.RootElement.GetProperty("uid").GetString()!, CultureInfo.InvariantCulture);
        }
        var messageId = Header("Message-ID");
        return new
        {
            email_id = upload.EmailId.ToString(CultureInfo.InvariantCulture), message_id = messageId, size_bytes = upload.Length,
            attachment_count = MimeMessage.Load(new MemoryStream(mime)).Attachments.Count(), received_at = (string?)null, truncated_fields = Array.Empty<string>(),
            subject = Header("Subject"), from = Header("From"), to = Header("To"), body_formats = Array.Empty<string>(),
            recovery = new
            {
                recovery_id = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes("recovery/" + upload.Id))),
                kind = "original-message", role = "primary", part_index = 0,
                historical_message_id = messageId ?? "<" + upload.Id + "@" + DatabaseArchive.Host + ">",
                historical_date_utc = Time(date), constructed_at_utc = (string?)null, source_folder = upload.Folder,
                uidvalidity = validity, uid,
                source_sha256 = upload.Sha256, artifact_sha256 = upload.Sha256, retained_sha256 = upload.Sha256
            }
        };
    }
}
