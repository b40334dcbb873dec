using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace SelveNex.ArchiveRead;

internal sealed partial class HttpMailArchiveReader
{
    /// <summary>
    /// One body page (262,144 scalars, JSON-escaped) is the largest reply the reader asks for.
    /// </summary>
    private const int MaximumReplyBytes = 4 * 1024 * 1024;

    /// <summary>
    /// Reads one JSON reply with the subject's archive read access and hands its root to read.
    /// With sessionId set, the access must still belong to that sign-in session, so one paged
    /// read never mixes two sessions. Malformed replies become invalid_response.
    /// </summary>
    private async Task<T> GetAsync<T>(string subject, string path, Func<JsonElement, T> read,
        CancellationToken token, Guid? sessionId = null)
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        deadline.CancelAfter(_timeout);
        var session = await AuthorizeAsync(subject, deadline.Token).ConfigureAwait(false);
        if (sessionId is { } expected && session.SessionId != expected) throw new ArchiveReadException("session_changed");
        using var revoked = CancellationTokenSource.CreateLinkedTokenSource(deadline.Token, session.Revoked);
        using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(_origin, path));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.Token);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        try
        {
            using var response = await _client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, revoked.Token)
                .ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                throw response.StatusCode switch
                {
                    HttpStatusCode.Unauthorized => new ArchiveReadException("unauthorized"),
                    HttpStatusCode.Forbidden => new ArchiveReadException("forbidden"),
                    HttpStatusCode.NotFound => new ArchiveReadException("not_found"),
                    HttpStatusCode.RequestTimeout or HttpStatusCode.TooManyRequests or >= HttpStatusCode.InternalServerError =>
                        new ArchiveReadException("unavailable", true),
                    _ => ArchiveReadJson.Invalid()
                };
            if (!string.Equals(response.Content.Headers.ContentType?.MediaType, "application/json", StringComparison.OrdinalIgnoreCase) ||
                response.Content.Headers.ContentLength > MaximumReplyBytes) throw ArchiveReadJson.Invalid();
            using var buffer = new MemoryStream();
            await using (var stream = await response.Content.ReadAsStreamAsync(revoked.Token).ConfigureAwait(false))
            {
                var scratch = new byte[16384];
                int count;
                while ((count = await stream.ReadAsync(scratch, revoked.Token).ConfigureAwait(false)) != 0)
                {
                    if (buffer.Length + count > MaximumReplyBytes) throw ArchiveReadJson.Invalid();
                    buffer.Write(scratch, 0, count);
                }
            }
            try
            {
                using var document = JsonDocument.Parse(buffer.GetBuffer().AsMemory(0, (int)buffer.Length),
                    new JsonDocumentOptions { MaxDepth = 16 });
                ArchiveReadJson.Unique(document.RootElement);
                return read(document.RootElement);
            }
            catch (Exception error) when (error is JsonException or InvalidOperationException or FormatException or
                KeyNotFoundException or OverflowException or ArgumentException or DecoderFallbackException)
            {
                throw ArchiveReadJson.Invalid();
            }
            finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(buffer.GetBuffer()); }
        }
        catch (HttpRequestException) { throw new ArchiveReadException("unavailable", true); }
        catch (IOException) { throw new ArchiveReadException("unavailable", true); }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        {
            throw session.Revoked.IsCancellationRequested
                ? new ArchiveReadException("session_changed")
                : new ArchiveReadException("unavailable", true);
        }
    }
}
