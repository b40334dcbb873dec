/*
 * Sends archive uploads to an HTTPS ingestion service. An upload begins with a manifest, can be
 * polled for status, receives fixed-size chunks that each carry a SHA-256 header, and is then
 * committed; a small original can instead be posted inline. Every public call goes through
 * SendAsync, which adds a per-call deadline. SendAsync then calls SendCoreAsync, which checks the
 * target, obtains and checks a bearer token, builds the account and upload path, and passes at
 * most 64 KiB of JSON reply to ArchiveIngestionWire.ParseStatus. Failed responses become
 * ArchiveIngestionException codes with retry flags and delays. Buffers holding manifests, request
 * bodies or replies are zeroed after use.
 */
using System.Buffers;
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Net.Http;
using SelveNex.ArchiveRead;
using SelveNex.LocalStore;

namespace SelveNex.ArchiveUpload;

internal sealed class HttpArchiveIngestionTransport : IArchiveIngestionTransport, IDisposable
{
    /// <summary>
    /// Every request URI is resolved against this origin, and a token is accepted only when its
    /// ServiceOrigin equals it.
    /// </summary>
    private readonly Uri _origin;
    private readonly HttpClient _client;
    private readonly IArchiveIngestionAuthorizationProvider _authorization;
    private readonly TimeSpan _operationTimeout;
    /// <summary>
    /// When true, every payload target must carry Capture and requests use the archive-capture
    /// path; when false, a target with Capture is rejected. It also gates small originals and
    /// subscription_required parsing.
    /// </summary>
    private readonly bool _boundCapture;
    /// <summary>
    /// Set to 1 once the service answers 404 on /original and never reset, so SupportsSmallOriginal
    /// stays false for the rest of this instance's life.
    /// </summary>
    private int _smallOriginalUnavailable;

    public bool SupportsSmallOriginal =>
        _boundCapture &&
        Volatile.Read(ref _smallOriginalUnavailable) == 0;

