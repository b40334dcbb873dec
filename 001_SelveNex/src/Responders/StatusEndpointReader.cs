/*
 * Fetches task status snapshots and pages of events from one HTTPS origin and turns the JSON
 * replies into checked records, rejecting any reply whose shape differs from what is expected.
 * Both public reads go through ReadAsync. It gets a bearer grant from the access provider, sends a
 * GET, maps HTTP and cancellation outcomes to StatusEndpointException codes, caps the body size
 * and parses it with duplicate property names rejected. SnapshotAsync and EventsAsync then check
 * the document with the static validators at the end of the class, and any lookup or parsing
 * failure becomes invalid_response. The instance owns its HttpClient and releases it in Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace SelveNex.Responders;

internal sealed class StatusEndpointReader : IStatusEndpointReader, IDisposable
{
    private readonly Uri _origin;
    private readonly IStatusEndpointAccess _access;
    private readonly HttpClient _http;

    internal StatusEndpointReader(
        Uri origin,
        IStatusEndpointAccess access,
        HttpMessageHandler? handler = null)
    {
        if (!origin.IsAbsoluteUri || origin.Scheme != Uri.UriSchemeHttps ||
            origin.UserInfo.Length != 0 || origin.Query.Length != 0 ||
            origin.Fragment.Length != 0 || origin.AbsolutePath != "/")
            throw new ArgumentException("Use the approved HTTPS origin without a path.");
        _origin = origin;
        _access = access;
        // Only the default handler has redirects, cookies, credentials and automatic decompression
        // turned off; a supplied handler is used as given, with whatever settings it carries.
        var selectedHandler = handler ?? new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            UseCookies = false,
            Credentials = null,
            AutomaticDecompression = System.Net.DecompressionMethods.None
        };
        // ReadAsync also cancels its linked token after this same 20 seconds, so reading the body
        // is bounded as well as waiting for headers.
        _http = new HttpClient(selectedHandler) { Timeout = TimeSpan.FromSeconds(20) };
    }

    public async Task<StatusEndpointSnapshot> SnapshotAsync(
        Guid taskId, CancellationToken token)
    {
        // The document is disposed when this method returns, so every value kept in the snapshot
        // is pulled out as a string or number first.
        using var document = await ReadAsync(taskId, "snapshot", token).ConfigureAwait(false);
        // Inside this block a StatusEndpointException passes through unchanged, while any other
        // failure, such as a missing property, a wrong JSON kind or an unparsable GUID, becomes
        // invalid_response.
        try
        {
            var root = document.RootElement;
            // Keys demands exactly this set of top-level names; duplicate names were already
            // rejected by ReadAsync.
            Keys(root, "task_id", "generation", "status", "result_revision",
                "authority_producer_id", "result", "work_item_counts",
                "head_cursor", "evidence_only");
            if (root.GetProperty("task_id").GetGuid() != taskId
                || root.GetProperty("evidence_only").ValueKind != JsonValueKind.True)
                throw Invalid();
            int generation = Positive(root, "generation");
            int revision = root.GetProperty("result_revision").GetInt32();
            if (revision < 0) throw Invalid();
            string status = Status(root.GetProperty("status").GetString());
            string producer = Identifier(root.GetProperty("authority_producer_id").GetString());
            var result = root.GetProperty("result").ValueKind == JsonValueKind.Null
                ? null : Event(root.GetProperty("result"));
            // A null result is allowed only while result_revision is 0; otherwise the embedded
            // event must be task.result or task.reopened and match the top-level producer,
            // generation, revision and status, so generation 3, revision 2 and verified require an
            // event with exactly those values.
            if ((result == null && revision != 0) ||
                (result != null && (result.Kind is not ("task.result" or "task.reopened") ||
                    result.Producer != producer || result.Generation != generation ||
                    result.Revision != revision || result.Status != status))) throw Invalid();
            var counts = new Dictionary<string, int>();
            foreach (var p in root.GetProperty("work_item_counts").EnumerateObject())
            {
                // Count keys must be "pending" or one of the five statuses, and Status is called
                // here only for its throw; a negative count is rejected.
                if (p.Name != "pending") Status(p.Name);
                int count = p.Value.GetInt32();
                if (count < 0) throw Invalid();
                counts.Add(p.Name, count);
            }
            return new StatusEndpointSnapshot(taskId, generation, status, revision, producer, result,
                counts, Cursor(root.GetProperty("head_cursor").GetString()));
        }
        catch (StatusEndpointException) { throw; }
        catch { throw Invalid(); }
    }

    public async Task<StatusEndpointEvents> EventsAsync(
        Guid taskId, string after, CancellationToken token)
    {
        // The caller's cursor is checked before any request is sent and is then URI-escaped into
        // the query.
        Cursor(after);
        using var document = await ReadAsync(taskId,
            "events?after=" + Uri.EscapeDataString(after) + "&limit=50", token).ConfigureAwait(false);
        try
        {
            var root = document.RootElement;
            Keys(root, "events", "next_cursor", "head_cursor", "has_more", "evidence_only");
            if (root.GetProperty("evidence_only").ValueKind != JsonValueKind.True)
                throw Invalid();
            var values = root.GetProperty("events");
            if (values.ValueKind != JsonValueKind.Array || values.GetArrayLength() > 100)
                throw Invalid();
            var events = values.EnumerateArray().Select(Event).ToArray();
            // Within a page, event ids must be distinct and sequence numbers must strictly
            // increase; for sequences 4, 7, 7 the second pair fails.
            if (events.Select(e => e.EventId).Distinct().Count() != events.Length ||
                events.Zip(events.Skip(1)).Any(p => p.First.Sequence >= p.Second.Sequence))
                throw Invalid();
            string next = Cursor(root.GetProperty("next_cursor").GetString());
            string head = Cursor(root.GetProperty("head_cursor").GetString());
            bool more = root.GetProperty("has_more").GetBoolean();
            // When has_more is true, the page must show progress: at least one event and a next
            // cursor that differs from the one sent. This way, paging on next_cursor cannot stall
            // at the same position.
            if (more && (events.Length == 0 || next == after)) throw Invalid();
            return new StatusEndpointEvents(events, next, head, more);
        }
        catch (StatusEndpointException) { throw; }
        catch { throw Invalid(); }
    }

    private async Task<JsonDocument> ReadAsync(Guid taskId, string path, CancellationToken token)
    {
        // This check sits outside any try, so an empty id reaches the caller as ArgumentException
        // rather than a status code.
        if (taskId == Guid.Empty)
            throw new ArgumentException("A linked task is required.");
        var grant = await _access.GetAsync(_origin, taskId, token).ConfigureAwait(false);
        // A grant is used only if it is present, not revoked, starts with nts1_, is 20 to 8192
        // characters long and contains no whitespace; anything else is reported as
        // authorization_required before any request is sent.
        if (grant is null || grant.Revoked.IsCancellationRequested ||
            !grant.Token.StartsWith("nts1_", StringComparison.Ordinal) ||
            grant.Token.Length is < 20 or > 8192 || grant.Token.Any(char.IsWhiteSpace))
            throw new StatusEndpointException("authorization_required");
        // The caller's token, the grant's revocation and the client timeout are combined, so any
        // one of the three stops the send or the body read.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(token, grant.Revoked);
        linked.CancelAfter(_http.Timeout);
        // The order of the catch clauses matters. Caller cancellation propagates as
        // OperationCanceledException, and existing status codes pass through. Cancellation caused
        // by revocation becomes authorization_required. Everything else, including the linked
        // timeout and network errors, becomes service_unavailable.
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get,
                new Uri(_origin, "api/task-status/v1/tasks/" + taskId.ToString("D") + "/" + path));
            request.Headers.Authorization = new("Bearer", grant.Token);
            request.Headers.Accept.Add(new("application/json"));
            using var response = await _http.SendAsync(request,
                HttpCompletionOption.ResponseHeadersRead, linked.Token).ConfigureAwait(false);
            // Revocation is checked again here and after the body is read, so a grant revoked
            // during the request still yields authorization_required instead of data.
            if (grant.Revoked.IsCancellationRequested)
                throw new StatusEndpointException("authorization_required");
            if (response.StatusCode is System.Net.HttpStatusCode.Unauthorized
                or System.Net.HttpStatusCode.Forbidden)
                throw new StatusEndpointException("authorization_required");
            if (response.StatusCode == System.Net.HttpStatusCode.Gone)
                throw new StatusEndpointException("cursor_expired");
            // Retry-After is used only in its delta form, truncated to whole seconds and clamped
            // to 1 to 3600: a missing header or a date form gives 60, and 0.4 seconds truncates to
            // 0 and then becomes 1.
            if (response.StatusCode == System.Net.HttpStatusCode.TooManyRequests)
                throw new StatusEndpointException("rate_limited",
                    Math.Clamp((int)(response.Headers.RetryAfter?.Delta?.TotalSeconds ?? 60), 1, 3600));
            if (!response.IsSuccessStatusCode)
                throw new StatusEndpointException("service_unavailable");
            // The media type is compared without parameters, so a charset is allowed. The
            // 614,400-byte limit is checked against the declared length here and against the bytes
            // actually read below, since the header may be absent.
            if (response.Content.Headers.ContentType?.MediaType != "application/json" ||
                response.Content.Headers.ContentLength is > 614_400)
                throw Invalid();
            using var stream = await response.Content.ReadAsStreamAsync(linked.Token).ConfigureAwait(false);
            using var memory = new MemoryStream();
            var buffer = new byte[8192];
            while (true)
            {
                int count = await stream.ReadAsync(buffer, linked.Token).ConfigureAwait(false);
                if (count == 0) break;
                // The check runs before each write, so a body of exactly 614,400 bytes is accepted
                // and one byte more is rejected.
                if (memory.Length + count > 614_400) throw Invalid();
                memory.Write(buffer, 0, count);
            }
            if (grant.Revoked.IsCancellationRequested)
                throw new StatusEndpointException("authorization_required");
            // The caller takes the parsed document and disposes it; only when Unique throws is it
            // disposed here.
            var document = JsonDocument.Parse(memory.ToArray(), new JsonDocumentOptions { MaxDepth = 12 });
            try { Unique(document.RootElement); return document; }
            catch { document.Dispose(); throw; }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
        catch (StatusEndpointException) { throw; }
        catch (OperationCanceledException) when (grant.Revoked.IsCancellationRequested)
        { throw new StatusEndpointException("authorization_required"); }
        catch { throw new StatusEndpointException("service_unavailable"); }
    }

    /// <summary>
    /// The eleven expected names must all be present, and the only extra names allowed are
    /// work_item_id, evidence and internal_details.
    /// </summary>
    private static StatusEndpointEvent Event(JsonElement value)
    {
        var expected = new[] { "event_id", "kind", "generation", "revision", "status",
            "occurred_at", "customer_summary", "producer_id", "source", "sequence", "received_at" };
        var names = value.EnumerateObject().Select(p => p.Name).ToArray();
        if (expected.Any(k => !names.Contains(k)) || names.Except(expected).Any(k =>
            k is not "work_item_id" and not "evidence" and not "internal_details")) throw Invalid();
        var id = value.GetProperty("event_id").GetGuid();
        if (id == Guid.Empty) throw Invalid();
        string kind = value.GetProperty("kind").GetString()!;
        if (kind is not ("work_item.status" or "task.result" or "task.reopened")) throw Invalid();
        string status = Status(value.GetProperty("status").GetString());
        // A reopened task must go back to investigating.
        if (kind == "task.reopened" && status != "investigating") throw Invalid();
        string? workItemId = value.TryGetProperty("work_item_id", out var wi)
            ? Identifier(wi.GetString()) : null;
        // work_item_id is required for work_item.status events and not allowed for the two task
        // kinds.
        if (kind == "work_item.status" != (workItemId != null)) throw Invalid();
        // internal_details and evidence are checked for type and size, but neither is carried into
        // the returned event.
        if (value.TryGetProperty("internal_details", out var internalDetails))
            Text(internalDetails.GetString(), 8192);
        if (value.TryGetProperty("evidence", out var evidence) &&
            (evidence.ValueKind != JsonValueKind.Array || evidence.GetArrayLength() > 10))
            throw Invalid();
        // The sequence is a positive 64-bit value. Generation and revision must also be positive
        // here, unlike the snapshot's result_revision, which may be 0.
        long sequence = value.GetProperty("sequence").GetInt64();
        if (sequence <= 0) throw Invalid();
        return new StatusEndpointEvent(id, kind, Positive(value, "generation"),
            Positive(value, "revision"), status,
            Text(value.GetProperty("customer_summary").GetString(), 2048),
            Date(value.GetProperty("occurred_at").GetString()),
            Date(value.GetProperty("received_at").GetString()),
            Identifier(value.GetProperty("producer_id").GetString()),
            Identifier(value.GetProperty("source").GetString()),
            sequence, workItemId);
    }
    private static DateTimeOffset Date(string? value)
    {
        // Only a zero offset passes, so a timestamp ending in Z or +00:00 is kept and one with
        // +02:00 is rejected, as are null and unparsable strings.
        if (!DateTimeOffset.TryParse(value, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.RoundtripKind, out var result) ||
            result.Offset != TimeSpan.Zero) throw Invalid();
        return result;
    }
    private static int Positive(JsonElement root, string name)
    {
        int value = root.GetProperty(name).GetInt32();
        if (value <= 0) throw Invalid();
        return value;
    }
    private static string Identifier(string? value)
    {
        // The identifier is 1 to 64 characters: an ASCII letter or digit first, then letters,
        // digits, underscore, dot or hyphen. \A and \z anchor the whole string, so a trailing
        // newline fails.
        if (value is null || !System.Text.RegularExpressions.Regex.IsMatch(
            value, @"\A[A-Za-z0-9][A-Za-z0-9_.-]{0,63}\z")) throw Invalid();
        return value;
    }
    private static string Status(string? value)
    {
        if (value is not ("investigating" or "implemented" or "deployed"
            or "verified" or "blocked")) throw Invalid();
        return value;
    }
    private static string Cursor(string? value)
    {
        // Cursors are treated as opaque: only the length, 1 to 8192 characters, and the absence of
        // control characters are checked.
        if (value is null || value.Length is 0 or > 8192 ||
            value.Any(char.IsControl)) throw Invalid();
        return value;
    }
    private static string Text(string? value, int bytes)
    {
        // The limit counts UTF-8 bytes, not characters: with 2048, a summary of 700 three-byte
        // characters, which is 2100 bytes, is rejected. Blank text and control characters other
        // than tab, newline and carriage return are also rejected.
        if (string.IsNullOrWhiteSpace(value) || System.Text.Encoding.UTF8.GetByteCount(value) > bytes
            || value.Any(c => char.IsControl(c) && c is not '\t' and not '\n' and not '\r'))
            throw Invalid();
        return value;
    }
    private static void Keys(JsonElement root, params string[] expected)
    {
        // Sorted name lists are compared, so property order does not matter, but a missing or
        // extra name fails.
        if (!root.EnumerateObject().Select(p => p.Name).Order()
            .SequenceEqual(expected.Order())) throw Invalid();
    }
    private static void Unique(JsonElement value)
    {
        // JsonDocument itself accepts repeated names, so the tree is walked recursively and any
        // object that repeats a property name is rejected; the parse-time MaxDepth bounds the
        // recursion.
        if (value.ValueKind == JsonValueKind.Object)
        {
            var names = new HashSet<string>();
            foreach (var p in value.EnumerateObject())
            {
                if (!names.Add(p.Name)) throw Invalid();
                Unique(p.Value);
            }
        }
        else if (value.ValueKind == JsonValueKind.Array)
            foreach (var item in value.EnumerateArray()) Unique(item);
    }
    private static StatusEndpointException Invalid() => new("invalid_response");
    /// <summary>
    /// Disposing the HttpClient also disposes its handler, including one supplied by the caller.
    /// </summary>
    public void Dispose() => _http.Dispose();
}
