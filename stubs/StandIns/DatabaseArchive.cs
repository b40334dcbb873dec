// Stands in for the maker's database archive service at https://mail-api.example/ (SelveNex's
// DatabaseArchiveFeature.Origin), capture and ingestion side, as HttpArchiveCaptureApi and
// HttpBoundArchiveCaptureTransport call it: archive-capture/v1/bindings (list, enrol a mailbox),
// .../generations/{g}/consent (read, change with expected_version), and the uploads under
// .../consents/{v}/uploads/{id}: manifest, chunks (offset = bytes received so far, X-Chunk-Sha256
// checked), commit (whole original checked against the manifest's length and SHA-256), and small
// originals in one request. Bearer tokens come from the sign-in stand-in (mail/archive.ingest).
// Database storage is a paid feature on the service's side: every account answers
// database_storage_available false and 403 subscription_required until a test's own call,
// POST /_test/archive/subscription with that account's capture token, turns it on for that
// account. Uploads need the binding's current, enabled consent (409 consent_conflict otherwise).
// An original retained again for the same source (under a later consent version) is the same
// archived message: its upload gets its own receipt and the earlier upload's email id.
// The read side is DatabaseArchiveRead.cs. Everything is kept in memory.
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SelveNex.StandIns;

internal sealed class DatabaseArchive : IStandIn
{
    internal const string Host = "mail-api.example";
    internal const int Chunk = 262144;
    private const string Policy = "mail-client-capture-v1";
    internal static readonly object Gate = new();
    private static readonly HashSet<string> Paid = new(StringComparer.Ordinal);
    internal static readonly Dictionary<string, string> Accounts = new(StringComparer.Ordinal);
    internal static readonly Dictionary<string, Binding> Bindings = new(StringComparer.Ordinal);
    internal static readonly Dictionary<string, Upload> Uploads = new(StringComparer.Ordinal);
    private static long _nextEmail;

    internal sealed class Binding
    {
        public required string Subject, Account, Id, Address, Provider, Region, ClientMailbox, ClientConnection;
        public int Generation = 1, Version;
        public bool Enabled;
        public string Namespace = "client-retained-v1";
    }

    internal sealed class Upload
    {
        public required string Id, Account, BindingId, SourceNamespace, SourceId, Sha256, Folder;
        public required int Generation;
        public required long Length;
        public required DateTimeOffset ObservedAt;
        public MemoryStream Data = new();
        public string? ReceiptId;
        public long EmailId;
    }