    internal HttpArchiveIngestionTransport(
        Uri trustedOrigin,
        IArchiveIngestionAuthorizationProvider authorization,
        HttpMessageHandler? testHandler = null,
        TimeSpan? operationTimeout = null,
        bool boundCapture = false)
    {
        if (!trustedOrigin.IsAbsoluteUri || trustedOrigin.Scheme != Uri.UriSchemeHttps ||
            !trustedOrigin.IsDefaultPort || trustedOrigin.UserInfo.Length != 0 ||
            trustedOrigin.AbsolutePath != "/" || trustedOrigin.Query.Length != 0 ||
            trustedOrigin.Fragment.Length != 0)
        {
            throw new ArgumentException(
                "An explicit canonical HTTPS service origin is required.",
                nameof(trustedOrigin));
        }
        _origin = trustedOrigin;
        _boundCapture = boundCapture;
        _authorization = authorization ?? throw new ArgumentNullException(nameof(authorization));
        // The default and the upper bound are both 20 s, the same as HttpClient.Timeout below, so
        // the linked deadline in SendAsync fires no later than the client's own timeout.
        _operationTimeout = operationTimeout ?? TimeSpan.FromSeconds(20);
        if (_operationTimeout <= TimeSpan.Zero || _operationTimeout > TimeSpan.FromSeconds(20))
            throw new ArgumentOutOfRangeException(nameof(operationTimeout));
        // With redirects off, a 3xx is not followed; it falls through to HttpFailure and becomes
        // invalid_payload. A supplied test handler replaces all of these settings.
        HttpMessageHandler handler = testHandler ?? new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            UseCookies = false,
            Credentials = null,
            AutomaticDecompression = DecompressionMethods.None
        };
        _client = new HttpClient(handler)
        {
            Timeout = TimeSpan.FromSeconds(20)
        };
    }

    public async Task<ArchiveIngestionStatus> BeginAsync(
        LocalArchiveUploadPayload payload, CancellationToken token)
    {
        byte[] manifest = ArchiveIngestionWire.Manifest(payload);
        try
        {
            return await SendAsync(
                    payload, HttpMethod.Post, string.Empty, manifest, "application/json",
                    null, token).ConfigureAwait(false);
        }
        finally
        {
            // The manifest is zeroed even when the request throws.
            CryptographicOperations.ZeroMemory(manifest);
        }
    }

    public Task<ArchiveIngestionStatus> StatusAsync(
        LocalArchiveUploadPayload payload, CancellationToken token) =>
        SendAsync(payload, HttpMethod.Get, string.Empty, null, null,
            null, token);

    public Task<ArchiveIngestionStatus> PutChunkAsync(
        LocalArchiveUploadPayload payload, long offset, ReadOnlyMemory<byte> bytes,
        CancellationToken token)
    {
        // Chunks are 262,144 bytes, aligned to that size, and only the last may be shorter. With
        // RawLength 600,000, offsets 0 and 262,144 need 262,144 bytes, offset 524,288 needs
        // 75,712, and offset 786,432 is rejected as past the end.
        if (offset < 0 || offset % 262_144L != 0 ||
            offset >= payload.RawLength ||
            bytes.Length != Math.Min(262_144L,
                payload.RawLength - offset))
        {
            throw new ArchiveIngestionException("invalid_payload", false, null);
        }
        // The lowercase hex digest of exactly these bytes is sent as X-Chunk-Sha256.
        string hash = Convert.ToHexString(SHA256.HashData(bytes.Span)).ToLowerInvariant();
        return SendAsync(
            payload, HttpMethod.Put,
            "/chunks/" + offset.ToString(CultureInfo.InvariantCulture), bytes,
            "application/octet-stream", hash, token);
    }

    public Task<ArchiveIngestionStatus> CommitAsync(
        LocalArchiveUploadPayload payload, CancellationToken token) =>
        SendAsync(
            payload, HttpMethod.Post, "/commit", "{}"u8.ToArray(),
            "application/json", null, token);

    public async Task<ArchiveIngestionStatus?> RetainSmallOriginalAsync(
        LocalArchiveUploadPayload payload, ReadOnlyMemory<byte> bytes,
        CancellationToken token)
    {
        // Null means the original was not retained, either because the instance is not in capture
        // mode or because the feature was found unavailable.
        if (!SupportsSmallOriginal)
            return null;
        // Only a payload that fits in a single chunk, 1 to 262,144 bytes, and is sent whole can go
        // inline.
        if (bytes.Length is < 1 or > 262_144 ||
            bytes.Length != payload.RawLength)
        {
            throw new ArchiveIngestionException(
                "invalid_payload", false, null);
        }
        byte[] manifest = ArchiveIngestionWire.Manifest(payload);
        using var buffer = new MemoryStream();
        try
        {
            // The manifest is embedded as raw JSON next to the base64 original. Disposing the
            // writer before sending flushes its output into the stream.
            using (var writer = new Utf8JsonWriter(buffer))
            {
                writer.WriteStartObject();
                writer.WritePropertyName("manifest");
                writer.WriteRawValue(manifest);
                writer.WriteBase64String("original_base64", bytes.Span);
                writer.WriteEndObject();
            }
            // GetBuffer can be longer than the written data, so the body is sliced to Length.
            return await SendAsync(
                payload, HttpMethod.Post, "/original", buffer.GetBuffer().AsMemory(0, (int)buffer.Length),
                "application/json",
                null, token).ConfigureAwait(false);
        }
        catch (ArchiveIngestionException exception)
            when (exception.Code == "small_original_unavailable")
        {
            // After this latch, later calls return null without making a request.
            Interlocked.Exchange(ref _smallOriginalUnavailable, 1);
            return null;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(manifest);
            // GetBuffer exposes the whole underlying array, so capacity beyond Length is zeroed
            // too.
            CryptographicOperations.ZeroMemory(buffer.GetBuffer());
        }
    }

    /// <summary>
    /// Both catches map I/O faults and cancellations not requested by the caller, such as the
    /// deadline, to a retryable "network" error. Cancellation by the caller's own token propagates
    /// as OperationCanceledException.
    /// </summary>
    private async Task<ArchiveIngestionStatus> SendAsync(
        LocalArchiveUploadPayload payload, HttpMethod method, string suffix,
        ReadOnlyMemory<byte>? body, string? mediaType, string? chunkHash,
        CancellationToken token)
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        deadline.CancelAfter(_operationTimeout);
        try
        {
            return await SendCoreAsync(
                    payload, method, suffix, body, mediaType, chunkHash,
                    deadline.Token).ConfigureAwait(false);
        }
        catch (IOException)
        {
            throw new ArchiveIngestionException("network", true, null);
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        {
            throw new ArchiveIngestionException("network", true, null);
        }
    }

    private async Task<ArchiveIngestionStatus> SendCoreAsync(
        LocalArchiveUploadPayload payload, HttpMethod method, string suffix,
        ReadOnlyMemory<byte>? body, string? mediaType, string? chunkHash,
        CancellationToken token)
    {
        // Target and capture mode are checked before a token is requested, so a mismatched payload
        // never reaches the authorization provider.
        ArchiveIngestionWire.ValidateTarget(payload.Target);
        if (_boundCapture != (payload.Target.Capture is not null))
        {
            throw new ArchiveIngestionException(
                "invalid_payload", false, null);
        }
        token.ThrowIfCancellationRequested();
        ArchiveIngestionAuthorization authorization;
        try
        {
            // WaitAsync lets the wait end on cancellation even if the provider ignores the token.
            authorization = await _authorization
                .GetAsync(payload.Target, token)
                .AsTask()
                .WaitAsync(token);
        }
        catch (OperationCanceledException)
        {
            // Cancellation passes through unchanged so the outer filters can tell caller
            // cancellation from timeout.
            throw;
        }
        catch (Exception exception)
            when (exception is HttpRequestException or IOException)
        {
            // Transport faults while fetching the token are retryable; any other provider
            // exception becomes a final unauthorized error below.
            throw new ArchiveIngestionException("network", true, null);
        }
        catch (Exception)
        {
            throw new ArchiveIngestionException("unauthorized", false, null);
        }
        // The token must be issued for this exact target, origin and scope. It is also rejected if
        // empty, longer than 8,192 characters, or containing whitespace or control characters,
        // before it is put into the Authorization header.
        if (authorization is null ||
            authorization.Target != payload.Target ||
            authorization.ServiceOrigin != _origin ||
            authorization.Scope != "mail/archive.ingest" ||
            string.IsNullOrWhiteSpace(authorization.AccessToken) ||
            authorization.AccessToken.Length > 8192 ||
            authorization.AccessToken.Any(char.IsWhiteSpace) ||
            authorization.AccessToken.Any(char.IsControl))
        {
            throw new ArchiveIngestionException("unauthorized", false, null);
        }
        // Account and binding ids are percent-escaped, and the upload id uses the "N" format of 32
        // hex digits without hyphens. A chunk request ends, for example, in
        // /uploads/<id>/chunks/262144.
        string path = payload.Target.Capture is { } capture
            ? "archive-capture/v1/accounts/" +
              Uri.EscapeDataString(payload.Target.RemoteAccountId) +
              "/bindings/" + Uri.EscapeDataString(capture.BindingId) +
              "/generations/" + capture.Generation +
              "/consents/" + capture.ConsentVersion +
              "/uploads/" + payload.UploadId.ToString("N") + suffix
            : "archive-ingest/v1/accounts/" +
              Uri.EscapeDataString(payload.Target.RemoteAccountId) +
              "/uploads/" + payload.UploadId.ToString("N") + suffix;
        using var request = new HttpRequestMessage(method, new Uri(_origin, path));
        request.Headers.Authorization =
            new AuthenticationHeaderValue("Bearer", authorization.AccessToken);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        if (chunkHash is not null) request.Headers.Add("X-Chunk-Sha256", chunkHash);
        if (body is { } value)
        {
            request.Content = new ReadOnlyMemoryContent(value);
            request.Content.Headers.ContentType = new MediaTypeHeaderValue(mediaType!);
        }
        try
        {
            // ResponseHeadersRead leaves the body unbuffered, so the 64 KiB cap below applies
            // while the body is read.
            using var response = await _client
                .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token)
                .ConfigureAwait(false);
            // On the inline-original endpoint, 404 means the feature is unavailable. It is checked
            // before the general failure mapping.
            if (suffix == "/original" &&
                response.StatusCode == HttpStatusCode.NotFound)
            {
                throw new ArchiveIngestionException(
                    "small_original_unavailable", false, null);
            }
            if (!response.IsSuccessStatusCode)
                throw await FailureAsync(response, token).ConfigureAwait(false);
            // A success body must be JSON, must be UTF-8 when a charset is given (quotes and case
            // are ignored), and must not declare more than 65,536 bytes. A missing Content-Length
            // passes this check, and the read loop then enforces the cap.
            if (!string.Equals(response.Content.Headers.ContentType?.MediaType, "application/json", StringComparison.OrdinalIgnoreCase) ||
                response.Content.Headers.ContentType?.CharSet is { } charset &&
                charset.Trim('"').ToLowerInvariant() is not ("utf-8" or "utf8") ||
                response.Content.Headers.ContentLength > 65_536)
            {
                throw new ArchiveIngestionException("invalid_payload", false, null);
            }
            using var buffer = new MemoryStream();
            await using var stream = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false);
            var scratch = new byte[4096];
            try
            {
                int count;
                while ((count = await stream.ReadAsync(scratch, token)
                           .ConfigureAwait(false)) != 0)
                {
                    // The cap counts the bytes actually read, so a 65,537-byte body fails on the
                    // read that crosses the limit.
                    if (buffer.Length + count > 65_536)
                        throw new ArchiveIngestionException("invalid_payload", false, null);
                    buffer.Write(scratch, 0, count);
                }
                return ArchiveIngestionWire.ParseStatus(
                    buffer.GetBuffer().AsMemory(0, (int)buffer.Length), payload);
            }
            finally
            {
                CryptographicOperations.ZeroMemory(scratch);
                // The reply buffer and the scratch array are zeroed whether parsing succeeds or
                // throws.
                CryptographicOperations.ZeroMemory(buffer.GetBuffer());
            }
        }
        catch (HttpRequestException)
        {
            // HttpRequestException, for example a refused connection, is treated as a retryable
            // network fault.
            throw new ArchiveIngestionException("network", true, null);
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        {
            // This catches only cancellations not signalled on the linked token, such as
            // HttpClient's own 20 s timeout. Deadline and caller cancellations propagate to
            // SendAsync.
            throw new ArchiveIngestionException("network", true, null);
        }
    }

    /// <summary>
    /// 401, 403 and 409 are final. 429 is retryable with the Retry-After delta clamped to 1–900 s
    /// and a default of 30 s when there is no delta, so Retry-After: 0 gives 1 s and 3600 gives 900
    /// s. 408 and every 5xx are retryable without a delay. Any other status becomes
    /// invalid_payload.
    /// </summary>
    private static ArchiveIngestionException HttpFailure(HttpResponseMessage response) =>
        response.StatusCode switch
        {
            HttpStatusCode.Unauthorized => new ArchiveIngestionException("unauthorized", false, null),
            HttpStatusCode.Forbidden => new ArchiveIngestionException("forbidden", false, null),
            HttpStatusCode.Conflict => new ArchiveIngestionException("conflict", false, null),
            HttpStatusCode.TooManyRequests => new ArchiveIngestionException("rate_limited", true,
                (response.Headers.RetryAfter?.Delta ?? TimeSpan.FromSeconds(30)) is { } delay
                    ? TimeSpan.FromSeconds(Math.Clamp(delay.TotalSeconds, 1, 900))
                    : TimeSpan.FromSeconds(30)),
            HttpStatusCode.RequestTimeout or >= HttpStatusCode.InternalServerError =>
                new ArchiveIngestionException("server", true, null),
            _ => new ArchiveIngestionException("invalid_payload", false, null)
        };

    /// <summary>
    /// Only in capture mode, a 403 with a JSON body of at most 4,096 declared bytes is read for its
    /// error code. The code subscription_required becomes a retryable error with a five-minute
    /// delay. A JSON, state or shape failure ends in plain HttpFailure mapping, so such a 403 stays
    /// forbidden.
    /// </summary>
    private async Task<ArchiveIngestionException> FailureAsync(
        HttpResponseMessage response, CancellationToken token)
    {
        if (_boundCapture &&
            response.StatusCode == HttpStatusCode.Forbidden &&
            response.Content.Headers.ContentType?.MediaType == "application/json" &&
            !(response.Content.Headers.ContentLength > 4096))
        {
            // One byte beyond the 4,096 limit lets the loop detect an oversized body whose length
            // was not declared. A count of 4,097 skips parsing.
            var bytes = new byte[4097];
            int count = 0;
            try
            {
                await using var stream = await response.Content
                    .ReadAsStreamAsync(token).ConfigureAwait(false);
                while (count < bytes.Length)
                {
                    int read = await stream.ReadAsync(bytes.AsMemory(count), token)
                        .ConfigureAwait(false);
                    if (read == 0) break;
                    count += read;
                }
                if (count <= 4096)
                {
                    var reader = new Utf8JsonReader(bytes.AsSpan(0, count),
                        new JsonReaderOptions { MaxDepth = 4 });
                    using var document = JsonDocument.ParseValue(ref reader);
                    ArchiveReadJson.Exact(document.RootElement, "error");
                    var error = document.RootElement.GetProperty("error");
                    ArchiveReadJson.Exact(error, "code");
                    if (error.GetProperty("code").GetString() == "subscription_required")
                    {
                        return new ArchiveIngestionException(
                            "subscription_required",
                            true,
                            TimeSpan.FromMinutes(5));
                    }
                }
            }
            catch (Exception exception)
                when (exception is JsonException or InvalidOperationException
                    or ArchiveReadException) { }
            finally
            {
                CryptographicOperations.ZeroMemory(bytes);
            }
        }
        return HttpFailure(response);
    }

    /// <summary>
    /// Disposing the client also disposes the handler it was given, including a test handler.
    /// </summary>
    public void Dispose() => _client.Dispose();
}
