using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;

namespace SelveNex.ArchiveUpload;

internal sealed partial class HttpArchiveCaptureApi
{
    /// <summary>
    /// Error codes the service may name in a failure body; any other is replaced by the one its
    /// HTTP status stands for.
    /// </summary>
    private static readonly HashSet<string> KnownCodes = new(StringComparer.Ordinal)
    {
        "subscription_required", "account_forbidden", "enrollment_revoked", "enrollment_conflict",
        "enrollment_limit", "consent_conflict", "mailbox_not_enrolled"
    };

    /// <summary>
    /// Sends one capture request with the signed-in subject's ingest access and returns the JSON
    /// reply (at most 64 KiB). Failures become a DatabaseArchiveException.
    /// </summary>
    private async Task<JsonDocument> SendAsync(string subject, HttpMethod method, string path, byte[]? body,
        CancellationToken token)
    {
        var access = await _access.GetAccessAsync(subject, token).ConfigureAwait(false);
        if (access is null || access.Subject != subject || access.Scope != ArchiveIngestionWire.Scope ||
            access.ExpiresAt <= DateTimeOffset.UtcNow || access.Revoked.IsCancellationRequested)
            throw new DatabaseArchiveException("authorization_required");
        using var request = new HttpRequestMessage(method, new Uri(_origin, path));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", access.Token);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        if (body is not null)
        {
            request.Content = new ByteArrayContent(body);
            request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        }
        try
        {
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
            deadline.CancelAfter(_client.Timeout);
            using var response = await _client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, deadline.Token)
                .ConfigureAwait(false);
            var bytes = await ReadBoundedAsync(response, deadline.Token).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode) throw Failure(response.StatusCode, bytes);
            if (!string.Equals(response.Content.Headers.ContentType?.MediaType, "application/json",
                    StringComparison.OrdinalIgnoreCase)) throw Invalid();
            try { return JsonDocument.Parse(bytes, new JsonDocumentOptions { MaxDepth = 8 }); }
            catch (JsonException) { throw Invalid(); }
        }
        catch (HttpRequestException) { throw new DatabaseArchiveException("service_unavailable", true); }
        catch (IOException) { throw new DatabaseArchiveException("service_unavailable", true); }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        {
            throw new DatabaseArchiveException("service_unavailable", true);
        }
    }

    private static async Task<byte[]> ReadBoundedAsync(HttpResponseMessage response, CancellationToken token)
    {
        if (response.Content.Headers.ContentLength > ArchiveIngestionWire.MaximumResponseBytes) throw Invalid();
        await using var stream = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false);
        using var buffer = new MemoryStream();
        var scratch = new byte[4096];
        int count;
        while ((count = await stream.ReadAsync(scratch, token).ConfigureAwait(false)) != 0)
        {
            if (buffer.Length + count > ArchiveIngestionWire.MaximumResponseBytes) throw Invalid();
            buffer.Write(scratch, 0, count);
        }
        return buffer.ToArray();
    }

    /// <summary>
    /// 401 asks for capture authorization again; 403, 404 and 409 carry the service's reason
    /// ({"error":{"code":...}}); throttling and server faults may pass on a later try.
    /// </summary>
    private static DatabaseArchiveException Failure(HttpStatusCode status, byte[] body)
    {
        string? code = null;
        try
        {
            using var document = JsonDocument.Parse(body, new JsonDocumentOptions { MaxDepth = 4 });
            if (document.RootElement.TryGetProperty("error", out var error) &&
                error.TryGetProperty("code", out var value)) code = value.GetString();
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException) { }
        if (code is not null && KnownCodes.Contains(code) &&
            status is HttpStatusCode.Forbidden or HttpStatusCode.NotFound or HttpStatusCode.Conflict)
            return new DatabaseArchiveException(code);
        return status switch
        {
            HttpStatusCode.Unauthorized => new DatabaseArchiveException("authorization_required"),
            HttpStatusCode.Forbidden => new DatabaseArchiveException("account_forbidden"),
            HttpStatusCode.NotFound => new DatabaseArchiveException("mailbox_not_enrolled"),
            HttpStatusCode.Conflict => new DatabaseArchiveException("consent_conflict"),
            HttpStatusCode.RequestTimeout or HttpStatusCode.TooManyRequests or >= HttpStatusCode.InternalServerError =>
                new DatabaseArchiveException("service_unavailable", true),
            _ => Invalid()
        };
    }
}