    public void Map(WebApplication app)
    {
        var site = app.MapGroup("").RequireHost(Host);
        site.MapPost("/_test/archive/subscription", (HttpRequest request) =>
        {
            if (AccountsSignIn.Subject(request, "mail/archive.ingest") is not { } subject) return Results.Unauthorized();
            lock (Gate) Paid.Add(subject);
            return Results.NoContent();
        });
        site.MapGet("/archive-capture/v1/bindings", (HttpRequest request) =>
        {
            if (AccountsSignIn.Subject(request, "mail/archive.ingest") is not { } subject) return Results.Unauthorized();
            // Only bindings provisioned by the service for WorkMail (imap-uid-v1) are listed here;
            // this stand-in provisions none, and enrolled mailboxes are kept by the client.
            lock (Gate)
                return Results.Json(new { items = Array.Empty<object>(), database_storage_available = Paid.Contains(subject), policy_version = Policy });
        });
        site.MapPost("/archive-capture/v1/bindings", async (HttpRequest request) =>
        {
            if (AccountsSignIn.Subject(request, "mail/archive.ingest") is not { } subject) return Results.Unauthorized();
            if (await BodyAsync(request) is not { } body) return Results.BadRequest();
            string Field(string name) => body[name]?.GetValue<string>() ?? "";
            lock (Gate)
            {
                if (!Paid.Contains(subject)) return Error(403, "subscription_required");
                var account = AccountOf(subject);
                var existing = Bindings.Values.FirstOrDefault(b => b.Subject == subject && b.ClientMailbox == Field("client_mailbox_id"));
                var binding = existing ?? new Binding
                {
                    Subject = subject, Account = account, Id = "bnd_" + RandomNumberGenerator.GetHexString(24, true),
                    Address = Field("mailbox_address"), Provider = Field("provider"), Region = Field("region"),
                    ClientMailbox = Field("client_mailbox_id"), ClientConnection = Field("client_connection_id")
                };
                if (binding.ClientMailbox.Length == 0 || binding.ClientConnection.Length == 0 || binding.Address.Length == 0)
                    return Results.BadRequest();
                if (existing is not null && (existing.ClientConnection != Field("client_connection_id") ||
                    existing.Address != Field("mailbox_address") || existing.Provider != Field("provider") || existing.Region != Field("region")))
                    return Error(409, "enrollment_conflict");
                Bindings[binding.Id] = binding;
                return Results.Json(new
                {
                    account_id = account, binding_id = binding.Id, generation = binding.Generation,
                    mailbox_address = binding.Address, provider = binding.Provider, region = binding.Region,
                    source_namespace = binding.Namespace, client_mailbox_id = binding.ClientMailbox,
                    client_connection_id = binding.ClientConnection
                });
            }
        });
        const string Generation = "/archive-capture/v1/accounts/{a}/bindings/{b}/generations/{g:int}";
        site.MapGet(Generation + "/consent", (HttpRequest request, string a, string b, int g) =>
        {
            lock (Gate)
            {
                if (Find(request, a, b, g, out var subject) is not { } binding) return subject is null ? Results.Unauthorized() : Error(404, "mailbox_not_enrolled");
                return Results.Json(Consent(binding, Paid.Contains(subject!)));
            }
        });
        site.MapPut(Generation + "/consent", async (HttpRequest request, string a, string b, int g) =>
        {
            var body = await BodyAsync(request);
            lock (Gate)
            {
                if (Find(request, a, b, g, out var subject) is not { } binding) return subject is null ? Results.Unauthorized() : Error(404, "mailbox_not_enrolled");
                if (body?["enabled"]?.GetValue<bool>() is not { } enabled || body["expected_version"]?.GetValue<int>() is not { } expected ||
                    body["policy_version"]?.GetValue<string>() != Policy) return Results.BadRequest();
                if (expected != binding.Version) return Error(409, "consent_conflict");
                if (enabled && !Paid.Contains(subject!)) return Error(403, "subscription_required");
                binding.Version++;
                binding.Enabled = enabled;
                return Results.Json(Consent(binding, null));
            }
        });
        var uploads = site.MapGroup(Generation + "/consents/{v:int}/uploads/{u}");
        uploads.MapPost("", async (HttpRequest request, string a, string b, int g, int v, string u) =>
        {
            var manifest = await BodyAsync(request);
            lock (Gate)
            {
                if (Ingest(request, a, b, g, v, u, out var binding) is { } refused) return refused;
                if (Uploads.TryGetValue(u, out var known))
                    return Same(known, manifest) ? Status(known) : Error(409, "upload_conflict");
                if (Create(binding!, u, manifest) is not { } upload) return Error(400, "invalid_manifest");
                Uploads[u] = upload;
                return Status(upload);
            }
        });
        uploads.MapGet("", (HttpRequest request, string a, string b, int g, int v, string u) =>
        {
            lock (Gate)
                return Ingest(request, a, b, g, v, u, out _) ?? (Uploads.TryGetValue(u, out var upload) ? Status(upload) : Results.NotFound());
        });
        uploads.MapPut("/chunks/{offset:long}", async (HttpRequest request, string a, string b, int g, int v, string u, long offset) =>
        {
            using var body = new MemoryStream();
            await request.Body.CopyToAsync(body);
            var bytes = body.ToArray();
            lock (Gate)
            {
                if (Ingest(request, a, b, g, v, u, out _) is { } refused) return refused;
                if (!Uploads.TryGetValue(u, out var upload)) return Results.NotFound();
                if (upload.ReceiptId is not null || offset != upload.Data.Length) return Error(409, "offset_mismatch");
                if (bytes.Length != Math.Min(Chunk, upload.Length - offset)) return Error(400, "chunk_length");
                if (request.Headers["X-Chunk-Sha256"].ToString() != Convert.ToHexStringLower(SHA256.HashData(bytes)))
                    return Error(400, "chunk_sha256_mismatch");
                upload.Data.Write(bytes);
                return Status(upload);
            }
        });
        uploads.MapPost("/commit", (HttpRequest request, string a, string b, int g, int v, string u) =>
        {
            lock (Gate)
            {
                if (Ingest(request, a, b, g, v, u, out _) is { } refused) return refused;
                if (!Uploads.TryGetValue(u, out var upload)) return Results.NotFound();
                return upload.ReceiptId is not null || Retain(upload) ? Status(upload) : Error(409, "original_mismatch");
            }
        });
        uploads.MapPost("/original", async (HttpRequest request, string a, string b, int g, int v, string u) =>
        {
            var body = await BodyAsync(request);
            lock (Gate)
            {
                if (Ingest(request, a, b, g, v, u, out var binding) is { } refused) return refused;
                var manifest = body?["manifest"] as JsonObject;
                if (Uploads.TryGetValue(u, out var known))
                    return Same(known, manifest) && known.ReceiptId is not null ? Status(known) : Error(409, "upload_conflict");
                byte[] original;
                try { original = Convert.FromBase64String(body?["original_base64"]?.GetValue<string>() ?? ""); }
                catch (FormatException) { return Results.BadRequest(); }
                if (Create(binding!, u, manifest) is not { } upload || original.Length > Chunk) return Error(400, "invalid_manifest");
                upload.Data.Write(original);
                if (!Retain(upload)) return Error(409, "original_mismatch");
                Uploads[u] = upload;
                return Status(upload);
            }
        });
    }

    internal static string AccountOf(string subject)
    {
        if (!Accounts.TryGetValue(subject, out var account))
            Accounts[subject] = account = "acct_" + RandomNumberGenerator.GetHexString(24, true);
        return account;
    }

    private static async Task<JsonObject?> BodyAsync(HttpRequest request)
    {
        try { return JsonNode.Parse(await new StreamReader(request.Body).ReadToEndAsync()) as JsonObject; }
        catch (JsonException) { return null; }
    }

    internal static IResult Error(int status, string code) => Results.Json(new { error = new { code } }, statusCode: status);

    /// <summary>The binding of the path if it belongs to the token's subject; subject null means no valid token.</summary>
    private static Binding? Find(HttpRequest request, string account, string binding, int generation, out string? subject)
    {
        subject = AccountsSignIn.Subject(request, "mail/archive.ingest");
        return subject is not null && Bindings.TryGetValue(binding, out var found) && found.Subject == subject &&
               found.Account == account && found.Generation == generation ? found : null;
    }

    private static Dictionary<string, object> Consent(Binding binding, bool? available)
    {
        var reply = new Dictionary<string, object>
        {
            ["account_id"] = binding.Account, ["binding_id"] = binding.Id, ["generation"] = binding.Generation,
            ["source_namespace"] = binding.Namespace, ["policy_version"] = Policy, ["version"] = binding.Version,
            ["enabled"] = binding.Enabled, ["eligible"] = true
        };
        if (available is { } value) reply["database_storage_available"] = value;
        return reply;
    }

    /// <summary>Null when the upload may go on; otherwise the refusal.</summary>
    private static IResult? Ingest(HttpRequest request, string a, string b, int g, int v, string u, out Binding? binding)
    {
        binding = Find(request, a, b, g, out var subject);
        if (subject is null) return Results.Unauthorized();
        if (binding is null) return Error(404, "mailbox_not_enrolled");
        if (!Paid.Contains(subject)) return Error(403, "subscription_required");
        if (!binding.Enabled || v != binding.Version) return Error(409, "consent_conflict");
        return Guid.TryParseExact(u, "N", out _) && u == u.ToLowerInvariant() ? null : Results.BadRequest();
    }

    private static Upload? Create(Binding binding, string id, JsonObject? manifest)
    {
        try
        {
            var length = manifest!["raw_length"]!.GetValue<long>();
            var sha = manifest["raw_sha256"]!.GetValue<string>();
            var folders = manifest["folders"]!.AsArray();
            var selected = manifest["folder_ids"]!.AsArray().Select(f => f!.GetValue<string>()).ToArray();
            if (manifest["schema_version"]!.GetValue<int>() != 1 || manifest["source_namespace"]!.GetValue<string>() != binding.Namespace ||
                length is < 1 or > 33554432 || sha.Length != 64 || selected.Length == 0) return null;
            return new Upload
            {
                Id = id, Account = binding.Account, BindingId = binding.Id, Generation = binding.Generation,
                SourceNamespace = binding.Namespace, SourceId = manifest["source_id"]!.GetValue<string>(), Sha256 = sha, Length = length,
                ObservedAt = DateTimeOffset.Parse(manifest["observed_at"]!.GetValue<string>()),
                Folder = folders.First(f => f!["id"]!.GetValue<string>() == selected[0])!["name"]!.GetValue<string>()
            };
        }
        catch (Exception e) when (e is NullReferenceException or InvalidOperationException or FormatException) { return null; }
    }

    private static bool Same(Upload upload, JsonObject? manifest) =>
        manifest?["raw_sha256"]?.GetValue<string>() == upload.Sha256 && manifest["raw_length"]?.GetValue<long>() == upload.Length &&
        manifest["source_id"]?.GetValue<string>() == upload.SourceId;

    /// <summary>Keeps the original once every byte has come and its SHA-256 is the manifest's.</summary>
    private static bool Retain(Upload upload)
    {
        if (upload.Data.Length != upload.Length || Convert.ToHexStringLower(SHA256.HashData(upload.Data.ToArray())) != upload.Sha256)
            return false;
        upload.ReceiptId = "rcpt_" + RandomNumberGenerator.GetHexString(24, true);
        upload.EmailId = Uploads.Values.FirstOrDefault(u => u != upload && u.ReceiptId is not null && u.BindingId == upload.BindingId &&
            u.Generation == upload.Generation && u.SourceId == upload.SourceId && u.Sha256 == upload.Sha256)?.EmailId ?? ++_nextEmail;
        return true;
    }

    private static IResult Status(Upload upload) => Results.Json(new
    {
        upload_id = upload.Id, received_bytes = upload.Data.Length,
        retention_state = upload.ReceiptId is null ? "uploading" : "original_retained",
        receipt = upload.ReceiptId is null ? null : new
        {
            upload_id = upload.Id, mime_sha256 = upload.Sha256, mime_bytes = upload.Length, receipt_id = upload.ReceiptId,
            retention_state = "original_retained", projection_state = "pending"
        }
    });
}
